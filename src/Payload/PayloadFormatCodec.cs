using System;
using System.Buffers;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>Thrown when a DEK-wrap operation for the payload codec fails.</summary>
public sealed class PayloadKeySeamException : Exception
{
    /// <summary>Creates the exception.</summary>
    public PayloadKeySeamException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>Thrown when an envelope or frame header is syntactically malformed.</summary>
public sealed class PayloadFormatException : Exception
{
    /// <summary>Creates the exception.</summary>
    public PayloadFormatException(string message) : base(message)
    {
    }
}

/// <summary>Thrown when a commitment, tag, or structural check fails.</summary>
public sealed class PayloadIntegrityException : Exception
{
    /// <summary>Creates the exception.</summary>
    public PayloadIntegrityException(string message) : base(message)
    {
    }
}

/// <summary>Thrown when a multipart upload conflicts with committed objects.</summary>
public sealed class PayloadMultipartConflictException : Exception
{
    /// <summary>Creates the exception.</summary>
    public PayloadMultipartConflictException(string message) : base(message)
    {
    }
}

/// <summary>The constants and pure functions of the storage-format frame layout.</summary>
public static class PayloadFrameFormat
{
    /// <summary>AES-GCM authentication tag size in bytes.</summary>
    public const int GcmTagBytes = 16;

    /// <summary>AES-GCM nonce (IV) size in bytes.</summary>
    public const int GcmNonceBytes = 12;

    /// <summary>Plaintext bytes per chunk (1 MiB).</summary>
    public const int ChunkSizeBytes = 1 * 1024 * 1024;

    /// <summary>The hard cap on chunks per object.</summary>
    public const long MaxChunksPerObject = 1L << 24;

    /// <summary>Bytes added by each chunk frame: nonce + tag.</summary>
    private const int FrameLength = GcmNonceBytes + GcmTagBytes;

    /// <summary>Frame header size for <see cref="ChunkSizeBytes"/> chunks.</summary>
    public const int FrameHeaderBytes = 12;

    /// <summary>Magic bytes: 7-byte prefix + version byte.</summary>
    public static readonly byte[] EnvelopeMagic =
    {
        (byte)'O', (byte)'R', (byte)'I', (byte)'O', (byte)'E', (byte)'N', (byte)'C', 0x01,
    };

    /// <summary>The single permitted chunk-size value inside the envelope.</summary>
    public const int ChunkSizeFieldValue = ChunkSizeBytes;

    /// <summary>Magic field length: 7-byte prefix + version byte.</summary>
    public const int MagicLength = 8;

    /// <summary>Version field length.</summary>
    public const int VersionLength = 2;

    /// <summary>Chunk-size field length.</summary>
    public const int ChunkSizeFieldLength = 4;

    /// <summary>Chunk-count field length.</summary>
    public const int ChunkCountFieldLength = 4;

    /// <summary>Committed-length field length.</summary>
    public const int ObjectLengthFieldLength = 8;

    /// <summary>SHA-256(plaintext) commitment length.</summary>
    public const int EtagCommitmentLength = 32;

    /// <summary>Combined header length: magic + version + chunk size + chunk count + committed length + etag commitment.</summary>
    public const int HeaderLength =
        MagicLength + VersionLength + ChunkSizeFieldLength + ChunkCountFieldLength
        + ObjectLengthFieldLength + EtagCommitmentLength;

    /// <summary>Byte offset at which the frame region begins (it directly follows the header).</summary>
    public const int FirstFrameOffset = HeaderLength;

    /// <summary>Offset of frame <paramref name="index"/> within the frame region.</summary>
    public static long FrameOffset(long index) => FirstFrameOffset + (index * (ChunkSizeBytes + FrameLength));

    /// <summary>The plaintext range of chunk <paramref name="index"/>: (byte offset, length); a zero length marks an out-of-range index.</summary>
    public static (long offset, long length) ChunkRange(long index, long objectLength)
    {
        // Example: for a 2,621,440-byte object, index 2 gives (2097152, 524288) and index 3 gives
        // (3145728, 0).
        long offset = index * ChunkSizeBytes;
        if (offset >= objectLength)
        {
            return (offset, 0);
        }

        long remaining = objectLength - offset;
        // Only the object's final chunk can be shorter than ChunkSizeBytes.
        long length = Math.Min(ChunkSizeBytes, remaining);
        return (offset, length);
    }

    /// <summary>The number of chunks an object of the given committed length holds.</summary>
    public static long ChunkCount(long objectLength) =>
        objectLength <= 0 ? 0 : (objectLength + ChunkSizeBytes - 1) / ChunkSizeBytes;

