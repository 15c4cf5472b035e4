namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// The context field holding this record is nullable, so a provider call can arrive without a
/// tenant context.
/// </summary>
public sealed record StorageTenantContext(Guid TenantId);

public sealed record Bucket(
    Guid TenantId,
    string BucketId,
    IReadOnlyDictionary<string, string>? Tags,
    DateTimeOffset CreatedUtc);

public sealed record BucketCreateOptions(IReadOnlyDictionary<string, string>? Tags = null);

/// <summary>
/// Size and ETag are nullable, so an unknown size stays distinct from zero. AmzDecodedContentLength
/// is kept as the raw string.
/// </summary>
public sealed record StorageObject(
    string Key,
    string? ETag,
    long? Size,
    DateTimeOffset? LastModifiedUtc,
    string? ContentType,
    IReadOnlyDictionary<string, string>? Metadata,
    byte[]? ServerSideEncryptionKeyDigest,
    string? AmzDecodedContentLength = null);

/// <summary>
/// TenantId is a string here, while Bucket and MultipartUploadHandle use a Guid. Convert explicitly
/// when correlating them.
/// </summary>
public sealed record PutObjectResult(
    string Key,
    string? ETag,
    long BytesStored,
    byte[]? PayloadKeyDigest,
    DateTimeOffset LastModifiedUtc,
    string TenantId,
    string LogicalBucket,
    string PhysicalArmId);

/// <summary>
/// All envelope fields are optional raw bytes. A put without payload protection leaves every
/// Dravonix field null.
/// </summary>
public sealed record PutObjectOptions(
    string? ContentType = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    byte[]? ServerSideEncryptionKeyDigest = null,
    byte[]? DravonixKeyHandleIdEnvelope = null,
    byte[]? DravonixWrappedDekEnvelope = null,
    byte[]? DravonixPayloadHeader = null,
    string? DravonixX25519KeyAgreementPublicKeyPin = null,
    string? PayloadProtectionProfileSpecId = null,
    byte[]? PayloadIntegrityExpectation = null);

/// <summary>
/// Content is nullable, so a GET can return object metadata with no body stream.
/// </summary>
public sealed record GetObjectResult(Stream? Content, StorageObject Object);

public sealed record GetObjectOptions(byte[]? ServerSideEncryptionKeyDigest = null, Range<long>? Range = null);

/// <summary>
/// Nothing in the struct enforces Start &lt;= End. For example, Range&lt;long&gt;(10, 5) is
/// constructible.
/// </summary>
public readonly record struct Range<T>(T Start, T End);

/// <summary>
/// A null MaxKeys leaves the page size to the provider. Feed
/// ListObjectsResult.NextContinuationToken back as ContinuationToken to get the next page.
/// </summary>
public sealed record ListObjectsOptions(
    string? Prefix = null,
    string? Delimiter = null,
    int? MaxKeys = null,
    string? ContinuationToken = null);

public sealed record ListObjectsResult(
    IReadOnlyList<StorageObject> Objects,
    IReadOnlyList<string> CommonPrefixes,
    string? NextContinuationToken);

public sealed record MultipartUploadHandle(Guid TenantId, string BucketId, string ObjectKey, string UploadId);
public sealed record MultipartUploadOptions(string? ContentType = null, IReadOnlyDictionary<string, string>? Metadata = null);
public sealed record UploadPartResult(int PartNumber, string? ETag, long Size);
public sealed record PartETag(int PartNumber, string ETag);
public sealed record CompleteMultipartUploadResult(string Key, string? ETag, string UploadId);

public enum PresignedMethod { Get, Put }

/// <summary>
/// With no arguments this requests a GET link. A null Ttl leaves the expiry to the provider, and
/// PresignedUrlResult.ExpiresUtc reports it.
/// </summary>
public sealed record PresignedUrlRequest(
    PresignedMethod Method = PresignedMethod.Get,
    TimeSpan? Ttl = null,
    string? ContentType = null,
    long? ContentLength = null);

