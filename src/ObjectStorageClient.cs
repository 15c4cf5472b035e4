/*
 * Fronts an IStorageProvider for object storage: buckets, objects, multipart uploads, presigned
 * URLs, lifecycle and replication settings, and access keys. Each public method runs argument
 * checks, then hands a lambda to ExecuteAsync, which checks cancellation, calls the provider with
 * a freshly resolved scope and unwraps the ProviderOperationResult. Optional features (access
 * keys, storage info, presigned validation) are reached only when the provider also implements the
 * matching interface; otherwise an INVALID_REQUEST error is thrown. A successful object put also
 * notifies a replication dispatcher, whose failures are logged rather than thrown.
 */
using Microsoft.Extensions.Logging;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.ObjectStorage.Models;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Every call runs its StorageGuard checks before touching the provider. Failed provider results
/// are turned into DravonixSdkException with an HTTP-style status.
/// </summary>
public sealed class ObjectStorageClient : IObjectStorageClient
{
    private readonly IStorageProvider _provider;
    private readonly IStorageScopeResolver _scopeResolver;
    /// <summary>
    /// Built once in the constructor from the provider's Capabilities and Limits plus the optional
    /// region compliance zones; all argument checks go through it.
    /// </summary>
    private readonly StorageGuard _guard;
    /// <summary>
    /// Never null: when none is supplied it holds NullStorageReplicationDispatcher.Instance, which
    /// DispatchReplicationAsync compares by reference to skip dispatching.
    /// </summary>
    private readonly IStorageReplicationDispatcher _replicationDispatcher;
    /// <summary>
    /// Optional; when null, replication dispatch failures are swallowed without any log entry.
    /// </summary>
    private readonly ILogger? _logger;

    /// <summary>
    /// The provider is null-checked before provider.Capabilities is read for the guard, so a null
    /// provider gives ArgumentNullException rather than a NullReferenceException.
    /// </summary>
    public ObjectStorageClient(IStorageProvider provider, IStorageScopeResolver scopeResolver, IReadOnlyDictionary<string, string>? regionComplianceZones = null, IStorageReplicationDispatcher? replicationDispatcher = null, ILogger<ObjectStorageClient>? logger = null)
    { _provider = provider ?? throw new ArgumentNullException(nameof(provider)); _scopeResolver = scopeResolver ?? throw new ArgumentNullException(nameof(scopeResolver)); _guard = new StorageGuard(provider.Capabilities, provider.Limits, regionComplianceZones); _replicationDispatcher = replicationDispatcher ?? NullStorageReplicationDispatcher.Instance; _logger = logger; }

    /// <summary>
    /// The method is not async, so guard failures throw directly from the call instead of coming
    /// back in a faulted task.
    /// </summary>
    public Task<Bucket> CreateBucketAsync(string bucketId, BucketCreateOptions options, CancellationToken cancellationToken = default)
    {
        // Replication capability is only checked for SameRegion and CrossRegion modes; any other
        // mode skips both capability checks. Encryption placement is checked last, after region,
        // replication, residency and tier.
        _guard.EnsureBucketId(bucketId); ArgumentNullException.ThrowIfNull(options); _guard.EnsureRegion(options.Region); _guard.EnsureReplication(options.ReplicationMode, options.DestinationRegions); _guard.EnsureResidency(options.DataResidencyConstraint, options.Region, options.DestinationRegions); _guard.EnsureDestinationRegionsKnown(options.DestinationRegions); _guard.EnsureTier(options.DefaultTier); if (options.ReplicationMode == ReplicationMode.SameRegion) _guard.EnsureCapability("SupportsSameRegionReplication", _provider.Capabilities.SupportsSameRegionReplication); if (options.ReplicationMode == ReplicationMode.CrossRegion) _guard.EnsureCapability("SupportsCrossRegionReplication", _provider.Capabilities.SupportsCrossRegionReplication); _guard.EnsureEncryptionPlacement(options.EncryptionConfig, options.RequiresEncryptionAtRest);
        // Context() runs inside the lambda, so the scope is resolved only after ExecuteAsync has
        // checked cancellation.
        return ExecuteAsync(() => _provider.CreateBucketAsync(Context(), bucketId, options, cancellationToken), cancellationToken);
    }

