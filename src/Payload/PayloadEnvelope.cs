using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// The fixed per-object envelope: the non-secret material needed to unwrap the
/// DEK and to check a stored object.
///
/// A single-part PUT produces exactly one envelope: Generation 0 and no parts.
/// A multipart object produces exactly ONE object-level envelope that holds
/// every part's material in the ordered Parts list (plus the keyed object-level
/// fields).
///
/// Validate() must succeed before the envelope is used to open an object.
/// </summary>
public sealed record PayloadEnvelope
{
    public required int FormatVersion { get; init; }

    /// <summary>
    /// Must equal the direct or the multipart profile string exactly, using an ordinal comparison.
    /// Which one is required depends on whether Parts is empty.
    /// </summary>
    public required string ProfileId { get; init; }

    public required int ChunkSize { get; init; }

    /// <summary>
    /// On a multipart object, every part must carry this same generation.
    /// </summary>
    public required uint Generation { get; init; }

    /// <summary>
    /// On a multipart object, this must equal the sum of the parts' plaintext lengths.
    /// </summary>
    public required long CommittedLength { get; init; }

    /// <summary>
    /// On a multipart object, this must equal the sum of the parts' chunk counts.
    /// </summary>
    public required long ChunkCount { get; init; }

    public required string ObjectId { get; init; }

    public required string ScopeIdentity { get; init; }

    /// <summary>
    /// The wrapped per-object DEK's identifier. Initialized to the empty string
    /// rather than null. Required for a direct single PUT; must stay empty for a
    /// multipart object envelope.
    /// </summary>
    public string DekId { get; init; } = string.Empty;

    /// <summary>
    /// Key and WrappedDek are both required for a direct PUT. Both must be null on a multipart
    /// object, whose key references live in the part entries.
    /// </summary>
    public PayloadKeyReferenceInfo? Key { get; init; }

    public PayloadWrappedDek? WrappedDek { get; init; }

    /// <summary>
    /// The commitment over the object's chunk tags.
    /// </summary>
    public required byte[] ChunkTagCommitment { get; init; }

    /// <summary>
    /// The part number this metadata block is bound to. Must be zero on an
    /// object-level envelope, both for a direct single PUT and for a multipart object.
    /// </summary>
    public int PartNumber { get; init; }

    /// <summary>
    /// The multipart upload identifier the part's material is bound to.
    /// Empty for a direct single PUT.
    /// </summary>
    public string UploadId { get; init; } = string.Empty;

    /// <summary>
    /// The ordered multipart part manifest. Empty for a direct single PUT;
    /// complete, strictly ascending, and gap-free for a multipart object.
    /// Defaulted to an empty sequence.
    /// </summary>
    public IReadOnlyList<PayloadPartManifest> Parts { get; init; } = [];

    /// <summary>
    /// The 32-byte digest of the ordered part manifest. Lets a reader detect a
    /// truncated or reordered manifest during validation, before the keyed MAC
    /// is evaluated. Must be absent or empty for a direct single PUT.
    /// </summary>
    public byte[]? PartManifestDigest { get; init; }

    /// <summary>
    /// The pinned commitment algorithm label (the literal text
    /// <c>"HMAC-SHA-256"</c>) of a multipart envelope. Null for a direct single PUT.
    /// </summary>
    public string? CommitmentAlgorithm { get; init; }

    /// <summary>The pinned commitment algorithm version (1). Zero for a direct single PUT.</summary>
    public int CommitmentVersion { get; init; }

    /// <summary>
    /// The wrapped commitment key's reference. Null for a direct single PUT.
    /// </summary>
    public PayloadKeyReferenceInfo? CommitmentKey { get; init; }

    /// <summary>
    /// The per-object commitment key, wrapped. Null for a direct single PUT.
    /// </summary>
    public PayloadWrappedDek? WrappedCommitmentKey { get; init; }

    /// <summary>
    /// The 32-byte keyed MAC authenticating the ordered part set of a multipart
    /// object. Null for a direct single PUT.
    /// </summary>
    public byte[]? ManifestMac { get; init; }

    /// <summary>
    /// True when this envelope describes a multipart object, i.e. it lists at
    /// least one part. Computed from <see cref="Parts"/> and not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsMultipart => Parts.Count > 0;

