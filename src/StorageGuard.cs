using System.Text.RegularExpressions;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.ObjectStorage.Models;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// Shared precondition checks applied by every provider arm before any inner call,
/// so validation failures are reported as distinct SDK errors without mutating
/// local or remote state.
/// </summary>
internal sealed class StorageGuard
{
    /// <summary>
    /// The reserved system metadata namespace root. Object keys and prefixes
    /// under this root are system-only: the SDK rejects them on every caller data path.
    /// WHY: a single code authority (this class) so every arm rejects the same set
    /// without duplicating the prefix logic.
    /// </summary>
    internal const string ReservedMetadataPrefix = "__dravonix_meta__/";

    /// <summary>
    /// The reserved system metadata namespace root, without the trailing separator,
    /// so the guard can reject an operator that names the namespace root itself.
    /// </summary>
    internal const string ReservedMetadataNamespaceRoot = "__dravonix_meta__";

    /// <summary>
    /// Matches 1 to 1024 characters with no NUL. Length is counted in UTF-16 chars, so "a" passes
    /// and a 1025-char string fails. Blank keys never reach this check because of the whitespace
    /// test above it.
    /// </summary>
    private static readonly Regex ObjectKeyPattern = new("^[^\\x00]{1,1024}\\z", RegexOptions.Compiled);
    private readonly StorageProviderCapabilities _capabilities;
    private readonly StorageProviderLimits _limits;
    /// <summary>
    /// Maps a region id to its compliance-zone name. It is the only source for both the
    /// destination-registry check and the ComplianceZone residency check.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _regionComplianceZones;

    /// <summary>Creates the guard from the arm's declared capabilities and limits.</summary>
    /// <param name="capabilities">The arm's provider-gated capability declarations.</param>
    /// <param name="limits">The arm's published limits.</param>
    /// <param name="regionComplianceZones">The region compliance-zone registry used to verify <see cref="DataResidencyConstraint.ComplianceZone"/> replication.</param>
    public StorageGuard(
        StorageProviderCapabilities capabilities,
        StorageProviderLimits limits,
        IReadOnlyDictionary<string, string>? regionComplianceZones = null)
    {
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _limits = limits ?? throw new ArgumentNullException(nameof(limits));
        // With no registry supplied the map is empty. EnsureDestinationRegionsKnown then rejects
        // every destination, and every ComplianceZone residency check fails instead of passing
        // unverified.
        _regionComplianceZones = regionComplianceZones ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>Rejects a bucket identifier that does not conform to the shared bucket-id grammar.</summary>
    /// <param name="bucketId">The candidate bucket identifier.</param>
    /// <exception cref="DravonixSdkException">Thrown when the identifier is malformed or resembles an address.</exception>
    public void EnsureBucketId(string bucketId)
    {
        // Delegates so the guard and StorageIdentifiers apply one bucket-id grammar.
        StorageIdentifiers.EnsureBucketId(bucketId);
    }

    /// <summary>Rejects an empty, overlong, or NUL-containing object key.</summary>
    /// <param name="objectKey">The candidate object key.</param>
    /// <exception cref="DravonixSdkException">Thrown when the key is null, blank, overlong, or contains a NUL character.</exception>
    public void EnsureObjectKey(string objectKey)
    {
        // Null and whitespace-only keys get the "required" message before the pattern runs.
        if (string.IsNullOrWhiteSpace(objectKey))
        {
            throw Invalid("An object key is required.");
        }

        if (!ObjectKeyPattern.IsMatch(objectKey))
        {
            throw Invalid("An object key must be 1-1024 characters and must not contain a NUL character.");
        }

        // WHY: reserved system metadata keys are not addressable by tenants;
        // a tenant key under the reserved prefix would collide with SDK-managed records.
        if (objectKey.StartsWith(ReservedMetadataPrefix, StringComparison.Ordinal))
        {
            throw Invalid($"Object keys under the reserved prefix '{ReservedMetadataPrefix}' are not addressable by tenants.");
        }
    }

    /// <summary>
    /// Rejects an operator-supplied list prefix that addresses the reserved system
    /// metadata namespace. A prefix under the reserved prefix, or naming
    /// the namespace root itself, is rejected.
    /// </summary>
    /// <param name="prefix">The candidate list prefix; null/empty is a no-op.</param>
    /// <exception cref="DravonixSdkException">Thrown when the prefix addresses the reserved namespace.</exception>
    public void EnsureListPrefix(string? prefix)
    {
        if (string.IsNullOrEmpty(prefix))
        {
            // WHY: an empty prefix lists the whole bucket and names no reserved key.
            return;
        }

        // Equality catches the bare root "__dravonix_meta__", which lacks the trailing slash and
        // so would pass the StartsWith test alone.
        if (string.Equals(prefix, ReservedMetadataNamespaceRoot, StringComparison.Ordinal) ||
            prefix.StartsWith(ReservedMetadataPrefix, StringComparison.Ordinal))
        {
            throw Invalid($"List prefixes under the reserved prefix '{ReservedMetadataPrefix}' are not addressable by tenants.");
        }
    }

    /// <summary>Rejects a placement region that the arm does not declare as supported.</summary>
    /// <param name="region">The candidate region identifier.</param>
    /// <exception cref="DravonixSdkException">Thrown when the region or region list is empty, or the region is not among the supported regions.</exception>
    public void EnsureRegion(string region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            throw Invalid("A region is required.");
        }

        // Checked before membership, so an empty declaration reports its own error instead of a
        // message listing no supported regions.
        if (_capabilities.SupportedRegions.Count == 0)
        {
            // WHY: a non-null but empty declaration would otherwise satisfy every region
            // check vacuously; an arm that publishes no supported regions must publish
            // no usable region rather than silently accept all placement.
            throw Invalid("This provider arm declares no supported regions; placement is unavailable.");
        }

        // Ordinal match is case-sensitive: if "eu-west" is declared, "EU-West" is rejected. An
        // unsupported region gets the distinct code REGION_NOT_SUPPORTED with status 400.
        if (!_capabilities.SupportedRegions.Contains(region, StringComparer.Ordinal))
        {
            throw new DravonixSdkException(
                "REGION_NOT_SUPPORTED",
                $"Region '{region}' is not supported. Supported regions: {string.Join(", ", _capabilities.SupportedRegions)}.",
                400);
        }
    }

