namespace Dravonix.Sdk.ObjectStorage
{
    /// <summary>Resolution mode for storage scope (shared fallback vs tenant store binding).</summary>
    public enum TenantResolution
    {
        /// <summary>Path bucket name only; tenant = deterministic shared GUID (or env override when configured).</summary>
        Shared,

        /// <summary>Path tenant id with optional logical-region suffix (<c>tenant@region</c>) for policy/provider ranking.</summary>
        TenantStore
    }

    /// <summary>Host workflow mode: loopback/lab admission vs authenticated shared storage.</summary>
    public enum WorkflowMode
    {
        /// <summary>
        /// LoopbackLab is member zero, so default(WorkflowMode) is LoopbackLab.
        /// StorageScope.Workflow is nullable, which keeps "unknown" distinct from lab.
        /// </summary>
        LoopbackLab,

        SharedProduction
    }

    /// <summary>
    /// Tenant and region scoping for storage. Replaces bucket-name-as-tenant inference.
    /// Providers use this with <see cref="StorageProviderContext"/> when rewriting physical
    /// bucket/container naming — never from raw wire path alone (subsystem Non-Goals).
    /// When <see cref="PolicyProfileJson"/> is set, it is the in-memory storage policy overlay
    /// for bootstrap (bounded per registry entry); no process/database/kernel decision-path keys.
    /// </summary>
    public sealed class StorageScope
    {
        /// <summary>Logical tenant scope identifier.</summary>
        public Guid TenantId { get; init; }

        /// <summary>
        /// Per-tenant storage container/provisioning key used when rewriting physical naming.
        /// Not an S3 bucket name and not a filesystem directory name (Non-Goal 9.3 / div-096).
        /// </summary>
        public string? BucketNamespace { get; init; }

        /// <summary>Optional tenant-store region suffix from <c>tenant@region</c> (eu/ap/us). Not S3 <c>region/tenant</c>.</summary>
        public string? LogicalRegion { get; init; }

        /// <summary>Shared vs tenant-store binding for this exchange.</summary>
        public TenantResolution Resolution { get; init; } = TenantResolution.Shared;

        /// <summary>Env-scoped workflow mode when known (loopback lab vs shared production).</summary>
        public WorkflowMode? Workflow { get; init; }

        /// <summary>
        /// Optional JSON overlay for storage policy: tenant overrides keyed by tenant GUID string,
        /// registry placement / per-tenant jurisdiction, profile envelope, and WLF transport defaults
        /// that must apply when the effective logical region still used the shared fallback GUID.
        /// </summary>
        public string? PolicyProfileJson { get; init; }
    }

    /// <summary>Normalized error carried on responses.</summary>
    public sealed record StorageError(
        string Code,
        string StableCode,
        string Message,
        int HttpStatus,
        string CorrelationId,
        bool Retryable);
}

namespace Dravonix.Sdk.ObjectStorage.Models
{
    /// <summary>
    /// Ok and Detail report reachability. Info is optional, so capacity can be omitted from a ping.
    /// </summary>
    public sealed record PingResult(bool Ok, string? Detail, StorageInfo? Info = null);
}