    /// <summary>
    /// The shared checks run first, then the method branches on IsMultipart. Each check throws
    /// PayloadFormatException at the first failure, and later checks rely on earlier ones, such as
    /// a digest already proven non-null.
    /// </summary>
    public void Validate()
    {
        if (FormatVersion != PayloadWireProfile.Version)
        {
            throw new PayloadFormatException(
                $"Envelope format version {FormatVersion} is not supported (v2 only; pre-v2 envelopes fail closed by design).");
        }

        // The chunk size is pinned. Any other value, including zero, is rejected before the count
        // and length checks run.
        if (ChunkSize != PayloadFrameFormat.ChunkSizeFieldValue)
        {
            throw new PayloadFormatException(
                $"Envelope chunk size {ChunkSize} is not supported (v2 allows only {PayloadFrameFormat.ChunkSizeFieldValue}).");
        }

        if (CommittedLength < 0)
        {
            throw new PayloadFormatException("Envelope committed length must not be negative.");
        }

        if (ChunkCount < 0)
        {
            throw new PayloadFormatException("Envelope chunk count must not be negative.");
        }

        if (string.IsNullOrWhiteSpace(ObjectId))
        {
            throw new PayloadFormatException("Envelope object identity is required.");
        }

        if (string.IsNullOrWhiteSpace(ScopeIdentity))
        {
            throw new PayloadFormatException("Envelope scope identity is required.");
        }

        // IsMultipart is just Parts.Count > 0. A record that names the multipart profile but lists
        // no parts is therefore judged as a direct PUT and fails its profile check.
        if (IsMultipart)
        {
            ValidateMultipartEnvelope();
        }
        else
        {
            ValidateDirectPutEnvelope();
        }
    }

    private void ValidateDirectPutEnvelope()
    {
        if (!string.Equals(ProfileId, PayloadWireProfile.DirectProfileId, StringComparison.Ordinal))
        {
            throw new PayloadFormatException(
                $"A direct-PUT envelope must carry the '{PayloadWireProfile.DirectProfileId}' profile (got '{ProfileId}').");
        }

        if (PartNumber != 0)
        {
            throw new PayloadFormatException("A direct-PUT envelope must not declare a multipart part number.");
        }

        if (!string.IsNullOrEmpty(UploadId))
        {
            throw new PayloadFormatException("A direct-PUT envelope must not declare a multipart upload id.");
        }

        // An empty digest array passes here; only a non-empty one is rejected.
        if (PartManifestDigest is { Length: > 0 })
        {
            throw new PayloadFormatException("A direct-PUT envelope must not carry a part manifest digest.");
        }

        // Any single commitment field being present, or a nonzero version, rejects the record.
        if (CommitmentAlgorithm is not null
            || CommitmentVersion != 0
            || CommitmentKey is not null
            || WrappedCommitmentKey is not null
            || ManifestMac is not null)
        {
            throw new PayloadFormatException(
                "A direct-PUT envelope must not carry keyed-completion commitment fields; its completeness is sealed by the per-chunk AAD-DIRECT-2 committed length.");
        }

        if (string.IsNullOrWhiteSpace(DekId))
        {
            throw new PayloadFormatException("Envelope DEK id is required.");
        }

        if (Key is null)
        {
            throw new PayloadFormatException("Envelope key reference is required.");
        }

        // The discard form throws when WrappedDek is null, so the Validate calls below never
        // dereference null.
        _ = WrappedDek ?? throw new PayloadFormatException("Envelope wrapped DEK is required.");
        Key.Validate();
        WrappedDek.Validate();
        // The chunk count is checked against the length last, once the key material is known to be
        // present.
        PayloadFrameFormat.ValidateChunkCount(ChunkCount, CommittedLength);
    }