    /// <summary>Rejects a storage tier that the arm does not declare as supported.</summary>
    /// <param name="tier">The candidate storage tier.</param>
    /// <exception cref="DravonixSdkException">Thrown when the tier is unrecognised or not among the supported tiers.</exception>
    public void EnsureTier(StorageTier tier)
    {
        // Catches integers cast into the enum that name no member. The message prints the raw
        // number because such a value has no name.
        if (!Enum.IsDefined(tier))
        {
            throw Invalid($"Storage tier '{(int)tier}' is not a recognised capability tier.");
        }

        if (!_capabilities.SupportedTiers.Contains(tier))
        {
            // Tier support is a provider-gated capability; reject
            // rather than quietly accepting an unavailable tier.
            throw new DravonixSdkException(
                "TIER_NOT_SUPPORTED",
                $"Storage tier '{tier}' is not supported by this provider arm.",
                400);
        }
    }

    /// <summary>Rejects a replication configuration that is internally inconsistent.</summary>
    /// <param name="mode">The requested replication mode.</param>
    /// <param name="destinationRegions">The requested destination regions.</param>
    /// <exception cref="DravonixSdkException">Thrown when the mode is unrecognised, the destination list is missing, a replicated mode has no destination, or same-region replication names more than one destination.</exception>
    public void EnsureReplication(ReplicationMode mode, IReadOnlyList<string> destinationRegions)
    {
        // The mode is checked first, then null before Count is read, so a null list never reaches
        // the Count checks below.
        if (!Enum.IsDefined(mode))
        {
            throw Invalid("Replication mode is not recognised.");
        }

        if (destinationRegions is null)
        {
            throw Invalid("Destination regions are required.");
        }

        // Mode None accepts an empty list. Every other defined mode needs at least one
        // destination.
        if (mode != ReplicationMode.None && destinationRegions.Count == 0)
        {
            throw Invalid("A replicated bucket requires at least one destination region.");
        }

        // Together with the check above, SameRegion takes exactly one destination: zero fails
        // earlier, two or more fail here.
        if (destinationRegions.Count > 1 && mode == ReplicationMode.SameRegion)
        {
            throw Invalid("Same-region replication accepts at most one destination region.");
        }
    }

