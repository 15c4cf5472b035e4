/*
 * Reports whether a presigned request was accepted, with an optional object.
 */
namespace Dravonix.Sdk.ObjectStorage.Models;

public sealed record PresignedValidationResult
{
    public bool Accepted { get; init; }
    public StorageObject? Object { get; init; }
}
