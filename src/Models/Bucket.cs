namespace Dravonix.Sdk.ObjectStorage.Models;

/// <summary>How an object store encrypts data at rest.</summary>
public sealed record EncryptionConfig
{
    /// <summary>Who owns and manages the encryption key.</summary>
    public EncryptionKeyOwnership KeyOwnership { get; init; }

    /// <summary>The customer-managed key identifier (a KMS key ARN or equivalent).
    /// Required only when <see cref="KeyOwnership"/> is <see cref="EncryptionKeyOwnership.CustomerManaged"/>.</summary>
    public string? CustomerKeyId { get; init; }
}

/// <summary>Options for creating an object storage bucket.</summary>
public sealed class BucketCreateOptions
{
    /// <summary>The region the bucket is created in.</summary>
    public required string Region { get; init; }

    /// <summary>The bucket's default storage tier.</summary>
    public StorageTier DefaultTier { get; init; }

    /// <summary>The bucket's default replication topology, applied to objects written
    /// without an explicit per-object replication override.</summary>
    public ReplicationMode ReplicationMode { get; init; }

    /// <summary>Target regions for <see cref="ReplicationMode.Active"/> replication.</summary>
    public IReadOnlyList<string> DestinationRegions { get; init; } = Array.Empty<string>();

    /// <summary>Which geographic regions this bucket's data must stay within.</summary>
    public DataResidencyConstraint DataResidencyConstraint { get; init; }

    /// <summary>Whether every object written to this bucket must be encrypted at rest.</summary>
    /// <remarks>
    /// Defaults to <see langword="true"/>: a regulated or fiduciary adapter (or the
    /// application above it) expects encryption to be a property of <i>every</i> stored
    /// object rather than an opt-in, and a bucket created without specifying this would
    /// otherwise silently store its contents unencrypted.
    /// </remarks>
    public bool RequiresEncryptionAtRest { get; init; } = true;

    /// <summary>Encryption-at-rest configuration (key ownership and key identifier).</summary>
    public EncryptionConfig EncryptionConfig { get; init; } = new();
}

/// <summary>Metadata describing an object storage bucket.</summary>
public sealed record Bucket
{
    /// <summary>The provider-assigned bucket identifier.</summary>
    public required string BucketId { get; init; }

    /// <summary>The region the bucket resides in.</summary>
    public required string Region { get; init; }

    /// <summary>The bucket's default storage tier.</summary>
    public StorageTier DefaultTier { get; init; }

    /// <summary>The bucket's default replication topology.</summary>
    public ReplicationMode ReplicationMode { get; init; }

    /// <summary>The bucket's data residency constraint, as supplied at creation.</summary>
    /// <remarks>
    /// Echoes the <see cref="BucketCreateOptions.DataResidencyConstraint"/> supplied at
    /// creation back to the bucket record; no alternative-regions enforcement is applied at
    /// this level (that lives on <see cref="ReplicationConfig"/> and
    /// <see cref="ObjectPutOptions"/>).
    /// </remarks>
    public DataResidencyConstraint DataResidencyConstraint { get; init; }

    /// <summary>Whether the bucket enforces encryption at rest for every object written
    /// to it, as supplied at creation.</summary>
    public bool RequiresEncryptionAtRest { get; init; } = true;

    /// <summary>Encryption-at-rest configuration, as supplied at creation.</summary>
    public EncryptionConfig EncryptionConfig { get; init; } = new();

    /// <summary>The target regions for <see cref="ReplicationMode.Active"/> replication, if any.</summary>
    public IReadOnlyList<string> DestinationRegions { get; init; } = Array.Empty<string>();

    /// <summary>When the bucket was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }
}
