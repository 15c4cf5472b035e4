using System.Text.RegularExpressions;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// The opaque four-segment tenant/application/mode/namespace locator, kept here in
/// the arm's common layer.
/// </summary>
public sealed record StorageScope
{
    /// <summary>
    /// Segments exclude dots, so the dot-joined Identity always splits back into exactly four
    /// segments.
    /// </summary>
    private static readonly Regex SegmentPattern = new("^[a-zA-Z0-9_-]{1,64}\\z", RegexOptions.Compiled);

    /// <summary>Builds a scope from its four segments, validating each against the closed grammar.</summary>
    /// <param name="tenant">The tenant segment.</param>
    /// <param name="application">The application segment.</param>
    /// <param name="mode">The mode segment.</param>
    /// <param name="namespace">The namespace segment; defaults to "default" when omitted.</param>
    /// <exception cref="ArgumentException">Thrown when any segment fails the closed scope grammar.</exception>
    public StorageScope(string tenant, string application, string mode, string? @namespace = "default")
    {
        Tenant = RequireSegment(tenant, nameof(tenant));
        Application = RequireSegment(application, nameof(application));
        Mode = RequireSegment(mode, nameof(mode));
        // Only a null namespace falls back to "default". An explicit empty or blank string is
        // rejected.
        Namespace = RequireSegment(@namespace ?? "default", nameof(@namespace));
    }

    /// <summary>Gets the tenant segment.</summary>
    public string Tenant { get; }

    /// <summary>Gets the application segment.</summary>
    public string Application { get; }

    /// <summary>Gets the mode segment.</summary>
    public string Mode { get; }

    /// <summary>Gets the namespace segment.</summary>
    public string Namespace { get; }

    /// <summary>Gets the scope identity, a dot-joined four-segment tuple.</summary>
    public string Identity => $"{Tenant}.{Application}.{Mode}.{Namespace}";

    /// <summary>Derives the standardized resource key "&lt;identity&gt;.&lt;resource&gt;" from the identity and a resource name.</summary>
    /// <param name="resource">The unqualified resource name.</param>
    /// <returns>The standardized resource key.</returns>
    /// <exception cref="ArgumentException">Thrown when the resource name fails the closed scope grammar.</exception>
    public string ResourceKey(string resource)
    {
        // The resource name obeys the same grammar, so a resource key always has exactly five
        // dot-separated parts, e.g. "t1.app.live.default.files".
        return Identity + "." + RequireSegment(resource, nameof(resource));
    }

    private static string RequireSegment(string value, string name)
    {
        // Blank input gets its own "required" message rather than the grammar message.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"Storage scope segment '{name}' is required.", name);
        }

        if (!SegmentPattern.IsMatch(value))
        {
            throw new ArgumentException($"Storage scope segment '{name}' must match [a-zA-Z0-9_-]{{1,64}}.", name);
        }

        return value;
    }
}
