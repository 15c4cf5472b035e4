namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Describes options for retrieving object content and metadata.
/// </summary>
public sealed class GetObjectOptions
{
    /// <summary>
    /// Gets the inclusive zero-based start byte of a content range.
    /// </summary>
    public long? RangeStart { get; init; }

    /// <summary>
    /// Gets the inclusive zero-based end byte of a content range.
    /// </summary>
    public long? RangeEnd { get; init; }
}
