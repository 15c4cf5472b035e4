namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>
/// A storage-tier transition rule: when an object reaches the given age, move it to
/// the target tier.
/// </summary>
public sealed record LifecycleTransition
{
    /// <summary>Object age, in days, at which the transition applies.</summary>
    public int AfterDays { get; init; }

    /// <summary>Tier the object transitions to.</summary>
    public StorageTier TargetTier { get; init; }
}

/// <summary>
/// A lifecycle policy: optional expiry plus a set of tier transitions, applied to
/// objects in a bucket.
/// </summary>
public sealed class LifecyclePolicy
{
    /// <summary>The tier transitions, in evaluation order.</summary>
    public IReadOnlyList<LifecycleTransition> Transitions { get; init; } = Array.Empty<LifecycleTransition>();

    /// <summary>Days after which objects are deleted, or <see langword="null"/> for no expiry.</summary>
    public int? ExpireAfterDays { get; init; }
}
