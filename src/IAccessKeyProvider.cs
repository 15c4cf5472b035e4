/*
 * Declares an optional provider capability for the create, rotate and revoke steps of an API
 * access key. Each step takes a StorageProviderContext and returns a ProviderOperationResult
 * instead of a bare value.
 */
namespace Dravonix.Sdk.ObjectStorage;

using Dravonix.Sdk.ObjectStorage.Models;

/// <summary>Optional capability for API access key lifecycle.</summary>
public interface IAccessKeyProvider
{
    Task<ProviderOperationResult<AccessKeySecret>> CreateAccessKeyAsync(
        StorageProviderContext context,
        CreateAccessKeyOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rotation takes only an existing key id and, like creation, returns a new AccessKeySecret.
    /// </summary>
    Task<ProviderOperationResult<AccessKeySecret>> RotateAccessKeyAsync(
        StorageProviderContext context,
        string accessKeyId,
        CancellationToken cancellationToken = default);

    Task<ProviderOperationResult<bool>> RevokeAccessKeyAsync(
        StorageProviderContext context,
        string accessKeyId,
        CancellationToken cancellationToken = default);
}
