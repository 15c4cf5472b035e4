namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Represents the result of persisting an object into a storage provider.
/// </summary>
public sealed record PutObjectResult
{
    /// <summary>
    /// Gets metadata describing the persisted object.
    /// </summary>
    public required StorageObject Object { get; init; }
}