    private void ValidateMultipartEnvelope()
    {
        if (!string.Equals(ProfileId, PayloadWireProfile.MultipartProfileId, StringComparison.Ordinal))
        {
            throw new PayloadFormatException(
                $"A multipart envelope must carry the '{PayloadWireProfile.MultipartProfileId}' profile (got '{ProfileId}').");
        }

        if (PartNumber != 0)
        {
            throw new PayloadFormatException(
                "A multipart object envelope must not carry a part-level part number.");
        }

        if (string.IsNullOrWhiteSpace(UploadId))
        {
            throw new PayloadFormatException(
                "A multipart object envelope requires the upload id bound into its parts.");
        }

        if (Key is not null || WrappedDek is not null)
        {
            throw new PayloadFormatException(
                "A multipart object envelope must not carry a single object key; keys live in the part manifest.");
        }

        if (!string.IsNullOrEmpty(DekId))
        {
            throw new PayloadFormatException(
                "A multipart object envelope must not carry a single object DEK id.");
        }

        // From here on, PartManifestDigest is known to be non-null and 32 bytes long, which the
        // final digest comparison relies on.
        if (PartManifestDigest is null || PartManifestDigest.Length != 32)
        {
            throw new PayloadFormatException(
                "A multipart object envelope requires a 32-byte part manifest digest.");
        }

        if (!string.Equals(CommitmentAlgorithm, PayloadCompletionCommitment.Algorithm, StringComparison.Ordinal))
        {
            throw new PayloadFormatException(
                $"A multipart envelope requires the pinned '{PayloadCompletionCommitment.Algorithm}' commitment algorithm (got '{CommitmentAlgorithm ?? "none"}').");
        }

        if (CommitmentVersion != PayloadCompletionCommitment.Version)
        {
            throw new PayloadFormatException(
                $"A multipart envelope requires commitment version {PayloadCompletionCommitment.Version} (got {CommitmentVersion}); algorithm agility is a deliberate, versioned change.");
        }

        if (CommitmentKey is null)
        {
            throw new PayloadFormatException("A multipart envelope requires the commitment key reference.");
        }

        if (WrappedCommitmentKey is null)
        {
            throw new PayloadFormatException("A multipart envelope requires the wrapped commitment key.");
        }

        if (ManifestMac is null || ManifestMac.Length != PayloadCompletionCommitment.MacLength)
        {
            throw new PayloadFormatException(
                $"A multipart envelope requires a {PayloadCompletionCommitment.MacLength}-byte keyed manifest MAC.");
        }

        // These calls are reached only after both values were proven non-null above.
        CommitmentKey.Validate();
        WrappedCommitmentKey.Validate();

        PayloadFrameFormat.ValidateMultipartChunkCount(ChunkCount, Parts, CommittedLength);

        // This is the running state for the walk over Parts. For example, parts with chunk counts
        // 3 and 2 must start at chunk indices 0 and 3, and the envelope must declare ChunkCount 5.
        long expectedFirstChunk = 0;
        long committedTotal = 0;
        string? sharedKeyId = null;
        ulong sharedKeyVersion = 0;
        string? sharedProfileId = null;
        var expectedPartNumber = 1;
        foreach (var part in Parts)
        {
            // The part's own checks run before any of its fields are compared with the envelope.
            part.Validate();
            if (!string.Equals(part.UploadId, UploadId, StringComparison.Ordinal))
            {
                throw new PayloadFormatException($"Part {part.PartNumber} upload id disagrees with the object envelope upload id.");
            }

            if (!string.Equals(part.ObjectId, ObjectId, StringComparison.Ordinal))
            {
                throw new PayloadFormatException($"Part {part.PartNumber} object identity disagrees with the object envelope identity.");
            }

            if (part.Generation != Generation)
            {
                throw new PayloadFormatException($"Part {part.PartNumber} generation disagrees with the object envelope generation.");
            }

            // Part numbers start at 1 and rise by one, so duplicates, gaps and reordering all fail
            // here.
            if (part.PartNumber != expectedPartNumber)
            {
                throw new PayloadFormatException(
                    $"Part {part.PartNumber} is out of sequence; expected part {expectedPartNumber} (strictly ascending, no gaps).");
            }

            if (part.FirstChunkIndex != expectedFirstChunk)
            {
                throw new PayloadFormatException(
                    $"Part {part.PartNumber} starts at chunk {part.FirstChunkIndex}; expected {expectedFirstChunk}.");
            }

            // Zero is rejected first because sharedKeyVersion uses zero to mean "not yet set".
            if (part.Key.KeyVersion == 0)
            {
                throw new PayloadFormatException($"Part {part.PartNumber} key version must be positive.");
            }

            // The first part fixes the key id, key version and profile. Every later part must
            // match all three.
            sharedKeyId ??= part.Key.KeyId;
            sharedProfileId ??= part.Key.ProfileId;
            sharedKeyVersion = sharedKeyVersion == 0 ? part.Key.KeyVersion : sharedKeyVersion;
            if (!string.Equals(sharedKeyId, part.Key.KeyId, StringComparison.Ordinal)
                || sharedKeyVersion != part.Key.KeyVersion
                || !string.Equals(sharedProfileId, part.Key.ProfileId, StringComparison.Ordinal))
            {
                throw new PayloadFormatException(
                    $"Part {part.PartNumber} was wrapped under a different key version than the preceding parts; a mixed-key-version object is not a valid envelope.");
            }

            // The checked sums throw OverflowException rather than PayloadFormatException. This
            // keeps huge declared counts from wrapping round to values that would match the
            // envelope totals.
            expectedFirstChunk = checked(expectedFirstChunk + part.ChunkCount);
            committedTotal = checked(committedTotal + part.PlaintextLength);
            expectedPartNumber++;
        }

        // Only the last part may be final, and it must be. A final flag anywhere else, or a
        // missing one on the last part, is rejected.
        for (var i = 0; i < Parts.Count; i++)
        {
            var shouldBeFinal = i == Parts.Count - 1;
            if (Parts[i].IsFinalPart != shouldBeFinal)
            {
                throw new PayloadFormatException(
                    $"Part {Parts[i].PartNumber} finality disagrees with its position; exactly one final part is required.");
            }
        }

        if (expectedFirstChunk != ChunkCount)
        {
            throw new PayloadFormatException(
                $"Part chunk counts total {expectedFirstChunk} but the envelope declares {ChunkCount}.");
        }

        if (committedTotal != CommittedLength)
        {
            throw new PayloadFormatException(
                $"Part plaintext lengths total {committedTotal} but the envelope declares {CommittedLength}.");
        }

        // The envelope-borne digest must match the ordered manifest; a
        // tampered or reordered manifest is caught here, before the keyed
        // MAC a reader cannot yet evaluate.
        var expectedManifestDigest = PayloadPartManifest.ComputeManifestDigest(Parts);
        if (!expectedManifestDigest.AsSpan().SequenceEqual(PartManifestDigest.AsSpan()))
        {
            throw new PayloadFormatException(
                "The ordered part manifest digest does not match the envelope's part entries.");
        }
    }
}