    /// <summary>The stored blob size for an object of the given committed length.</summary>
    public static long StoredSize(long objectLength) =>
        FirstFrameOffset + objectLength + (ChunkCount(objectLength) * FrameLength);

    /// <summary>Validates the declared multipart chunk count as
    /// <see cref="ValidateChunkCount"/> does, and its consistency with the part manifest: each part's
    /// geometry fields are positive, the running totals neither overflow nor exceed the cap, and the totals
    /// equal the declared count and the declared committed length's plaintext.</summary>
    public static void ValidateMultipartChunkCount(
        long chunkCount,
        IReadOnlyList<PayloadPartManifest> parts,
        long committedLength)
    {
        ArgumentNullException.ThrowIfNull(parts);

        // This is the same range check as ValidateChunkCount. The declared count is then matched
        // against the part totals, not against ChunkCount(committedLength), because each part's
        // last chunk may be short. For example, two 1.5 MiB parts hold 4 chunks, although
        // ChunkCount(3 MiB) is 3.
        if ((chunkCount < 0) || (chunkCount > MaxChunksPerObject))
        {
            throw new PayloadFormatException($"Chunk count {chunkCount} is outside the allowed range [0, {MaxChunksPerObject}].");
        }

        if (committedLength < 0)
        {
            throw new PayloadFormatException("Envelope committed length must not be negative.");
        }

        if (parts.Count == 0)
        {
            throw new PayloadFormatException("A multipart object must carry at least one part.");
        }

        if (parts.Count > PayloadMultipartUpload.MaxParts)
        {
            throw new PayloadFormatException($"A multipart object carries {parts.Count} parts; the limit is {PayloadMultipartUpload.MaxParts}.");
        }

        long totalChunks = 0;
        long totalPlaintext = 0;
        foreach (PayloadPartManifest part in parts)
        {
            if (part is null)
            {
                throw new PayloadFormatException("A multipart object's part manifest contains a null entry.");
            }

            // Every part must be non-empty. Since at least one part is required, a committed
            // length of 0 can never pass the final comparison.
            if ((part.ChunkCount < 1) || (part.PlaintextLength <= 0))
            {
                throw new PayloadFormatException($"Part {part.PartNumber} chunk count or plaintext length is not positive.");
            }

            // checked turns an overflow into a format error instead of a wrapped total that might
            // happen to match the declared values.
            try
            {
                totalChunks = checked(totalChunks + part.ChunkCount);
                totalPlaintext = checked(totalPlaintext + part.PlaintextLength);
            }
            catch (OverflowException)
            {
                throw new PayloadFormatException("The part manifest totals overflow the allowed object geometry.");
            }

            // The cap is tested on every iteration, so an oversized manifest fails at the first
            // part that crosses it.
            if (totalChunks > MaxChunksPerObject)
            {
                throw new PayloadFormatException($"The part manifest requires {totalChunks} chunks, above the {MaxChunksPerObject} cap.");
            }
        }

        if (totalChunks != chunkCount)
        {
            throw new PayloadFormatException($"Part chunk counts total {totalChunks} but the envelope declares {chunkCount}.");
        }

        if (totalPlaintext != committedLength)
        {
            throw new PayloadFormatException($"Part plaintext lengths total {totalPlaintext} but the envelope declares {committedLength}.");
        }
    }

    /// <summary>Validates the declared chunk count against the chunk size and object length computed from them.</summary>
    public static void ValidateChunkCount(long chunkCount, long objectLength)
    {
        // The range is checked before the length, so an out-of-range count is reported as such
        // even when the length would also disagree.
        if ((chunkCount < 0) || (chunkCount > MaxChunksPerObject))
        {
            throw new PayloadFormatException($"Chunk count {chunkCount} is outside the allowed range [0, {MaxChunksPerObject}].");
        }

        // ChunkCount rounds up: 1,048,577 bytes need 2 chunks. A length of zero or less needs
        // none, so an empty object must declare 0.
        long expected = ChunkCount(objectLength);
        if (chunkCount != expected)
        {
            throw new PayloadFormatException($"Chunk count {chunkCount} does not match object length {objectLength} (expected {expected}).");
        }
    }
}

/// <summary>
/// The per-blob geometry of a multipart object, built once per decrypt/read/check: each part's stored length
/// is <c>expectedStoredLength(ChunkCount, PlaintextLength)</c>, so per-part header + trailer are validated up
/// front; prefix-sum part offsets then map any stored offset or plaintext offset to its part and slot with
/// O(log n) lookups. Per-chunk reads resolve their binding through <see cref="PayloadEnvelopeBinding.For"/>.
/// </summary>
internal sealed class PayloadMultipartGeometry
{
    private readonly PayloadEnvelope _envelope;
    private readonly long[] _partStoredOffsets;
    private readonly long[] _partPlaintextOffsets;

