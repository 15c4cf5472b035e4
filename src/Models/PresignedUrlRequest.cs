/*
 * Describes a wanted presigned URL: its method, lifetime and optional bindings.
 */
namespace Dravonix.Sdk.ObjectStorage.Models;

public sealed record PresignedUrlRequest
{
    public PresignedMethod Method { get; init; }
    /// <summary>
    /// 900 seconds is fifteen minutes.
    /// </summary>
    public int ExpiresInSeconds { get; init; } = 900;
    public string? SessionTokenBinding { get; init; }
    public string? IpRangeBinding { get; init; }
}
