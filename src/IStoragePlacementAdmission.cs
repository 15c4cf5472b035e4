namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Simulator/test admission hook: physically risky placements stay denied until
/// an explicit governed exit. Null at adapter and bootstrap unless settings enable.
/// </summary>
public interface IStoragePlacementAdmission
{
    /// <summary>
    /// False keeps a risky placement denied. When the hook itself is null, no admission is granted
    /// through it.
    /// </summary>
    bool PlacementAdmitted { get; }
}
