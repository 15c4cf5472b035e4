namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Returned after a multipart upload is finalized.
/// </summary>
public sealed record CompleteMultipartUploadResult
{
    /// <summary>
    /// Required, so unlike PresignedValidationResult.Object it is always set at construction.
    /// </summary>
    public required StorageObject Object { get; init; }
}
