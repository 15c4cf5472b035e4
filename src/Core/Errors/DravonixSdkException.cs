namespace Dravonix.Sdk.Core.Errors;

/// <summary>
/// A failed SDK request: a stable error code, the HTTP-style status it maps to, and an optional
/// back-off hint carried over from the provider's StorageError.
/// </summary>
public sealed class DravonixSdkException : Exception
{
    public DravonixSdkException(string code, string message, int statusCode, TimeSpan? retryAfter = null)
        : base(message)
    {
        Code = code;
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    public string Code { get; }

    public int StatusCode { get; }

    public TimeSpan? RetryAfter { get; }
}
