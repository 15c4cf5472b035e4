using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// The keyed completion commitment: an HMAC-SHA-256, under a per-scope commitment key, over the
/// canonical encoding of the resolved ordered part list together with the scope and the
/// committed length.
/// </summary>
public static class PayloadCompletionCommitment
{
    /// <summary>The canonical HMAC input label.</summary>
    public const string Label = "DRAVONIX-PAYLOAD-COMMIT-1";

    /// <summary>The HMAC hash-algorithm label bound into the canonical input.</summary>
    public const string Algorithm = "HMAC-SHA-256";

    /// <summary>The commitment input version.</summary>
    public const int Version = 1;

    /// <summary>The committed record's HMAC output length in bytes (an unpadded 32-byte digest).</summary>
    public const int MacLength = 32;

    /// <summary>Computes the keyed commitment over the resolved ordered part list and committed length.</summary>
    public static byte[] Compute(
        ReadOnlySpan<byte> commitmentKey,
        StorageScope scope,
        string physicalRegion,
        string objectId,
        uint generation,
        string uploadId,
        long committedLength,
        IReadOnlyList<PayloadPartManifest> parts)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(objectId);
        // A completion commitment only exists for multipart uploads, so an upload id is required.
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadId);
        if (committedLength < 0)
        {
            throw new PayloadFormatException("The committed length must not be negative.");
        }

        using var input = new MemoryStream(1024);
        WriteCanonicalInput(input, scope, physicalRegion, objectId, generation, uploadId, committedLength, parts);
        using var hmac = new HMACSHA256(commitmentKey.ToArray());
        // GetBuffer returns the backing array, which can be larger than the data. Only the written
        // Length is hashed.
        return hmac.ComputeHash(input.GetBuffer(), 0, (int)input.Length);
    }

    /// <summary>
    /// Re-computes the commitment and compares it to the committed record in constant time, so a
    /// forged alternative part list, size mapping or length cannot be made accepted.
    /// </summary>
    public static void Verify(
        ReadOnlySpan<byte> commitmentKey,
        StorageScope scope,
        string physicalRegion,
        string objectId,
        uint generation,
        string uploadId,
        long committedLength,
        IReadOnlyList<PayloadPartManifest> parts,
        ReadOnlySpan<byte> expectedMac)
    {
        // The length is checked first so a missing or truncated MAC reports as such instead of as
        // a mismatch.
        if (expectedMac.Length != MacLength)
        {
            throw new PayloadIntegrityException(
                $"The manifest MAC is missing or truncated (expected {MacLength} bytes).");
        }

        var computed = Compute(commitmentKey, scope, physicalRegion, objectId, generation, uploadId, committedLength, parts);
        // A fixed-time comparison keeps the comparison time independent of how many leading bytes
        // match.
        if (!CryptographicOperations.FixedTimeEquals(computed, expectedMac.ToArray()))
        {
            throw new PayloadIntegrityException(
                "The keyed completion record does not match the manifest (truncation, substitution or tampering).");
        }
    }

    private static void WriteCanonicalInput(
        MemoryStream buffer,
        StorageScope scope,
        string physicalRegion,
        string objectId,
        uint generation,
        string uploadId,
        long committedLength,
        IReadOnlyList<PayloadPartManifest> parts)
    {
        // The label, format version, algorithm and input version lead the input so commitments
        // from other encodings or versions never collide.
        PayloadCanonical.WriteString(buffer, Label);
        // 2 is the payload format version, the same value written into the ciphertext header.
        PayloadCanonical.WriteUInt32(buffer, PayloadWireProfile.Version);
        PayloadCanonical.WriteString(buffer, Algorithm);
        PayloadCanonical.WriteUInt32(buffer, Version);
        PayloadCanonical.WriteString(buffer, scope.Tenant);
        PayloadCanonical.WriteString(buffer, scope.Application);
        PayloadCanonical.WriteString(buffer, scope.Mode);
        PayloadCanonical.WriteString(buffer, scope.Namespace);
        // A null region is encoded as empty, so null and "" produce the same MAC.
        PayloadCanonical.WriteString(buffer, physicalRegion ?? string.Empty);
        PayloadCanonical.WriteString(buffer, objectId);
        PayloadCanonical.WriteUInt64(buffer, generation);
        PayloadCanonical.WriteString(buffer, uploadId);
        // The length was checked non-negative in Compute, so this cast preserves the value.
        PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)committedLength));
        // A checked cast throws OverflowException rather than encoding a wrapped count.
        PayloadCanonical.WriteUInt32(buffer, checked((uint)parts.Count));
        for (var i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            // Parts must be numbered exactly 1..n in list order. For example, [1, 2, 4] fails at
            // the third entry. An empty list encodes a count of 0 and no parts.
            if (p.PartNumber != i + 1)
            {
                throw new PayloadFormatException(
                    $"The completion manifest must be strictly ascending with no gaps; part {p.PartNumber} is out of sequence.");
            }

            PayloadCanonical.WriteUInt32(buffer, unchecked((uint)p.PartNumber));
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.PlaintextLength));
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.StoredLength));
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.ChunkCount));
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.FirstChunkIndex));
            PayloadCanonical.WriteString(buffer, p.DekId);
            PayloadCanonical.WriteString(buffer, p.Key.KeyId);
            PayloadCanonical.WriteUInt64(buffer, p.Key.KeyVersion);
            PayloadCanonical.WriteString(buffer, p.Key.ProfileId);
            // Each part's chunk-tag commitment and content digest are bound, so altering any chunk
            // of any part changes the MAC.
            PayloadCanonical.WriteBytes(buffer, p.ChunkTagCommitment);
            PayloadCanonical.WriteBytes(buffer, p.ContentDigest);
        }
    }
}