    public Task DeleteBucketAsync(string bucketId, CancellationToken cancellationToken = default)
    { _guard.EnsureBucketId(bucketId); return ExecuteAsync(() => _provider.DeleteBucketAsync(Context(), bucketId, cancellationToken), cancellationToken); }

    public Task<IReadOnlyList<Bucket>> ListBucketsAsync(CancellationToken cancellationToken = default) => ExecuteAsync(() => _provider.ListBucketsAsync(Context(), cancellationToken), cancellationToken);

    /// <summary>
    /// Being async, validation exceptions here surface through the returned task rather than at the
    /// call.
    /// </summary>
    public async Task<PutObjectResult> PutObjectAsync(string bucketId, string objectKey, Stream content, PutObjectOptions? options = null, CancellationToken cancellationToken = default)
    {
        _guard.EnsureBucketId(bucketId); _guard.EnsureObjectKey(objectKey); ArgumentNullException.ThrowIfNull(content);
        var effective = options ?? new PutObjectOptions();
        if (effective.Tier is { } t) _guard.EnsureTier(t);
        // ExecuteAsync throws on a failed provider result, so replication below is dispatched only
        // after a successful put.
        var put = await ExecuteAsync(() => _provider.PutObjectAsync(Context(), bucketId, objectKey, content, effective, cancellationToken), cancellationToken).ConfigureAwait(false);
        // DispatchReplicationAsync catches every exception, including cancellation, so the put
        // result is returned even when dispatch fails.
        await DispatchReplicationAsync(bucketId, objectKey, cancellationToken).ConfigureAwait(false);
        return put;
    }

    /// <summary>
    /// Options default before the range check, so a call with no options validates the default
    /// RangeStart and RangeEnd.
    /// </summary>
    public Task<GetObjectResult> GetObjectAsync(string bucketId, string objectKey, GetObjectOptions? options = null, CancellationToken cancellationToken = default)
    { _guard.EnsureBucketId(bucketId); _guard.EnsureObjectKey(objectKey); var effective = options ?? new GetObjectOptions(); _guard.EnsureRange(effective.RangeStart, effective.RangeEnd); return ExecuteAsync(() => _provider.GetObjectAsync(Context(), bucketId, objectKey, effective, cancellationToken), cancellationToken); }

    public Task DeleteObjectAsync(string bucketId, string objectKey, CancellationToken cancellationToken = default)
    { _guard.EnsureBucketId(bucketId); _guard.EnsureObjectKey(objectKey); return ExecuteAsync(() => _provider.DeleteObjectAsync(Context(), bucketId, objectKey, cancellationToken), cancellationToken); }

    public Task<StorageObject> HeadObjectAsync(string bucketId, string objectKey, CancellationToken cancellationToken = default)
    { _guard.EnsureBucketId(bucketId); _guard.EnsureObjectKey(objectKey); return ExecuteAsync(() => _provider.HeadObjectAsync(Context(), bucketId, objectKey, cancellationToken), cancellationToken); }

    /// <summary>
    /// MaxKeys and Prefix are validated on the effective options, so defaults are checked too.
    /// </summary>
    public Task<ListObjectsResult> ListObjectsAsync(string bucketId, ListObjectsOptions? options = null, CancellationToken cancellationToken = default)
    { _guard.EnsureBucketId(bucketId); var effective = options ?? new ListObjectsOptions(); _guard.EnsureMaxKeys(effective.MaxKeys); _guard.EnsureListPrefix(effective.Prefix); return ExecuteAsync(() => _provider.ListObjectsAsync(Context(), bucketId, effective, cancellationToken), cancellationToken); }

