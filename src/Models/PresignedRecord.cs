/*
 * Holds the stored facts of one presigned grant, identified by its signature id.
 */
namespace Dravonix.Sdk.ObjectStorage.Models;

public sealed record PresignedRecord
{
    public required string ScopeIdentity { get; init; }
    public required string BucketId { get; init; }
    public required string ObjectKey { get; init; }
    public required PresignedMethod Method { get; init; }
    public required string SignatureId { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Only the two bindings are optional; every other field must be set when the record is
    /// created.
    /// </summary>
    public string? SessionTokenBinding { get; init; }
    public string? IpRangeBinding { get; init; }
}
