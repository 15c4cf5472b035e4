using System;
using Dravonix.Sdk.ObjectStorage.Models;

namespace Dravonix.Sdk.ObjectStorage.Configuration;

/// <summary>
/// Represents serializable provider-declared replication policy configuration.
/// </summary>
public sealed record ReplicationConfigDescriptor
{
    /// <summary>
    /// Gets the stable replication mode.
    /// </summary>
    public ReplicationMode Mode { get; init; }

    /// <summary>
    /// Gets the stable replication consistency model.
    /// </summary>
    public ReplicationConsistency Consistency { get; init; }

    /// <summary>
    /// Gets the optional replication latency service-level objective.
    /// </summary>
    public TimeSpan? ReplicationLatencySlo { get; init; }
}