    public Task<MultipartUploadHandle> CreateMultipartUploadAsync(string bucketId, string objectKey, MultipartUploadOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The capability check comes first, so a provider without multipart support reports that
        // even when the bucket id or key is also invalid.
        _guard.EnsureCapability("SupportsMultipartUpload", _provider.Capabilities.SupportsMultipartUpload); _guard.EnsureBucketId(bucketId); _guard.EnsureObjectKey(objectKey);
        var effective = options ?? new MultipartUploadOptions(); if (effective.Tier is { } t) _guard.EnsureTier(t);
        return ExecuteAsync(() => _provider.CreateMultipartUploadAsync(Context(), bucketId, objectKey, effective, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Part numbers are validated here; handle validity is checked locally, and whether the upload
    /// exists is left to the provider.
    /// </summary>
    public Task<UploadPartResult> UploadPartAsync(MultipartUploadHandle handle, int partNumber, Stream content, CancellationToken cancellationToken = default)
    { EnsureHandle(handle); _guard.EnsurePartNumber(partNumber); ArgumentNullException.ThrowIfNull(content); return ExecuteAsync(() => _provider.UploadPartAsync(Context(), handle, partNumber, content, cancellationToken), cancellationToken); }

    /// <summary>
    /// The part list must be non-null before EnsureParts sees it.
    /// </summary>
    public Task<CompleteMultipartUploadResult> CompleteMultipartUploadAsync(MultipartUploadHandle handle, IReadOnlyList<PartETag> parts, CancellationToken cancellationToken = default)
    { EnsureHandle(handle); ArgumentNullException.ThrowIfNull(parts); _guard.EnsureParts(parts); return ExecuteAsync(() => _provider.CompleteMultipartUploadAsync(Context(), handle, parts, cancellationToken), cancellationToken); }

    public Task AbortMultipartUploadAsync(MultipartUploadHandle handle, CancellationToken cancellationToken = default)
    { EnsureHandle(handle); return ExecuteAsync(() => _provider.AbortMultipartUploadAsync(Context(), handle, cancellationToken), cancellationToken); }

    /// <summary>
    /// As with multipart, the presigned capability is checked before bucket and key, and the expiry
    /// is checked on the defaulted request.
    /// </summary>
    public Task<PresignedUrlResult> GeneratePresignedUrlAsync(string bucketId, string objectKey, PresignedUrlRequest? request = null, CancellationToken cancellationToken = default)
    { _guard.EnsurePresignedCapability(_provider.Capabilities.SupportsPresignedUrls); _guard.EnsureBucketId(bucketId); _guard.EnsureObjectKey(objectKey); var effective = request ?? new PresignedUrlRequest(); _guard.EnsurePresignedExpiry(effective.ExpiresInSeconds); return ExecuteAsync(() => _provider.GeneratePresignedUrlAsync(Context(), bucketId, objectKey, effective, cancellationToken), cancellationToken); }

    /// <summary>
    /// Validation goes straight to the provider's IPresignedReplayProvider implementation and,
    /// unlike most calls, passes no scope context. A provider without that interface gives
    /// INVALID_REQUEST, mapped to 400.
    /// </summary>
    public Task<PresignedValidationResult> ValidatePresignedRequestAsync(PresignedValidationContext context, CancellationToken cancellationToken = default)
    { ArgumentNullException.ThrowIfNull(context); ArgumentException.ThrowIfNullOrWhiteSpace(context.SignatureId); _guard.EnsurePresignedCapability(_provider.Capabilities.SupportsPresignedUrls); if (_provider is not IPresignedReplayProvider replay) throw Error("INVALID_REQUEST", "This provider arm does not expose presigned request validation."); return ExecuteAsync(() => replay.ValidatePresignedRequestAsync(context, cancellationToken), cancellationToken); }

    /// <summary>
    /// Lifecycle transitions are the only part of the policy the guard inspects here.
    /// </summary>
    public Task PutBucketLifecycleAsync(string bucketId, LifecyclePolicy policy, CancellationToken cancellationToken = default)
    { _guard.EnsureCapability("SupportsLifecyclePolicies", _provider.Capabilities.SupportsLifecyclePolicies); _guard.EnsureBucketId(bucketId); ArgumentNullException.ThrowIfNull(policy); _guard.EnsureTransitions(policy.Transitions); return ExecuteAsync(() => _provider.PutLifecycleAsync(Context(), bucketId, policy, cancellationToken), cancellationToken); }

    public Task<LifecyclePolicy> GetBucketLifecycleAsync(string bucketId, CancellationToken cancellationToken = default)
    { _guard.EnsureCapability("SupportsLifecyclePolicies", _provider.Capabilities.SupportsLifecyclePolicies); _guard.EnsureBucketId(bucketId); return ExecuteAsync(() => _provider.GetLifecycleAsync(Context(), bucketId, cancellationToken), cancellationToken); }

    /// <summary>
    /// Residency depends on the existing bucket's constraint and region, which the config does not
    /// carry, so the bucket is fetched before those checks.
    /// </summary>
    public async Task PutBucketReplicationAsync(string bucketId, ReplicationConfig config, CancellationToken cancellationToken = default)
    {
        _guard.EnsureBucketId(bucketId); ArgumentNullException.ThrowIfNull(config); _guard.EnsureReplication(config.Mode, config.DestinationRegions);
        // A failed HeadBucket is mapped like any provider error, so a missing bucket surfaces as
        // NOT_FOUND (404) before any residency check.
        var bucket = await ResolveBucketAsync(bucketId, cancellationToken).ConfigureAwait(false); _guard.EnsureResidency(bucket.DataResidencyConstraint, bucket.Region, config.DestinationRegions); _guard.EnsureDestinationRegionsKnown(config.DestinationRegions);
        if (config.Mode == ReplicationMode.SameRegion) _guard.EnsureCapability("SupportsSameRegionReplication", _provider.Capabilities.SupportsSameRegionReplication);
        if (config.Mode == ReplicationMode.CrossRegion) _guard.EnsureCapability("SupportsCrossRegionReplication", _provider.Capabilities.SupportsCrossRegionReplication);
        // The provider is called only after all checks pass, including the capability check for
        // the requested mode.
        await ExecuteAsync(() => _provider.PutReplicationAsync(Context(), bucketId, config, cancellationToken), cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The capability check passes when the provider supports either same-region or cross-region
    /// replication.
    /// </summary>
    public Task<ReplicationConfig> GetBucketReplicationAsync(string bucketId, CancellationToken cancellationToken = default) { _guard.EnsureCapability("SupportsSameRegionReplication", _provider.Capabilities.SupportsSameRegionReplication || _provider.Capabilities.SupportsCrossRegionReplication); _guard.EnsureBucketId(bucketId); return ExecuteAsync(() => _provider.GetReplicationAsync(Context(), bucketId, cancellationToken), cancellationToken); }

    /// <summary>
    /// RequireAccessKeyProvider throws before ExecuteAsync runs, so an unsupported provider fails
    /// even if the token is already cancelled; null options are replaced with defaults.
    /// </summary>
    public Task<AccessKeySecret> CreateAccessKeyAsync(CreateAccessKeyOptions? options = null, CancellationToken cancellationToken = default) { var keys = RequireAccessKeyProvider(); return ExecuteAsync(() => keys.CreateAccessKeyAsync(Context(), options ?? new CreateAccessKeyOptions(), cancellationToken), cancellationToken); }
    public Task<AccessKeySecret> RotateAccessKeyAsync(string accessKeyId, CancellationToken cancellationToken = default) { ArgumentException.ThrowIfNullOrWhiteSpace(accessKeyId); var keys = RequireAccessKeyProvider(); return ExecuteAsync(() => keys.RotateAccessKeyAsync(Context(), accessKeyId, cancellationToken), cancellationToken); }
    public Task RevokeAccessKeyAsync(string accessKeyId, CancellationToken cancellationToken = default) { ArgumentException.ThrowIfNullOrWhiteSpace(accessKeyId); var keys = RequireAccessKeyProvider(); return ExecuteAsync(() => keys.RevokeAccessKeyAsync(Context(), accessKeyId, cancellationToken), cancellationToken); }
    /// <summary>
    /// Ping calls the provider without a context, so no scope is resolved.
    /// </summary>
    public Task<PingResult> PingAsync(CancellationToken cancellationToken = default) => ExecuteAsync(() => _provider.PingAsync(cancellationToken), cancellationToken);
    /// <summary>
    /// Storage info needs the provider to also implement IStorageInfoProvider; otherwise
    /// INVALID_REQUEST (400) is thrown before the cancellation check.
    /// </summary>
    public Task<StorageInfo> InfoAsync(CancellationToken cancellationToken = default) { if (_provider is not IStorageInfoProvider info) throw Error("INVALID_REQUEST", "This provider arm does not expose storage usage info."); return ExecuteAsync(() => info.InfoAsync(Context(), cancellationToken), cancellationToken); }

    private IAccessKeyProvider RequireAccessKeyProvider() => _provider as IAccessKeyProvider
        ?? throw Error("INVALID_REQUEST", "This provider arm does not expose access-key management.");
    /// <summary>
    /// A new context is built per call, and the resolver is asked for the scope each time.
    /// </summary>
    private StorageProviderContext Context() => new() { Scope = _scopeResolver.Resolve() };
    /// <summary>
    /// Calls the provider directly rather than through ExecuteAsync, so no cancellation check runs
    /// first; failures still go through Map.
    /// </summary>
    private async Task<Bucket> ResolveBucketAsync(string bucketId, CancellationToken cancellationToken) { var result = await _provider.HeadBucketAsync(Context(), bucketId, cancellationToken).ConfigureAwait(false); if (!result.IsSuccess) throw Map(result.Error!); return result.Value!; }
    /// <summary>
    /// Rejects a null handle and a null, empty or whitespace UploadId with ArgumentException types,
    /// not DravonixSdkException.
    /// </summary>
    private static void EnsureHandle(MultipartUploadHandle handle) { ArgumentNullException.ThrowIfNull(handle); ArgumentException.ThrowIfNullOrWhiteSpace(handle.UploadId); }
    /// <summary>
    /// The operation delegate is not invoked when cancellation was already requested; a success
    /// result's Value is returned as is, with no null check.
    /// </summary>
    private static async Task<T> ExecuteAsync<T>(Func<Task<ProviderOperationResult<T>>> operation, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); var result = await operation().ConfigureAwait(false); if (!result.IsSuccess) throw Map(result.Error!); return result.Value!; }
    /// <summary>
    /// Routes locally raised errors through the same mapping as provider errors, so INVALID_REQUEST
    /// becomes status 400.
    /// </summary>
    private static DravonixSdkException Error(string code, string message) => Map(new StorageError(code, message));
    /// <summary>
    /// RetryAfter from the provider error is carried into the exception unchanged.
    /// </summary>
    private static DravonixSdkException Map(StorageError error) => new(error.Code, error.Message, StatusFor(error.Code), retryAfter: error.RetryAfter);
    /// <summary>
    /// Matches exact code strings; for example QUOTA_EXCEEDED gives 429, PRESIGNED_REPLAY gives
    /// 409, and any unlisted code gives 500.
    /// </summary>
    private static int StatusFor(string code) => code switch { "NOT_FOUND" or "MULTIPART_UPLOAD_NOT_FOUND" or "ACCESS_KEY_NOT_FOUND" => 404, "TENANT_ACCESS_DENIED" or "ACCESS_DENIED" => 403, "BUCKET_ALREADY_EXISTS" or "PRESIGNED_REPLAY" => 409, "REGION_NOT_SUPPORTED" or "TIER_NOT_SUPPORTED" or "INVALID_REQUEST" or "PRESIGNED_EXPIRED" => 400, "QUOTA_EXCEEDED" => 429, "RESIDENCY_VIOLATION" or "ENCRYPTION_AT_REST_UNSUPPORTED" or "NO_ELIGIBLE_PROVIDER_RESIDENCY" => 422, "PROVIDER_UNAVAILABLE" => 503, _ => 500 };
    private async Task DispatchReplicationAsync(string bucketId, string objectKey, CancellationToken cancellationToken)
    {
        // The scope is resolved again here, separately from the put's context.
        try { if (!ReferenceEquals(_replicationDispatcher, NullStorageReplicationDispatcher.Instance)) await _replicationDispatcher.DispatchAsync(bucketId, objectKey, _provider.ProviderId, Context().Scope, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { _logger?.LogError(ex, "Could not dispatch replication for {Bucket}/{Key}", bucketId, objectKey); }
    }
}
