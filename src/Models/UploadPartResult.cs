namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Returned after a successful part upload.
/// </summary>
public sealed record UploadPartResult
{
    public required int PartNumber { get; init; }

    /// <summary>
    /// Shares its name with the PartETag type and pairs with PartNumber as that record's ETag.
    /// </summary>
    public required string PartETag { get; init; }
}
