using System.Text.RegularExpressions;
using Dravonix.Sdk.Core.Errors;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Shared identifier validation so every web-storage arm publishes the same closed
/// bucket-id grammar.
/// </summary>
public static class StorageIdentifiers
{
    /// <summary>
    /// Needs a lowercase letter or digit at each end with 1 to 61 letters, digits or hyphens
    /// between, giving 3 to 63 chars. "a-b" passes; "ab", "-ab" and "Ab" fail.
    /// </summary>
    private static readonly Regex BucketIdPattern = new("^[a-z0-9][a-z0-9-]{1,61}[a-z0-9]\\z", RegexOptions.Compiled);

    /// <summary>Rejects an empty or malformed opaque public bucket identifier.</summary>
    /// <param name="bucketId">The candidate bucket identifier.</param>
    /// <exception cref="DravonixSdkException">Thrown when the identifier is missing or does not match the shared opaque-id grammar.</exception>
    public static void EnsureBucketId(string bucketId)
    {
        // Null and whitespace get the "required" message before the grammar runs.
        if (string.IsNullOrWhiteSpace(bucketId))
        {
            throw new DravonixSdkException("INVALID_REQUEST", "A bucket id is required.", 400);
        }

        if (!BucketIdPattern.IsMatch(bucketId) || bucketId.Contains("..", StringComparison.Ordinal))
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                "A bucket id must be 3-63 lowercase alphanumeric/hyphen characters and must not resemble an address.",
                400);
        }
    }
}
