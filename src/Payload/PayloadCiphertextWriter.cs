/*
 * Encrypts a plaintext stream into a framed AES-GCM payload: a fixed-size header followed by one
 * frame per chunk, each frame being nonce, ciphertext and tag. EncryptAsync checks its arguments,
 * generates a fresh random DEK and has the seam wrap it. It then writes the header with an
 * all-zero commitment field and lets WriteFramesAsync encrypt and write the frames. Finally it
 * seeks back to fill that field with the SHA-256 over all frame tags. WriteFramesAsync also
 * handles the multipart AAD domain and optional plaintext hashing, neither of which EncryptAsync
 * uses, and the raw DEK is zeroed on every exit from EncryptAsync.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>Writes a sealed ciphertext payload and returns its committed envelope.</summary>
public static class PayloadCiphertextWriter
{
    private const int DekBytes = QualifiedPayloadProfile.Aes256KeyLength;
    private const int ChunkBytes = PayloadFrameFormat.ChunkSizeBytes;
    private const int TagBytes = PayloadFrameFormat.GcmTagBytes;
    private const int NonceBytes = PayloadFrameFormat.GcmNonceBytes;
    private const int HeaderBytes = PayloadFrameFormat.HeaderLength;
    /// <summary>
    /// Byte offset of the 32-byte tag commitment inside the header: it follows the version at 8,
    /// chunk size at 10, chunk count at 14 and the 8-byte plaintext length at 18, so 18 + 8 = 26.
    /// </summary>
    private const int CommitmentOffset = 26;

    /// <summary>Encrypts a plaintext stream into the sealed on-storage payload format.</summary>
    /// <remarks>
    /// The object payload key is provisioned through the given seam so the raw key never reaches
    /// a log, an exception or a return value, and every frame's AAD names the exact generation
    /// and physical region being committed.
    /// </remarks>
    /// <param name="seam">The payload-key envelope boundary provisioning the object DEK.</param>
    /// <param name="scope">The logical scope the payload belongs to.</param>
    /// <param name="physicalRegion">The sealed physical-key region identifier.</param>
    /// <param name="objectId">The sealed logical object identifier.</param>
    /// <param name="generation">The object's rewrite generation.</param>
    /// <param name="plaintextLength">The plaintext length committed in the envelope.</param>
    /// <param name="plaintext">The plaintext to encrypt; treated as a stream, never a whole-file buffer.</param>
    /// <param name="destination">The stream receiving the ciphertext envelope.</param>
    /// <param name="partNumber">Must be <c>0</c>; a direct PUT carries no multipart part number.</param>
    /// <param name="uploadId">Must be empty; a direct PUT carries no multipart upload identifier.</param>
    /// <param name="ct">A cancellation token.</param>
    public static async Task<PayloadEnvelope> EncryptAsync(
        IPayloadKeyEnvelopeSeam seam,
        StorageScope scope,
        string physicalRegion,
        string objectId,
        uint generation,
        long plaintextLength,
        Stream plaintext,
        Stream destination,
        int partNumber = 0,
        string uploadId = "",
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(seam);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(destination);
        // Seeking is required because the header's commitment is patched after all frames have
        // been written behind it.
        if (!destination.CanSeek || !destination.CanWrite)
        {
            throw new PayloadFormatException("The ciphertext destination must be a seekable, writable stream.");
        }

        if (plaintextLength < 0)
        {
            throw new PayloadFormatException("Plaintext length must not be negative.");
        }

        if (generation == 0)
        {
            throw new PayloadFormatException("Rewrite generation must be positive.");
        }

        // A direct PUT must never carry a multipart identity, or the two AAD domains would no
        // longer be distinguishable.
        if (partNumber != 0)
        {
            throw new PayloadFormatException(
                "A direct-PUT encryption must not declare a multipart part number; parts are sealed under the multipart AAD domain.");
        }

        if (!string.IsNullOrEmpty(uploadId))
        {
            throw new PayloadFormatException(
                "A direct-PUT encryption must not carry a multipart upload id; parts are sealed under the multipart AAD domain.");
        }

        // Computed once here so the header and the returned envelope carry the count that
        // WriteFramesAsync recomputes from the same length.
        var chunkCount = PayloadFrameFormat.ChunkCount(plaintextLength);
        PayloadFrameFormat.ValidateChunkCount(chunkCount, plaintextLength);

        // A new DEK for each call; in plaintext it lives only in this array, which every path
        // below zeroes.
        var dek = RandomNumberGenerator.GetBytes(DekBytes);
        PayloadWrappedDekEnvelope wrapped;
        try
        {
            // A null result is turned into a PayloadKeySeamException inside the try, so the first
            // catch zeroes the DEK before it propagates.
            wrapped = await seam.WrapDekAsync(scope, physicalRegion, dek, ct).ConfigureAwait(false)
                      ?? throw new PayloadKeySeamException("The payload key boundary returned no wrapped DEK.", null);
            // Validation failures that are not a PayloadKeySeamException fall to the general catch
            // and are wrapped as one.
            wrapped.Key.Validate();
            wrapped.Wrapped.Validate();
        }
        catch (PayloadKeySeamException)
        {
            // Zero the plaintext DEK on any failure so no raw key outlives a denied write.
            CryptographicOperations.ZeroMemory(dek);
            throw;
        }
        catch (OperationCanceledException)
        {
            CryptographicOperations.ZeroMemory(dek);
            // Cancellation is rethrown unwrapped so callers can still tell it apart from a
            // provisioning denial.
            throw;
        }
        catch (Exception ex)
        {
            CryptographicOperations.ZeroMemory(dek);
            throw new PayloadKeySeamException("Payload key provisioning failed; the write is denied.", ex);
        }

        // A fresh DEK id per write, bound into every frame's AAD and into the envelope, tying the
        // frames to this DEK.
        var dekId = $"dek-{Guid.NewGuid():N}";
        var key = wrapped.Key;
        var wrappedEnvelope = wrapped.Wrapped;
        try
        {
            // Remembered so the commitment patch lands correctly even when the destination did not
            // start at position 0.
            var headerPosition = destination.Position;
            // Written with a zero commitment slot because the tag commitment is unknown until
            // every frame is encrypted.
            WriteHeader(destination, chunkCount, plaintextLength);

            // Direct PUT passes part number 0 and an empty upload id, matching the checks above,
            // and skips plaintext hashing, so frames.ContentDigest is null here.
            var frames = await WriteFramesAsync(
                dek, key, dekId, scope, physicalRegion, objectId, generation,
                PayloadAadKind.DirectPut, 0, string.Empty, plaintextLength, plaintext, destination,
                hashPlaintext: false, ct).ConfigureAwait(false);

            await destination.FlushAsync(ct).ConfigureAwait(false);

            // The chunk-tag commitment is only known once all frames are written; patch it into
            // the header and restore the position.
            var endPosition = destination.Position;
            // The patch is relative to where the header started in the stream.
            destination.Position = headerPosition + CommitmentOffset;
            // Overwrites only the 32 commitment bytes at header offset 26; the rest of the header
            // stays as first written.
            await destination.WriteAsync(frames.TagCommitment, ct).ConfigureAwait(false);
            // Restoring the end position leaves the destination positioned after the last frame
            // for the caller.
            destination.Position = endPosition;
            await destination.FlushAsync(ct).ConfigureAwait(false);

            return new PayloadEnvelope
            {
                FormatVersion = PayloadWireProfile.Version,
                ProfileId = PayloadWireProfile.DirectProfileId,
                ChunkSize = ChunkBytes,
                Generation = generation,
                CommittedLength = plaintextLength,
                ChunkCount = chunkCount,
                ObjectId = objectId,
                ScopeIdentity = scope.Identity,
                DekId = dekId,
                Key = key,
                WrappedDek = wrappedEnvelope,
                ChunkTagCommitment = frames.TagCommitment,
                PartNumber = 0,
                UploadId = string.Empty,
            };
        }
        finally
        {
            // Runs after success too, so once this returns only the wrapped form of the DEK
            // remains.
            CryptographicOperations.ZeroMemory(dek);
        }
    }

    /// <summary>
    /// Encrypts declaredLength bytes chunk by chunk, writing nonce, ciphertext and tag per frame.
    /// It returns SHA-256 over the tags in chunk order plus, when hashPlaintext is set, SHA-256
    /// over the plaintext. Because tags are hashed in write order, reordering or dropping a frame
    /// changes the commitment.
    /// </summary>
    internal static async Task<PayloadFrameWriteResult> WriteFramesAsync(
        byte[] dek,
        PayloadKeyReferenceInfo key,
        string dekId,
        StorageScope scope,
        string physicalRegion,
        string objectId,
        uint generation,
        PayloadAadKind kind,
        int partNumber,
        string uploadId,
        long declaredLength,
        Stream plaintext,
        Stream destination,
        bool hashPlaintext,
        CancellationToken ct)
    {
        var chunkCount = PayloadFrameFormat.ChunkCount(declaredLength);
        PayloadFrameFormat.ValidateChunkCount(chunkCount, declaredLength);

        var commitment = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var contentHash = hashPlaintext ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        // Buffers are allocated once and reused for every chunk; on a shorter last chunk only its
        // first chunkLength bytes are used.
        var buffer = new byte[ChunkBytes];
        var ciphertext = new byte[ChunkBytes];
        var tag = new byte[TagBytes];
        var nonce = new byte[NonceBytes];
        try
        {
            using var aes = new AesGcm(dek, TagBytes);
            var remaining = declaredLength;
            for (long chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                ct.ThrowIfCancellationRequested();
                // Each chunk is full-size until the remainder is smaller. For a length of two and
                // a half chunks with three chunks counted, the lengths are ChunkBytes, ChunkBytes,
                // then ChunkBytes / 2.
                var chunkLength = (int)Math.Min(ChunkBytes, remaining);
                await ReadExactlyAsync(plaintext, buffer.AsMemory(0, chunkLength), ct).ConfigureAwait(false);
                contentHash?.AppendData(buffer.AsSpan(0, chunkLength));

                // The nonce is built from part number, chunk index and generation; direct PUT
                // always uses part 0.
                PayloadNonce.Write(nonce, kind == PayloadAadKind.DirectPut ? 0 : partNumber, chunkIndex, generation);
                // The kind selects which fields are bound. Direct PUT binds the chunk index and
                // the whole committed length. Multipart binds the part identity, the part length,
                // the chunk's ordinal in the part and whether it is the part's final chunk, so
                // each tag is tied to its exact context.
                var context = kind == PayloadAadKind.DirectPut
                    ? new PayloadAadContext
                    {
                        Kind = PayloadAadKind.DirectPut,
                        ProfileVersion = PayloadWireProfile.Version,
                        Scope = scope,
                        PhysicalRegion = physicalRegion,
                        ObjectId = objectId,
                        KeyId = key.KeyId,
                        KeyVersion = key.KeyVersion,
                        DekId = dekId,
                        Generation = generation,
                        ChunkIndex = chunkIndex,
                        ChunkLength = chunkLength,
                        CommittedLength = declaredLength,
                        PartNumber = 0,
                        UploadId = string.Empty,
                    }
                    : new PayloadAadContext
                    {
                        Kind = PayloadAadKind.Multipart,
                        ProfileVersion = PayloadWireProfile.Version,
                        Scope = scope,
                        PhysicalRegion = physicalRegion,
                        ObjectId = objectId,
                        KeyId = key.KeyId,
                        KeyVersion = key.KeyVersion,
                        DekId = dekId,
                        Generation = generation,
                        PartNumber = partNumber,
                        UploadId = uploadId,
                        PartLength = declaredLength,
                        ChunkOrdinalInPart = chunkIndex,
                        ChunkLength = chunkLength,
                        IsPartFinalChunk = chunkIndex == chunkCount - 1,
                    };
                var aad = PayloadAad.Build(context);

                // The tag is produced separately, and the frame is written as nonce, then
                // chunkLength ciphertext bytes, then the tag.
                aes.Encrypt(nonce, buffer.AsSpan(0, chunkLength), ciphertext.AsSpan(0, chunkLength), tag, aad);
                await destination.WriteAsync(nonce, ct).ConfigureAwait(false);
                await destination.WriteAsync(ciphertext.AsMemory(0, chunkLength), ct).ConfigureAwait(false);
                await destination.WriteAsync(tag, ct).ConfigureAwait(false);

                // Only tags feed the commitment; each tag already authenticates its chunk and AAD,
                // so hashing them in order commits to the whole frame sequence.
                commitment.AppendData(tag);
                remaining -= chunkLength;
                // Plaintext is wiped from the buffer as soon as its frame is written.
                CryptographicOperations.ZeroMemory(buffer.AsSpan(0, chunkLength));
            }

            // Catches both mismatches with declaredLength: chunks ran out before remaining reached
            // 0, or the stream still has bytes. The probe reads one byte, which is then consumed
            // from plaintext.
            if (remaining != 0 || await HasMoreDataAsync(plaintext, ct).ConfigureAwait(false))
            {
                throw new PayloadIntegrityException("The plaintext stream length did not match the declared length.");
            }

            return new PayloadFrameWriteResult(commitment.GetHashAndReset(), contentHash?.GetHashAndReset());
        }
        catch
        {
            // A failed write must leave no half-usable plaintext in the frame buffers.
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(ciphertext);
            throw;
        }
        finally
        {
            // Ciphertext is zeroed on success as well, and both hashes are disposed whether or not
            // the pass finished.
            CryptographicOperations.ZeroMemory(ciphertext);
            commitment.Dispose();
            contentHash?.Dispose();
        }
    }

    /// <summary>
    /// Used when the commitment is patched later: the default empty span copies nothing, leaving
    /// the cleared slot zero.
    /// </summary>
    internal static void WriteHeader(Stream destination, long chunkCount, long objectLength)
        => WriteHeaderCore(destination, chunkCount, objectLength, default);

    /// <summary>
    /// For a commitment already in hand; the length check rejects anything that does not fill the
    /// whole 32-byte slot.
    /// </summary>
    internal static void WriteHeader(Stream destination, long chunkCount, long objectLength, ReadOnlySpan<byte> commitment)
    {
        if (commitment.Length != PayloadFrameFormat.EtagCommitmentLength)
        {
            throw new PayloadFormatException("The chunk-tag commitment must be exactly 32 bytes.");
        }

        WriteHeaderCore(destination, chunkCount, objectLength, commitment);
    }

    private static void WriteHeaderCore(Stream destination, long chunkCount, long objectLength, ReadOnlySpan<byte> commitment)
    {
        Span<byte> header = stackalloc byte[HeaderBytes];
        // Cleared first so any byte not written below, including an omitted commitment, is zero.
        header.Clear();
        PayloadFrameFormat.EnvelopeMagic.CopyTo(header);
        // All numeric header fields are big-endian at fixed offsets, matching the offsets that
        // CommitmentOffset depends on.
        BinaryPrimitives.WriteUInt16BigEndian(header[8..], PayloadWireProfile.Version);
        BinaryPrimitives.WriteUInt32BigEndian(header[10..], ChunkBytes);
        BinaryPrimitives.WriteUInt32BigEndian(header[14..], (uint)chunkCount);
        BinaryPrimitives.WriteUInt64BigEndian(header[18..], (ulong)objectLength);
        commitment.CopyTo(header[CommitmentOffset..]);
        destination.Write(header);
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than requested. A zero return means the
    /// stream ended before the chunk was filled, which is reported as an integrity failure instead
    /// of producing a short frame.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream source, Memory<byte> buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var chunk = await source.ReadAsync(buffer[read..], ct).ConfigureAwait(false);
            if (chunk == 0)
            {
                throw new PayloadIntegrityException("The plaintext stream ended before the declared length was reached.");
            }

            read += chunk;
        }
    }

    /// <summary>
    /// Returns true when at least one more byte is available; the probed byte is not put back into
    /// the stream.
    /// </summary>
    private static async Task<bool> HasMoreDataAsync(Stream source, CancellationToken ct)
    {
        var probe = new byte[1];
        return await source.ReadAsync(probe, ct).ConfigureAwait(false) > 0;
    }
}

/// <summary>The durable outputs of one frame-writing pass.</summary>
internal readonly record struct PayloadFrameWriteResult(byte[] TagCommitment, byte[]? ContentDigest);
