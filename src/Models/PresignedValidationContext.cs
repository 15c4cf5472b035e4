namespace Dravonix.Sdk.ObjectStorage.Models;

public sealed record PresignedValidationContext
{
    public required string SignatureId { get; init; }

    /// <summary>
    /// Canonical identity of the scope this presigned URL is bound to.
    /// Defaults to empty.
    /// </summary>
    public string ScopeIdentity { get; init; } = "";

    public string BucketId { get; init; } = "";
    public string ObjectKey { get; init; } = "";
    /// <summary>
    /// Not required; if unset, it takes the PresignedMethod member whose value is zero.
    /// </summary>
    public PresignedMethod Method { get; init; }
    public string? CallerIp { get; init; }
    public string? SessionTokenDigest { get; init; }
}
