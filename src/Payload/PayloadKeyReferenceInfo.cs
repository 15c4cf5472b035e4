using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Identifies a wrapping key version and its wrap profile. Carries information
/// only — no key material, not even an encoding of it.
/// </summary>
public sealed record PayloadKeyReferenceInfo
{
    public required string KeyId { get; init; }

    public required ulong KeyVersion { get; init; }

    /// <summary>
    /// The wrap-profile identifier the wrapping key belongs to.
    /// </summary>
    public required string ProfileId { get; init; }

    /// <summary>
    /// Whitespace-only strings count as missing. KeyVersion is unsigned, so zero is the only value
    /// the positivity check rejects.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(KeyId))
        {
            throw new PayloadFormatException("Key reference key id is required.");
        }

        if (KeyVersion == 0)
        {
            throw new PayloadFormatException("Key reference key version must be positive.");
        }

        if (string.IsNullOrWhiteSpace(ProfileId))
        {
            throw new PayloadFormatException("Key reference profile id is required.");
        }
    }
}
