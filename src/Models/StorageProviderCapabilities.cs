using System;
using System.Collections.Generic;

namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// Describes the features advertised by an Dravonix Object Storage provider.
/// </summary>
public sealed class StorageProviderCapabilities
{
    /// <summary>
    /// Gets configured tiers that can accept object-write requests.
    /// </summary>
    public IReadOnlyList<StorageTier> SupportedTiers { get; init; } = Array.Empty<StorageTier>();

    /// <summary>
    /// Gets the provider-declared durability class.
    /// </summary>
    public StorageDurabilityClass Durability { get; init; }

    /// <summary>
    /// Gets configured regions within which object data can be stored, accessed, and cataloged.
    /// </summary>
    public IReadOnlyList<string> SupportedRegions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets a value indicating whether configured object storage supports encryption at rest.
    /// </summary>
    public bool SupportsEncryptionAtRest { get; init; }

    /// <summary>
    /// Gets a value indicating whether the SDK object-storage contract includes multipart upload support.
    /// </summary>
    public bool SupportsMultipartUpload { get; init; }

    /// <summary>
    /// Gets a value indicating whether the SDK object-storage contract includes pre-signed access support.
    /// </summary>
    public bool SupportsPresignedUrls { get; init; }

    /// <summary>
    /// Gets a value indicating whether configured tiers declare supported lifecycle policy transitions.
    /// </summary>
    public bool SupportsLifecyclePolicies { get; init; }

    /// <summary>
    /// Gets a value indicating whether configured replication policy options include cross-region transfer.
    /// </summary>
    public bool SupportsCrossRegionReplication { get; init; }

    /// <summary>
    /// Gets a value indicating whether configured replication policy options include in-region secondary transfer.
    /// </summary>
    public bool SupportsSameRegionReplication { get; init; }

    /// <summary>
    /// Gets a value indicating whether the SDK object-storage contract includes object version identifiers,
    /// retrieval, and version deletion.
    /// </summary>
    public bool SupportsObjectVersioning { get; init; }
}
