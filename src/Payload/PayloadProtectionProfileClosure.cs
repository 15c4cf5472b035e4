namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>AAD owner for protected-part binding (authority-bound, not connection session).</summary>
public enum PayloadAadKind
{
    /// <summary>
    /// None is zero, so an unset PayloadAadKind binds no AAD owner.
    /// </summary>
    None = 0,
    Multipart = 1,
    DirectPut = 2
}

/// <summary>Closed v2 wire/profile constants shared by direct and multipart family.</summary>
public static class PayloadWireProfile
{
    /// <summary>
    /// Version 2 matches the -2 suffix on both current profile ids below.
    /// </summary>
    public const int Version = 2;

    public const string MultipartProfileId = "PAYLOAD-AEAD-MULTIPART-2";
    public const string DirectProfileId = "PAYLOAD-AEAD-DIRECT-2";

    /// <summary>Superseded profile that must never open as current.</summary>
    public const string SupersededV1ProfileId = "PAYLOAD-AEAD-1";
}

/// <summary>Key sizes of the qualified payload profile (AES-256-GCM).</summary>
public static class QualifiedPayloadProfile
{
    public const int Aes256KeyLength = 32;
}
