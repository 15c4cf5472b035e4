namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Describes options for paged object listing within a bucket.
/// </summary>
public sealed class ListObjectsOptions
{
    /// <summary>
    /// Gets the optional key prefix filter.
    /// </summary>
    public string? Prefix { get; init; }

    /// <summary>
    /// Gets the optional delimiter used for hierarchical object key representation.
    /// </summary>
    public string? Delimiter { get; init; }

    /// <summary>
    /// Gets the maximum number of objects returned in a page.
    /// </summary>
    public int MaxKeys { get; init; } = 1000;

    /// <summary>
    /// Gets an opaque continuation token returned from a previous list operation.
    /// </summary>
    public string? ContinuationToken { get; init; }
}
