using System;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Normalized error shape returned by every provider when <c>Success = false</c>. Codes follow the
/// documented taxonomy in <see cref="StorageErrorCodes"/>; consumers map codes onto their own status
/// codes (e.g. consumer-owned bindings translate these to HTTP statuses).
/// </summary>
public sealed record StorageError
{
    /// <param name="code">Stable, provider-agnostic error code. See <see cref="StorageErrorCodes"/>.</param>
    /// <param name="message">Human-readable summary. Do not include credentials, raw payloads, or stack traces.</param>
    /// <param name="retryAfter">Suggested back-off before retrying, if any.</param>
    public StorageError(string code, string message, TimeSpan? retryAfter = null)
    {
        // Values are stored without validation, so callers keep the code within StorageErrorCodes
        // and keep secrets out of the message.
        Code = code;
        Message = message;
        // Defaults to null, which means no back-off hint. With the init setters a copy made
        // through with can change it.
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// Stable, provider-agnostic error code. See <see cref="StorageErrorCodes"/>.
    /// </summary>
    public string Code { get; init; }

    /// <summary>
    /// Human-readable summary. Do not include credentials, raw payloads, or stack traces.
    /// </summary>
    public string Message { get; init; }

    /// <summary>
    /// Suggested back-off before retrying. Set only for transient (<c>provider_*</c>) errors against
    /// providers that surface a retry hint. <c>null</c> for validation, not-found, and configuration
    /// errors.
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }
}
