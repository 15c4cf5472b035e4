using System.Buffers.Binary;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// The 96-bit chunk nonce, derived rather than drawn: generation, part number (0 for a direct PUT)
/// and the chunk's ordinal within its part, each big-endian. The writer and both readers derive
/// the same bytes, so a stored nonce is checked rather than trusted.
/// </summary>
public static class PayloadNonce
{
    public static void Write(Span<byte> nonce, int partNumber, long chunkOrdinal, uint generation)
    {
        if (nonce.Length != PayloadFrameFormat.GcmNonceBytes)
        {
            throw new PayloadFormatException("A chunk nonce must be exactly 96 bits.");
        }

        if (partNumber < 0 || chunkOrdinal < 0 || chunkOrdinal > PayloadFrameFormat.MaxChunksPerObject)
        {
            throw new PayloadFormatException("A chunk nonce part number and ordinal must lie within the object geometry.");
        }

        BinaryPrimitives.WriteUInt32BigEndian(nonce, generation);
        BinaryPrimitives.WriteUInt32BigEndian(nonce[4..], (uint)partNumber);
        BinaryPrimitives.WriteUInt32BigEndian(nonce[8..], (uint)chunkOrdinal);
    }

    public static byte[] Derive(int partNumber, long chunkOrdinal, uint generation)
    {
        var nonce = new byte[PayloadFrameFormat.GcmNonceBytes];
        Write(nonce, partNumber, chunkOrdinal, generation);
        return nonce;
    }
}

/// <summary>Rewrite generations: every overwrite of a key seals under the successor.</summary>
public static class PayloadGeneration
{
    public static uint Next(uint current) => current == uint.MaxValue
        ? throw new PayloadFormatException("The object rewrite generation is exhausted.")
        : current + 1;
}

/// <summary>
/// The object identity bound into every chunk AAD and envelope: a digest of the scope identity,
/// bucket and key, so the same object always derives the same id and no other object can.
/// </summary>
public static class PayloadObjectIdentity
{
    public static string Create(StorageScope scope, string bucket, string key)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(bucket);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        using var buffer = new MemoryStream(256);
        PayloadCanonical.WriteString(buffer, "DRAVONIX-PAYLOAD-OBJECT-2");
        PayloadCanonical.WriteString(buffer, scope.Identity);
        PayloadCanonical.WriteString(buffer, bucket);
        PayloadCanonical.WriteString(buffer, key);
        return "obj-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
    }

    /// <summary>The key-boundary reference of one generation of an object.</summary>
    public static string ReferenceFor(string objectId, uint generation) => $"{objectId}/g{generation}";
}
