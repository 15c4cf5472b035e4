using System.Text.Json;
using System.Text.Json.Serialization;
using Dravonix.Sdk.Core.Errors;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Transition envelope that carries a wrapped DEK together with its key reference.
/// </summary>
public sealed record PayloadWrappedDekEnvelope
{
    /// <summary>Key reference advertised by the wrapped-DEK system associated data.</summary>
    public required PayloadKeyReferenceInfo Key { get; init; }

    /// <summary>Wrapped key material plus its integrity tag.</summary>
    public required PayloadWrappedDek Wrapped { get; init; }
}

/// <summary>
/// Machine-readable tenant-visible root crypto-state advertised alongside payload responses.
/// Carries the public state/version pair plus an optional reporting
/// expiry; never raw key material.
/// </summary>
public sealed record PayloadKeyStatus
{
    /// <summary>The delivery-state group advertised by the root crypto-state API.</summary>
    public required string State { get; init; }

    /// <summary>The current wrapped-DEK version.</summary>
    public required ulong CurrentVersion { get; init; }

    /// <summary>
    /// Optional operator reporting threshold for retiring the prior delivery.
    /// Never proof that the protected secret has been destroyed.
    /// </summary>
    public DateTimeOffset? OldKeyValidUntilUtc { get; init; }
}
