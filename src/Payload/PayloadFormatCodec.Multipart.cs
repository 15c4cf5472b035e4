using System;
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Thrown when a multipart object is in an inconsistent state.
/// </summary>
public sealed class PayloadMultipartStateException : Exception
{
    /// <summary>Creates the exception.</summary>
    public PayloadMultipartStateException(string message) : base(message)
    {
    }
}

/// <summary>
/// Per-chunk envelope binding. The fields the part manifest owns are read
/// from there; the DEK-trio fields are the envelope-level DEK copy threaded
/// in unchanged: <paramref name="Part"/> is null for a direct-PUT object and
/// <paramref name="PartIndex"/> is -1.
/// </summary>
internal readonly record struct PayloadChunkBinding(
    PayloadKeyReferenceInfo Key,
    PayloadWrappedDek WrappedDek,
    string DekId,
    int PartNumber,
    string UploadId,
    PayloadPartManifest? Part,
    int PartIndex);

/// <summary>
/// The single seam where a chunk's envelope binding is computed.
/// Multipart-aware callers consult a per-part manifest; direct-PUT callers
/// receive the envelope-level DEK copy unchanged.
/// </summary>
internal static class PayloadEnvelopeBinding
{
    /// <summary>
    /// Resolves which key reference and wrapped DEK seal a chunk. A direct-PUT envelope must carry
    /// both itself. A multipart envelope takes them from the part whose chunk range covers the
    /// index.
    /// </summary>
    internal static PayloadChunkBinding For(PayloadEnvelope envelope, long chunkIndex)
    {
        if (!envelope.IsMultipart)
        {
            if (envelope.Key is null || envelope.WrappedDek is null)
            {
                throw new PayloadFormatException(
                    "A direct-PUT envelope is missing its key reference or wrapped DEK.");
            }

            return new PayloadChunkBinding(
                envelope.Key,
                envelope.WrappedDek,
                envelope.DekId,
                envelope.PartNumber,
                envelope.UploadId,
                Part: null,
                PartIndex: -1);
        }

        // This binary search relies on the parts being ordered by FirstChunkIndex, with
        // non-overlapping ranges [FirstChunkIndex, FirstChunkIndex + ChunkCount).
        IReadOnlyList<PayloadPartManifest> parts = envelope.Parts;
        int low = 0;
        int high = parts.Count - 1;
        while (low <= high)
        {
            int mid = low + (high - low) / 2;
            PayloadPartManifest part = parts[mid];
            if (chunkIndex < part.FirstChunkIndex)
            {
                high = mid - 1;
            }
            else if (chunkIndex >= part.FirstChunkIndex + part.ChunkCount)
            {
                low = mid + 1;
            }
            else
            {
                // Part and PartIndex are always set on this path, so callers may dereference Part
                // after a multipart lookup. UploadId still comes from the envelope, not the part.
                return new PayloadChunkBinding(
                    part.Key,
                    part.WrappedDek,
                    part.DekId,
                    part.PartNumber,
                    envelope.UploadId,
                    part,
                    mid);
            }
        }

        // Also reached when the part list is empty, or when the index comes before the first
        // part's range.
        throw new PayloadFormatException(
            $"Chunk {chunkIndex} lies outside every part of the multipart envelope.");
    }
}
