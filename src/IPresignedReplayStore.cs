/*
 * Replay prevention works in two steps: RegisterAsync stores a record, and ConsumeAsync later
 * checks a validation context against the store.
 */
namespace Dravonix.Sdk.ObjectStorage;

using Dravonix.Sdk.ObjectStorage.Models;

/// <summary>Cross-node replay prevention store (register + single-use consume).</summary>
public interface IPresignedReplayStore
{
    Task<ProviderOperationResult> RegisterAsync(PresignedRecord record, CancellationToken cancellationToken = default);
    /// <summary>
    /// Consuming takes only the validation context and answers with a bool.
    /// </summary>
    Task<ProviderOperationResult<bool>> ConsumeAsync(PresignedValidationContext context, CancellationToken cancellationToken = default);
}
