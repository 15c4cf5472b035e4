namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Input element to CompleteMultipartUpload.
/// </summary>
public sealed record PartETag
{
    /// <summary>
    /// S3 accepts part numbers from 1 to 10,000; this type does not check the range.
    /// </summary>
    public required int PartNumber { get; init; }

    public required string ETag { get; init; }
}
