/*
 * Holds a wrapped key's ciphertext, nonce and wrap operation id under fixed JSON names. Validate
 * throws PayloadFormatException at the first failed check: a ciphertext shorter than one GCM tag,
 * a nonce whose length differs from the GCM nonce size, or a blank operation id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Wrap result. Ciphertext includes the authentication tag.
/// </summary>
public sealed record PayloadWrappedDek
{
    /// <summary>
    /// These explicit names fix the serialized field names, whatever naming policy the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("ciphertext")]
    public required byte[] Ciphertext { get; init; }

    [JsonPropertyName("nonce")]
    public required byte[] Nonce { get; init; }

    [JsonPropertyName("wrapOperationId")]
    public required string WrapOperationId { get; init; }

    public void Validate()
    {
        // A ciphertext exactly one tag long passes this check.
        if (Ciphertext is null || Ciphertext.Length < PayloadFrameFormat.GcmTagBytes)
        {
            throw new PayloadFormatException("Wrapped DEK ciphertext is missing or truncated.");
        }

        if (Nonce is null || Nonce.Length != PayloadFrameFormat.GcmNonceBytes)
        {
            throw new PayloadFormatException("Wrapped DEK nonce must be exactly 96 bits.");
        }

        if (string.IsNullOrWhiteSpace(WrapOperationId))
        {
            throw new PayloadFormatException("Wrapped DEK wrap operation id is required.");
        }
    }
}
