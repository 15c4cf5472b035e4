/*
 * Holds an optional cap on local storage size, in bytes.
 */
namespace Dravonix.Sdk.ObjectStorage;

public sealed class LocalStorageCapacitySettings
{
    public long? MaxStorageBytes { get; init; }
}
