using System.Buffers;
using System.Security.Cryptography;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Per-part encrypt-and-stage and guarded completion of one multipart upload
/// under the v2 per-part-chunk discipline.
///
/// Each part is independent chunk framing under its own snapshotted profile, key
/// and DEK, with the upload id, object id, part number and first chunk index bound
/// into every chunk AAD (<see cref="PayloadAadKind.Multipart"/>) so a part cannot
/// be replayed into a different upload or spliced out of order. A part is written
/// to its own staging stream and only recorded once its ciphertext is durable.
///
/// The single shared aggregate header commitment is computed over the chunk tags
/// of every part in global chunk order only when every part is present, so
/// <see cref="CompleteAsync"/> can validate the whole part list under the single
/// origin rule before publishing the version.
///
/// Invariants this class guarantees:
/// <list type="bullet">
/// <item><description>An object is published only after every part is staged and
/// the whole part list validates with no gaps, duplicates, overlaps or reorder; on any
/// failure no object version is returned.</description></item>
/// <item><description>Per-object part count, per-part bytes, per-part chunk count
/// and the object's chunk count (at most 2^24) are enforced before staging.</description></item>
/// <item><description>Retries are idempotent exact matches by part number and
/// content identity; a different part for the same number is rejected without changing
/// the staged part.</description></item>
/// <item><description>Replay of staged parts under a new upload id, and part
/// encryption or completion after abort, are rejected; the staged state is otherwise
/// unchanged.</description></item>
/// </list>
/// </summary>
public sealed class PayloadMultipartUpload : IAsyncDisposable
{
    /// <summary>Spec-defined maximum plaintext length of one stored part, in bytes (5 GiB).</summary>
    public const long MaxPartBytes = 5 * 1024 * 1024 * 1024L;

    /// <summary>Spec-defined maximum number of parts in one multipart upload (10,000).</summary>
    public const int MaxParts = 10_000;

    private readonly IPayloadKeyEnvelopeSeam _seam;
    private readonly StorageScope _scope;
    private readonly string _physicalRegion;
    private readonly string _objectId;
    private readonly uint _generation;
    private readonly long _declaredLength;
    private readonly long _partSizeBytes;
    private readonly IPayloadPartStore _store;
    private readonly SortedDictionary<int, PayloadPartManifest> _parts = new();
    private readonly Dictionary<int, SemaphoreSlim> _partLocks = new();
    private readonly SemaphoreSlim _completionLock = new(1, 1);
    private PayloadEnvelope? _completed;
    private bool _aborted;
    private bool _disposed;

    public PayloadMultipartUpload(
        IPayloadKeyEnvelopeSeam seam,
        StorageScope scope,
        string physicalRegion,
        string objectId,
        uint generation,
        long declaredObjectLength,
        long partSizeBytes,
        IPayloadPartStore store,
        string? uploadId = null,
        IEnumerable<PayloadPartManifest>? restoredParts = null)
    {
        _seam = seam ?? throw new ArgumentNullException(nameof(seam));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _physicalRegion = physicalRegion;
        _objectId = string.IsNullOrWhiteSpace(objectId)
            ? throw new PayloadFormatException("A multipart object identity is required.")
            : objectId;
        // A zero generation is rejected; every part and nonce is bound to a positive generation.
        _generation = generation == 0 ? throw new PayloadFormatException("Rewrite generation must be positive.") : generation;
        _declaredLength = declaredObjectLength is < 0
            ? throw new PayloadFormatException("Declared object length must not be negative.")
            : declaredObjectLength;
        _partSizeBytes = partSizeBytes;
        _store = store ?? throw new ArgumentNullException(nameof(store));

        if (partSizeBytes <= 0)
        {
            throw new PayloadFormatException($"Part size {partSizeBytes} must be positive.");
        }

        if (partSizeBytes > MaxPartBytes)
        {
            throw new PayloadFormatException(
                $"Part size {partSizeBytes} exceeds the {MaxPartBytes}-byte limit.");
        }

        if (PayloadFrameFormat.ChunkCount(declaredObjectLength) > PayloadFrameFormat.MaxChunksPerObject)
        {
            throw new PayloadFormatException(
                $"Declared object length requires more than {PayloadFrameFormat.MaxChunksPerObject} chunks.");
        }

        // Ceiling division of declared length by part size. For example, 12 MiB with 5 MiB parts
        // gives (12 + 5 − 1) / 5 = 3 parts.
        var plannedParts = declaredObjectLength == 0
            ? 0L
            : (declaredObjectLength + partSizeBytes - 1) / partSizeBytes;
        if (plannedParts > MaxParts)
        {
            throw new PayloadFormatException(
                $"Declared object length requires {plannedParts} parts; the limit is {MaxParts}.");
        }

        // The default id is a GUID in "N" format, which is 32 hex digits and so passes the check
        // below.
        UploadId = uploadId ?? Guid.NewGuid().ToString("N");
        if (!IsOpaqueUploadId(UploadId))
        {
            throw new PayloadFormatException("The multipart upload id is not a valid opaque identifier.");
        }

        // Restored entries are re-keyed by part number and their origin and final flag are
        // recomputed, so stored values for those fields are never trusted. A repeated part number
        // keeps the later entry.
        if (restoredParts is not null)
        {
            foreach (var part in restoredParts)
            {
                part.Validate();
                _parts[part.PartNumber] = part;
            }

            if (_parts.Count > 0)
            {
                var origin = AssignChunkOrigin(_parts.Values.ToList());
                _parts.Clear();

                foreach (var part in origin)
                {
                    _parts[part.PartNumber] = part;
                }

                // Restored parts must already form the contiguous run 1..n for this upload id,
                // object and generation, or construction fails.
                ValidateGeometry(origin, requireComplete: false);
            }
        }
    }

