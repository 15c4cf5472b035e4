namespace Dravonix.Sdk.ObjectStorage;

/// <summary>Normalized vocabulary for ObjectStorage failures (S3 adapter maps to these).</summary>
public static class StorageErrorCodes
{
    /// <summary>
    /// These values are the strings carried on StorageError. Changing one breaks every caller that
    /// compares against it.
    /// </summary>
    public const string BucketAlreadyExists = "BUCKET_ALREADY_EXISTS";
    public const string BucketNotEmpty = "BUCKET_NOT_EMPTY";
    public const string NotFound = "NOT_FOUND";
    public const string MultipartUploadNotFound = "MULTIPART_UPLOAD_NOT_FOUND";
    public const string AccessKeyNotFound = "ACCESS_KEY_NOT_FOUND";
    public const string TenantAccessDenied = "TENANT_ACCESS_DENIED";
    public const string AccessDenied = "ACCESS_DENIED";
    public const string EncryptionAtRestUnsupported = "ENCRYPTION_AT_REST_UNSUPPORTED";
    public const string RegionNotSupported = "REGION_NOT_SUPPORTED";
    public const string TierNotSupported = "TIER_NOT_SUPPORTED";
    public const string InvalidRequest = "INVALID_REQUEST";
    /// <summary>
    /// A replayed link and an expired link report distinct codes.
    /// </summary>
    public const string PresignedReplay = "PRESIGNED_REPLAY";
    public const string PresignedExpired = "PRESIGNED_EXPIRED";
    public const string QuotaExceeded = "QUOTA_EXCEEDED";
    public const string ResidencyViolation = "RESIDENCY_VIOLATION";
    /// <summary>Explicit native admission excludes every eligible provider for a logical region.</summary>
    public const string NoEligibleProviderResidency = "NO_ELIGIBLE_PROVIDER_RESIDENCY";
    public const string ProviderUnavailable = "PROVIDER_UNAVAILABLE";
    /// <summary>Per-object or per-tenant storage lock held by another caller; retry after backoff.</summary>
    public const string LockContended = "STORAGE_LOCK_CONTENDED";
    public const string Unexpected = "UNEXPECTED";
}
