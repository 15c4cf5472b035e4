namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>Replication settings applied to a bucket or an individual object write.</summary>
public sealed class ReplicationConfig
{
    /// <summary>The replication topology.</summary>
    public ReplicationMode Mode { get; init; }

    /// <summary>The consistency guarantee for replication.</summary>
    public ReplicationConsistency Consistency { get; init; }

    /// <summary>Target regions for <see cref="ReplicationMode.Active"/> replication.</summary>
    public IReadOnlyList<string> DestinationRegions { get; init; } = Array.Empty<string>();
}