    /// <summary>The opaque upload id of this multipart upload (32 hex digits).</summary>
    public string UploadId { get; }

    /// <summary>The staged parts of this upload in part-number order.</summary>
    public IReadOnlyList<PayloadPartManifest> Parts => _parts.Values.ToList();

    /// <summary>Whether this upload has been completed and published.</summary>
    public bool IsCompleted => _completed is not null;

    /// <summary>Whether this upload has been aborted and its staged parts removed.</summary>
    public bool IsAborted => _aborted;

    /// <summary>
    /// Encrypts one part's plaintext under a fresh per-part DEK and stages the ciphertext.
    ///
    /// The part is sealed under its own snapshotted profile/key/DEK with the upload id,
    /// object id, part number and first chunk index bound into the chunk AAD
    /// (<see cref="PayloadAadKind.Multipart"/>), and is only recorded once its ciphertext
    /// is durable. A retry is an idempotent exact match by part number and content
    /// identity; a different part for the same number is rejected with
    /// <see cref="PayloadMultipartConflictException"/> and the staged part is unchanged.
    /// </summary>
    public async Task<PayloadPartManifest> EncryptPartAsync(
        int partNumber,
        Stream plaintext,
        long plaintextLength,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ThrowIfTerminal();

        if (partNumber is < 1 or > MaxParts)
        {
            throw new PayloadFormatException(
                $"Part number {partNumber} is outside the allowed range [1, {MaxParts}].");
        }

        // Size limits are enforced before any lock is taken or any plaintext is read.
        ValidatePartWindow(partNumber, plaintextLength);

        var partLock = PartLock(partNumber);
        // Calls for the same part number are serialised, while different part numbers can be
        // staged concurrently.
        await partLock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            // Re-checked after the wait, because the upload may have gone terminal while this call
            // was queued.
            ThrowIfTerminal();

            // Retry path: the plaintext is only hashed and compared with the staged digest. No DEK
            // is generated or wrapped and nothing is written, so a rejected or matching retry
            // leaves the staged part as it was. The map is read under the completion lock, the
            // lock that a concurrent part of another number records its entry under.
            PayloadPartManifest? existing;
            await _completionLock.WaitAsync(ct).ConfigureAwait(false);
            try { _parts.TryGetValue(partNumber, out existing); } finally { _completionLock.Release(); }
            if (existing is not null)
            {
                // An idempotent re-encryption keeps no wrapped DEK: the retry only
                // compares content identity. Compare by plaintext digest without
                // sealing a new DEK so the staged part stays unchanged.
                var retryDigest = await HashPlaintextAsync(plaintext, plaintextLength, ct).ConfigureAwait(false);

                // Hashing runs before the completion lock is taken, so a long retry does not block
                // complete or abort. The staged entry is then looked up again under the lock.
                await _completionLock.WaitAsync(ct).ConfigureAwait(false);

                try
                {
                    ThrowIfTerminal();

                    // Complete and abort clear the part map under this lock, so the entry read
                    // before hashing may no longer be present.
                    if (!_parts.TryGetValue(partNumber, out existing))
                    {
                        throw new PayloadMultipartStateException(
                            "The multipart upload changed state while the part retry was hashing.");
                    }

                    if (retryDigest.AsSpan().SequenceEqual(existing.ContentDigest))
                    {
                        // Exact retry: the staged part is unchanged and returned as-is.
                        return existing;
                    }

                    throw new PayloadMultipartConflictException(
                        $"Part {partNumber} already holds different content; the retry is rejected and the staged part is unchanged.");
                }
                finally
                {
                    _completionLock.Release();
                }
            }

            var chunkCount = PayloadFrameFormat.ChunkCount(plaintextLength);
            // Never persist this DEK: seal it immediately under the payload key
            // boundary, then zero the plaintext copy.
            var dek = RandomNumberGenerator.GetBytes(QualifiedPayloadProfile.Aes256KeyLength);
            PayloadWrappedDekEnvelope sealedDek;

            try
            {
                sealedDek = await _seam.WrapDekAsync(_scope, _physicalRegion, dek, ct).ConfigureAwait(false) ?? throw new PayloadKeySeamException(
                    "The payload key boundary returned no wrapped DEK.", null);
                sealedDek.Key.Validate();
                sealedDek.Wrapped.Validate();
            }
            catch
            {
                // The outer finally that zeroes the DEK is not entered yet, so a failed or empty
                // wrap must zero the plaintext key here before rethrowing.
                CryptographicOperations.ZeroMemory(dek);
                throw;
            }

            var dekId = $"dek-{Guid.NewGuid():N}";
            var recorded = false;
            var terminalDuringWrite = false;

            try
            {
                var destination = await _store.CreatePartWriterAsync(UploadId, partNumber, ct).ConfigureAwait(false);
                try
                {
                    var frames = await PayloadCiphertextWriter.WriteFramesAsync(
                        dek,
                        sealedDek.Key,
                        dekId,
                        _scope,
                        _physicalRegion,
                        _objectId,
                        _generation,
                        PayloadAadKind.Multipart,
                        partNumber,
                        UploadId,
                        plaintextLength,
                        plaintext,
                        destination,
                        hashPlaintext: true,
                        ct).ConfigureAwait(false);

                    await destination.FlushAsync(ct).ConfigureAwait(false);

                    var entry = new PayloadPartManifest
                    {
                        PartNumber = partNumber,
                        UploadId = UploadId,
                        ObjectId = _objectId,
                        Generation = _generation,
                        FirstChunkIndex = 0,
                        ChunkCount = chunkCount,
                        PlaintextLength = plaintextLength,
                        StoredLength = PayloadFrameFormat.StoredSize(plaintextLength) - PayloadFrameFormat.HeaderLength,
                        DekId = dekId,
                        Key = sealedDek.Key,
                        WrappedDek = sealedDek.Wrapped,
                        ChunkTagCommitment = frames.TagCommitment,
                        IsFinalPart = false,
                        ContentDigest = frames.ContentDigest
                            ?? throw new PayloadIntegrityException("The part plaintext digest was not produced.")
                    };

                    entry.Validate();

                    await _completionLock.WaitAsync(ct).ConfigureAwait(false);

                    try
                    {
                        // Terminal state is re-checked under the completion lock, the same lock
                        // complete and abort hold. So a part is never recorded into an upload that
                        // has already been published or discarded.
                        if (_completed is not null || _aborted)
                        {
                            terminalDuringWrite = true;
                            throw new PayloadMultipartStateException(
                                "The multipart upload became terminal while the part was being staged.");
                        }

                        _parts[partNumber] = entry;
                        recorded = true;
                    }
                    finally
                    {
                        _completionLock.Release();
                    }

                    return entry;
                }
                finally
                {
                    await destination.DisposeAsync();
                }
            }
            catch
            {
                // Staged bytes are removed on any failure before recording. CancellationToken.None
                // is used so that a cancelled caller does not also cancel the cleanup.
                if (!recorded)
                {
                    if (terminalDuringWrite)
                    {
                        // Once the upload has gone terminal, the whole upload's staging is deleted
                        // rather than just this part. A complete or abort that ran while this part
                        // was being written may already have cleared staging before this part's
                        // bytes landed.
                        await _store.DeleteUploadAsync(UploadId, CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        await _store.DeletePartAsync(UploadId, partNumber, CancellationToken.None).ConfigureAwait(false);
                    }
                }

                throw;
            }
            finally
            {
                // Runs on success, on a rejected record and on a write failure alike, so the
                // plaintext DEK never outlives this call.
                CryptographicOperations.ZeroMemory(dek);
            }
        }
        finally
        {
            partLock.Release();
        }
    }