    /// <summary>Rejects a destination region that is not in the documented region registry.</summary>
    /// <param name="destinationRegions">The requested destination regions.</param>
    /// <exception cref="DravonixSdkException">Thrown when any destination region is absent from the region registry.</exception>
    public void EnsureDestinationRegionsKnown(IReadOnlyList<string> destinationRegions)
    {
        // An empty list passes. Each entry must be a key of the compliance-zone registry, compared
        // with that dictionary's own comparer.
        foreach (var destination in destinationRegions)
        {
            if (!_regionComplianceZones.ContainsKey(destination))
            {
                throw new DravonixSdkException(
                    "REGION_NOT_SUPPORTED",
                    $"Region '{destination}' is not in the documented region registry.",
                    400);
            }
        }
    }

    /// <summary>Verifies that the requested destination regions fall within the configured data-residency constraint.</summary>
    /// <param name="constraint">The data-residency constraint.</param>
    /// <param name="bucketRegion">The bucket's home region.</param>
    /// <param name="destinationRegions">The requested destination regions, or null when the destination list is not yet known.</param>
    /// <exception cref="DravonixSdkException">Thrown when the constraint is unrecognised, or (RESIDENCY_VIOLATION) when a region-locked or compliance-zone destination falls outside the bucket's home region or compliance zone.</exception>
    public void EnsureResidency(DataResidencyConstraint constraint, string bucketRegion, IReadOnlyList<string>? destinationRegions)
    {
        // Recognition runs first, so an unknown constraint is rejected even when the destination
        // list is null.
        if (!Enum.IsDefined(constraint))
        {
            throw Invalid("Data-residency constraint is not recognised.");
        }

        if (destinationRegions is null)
        {
            // WHY: without a destination list there is nothing to verify yet.
            return;
        }

        // Every destination must equal the home region exactly. An empty list passes because Any
        // finds nothing. Any other defined constraint value gets no destination check here.
        if (constraint == DataResidencyConstraint.RegionLocked)
        {
            var destinationCrosses = destinationRegions.Any(r => !string.Equals(r, bucketRegion, StringComparison.Ordinal));
            if (destinationCrosses)
            {
                throw Residency($"A RegionLocked bucket in region '{bucketRegion}' cannot replicate outside its own region.");
            }
        }
        else if (constraint == DataResidencyConstraint.ComplianceZone)
        {
            // A compliance-zone bucket may replicate outside its home region only when
            // every destination shares the bucket's documented compliance zone.
            var bucketZoneKnown = _regionComplianceZones.TryGetValue(bucketRegion, out var bucketZone);
            // The bucket's own region must be registered: with an unknown home region even an
            // empty destination list is rejected. A destination missing from the registry counts
            // as outside the zone.
            if (!bucketZoneKnown || destinationRegions.Any(
                r => !_regionComplianceZones.TryGetValue(r, out var zone) || !string.Equals(zone, bucketZone, StringComparison.Ordinal)))
            {
                throw Residency(
                    $"A ComplianceZone bucket in region '{bucketRegion}' cannot replicate outside its documented compliance zone or cannot be verified.");
            }
        }
    }

    /// <summary>Rejects an inverted or negative byte range.</summary>
    /// <param name="start">The inclusive range start.</param>
    /// <param name="end">The inclusive range end.</param>
    /// <exception cref="DravonixSdkException">Thrown when either bound is negative or the start exceeds the end.</exception>
    public void EnsureRange(long? start, long? end)
    {
        // Either bound may be absent for an open-ended range. Bounds are inclusive, so start 0 and
        // end 0 names one byte, and start 5 with end 4 is rejected.
        if (start.HasValue && start.Value < 0)
        {
            throw Invalid("A range start must be non-negative.");
        }

        if (end.HasValue && end.Value < 0)
        {
            throw Invalid("A range end must be non-negative.");
        }

        if (start.HasValue && end.HasValue && start.Value > end.Value)
        {
            throw Invalid("A range start must not exceed its end.");
        }
    }

