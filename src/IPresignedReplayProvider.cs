namespace Dravonix.Sdk.ObjectStorage;

using Dravonix.Sdk.ObjectStorage.Models;

/// <summary>Optional capability to consult a shared replay store during validation.</summary>
public interface IPresignedReplayProvider
{
    /// <summary>
    /// This has the same shape as the client method, but it is wrapped so a replay-store refusal
    /// can be reported as PolicyDenial.
    /// </summary>
    Task<ProviderOperationResult<PresignedValidationResult>> ValidatePresignedRequestAsync(
        PresignedValidationContext context,
        CancellationToken cancellationToken = default);
}
