using System;
using System.Collections.Generic;

namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Represents metadata describing an object stored in a storage provider.
/// </summary>
public sealed record StorageObject
{
    /// <summary>
    /// Gets the identifier of the bucket in which the object resides.
    /// </summary>
    public required string BucketId { get; init; }

    /// <summary>
    /// Gets the object key within the bucket.
    /// </summary>
    public required string ObjectKey { get; init; }

    /// <summary>
    /// Gets the object size in bytes.
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// Gets the provider-reported object entity tag.
    /// </summary>
    public required string ETag { get; init; }

    /// <summary>
    /// Gets the storage tier in which the object physically resides.
    /// </summary>
    public StorageTier Tier { get; init; }

    /// <summary>
    /// Gets the UTC timestamp of the most recent object modification.
    /// </summary>
    public DateTimeOffset LastModified { get; init; }

    /// <summary>
    /// Gets normalized object metadata. Keys use ordinal case-sensitive comparison.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