    /// <summary>Rejects a list page size outside the arm's documented accepted bounds.</summary>
    /// <param name="maxKeys">The requested page size.</param>
    /// <exception cref="DravonixSdkException">Thrown when the page size is non-positive or exceeds the arm's maximum.</exception>
    public void EnsureMaxKeys(int maxKeys)
    {
        // The accepted range is 1 to MaxKeysPerListRequest inclusive. If that limit were 1000,
        // 1000 passes and 1001 fails.
        if (maxKeys <= 0)
        {
            throw Invalid("MaxKeys must be positive.");
        }

        if (maxKeys > _limits.MaxKeysPerListRequest)
        {
            throw Invalid($"MaxKeys must not exceed {_limits.MaxKeysPerListRequest}.");
        }
    }

    /// <summary>Rejects a multipart part number outside the arm's documented range.</summary>
    /// <param name="partNumber">The 1-based part number.</param>
    /// <exception cref="DravonixSdkException">Thrown when the part number is outside the supported range.</exception>
    public void EnsurePartNumber(int partNumber)
    {
        // Part numbers are 1-based and the upper bound is inclusive, so the maximum itself is a
        // valid part number.
        if (partNumber < 1 || partNumber > _limits.MaxPartsPerMultipartUpload)
        {
            throw Invalid($"A part number must be between 1 and {_limits.MaxPartsPerMultipartUpload}.");
        }
    }

    /// <summary>Rejects a part list that is empty, oversize, or contains an invalid or duplicate part.</summary>
    /// <param name="parts">The candidate parts.</param>
    /// <exception cref="DravonixSdkException">Thrown when the list is empty, exceeds the arm's maximum, has a null entry, an invalid part number, a duplicate part number, or a missing ETag.</exception>
    public void EnsureParts(IReadOnlyList<PartETag> parts)
    {
        // Count checks run before the loop, so an oversize list fails without any entry being
        // inspected.
        if (parts.Count == 0)
        {
            throw Invalid("At least one part is required to complete an upload.");
        }

        if (parts.Count > _limits.MaxPartsPerMultipartUpload)
        {
            throw Invalid($"A multipart upload accepts at most {_limits.MaxPartsPerMultipartUpload} parts.");
        }

        // Duplicate detection is per call. HashSet.Add returns false on the second occurrence of a
        // number.
        var seen = new HashSet<int>();
        foreach (var part in parts)
        {
            if (part is null)
            {
                throw Invalid("A part entry must not be null.");
            }

            // The range check precedes the duplicate check, so an out-of-range number reports the
            // range error even when repeated.
            EnsurePartNumber(part.PartNumber);
            if (!seen.Add(part.PartNumber))
            {
                throw Invalid($"Part number {part.PartNumber} appears more than once.");
            }

            if (string.IsNullOrWhiteSpace(part.ETag))
            {
                throw Invalid($"Part {part.PartNumber} needs an ETag.");
            }
        }
    }

    /// <summary>
    /// Rejects a presigned-URL expiry outside the arm's documented `(0, max]` range.
    /// The limit lives on <see cref="StorageProviderLimits.MaxPresignedUrlExpiry"/>;
    /// this method converts the request-supplied integer to a TimeSpan and compares it
    /// against that limit.
    /// </summary>
    /// <param name="expiresInSeconds">The requested presigned URL lifetime, in seconds.</param>
    /// <exception cref="DravonixSdkException">Thrown when the expiry is non-positive or exceeds the arm's maximum.</exception>
    public void EnsurePresignedExpiry(int expiresInSeconds)
    {
        if (expiresInSeconds <= 0)
        {
            // WHY: a non-positive expiry would mint a never-valid link or fall back to
            // a provider default; reject it explicitly.
            throw Invalid("A presigned URL expiry must be positive.");
        }

        // TimeSpan.FromSeconds cannot overflow for any int. The limit is inclusive: if the maximum
        // were 3600 s, 3600 passes and 3601 fails.
        var requested = TimeSpan.FromSeconds(expiresInSeconds);
        if (requested > _limits.MaxPresignedUrlExpiry)
        {
            // The "0" format rounds the limit to whole seconds for the message.
            throw Invalid($"A presigned URL may not be valid for more than {_limits.MaxPresignedUrlExpiry.TotalSeconds:0} seconds.");
        }
    }