    /// <summary>
    /// For a direct-PUT envelope both arrays are empty. Every lookup checks IsMultipart, or whether
    /// Part is null, before indexing them.
    /// </summary>
    private PayloadMultipartGeometry(PayloadEnvelope envelope, long[] partStoredOffsets, long[] partPlaintextOffsets)
    {
        _envelope = envelope;
        _partStoredOffsets = partStoredOffsets;
        _partPlaintextOffsets = partPlaintextOffsets;
    }

    internal static PayloadMultipartGeometry For(PayloadEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        if (!envelope.IsMultipart)
        {
            return new PayloadMultipartGeometry(envelope, Array.Empty<long>(), Array.Empty<long>());
        }

        long[] storedOffsets = new long[envelope.Parts.Count];
        long[] plaintextOffsets = new long[envelope.Parts.Count];
        // The blob has one header, so the first part's frames begin right after it at
        // FirstFrameOffset (58 bytes).
        long storedOffset = PayloadFrameFormat.FirstFrameOffset;
        long plaintextOffset = 0;

        try
        {
            for (int i = 0; i < envelope.Parts.Count; i++)
            {
                // Each entry records where part i begins and is taken before adding that part's
                // own length. Example: stored lengths 100 and 200 give [58, 158]; plaintext
                // lengths 1.5 MiB and 2 MiB give [0, 1572864].
                storedOffsets[i] = storedOffset;
                plaintextOffsets[i] = plaintextOffset;
                storedOffset = checked(storedOffset + envelope.Parts[i].StoredLength);
                plaintextOffset = checked(plaintextOffset + envelope.Parts[i].PlaintextLength);
            }
        }
        catch (OverflowException)
        {
            throw new PayloadFormatException("The multipart offset prefix sum overflowed the allowed object geometry.");
        }

        return new PayloadMultipartGeometry(envelope, storedOffsets, plaintextOffsets);
    }

