namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Descriptive metadata about an issued access key. Never carries secret material;
/// that is returned once, at creation, in an <see cref="AccessKeySecret"/>.
/// </summary>
public sealed record AccessKeyDescriptor
{
    /// <summary>The access key identifier.</summary>
    public required string AccessKeyId { get; init; }

    /// <summary>The application the key authenticates as.</summary>
    public required string ApplicationId { get; init; }

    /// <summary>When the key was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Whether the key is currently active. Defaults to <see langword="true"/>.</summary>
    public bool IsActive { get; init; } = true;
}

/// <summary>Options for issuing a new access key.</summary>
public sealed class CreateAccessKeyOptions
{
    /// <summary>The application the key should authenticate as.</summary>
    public string? ApplicationId { get; init; }
}

/// <summary>
/// A newly issued access key's secret material, returned exactly once at creation.
/// </summary>
public sealed record AccessKeySecret
{
    /// <summary>The access key identifier.</summary>
    public required string AccessKeyId { get; init; }

    /// <summary>
    /// The secret half of the credential. Cannot be recovered after this value is
    /// discarded; the caller must store it securely at this point.
    /// </summary>
    public required string Secret { get; init; }
}
