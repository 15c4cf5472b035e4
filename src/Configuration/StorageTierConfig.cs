using Dravonix.Sdk.ObjectStorage.Models;

namespace Dravonix.Sdk.ObjectStorage.Configuration;

/// <summary>
/// Describes cost, retrieval latency and minimum retention for one storage tier. Unset cost
/// multipliers default to 1, so the storage cost then matches Standard; unset retention is zero
/// days.
/// </summary>
public sealed record StorageTierConfig
{
    /// <summary>
    /// Gets the stable provider-independent storage tier.
    /// </summary>
    public StorageTier Tier { get; init; }

    /// <summary>
    /// Gets the monthly storage cost multiplier relative to <see cref="StorageTier.Standard" />.
    /// </summary>
    public decimal CostMultiplier { get; init; } = 1m;

    /// <summary>
    /// Gets the deterministic retrieval latency class for this tier.
    /// </summary>
    public RetrievalLatencyClass RetrievalLatency { get; init; }

    /// <summary>
    /// Gets the retrieval-cost multiplier for this tier.
    /// </summary>
    public decimal RetrievalCostMultiplier { get; init; } = 1m;

    /// <summary>
    /// Gets the minimum recommended retention duration, in days, before further tier transition.
    /// </summary>
    public int MinimumStorageDurationDays { get; init; }
}
