using System.IO;

namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Represents an object selected from storage and its readable content stream.
/// </summary>
public sealed record GetObjectResult
{
    /// <summary>
    /// Gets object metadata associated with the content stream.
    /// </summary>
    public required StorageObject Object { get; init; }

    /// <summary>
    /// Gets a forward-only readable stream containing the object content. The caller owns its disposal.
    /// </summary>
    public required Stream Content { get; init; }
}
