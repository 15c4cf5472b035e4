using System;
using System.Collections.Generic;

namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Represents a deterministic page of objects and optional common prefixes.
/// </summary>
public sealed record ListObjectsResult
{
    /// <summary>
    /// Gets the lexicographically sorted objects included in this page.
    /// </summary>
    public IReadOnlyList<StorageObject> Objects { get; init; } = Array.Empty<StorageObject>();

    /// <summary>
    /// Gets the opaque token to request the next page, or <see langword="null" /> when enumeration is complete.
    /// </summary>
    public string? ContinuationToken { get; init; }

    /// <summary>
    /// Gets lexicographically sorted common prefixes represented by delimited keys.
    /// </summary>
    public IReadOnlyList<string> CommonPrefixes { get; init; } = Array.Empty<string>();
}