    /// <summary>The chunk index whose plaintext contains <paramref name="offset"/>: for a direct-PUT envelope
    /// exactly <c>offset / ChunkSizeBytes</c>; otherwise the part's first chunk index plus the in-part offset.</summary>
    internal long ChunkIndexForPlaintextOffset(long offset)
    {
        if (!_envelope.IsMultipart)
        {
            // In a direct-PUT object every chunk but the last is full, so plain division maps an
            // offset to its chunk.
            return offset / PayloadFrameFormat.ChunkSizeBytes;
        }

        if (offset < 0)
        {
            throw new PayloadFormatException("A plaintext offset must not be negative.");
        }

        // Binary-search the greatest part whose plaintext offset is at most the requested offset.
        int low = 0;
        // The search needs _partPlaintextOffsets to be ascending. This holds when every part's
        // PlaintextLength is positive.
        int high = _envelope.Parts.Count - 1;
        int partIndex = -1;
        while (low <= high)
        {
            int mid = low + (high - low) / 2;
            if (_partPlaintextOffsets[mid] <= offset)
            {
                partIndex = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        // The first part starts at plaintext offset 0, so for a non-negative offset this is
        // reached only when the part list is empty.
        if (partIndex < 0)
        {
            throw new PayloadFormatException($"Plaintext offset {offset} precedes the first part.");
        }

        PayloadPartManifest part = _envelope.Parts[partIndex];
        long inPartOffset = offset - _partPlaintextOffsets[partIndex];
        // Catches an offset at or past the end of the last part.
        if (inPartOffset >= part.PlaintextLength)
        {
            throw new PayloadFormatException($"Plaintext offset {offset} lies beyond every part.");
        }

        // Chunk numbering restarts at each part boundary, so the index is not offset /
        // ChunkSizeBytes. Example: part 0 of 1.5 MiB holds chunks 0 and 1. Offset 2.6 MiB falls
        // 1.1 MiB into part 1, giving ordinal 1 and chunk 3, where plain division would give 2.
        long ordinalInPart = inPartOffset / PayloadFrameFormat.ChunkSizeBytes;
        return part.FirstChunkIndex + ordinalInPart;
    }

    /// <summary>The plaintext offset at which chunk <paramref name="chunkIndex"/> begins: the part's plaintext
    /// offset plus the chunk's in-part ordinal times <c>ChunkSizeBytes</c>.</summary>
    internal long ChunkStartOffset(long chunkIndex)
    {
        if (!_envelope.IsMultipart)
        {
            return chunkIndex * PayloadFrameFormat.ChunkSizeBytes;
        }

        // The multipart binding either carries Part or throws, which the null-forgiving
        // dereference below relies on. Example: with a first part of 1.5 MiB, chunk 3 (ordinal 1
        // of part 1) starts at 1.5 MiB + 1 MiB = 2.5 MiB.
        PayloadChunkBinding binding = PayloadEnvelopeBinding.For(_envelope, chunkIndex);
        long ordinalInPart = chunkIndex - binding.Part!.FirstChunkIndex;
        return _partPlaintextOffsets[binding.PartIndex] + (ordinalInPart * PayloadFrameFormat.ChunkSizeBytes);
    }

    /// <summary>The stored offset of chunk <paramref name="chunkIndex"/>'s frame: the part's stored offset
    /// plus the chunk's slot within the part times the constant frame length.</summary>
    internal long StoredOffset(PayloadChunkBinding binding, long chunkIndex)
    {
        if (binding.Part is null)
        {
            return PayloadFrameFormat.FrameOffset(chunkIndex);
        }

        long slot = chunkIndex - binding.Part.FirstChunkIndex;
        // Rejects a binding whose part does not contain this chunk index.
        if ((slot < 0) || (slot >= binding.Part.ChunkCount))
        {
            throw new PayloadFormatException($"Chunk {chunkIndex} lies outside part {binding.Part.PartNumber}.");
        }

        try
        {
            // FrameLength here is this class's own field, a full frame of 1,048,604 bytes, not
            // PayloadFrameFormat's nonce-plus-tag constant. Every frame before a part's last is
            // full, so slot 2 of a part at stored offset 58 begins at 58 + 2 × 1,048,604 =
            // 2,097,266.
            return checked(_partStoredOffsets[binding.PartIndex] + (slot * FrameLength));
        }
        catch (OverflowException)
        {
            throw new PayloadFormatException("The multipart chunk offset overflowed the allowed object geometry.");
        }
    }

    /// <summary>The committed length of chunk <paramref name="chunkIndex"/>: one chunk size for every non-final
    /// chunk, the residual chunk size for a part-final chunk below a full chunk size.</summary>
    internal long ChunkLength(PayloadChunkBinding binding, long chunkIndex)
    {
        if (binding.Part is null)
        {
            // Unlike the multipart path, an out-of-range index yields length 0 here instead of an
            // exception.
            return PayloadFrameFormat.ChunkRange(chunkIndex, _envelope.CommittedLength).length;
        }

        // Example: in a 1.5 MiB part, ordinal 1 starts 1,048,576 bytes in, leaving 524,288, which
        // is the length returned.
        long startInPart = (chunkIndex - binding.Part.FirstChunkIndex) * PayloadFrameFormat.ChunkSizeBytes;
        long remaining = binding.Part.PlaintextLength - startInPart;
        if (remaining <= 0)
        {
            throw new PayloadFormatException($"Chunk {chunkIndex} lies beyond part {binding.Part.PartNumber}'s plaintext length.");
        }

        return Math.Min(PayloadFrameFormat.ChunkSizeBytes, remaining);
    }

    /// <summary>The 0-based index of chunk <paramref name="chunkIndex"/> within its own part: the chunk index
    /// minus the part's first chunk index, or the chunk index itself outside a multipart envelope.</summary>
    internal long ChunkOrdinalInPart(PayloadChunkBinding binding, long chunkIndex) => binding.Part is null
        ? chunkIndex
        : chunkIndex - binding.Part.FirstChunkIndex;

    /// <summary>Whether chunk <paramref name="chunkIndex"/> is the final chunk of its part: the chunk index is
    /// the part's last chunk index; false outside a multipart envelope.</summary>
    internal bool IsPartFinalChunk(PayloadChunkBinding binding, long chunkIndex) => binding.Part is not null
        && (chunkIndex == binding.Part.FirstChunkIndex + binding.Part.ChunkCount - 1);

    /// <summary>Stored bytes of one full chunk frame: chunk + nonce + tag.</summary>
    private static readonly int FrameLength = PayloadFrameFormat.ChunkSizeBytes + PayloadFrameFormat.GcmNonceBytes + PayloadFrameFormat.GcmTagBytes;
}
