namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Represents a storage region supported by an Dravonix Object Storage provider.
/// </summary>
public sealed record StorageRegion
{
    /// <summary>
    /// Gets the provider-independent canonical region identifier.
    /// </summary>
    public required string RegionId { get; init; }

    /// <summary>
    /// Gets the human-readable region name.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Gets the optional compliance grouping (for example, US, EU, Global).
    /// </summary>
    public string ComplianceZone { get; init; } = "Global";
}
