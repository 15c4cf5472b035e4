using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// One staged multipart part: its position in the object, its sealed key material and the
/// commitments over its frames. A completed multipart envelope carries the ordered list.
/// </summary>
public sealed record PayloadPartManifest
{
    public required int PartNumber { get; init; }

    public required string UploadId { get; init; }

    public required string ObjectId { get; init; }

    public required uint Generation { get; init; }

    public required long FirstChunkIndex { get; init; }

    public required long ChunkCount { get; init; }

    public required long PlaintextLength { get; init; }

    /// <summary>The part's frame bytes, without the object header.</summary>
    public required long StoredLength { get; init; }

    public required string DekId { get; init; }

    public required PayloadKeyReferenceInfo Key { get; init; }

    public required PayloadWrappedDek WrappedDek { get; init; }

    /// <summary>SHA-256 over the part's chunk tags in chunk order.</summary>
    public required byte[] ChunkTagCommitment { get; init; }

    public required bool IsFinalPart { get; init; }

    /// <summary>SHA-256 over the part's plaintext; a retry of the part is compared against it.</summary>
    public required byte[] ContentDigest { get; init; }

    /// <summary>The part's entity tag: a quoted, lowercased 32-hex prefix of its chunk-tag commitment.</summary>
    [JsonIgnore]
    public string ETag => "\"" + Convert.ToHexString(ChunkTagCommitment)[..32].ToLowerInvariant() + "\"";

    /// <summary>Rejects an entry whose fields cannot describe a sealed, non-empty part.</summary>
    public void Validate()
    {
        if (PartNumber is < 1 or > PayloadMultipartUpload.MaxParts)
        {
            throw new PayloadFormatException($"Part number {PartNumber} is outside the allowed range [1, {PayloadMultipartUpload.MaxParts}].");
        }

        if (string.IsNullOrWhiteSpace(UploadId) || string.IsNullOrWhiteSpace(ObjectId) || string.IsNullOrWhiteSpace(DekId))
        {
            throw new PayloadFormatException($"Part {PartNumber} requires its upload id, object identity and DEK id.");
        }

        if (Generation == 0)
        {
            throw new PayloadFormatException($"Part {PartNumber} generation must be positive.");
        }

        if (FirstChunkIndex < 0 || PlaintextLength <= 0 || PlaintextLength > PayloadMultipartUpload.MaxPartBytes)
        {
            throw new PayloadFormatException($"Part {PartNumber} chunk origin or plaintext length is out of range.");
        }

        if (ChunkCount != PayloadFrameFormat.ChunkCount(PlaintextLength)
            || StoredLength != PayloadFrameFormat.StoredSize(PlaintextLength) - PayloadFrameFormat.HeaderLength)
        {
            throw new PayloadFormatException($"Part {PartNumber} chunk count or stored length disagrees with its plaintext length.");
        }

        if (ChunkTagCommitment is not { Length: 32 } || ContentDigest is not { Length: 32 })
        {
            throw new PayloadFormatException($"Part {PartNumber} requires a 32-byte chunk-tag commitment and content digest.");
        }

        _ = Key ?? throw new PayloadFormatException($"Part {PartNumber} key reference is required.");
        _ = WrappedDek ?? throw new PayloadFormatException($"Part {PartNumber} wrapped DEK is required.");
        Key.Validate();
        WrappedDek.Validate();
    }

    /// <summary>SHA-256 over the canonical encoding of the ordered part list.</summary>
    public static byte[] ComputeManifestDigest(IReadOnlyList<PayloadPartManifest> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        using var buffer = new MemoryStream(1024);
        PayloadCanonical.WriteString(buffer, "DRAVONIX-PAYLOAD-MANIFEST-2");
        PayloadCanonical.WriteUInt32(buffer, checked((uint)parts.Count));
        foreach (var p in parts)
        {
            PayloadCanonical.WriteUInt32(buffer, unchecked((uint)p.PartNumber));
            PayloadCanonical.WriteString(buffer, p.UploadId);
            PayloadCanonical.WriteString(buffer, p.ObjectId);
            PayloadCanonical.WriteUInt32(buffer, p.Generation);
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.FirstChunkIndex));
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.ChunkCount));
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.PlaintextLength));
            PayloadCanonical.WriteUInt64(buffer, unchecked((ulong)p.StoredLength));
            PayloadCanonical.WriteString(buffer, p.DekId);
            PayloadCanonical.WriteString(buffer, p.Key.KeyId);
            PayloadCanonical.WriteUInt64(buffer, p.Key.KeyVersion);
            PayloadCanonical.WriteString(buffer, p.Key.ProfileId);
            PayloadCanonical.WriteBytes(buffer, p.WrappedDek.Ciphertext);
            PayloadCanonical.WriteBytes(buffer, p.WrappedDek.Nonce);
            PayloadCanonical.WriteString(buffer, p.WrappedDek.WrapOperationId);
            PayloadCanonical.WriteBytes(buffer, p.ChunkTagCommitment);
            PayloadCanonical.WriteByte(buffer, p.IsFinalPart ? (byte)1 : (byte)0);
            PayloadCanonical.WriteBytes(buffer, p.ContentDigest);
        }

        return SHA256.HashData(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
    }
}

/// <summary>A caller's completion entry: the part number and the ETag its manifest reported.</summary>
public sealed record PayloadPartRef(int PartNumber, string ETag);
