namespace Dravonix.Sdk.ObjectStorage;

/// <summary>Optional fan-out after primary logical PUT; no cluster I/O in adapter.</summary>
public interface IStorageReplicationDispatcher
{
    /// <summary>
    /// This is called after the primary logical PUT. sourceArmId names the arm that accepted that
    /// write, and scope carries the tenant for the fan-out.
    /// </summary>
    Task DispatchAsync(string bucketId, string objectKey, string sourceArmId, StorageScope scope, CancellationToken cancellationToken = default);
}