    /// <summary>
    /// Completes the upload: validates the submitted part list against the staged parts,
    /// then composes the staged part frames into the published object and writes the
    /// authenticated completion metadata.
    ///
    /// The submitted list must be non-empty, within the part limit, strictly ascending
    /// with no gaps, and exactly equal to the staged parts with the staged entity tags
    /// (replay/swap/corruption is rejected). The single origin rule validates the whole
    /// part list: no overlaps, gaps, duplicates, reorder, mixed key/profile/object/generation,
    /// unexpected final flag, chunk/length mismatch, per-chunk tag disagreement, wrong
    /// nonce, replay across uploads, or truncated/missing staged frames. The shared
    /// aggregate header commitment is derived from the chunk tags of every part and
    /// embedded in the object header before the version is returned.
    ///
    /// On success the staged parts are removed so the upload cannot be completed or
    /// aborted afterwards. On any failure no object version is returned and the staged
    /// parts remain until explicitly aborted by the caller.
    /// </summary>
    public async Task<PayloadEnvelope> CompleteAsync(
        IReadOnlyList<PayloadPartRef> submitted,
        Stream destination,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(destination);

        if (!destination.CanWrite)
        {
            throw new PayloadFormatException("The object destination must be writable.");
        }

        await _completionLock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            // A repeated complete returns the already published envelope without looking at the
            // submitted list or destination again.
            if (_completed is not null)
            {
                return _completed;
            }

            if (_aborted)
            {
                throw new PayloadMultipartStateException("The multipart upload was aborted and cannot be completed.");
            }

            // Completion needs at least one part. Since every part holds at least one plaintext
            // byte, a completed object is never empty.
            if (_parts.Count == 0)
            {
                throw new PayloadFormatException("A multipart upload must contain at least one part before completion.");
            }

            ValidateSubmittedParts(submitted);

            // The part map is sorted by part number, so origins are prefix sums in that order. For
            // example, chunk counts 5, 5, 3 give origins 0, 5, 10, and the last part is marked
            // final.
            var ordered = AssignChunkOrigin(_parts.Values.ToList());
            ValidateGeometry(ordered, requireComplete: true);

            // Every part must be sealed under the same key version of the same
            // profile; parts wrapped under different key versions or profiles would
            // not be reconciled by a single envelope, so they are rejected.
            EnsureSingleKeyVersion(ordered);

            // Every staged part is read and verified before anything is written to the
            // destination. The header needs the finished object commitment, so each part is read
            // twice: once here and once when copied.
            var objectCommitment = await VerifyPartCommitmentsAsync(ordered, ct).ConfigureAwait(false);

            var totalChunks = ordered.Sum(p => p.ChunkCount);
            var totalLength = ordered.Sum(p => p.PlaintextLength);
            var commitmentKey = RandomNumberGenerator.GetBytes(QualifiedPayloadProfile.Aes256KeyLength);

            try
            {
                var sealedCommitment = await _seam.WrapDekAsync(_scope, _physicalRegion, commitmentKey, ct)
                    .ConfigureAwait(false)
                    ?? throw new PayloadKeySeamException(
                        "The payload key boundary returned no wrapped commitment key.", null);
                sealedCommitment.Key.Validate();
                sealedCommitment.Wrapped.Validate();
                var commitmentReference = PayloadObjectIdentity.ReferenceFor(_objectId, _generation);
                await _seam.RegisterReferenceAsync(
                        _scope,
                        _physicalRegion,
                        sealedCommitment.Key,
                        commitmentReference,
                        ct)
                    .ConfigureAwait(false);

                // The MAC binds scope, region, object id, generation, upload id, total length and
                // the ordered part list under a fresh commitment key, which is wrapped and then
                // zeroed.
                var manifestMac = PayloadCompletionCommitment.Compute(
                    commitmentKey,
                    _scope,
                    _physicalRegion,
                    _objectId,
                    _generation,
                    UploadId,
                    totalLength,
                    ordered);

                // The header, carrying the total chunk count, length and object commitment,
                // precedes the part frames, which are copied in part-number order.
                PayloadCiphertextWriter.WriteHeader(destination, totalChunks, totalLength, objectCommitment);

                foreach (var part in ordered)
                {
                    await CopyPartFramesAsync(part, destination, ct).ConfigureAwait(false);
                }

                await destination.FlushAsync(ct).ConfigureAwait(false);

                var envelope = new PayloadEnvelope
                {
                    FormatVersion = PayloadWireProfile.Version,
                    ProfileId = PayloadWireProfile.MultipartProfileId,
                    ChunkSize = PayloadFrameFormat.ChunkSizeFieldValue,
                    Generation = _generation,
                    CommittedLength = totalLength,
                    ChunkCount = totalChunks,
                    ObjectId = _objectId,
                    ScopeIdentity = _scope.Identity,
                    ChunkTagCommitment = objectCommitment,
                    PartNumber = 0,
                    UploadId = UploadId,
                    Parts = ordered,
                    PartManifestDigest = PayloadPartManifest.ComputeManifestDigest(ordered),
                    CommitmentAlgorithm = PayloadCompletionCommitment.Algorithm,
                    CommitmentVersion = PayloadCompletionCommitment.Version,
                    CommitmentKey = sealedCommitment.Key,
                    WrappedCommitmentKey = sealedCommitment.Wrapped,
                    ManifestMac = manifestMac
                };

                envelope.Validate();

                // Staging is deleted and the result recorded only after the envelope validates.
                // Any earlier throw leaves _completed null and the staged parts in place, so the
                // upload can still be completed or aborted.
                await _store.DeleteUploadAsync(UploadId, ct).ConfigureAwait(false);
                _parts.Clear();
                _completed = envelope;

                return envelope;
            }
            finally
            {
                // The plaintext commitment key is zeroed on every path, including after a failed
                // wrap or registration.
                CryptographicOperations.ZeroMemory(commitmentKey);
            }
        }
        finally
        {
            _completionLock.Release();
        }
    }

    /// <summary>
    /// Aborts the upload: irreversibly discards the staged parts and all upload state.
    ///
    /// Repeated abort of an already-aborted upload is idempotent. Abort is rejected once
    /// the upload has completed, because a published object version cannot be withdrawn,
    /// and any subsequent part encryption against an aborted upload is rejected.
    /// </summary>
    public async Task AbortAsync(CancellationToken ct = default)
    {
        await _completionLock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            // A completed upload has already had its staging removed and its version returned, so
            // abort is refused instead of being a no-op.
            if (_completed is not null)
            {
                throw new PayloadMultipartStateException(
                    "The multipart upload is already completed; abort cannot remove a published object version.");
            }

            if (_aborted)
            {
                return;
            }

            // Staging is deleted before the aborted flag is set. If the delete throws, the upload
            // stays open and abort can be retried.
            await _store.DeleteUploadAsync(UploadId, ct).ConfigureAwait(false);
            _parts.Clear();
            _aborted = true;
        }
        finally
        {
            _completionLock.Release();
        }
    }

    /// <summary>Releases the per-part staging locks and completion lock.</summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        _disposed = true;

        foreach (var partLock in _partLocks.Values)
        {
            partLock.Dispose();
        }

        _completionLock.Dispose();
        return ValueTask.CompletedTask;
    }

    private void ValidatePartWindow(int partNumber, long plaintextLength)
    {
        if (plaintextLength <= 0)
        {
            throw new PayloadFormatException($"Part {partNumber} must contain at least one plaintext byte.");
        }

        if (plaintextLength > MaxPartBytes)
        {
            throw new PayloadFormatException(
                $"Part {partNumber} length {plaintextLength} exceeds the {MaxPartBytes}-byte part limit.");
        }

        if (PayloadFrameFormat.ChunkCount(plaintextLength) > PayloadFrameFormat.MaxChunksPerObject)
        {
            throw new PayloadFormatException(
                $"Part {partNumber} requires more than {PayloadFrameFormat.MaxChunksPerObject} chunks.");
        }
    }

    /// <summary>
    /// Assigns each part its first chunk origin from the prefix sum of prior chunk
    /// counts, marking the last part final. Used both for restored parts and for the
    /// staged parts at completion, in part-number order.
    /// </summary>
    private static List<PayloadPartManifest> AssignChunkOrigin(IReadOnlyList<PayloadPartManifest> ordered)
    {
        var origin = new List<PayloadPartManifest>(ordered.Count);
        long cursor = 0;

        try
        {
            for (var index = 0; index < ordered.Count; index++)
            {
                origin.Add(ordered[index] with
                {
                    FirstChunkIndex = cursor,
                    IsFinalPart = index == ordered.Count - 1
                });
                // The checked addition turns a prefix-sum overflow into a format error instead of
                // a wrapped origin.
                cursor = checked(cursor + ordered[index].ChunkCount);
            }
        }
        catch (OverflowException)
        {
            throw new PayloadFormatException("The part geometry prefix sum overflowed the allowed object geometry.");
        }

        // The cap is 16,777,216 chunks (2^24) for the whole object, not per part.
        if (cursor > PayloadFrameFormat.MaxChunksPerObject)
        {
            throw new PayloadFormatException(
                $"Staged parts require {cursor} chunks, above the {PayloadFrameFormat.MaxChunksPerObject} cap.");
        }

        return origin;
    }

    /// <summary>
    /// Validates the single origin rule over an ordered part list: sequential numbering
    /// with no gaps or duplicates, prefix-sum chunk origins with no overlap, one shared
    /// object/generation and a per-part upload id matching this upload, and exactly one
    /// final part. With <paramref name="requireComplete"/> an empty list is rejected.
    /// Per-part cipher metadata (nonce, frame lengths) is cross-checked at commitment
    /// verification where the staged ciphertext is available.
    /// </summary>
    private void ValidateGeometry(IReadOnlyList<PayloadPartManifest> ordered, bool requireComplete)
    {
        long expectedOrigin = 0;
        var expectedNumber = 1;

        for (var index = 0; index < ordered.Count; index++)
        {
            var part = ordered[index];
            part.Validate();

            // The upload id is checked first, so a part from another upload is reported as a
            // replay rather than as a numbering error.
            if (!string.Equals(part.UploadId, UploadId, StringComparison.Ordinal))
            {
                throw new PayloadMultipartStateException(
                    $"Part {part.PartNumber} was staged under a different upload id; a replayed part is rejected.");
            }

            if (!string.Equals(part.ObjectId, _objectId, StringComparison.Ordinal))
            {
                throw new PayloadMultipartStateException(
                    $"Part {part.PartNumber} was staged for a different object identity; a manifest from another object version is rejected.");
            }

            if (part.Generation != _generation)
            {
                throw new PayloadMultipartStateException(
                    $"Part {part.PartNumber} was staged for a different object generation; a manifest from another object version is rejected.");
            }

            if (part.PartNumber != expectedNumber)
            {
                throw new PayloadFormatException(
                    $"Part {part.PartNumber} is out of sequence; expected part {expectedNumber} with no gaps.");
            }

            if (part.FirstChunkIndex != expectedOrigin)
            {
                throw new PayloadFormatException(
                    $"Part {part.PartNumber} starts at chunk {part.FirstChunkIndex}; expected {expectedOrigin}.");
            }

            // Only the last entry may be final, which also forbids a second final part.
            if (part.IsFinalPart != (index == ordered.Count - 1))
            {
                throw new PayloadFormatException(
                    $"Part {part.PartNumber} finality disagrees with its position; exactly one final part is required.");
            }

            expectedOrigin = checked(expectedOrigin + part.ChunkCount);
            expectedNumber++;
        }

        if (requireComplete && ordered.Count == 0)
        {
            throw new PayloadFormatException("A multipart upload must contain at least one part before completion.");
        }
    }

    /// <summary>
    /// Validates the submitted completion request: the declared part count, the part
    /// count limit, strict ascending sequence with no gaps, the per-part entity tag,
    /// and consistency with the staged part list.
    /// </summary>
    private void ValidateSubmittedParts(
        IReadOnlyList<PayloadPartRef> submitted)
    {
        if (submitted is null || submitted.Count == 0)
        {
            throw new PayloadFormatException("The completion part list is empty.");
        }

        // Equal counts, numbering that ascends from 1 with no gaps, and every number staged
        // together make the submitted list exactly the staged set.
        if (submitted.Count != _parts.Count)
        {
            throw new PayloadFormatException(
                $"The completion part list has {submitted.Count} entries but {_parts.Count} parts are staged.");
        }

        if (submitted.Count > MaxParts)
        {
            throw new PayloadFormatException(
                $"The completion part list exceeds the {MaxParts}-part limit.");
        }

        var expectedNumber = 1;

        foreach (var part in submitted)
        {
            if (part.PartNumber != expectedNumber)
            {
                throw new PayloadFormatException(
                    $"The completion part list must be strictly ascending with no gaps; expected part {expectedNumber}.");
            }

            if (!_parts.TryGetValue(part.PartNumber, out var staged))
            {
                throw new PayloadFormatException($"Part {part.PartNumber} is not staged.");
            }

            // The entity tag is compared ordinally against the staged manifest, so a part swapped
            // or restaged under the same number does not match.
            if (!string.Equals(staged.ETag, part.ETag, StringComparison.Ordinal))
            {
                throw new PayloadFormatException(
                    $"Part {part.PartNumber} did not match its declared entity tag (replay, swap or corruption).");
            }

            expectedNumber++;
        }
    }

    /// <summary>
    /// Rejects a part list whose parts were wrapped under different key ids, key
    /// versions or profiles, since such an upload cannot be published as one version.
    /// </summary>
    private static void EnsureSingleKeyVersion(IReadOnlyList<PayloadPartManifest> ordered)
    {
        // Non-empty here because completion rejected an empty part map before this point.
        var first = ordered[0].Key;

        foreach (var part in ordered)
        {
            if (!string.Equals(part.Key.KeyId, first.KeyId, StringComparison.Ordinal)
                || part.Key.KeyVersion != first.KeyVersion
                || !string.Equals(part.Key.ProfileId, first.ProfileId, StringComparison.Ordinal))
            {
                throw new PayloadMultipartStateException(
                    "Parts were wrapped under different key versions; a mixed-key-version object is not publishable without an authorized re-wrap.");
            }
        }
    }

    /// <summary>
    /// Recomputes the shared aggregate header commitment over the staged parts in global
    /// chunk order and verifies each declared per-part commitment (structural pass that
    /// consumes exactly the declared ciphertext and tag bytes, without decryption).
    /// </summary>
    private async Task<byte[]> VerifyPartCommitmentsAsync(
        IReadOnlyList<PayloadPartManifest> ordered,
        CancellationToken ct)
    {
        var objectCommitment = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        try
        {
            foreach (var part in ordered)
            {
                await VerifyPartCommitmentAsync(part, objectCommitment, ct).ConfigureAwait(false);
            }

            return objectCommitment.GetHashAndReset();
        }
        finally
        {
            objectCommitment.Dispose();
        }
    }

    private async Task VerifyPartCommitmentAsync(
        PayloadPartManifest part,
        IncrementalHash objectCommitment,
        CancellationToken ct)
    {
        var source = await _store.OpenPartReaderAsync(UploadId, part.PartNumber, ct).ConfigureAwait(false);

        try
        {
            using var commitment = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var skip = ArrayPool<byte>.Shared.Rent(81920);
            var tag = new byte[PayloadFrameFormat.GcmTagBytes];
            var nonceBuffer = new byte[PayloadFrameFormat.GcmNonceBytes];

            try
            {
                long consumed = 0;
                long remainingPlaintext = part.PlaintextLength;

                // Frame layout per chunk is a 12-byte nonce, then ciphertext of the chunk's
                // plaintext length, then a 16-byte tag. For a 2.5 MiB part that is three chunks of
                // 1 MiB, 1 MiB and 0.5 MiB, consuming 3 × (12 + 16) + 2.5 MiB bytes.
                for (long ordinal = 0; ordinal < part.ChunkCount; ordinal++)
                {
                    ct.ThrowIfCancellationRequested();

                    // The cast is within range because the value is capped at 1 MiB.
                    var chunkLength = (int)Math.Min(PayloadFrameFormat.ChunkSizeBytes, remainingPlaintext);

                    // Reached when the declared chunk count is larger than the plaintext needs;
                    // the opposite case is caught after the loop.
                    if (chunkLength <= 0)
                    {
                        throw new PayloadFormatException(
                            $"Part {part.PartNumber} chunk {ordinal} lies beyond the part plaintext length.");
                    }

                    await ReadExactlyAsync(source, nonceBuffer, ct).ConfigureAwait(false);
                    consumed += PayloadFrameFormat.GcmNonceBytes;

                    // The expected nonce uses the chunk ordinal within the part, starting at 0 for
                    // every part, not the global chunk index.
                    if (!PayloadNonce.Derive(part.PartNumber, ordinal, _generation).AsSpan()
                            .SequenceEqual(nonceBuffer))
                    {
                        throw new PayloadIntegrityException(
                            $"Part {part.PartNumber} chunk {ordinal} carries an unexpected nonce.");
                    }

                    await SkipExactlyAsync(source, chunkLength, skip, ct).ConfigureAwait(false);
                    consumed += chunkLength;

                    await ReadExactlyAsync(source, tag, ct).ConfigureAwait(false);
                    consumed += PayloadFrameFormat.GcmTagBytes;

                    // Each tag feeds both the per-part commitment and the object-wide hash.
                    // Because parts are visited in part-number order, reordering parts changes the
                    // object commitment.
                    commitment.AppendData(tag);
                    objectCommitment.AppendData(tag);
                    remainingPlaintext -= chunkLength;
                }

                if (remainingPlaintext != 0)
                {
                    throw new PayloadFormatException(
                        $"Part {part.PartNumber} chunk count does not cover its plaintext length.");
                }

                // Both a short count and any trailing byte after the last tag fail. The probe byte
                // consumed by HasMoreDataAsync does not matter because the stream is discarded.
                if (consumed != part.StoredLength || await HasMoreDataAsync(source, ct).ConfigureAwait(false))
                {
                    throw new PayloadFormatException(
                        $"Part {part.PartNumber} stored length {part.StoredLength} disagrees with its staged frames.");
                }

                if (!commitment.GetHashAndReset().AsSpan().SequenceEqual(part.ChunkTagCommitment))
                {
                    throw new PayloadIntegrityException(
                        $"Part {part.PartNumber} chunk-tag commitment does not match its staged frames.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(tag);
                CryptographicOperations.ZeroMemory(nonceBuffer);
                ArrayPool<byte>.Shared.Return(skip, clearArray: true);
            }
        }
        finally
        {
            await source.DisposeAsync();
        }
    }

    private async Task CopyPartFramesAsync(PayloadPartManifest part, Stream destination, CancellationToken ct)
    {
        var source = await _store.OpenPartReaderAsync(UploadId, part.PartNumber, ct).ConfigureAwait(false);

        try
        {
            var buffer = ArrayPool<byte>.Shared.Rent(81920);

            try
            {
                long copied = 0;

                while (copied < part.StoredLength)
                {
                    var request = (int)Math.Min(buffer.Length, part.StoredLength - copied);
                    var read = await source.ReadAsync(buffer.AsMemory(0, request), ct).ConfigureAwait(false);

                    // Staged frames that end early fail the copy mid-object. This cannot happen
                    // without the staged data changing after verification, which already checked
                    // the length.
                    if (read == 0)
                    {
                        throw new PayloadFormatException(
                            $"Part {part.PartNumber} staged frames ended after {copied} of {part.StoredLength} bytes.");
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    copied += read;
                }

                // Trailing staged bytes after the declared stored length fail the copy rather than
                // being dropped silently.
                if (await HasMoreDataAsync(source, ct).ConfigureAwait(false))
                {
                    throw new PayloadFormatException(
                        $"Part {part.PartNumber} staged frames exceed their declared stored length.");
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
            }
        }
        finally
        {
            await source.DisposeAsync();
        }
    }

    private void ThrowIfTerminal()
    {
        if (_completed is not null)
        {
            throw new PayloadMultipartStateException("The multipart upload is already completed.");
        }

        if (_aborted)
        {
            throw new PayloadMultipartStateException("The multipart upload was aborted.");
        }
    }

    private SemaphoreSlim PartLock(int partNumber)
    {
        // Locks are created on demand and never removed. Part numbers are range-checked first, so
        // there are at most MaxParts entries.
        lock (_partLocks)
        {
            if (!_partLocks.TryGetValue(partNumber, out var partLock))
            {
                partLock = new SemaphoreSlim(1, 1);
                _partLocks[partNumber] = partLock;
            }

            return partLock;
        }
    }

    private static async Task<byte[]> HashPlaintextAsync(Stream source, long length, CancellationToken ct)
    {
        if (length < 0)
        {
            throw new PayloadFormatException("Plaintext length must not be negative.");
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(PayloadFrameFormat.ChunkSizeBytes);

        try
        {
            long remaining = length;

            while (remaining > 0)
            {
                var request = (int)Math.Min(buffer.Length, remaining);
                var read = await source.ReadAsync(buffer.AsMemory(0, request), ct).ConfigureAwait(false);

                if (read == 0)
                {
                    throw new PayloadIntegrityException("The plaintext stream ended before the declared length was reached.");
                }

                hash.AppendData(buffer.AsSpan(0, read));
                remaining -= read;
                // Each plaintext span is zeroed as soon as it is hashed; the rented buffer is also
                // cleared on return.
                CryptographicOperations.ZeroMemory(buffer.AsSpan(0, read));
            }

            // A stream longer than the declared length is rejected, so the digest always covers
            // exactly plaintextLength bytes.
            if (await HasMoreDataAsync(source, ct).ConfigureAwait(false))
            {
                throw new PayloadIntegrityException("The plaintext stream length did not match the declared length.");
            }

            return hash.GetHashAndReset();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    private static async Task ReadExactlyAsync(Stream source, Memory<byte> buffer, CancellationToken ct)
    {
        var read = 0;

        while (read < buffer.Length)
        {
            var count = await source.ReadAsync(buffer[read..], ct).ConfigureAwait(false);

            if (count == 0)
            {
                throw new PayloadFormatException("The staged ciphertext ended before the part framing was satisfied.");
            }

            read += count;
        }
    }

    private static async Task SkipExactlyAsync(Stream source, long length, byte[] buffer, CancellationToken ct)
    {
        long skipped = 0;

        while (skipped < length)
        {
            var request = (int)Math.Min(buffer.Length, length - skipped);
            var count = await source.ReadAsync(buffer.AsMemory(0, request), ct).ConfigureAwait(false);

            if (count == 0)
            {
                throw new PayloadFormatException("The staged ciphertext ended before the part framing was satisfied.");
            }

            skipped += count;
        }
    }

    /// <summary>
    /// Consumes one byte when data remains, so it is only used where the stream is not read
    /// afterwards.
    /// </summary>
    private static async Task<bool> HasMoreDataAsync(Stream source, CancellationToken ct)
    {
        var probe = new byte[1];
        return await source.ReadAsync(probe.AsMemory(), ct).ConfigureAwait(false) > 0;
    }

    private static bool IsOpaqueUploadId(string uploadId)
    {
        // Exactly 32 hex digits; Uri.IsHexDigit accepts both upper and lower case.
        return !string.IsNullOrWhiteSpace(uploadId)
            && uploadId.Length == 32
            && uploadId.All(Uri.IsHexDigit);
    }
}
