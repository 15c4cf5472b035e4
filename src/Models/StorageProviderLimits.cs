using System;

namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Describes operational limits supported by an Dravonix Object Storage provider.
/// </summary>
public sealed class StorageProviderLimits
{
    /// <summary>
    /// Gets the maximum object size, in bytes.
    /// </summary>
    public long MaxObjectSizeBytes { get; init; } = 5L * 1024L * 1024L * 1024L * 1024L;

    /// <summary>
    /// Gets the maximum multipart upload part size, in bytes.
    /// </summary>
    public long MaxPartSizeBytes { get; init; } = 5L * 1024L * 1024L * 1024L;

    /// <summary>
    /// Gets the maximum number of parts permitted in one multipart upload.
    /// </summary>
    public int MaxPartsPerMultipartUpload { get; init; } = 10_000;

    /// <summary>
    /// Gets the maximum number of buckets that can be created by one tenant.
    /// </summary>
    public int MaxBucketsPerTenant { get; init; } = 1_000;

    /// <summary>
    /// Gets the maximum number of objects returned in one paged list response.
    /// </summary>
    public int MaxKeysPerListRequest { get; init; } = 1_000;

    /// <summary>
    /// Gets the maximum duration through which a pre-signed URL remains valid.
    /// </summary>
    public TimeSpan MaxPresignedUrlExpiry { get; init; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Gets the maximum number of pre-signed URL records retained while issuing and evaluating temporary access.
    /// </summary>
    public int MaxPresignedRecords { get; init; } = 100_000;

    /// <summary>
    /// Gets the minimum multipart part number that may be supplied by an upload operation.
    /// </summary>
    public int MinMultipartPartNumber { get; init; } = 1;

    /// <summary>
    /// Gets the maximum multipart part number that may be supplied by an upload operation.
    /// </summary>
    public int MaxMultipartPartNumber { get; init; } = 10_000;
}
