namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Canonical associated-data builder for the stream-encrypted payload arm. The AAD
/// is derived deterministically from typed SDK-owned fields, so no caller can supply a forged AAD
/// or an unsupported variant.
/// </summary>
/// <remarks>
/// Multipart and direct-put payloads use distinct canonical labels and length-framed encodings so
/// a multipart ciphertext can never be replayed through a direct-put verification path with the
/// same byte sequence.
/// </remarks>
public static class PayloadAad
{
    /// <summary>Domain-separation label for multipart payload AAD.</summary>
    public const string MultipartLabel = "DRAVONIX-PAYLOAD-AAD-2";

    /// <summary>Domain-separation label for direct-put payload AAD.</summary>
    public const string DirectLabel = "DRAVONIX-PAYLOAD-AAD-DIRECT-2";

    /// <summary>Pre-migration multipart label that v1 must continue to verify.</summary>
    public const string SupersededV1Label = "DRAVONIX-PAYLOAD-AAD-1";

    /// <summary>
    /// Builds the canonical associated data from typed SDK fields. Optional fields are
    /// written as length-framed entries.
    /// </summary>
    /// <param name="context">The SDK-owned typed payload context.</param>
    /// <returns>The canonical AAD bytes.</returns>
    /// <exception cref="PayloadFormatException">Thrown when the context selects an unsupported AAD kind.</exception>
    public static byte[] Build(in PayloadAadContext context)
    {
        // Validation runs first. The writers below rely on it for the nullable fields they
        // dereference with "!".
        context.Validate();
        using var buffer = new MemoryStream(capacity: 256);
        // Each kind writes its own label as the first field, which keeps the multipart and
        // direct-put encodings apart.
        switch (context.Kind)
        {
            case PayloadAadKind.Multipart:
                WriteMultipart(buffer, context);
                break;
            case PayloadAadKind.DirectPut:
                WriteDirectPut(buffer, context);
                break;
            // Any other kind, including an undefined cast value, gets a format error and produces
            // no bytes.
            default:
                throw new PayloadFormatException("The AAD context does not declare a supported payload arm kind.");
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Field order is part of the canonical format. Reordering or inserting a field changes the
    /// bytes, and existing ciphertext would no longer verify.
    /// </summary>
    private static void WriteMultipart(MemoryStream buffer, in PayloadAadContext context)
    {
        WriteString(buffer, MultipartLabel);
        WriteUInt32(buffer, context.ProfileVersion);
        WriteString(buffer, context.Scope.Tenant);
        WriteString(buffer, context.Scope.Application);
        WriteString(buffer, context.Scope.Mode);
        WriteString(buffer, context.Scope.Namespace);
        // A null region and an empty region encode to the same bytes.
        WriteString(buffer, context.PhysicalRegion ?? string.Empty);
        WriteString(buffer, context.ObjectId);
        WriteString(buffer, context.KeyId);
        WriteUInt64(buffer, context.KeyVersion);
        WriteString(buffer, context.DekId);
        WriteUInt64(buffer, context.Generation);
        WriteString(buffer, context.UploadId!);
        WriteUInt32(buffer, (uint)context.PartNumber);
        WriteUInt64(buffer, (ulong)context.PartLength!.Value);
        WriteUInt64(buffer, (ulong)context.ChunkOrdinalInPart!.Value);
        WriteUInt64(buffer, (ulong)context.ChunkLength);
        // The final-chunk flag is a single byte, 1 or 0, binding whether this chunk closes its
        // part.
        WriteByte(buffer, context.IsPartFinalChunk!.Value ? (byte)1 : (byte)0);
    }

    private static void WriteDirectPut(MemoryStream buffer, in PayloadAadContext context)
    {
        WriteString(buffer, DirectLabel);
        WriteUInt32(buffer, context.ProfileVersion);
        WriteString(buffer, context.Scope.Tenant);
        WriteString(buffer, context.Scope.Application);
        WriteString(buffer, context.Scope.Mode);
        WriteString(buffer, context.Scope.Namespace);
        WriteString(buffer, context.PhysicalRegion ?? string.Empty);
        WriteString(buffer, context.ObjectId);
        WriteString(buffer, context.KeyId);
        WriteUInt64(buffer, context.KeyVersion);
        WriteString(buffer, context.DekId);
        WriteUInt64(buffer, context.Generation);
        // Direct-put binds a chunk index and committed length in place of part length and chunk
        // ordinal, and writes its part fields after the chunk data.
        WriteUInt64(buffer, (ulong)context.ChunkIndex!.Value);
        WriteUInt64(buffer, (ulong)context.ChunkLength);
        WriteUInt64(buffer, (ulong)context.CommittedLength!.Value);
        WriteUInt32(buffer, (uint)context.PartNumber);
        // The upload id is optional here and written as empty when absent, whereas multipart
        // dereferences it with "!".
        WriteString(buffer, context.UploadId ?? string.Empty);
    }

    private static void WriteString(MemoryStream stream, string value)
    {
        PayloadCanonical.WriteString(stream, value);
    }

    private static void WriteUInt32(MemoryStream stream, uint value)
    {
        PayloadCanonical.WriteUInt32(stream, value);
    }

    private static void WriteUInt64(MemoryStream stream, ulong value)
    {
        PayloadCanonical.WriteUInt64(stream, value);
    }

    private static void WriteByte(MemoryStream stream, byte value)
    {
        PayloadCanonical.WriteByte(stream, value);
    }
}
