namespace Dravonix.Sdk.ObjectStorage;

using Dravonix.Sdk.ObjectStorage.Models;

/// <summary>Optional capability for detailed capacity and usage reporting.</summary>
public interface IStorageInfoProvider
{
    /// <summary>
    /// TotalBytes and UsedBytes in StorageInfo are nullable, so a provider may leave usage
    /// unreported.
    /// </summary>
    Task<ProviderOperationResult<StorageInfo>> InfoAsync(
        StorageProviderContext context,
        CancellationToken cancellationToken = default);
}