public sealed record PresignedUrlResult(string Url, DateTimeOffset ExpiresUtc);

/// <summary>
/// ConsumeOnSuccess defaults to false, so single-use consumption must be requested explicitly.
/// </summary>
public sealed record PresignedValidationContext(string Url, DateTimeOffset? NowUtc = null, bool ConsumeOnSuccess = false);

/// <summary>
/// When IsValid is false, Error carries the StorageError. The other fields are optional on either
/// outcome.
/// </summary>
public sealed record PresignedValidationResult(
    bool IsValid,
    StorageError? Error = null,
    PresignedRecord? Record = null,
    string? MethodCode = null,
    string? PhysicalPath = null,
    IReadOnlyDictionary<string, string>? HeadersPresent = null);

/// <summary>
/// The record holds CanonicalSigningHash rather than the URL. ConsumedUtc is nullable, so a record
/// can be registered before any consume.
/// </summary>
public sealed record PresignedRecord(
    string UploadId,
    Guid TenantId,
    string BucketId,
    string ObjectKey,
    string CanonicalSigningHash,
    DateTimeOffset ExpiresUtc,
    DateTimeOffset? ConsumedUtc);

public sealed record LifecyclePolicy(IReadOnlyList<LifecycleRule> Rules);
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

public sealed record ReplicationConfig(IReadOnlyList<ReplicationRule> Rules);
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

/// <summary>
/// The byte counts are nullable. Null means not reported, which is not the same as zero usage.
/// </summary>
public sealed record StorageInfo(
    StorageBackend Backend,
    long? TotalBytes,
    long? UsedBytes,
    IReadOnlyDictionary<string, long>? BucketUsageBytes = null,
    IReadOnlyDictionary<string, long>? AggregateTags = null,
    /// <summary>Normalized host durability class (local single floor vs replicated plant).</summary>
    StorageDurabilityClass DurabilityClass = StorageDurabilityClass.HostDependent,
    /// <summary>Credibility-neutral plant binding (native adapter mapped-local: Local).</summary>
    StoragePlantBacking PlantBacking = StoragePlantBacking.Local,
    /// <summary>Payload protection profile ids this entry declares; empty for local-only floor.</summary>
    IReadOnlyList<string>? PayloadProtectionProfiles = null,
    /// <summary>Retrieval latency classes this entry can honor (no cold fake when treating as immediate).</summary>
    IReadOnlyList<Dravonix.Sdk.ObjectStorage.Configuration.RetrievalLatencyClass>? SupportedRetrievalLatencyClasses = null,
    /// <summary>Data-protection mode label when plants are declared (e.g. replication).</summary>
    string? DataProtectionMode = null);

/// <summary>
/// Ttl is optional but AccessKeySecret.ExpiresUtc is not, so an expiry is fixed even when Ttl is
/// null.
/// </summary>
public sealed record CreateAccessKeyOptions(
    IReadOnlyList<string>? Permissions = null,
    IReadOnlyList<string>? Buckets = null,
    TimeSpan? Ttl = null);

/// <summary>
/// The generated record ToString includes SecretAccessKeyMaterial, so logging this record writes
/// the secret.
/// </summary>
public sealed record AccessKeySecret(
    string AccessKeyId,
    string SecretAccessKeyMaterial,
    DateTimeOffset ExpiresUtc,
    IReadOnlyList<string>? Permissions = null,
    IReadOnlyList<string>? Buckets = null);

public sealed record StorageBackend(StorageEngineBackend Kind, string Description, bool DegradedPathInUse);

/// <summary>
/// Enum defaults are the zero member: default(DataResidencyConstraint) is None, and
/// default(StorageTier) below is Hot.
/// </summary>
public enum DataResidencyConstraint { None, RegionLocked, ComplianceZone }

public enum EncryptionKeyOwnership { ProviderManaged, CustomerManaged }

public enum ReplicationConsistency { Strong, Eventual }

public enum ReplicationMode { None, SameRegion, CrossRegion }

public enum StorageTier { Hot, Warm, Cold, Archive }
