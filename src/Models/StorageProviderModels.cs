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
}

namespace Dravonix.Sdk.ObjectStorage
{
    using Dravonix.Sdk.ObjectStorage.Models;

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
}
