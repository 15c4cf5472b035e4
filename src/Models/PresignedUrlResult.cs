/*
 * Carries an issued presigned URL together with its expiry and signature id.
 */
namespace Dravonix.Sdk.ObjectStorage.Models;

public sealed record PresignedUrlResult
{
    public required string Url { get; init; }
    /// <summary>
    /// Not required, so it stays default(DateTimeOffset) if left unset.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }
    public required string SignatureId { get; init; }
}
