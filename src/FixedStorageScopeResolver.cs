using System;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Scope resolver that returns a single, fixed <see cref="StorageScope"/> value regardless of the
/// calling context. Used by tests and in-package scenarios where every operation runs in one
/// explicit tenant.
/// </summary>
public sealed class FixedStorageScopeResolver : IStorageScopeResolver
{
    public FixedStorageScopeResolver(StorageScope scope)
    {
        // Null is rejected up front, so Resolve never returns null.
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    public StorageScope Scope { get; }

    public StorageScope Resolve() => Scope;
}
