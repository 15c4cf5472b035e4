namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Cross-provider operation result reused by every provider method: a single result model with a
/// <c>Success</c> factory, a <c>Failure</c> factory, an <c>IsSuccess</c> convenience
/// flag, a nullable <see cref="Value"/> for data-bearing calls, and a nullable <see cref="Error"/>.
/// </summary>
/// <typeparam name="T">Type of the success payload. Use <see cref="ProviderOperationResult"/> when no payload is needed.</typeparam>
public sealed class ProviderOperationResult<T>
{
    public T? Value { get; init; }

    public StorageError? Error { get; init; }

    /// <summary>
    /// Success is defined only by a null Error, so Success(default) still counts as success, and a
    /// Failure always leaves Value at default.
    /// </summary>
    public bool IsSuccess => Error is null;

    public static ProviderOperationResult<T> Success(T value) => new() { Value = value };
    public static ProviderOperationResult<T> Failure(StorageError error) => new() { Error = error };
}

/// <summary>
/// Non-generic variant for operations whose success carries no payload.
/// </summary>
public sealed class ProviderOperationResult
{
    public StorageError? Error { get; init; }

    public bool IsSuccess => Error is null;

    /// <summary>
    /// Carries no Error, so IsSuccess is true.
    /// </summary>
    public static ProviderOperationResult Success() => new();
    public static ProviderOperationResult Failure(StorageError error) => new() { Error = error };
}
