/*
 * Declares what every storage backend must implement. Each data operation takes a
 * StorageProviderContext first and returns a ProviderOperationResult, so success and failure
 * travel as values. Access keys, presigned replay validation and detailed info are not part of
 * this contract. They come from the separate optional interfaces IAccessKeyProvider,
 * IPresignedReplayProvider and IStorageInfoProvider. Option parameters are non-nullable here,
 * unlike their nullable counterparts on IObjectStorageClient. The multipart calls depend on the
 * MultipartUploadHandle returned by CreateMultipartUploadAsync.
 */
namespace Dravonix.Sdk.ObjectStorage;

using Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Provider contract: logical <see cref="StorageScope"/> and <see cref="StorageProviderContext"/>
/// rewrite physical bucket/container naming; providers must not expose region endpoints as ids.
/// </summary>
public interface IStorageProvider
{
    /// <summary>
    /// Identifies this provider, alongside its declared capabilities and limits.
    /// </summary>
    string ProviderId { get; }
    StorageProviderCapabilities Capabilities { get; }
    StorageProviderLimits Limits { get; }

    /// <summary>
    /// Bucket operations return bool where no data comes back, so deletion reports its outcome
    /// through ProviderOperationResult&lt;bool&gt;.
    /// </summary>
    Task<ProviderOperationResult<Bucket>> CreateBucketAsync(
        StorageProviderContext context,
        string bucketId,
        BucketCreateOptions options,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<bool>> DeleteBucketAsync(
        StorageProviderContext context,
        string bucketId,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<IReadOnlyList<Bucket>>> ListBucketsAsync(
        StorageProviderContext context,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// HeadBucketAsync has no counterpart on IObjectStorageClient and exists only at the provider
    /// level.
    /// </summary>
    Task<ProviderOperationResult<Bucket>> HeadBucketAsync(
        StorageProviderContext context,
        string bucketId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// options is never null here. The Dravonix payload envelope fields reach the provider through
    /// it.
    /// </summary>
    Task<ProviderOperationResult<PutObjectResult>> PutObjectAsync(
        StorageProviderContext context,
        string bucketId,
        string objectKey,
        Stream content,
        PutObjectOptions options,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Options are required here too, so get settings always arrive as an instance.
    /// </summary>
    Task<ProviderOperationResult<GetObjectResult>> GetObjectAsync(
        StorageProviderContext context,
        string bucketId,
        string objectKey,
        GetObjectOptions options,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<bool>> DeleteObjectAsync(
        StorageProviderContext context,
        string bucketId,
        string objectKey,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<StorageObject>> HeadObjectAsync(
        StorageProviderContext context,
        string bucketId,
        string objectKey,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<ListObjectsResult>> ListObjectsAsync(
        StorageProviderContext context,
        string bucketId,
        ListObjectsOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts a multipart upload. The returned handle is the only input that UploadPartAsync,
    /// CompleteMultipartUploadAsync and AbortMultipartUploadAsync receive besides the context.
    /// </summary>
    Task<ProviderOperationResult<MultipartUploadHandle>> CreateMultipartUploadAsync(
        StorageProviderContext context,
        string bucketId,
        string objectKey,
        MultipartUploadOptions options,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Each call stores one numbered part under the handle's upload.
    /// </summary>
    Task<ProviderOperationResult<UploadPartResult>> UploadPartAsync(
        StorageProviderContext context,
        MultipartUploadHandle handle,
        int partNumber,
        Stream content,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Completion receives the PartETag list naming the parts to assemble.
    /// </summary>
    Task<ProviderOperationResult<CompleteMultipartUploadResult>> CompleteMultipartUploadAsync(
        StorageProviderContext context,
        MultipartUploadHandle handle,
        IReadOnlyList<PartETag> parts,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Abort reports its outcome as a bool rather than returning nothing.
    /// </summary>
    Task<ProviderOperationResult<bool>> AbortMultipartUploadAsync(
        StorageProviderContext context,
        MultipartUploadHandle handle,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Providers only generate presigned URLs. Validating a presigned request is handled by the
    /// optional IPresignedReplayProvider.
    /// </summary>
    Task<ProviderOperationResult<PresignedUrlResult>> GeneratePresignedUrlAsync(
        StorageProviderContext context,
        string bucketId,
        string objectKey,
        PresignedUrlRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The lifecycle and replication setters return bool results, and the getters return the stored
    /// policy or config.
    /// </summary>
    Task<ProviderOperationResult<bool>> PutLifecycleAsync(
        StorageProviderContext context,
        string bucketId,
        LifecyclePolicy policy,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<LifecyclePolicy>> GetLifecycleAsync(
        StorageProviderContext context,
        string bucketId,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<bool>> PutReplicationAsync(
        StorageProviderContext context,
        string bucketId,
        ReplicationConfig config,
        CancellationToken cancellationToken = default);
    Task<ProviderOperationResult<ReplicationConfig>> GetReplicationAsync(
        StorageProviderContext context,
        string bucketId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ping takes no StorageProviderContext, so it checks the provider as a whole rather than a
    /// scope.
    /// </summary>
    Task<ProviderOperationResult<PingResult>> PingAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, unlike every other member. It turns a thrown exception into a StorageError
    /// value.
    /// </summary>
    StorageError MapError(Exception exception);
}
