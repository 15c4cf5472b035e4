namespace Dravonix.Sdk.ObjectStorage.Models
{
    /// <summary>Physical storage engine the node host is actually running (not the default profile catalog).</summary>
    /// <remarks>
    /// Host engine vocabulary only. Validation realization is local-only (v1). Same-site, cross-node, and multi-provider install remain Design-Candidate.
    /// </remarks>
    public enum StorageEngineBackend
    {
        /// <summary>POSIX file tree rooted at <c>StoragePath</c>.</summary>
        Posix,

        /// <summary>Volume channel object store (<c>exec/objectstore</c>).</summary>
        VolumeObjectStore
    }

    /// <summary>Normalized host/provider durability class.</summary>
    public enum StorageDurabilityClass
    {
        /// <summary>Host decides; local-only (non-credible off-host).</summary>
        HostDependent,
        /// <summary>Replicated high-durability plant (facility-credible class label).</summary>
        ReplicatedHighDurability
    }

    /// <summary>Data-protection mode vocabulary for storage realization.</summary>
    public enum StorageDataProtectionMode
    {
        /// <summary>No replication (single-floor lab posture).</summary>
        None,
        /// <summary>Same-host/same-site replication (explicit envelope only).</summary>
        SameSite,
        /// <summary>Cross-node replication (explicit profile; multi-provider install not claimed here).</summary>
        CrossNode,
        /// <summary>Erasure coding plant class (only when host declares EC backing/profile).</summary>
        ErasureCoded
    }

    /// <summary>Credibility-neutral binding of a storage plant to host/cluster realization layers.</summary>
    public enum StoragePlantBacking
    {
        /// <summary>Installed local host path (loopback or single-floor validation profile).</summary>
        Local,
        /// <summary>NomadRegistry replicated state / cluster-shared binding (operator facility only).</summary>
        ClusterShared,
        /// <summary>Mapped or operator-declared external backing (mapped-local native remains Local).</summary>
        External
    }

    /// <summary>
    /// Normalized capability discovery for adapter clients, node UI, and diagnostics.
    /// Physical engine is <c>StorageEngineBackend</c> on node settings; providers honestly adapt without full rewrite.
    /// </summary>
    /// <param name="HostDurabilityClass"><c>StorageEngineBackend.Posix</c> and <c>VolumeObjectStore</c> host path currently reports <c>HostDependent</c> (local-only evidence).</param>
    public sealed record StorageProviderCapabilities(
        bool SupportsMultipart,
        bool SupportsPresignedUrls,
        bool SupportsBucketVersioning,
        bool SupportsEncryptionKeyProvisioningAck,
        bool SupportsLifecycleEnforcement,
        bool SupportsReplicationReadiness,
        bool SupportsMetadataDiscovery,
        bool SupportsStreamingMultipart,
        bool SupportsInfo = false,
        bool SupportsAccessKeyManagement = false,
        bool SupportsPresignedReplayStore = false,
        StorageDurabilityClass HostDurabilityClass = StorageDurabilityClass.HostDependent,
        StorageDataProtectionMode DataProtectionMode = StorageDataProtectionMode.None,
        StoragePlantBacking PlantBacking = StoragePlantBacking.Local,
        StorageUnit? DefaultUnit = null,
        IReadOnlyList<StorageUnit>? ReportedUnits = null,
        IReadOnlyList<string>? PayloadProtectionProfiles = null,
        IReadOnlyList<Dravonix.Sdk.ObjectStorage.Configuration.RetrievalLatencyClass>? SupportedRetrievalLatencyClasses = null);

    /// <summary>Two-layer admission: native adapter/runtime limits vs explicit host policy.</summary>
    public sealed record StorageProviderLimits(
        long PerObjectMaxBytes,
        long? PerTenantMaxBytes = null,
        int? RequestsPerMinute = null,
        IReadOnlyDictionary<string, int?>? ProviderOverrides = null);
}

namespace Dravonix.Sdk.ObjectStorage
{
    using Dravonix.Sdk.ObjectStorage.Models;

    /// <summary>Context supplied to providers: tenant, scope, locale routing, and optional quota ceiling.</summary>
    public sealed record StorageProviderContext(
        StorageTenantContext? TenantContext,
        StorageScope Scope,
        StorageBackend Backend,
        string? LocaleId = null,
        long? PerTenantMaxBytesOverride = null,
        StorageDataResidencyPolicy? ResidencyPolicy = null);

    /// <summary>Data residency / jurisdiction admission before native provider execution.</summary>
    public sealed record StorageDataResidencyPolicy(
        IReadOnlyList<string>? AllowedPhysicalRegions = null,
        IReadOnlyList<string>? DeniedPhysicalRegions = null,
        bool RequireExplicitEgressAllow = false,
        bool EgressAllowed = false,
        bool LockAuditTrailOperatorConfigured = false,
        bool CrossRegionReplication = false,
        bool CrossRegionStagingAllowed = false);

    /// <summary>Policy denial (residency, quota, admission) — not a native provider failure.</summary>
    public sealed class StorageProviderPolicyDenied(StorageError error) : Exception(error.Message)
    {
        /// <summary>
        /// This is the same StorageError passed to the constructor, and the exception message is
        /// copied from its Message. Catching this type separates policy denials from native
        /// provider failures.
        /// </summary>
        public StorageError Error { get; } = error;
    }

    /// <summary>Result wrapper: policy denial is model data; infrastructure errors use NormalizedFault.</summary>
    public sealed record ProviderOperationResult<T>
    {
        /// <summary>
        /// Value is T?, so a failed or denied result may carry no value. Check Success before
        /// reading it.
        /// </summary>
        public T? Value { get; init; }
        /// <summary>
        /// Success defaults to false, so an object initializer that omits it produces a failed
        /// result, e.g. new ProviderOperationResult&lt;bool&gt; { Value = true }.
        /// </summary>
        public bool Success { get; init; }
        /// <summary>
        /// A non-null PolicyDenial marks a residency, quota or admission refusal rather than an
        /// infrastructure error.
        /// </summary>
        public StorageError? PolicyDenial { get; init; }
    }

    /// <summary>Non-success op result without a value carrier.</summary>
    public sealed record ProviderOperationResult
    {
        /// <summary>
        /// Success defaults to false here as well, so it must be set explicitly on success.
        /// </summary>
        public bool Success { get; init; }
        public StorageError? PolicyDenial { get; init; }
    }
}
