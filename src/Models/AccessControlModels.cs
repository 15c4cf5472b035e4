namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>The result of an adapter connectivity probe.</summary>
public sealed record PingResult
{
    /// <summary>Whether the adapter is reachable and healthy.</summary>
    public bool Healthy { get; init; }
}

/// <summary>Aggregate metadata-store statistics. Counts are a best-effort estimate
/// for metadata stores with sharded backends.</summary>
public sealed record StorageInfo
{
    /// <summary>Total number of buckets (estimate for sharded backends).</summary>
    public long BucketCount { get; init; }

    /// <summary>Total number of objects (estimate for sharded backends).</summary>
    public long ObjectCount { get; init; }

    /// <summary>Total bytes stored. <c>0</c> when unknown.</summary>
    public long StoredBytes { get; init; }
}
