using System;
using System.Collections.Generic;

namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Describes options for persisting an object into a storage provider.
/// </summary>
public sealed class PutObjectOptions
{
    /// <summary>
    /// Gets the optional target storage tier. Omitted indicates the provider default tier.
    /// </summary>
    public StorageTier? Tier { get; init; }

    /// <summary>
    /// Gets user metadata to persist with the object. Keys use ordinal case-sensitive comparison.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
