/*
 * Declares the key-envelope boundary for payload encryption. Every call is keyed by a StorageScope
 * plus a physical region string. The calls cover resolving the current key reference, wrapping and
 * unwrapping a data key, reading key status, and registering or releasing the object references
 * bound to a key.
 */
namespace Dravonix.Sdk.ObjectStorage.Payload;

using Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Local-floor key-envelope boundary for <c>PAYLOAD-AEAD-1</c>: identity-only,
/// caller-scoped, lost protection material is <c>CryptoUnavailable</c>, never plaintext.
/// </summary>
public interface IPayloadKeyEnvelopeSeam
{
    Task<PayloadKeyReferenceInfo> ProvisionOrResolveCurrentAsync(
        StorageScope scope, string physicalRegion, CancellationToken ct = default);

    /// <summary>
    /// Wrapping takes no key reference, so the seam chooses the key itself. Unwrapping must be
    /// given both the PayloadKeyReferenceInfo and the wrapped data key.
    /// </summary>
    Task<PayloadWrappedDekEnvelope> WrapDekAsync(
        StorageScope scope, string physicalRegion, ReadOnlyMemory<byte> dek, CancellationToken ct = default);

    Task<byte[]> UnwrapDekAsync(
        StorageScope scope,
        string physicalRegion,
        PayloadKeyReferenceInfo key,
        PayloadWrappedDek wrapped,
        CancellationToken ct = default);

    Task<PayloadKeyStatus> GetStatusAsync(
        StorageScope scope, string physicalRegion, CancellationToken ct = default);

    /// <summary>
    /// Register and release are counterparts. Each pairs an object reference string with a key
    /// reference within the same scope and region.
    /// </summary>
    Task RegisterReferenceAsync(
        StorageScope scope, string physicalRegion, PayloadKeyReferenceInfo key, string objectRef, CancellationToken ct = default);

    Task ReleaseReferenceAsync(
        StorageScope scope, string physicalRegion, PayloadKeyReferenceInfo key, string objectRef, CancellationToken ct = default);
}
