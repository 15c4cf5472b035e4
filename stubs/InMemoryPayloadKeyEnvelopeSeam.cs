// Stand-in for the key-management service behind IPayloadKeyEnvelopeSeam, which a deployment
// hands to LocalStorageProvider. Keys live in this process only and are lost when it exits.
using System.Security.Cryptography;
using Dravonix.Sdk.ObjectStorage;
using Dravonix.Sdk.ObjectStorage.Payload;

namespace Stubs;

/// <summary>
/// One random 256-bit key-encryption key per (scope identity, physical region), created on first
/// use. DEKs are sealed under it with AES-GCM and open only for the same scope, region and key
/// reference.
/// </summary>
public sealed class InMemoryPayloadKeyEnvelopeSeam : IPayloadKeyEnvelopeSeam
{
    private const string ProfileId = "AES-256-GCM-KEYWRAP";
    private readonly Dictionary<(string Scope, string Region), KeyState> _keys = new();

    public Task<PayloadKeyReferenceInfo> ProvisionOrResolveCurrentAsync(StorageScope scope, string physicalRegion, CancellationToken ct = default)
        => Task.FromResult(Resolve(scope, physicalRegion).Reference);

    public Task<PayloadWrappedDekEnvelope> WrapDekAsync(StorageScope scope, string physicalRegion, ReadOnlyMemory<byte> dek, CancellationToken ct = default)
    {
        var key = Resolve(scope, physicalRegion);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealedDek = new byte[dek.Length + 16];
        using (var aes = new AesGcm(key.Kek, 16))
        {
            aes.Encrypt(nonce, dek.Span, sealedDek.AsSpan(0, dek.Length), sealedDek.AsSpan(dek.Length));
        }

        return Task.FromResult(new PayloadWrappedDekEnvelope
        {
            Key = key.Reference,
            Wrapped = new PayloadWrappedDek { Ciphertext = sealedDek, Nonce = nonce, WrapOperationId = $"wrap-{Guid.NewGuid():N}" },
        });
    }

    public Task<byte[]> UnwrapDekAsync(StorageScope scope, string physicalRegion, PayloadKeyReferenceInfo key, PayloadWrappedDek wrapped, CancellationToken ct = default)
    {
        var state = Existing(scope, physicalRegion, key);
        if (wrapped?.Ciphertext is not { Length: >= 16 } || wrapped.Nonce is not { Length: 12 })
        {
            throw new PayloadKeySeamException("The wrapped DEK is malformed.");
        }

        var dek = new byte[wrapped.Ciphertext.Length - 16];
        try
        {
            using var aes = new AesGcm(state.Kek, 16);
            aes.Decrypt(wrapped.Nonce, wrapped.Ciphertext.AsSpan(0, dek.Length), wrapped.Ciphertext.AsSpan(dek.Length), dek);
            return Task.FromResult(dek);
        }
        catch (CryptographicException ex)
        {
            throw new PayloadKeySeamException("The wrapped DEK failed authentication under this key.", ex);
        }
    }

    public Task<PayloadKeyStatus> GetStatusAsync(StorageScope scope, string physicalRegion, CancellationToken ct = default)
    {
        lock (_keys)
        {
            return Task.FromResult(_keys.TryGetValue((scope.Identity, physicalRegion), out var state)
                ? new PayloadKeyStatus { State = "Active", CurrentVersion = state.Reference.KeyVersion }
                : new PayloadKeyStatus { State = "NotProvisioned", CurrentVersion = 0 });
        }
    }

    public Task RegisterReferenceAsync(StorageScope scope, string physicalRegion, PayloadKeyReferenceInfo key, string objectRef, CancellationToken ct = default)
    {
        var state = Existing(scope, physicalRegion, key);
        lock (state.References) state.References.Add(objectRef);
        return Task.CompletedTask;
    }

    public Task ReleaseReferenceAsync(StorageScope scope, string physicalRegion, PayloadKeyReferenceInfo key, string objectRef, CancellationToken ct = default)
    {
        var state = Existing(scope, physicalRegion, key);
        lock (state.References) state.References.Remove(objectRef);
        return Task.CompletedTask;
    }

    private KeyState Resolve(StorageScope scope, string physicalRegion)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(physicalRegion);
        lock (_keys)
        {
            if (!_keys.TryGetValue((scope.Identity, physicalRegion), out var state))
            {
                state = new KeyState(new PayloadKeyReferenceInfo { KeyId = $"kek-{Guid.NewGuid():N}", KeyVersion = 1, ProfileId = ProfileId }, RandomNumberGenerator.GetBytes(32));
                _keys[(scope.Identity, physicalRegion)] = state;
            }

            return state;
        }
    }

    private KeyState Existing(StorageScope scope, string physicalRegion, PayloadKeyReferenceInfo key)
    {
        lock (_keys)
        {
            if (scope is null || key is null || !_keys.TryGetValue((scope.Identity, physicalRegion), out var state) || state.Reference != key)
            {
                throw new PayloadKeySeamException("No key with this reference exists for the scope and region.");
            }

            return state;
        }
    }

    private sealed record KeyState(PayloadKeyReferenceInfo Reference, byte[] Kek)
    {
        public HashSet<string> References { get; } = new(StringComparer.Ordinal);
    }
}
