/*
 * Declares the caller-facing operations for buckets, objects, multipart uploads, presigned URLs,
 * lifecycle and replication settings, access keys and health checks. Unlike IStorageProvider,
 * these methods take no StorageProviderContext and return plain results rather than
 * ProviderOperationResult wrappers. Several option parameters are nullable here but required at
 * the provider level. The multipart calls are chained through the MultipartUploadHandle that
 * CreateMultipartUploadAsync returns.
 */
namespace Dravonix.Sdk.ObjectStorage;

using Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Canonical ObjectStorage client: isolated from <see cref="IFileStorageClient"/>
/// and <see cref="IReplicatedStorageClient"/>. Physical regions must not appear in
/// request models; resolver + provider metadata rewrite bucket identifiers.
/// </summary>
public interface IObjectStorageClient
{
    /// <summary>
    /// Bucket creation requires options, whereas object, list and multipart calls accept null
    /// options.
    /// </summary>
    Task<Bucket> CreateBucketAsync(string bucketId, BucketCreateOptions options, CancellationToken cancellationToken = default);
    Task DeleteBucketAsync(string bucketId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Bucket>> ListBucketsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The content stream is supplied by the caller and passed in as is, with optional put
    /// settings.
    /// </summary>
    Task<PutObjectResult> PutObjectAsync(
        string bucketId,
        string objectKey,
        Stream content,
        PutObjectOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<GetObjectResult> GetObjectAsync(
        string bucketId,
        string objectKey,
        GetObjectOptions? options = null,
        CancellationToken cancellationToken = default);

    Task DeleteObjectAsync(string bucketId, string objectKey, CancellationToken cancellationToken = default);
    Task<StorageObject> HeadObjectAsync(string bucketId, string objectKey, CancellationToken cancellationToken = default);
    Task<ListObjectsResult> ListObjectsAsync(
        string bucketId,
        ListObjectsOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Begins a multipart upload. The returned handle carries the tenant, bucket, key and upload
    /// id, so the later part, complete and abort calls need nothing else to locate the upload.
    /// </summary>
    Task<MultipartUploadHandle> CreateMultipartUploadAsync(
        string bucketId,
        string objectKey,
        MultipartUploadOptions? options = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// partNumber selects the slot that this stream fills within the upload named by the handle.
    /// </summary>
    Task<UploadPartResult> UploadPartAsync(
        MultipartUploadHandle handle,
        int partNumber,
        Stream content,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The parts list tells completion which uploaded parts make up the final object.
    /// </summary>
    Task<CompleteMultipartUploadResult> CompleteMultipartUploadAsync(
        MultipartUploadHandle handle,
        IReadOnlyList<PartETag> parts,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Ends the upload named by the handle without producing an object.
    /// </summary>
    Task AbortMultipartUploadAsync(MultipartUploadHandle handle, CancellationToken cancellationToken = default);

    /// <summary>
    /// The request is nullable, so a URL can be generated without explicit presign settings.
    /// </summary>
    Task<PresignedUrlResult> GeneratePresignedUrlAsync(
        string bucketId,
        string objectKey,
        PresignedUrlRequest? request = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Validation works from a PresignedValidationContext alone, not from a bucket and key pair.
    /// </summary>
    Task<PresignedValidationResult> ValidatePresignedRequestAsync(
        PresignedValidationContext context,
        CancellationToken cancellationToken = default);

    Task PutBucketLifecycleAsync(string bucketId, LifecyclePolicy policy, CancellationToken cancellationToken = default);
    Task<LifecyclePolicy> GetBucketLifecycleAsync(string bucketId, CancellationToken cancellationToken = default);

    Task PutBucketReplicationAsync(string bucketId, ReplicationConfig config, CancellationToken cancellationToken = default);
    Task<ReplicationConfig> GetBucketReplicationAsync(string bucketId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Access key calls live on the client even though providers expose them only through the
    /// optional IAccessKeyProvider capability.
    /// </summary>
    Task<AccessKeySecret> CreateAccessKeyAsync(
        CreateAccessKeyOptions? options = null,
        CancellationToken cancellationToken = default);
    Task<AccessKeySecret> RotateAccessKeyAsync(string accessKeyId, CancellationToken cancellationToken = default);
    Task RevokeAccessKeyAsync(string accessKeyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// PingAsync and InfoAsync take no bucket or scope arguments and report on the storage as a
    /// whole.
    /// </summary>
    Task<PingResult> PingAsync(CancellationToken cancellationToken = default);
    Task<StorageInfo> InfoAsync(CancellationToken cancellationToken = default);
}
