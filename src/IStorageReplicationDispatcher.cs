using System.Threading;
using System.Threading.Tasks;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Reports committed writes and deletes so a configuration-driven replication fan-out can propagate
/// them asynchronously to eligible remote ARM instances. The dispatcher receives the committed bucket
/// and object key plus the source ARM identity and the resolved tenant scope; the dispatcher owns
/// observed-truth reads against the local provider, peer resolution, and outbound push.
/// Optional fan-out after primary logical PUT; no cluster I/O in adapter.
/// </summary>
/// <remarks>
/// The dispatcher is a caller-owned seam. <c>LocalStorageProvider</c> ships a no-op default so
/// hosts that do not configure <c>StorageReplication</c> incur no overhead. The caller's response
/// must not depend on the dispatcher; if dispatcher-side failures need to be observed (for example
/// in monitoring), the dispatcher carries that responsibility itself.
/// </remarks>
public interface IStorageReplicationDispatcher
{
    /// <summary>
    /// Reports a change that is already committed. The caller's result must not depend on this
    /// task, so implementations observe their own failures.
    /// This is called after the primary logical PUT. sourceArmId names the arm that accepted that
    /// write, and scope carries the tenant for the fan-out.
    /// </summary>
    Task DispatchAsync(
        string bucketId,
        string objectKey,
        string sourceArmId,
        StorageScope scope,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// No-op replication dispatcher. Used by <see cref="LocalStorageProvider"/> when no replication callback
/// has been configured, so the fire-and-forget hop is a no-op.
/// </summary>
public sealed class NullStorageReplicationDispatcher : IStorageReplicationDispatcher
{
    /// <summary>
    /// One shared instance, since the dispatcher holds no state.
    /// </summary>
    public static NullStorageReplicationDispatcher Instance { get; } = new();

    /// <summary>
    /// Returns an already completed task. Awaiting it costs nothing, and the token is ignored.
    /// </summary>
    public Task DispatchAsync(
        string bucketId,
        string objectKey,
        string sourceArmId,
        StorageScope scope,
        CancellationToken cancellationToken = default) => Task.CompletedTask;
}