    /// <summary>Rejects an encryption-at-rest request the arm cannot honour as declared.</summary>
    /// <param name="config">The requested encryption configuration.</param>
    /// <param name="requiresEncryptionAtRest">True when the placement requires encryption at rest.</param>
    /// <exception cref="DravonixSdkException">Thrown when at-rest encryption is required but unsupported, or the config is missing or has an unrecognised key-ownership value.</exception>
    public void EnsureEncryptionPlacement(EncryptionConfig? config, bool requiresEncryptionAtRest = true)
    {
        // When encryption is not required the config is never inspected, and null is accepted.
        // Recognition runs before the capability check, so a malformed config reports 400 before
        // an unsupported arm can report 422.
        if (requiresEncryptionAtRest && (config is null || !Enum.IsDefined(config.KeyOwnership)))
        {
            throw Invalid("The requested encryption-at-rest posture is not recognised.");
        }

        // Encryption at rest is a provider-gated capability; an
        // arm that cannot honour the request must not pretend it did.
        if (requiresEncryptionAtRest && !_capabilities.SupportsEncryptionAtRest)
        {
            throw new DravonixSdkException(
                "ENCRYPTION_AT_REST_UNSUPPORTED",
                "This provider arm does not encrypt payloads at rest; the requested placement is unavailable.",
                422);
        }
    }

    /// <summary>Rejects presigned-URL use on an arm that does not support it.</summary>
    /// <param name="supported">Whether the arm declares presigned-URL support.</param>
    /// <exception cref="DravonixSdkException">Thrown when the arm does not support presigned URLs.</exception>
    public void EnsurePresignedCapability(bool supported)
    {
        // Unlike EnsureCapability, this gate reports ACCESS_DENIED with status 403.
        if (!supported)
        {
            throw new DravonixSdkException(
                "ACCESS_DENIED",
                "This provider arm does not support presigned URLs.",
                403);
        }
    }

    /// <summary>Rejects a lifecycle-transition list that contains an invalid transition.</summary>
    /// <param name="transitions">The candidate lifecycle transitions.</param>
    /// <exception cref="DravonixSdkException">Thrown when a transition is null, has a negative age, or names an unsupported target tier.</exception>
    public void EnsureTransitions(IReadOnlyList<LifecycleTransition> transitions)
    {
        // An empty list passes and AfterDays 0 is allowed. Each target tier goes through the same
        // recognition and support checks as EnsureTier.
        foreach (var transition in transitions)
        {
            if (transition is null)
            {
                throw Invalid("A lifecycle transition must not be null.");
            }

            if (transition.AfterDays < 0)
            {
                throw Invalid("A lifecycle transition age must be non-negative.");
            }

            EnsureTier(transition.TargetTier);
        }
    }

    /// <summary>Rejects an operation on an arm that does not support the named capability.</summary>
    /// <param name="capabilityName">A human-readable name of the gated capability.</param>
    /// <param name="supported">Whether the arm declares the capability.</param>
    /// <exception cref="DravonixSdkException">Thrown when the arm does not support the capability.</exception>
    public void EnsureCapability(string capabilityName, bool supported)
    {
        // Generic capability gate reporting INVALID_REQUEST 400. capabilityName appears only in
        // the message.
        if (!supported)
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                $"This provider arm does not support {capabilityName}.",
                400);
        }
    }

    /// <summary>
    /// All input-shape failures share INVALID_REQUEST with status 400.
    /// </summary>
    private static DravonixSdkException Invalid(string message)
    {
        return new DravonixSdkException("INVALID_REQUEST", message, 400);
    }

    /// <summary>
    /// Residency failures carry their own code and status 422, so callers can tell a policy breach
    /// from a malformed request.
    /// </summary>
    private static DravonixSdkException Residency(string message)
    {
        return new DravonixSdkException("RESIDENCY_VIOLATION", message, 422);
    }
}
