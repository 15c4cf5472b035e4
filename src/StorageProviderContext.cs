using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Describes the runtime context for a single storage operation. Carried across all provider methods.
/// Consumers derive project/organization scoping from <see cref="Scope"/>, not from provider-specific fields.
/// </summary>
public sealed record StorageProviderContext
{
    /// <summary>
    /// Identity scope under which the operation runs. Carries the project and organization identifiers.
    /// Resolved by a consumer-owned <see cref="IStorageScopeResolver"/> and immutable for the operation.
    /// </summary>
    public required StorageScope Scope { get; init; }

    /// <summary>
    /// Convenience projection of the scope's structured tenant identity. Equals
    /// <see cref="StorageScope.Identity"/>.
    /// </summary>
    public string Identity => Scope.Identity;
}
