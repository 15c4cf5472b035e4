namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// The full, typed binding AAD of one chunk record.
/// </summary>
public readonly record struct PayloadAadContext
{
    /// <summary>
    /// Gets the validated arm of the binding, or <see cref="PayloadAadKind.None"/> for a context that has not yet been seeded off a header.
    /// </summary>
    public required PayloadAadKind Kind { get; init; }

    /// <summary>
    /// Gets the positive payload AAD profile version bound by the header.
    /// </summary>
    public required uint ProfileVersion { get; init; }

    /// <summary>
    /// Gets the storage scope bound by the header.
    /// </summary>
    public required StorageScope Scope { get; init; }

    /// <summary>
    /// Gets the backend-targeted physical region, or <c>null</c> for an unsplit custom backend so bucket and prefix remain the authority.
    /// </summary>
    public string? PhysicalRegion { get; init; }

    /// <summary>
    /// Gets the object identifier bound by the header.
    /// </summary>
    public required string ObjectId { get; init; }

    /// <summary>
    /// Gets the key identifier bound by the header.
    /// </summary>
    public required string KeyId { get; init; }

    /// <summary>
    /// Gets the key version bound by the header.
    /// </summary>
    public required ulong KeyVersion { get; init; }

    /// <summary>
    /// Gets the data encryption key identifier bound by the header.
    /// </summary>
    public required string DekId { get; init; }

    /// <summary>
    /// Gets the implementation generation bound by the header.
    /// </summary>
    public required uint Generation { get; init; }

    /// <summary>
    /// Gets the maximum plaintext chunk length, in octets.
    /// </summary>
    public required long ChunkLength { get; init; }

    /// <summary>
    /// Gets the one-based multipart part number, or <c>0</c> for a direct <c>PUT</c>.
    /// </summary>
    public int PartNumber { get; init; }

    /// <summary>
    /// Gets the backend multipart upload ID, or <c>null</c> for a direct <c>PUT</c>.
    /// </summary>
    public string? UploadId { get; init; }

    /// <summary>
    /// Gets the exact plaintext length of the containing part, or <c>null</c> for a direct <c>PUT</c>.
    /// </summary>
    public long? PartLength { get; init; }

    /// <summary>
    /// Gets the zero-based chunk ordinal within the containing part, or <c>null</c> for a direct <c>PUT</c>.
    /// </summary>
    public long? ChunkOrdinalInPart { get; init; }

    /// <summary>
    /// Gets a value indicating whether this chunk is the final chunk of the containing part, or <c>null</c> for a direct <c>PUT</c>.
    /// </summary>
    public bool? IsPartFinalChunk { get; init; }

    /// <summary>
    /// Gets the zero-based chunk index across the object, or <c>null</c> for a multipart part.
    /// </summary>
    public long? ChunkIndex { get; init; }

    /// <summary>
    /// Gets the committed plaintext length bound by a direct-<c>PUT</c> chunk, or <c>null</c> for a multipart part.
    /// </summary>
    public long? CommittedLength { get; init; }

    /// <summary>
    /// Validates the AAD context's structural invariants.
    /// </summary>
    /// <exception cref="PayloadFormatException">Thrown when the AAD context is structurally invalid.</exception>
    public void Validate()
    {
        // ProfileVersion is unsigned, so zero is the only value this needs to exclude.
        if (ProfileVersion == 0)
        {
            throw new PayloadFormatException("The AAD profile version must be positive.");
        }

        // These four checks throw ArgumentNullException or ArgumentException rather than
        // PayloadFormatException, so a caller catching only PayloadFormatException does not see
        // them.
        ArgumentNullException.ThrowIfNull(Scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(ObjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(KeyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(DekId);

        // Generation is unsigned, so zero is the only out-of-range value.
        if (Generation == 0)
        {
            throw new PayloadFormatException("The AAD generation must be positive.");
        }

        // A chunk length of zero passes, because only negative values are rejected.
        if (ChunkLength < 0)
        {
            throw new PayloadFormatException("The AAD chunk length must not be negative.");
        }

        // Kind None and any value outside the two named arms fall to the default branch, so a
        // context not yet seeded off a header never passes validation.
        switch (Kind)
        {
            case PayloadAadKind.DirectPut:
                if (PartNumber != 0)
                {
                    throw new PayloadFormatException("A direct-PUT AAD must not declare a multipart part number.");
                }

                // Only null or empty counts as absent here, so a whitespace-only upload id is
                // still rejected for a direct PUT.
                if (!string.IsNullOrEmpty(UploadId))
                {
                    throw new PayloadFormatException("A direct-PUT AAD must not carry a multipart upload id.");
                }

                // The part-geometry fields must be null, not merely zero or false, so a field set
                // to its default value still counts as present.
                if (PartLength is not null || ChunkOrdinalInPart is not null || IsPartFinalChunk is not null)
                {
                    throw new PayloadFormatException("A direct-PUT AAD must not carry multipart part-geometry fields.");
                }

                // Zero is allowed for both, so a zero-length object bound as chunk index 0 with
                // committed length 0 passes.
                if (ChunkIndex is null || CommittedLength is null)
                {
                    throw new PayloadFormatException("A direct-PUT AAD requires the chunk index and committed length.");
                }

                if (ChunkIndex.Value < 0 || CommittedLength.Value < 0)
                {
                    throw new PayloadFormatException("A direct-PUT AAD chunk index and committed length must not be negative.");
                }

                break;

            case PayloadAadKind.Multipart:
                if (ChunkIndex is not null || CommittedLength is not null)
                {
                    throw new PayloadFormatException("A multipart AAD must not carry direct-PUT chunk index or committed length.");
                }

                if (PartNumber < 1)
                {
                    throw new PayloadFormatException("A multipart AAD requires a positive part number.");
                }

                // Whitespace-only ids are rejected, so the multipart arm needs real content, a
                // stricter test than the direct-PUT absence check.
                if (string.IsNullOrWhiteSpace(UploadId))
                {
                    throw new PayloadFormatException("A multipart AAD requires the upload id.");
                }

                if (PartLength is null || ChunkOrdinalInPart is null || IsPartFinalChunk is null)
                {
                    throw new PayloadFormatException("A multipart AAD requires the part length, chunk ordinal and final-chunk flag.");
                }

                // Only signs are tested, so a zero part length passes, and the ordinal,
                // final-chunk flag, part length and ChunkLength are not compared here.
                if (PartLength.Value < 0 || ChunkOrdinalInPart.Value < 0)
                {
                    throw new PayloadFormatException("A multipart AAD part length and chunk ordinal must not be negative.");
                }

                break;

            default:
                throw new PayloadFormatException("The AAD context does not declare a payload arm kind.");
        }
    }
}
