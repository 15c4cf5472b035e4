using System;
using System.Collections.Generic;
using Dravonix.Sdk.ObjectStorage.Models;

namespace Dravonix.Sdk.ObjectStorage.Configuration;

/// <summary>
/// Represents provider-declared configuration consumed by the Object Storage control plane.
/// </summary>
public sealed class ObjectStorageOptions
{
    /// <summary>
    /// Gets the standard SDK configuration section name.
    /// </summary>
    public const string SectionName = "Dravonix:ObjectStorage";

    /// <summary>
    /// Gets configured regions within which object data can be stored, accessed, and cataloged.
    /// </summary>
    public IReadOnlyList<StorageRegion> Regions { get; set; } = Array.Empty<StorageRegion>();

    /// <summary>
    /// Gets configured storage tiers and deterministic tier metadata.
    /// </summary>
    public IReadOnlyList<StorageTierConfig> Tiers { get; set; } = Array.Empty<StorageTierConfig>();

    /// <summary>
    /// Gets configured replication policy descriptors.
    /// </summary>
    public IReadOnlyList<ReplicationConfigDescriptor> ReplicationModes { get; set; } =
        Array.Empty<ReplicationConfigDescriptor>();

    /// <summary>
    /// Gets configured compliance zones and their supported regions.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ComplianceZones { get; set; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the provider capability model.
    /// </summary>
    public StorageProviderCapabilities Capabilities { get; set; } = new();

    /// <summary>
    /// Gets provider operational limits.
    /// </summary>
    public StorageProviderLimits Limits { get; set; } = new();
}
