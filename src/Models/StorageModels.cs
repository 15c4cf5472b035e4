namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// The context field holding this record is nullable, so a provider call can arrive without a
/// tenant context.
/// </summary>
public sealed record StorageTenantContext(Guid TenantId);

/// <summary>
/// Nothing in the struct enforces Start &lt;= End. For example, Range&lt;long&gt;(10, 5) is
/// constructible.
/// </summary>
public readonly record struct Range<T>(T Start, T End);

public sealed record MultipartUploadHandle
{
    public Guid TenantId { get; init; }
    public required string BucketId { get; init; }
    public required string ObjectKey { get; init; }
    public required string UploadId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
public sealed record MultipartUploadOptions(string? ContentType = null, IReadOnlyDictionary<string, string>? Metadata = null, StorageTier? Tier = null);

public enum PresignedMethod { Get, Put }

public sealed record LifecycleRule(
    string Id,
    bool Enabled,
    LifecycleFilter? Filter,
    LifecycleExpiration? Expiration,
    NoncurrentVersionExpiration? NoncurrentVersionExpiration);
public sealed record LifecycleFilter(string? Prefix = null, IReadOnlyList<string>? Tags = null);
/// <summary>
/// Days and Date are both nullable, and nothing here rejects setting both or neither.
/// </summary>
public sealed record LifecycleExpiration(int? Days = null, DateTimeOffset? Date = null, bool ExpiredObjectDeleteMarker = false);
public sealed record NoncurrentVersionExpiration(int? NoncurrentDays = null);

public sealed record ReplicationRule(
    string Id,
    bool Enabled,
    ReplicationFilter? Filter,
    ReplicationDestination Destination,
    bool DeleteMarkerReplication = false,
    bool ExistingObjectReplication = false);
public sealed record ReplicationFilter(string? Prefix = null, IReadOnlyList<string>? Tags = null);
/// <summary>
/// Destination tenant and bucket are logical ids, so a rule can point at another tenant's bucket.
/// </summary>
public sealed record ReplicationDestination(
    Guid TenantId,
    string BucketId,
    string? PhysicalRegion = null);

/// <summary>Physical/logical unit for HA, EC, and quota. Host engine remains Local-daemon.</summary>
/// <param name="DurabilityClass">Host durability class. <c>HostDependent</c> is local-only (non-credible off-host);
/// use <c>ReplicatedHighDurability</c> for facility-credible replication plant durability claims.</param>
/// <param name="PlantBacking">Credibility-neutral plant binding. Mapped-local native: Local (host path).</param>
public sealed record StorageUnit(
    string LogicalRegion,
    string PhysicalRegion,
    string ArmId,
    StorageBackend Backend,
    StorageDurabilityClass DurabilityClass = StorageDurabilityClass.HostDependent,
    StoragePlantBacking PlantBacking = StoragePlantBacking.Local);

public sealed record StorageBackend(StorageEngineBackend Kind, string Description, bool DegradedPathInUse);

/// <summary>
/// Enum defaults are the zero member: default(DataResidencyConstraint) is None, and
/// default(StorageTier) below is Standard.
/// </summary>
public enum DataResidencyConstraint { None, RegionLocked, ComplianceZone }

public enum EncryptionKeyOwnership { ProviderManaged, CustomerManaged }

public enum ReplicationConsistency { Strong, Eventual }

public enum ReplicationMode { None, SameRegion, CrossRegion }

public enum StorageTier { Standard, Hot, Warm, Cold, Archive }
