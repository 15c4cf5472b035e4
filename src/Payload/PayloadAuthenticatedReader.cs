/*
 * Opens a stored encrypted payload for a plaintext range read. OpenAsync checks the envelope and,
 * for multipart objects, its manifest commitment, then compares the stored header with the
 * envelope. It unwraps one key per part touched by the range and authenticates every chunk in that
 * range before returning a stream. The returned PayloadPlaintextReadStream reads and decrypts
 * those chunks again on demand, one chunk at a time, using the key dictionary it takes over from
 * OpenAsync. Both paths share BuildAad and the nonce derivation, so a chunk that passed the
 * preflight is later decrypted with the same nonce and associated data.
 */
namespace Dravonix.Sdk.ObjectStorage.Payload;
using System.Buffers.Binary;
using System.Security.Cryptography;

/// <summary>Verifies the envelope and egresses plaintext authenticated chunk by chunk.</summary>
public static class PayloadAuthenticatedReader
{
    /// <summary>
    /// Verifies the envelope, resolves keys once, and returns a stream that decrypts and authenticates
    /// only the chunks overlapping <paramref name="rangeStart"/>..<paramref name="rangeEnd"/>.
    /// </summary>
    public static async Task<Stream> OpenAsync(
        IPayloadKeyEnvelopeSeam seam, StorageScope scope, string physicalRegion,
        PayloadEnvelope envelope, Stream stored, long rangeStart, long rangeEnd,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(seam);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(stored);
        // Seeking is needed because the header is read from position 0 and each chunk is reached
        // by setting Position to its stored offset.
        if (!stored.CanSeek || !stored.CanRead)
        {
            throw new PayloadFormatException("The stored ciphertext stream must be seekable and readable.");
        }

        // Validate runs before the geometry is derived, so PayloadMultipartGeometry.For is only
        // reached with an envelope that passed its own checks.
        envelope.Validate();
        var geometry = PayloadMultipartGeometry.For(envelope);

        // The commitment key is required only for multipart objects; a direct-PUT object
        // never unwraps it. Resolved by failure-closed unwrap, and the recomputed ManifestMac is
        // verified before any chunk is trusted: a plausible length, ChunkFinal subset or missing part
        // cannot select a truncated or selectively downgraded multipart object.
        if (envelope.IsMultipart)
        {
            byte[] commitmentKey;
            try
            {
                // A null result becomes a PayloadKeySeamException inside the try, and the first
                // catch rethrows it unchanged, so it is not wrapped twice.
                commitmentKey = await seam.UnwrapDekAsync(
                    scope, physicalRegion, envelope.CommitmentKey, envelope.WrappedCommitmentKey, ct)
                    .ConfigureAwait(false)
                    ?? throw new PayloadKeySeamException("The payload key boundary returned no commitment key.");
            }
            catch (PayloadKeySeamException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other seam failure is wrapped so callers see one exception type;
                // cancellation still passes through as OperationCanceledException.
                throw new PayloadKeySeamException("Payload key resolution failed; the read is denied.", ex);
            }

            try
            {
                // The length check sits inside the try so that the finally also zeroes a key of
                // the wrong length.
                if (commitmentKey.Length != QualifiedPayloadProfile.Aes256KeyLength)
                {
                    throw new PayloadKeySeamException("The unwrapped commitment key has an invalid length; the read is denied.");
                }

                // Verify recomputes the manifest MAC over scope, region, object id, generation,
                // upload id, committed length and parts, before the stored stream is touched at
                // all.
                PayloadCompletionCommitment.Verify(
                    commitmentKey, scope, physicalRegion, envelope.ObjectId,
                    envelope.Generation, envelope.UploadId,
                    envelope.CommittedLength, envelope.Parts, envelope.ManifestMac);
            }
            finally
            {
                // The commitment key is wiped whether Verify passed or threw; it is not kept for
                // the rest of the read.
                CryptographicOperations.ZeroMemory(commitmentKey);
            }
        }

        // The stored header must agree with the envelope it travels with.
        var header = new byte[PayloadFrameFormat.HeaderLength];
        // Position is reset because the caller's stream may already be advanced; the header is
        // read from offset 0.
        stored.Position = 0;
        await ReadExactlyAsync(stored, header, ct).ConfigureAwait(false);
        ValidateHeader(header, envelope);

        long committedLength = envelope.CommittedLength;
        // An empty range is written as rangeEnd = rangeStart - 1. With committed length 100,
        // [0,99] and [5,4] pass, while [0,100] and [-1,3] are rejected. For a length-0 object only
        // ranges like [0,-1] pass, since any rangeEnd of 0 or more fails the last test.
        if (rangeStart < 0 || rangeEnd < rangeStart - 1 || rangeEnd >= committedLength)
        {
            throw new PayloadFormatException(
                $"Requested range [{rangeStart},{rangeEnd}] is outside the committed object length {committedLength}.");
        }

        // Bounds are inclusive, so [10,19] gives 10 bytes and the empty form [5,4] gives 0.
        long requestLength = rangeEnd < rangeStart ? 0L : rangeEnd - rangeStart + 1L;
        // Keyed by part number. This method owns the keys until the stream is built, then the
        // stream owns them and zeroes them on dispose.
        var deks = new Dictionary<int, byte[]>();
        try
        {
            await UnwrapPartsAsync(seam, scope, physicalRegion, envelope, geometry, rangeStart, rangeEnd, deks, ct)
                .ConfigureAwait(false);

            // Authenticate every chunk overlapping the requested range before the caller sees its first byte:
            // an integrity failure must end the stream entirely, never surface mid-egress after a prefix.
            await PreflightAsync(scope, physicalRegion, envelope, geometry, stored, deks, rangeStart, rangeEnd, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Wipes keys already unwrapped for earlier parts when a later unwrap or the preflight
            // fails; the exception is rethrown unchanged.
            ZeroAll(deks);
            throw;
        }

        // The stream re-reads and re-decrypts from the stored stream; the preflight's plaintext
        // has already been zeroed and is not reused.
        return new PayloadPlaintextReadStream(
            scope, physicalRegion, envelope, geometry, stored, deks, rangeStart, requestLength);
    }

    private static async Task UnwrapPartsAsync(
        IPayloadKeyEnvelopeSeam seam, StorageScope scope, string physicalRegion,
        PayloadEnvelope envelope, PayloadMultipartGeometry geometry,
        long rangeStart, long rangeEnd, Dictionary<int, byte[]> deks, CancellationToken ct)
    {
        // A zero-length request authenticates the whole stream and needs no part key. Guard relative
        // start-after-end (encoded as rangeEnd == rangeStart - 1), which would otherwise select a chunk.
        if (rangeEnd < rangeStart)
        {
            return;
        }

        // BindingsInRange already yields each part once; the ContainsKey check also skips any part
        // whose key is already in the dictionary.
        foreach (var binding in BindingsInRange(envelope, geometry, rangeStart, rangeEnd))
        {
            if (deks.ContainsKey(binding.PartNumber))
            {
                continue;
            }

            byte[] dek;
            try
            {
                // Each part has its own wrapped DEK, so there is one unwrap call per part that the
                // range touches.
                dek = await seam.UnwrapDekAsync(scope, physicalRegion, binding.Key, binding.WrappedDek, ct)
                    .ConfigureAwait(false)
                    ?? throw new PayloadKeySeamException("The payload key boundary returned no DEK.");
                if (dek.Length != QualifiedPayloadProfile.Aes256KeyLength)
                {
                    throw new PayloadKeySeamException("The unwrapped DEK has an invalid length; the read is denied.");
                }
            }
            catch (PayloadKeySeamException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                throw new PayloadKeySeamException("Payload key resolution failed; the read is denied.", ex);
            }

            // A key is stored only after its length check, so every entry is an AES-256 key ready
            // for AesGcm.
            deks[binding.PartNumber] = dek;
        }
    }

    /// <summary>
    /// Lazily maps the chunks covering rangeStart..rangeEnd to their bindings and yields the first
    /// binding seen for each part number. For example, if chunks 3 to 7 span parts 1 and 2, it
    /// yields two bindings: chunk 3's and that of the first chunk in range belonging to part 2.
    /// </summary>
    private static IEnumerable<PayloadChunkBinding> BindingsInRange(
        PayloadEnvelope envelope, PayloadMultipartGeometry geometry, long rangeStart, long rangeEnd)
    {
        // Both ends are inclusive plaintext offsets, so last is the chunk that holds the byte at
        // rangeEnd.
        long first = geometry.ChunkIndexForPlaintextOffset(rangeStart);
        long last = geometry.ChunkIndexForPlaintextOffset(rangeEnd);
        var seen = new HashSet<int>();
        for (long index = first; index <= last; index++)
        {
            var binding = PayloadEnvelopeBinding.For(envelope, index);
            if (seen.Add(binding.PartNumber))
            {
                yield return binding;
            }
        }
    }

    /// <summary>
    /// Decrypts and discards each chunk in the range, so a tampered frame fails OpenAsync instead
    /// of a later read. It also builds a SHA-256 transcript of the chunk tags.
    /// </summary>
    private static async Task PreflightAsync(
        StorageScope scope, string physicalRegion, PayloadEnvelope envelope,
        PayloadMultipartGeometry geometry, Stream stored,
        Dictionary<int, byte[]> deks, long rangeStart, long rangeEnd, CancellationToken ct)
    {
        long firstChunk = geometry.ChunkIndexForPlaintextOffset(rangeStart);
        long lastChunk = geometry.ChunkIndexForPlaintextOffset(rangeEnd);
        // Returns without reading anything for an empty request or an object with no chunks.
        if (rangeEnd < rangeStart || envelope.ChunkCount == 0 || firstChunk > lastChunk)
        {
            return;
        }

        // Buffers are sized for a full chunk and sliced to each chunk's own length.
        var ciphertext = new byte[PayloadFrameFormat.ChunkSizeBytes];
        var plaintext = new byte[PayloadFrameFormat.ChunkSizeBytes];
        var tag = new byte[PayloadFrameFormat.GcmTagBytes];
        var nonce = new byte[PayloadFrameFormat.GcmNonceBytes];
        // No caching and no cross-request memoisation: every chunk is read and authenticated again.
        // Every authenticated tag also extends the chunk-tag transcript: a whole-object range walks
        // the complete stored stream, so its finished commitment is checked against the envelope before the
        // first plaintext byte can leave the decorator.
        var commitment = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // One AesGcm per part, since chunks of the same part share a DEK; each is created on first
        // use.
        var ciphers = new Dictionary<int, AesGcm>();
        try
        {
            for (long index = firstChunk; index <= lastChunk; index++)
            {
                ct.ThrowIfCancellationRequested();
                var binding = PayloadEnvelopeBinding.For(envelope, index);
                long chunkLength = geometry.ChunkLength(binding, index);
                if (!deks.TryGetValue(binding.PartNumber, out byte[]? bindingDek))
                {
                    throw new PayloadFormatException($"Chunk {index} has no resolved part key.");
                }

                // Each frame is laid out as nonce, then chunkLength bytes of ciphertext, then tag,
                // read in that order from the frame's stored offset.
                stored.Position = geometry.StoredOffset(binding, index);
                await ReadExactlyAsync(stored, nonce, ct).ConfigureAwait(false);
                await ReadExactlyAsync(stored, ciphertext.AsMemory(0, (int)chunkLength), ct).ConfigureAwait(false);
                await ReadExactlyAsync(stored, tag, ct).ConfigureAwait(false);

                // The nonce is recomputed, never read from storage alone.
                if (!PayloadNonce.Derive(binding.PartNumber, geometry.ChunkOrdinalInPart(binding, index), envelope.Generation)
                    .AsSpan().SequenceEqual(nonce))
                {
                    throw new PayloadIntegrityException($"Chunk {index} carries an unexpected nonce.");
                }

                // The read stream uses the same BuildAad, so the context bound here is the one
                // checked again on egress.
                byte[] aad = BuildAad(scope, physicalRegion, envelope, geometry, binding, index, chunkLength);
                try
                {
                    if (!ciphers.TryGetValue(binding.PartNumber, out var part))
                    {
                        part = new AesGcm(bindingDek, PayloadFrameFormat.GcmTagBytes);
                        ciphers[binding.PartNumber] = part;
                    }

                    // AesGcm.Decrypt throws a CryptographicException on a tag mismatch, which the
                    // catch turns into a PayloadIntegrityException naming only the chunk index.
                    part.Decrypt(nonce, ciphertext.AsSpan(0, (int)chunkLength), tag, plaintext.AsSpan(0, (int)chunkLength), aad);
                }
                catch (CryptographicException)
                {
                    // The exception must never carry keys, nonces, or plaintext from the failing attempt,
                    // and the destination region holds no trusted plaintext.
                    throw new PayloadIntegrityException($"Chunk {index} failed authentication.");
                }

                // The preflight only needs the verdict, so decrypted bytes and ciphertext are
                // wiped before the next chunk reuses the buffers.
                CryptographicOperations.ZeroMemory(plaintext.AsSpan(0, (int)chunkLength));
                CryptographicOperations.ZeroMemory(ciphertext.AsSpan(0, (int)chunkLength));
                // Tags enter the hash in chunk order, and each only after its chunk has
                // authenticated.
                commitment.AppendData(tag);
            }

            // The transcript covers only the chunks read, so it is compared only when the range
            // spans the whole object. With length 100, [0,99] checks it, while [0,50] and [10,99]
            // do not.
            if (rangeStart == 0 && rangeEnd >= envelope.CommittedLength - 1 && envelope.CommittedLength > 0)
            {
                byte[] computed = commitment.GetHashAndReset();
                if (!computed.AsSpan().SequenceEqual(envelope.ChunkTagCommitment))
                {
                    throw new PayloadIntegrityException("The chunk-tag commitment does not match the stored frames.");
                }
            }
        }
        finally
        {
            // Buffers are zeroed and each cached cipher disposed whether the loop finished or
            // threw.
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(plaintext);
            commitment.Dispose();
            foreach (var part in ciphers.Values)
            {
                part.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds the associated data for one chunk. A binding with no Part is a direct-PUT chunk,
    /// bound by ChunkIndex and CommittedLength with PartNumber 0 and an empty UploadId. A multipart
    /// chunk is bound by part number, upload id, part length, its ordinal within the part and
    /// whether it is the part's last chunk.
    /// </summary>
    internal static byte[] BuildAad(
        StorageScope scope, string physicalRegion, PayloadEnvelope envelope,
        PayloadMultipartGeometry geometry, PayloadChunkBinding binding, long index, long chunkLength)
    {
        var context = binding.Part is null
            ? new PayloadAadContext
            {
                Kind = PayloadAadKind.DirectPut,
                ProfileVersion = (uint)envelope.FormatVersion,
                Scope = scope,
                PhysicalRegion = physicalRegion,
                ObjectId = envelope.ObjectId,
                KeyId = binding.Key.KeyId,
                KeyVersion = binding.Key.KeyVersion,
                DekId = binding.DekId,
                Generation = envelope.Generation,
                ChunkIndex = index,
                ChunkLength = chunkLength,
                CommittedLength = envelope.CommittedLength,
                PartNumber = 0,
                UploadId = string.Empty
            }
            : new PayloadAadContext
            {
                Kind = PayloadAadKind.Multipart,
                ProfileVersion = (uint)envelope.FormatVersion,
                Scope = scope,
                PhysicalRegion = physicalRegion,
                ObjectId = envelope.ObjectId,
                KeyId = binding.Key.KeyId,
                KeyVersion = binding.Key.KeyVersion,
                DekId = binding.DekId,
                Generation = envelope.Generation,
                PartNumber = binding.Part.PartNumber,
                UploadId = envelope.UploadId!,
                PartLength = binding.Part.PlaintextLength,
                ChunkOrdinalInPart = geometry.ChunkOrdinalInPart(binding, index),
                ChunkLength = chunkLength,
                IsPartFinalChunk = geometry.IsPartFinalChunk(binding, index)
            };

        return PayloadAad.Build(context);
    }

    /// <summary>
    /// Compares fixed header fields, all big-endian: the magic at the start, the version as uint16
    /// at offset 8, chunk size as uint32 at 10, chunk count as uint32 at 14 and committed length as
    /// uint64 at 18. Any mismatch is reported as a format error.
    /// </summary>
    private static void ValidateHeader(ReadOnlySpan<byte> header, PayloadEnvelope envelope)
    {
        if (!header[..PayloadFrameFormat.MagicLength].SequenceEqual(PayloadFrameFormat.EnvelopeMagic))
        {
            throw new PayloadFormatException("The stored header magic does not match.");
        }

        if (BinaryPrimitives.ReadUInt16BigEndian(header[8..]) != envelope.FormatVersion)
        {
            throw new PayloadFormatException("The stored header version disagrees with the envelope.");
        }

        if (BinaryPrimitives.ReadUInt32BigEndian(header[10..]) != (uint)envelope.ChunkSize)
        {
            throw new PayloadFormatException("The stored header chunk size disagrees with the envelope.");
        }

        if (BinaryPrimitives.ReadUInt32BigEndian(header[14..]) != envelope.ChunkCount)
        {
            throw new PayloadFormatException("The stored header chunk count disagrees with the envelope.");
        }

        if (BinaryPrimitives.ReadUInt64BigEndian(header[18..]) != (ulong)envelope.CommittedLength)
        {
            throw new PayloadFormatException("The stored header object length disagrees with the envelope.");
        }
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full. A
    /// zero-byte read means the stream ended early and becomes a PayloadFormatException.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream source, Memory<byte> buffer, CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = await source.ReadAsync(buffer[total..], ct).ConfigureAwait(false);
            if (read == 0)
            {
                throw new PayloadFormatException("The stored ciphertext ended before the envelope framing was satisfied.");
            }

            total += read;
        }
    }

    /// <summary>
    /// Wipes each key in place, then empties the dictionary so no entry refers to a zeroed array.
    /// </summary>
    private static void ZeroAll(Dictionary<int, byte[]> deks)
    {
        foreach (var dek in deks.Values)
        {
            CryptographicOperations.ZeroMemory(dek);
        }

        deks.Clear();
    }

    /// <summary>
    /// Forward-only plaintext view over the requested range. It keeps one decrypted chunk at a time
    /// in _plaintext and loads another when the position moves into a different chunk.
    /// </summary>
    private sealed class PayloadPlaintextReadStream : Stream
    {
        private readonly StorageScope _scope;
        private readonly string _physicalRegion;
        private readonly PayloadEnvelope _envelope;
        private readonly PayloadMultipartGeometry _geometry;
        private readonly Stream _stored;
        private readonly Dictionary<int, byte[]> _deks;
        /// <summary>
        /// Scratch buffers reused for every chunk, each sized for a full chunk.
        /// </summary>
        private readonly byte[] _ciphertext = new byte[PayloadFrameFormat.ChunkSizeBytes];
        private readonly byte[] _plaintext = new byte[PayloadFrameFormat.ChunkSizeBytes];
        private readonly byte[] _tag = new byte[PayloadFrameFormat.GcmTagBytes];
        private readonly byte[] _nonce = new byte[PayloadFrameFormat.GcmNonceBytes];
        private readonly Dictionary<int, AesGcm> _ciphers = [];
        /// <summary>
        /// _start is the absolute plaintext offset of the range; _position counts bytes already
        /// returned, relative to it.
        /// </summary>
        private readonly long _start;
        private readonly long _length;
        private long _position;
        /// <summary>
        /// -1 means no chunk is loaded yet, so the first read always decrypts one.
        /// </summary>
        private long _chunkIndex = -1;
        /// <summary>
        /// Absolute plaintext offset at which the loaded chunk begins.
        /// </summary>
        private long _chunkStart;
        private long _chunkLength;
        private bool _disposed;

        public PayloadPlaintextReadStream(
            StorageScope scope, string physicalRegion, PayloadEnvelope envelope,
            PayloadMultipartGeometry geometry, Stream stored,
            Dictionary<int, byte[]> deks, long start, long length)
        {
            _scope = scope;
            _physicalRegion = physicalRegion;
            _envelope = envelope;
            _geometry = geometry;
            _stored = stored;
            _deks = deks;
            _start = start;
            _length = length;
        }

        public override bool CanRead => !_disposed;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => _length;

        public override long Position { get => _position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));

        /// <summary>
        /// ReadCoreAsync always completes synchronously, returning FromResult and loading chunks
        /// with blocking reads, so waiting on it here does not wait on pending async work.
        /// </summary>
        public override int Read(Span<byte> buffer) =>
            ReadCoreAsync(buffer).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The async overload runs the same synchronous path, including blocking reads from the
            // stored stream whenever a chunk loads.
            return await ReadCoreAsync(buffer.Span).ConfigureAwait(false);
        }

        private ValueTask<int> ReadCoreAsync(Span<byte> buffer)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PayloadPlaintextReadStream));
            }

            // Returns 0 (end of stream) once _length bytes have been produced; for an empty range
            // this happens on the first read.
            if (_position >= _length)
            {
                return ValueTask.FromResult(0);
            }

            // The chunk is found by absolute offset, so a read that starts inside the loaded chunk
            // reuses it with no stored I/O.
            long index = _geometry.ChunkIndexForPlaintextOffset(_start + _position);
            if (index != _chunkIndex)
            {
                LoadChunk(index);
            }

            // Example: _start 10, _position 5 and a chunk starting at 0 give within 15; available
            // is then the chunk length minus 15.
            int within = (int)(_start + _position - _chunkStart);
            int available = (int)(_chunkLength - within);
            int toCopy = Math.Min(available, buffer.Length);
            // Reached when the caller passes an empty buffer.
            if (toCopy <= 0)
            {
                return ValueTask.FromResult(0);
            }

            _plaintext.AsSpan(within, toCopy).CopyTo(buffer);
            // Each call copies at most the rest of the current chunk, so a caller wanting more
            // must read again.
            _position += toCopy;
            return ValueTask.FromResult(toCopy);
        }

        /// <summary>
        /// Reads one frame, checks its nonce, decrypts it into _plaintext, then records which chunk
        /// the buffer now holds.
        /// </summary>
        private void LoadChunk(long index)
        {
            // Whatever the current chunk holds is discarded before a new one is decrypted.
            if (_chunkIndex >= 0)
            {
                // Uses the previous chunk's _chunkLength, which has not yet been updated.
                CryptographicOperations.ZeroMemory(_plaintext.AsSpan(0, (int)_chunkLength));
            }

            var binding = PayloadEnvelopeBinding.For(_envelope, index);
            long chunkLength = _geometry.ChunkLength(binding, index);
            if (!_deks.TryGetValue(binding.PartNumber, out byte[]? dek))
            {
                throw new PayloadFormatException($"Chunk {index} has no resolved part key.");
            }

            _stored.Position = _geometry.StoredOffset(binding, index);
            ReadExactlyFromStored(_nonce);
            ReadExactlyFromStored(_ciphertext.AsSpan(0, (int)chunkLength));
            ReadExactlyFromStored(_tag);

            if (!PayloadNonce.Derive(binding.PartNumber, _geometry.ChunkOrdinalInPart(binding, index), _envelope.Generation)
                .AsSpan().SequenceEqual(_nonce))
            {
                throw new PayloadIntegrityException($"Chunk {index} carries an unexpected nonce.");
            }

            byte[] aad = PayloadAuthenticatedReader.BuildAad(_scope, _physicalRegion, _envelope, _geometry, binding, index, chunkLength);
            if (!_ciphers.TryGetValue(binding.PartNumber, out var part))
            {
                part = new AesGcm(dek, PayloadFrameFormat.GcmTagBytes);
                _ciphers[binding.PartNumber] = part;
            }

            // Decrypt straight into the chunk buffer: the ciphertext never reaches the caller.
            part.Decrypt(_nonce, _ciphertext.AsSpan(0, (int)chunkLength), _tag, _plaintext.AsSpan(0, (int)chunkLength), aad);
            // The ciphertext copy is wiped once decrypted; only the plaintext remains until the
            // next chunk loads or the stream is disposed.
            CryptographicOperations.ZeroMemory(_ciphertext.AsSpan(0, (int)chunkLength));

            // The chunk state changes only after the decryption succeeded.
            _chunkIndex = index;
            _chunkStart = _geometry.ChunkStartOffset(index);
            _chunkLength = chunkLength;
        }

        /// <summary>
        /// Synchronous version of ReadExactlyAsync, needed because ReadCoreAsync runs without
        /// awaiting.
        /// </summary>
        private void ReadExactlyFromStored(Span<byte> buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = _stored.Read(buffer[total..]);
                if (read == 0)
                {
                    throw new PayloadFormatException("The stored ciphertext ended before the envelope framing was satisfied.");
                }

                total += read;
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Repeated calls do nothing. The first wipes the buffers and the keys handed over by
        /// OpenAsync and disposes the ciphers; the stored stream is not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CryptographicOperations.ZeroMemory(_plaintext);
            CryptographicOperations.ZeroMemory(_ciphertext);
            foreach (var dek in _deks.Values)
            {
                CryptographicOperations.ZeroMemory(dek);
            }

            _deks.Clear();
            foreach (var cipher in _ciphers.Values)
            {
                cipher.Dispose();
            }

            _ciphers.Clear();
            base.Dispose(disposing);
        }
    }
}
