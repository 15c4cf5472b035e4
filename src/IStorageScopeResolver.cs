namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Resolves caller path binding into a logical <see cref="StorageScope"/> without S3 or
/// per-tenant bucket topology. <see cref="TenantResolution.Shared"/> uses env GUID when set.
/// </summary>
public interface IStorageScopeResolver
{
    /// <summary>
    /// Resolve takes no arguments, so any caller path binding must already be captured by the
    /// implementation.
    /// </summary>
    StorageScope Resolve();
}
