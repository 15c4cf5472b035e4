/*
 * Stores buckets, objects and access keys in one directory tree under a single base path, serving
 * the storage, presigned, access-key, info and placement contracts. Every public operation first
 * passes through Ready, which runs InitializeAsync under a lock and caches its failure code, so a
 * failed start is retried on the next call. Each scope's tree sits under a digest of its identity.
 * Writers stage bytes in a per-bucket tmp file, then take the per-path lock, the per-scope lock
 * and the base commit lock in that order before renaming payload, envelope and metadata into
 * place. With a key seam configured, payloads go through the envelope writer and reads are
 * authenticated against the stored envelope; without one, bucket creation, puts and multipart
 * writes are refused.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dravonix.Sdk.ObjectStorage.Models;
using Dravonix.Sdk.ObjectStorage.Payload;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>Durable local storage: payloads, metadata, staging and base lock use the configured boot path.</summary>
public sealed class LocalStorageProvider : IStorageProvider, IPresignedReplayProvider, IAccessKeyProvider, IStorageInfoProvider, IStoragePlacementAdmission, IDisposable
{
    /// <summary>
    /// Absolute root resolved once in the constructor; scopes, access keys, payload staging and the
    /// base path lease are all located on it.
    /// </summary>
    private readonly string _basePath;
    private readonly bool _createDirectories;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Per-path semaphores keyed by full file or directory path with ordinal comparison; readers
    /// and writers of one object share the same entry, which is added on first use and disposed
    /// only in Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-scope semaphores keyed by scope identity; they serialize quota check and commit for
    /// every bucket of one scope, so two writers cannot both pass the check against the same usage.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _scopeLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Source of MaxStorageBytes for CheckQuota; a default instance is used when none is passed.
    /// </summary>
    private readonly LocalStorageCapacitySettings _capacity;
    /// <summary>
    /// Not readonly because VerifyKeyBoundaryAsync replaces it after a successful probe, which is
    /// the only way SupportsEncryptionAtRest becomes true.
    /// </summary>
    private StorageProviderCapabilities _capabilities;
    private readonly StorageProviderLimits _limits;
    /// <summary>
    /// Region-to-zone map used to accept the physical region, to require registered destination
    /// regions and to check compliance-zone residency.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _zones;
    /// <summary>
    /// Null unless the configured region maps to a non-blank compliance zone; a null value makes
    /// initialization fail with REGION_NOT_SUPPORTED.
    /// </summary>
    private readonly string? _physicalRegion;
    /// <summary>
    /// Null on the plaintext arm; encrypted code paths dereference it with '!' because _encrypt is
    /// true only when it was supplied.
    /// </summary>
    private readonly IPayloadKeyEnvelopeSeam? _seam;
    /// <summary>
    /// Optional part store for encrypted multipart; null selects a file store under the
    /// payload-staging tree.
    /// </summary>
    private readonly IPayloadPartStore? _partStore;
    private readonly ILogger? _logger;
    /// <summary>
    /// _initialized, _initError and _initErrorCode are written only inside InitializeAsync under
    /// _initLock; Ready reads them to decide whether to retry and which failure to report.
    /// </summary>
    private bool _initialized;
    private string? _initError;
    private string? _initErrorCode;
    /// <summary>
    /// Lease on the base path held from a successful start until Dispose or a failed start; its
    /// Commit semaphore, when present, is the base-wide commit lock taken after the scope lock.
    /// </summary>
    private LocalStorageBasePathLock.Lease? _basePathLease;
    /// <summary>
    /// Volatile so the flag set by the probe is read fresh by EncryptionEnabled and
    /// PlacementAdmitted on other threads.
    /// </summary>
    private volatile bool _keyBoundaryVerified;
    // True once a key boundary is configured and its round trip has been verified.
    public bool EncryptionEnabled => _encrypt && _keyBoundaryVerified;

    /// <summary>
    /// Fixed scope used only by the key boundary probe, so the round trip never provisions or
    /// touches key state of a real scope.
    /// </summary>
    private static readonly StorageScope CapabilityProbeScope = new("dravonix-local-arm", "object-storage", "capability-probe", "default");
    /// <summary>
    /// True whenever a key seam was supplied, whether or not the probe has run yet; it selects the
    /// write path, blocks the generic multipart methods and gates bucket creation and writes.
    /// </summary>
    private readonly bool _encrypt;

    /// <param name="basePath">Durable storage root read from the typed boot configuration.</param>
    /// <param name="physicalRegion">Configured provider region; each data-bearing operation checks it.</param>
    /// <param name="regionComplianceZones">Caller-owned compliance-zone mapping for compatible regions.</param>
    /// <param name="createDirectoryIfNotExists"><see langword="true"/> creates the configured root during initialization.</param>
    /// <param name="payloadKeySeam">Key boundary. When supplied, every object payload is written through the envelope-encrypted writer. Otherwise the arm is plaintext.</param>
    /// <param name="payloadPartStore">Multipart part store. Defaults to the file store rooted in the private staging area.</param>
    /// <param name="logger">Optional diagnostics.</param>
    public LocalStorageProvider(string basePath, string? physicalRegion = null, IReadOnlyDictionary<string, string>? regionComplianceZones = null, bool createDirectoryIfNotExists = true, LocalStorageCapacitySettings? capacitySettings = null, StorageProviderLimits? limits = null, ILogger? logger = null, IPayloadKeyEnvelopeSeam? payloadKeySeam = null, IPayloadPartStore? payloadPartStore = null)
    {
        // A null or blank path throws here, not at initialization; GetFullPath then fixes a
        // relative path against the working directory as it is at construction time.
        ArgumentException.ThrowIfNullOrWhiteSpace(basePath);
        _basePath = Path.GetFullPath(basePath);
        _createDirectories = createDirectoryIfNotExists;
        _capacity = capacitySettings ?? new();
        _limits = limits ?? new();
        _zones = regionComplianceZones ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // Example: physicalRegion "r1" with zones {"r1": "z1"} keeps "r1"; the same region with no
        // zone entry, or with a blank zone, yields null.
        _physicalRegion = !string.IsNullOrWhiteSpace(physicalRegion) && _zones.TryGetValue(physicalRegion, out var zone) && !string.IsNullOrWhiteSpace(zone) ? physicalRegion : null;
        _logger = logger;
        _seam = payloadKeySeam;
        _partStore = payloadPartStore;
        _encrypt = payloadKeySeam is not null;
        // Capabilities start unverified, so SupportsEncryptionAtRest stays false until
        // VerifyKeyBoundaryAsync rebuilds them with true.
        _capabilities = BuildCapabilities(false);
    }





    /// <summary>
    /// Multipart is advertised only on the plaintext arm because the generic multipart methods deny
    /// when encrypting; SupportedRegions lists just the accepted region, or nothing when none was
    /// accepted.
    /// </summary>
    private StorageProviderCapabilities BuildCapabilities(bool encryptionVerified) => new()
    {
        SupportsMultipartUpload = !_encrypt, SupportsPresignedUrls = false, SupportsLifecyclePolicies = false, SupportsCrossRegionReplication = false,
        SupportsSameRegionReplication = false, SupportedTiers = new[] { StorageTier.Standard }, SupportedRegions = _physicalRegion is null ? Array.Empty<string>() : new[] { _physicalRegion },
        Durability = StorageDurabilityClass.HostDependent, SupportsEncryptionAtRest = _encrypt && encryptionVerified
    };
    public string ProviderId => "local";
    public StorageProviderCapabilities Capabilities => _capabilities;
    public StorageProviderLimits Limits => _limits;

    /// <summary>Placement admission: only an encrypted arm with a verified key boundary is admitted.</summary>
    public bool PlacementAdmitted => _encrypt && _keyBoundaryVerified;

    private string? PhysicalRegion => _physicalRegion;

    /// <summary>
    /// Idempotent start: the first successful call prepares the directories, takes the base path
    /// lease, proves the root accepts writes and, on an encrypted arm, proves the key boundary. Any
    /// failure releases the lease and stores a code and message that Ready returns to callers.
    /// </summary>
    public async Task<ProviderOperationResult<PingResult>> InitializeAsync(CancellationToken ct = default)
    {
        // Serializes concurrent starts so only one caller acquires the lease and runs the probes.
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // After one success later calls return healthy at once, without re-running the probes
            // or re-acquiring the lease.
            if (_initialized) return ProviderOperationResult<PingResult>.Success(new PingResult { Healthy = true });
            try
            {
                // Checked before anything else, so a missing region fails before any directory is
                // created on disk.
                if (PhysicalRegion is null) throw new RegionNotSupportedException();
                if (!Directory.Exists(_basePath))
                {
                    if (!_createDirectories) throw new DirectoryNotFoundException();
                    Directory.CreateDirectory(_basePath);
                }
                // On non-Windows hosts the root is narrowed to owner read, write and execute; on
                // Windows the call does nothing.
                ApplyPrivatePermissions(_basePath, true);
                // One storage authority per base path; a live peer blocks startup.
                _basePathLease = LocalStorageBasePathLock.Acquire(_basePath);
                // A uniquely named one-byte file is written, restricted and deleted to prove the
                // root accepts writes before the arm reports healthy; any error falls to the
                // generic catch below.
                var probe = Path.Combine(_basePath, $".dravonix-probe-{Guid.NewGuid():N}");
                await File.WriteAllBytesAsync(probe, [1], ct).ConfigureAwait(false);
                ApplyPrivatePermissions(probe, false);
                File.Delete(probe);
                // Top-level trees for per-scope data and access key records, each created if
                // absent and restricted like the root.
                foreach (var path in new[] { "scopes", "accesskeys" }) { var full = Path.Combine(_basePath, path); Directory.CreateDirectory(full); ApplyPrivatePermissions(full, true); }
                if (_encrypt)
                {
                    // A 32-byte DEK round trips through wrap/unwrap in a probe scope;
                    // no payload is written and no per-scope key is required
                    // at initialization.
                    await VerifyKeyBoundaryAsync(ct).ConfigureAwait(false);
                }
                // Reached only after every step above succeeded; clearing the stored error stops
                // Ready from reporting an earlier failure.
                _initialized = true;
                _initError = null;
                _initErrorCode = null;
                return ProviderOperationResult<PingResult>.Success(new PingResult { Healthy = true });
            }
            catch (StorageBasePathLockException)
            {
                // The lease is released so a retry on the next Ready call starts without a
                // half-held lock; contention gets its own code so callers can tell it from other
                // failures.
                ReleaseBasePathLease();
                _initialized = false;
                _initError = "The local storage base path is already owned by another process.";
                _initErrorCode = "STORAGE_LOCK_CONTENDED";
                // Only a digest of the base path is logged, not the path text.
                _logger?.LogWarning("Local storage arm base path contended; another process owns {BasePathDigest}.", Digest(_basePath));
                return ProviderOperationResult<PingResult>.Failure(new StorageError(_initErrorCode, _initError));
            }
            catch (Exception ex)
            {
                // Same cleanup as the contended case; the exception goes to the logger while
                // callers get a fixed message.
                ReleaseBasePathLease();
                _initialized = false;
                _initError = "The local storage arm is unavailable.";
                _initErrorCode = "PROVIDER_UNAVAILABLE";
                _logger?.LogError(ex, "Local storage arm initialization failed; base path digest {BasePathDigest}, create-directories {CreateDirectories}.", Digest(_basePath), _createDirectories);
                return ProviderOperationResult<PingResult>.Failure(new StorageError(_initErrorCode, _initError));
            }
        }
        finally { _initLock.Release(); }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing rule decides the code: name, options,
    /// region, enum values, destinations present, residency, destination registration, replication,
    /// tier, then encryption. Example: a ComplianceZone request with a destination in another zone
    /// gets RESIDENCY_VIOLATION, although replication would also be refused.
    /// </summary>
    public async Task<ProviderOperationResult<Bucket>> CreateBucketAsync(StorageProviderContext c, string id, BucketCreateOptions o, CancellationToken ct = default)
    {
        // Ready yields null when the arm is initialized; otherwise the stored start failure
        // becomes this operation's result.
        if (await Ready<Bucket>(ct) is { } not) return not;
        try
        {
            ValidateBucket(id);
            ArgumentNullException.ThrowIfNull(o);
            ValidateRegion(o.Region);
            if (!Enum.IsDefined(o.ReplicationMode) || !Enum.IsDefined(o.DataResidencyConstraint)) return Fail<Bucket>("INVALID_REQUEST", "The placement policy is invalid.");
            if (o.DestinationRegions is null) return Fail<Bucket>("INVALID_REQUEST", "The destination regions are invalid.");
            if (CheckResidency(o.DataResidencyConstraint, o.Region, o.DestinationRegions) is { } residency) return ProviderOperationResult<Bucket>.Failure(residency);
            if (o.DestinationRegions.Any(region => !_zones.ContainsKey(region))) return Fail<Bucket>("REGION_NOT_SUPPORTED", "A destination region is not registered.");
            // Destinations must be empty and the mode None; together with the region check, only
            // single-region, non-replicated buckets are ever created.
            if (o.ReplicationMode != ReplicationMode.None || o.DestinationRegions.Count != 0) return Fail<Bucket>("INVALID_REQUEST", "Replication is not supported by this provider arm.");
            if (o.DefaultTier != StorageTier.Standard) return Fail<Bucket>("TIER_NOT_SUPPORTED", "The requested tier is not supported by this provider arm.");
            // Plaintext buckets are not placeable.
            if (!_encrypt) return ProviderOperationResult<Bucket>.Failure(UnsupportedEncryptionPlacement());
            var dir = BucketDir(c.Scope, id);
            // An existing directory counts as taken even when it has no bucket.json.
            if (Directory.Exists(dir)) return Fail<Bucket>("BUCKET_ALREADY_EXISTS", "The bucket already exists.");
            // Creating the objects directory also creates the bucket directory and its parents;
            // only the innermost directory gets the private mode here.
            EnsurePrivateDirectory(Path.Combine(dir, "objects"));
            var bucket = new Bucket { BucketId = id, Region = o.Region, DefaultTier = o.DefaultTier, ReplicationMode = o.ReplicationMode, DataResidencyConstraint = o.DataResidencyConstraint, RequiresEncryptionAtRest = o.RequiresEncryptionAtRest, EncryptionConfig = o.EncryptionConfig, DestinationRegions = o.DestinationRegions, CreatedAt = DateTimeOffset.UtcNow };
            // bucket.json is written last and atomically; a bucket directory without it is denied
            // for writes and skipped in listings.
            await AtomicJson(Path.Combine(dir, "bucket.json"), bucket, ct).ConfigureAwait(false);
            return ProviderOperationResult<Bucket>.Success(bucket);
        }
        catch (Exception ex) { return ProviderOperationResult<Bucket>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Refuses a non-empty bucket, otherwise removes the whole bucket directory, including its
    /// metadata, envelopes, staging and tmp files.
    /// </summary>
    public async Task<ProviderOperationResult<bool>> DeleteBucketAsync(StorageProviderContext c, string id, CancellationToken ct = default)
    {
        if (await Ready<bool>(ct) is { } not) return not;
        try
        {
            ValidateBucket(id);
            var dir = BucketDir(c.Scope, id);
            // A bucket missing from this scope is denied, not reported as a successful no-op.
            if (!Directory.Exists(dir)) return Fail<bool>("TENANT_ACCESS_DENIED", "The requested resource is not accessible in this scope.");
            // The emptiness check and recursive delete run under the base commit lock, which
            // object commits also take, so no commit through that lock lands between them; only
            // that lock is taken here, not the scope lock.
            var baseCommit = _basePathLease?.Commit;
            if (baseCommit is not null) await baseCommit.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var objects = Path.Combine(dir, "objects");
                // Any file anywhere under objects, including in nested key directories, makes the
                // bucket non-empty; empty nested directories alone do not.
                if (Directory.Exists(objects) && Directory.EnumerateFiles(objects, "*", SearchOption.AllDirectories).Any()) return Fail<bool>("BUCKET_NOT_EMPTY", "The bucket is not empty.");
                Directory.Delete(dir, true);
                return ProviderOperationResult<bool>.Success(true);
            }
            finally { baseCommit?.Release(); }
        }
        catch (Exception ex) { return ProviderOperationResult<bool>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Returns the buckets of the calling scope only; a scope with no buckets tree gets an empty
    /// list.
    /// </summary>
    public async Task<ProviderOperationResult<IReadOnlyList<Bucket>>> ListBucketsAsync(StorageProviderContext c, CancellationToken ct = default)
    {
        if (await Ready<IReadOnlyList<Bucket>>(ct) is { } not) return not;
        try
        {
            var root = Path.Combine(ScopeDir(c.Scope), "buckets");
            if (!Directory.Exists(root)) return ProviderOperationResult<IReadOnlyList<Bucket>>.Success(Array.Empty<Bucket>());
            var buckets = new List<Bucket>();
            // The cap is applied in file-system enumeration order before sorting, so with more
            // directories than MaxBucketsPerTenant the returned set depends on that order;
            // directories without bucket.json are skipped.
            foreach (var dir in Directory.EnumerateDirectories(root).Take(_limits.MaxBucketsPerTenant)) { var meta = Path.Combine(dir, "bucket.json"); if (File.Exists(meta)) buckets.Add(await ReadJson<Bucket>(meta, ct).ConfigureAwait(false)); }
            return ProviderOperationResult<IReadOnlyList<Bucket>>.Success(buckets.OrderBy(x => x.BucketId, StringComparer.Ordinal).ToList());
        }
        catch (Exception ex) { return ProviderOperationResult<IReadOnlyList<Bucket>>.Failure(MapError(ex)); }
    }

    public async Task<ProviderOperationResult<Bucket>> HeadBucketAsync(StorageProviderContext c, string id, CancellationToken ct = default)
    {
        if (await Ready<Bucket>(ct) is { } not) return not;
        // A missing bucket.json reports TENANT_ACCESS_DENIED rather than a not-found code, the
        // same wording used for other scope denials.
        try { ValidateBucket(id); var path = Path.Combine(BucketDir(c.Scope, id), "bucket.json"); return File.Exists(path) ? ProviderOperationResult<Bucket>.Success(await ReadJson<Bucket>(path, ct).ConfigureAwait(false)) : Fail<Bucket>("TENANT_ACCESS_DENIED", "The requested resource is not accessible in this scope."); }
        catch (Exception ex) { return ProviderOperationResult<Bucket>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Stages the whole body in a tmp file before touching the live object, so a failed or
    /// oversized upload leaves it unchanged; quota is then checked against the staged size minus
    /// the size being replaced, and payload and metadata are committed and read back for the
    /// response.
    /// </summary>
    public async Task<ProviderOperationResult<PutObjectResult>> PutObjectAsync(StorageProviderContext c, string bucket, string key, Stream content, PutObjectOptions o, CancellationToken ct = default)
    {
        if (await Ready<PutObjectResult>(ct) is { } not) return not;
        // Only Standard may be requested; a null tier falls back to the bucket default read
        // further down.
        try { ValidateBucket(bucket); ValidateKey(key); ArgumentNullException.ThrowIfNull(content); ArgumentNullException.ThrowIfNull(o); if (o.Tier is { } requested && requested != StorageTier.Standard) return Fail<PutObjectResult>("TIER_NOT_SUPPORTED", "The requested tier is not supported by this provider arm.");
            // CheckWritableBucketAsync denies a missing bucket, an unreadable bucket.json and, on
            // the plaintext arm, every write.
            var bucketDir = BucketDir(c.Scope, bucket); if (await CheckWritableBucketAsync(bucketDir, ct).ConfigureAwait(false) is { } denied) return ProviderOperationResult<PutObjectResult>.Failure(denied); var target = ObjectPath(c.Scope, bucket, key);
            // Lock held until put+stat+metadata so the response metadata is the updated
            // object's, not a concurrent overwrite's.
            var objectLock = Lock(target); await objectLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
        // Scope-quota check-then-move is guarded by a per-scope write lock so
        // concurrent same-scope puts cannot both pass the check.
        var scopeLock = ScopeLock(c.Scope); await scopeLock.WaitAsync(ct).ConfigureAwait(false);
        // If this wait is cancelled or fails, WaitBaseCommitAsync has already released the scope
        // lock, so the finally below is not needed for it.
        var baseCommit = await WaitBaseCommitAsync(scopeLock, ct).ConfigureAwait(false);
        try
        {
            // replaced is the on-disk size of the current object, ciphertext on the encrypted arm,
            // so an overwrite is charged only the difference. Example: cap 100, usage 80,
            // overwriting a 30-byte file with 45 bytes gives delta 15 and total 95, which passes.
            var tmp = TempPath(bucketDir); var replaced = File.Exists(target) ? new FileInfo(target).Length : 0L;
            try
            {
                // bucket.json is re-read on every put without an explicit tier, so a missing or
                // corrupt file fails the write through MapError.
                var defaultTier = o.Tier ?? (await ReadJson<Bucket>(Path.Combine(bucketDir, "bucket.json"), ct).ConfigureAwait(false)).DefaultTier;
                // With a key boundary configured, payload bytes pass through the encrypting writer;
                // metadata stays plaintext. The quota check runs against the staged payload byte
                // count, so for encrypted objects the framing overhead counts against the cap.
                if (_encrypt)
                {
                    // The whole payload is encrypted into tmp before quota is known; a refused
                    // write leaves only the tmp file, which the finally removes.
                    var (stored, meta, envelope) = await EncryptToTempAsync(c.Scope, bucket, key, tmp, content, o, defaultTier, ct).ConfigureAwait(false);
                    if (CheckQuota(c.Scope, stored - replaced) is { } encryptedFull) return ProviderOperationResult<PutObjectResult>.Failure(encryptedFull);
                    await CommitEncryptedPayloadAndMetadata(c.Scope, bucket, key, tmp, meta, envelope, ct).ConfigureAwait(false);
                }
                else
                {
                    // The first chunk that takes the running total past MaxObjectSizeBytes throws
                    // ObjectTooLargeException, which MapError reports as QUOTA_EXCEEDED.
                    var staged = await CopyLimited(content, tmp, ct, _limits.MaxObjectSizeBytes).ConfigureAwait(false);
                    if (CheckQuota(c.Scope, staged - replaced) is { } full) return ProviderOperationResult<PutObjectResult>.Failure(full);
                    var meta = new ObjectMeta { ETag = Etag(tmp), Tier = defaultTier, Metadata = o.Metadata, LastModified = DateTimeOffset.UtcNow };
                    await CommitPayloadAndMetadata(c.Scope, bucket, key, tmp, meta, ct).ConfigureAwait(false);
                }
                // Metadata is read back while the object lock is still held, so the response
                // reflects exactly this write.
                var current = await ReadMeta(c.Scope, bucket, key, target, ct).ConfigureAwait(false);
                return ProviderOperationResult<PutObjectResult>.Success(new PutObjectResult { Object = ToObject(bucket, key, target, current) });
            }
            finally { TryDelete(tmp); }
        }
        finally { baseCommit?.Release(); scopeLock.Release(); }
            }
            finally { objectLock.Release(); }
        }
        catch (Exception ex) { return ProviderOperationResult<PutObjectResult>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Returns an open stream that the caller must dispose; the object lock covers only existence,
    /// metadata, envelope checks and opening, not the caller's later reads.
    /// </summary>
    public async Task<ProviderOperationResult<GetObjectResult>> GetObjectAsync(StorageProviderContext c, string b, string k, GetObjectOptions o, CancellationToken ct = default)
    {
        if (await Ready<GetObjectResult>(ct) is { } not) return not;
        try
        {
            ValidateBucket(b); ValidateKey(k); ArgumentNullException.ThrowIfNull(o);
            var payload = ObjectPath(c.Scope, b, k);
            // Lock held across stream open and metadata read so the stream, its size and
            // its metadata are one consistent generation; reads serialize on the same
            // per-path lock as writers.
            var objectLock = Lock(payload); await objectLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
            // Existence is checked under the lock, so a concurrent delete either completes first
            // and gives NOT_FOUND or waits for this read to open.
            if (!File.Exists(payload)) return Fail<GetObjectResult>("NOT_FOUND", "The requested object was not found.");
            // Without a metadata file ReadMeta builds one from the payload with Encrypted false,
            // which the encrypted branch then rejects.
            var meta = await ReadMeta(c.Scope, b, k, payload, ct).ConfigureAwait(false);
            if (_encrypt)
            {
                // Decrypt before exposing, ranges taken from the plaintext. The metadata must
                // agree with the envelope on generation and committed length and carry the
                // encrypted marker, and the envelope must name this object and scope. Any
                // failure denies the read.
                var envelope = await ReadEnvelopeAsync(c.Scope, b, k, ct).ConfigureAwait(false);
                if (envelope is null) return Fail<GetObjectResult>("PROVIDER_UNAVAILABLE", "The stored object is not in an authenticated form; the read is denied.");
                if (!meta.Encrypted || meta.Generation != envelope.Generation || meta.PlaintextLength != envelope.CommittedLength) return Fail<GetObjectResult>("PROVIDER_UNAVAILABLE", "The stored object metadata disagrees with its authenticated envelope; the read is denied.");
                var expectedId = PayloadObjectIdentity.Create(c.Scope, b, k);
                if (!string.Equals(envelope.ObjectId, expectedId, StringComparison.Ordinal) || !string.Equals(envelope.ScopeIdentity, c.Scope.Identity, StringComparison.Ordinal))
                    return Fail<GetObjectResult>("PROVIDER_UNAVAILABLE", "The stored object identity does not match the requested object; the read is denied.");
                // The committed plaintext length from the envelope is the basis for every range,
                // not the ciphertext file size.
                var plaintextLength = envelope.CommittedLength;
                // Ranges are clamped into the plaintext. Example: length 10, RangeStart 4,
                // RangeEnd 20 gives start 4, stop 9, count 6. A start past the end is clamped to
                // the length, and a start above the stop gives count 0. An empty object gives
                // start 0 and stop -1, the empty range the reader accepts.
                var start = Math.Min(Math.Max(o.RangeStart ?? 0L, 0L), plaintextLength);
                var stop = o.RangeEnd is { } rangeEnd ? Math.Min(Math.Max(rangeEnd, 0L), plaintextLength - 1L) : plaintextLength - 1L;
                var count = start > stop ? 0L : (stop - start) + 1;
                // Opened for asynchronous reads with FileShare.Read; if opening the authenticated
                // reader throws, the catch disposes this handle, otherwise it is handed to the
                // reader.
                var payloadStream = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
                Stream baseStream;
                // start and stop are inclusive plaintext offsets; the seam, region and envelope
                // are passed so the reader works with this scope's key.
                try { baseStream = await PayloadAuthenticatedReader.OpenAsync(_seam!, c.Scope, PhysicalRegion!, envelope, payloadStream, start, stop, ct).ConfigureAwait(false); }
                catch { await payloadStream.DisposeAsync().ConfigureAwait(false); throw; }
                // A full read returns the reader unwrapped; any real range is capped by
                // BoundedReadStream at count bytes, and the response Size is that count.
                var s = start == 0L && count == plaintextLength ? baseStream : new BoundedReadStream(baseStream, count);
                return ProviderOperationResult<GetObjectResult>.Success(new GetObjectResult { Object = ToObject(b, k, payload, meta) with { Size = count }, Content = s });
            }
            // Plaintext path: ranges apply directly to the file bytes, and Size is the range
            // length.
            var size = new FileInfo(payload).Length;
            var start0 = Math.Min(Math.Max(o.RangeStart ?? 0L, 0L), size);
            // Unlike the encrypted path, RangeEnd is not clamped at zero; a negative end leaves
            // start above end and yields count 0.
            var end = Math.Min(o.RangeEnd ?? size - 1L, size - 1L);
            // Example: size 10, RangeStart 2, no RangeEnd gives start 2, end 9, count 8; with
            // neither bound set the count is the whole size.
            var count0 = o.RangeStart is null && o.RangeEnd is null ? size : start0 > end ? 0L : end - start0 + 1;
            // The file is positioned at the start offset and wrapped in a bounded stream unless
            // the request covers the whole file.
            var stream = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true) { Position = start0 }; Stream s0 = count0 == size && start0 == 0 ? stream : new BoundedReadStream(stream, count0);
            return ProviderOperationResult<GetObjectResult>.Success(new GetObjectResult { Object = ToObject(b, k, payload, meta) with { Size = count0 }, Content = s0 });
            }
            finally { objectLock.Release(); }
        }
        catch (Exception ex) { return ProviderOperationResult<GetObjectResult>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Deletes payload, metadata and envelope; the result is true only when a payload file existed,
    /// so a repeated delete or a missing bucket reports false rather than failing.
    /// </summary>
    public async Task<ProviderOperationResult<bool>> DeleteObjectAsync(StorageProviderContext c, string b, string k, CancellationToken ct = default)
    {
        if (await Ready<bool>(ct) is { } not) return not;
        try
        {
            ValidateBucket(b); ValidateKey(k); var payload = ObjectPath(c.Scope, b, k);
            var objectLock = Lock(payload); await objectLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
            // Lock order as in writes: per-path, then per-scope, then the base commit lock.
            var scopeLock = ScopeLock(c.Scope); await scopeLock.WaitAsync(ct).ConfigureAwait(false);
            var baseCommit = await WaitBaseCommitAsync(scopeLock, ct).ConfigureAwait(false);
            try
            {
            var existed = File.Exists(payload);
            // Sidecar removal uses TryDelete and swallows its errors, so the result reflects only
            // the payload outcome.
            if (existed) File.Delete(payload);
            TryDelete(MetaPath(c.Scope, b, k));
            TryDelete(EnvelopePath(c.Scope, b, k));
            return ProviderOperationResult<bool>.Success(existed);
            }
            finally { baseCommit?.Release(); scopeLock.Release(); }
            }
            finally { objectLock.Release(); }
        }
        catch (Exception ex) { return ProviderOperationResult<bool>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Size comes from metadata PlaintextLength when present, otherwise from the file length, via
    /// ToObject.
    /// </summary>
    public async Task<ProviderOperationResult<StorageObject>> HeadObjectAsync(StorageProviderContext c, string b, string k, CancellationToken ct = default)
    {
        if (await Ready<StorageObject>(ct) is { } not) return not;
        try
        {
            ValidateBucket(b); ValidateKey(k); var payload = ObjectPath(c.Scope, b, k);
            // Locked like every other read (metadata+stat must come from one generation;
            // a concurrent write must not be observed as a torn meta/size pair).
            var objectLock = Lock(payload); await objectLock.WaitAsync(ct).ConfigureAwait(false);
            try { return File.Exists(payload) ? ProviderOperationResult<StorageObject>.Success(ToObject(b, k, payload, await ReadMeta(c.Scope, b, k, payload, ct).ConfigureAwait(false))) : Fail<StorageObject>("NOT_FOUND", "The requested object was not found."); }
            finally { objectLock.Release(); }
        }
        catch (Exception ex) { return ProviderOperationResult<StorageObject>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Scans every file under objects before sorting and truncating, so the cost grows with bucket
    /// size whatever MaxKeys is.
    /// </summary>
    public async Task<ProviderOperationResult<ListObjectsResult>> ListObjectsAsync(StorageProviderContext c, string b, ListObjectsOptions o, CancellationToken ct = default)
    {
        if (await Ready<ListObjectsResult>(ct) is { } not) return not;
        try
        {
            // MaxKeys 0 is accepted and returns an empty list; a negative value or one above the
            // limit is refused.
            ValidateBucket(b); ArgumentNullException.ThrowIfNull(o); if (o.MaxKeys < 0 || o.MaxKeys > _limits.MaxKeysPerListRequest) return Fail<ListObjectsResult>("INVALID_REQUEST", "MaxKeys exceeds the provider limit."); if (!Directory.Exists(BucketDir(c.Scope, b))) return Fail<ListObjectsResult>("TENANT_ACCESS_DENIED", "The requested resource is not accessible in this scope.");
            var root = Path.Combine(BucketDir(c.Scope, b), "objects"); var items = new List<StorageObject>();
            // Keys are rebuilt from relative paths with '/' separators and matched against Prefix
            // ordinally; each file is locked on its own and skipped if it was deleted between
            // enumeration and lock.
            if (Directory.Exists(root)) foreach (var payload in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) { var key = Path.GetRelativePath(root, payload).Replace(Path.DirectorySeparatorChar, '/'); if (o.Prefix is null || key.StartsWith(o.Prefix, StringComparison.Ordinal)) { var objectLock = Lock(payload); await objectLock.WaitAsync(ct).ConfigureAwait(false); try { if (!File.Exists(payload)) continue; items.Add(ToObject(b, key, payload, await ReadMeta(c.Scope, b, key, payload, ct).ConfigureAwait(false))); } finally { objectLock.Release(); } } }
            // Sorted by key ordinally, then the first MaxKeys are kept; only Objects is set on the
            // result.
            return ProviderOperationResult<ListObjectsResult>.Success(new() { Objects = items.OrderBy(x => x.ObjectKey, StringComparer.Ordinal).Take(Math.Min(o.MaxKeys, _limits.MaxKeysPerListRequest)).ToList() });
        }
        catch (Exception ex) { return ProviderOperationResult<ListObjectsResult>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Plaintext contract only: writes a manifest binding a new upload id to scope, bucket and key
    /// inside a fresh staging directory.
    /// </summary>
    public async Task<ProviderOperationResult<MultipartUploadHandle>> CreateMultipartUploadAsync(StorageProviderContext c, string b, string k, MultipartUploadOptions o, CancellationToken ct = default)
    {
        if (await Ready<MultipartUploadHandle>(ct) is { } not) return not;
        // Generic multipart on an encrypted arm is denied; the provider-local
        // encrypted multipart upload below is the secure path.
        if (_encrypt) return ProviderOperationResult<MultipartUploadHandle>.Failure(EncryptedMultipartNotOnNeutralContract());
        try
        {
            ValidateBucket(b); ValidateKey(k); ArgumentNullException.ThrowIfNull(o); if (o.Tier is { } requested && requested != StorageTier.Standard) return Fail<MultipartUploadHandle>("TIER_NOT_SUPPORTED", "The requested tier is not supported by this provider arm."); if (await CheckWritableBucketAsync(BucketDir(c.Scope, b), ct).ConfigureAwait(false) is { } denied) return ProviderOperationResult<MultipartUploadHandle>.Failure(denied);
            // Upload ids are 32 hex digits from a GUID in format N, the exact shape ValidOpaqueId
            // later requires.
            var handle = new MultipartUploadHandle { UploadId = Guid.NewGuid().ToString("N"), BucketId = b, ObjectKey = k, CreatedAt = DateTimeOffset.UtcNow };
            // The manifest records the scope identity so TryResolveMultipart rejects a handle
            // presented from another scope.
            var stage = StageDir(c.Scope, b, handle.UploadId); EnsurePrivateDirectory(stage); await AtomicJson(Path.Combine(stage, "manifest.json"), new MultipartMeta { Handle = handle, Options = o, ScopeIdentity = c.Scope.Identity }, ct).ConfigureAwait(false);
            return ProviderOperationResult<MultipartUploadHandle>.Success(handle);
        }
        catch (Exception ex) { return ProviderOperationResult<MultipartUploadHandle>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Part numbers must lie between MinMultipartPartNumber and the smaller of
    /// MaxMultipartPartNumber and MaxPartsPerMultipartUpload. Example: min 1, max number 10000 and
    /// max parts 100 allow 1 to 100.
    /// </summary>
    public async Task<ProviderOperationResult<UploadPartResult>> UploadPartAsync(StorageProviderContext c, MultipartUploadHandle h, int n, Stream content, CancellationToken ct = default)
    {
        if (await Ready<UploadPartResult>(ct) is { } not) return not;
        if (_encrypt) return ProviderOperationResult<UploadPartResult>.Failure(EncryptedMultipartNotOnNeutralContract());
        // Handle resolution comes before the part number check, so an unknown upload reports
        // not-found even when the part number is also invalid.
        if (!TryResolveMultipart(c, h, out var stage, out _)) return Fail<UploadPartResult>("MULTIPART_UPLOAD_NOT_FOUND", "The multipart upload no longer exists."); if (n < _limits.MinMultipartPartNumber || n > Math.Min(_limits.MaxMultipartPartNumber, _limits.MaxPartsPerMultipartUpload)) return Fail<UploadPartResult>("INVALID_REQUEST", "The multipart part number is invalid.");
        try { ArgumentNullException.ThrowIfNull(content); } catch (Exception ex) { return ProviderOperationResult<UploadPartResult>.Failure(MapError(ex)); }
        // Each part number has its own lock and a unique tmp name, so concurrent uploads of one
        // part serialize and a re-upload replaces the earlier part.
        var part = Path.Combine(stage, $"part-{n}"); var partLock = Lock(part); await partLock.WaitAsync(ct).ConfigureAwait(false); var tmp = Path.Combine(stage, $"part-{n}.dravonix-tmp-{Guid.NewGuid():N}");
        // The entity tag is computed from the moved part file, the same way completion recomputes
        // it for comparison.
        try { await CopyLimited(content, tmp, ct, _limits.MaxPartSizeBytes).ConfigureAwait(false); File.Move(tmp, part, true); ApplyPrivatePermissions(part, false); return ProviderOperationResult<UploadPartResult>.Success(new() { PartNumber = n, PartETag = Etag(part) }); }
        catch (Exception ex) { return ProviderOperationResult<UploadPartResult>.Failure(MapError(ex)); }
        finally { TryDelete(tmp); partLock.Release(); }
    }

    /// <summary>
    /// Verifies every declared part against its stored tag, joins them in ascending part number
    /// into a tmp file, then quota-checks and commits like a put and deletes the staging directory.
    /// </summary>
    public async Task<ProviderOperationResult<CompleteMultipartUploadResult>> CompleteMultipartUploadAsync(StorageProviderContext c, MultipartUploadHandle h, IReadOnlyList<PartETag> parts, CancellationToken ct = default)
    {
        if (await Ready<CompleteMultipartUploadResult>(ct) is { } not) return not;
        if (_encrypt) return ProviderOperationResult<CompleteMultipartUploadResult>.Failure(EncryptedMultipartNotOnNeutralContract());
        // An empty list, more parts than allowed or a repeated part number is refused before any
        // file is opened.
        if (parts is null || parts.Count == 0 || parts.Count > _limits.MaxPartsPerMultipartUpload || parts.Select(x => x.PartNumber).Distinct().Count() != parts.Count) return Fail<CompleteMultipartUploadResult>("INVALID_REQUEST", "The multipart part list is invalid.");
        if (!TryResolveMultipart(c, h, out var stage, out var manifest)) return Fail<CompleteMultipartUploadResult>("MULTIPART_UPLOAD_NOT_FOUND", "The multipart upload no longer exists.");
        if (await CheckWritableBucketAsync(BucketDir(c.Scope, h.BucketId), ct).ConfigureAwait(false) is { } denied) return ProviderOperationResult<CompleteMultipartUploadResult>.Failure(denied);
        // The object lock is taken before the parts are read, unlike UploadPartAsync, which locks
        // only the part path.
        var target = ObjectPath(c.Scope, h.BucketId, h.ObjectKey); var objectLock = Lock(target); await objectLock.WaitAsync(ct).ConfigureAwait(false); var tmp = TempPath(BucketDir(c.Scope, h.BucketId));
        try
        {
        foreach (var part in parts)
        {
            if (part.PartNumber < _limits.MinMultipartPartNumber || part.PartNumber > Math.Min(_limits.MaxMultipartPartNumber, _limits.MaxPartsPerMultipartUpload)) return Fail<CompleteMultipartUploadResult>("INVALID_REQUEST", "The multipart part number is invalid.");
            // A missing part or a tag mismatch fails the whole completion and leaves staging in
            // place for a retry.
            var path = Path.Combine(stage, $"part-{part.PartNumber}"); if (!File.Exists(path) || !string.Equals(Etag(path), part.ETag, StringComparison.Ordinal)) return Fail<CompleteMultipartUploadResult>("INVALID_REQUEST", "A multipart part did not match its declared entity tag.");
        }
        // Parts are joined in part-number order whatever order they were submitted in; Flush(true)
        // forces the bytes to disk before the rename.
        using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) { foreach (var part in parts.OrderBy(x => x.PartNumber)) { using var input = File.OpenRead(Path.Combine(stage, $"part-{part.PartNumber}")); await input.CopyToAsync(output, ct).ConfigureAwait(false); } await output.FlushAsync(ct).ConfigureAwait(false); output.Flush(true); }
        ApplyPrivatePermissions(tmp, false); var replaced = File.Exists(target) ? new FileInfo(target).Length : 0L;
        // Quota re-check + commit under the same per-scope lock the put path holds,
        // so a concurrent completion cannot pass the quota check against a stale
        // usage snapshot.
        var scopeLock = ScopeLock(c.Scope); await scopeLock.WaitAsync(ct).ConfigureAwait(false);
        var baseCommit = await WaitBaseCommitAsync(scopeLock, ct).ConfigureAwait(false);
        try
        {
            if (CheckQuota(c.Scope, new FileInfo(tmp).Length - replaced) is { } full) return ProviderOperationResult<CompleteMultipartUploadResult>.Failure(full);
            // Tier and user metadata come from the manifest options saved when the upload was
            // created, not from this call.
            var meta = new ObjectMeta { ETag = Etag(tmp), Tier = manifest.Options.Tier ?? StorageTier.Standard, Metadata = manifest.Options.Metadata, LastModified = DateTimeOffset.UtcNow };
            await CommitPayloadAndMetadata(c.Scope, h.BucketId, h.ObjectKey, tmp, meta, ct).ConfigureAwait(false);
        }
        finally { baseCommit?.Release(); scopeLock.Release(); }
        // Staging is removed only after the commit has landed; the response metadata is read back
        // while the object lock is still held.
        Directory.Delete(stage, true); var current = await ReadMeta(c.Scope, h.BucketId, h.ObjectKey, target, ct).ConfigureAwait(false); return ProviderOperationResult<CompleteMultipartUploadResult>.Success(new() { Object = ToObject(h.BucketId, h.ObjectKey, target, current) });
        }
        catch (Exception ex) { return ProviderOperationResult<CompleteMultipartUploadResult>.Failure(MapError(ex)); }
        finally { TryDelete(tmp); objectLock.Release(); }
    }

    /// <summary>
    /// Locks on the staging directory path, which differs from every part lock, then deletes the
    /// directory; a handle that no longer resolves reports MULTIPART_UPLOAD_NOT_FOUND.
    /// </summary>
    public async Task<ProviderOperationResult<bool>> AbortMultipartUploadAsync(StorageProviderContext c, MultipartUploadHandle h, CancellationToken ct = default)
    {
        if (await Ready<bool>(ct) is { } not) return not;
        if (!TryResolveMultipart(c, h, out var stage, out _)) return Fail<bool>("MULTIPART_UPLOAD_NOT_FOUND", "The multipart upload no longer exists."); var stageLock = Lock(stage); await stageLock.WaitAsync(ct).ConfigureAwait(false); try { if (Directory.Exists(stage)) Directory.Delete(stage, true); return ProviderOperationResult<bool>.Success(true); } catch (Exception ex) { return ProviderOperationResult<bool>.Failure(MapError(ex)); } finally { stageLock.Release(); }
    }

    // Presigned URLs need durable replay state this arm does not hold; the arm
    // denies instead of minting replayable links.
    public Task<ProviderOperationResult<PresignedUrlResult>> GeneratePresignedUrlAsync(StorageProviderContext c, string b, string k, PresignedUrlRequest o, CancellationToken ct = default)
        => Task.FromResult(_capabilities.SupportsPresignedUrls
            ? Fail<PresignedUrlResult>("PROVIDER_UNAVAILABLE", "Durable presigned replay state is not available on this provider arm.")
            : Fail<PresignedUrlResult>("ACCESS_DENIED", "Presigned URLs are not supported by this provider arm."));
    public Task<ProviderOperationResult<PresignedValidationResult>> ValidatePresignedRequestAsync(PresignedValidationContext c, CancellationToken ct = default)
        => Task.FromResult(_capabilities.SupportsPresignedUrls
            ? Fail<PresignedValidationResult>("PROVIDER_UNAVAILABLE", "Durable presigned replay state is not available on this provider arm.")
            : Fail<PresignedValidationResult>("ACCESS_DENIED", "Presigned URLs are not supported by this provider arm."));
    /// <summary>
    /// BuildCapabilities always sets SupportsLifecyclePolicies false, so both lifecycle calls
    /// return INVALID_REQUEST before reaching the JSON store.
    /// </summary>
    public async Task<ProviderOperationResult<bool>> PutLifecycleAsync(StorageProviderContext c, string b, LifecyclePolicy p, CancellationToken ct = default)
        => !_capabilities.SupportsLifecyclePolicies ? Fail<bool>("INVALID_REQUEST", "Lifecycle policies are not supported by this provider arm.") : await PutJson(c, b, "lifecycle.json", p, ct).ConfigureAwait(false);
    public async Task<ProviderOperationResult<LifecyclePolicy>> GetLifecycleAsync(StorageProviderContext c, string b, CancellationToken ct = default)
        => !_capabilities.SupportsLifecyclePolicies ? Fail<LifecyclePolicy>("INVALID_REQUEST", "Lifecycle policies are not supported by this provider arm.") : await GetJson(c, b, "lifecycle.json", new LifecyclePolicy(), ct).ConfigureAwait(false);
    /// <summary>
    /// A policy of None with no destinations succeeds as a no-op; anything else is refused while
    /// either replication capability is false.
    /// </summary>
    public async Task<ProviderOperationResult<bool>> PutReplicationAsync(StorageProviderContext c, string b, ReplicationConfig p, CancellationToken ct = default)
    {
        if (p is null || !Enum.IsDefined(p.Mode)) return Fail<bool>("INVALID_REQUEST", "The replication policy is invalid."); if (p.Mode == ReplicationMode.None && p.DestinationRegions.Count == 0) return ProviderOperationResult<bool>.Success(true); if (!_capabilities.SupportsSameRegionReplication || !_capabilities.SupportsCrossRegionReplication) return Fail<bool>("INVALID_REQUEST", "Replication is not supported by this provider arm."); return await PutJson(c, b, "replication.json", p, ct).ConfigureAwait(false);
    }
    public async Task<ProviderOperationResult<ReplicationConfig>> GetReplicationAsync(StorageProviderContext c, string b, CancellationToken ct = default) => !_capabilities.SupportsSameRegionReplication && !_capabilities.SupportsCrossRegionReplication ? Fail<ReplicationConfig>("INVALID_REQUEST", "Replication is not supported by this provider arm.") : await GetJson(c, b, "replication.json", new ReplicationConfig(), ct).ConfigureAwait(false);
    /// <summary>
    /// Ping runs InitializeAsync, so it also retries a failed start.
    /// </summary>
    public async Task<ProviderOperationResult<PingResult>> PingAsync(CancellationToken ct = default) => await InitializeAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// Counts every bucket directory, even one without bucket.json, and every file under each
    /// objects tree; StoredBytes is the on-disk size, which on the encrypted arm includes
    /// ciphertext framing.
    /// </summary>
    public async Task<ProviderOperationResult<StorageInfo>> InfoAsync(StorageProviderContext c, CancellationToken ct = default)
    {
        if (await Ready<StorageInfo>(ct) is { } not) return not;
        try
        {
            var root = Path.Combine(ScopeDir(c.Scope), "buckets"); long bucketCount = 0, objectCount = 0, bytes = 0;
            if (Directory.Exists(root)) foreach (var bucket in Directory.EnumerateDirectories(root)) { bucketCount++; var objects = Path.Combine(bucket, "objects"); if (Directory.Exists(objects)) foreach (var payload in Directory.EnumerateFiles(objects, "*", SearchOption.AllDirectories)) { objectCount++; bytes += new FileInfo(payload).Length; } }
            return ProviderOperationResult<StorageInfo>.Success(new() { BucketCount = bucketCount, ObjectCount = objectCount, StoredBytes = bytes });
        }
        catch (Exception ex) { return ProviderOperationResult<StorageInfo>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// The application defaults to the scope's application when the options or their ApplicationId
    /// are null.
    /// </summary>
    public async Task<ProviderOperationResult<AccessKeySecret>> CreateAccessKeyAsync(StorageProviderContext c, CreateAccessKeyOptions? o, CancellationToken ct = default) { if (await Ready<AccessKeySecret>(ct) is { } not) return not; return await KeyChange(c, NewAccessKeyId(), null, (o ?? new()).ApplicationId ?? c.Scope.Application).ConfigureAwait(false); }
    /// <summary>
    /// A key from another scope gets the same not-found as a missing or malformed id, so its
    /// existence is not revealed; rotation keeps the id and application and replaces the stored
    /// salt and digest.
    /// </summary>
    public async Task<ProviderOperationResult<AccessKeySecret>> RotateAccessKeyAsync(StorageProviderContext c, string id, CancellationToken ct = default) { if (await Ready<AccessKeySecret>(ct) is { } not) return not; if (!ValidKeyId(id)) return Fail<AccessKeySecret>("ACCESS_KEY_NOT_FOUND", "Access key not found."); var path = KeyPath(id); if (!File.Exists(path)) return Fail<AccessKeySecret>("ACCESS_KEY_NOT_FOUND", "Access key not found."); var old = await ReadJson<KeyMeta>(path, ct).ConfigureAwait(false); return old.ScopeIdentity == c.Scope.Identity ? await KeyChange(c, id, path, old.Application).ConfigureAwait(false) : Fail<AccessKeySecret>("ACCESS_KEY_NOT_FOUND", "Access key not found."); }
    /// <summary>
    /// Same id, existence and scope checks as rotation, then the record file is removed.
    /// </summary>
    public async Task<ProviderOperationResult<bool>> RevokeAccessKeyAsync(StorageProviderContext c, string id, CancellationToken ct = default) { if (await Ready<bool>(ct) is { } not) return not; if (!ValidKeyId(id)) return Fail<bool>("ACCESS_KEY_NOT_FOUND", "Access key not found."); var path = KeyPath(id); if (!File.Exists(path)) return Fail<bool>("ACCESS_KEY_NOT_FOUND", "Access key not found."); var meta = await ReadJson<KeyMeta>(path, ct).ConfigureAwait(false); if (meta.ScopeIdentity != c.Scope.Identity) return Fail<bool>("ACCESS_KEY_NOT_FOUND", "Access key not found."); TryDelete(path); return ProviderOperationResult<bool>.Success(true); }
    /// <summary>
    /// Arms are tested in order, so ArgumentNullException falls under INVALID_REQUEST and
    /// DirectoryNotFoundException, an IOException, under PROVIDER_UNAVAILABLE; messages are fixed
    /// strings, never the exception text.
    /// </summary>
    public StorageError MapError(Exception ex) => ex switch { ArgumentException => new StorageError("INVALID_REQUEST", "The storage request is invalid."), RegionNotSupportedException => new StorageError("REGION_NOT_SUPPORTED", "The requested region is not supported."), ObjectTooLargeException => new StorageError("QUOTA_EXCEEDED", "The object exceeds the configured size limit."), PayloadKeySeamException => new StorageError("PROVIDER_UNAVAILABLE", "The payload key boundary denied the request; the operation is denied."), PayloadIntegrityException or PayloadFormatException => new StorageError("PROVIDER_UNAVAILABLE", "The stored object failed authentication; the read is denied."), PayloadMultipartConflictException or PayloadMultipartStateException => new StorageError("INVALID_REQUEST", "The multipart request conflicts with the recorded upload state."), UnauthorizedAccessException => new StorageError("PROVIDER_UNAVAILABLE", "The local storage arm cannot access its configured storage."), IOException => new StorageError("PROVIDER_UNAVAILABLE", "The local storage arm is unavailable."), _ => new StorageError("UNEXPECTED", "The storage operation failed.") };
    /// <summary>
    /// Releases the lease so another process can take the base path, then disposes every semaphore
    /// created so far.
    /// </summary>
    public void Dispose() { ReleaseBasePathLease(); _initLock.Dispose(); foreach (var item in _locks.Values) item.Dispose(); foreach (var item in _scopeLocks.Values) item.Dispose(); }
    private void ReleaseBasePathLease()
    {
        _basePathLease?.Dispose();
        _basePathLease = null;
    }
    /// <summary>
    /// Returns null when ready; otherwise retries initialization and, if it still fails, returns
    /// the stored code and message, defaulting to PROVIDER_UNAVAILABLE.
    /// </summary>
    private async Task<ProviderOperationResult<T>?> Ready<T>(CancellationToken ct) { if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false); return _initialized ? null : Fail<T>(_initErrorCode ?? "PROVIDER_UNAVAILABLE", _initError ?? "The local storage arm is unavailable."); }
    /// <summary>
    /// Takes the base commit lock, when the base path is locked, under an already held scope lock;
    /// a cancelled or failed wait releases the scope lock before it rethrows.
    /// </summary>
    private async Task<SemaphoreSlim?> WaitBaseCommitAsync(SemaphoreSlim scopeLock, CancellationToken ct) { var baseCommit = _basePathLease?.Commit; if (baseCommit is not null) try { await baseCommit.WaitAsync(ct).ConfigureAwait(false); } catch { scopeLock.Release(); throw; } return baseCommit; }
    private static ProviderOperationResult<T> Fail<T>(string code, string message) => ProviderOperationResult<T>.Failure(new StorageError(code, message));
    private static StorageError UnsupportedEncryptionPlacement() => new("INVALID_REQUEST", "The requested encryption-at-rest placement is unavailable on this provider arm.");
    private static StorageError EncryptedMultipartNotOnNeutralContract() => new("INVALID_REQUEST", "Multipart upload through the neutral storage contract cannot guarantee encryption at rest on this arm; the operation is denied.");
    /// <summary>
    /// Returns null only when the bucket directory and a parseable bucket.json exist and the arm
    /// encrypts; the plaintext arm gets the encryption placement denial for every write.
    /// </summary>
    private async Task<StorageError?> CheckWritableBucketAsync(string bucketDir, CancellationToken ct)
    {
        if (!Directory.Exists(bucketDir)) return new("TENANT_ACCESS_DENIED", "The requested resource is not accessible in this scope.");
        var meta = Path.Combine(bucketDir, "bucket.json"); if (!File.Exists(meta)) return new("TENANT_ACCESS_DENIED", "The requested resource is not accessible in this scope.");
        try { await ReadJson<Bucket>(meta, ct).ConfigureAwait(false); return _encrypt ? null : UnsupportedEncryptionPlacement(); } catch (Exception ex) { return MapError(ex); }
    }
    /// <summary>
    /// GetOrAdd may build a semaphore that loses a race and is discarded, but every caller receives
    /// the single stored instance.
    /// </summary>
    private SemaphoreSlim Lock(string path) => _locks.GetOrAdd(path, _ => new(1, 1));
    private SemaphoreSlim ScopeLock(StorageScope scope) => _scopeLocks.GetOrAdd(scope.Identity, _ => new(1, 1));
    /// <summary>
    /// The scope identity is hashed, so caller-supplied identity text never becomes a path segment.
    /// </summary>
    private string ScopeDir(StorageScope scope) => Path.Combine(_basePath, "scopes", Digest(scope.Identity));
    private string BucketDir(StorageScope scope, string bucket) => Path.Combine(ScopeDir(scope), "buckets", bucket);
    /// <summary>
    /// Keys map onto nested directories by turning '/' into the platform separator; ValidateKey has
    /// already ruled out empty, '.' and '..' segments.
    /// </summary>
    private string ObjectPath(StorageScope scope, string bucket, string key) => Path.Combine(BucketDir(scope, bucket), "objects", key.Replace('/', Path.DirectorySeparatorChar));
    /// <summary>
    /// Metadata and envelopes live in parallel trees keyed the same way with a .json suffix, so
    /// they never mix with payload files under objects.
    /// </summary>
    private string MetaPath(StorageScope scope, string bucket, string key) => Path.Combine(BucketDir(scope, bucket), "objectmeta", key.Replace('/', Path.DirectorySeparatorChar) + ".json");
    private string EnvelopePath(StorageScope scope, string bucket, string key) => Path.Combine(BucketDir(scope, bucket), "payloadenvelopes", key.Replace('/', Path.DirectorySeparatorChar) + ".json");
    // Root of the default payload part store used by encrypted multipart uploads.
    private string PayloadStagingRoot => Path.Combine(_basePath, "payload-staging");
    /// <summary>
    /// Per-upload staging for the generic multipart path, inside the bucket tree but outside
    /// objects, so staged parts are not counted by Usage.
    /// </summary>
    private string StageDir(StorageScope scope, string bucket, string uploadId) => Path.Combine(BucketDir(scope, bucket), "staging", uploadId);
    /// <summary>
    /// Access key records are global to the base path, not per scope; the stored ScopeIdentity ties
    /// each to its scope.
    /// </summary>
    private string KeyPath(string id) => Path.Combine(_basePath, "accesskeys", id + ".json");
    // Unique per-bucket payload staging: two concurrent puts to the same key never
    // share one temp file.
    private string TempPath(string bucketDir)
    {
        var dir = Path.Combine(bucketDir, "tmp");
        EnsurePrivateDirectory(dir);
        return Path.Combine(dir, $"payload-{Guid.NewGuid():N}.dravonix-tmp");
    }
    private static string NewAccessKeyId() => $"ak-{Guid.NewGuid():N}";
    /// <summary>
    /// Lowercase first 24 hex characters of SHA-256 over the UTF-8 bytes, that is 96 bits; used for
    /// scope directory names and log fields.
    /// </summary>
    private static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..24].ToLowerInvariant();
    private static void EnsurePrivateDirectory(string path) { Directory.CreateDirectory(path); ApplyPrivatePermissions(path, true); }
    /// <summary>
    /// Skips missing paths and Windows hosts; elsewhere sets owner-only mode 0700 for directories
    /// and 0600 for files.
    /// </summary>
    private static void ApplyPrivatePermissions(string path, bool isDirectory)
    {
        if (OperatingSystem.IsWindows()) return;
        if (isDirectory ? !Directory.Exists(path) : !File.Exists(path)) return;
        File.SetUnixFileMode(path, isDirectory ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute : UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    /// <summary>
    /// Best-effort file removal: absence and any exception are ignored, and directories are never
    /// removed.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// Matches the 32-hex-digit upload ids minted from GUIDs in format N.
    /// </summary>
    private static bool ValidOpaqueId(string? id) => !string.IsNullOrWhiteSpace(id) && id.Length == 32 && id.All(Uri.IsHexDigit);
    /// <summary>
    /// Matches ids from NewAccessKeyId: "ak-" followed by 32 hex digits, 35 characters in all; any
    /// other id is reported as not found before the disk is touched.
    /// </summary>
    private static bool ValidKeyId(string? id) => !string.IsNullOrWhiteSpace(id) && id.Length == 35 && id.StartsWith("ak-", StringComparison.Ordinal) && id[3..].All(Uri.IsHexDigit);
    /// <summary>
    /// Example: "logs-2" passes; "ab", "-logs", "Logs" and "logs_1" all throw ArgumentException,
    /// which MapError turns into INVALID_REQUEST.
    /// </summary>
    private static void ValidateBucket(string bucket) { if (string.IsNullOrWhiteSpace(bucket) || bucket.Length is < 3 or > 63 || bucket.Any(x => !(char.IsLower(x) || char.IsDigit(x) || x == '-')) || bucket.StartsWith('-') || bucket.EndsWith('-')) throw new ArgumentException("Invalid bucket id.", nameof(bucket)); }
    /// <summary>
    /// Up to 1024 characters, no NUL, not rooted, not under the reserved prefix, and no empty, "."
    /// or ".." segment between '/' or platform separators, which also rules out leading, trailing
    /// and doubled separators.
    /// </summary>
    private static void ValidateKey(string key) { if (string.IsNullOrWhiteSpace(key) || key.Length > 1024 || key.Contains('\0') || key.StartsWith("__dravonix_meta__/", StringComparison.Ordinal) || Path.IsPathRooted(key) || key.Split('/', Path.DirectorySeparatorChar).Any(x => x is "" or "." or "..")) throw new ArgumentException("Invalid object key.", nameof(key)); }
    /// <summary>
    /// Exact ordinal match against the configured region; with no region configured every value is
    /// rejected.
    /// </summary>
    private void ValidateRegion(string region) { if (_physicalRegion is null || !string.Equals(_physicalRegion, region, StringComparison.Ordinal)) throw new RegionNotSupportedException(); }
    /// <summary>
    /// Example with zones {a: z1, b: z1, c: z2} and region a: RegionLocked allows only a as a
    /// destination; ComplianceZone allows a or b and rejects c or any unregistered region. Other
    /// constraints pass without checks.
    /// </summary>
    private StorageError? CheckResidency(DataResidencyConstraint constraint, string region, IReadOnlyList<string> destinations) { if (constraint == DataResidencyConstraint.RegionLocked && destinations.Any(x => x != region)) return new StorageError("RESIDENCY_VIOLATION", "Region-locked placement cannot leave its region."); if (constraint == DataResidencyConstraint.ComplianceZone) { if (!_zones.TryGetValue(region, out var zone) || destinations.Any(x => !_zones.TryGetValue(x, out var other) || other != zone)) return new StorageError("RESIDENCY_VIOLATION", "Compliance-zone placement cannot be verified."); } return null; }
    /// <summary>
    /// No MaxStorageBytes means writes are unbounded and a negative cap refuses every write;
    /// otherwise current scope usage plus delta must not exceed the cap, and a refusal carries a
    /// one-minute value. A shrinking overwrite gives a negative delta that lowers the total.
    /// </summary>
    private StorageError? CheckQuota(StorageScope scope, long delta) { if (_capacity.MaxStorageBytes is null) return null; if (_capacity.MaxStorageBytes is not { } max || max < 0) return new("QUOTA_EXCEEDED", "Local storage capacity is not configured for writes."); return Usage(scope) + delta <= max ? null : new("QUOTA_EXCEEDED", "Local storage capacity exceeded.", TimeSpan.FromMinutes(1)); }
    /// <summary>
    /// Recomputed by walking the disk on every quota check, so it sees exactly the committed
    /// payload files at the cost of a full scan of the scope.
    /// </summary>
    private long Usage(StorageScope scope)
    {
        var root = Path.Combine(ScopeDir(scope), "buckets");
        if (!Directory.Exists(root)) return 0;
        // Objects directory only. Payload part staging lives outside the bucket
        // tree and per-upload multipart staging is reclaimed on complete/abort.
        return Directory.EnumerateDirectories(root).SelectMany(bucket => Directory.Exists(Path.Combine(bucket, "objects")) ? Directory.EnumerateFiles(Path.Combine(bucket, "objects"), "*", SearchOption.AllDirectories) : Array.Empty<string>()).Sum(payload => new FileInfo(payload).Length);
    }
    /// <summary>
    /// CreateNew makes an existing path throw instead of being overwritten; because the limit check
    /// precedes each write, no byte past the limit reaches the file.
    /// </summary>
    private async Task<long> CopyLimited(Stream source, string path, CancellationToken ct, long? limit = null)
    {
        long total = 0; await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true); var buffer = new byte[81920]; int n;
        while ((n = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0) { total += n; if (limit is { } max && total > max) throw new ObjectTooLargeException(); await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false); }
        // Flush(true) pushes the data through to the device before the caller renames the file
        // into place.
        await output.FlushAsync(ct).ConfigureAwait(false); output.Flush(true); ApplyPrivatePermissions(path, false); return total;
    }
    /// <summary>
    /// Quoted lowercase first 32 hex characters of the SHA-256 of the file content; on the
    /// encrypted arm it is taken over the ciphertext.
    /// </summary>
    private static string Etag(string path) { using var sha = SHA256.Create(); using var input = File.OpenRead(path); return "\"" + Convert.ToHexString(sha.ComputeHash(input))[..32].ToLowerInvariant() + "\""; }
    /// <summary>
    /// Reported size prefers the plaintext length from metadata, so encrypted objects show their
    /// logical size rather than the ciphertext file size.
    /// </summary>
    private static StorageObject ToObject(string bucket, string key, string path, ObjectMeta meta) => new() { BucketId = bucket, ObjectKey = key, Size = meta.PlaintextLength ?? new FileInfo(path).Length, ETag = meta.ETag, Tier = meta.Tier, LastModified = meta.LastModified, Metadata = meta.Metadata };
    /// <summary>
    /// Without a metadata file the tag is computed from the payload and the time taken from its
    /// last write, with Encrypted false and no plaintext length.
    /// </summary>
    private async Task<ObjectMeta> ReadMeta(StorageScope scope, string bucket, string key, string payload, CancellationToken ct) { var path = MetaPath(scope, bucket, key); return File.Exists(path) ? await ReadJson<ObjectMeta>(path, ct).ConfigureAwait(false) : new() { ETag = Etag(payload), LastModified = File.GetLastWriteTimeUtc(payload) }; }

    /// <summary>Provider-local encrypted multipart upload. Every part is encrypted as it is uploaded;
    /// the object is committed with its envelope before the visible metadata, so an unfinished
    /// upload leaves no visible object.</summary>
    public sealed class EncryptedMultipartUpload : IAsyncDisposable
    {
        private readonly LocalStorageProvider _owner;
        private readonly StorageProviderContext _context;
        private readonly string _bucket;
        private readonly string _key;
        private readonly StorageTier? _tier;
        private readonly IReadOnlyDictionary<string, string> _metadata;
        /// <summary>
        /// Holds the per-part encryption state; every member forwards to it except CompleteAsync,
        /// which goes back through the owner for locking, quota and commit.
        /// </summary>
        private readonly PayloadMultipartUpload _upload;

        internal EncryptedMultipartUpload(LocalStorageProvider owner, StorageProviderContext context, string bucket, string key, StorageTier? tier, IReadOnlyDictionary<string, string> metadata, PayloadMultipartUpload upload)
        {
            _owner = owner;
            _context = context;
            _bucket = bucket;
            _key = key;
            _tier = tier;
            _metadata = metadata;
            _upload = upload;
        }

        public string UploadId => _upload.UploadId;
        public Task<PayloadPartManifest> EncryptPartAsync(int partNumber, Stream plaintext, long plaintextLength, CancellationToken ct = default) => _upload.EncryptPartAsync(partNumber, plaintext, plaintextLength, ct);
        public Task<ProviderOperationResult<CompleteMultipartUploadResult>> CompleteAsync(IReadOnlyList<PayloadPartRef> submitted, CancellationToken ct = default) => _owner.CompleteEncryptedMultipartAsync(_context, _bucket, _key, _tier, _metadata, _upload, submitted, ct);
        public Task AbortAsync(CancellationToken ct = default) => _upload.AbortAsync(ct);
        public ValueTask DisposeAsync() => _upload.DisposeAsync();
    }

    /// <summary>Provider-local encrypted multipart admission. Declare length and part size before opening the upload.</summary>
    public async Task<ProviderOperationResult<EncryptedMultipartUpload>> CreateEncryptedMultipartUploadAsync(StorageProviderContext c, string bucket, string key, long declaredLength, long partSizeBytes, MultipartUploadOptions? options = null, uint? generation = null, CancellationToken ct = default)
    {
        if (await Ready<EncryptedMultipartUpload>(ct) is { } not) return not;
        try
        {
            ValidateBucket(bucket); ValidateKey(key);
            // Encrypted multipart exists only on an encrypted arm; the plaintext arm uses the
            // generic multipart methods.
            if (!_encrypt) return ProviderOperationResult<EncryptedMultipartUpload>.Failure(UnsupportedEncryptionPlacement());
            if (await CheckWritableBucketAsync(BucketDir(c.Scope, bucket), ct).ConfigureAwait(false) is { } denied) return ProviderOperationResult<EncryptedMultipartUpload>.Failure(denied);
            // The generation is the caller's value when given; otherwise 1 for a new object or the
            // successor of the stored envelope's generation.
            var existingEnvelope = await ReadEnvelopeAsync(c.Scope, bucket, key, ct).ConfigureAwait(false);
            var newGeneration = generation ?? (existingEnvelope is null ? 1u : PayloadGeneration.Next(existingEnvelope.Generation));
            // Without an injected part store, parts go to a file store under the base path's
            // payload-staging tree, outside the bucket trees that Usage counts.
            var store = _partStore ?? new FilePayloadPartStore(PayloadStagingRoot);
            var upload = new PayloadMultipartUpload(_seam!, c.Scope, PhysicalRegion!, PayloadObjectIdentity.Create(c.Scope, bucket, key), newGeneration, declaredLength, partSizeBytes, store);
            return ProviderOperationResult<EncryptedMultipartUpload>.Success(new EncryptedMultipartUpload(this, c, bucket, key, options?.Tier, options?.Metadata ?? new Dictionary<string, string>(StringComparer.Ordinal), upload));
        }
        catch (Exception ex) { return ProviderOperationResult<EncryptedMultipartUpload>.Failure(MapError(ex)); }
    }

    /// <summary>
    /// Same lock order and commit steps as an encrypted put, except that the ciphertext comes from
    /// the upload's assembled parts and the envelope from its completion.
    /// </summary>
    private async Task<ProviderOperationResult<CompleteMultipartUploadResult>> CompleteEncryptedMultipartAsync(
        StorageProviderContext c, string bucket, string key, StorageTier? tier, IReadOnlyDictionary<string, string> metadata, PayloadMultipartUpload upload, IReadOnlyList<PayloadPartRef> submitted, CancellationToken ct)
    {
        if (await Ready<CompleteMultipartUploadResult>(ct) is { } not) return not;
        try
        {
            // Bucket writability is rechecked at completion, since the bucket may have been
            // deleted after the upload was opened.
            ValidateBucket(bucket); ValidateKey(key);
            var bucketDir = BucketDir(c.Scope, bucket);
            if (await CheckWritableBucketAsync(bucketDir, ct).ConfigureAwait(false) is { } denied) return ProviderOperationResult<CompleteMultipartUploadResult>.Failure(denied);
            var target = ObjectPath(c.Scope, bucket, key);
            var objectLock = Lock(target);
            await objectLock.WaitAsync(ct).ConfigureAwait(false);
            var tmp = TempPath(bucketDir);
            try
            {
                PayloadEnvelope envelope;
                await using (var destination = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                {
                    // The upload writes the final ciphertext for the submitted parts into the tmp
                    // file and returns the envelope used for metadata and commit.
                    envelope = await upload.CompleteAsync(submitted, destination, ct).ConfigureAwait(false);
                    await destination.FlushAsync(ct).ConfigureAwait(false); destination.Flush(true);
                }
                ApplyPrivatePermissions(tmp, false);
                var scopeLock = ScopeLock(c.Scope);
                await scopeLock.WaitAsync(ct).ConfigureAwait(false);
                var baseCommit = await WaitBaseCommitAsync(scopeLock, ct).ConfigureAwait(false);
                try
                {
                    // Measured under the scope lock, so quota sees the size of the object actually
                    // being replaced.
                    var replaced = File.Exists(target) ? new FileInfo(target).Length : 0L;
                    if (CheckQuota(c.Scope, new FileInfo(tmp).Length - replaced) is { } full) return ProviderOperationResult<CompleteMultipartUploadResult>.Failure(full);
                    // PlaintextLength and Generation are copied from the envelope, which is what
                    // the read path requires them to match.
                    var meta = new ObjectMeta { ETag = Etag(tmp), Tier = tier ?? StorageTier.Standard, Metadata = metadata, LastModified = DateTimeOffset.UtcNow, Encrypted = true, PlaintextLength = envelope.CommittedLength, Generation = envelope.Generation };
                    await CommitEncryptedPayloadAndMetadata(c.Scope, bucket, key, tmp, meta, envelope, ct).ConfigureAwait(false);
                }
                finally { baseCommit?.Release(); scopeLock.Release(); }
                var current = await ReadMeta(c.Scope, bucket, key, target, ct).ConfigureAwait(false);
                return ProviderOperationResult<CompleteMultipartUploadResult>.Success(new() { Object = ToObject(bucket, key, target, current) });
            }
            finally { TryDelete(tmp); objectLock.Release(); }
        }
        catch (Exception ex) { return ProviderOperationResult<CompleteMultipartUploadResult>.Failure(MapError(ex)); }
    }

    /// <summary>Encrypts the plaintext into a staged tmp file, returning the staged ciphertext length
    /// (the quota byte count), the committed metadata (ETag of the ciphertext, plaintext length,
    /// generation) and the envelope.</summary>
    private async Task<(long TotalLength, ObjectMeta Metadata, PayloadEnvelope Envelope)> EncryptToTempAsync(StorageScope scope, string bucket, string key, string tmp, Stream content, PutObjectOptions o, StorageTier defaultTier, CancellationToken ct)
    {
        // Encryption needs the plaintext length before writing, so only seekable streams are
        // accepted and the length counts from the current position. Example: a 100-byte stream at
        // position 40 encrypts 60 bytes.
        if (!content.CanSeek) throw new ArgumentException("A seekable plaintext stream with a known length is required for encrypted writes.");
        var plaintextLength = content.Length - content.Position;
        if (plaintextLength < 0) throw new ArgumentException("The plaintext stream length is unknown.");
        var existingEnvelope = await ReadEnvelopeAsync(scope, bucket, key, ct).ConfigureAwait(false);
        // Each overwrite advances the generation from the stored envelope, and the read path
        // compares it between metadata and envelope.
        var generation = existingEnvelope is null ? 1u : PayloadGeneration.Next(existingEnvelope.Generation);
        PayloadEnvelope envelope;
        await using (var destination = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
        {
            envelope = await PayloadCiphertextWriter.EncryptAsync(
                _seam!, scope, PhysicalRegion!,
                PayloadObjectIdentity.Create(scope, bucket, key),
                generation, plaintextLength, content, destination, ct: ct).ConfigureAwait(false);
            await destination.FlushAsync(ct).ConfigureAwait(false); destination.Flush(true);
        }
        ApplyPrivatePermissions(tmp, false);
        var metadata = new ObjectMeta { ETag = Etag(tmp), Tier = defaultTier, Metadata = o.Metadata, LastModified = DateTimeOffset.UtcNow, Encrypted = true, PlaintextLength = plaintextLength, Generation = generation };
        // The returned length is the ciphertext file size, which the caller uses for the quota
        // delta.
        return (new FileInfo(tmp).Length, metadata, envelope);
    }

    /// <summary>
    /// Null when no envelope file exists; a malformed file throws from the deserializer.
    /// </summary>
    private async Task<PayloadEnvelope?> ReadEnvelopeAsync(StorageScope scope, string bucket, string key, CancellationToken ct)
    {
        var path = EnvelopePath(scope, bucket, key);
        if (!File.Exists(path)) return null;
        await using var input = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<PayloadEnvelope>(input, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>Staged commit (destination locked by the caller) for the encrypted write path: the
    /// previous ciphertext and envelope are backed up and restored on failure so a failed overwrite
    /// never leaves a visible ciphertext without its envelope.</summary>
    private async Task CommitEncryptedPayloadAndMetadata(StorageScope scope, string bucket, string key, string tmp, ObjectMeta meta, PayloadEnvelope envelope, CancellationToken ct)
    {
        var target = ObjectPath(scope, bucket, key);
        var envelopePath = EnvelopePath(scope, bucket, key);
        EnsurePrivateDirectory(Path.GetDirectoryName(target)!);
        // On overwrite the destination ciphertext and envelope are backed up first. A
        // mid-sequence failure restores them; success removes the backups only after every
        // commit step lands.
        var backupPayload = File.Exists(target) ? Path.Combine(Path.GetDirectoryName(tmp)!, $"backup-{Guid.NewGuid():N}.dravonix-tmp") : null;
        var backupEnvelope = File.Exists(envelopePath) ? envelopePath + $".bak-{Guid.NewGuid():N}" : null;
        try
        {
            // Old files are moved aside rather than copied, leaving the live names free for the
            // new files.
            if (backupPayload is not null) File.Move(target, backupPayload);
            if (backupEnvelope is not null) File.Move(envelopePath, backupEnvelope);
            // Payload first, then envelope, then metadata; callers hold the object lock across the
            // whole sequence, so locked readers see either the old set or the new one.
            File.Move(tmp, target, true);
            await AtomicJson(envelopePath, envelope, ct).ConfigureAwait(false);
            await AtomicJson(MetaPath(scope, bucket, key), meta, ct).ConfigureAwait(false);
            if (backupPayload is not null) TryDelete(backupPayload);
            if (backupEnvelope is not null) TryDelete(backupEnvelope);
        }
        catch
        {
            // Restore the pre-write ciphertext + envelope (if any) so a failed overwrite leaves
            // the prior generation intact and self-consistent.
            TryDelete(target);
            TryDelete(envelopePath);
            if (backupPayload is not null && File.Exists(backupPayload)) File.Move(backupPayload, target, true);
            if (backupEnvelope is not null && File.Exists(backupEnvelope)) File.Move(backupEnvelope, envelopePath, true);
            throw;
        }
    }
    /// <summary>
    /// Plaintext counterpart of the encrypted commit: any existing payload is moved aside, the
    /// staged file renamed into place and metadata written before the backup is dropped; on failure
    /// the new payload is removed and the backup restored before rethrowing.
    /// </summary>
    private async Task CommitPayloadAndMetadata(StorageScope scope, string bucket, string key, string tmp, ObjectMeta meta, CancellationToken ct)
    {
        var target = ObjectPath(scope, bucket, key); EnsurePrivateDirectory(Path.GetDirectoryName(target)!);
        // A process killed between the payload rename and the metadata write can leave
        // a new payload beside prior-generation metadata.
        var backup = File.Exists(target) ? Path.Combine(Path.GetDirectoryName(tmp)!, $"backup-{Guid.NewGuid():N}.dravonix-tmp") : null;
        try
        {
            if (backup is not null) File.Move(target, backup);
            File.Move(tmp, target, true);
            await AtomicJson(MetaPath(scope, bucket, key), meta, ct).ConfigureAwait(false);
            if (backup is not null) TryDelete(backup);
        }
        catch
        {
            TryDelete(target);
            if (backup is not null && File.Exists(backup)) File.Move(backup, target, true);
            throw;
        }
    }
    /// <summary>
    /// Writes a bucket-level JSON document under meta after checking that the bucket directory
    /// exists in this scope.
    /// </summary>
    private async Task<ProviderOperationResult<bool>> PutJson<T>(StorageProviderContext c, string bucket, string name, T value, CancellationToken ct) { if (await Ready<bool>(ct) is { } not) return not; try { ValidateBucket(bucket); if (!Directory.Exists(BucketDir(c.Scope, bucket))) return Fail<bool>("TENANT_ACCESS_DENIED", "The requested resource is not accessible in this scope."); await AtomicJson(Path.Combine(BucketDir(c.Scope, bucket), "meta", name), value, ct).ConfigureAwait(false); return ProviderOperationResult<bool>.Success(true); } catch (Exception ex) { return ProviderOperationResult<bool>.Failure(MapError(ex)); } }
    /// <summary>
    /// A missing document yields the supplied fallback as success, so absence and an empty default
    /// look the same to callers.
    /// </summary>
    private async Task<ProviderOperationResult<T>> GetJson<T>(StorageProviderContext c, string bucket, string name, T fallback, CancellationToken ct) { if (await Ready<T>(ct) is { } not) return not; try { ValidateBucket(bucket); var path = Path.Combine(BucketDir(c.Scope, bucket), "meta", name); return ProviderOperationResult<T>.Success(File.Exists(path) ? await ReadJson<T>(path, ct).ConfigureAwait(false) : fallback); } catch (Exception ex) { return ProviderOperationResult<T>.Failure(MapError(ex)); } }
    /// <summary>
    /// Serializes to a unique sibling tmp file and renames it over the target, so readers see the
    /// old or the new document, never a partial one; the finally removes the tmp only when the
    /// rename did not happen.
    /// </summary>
    private static async Task AtomicJson<T>(string path, T value, CancellationToken ct) { EnsurePrivateDirectory(Path.GetDirectoryName(path)!); var tmp = path + $".dravonix-tmp-{Guid.NewGuid():N}"; try { await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(value), ct).ConfigureAwait(false); ApplyPrivatePermissions(tmp, false); File.Move(tmp, path, true); ApplyPrivatePermissions(path, false); } finally { TryDelete(tmp); } }
    /// <summary>
    /// Opens, deserializes and disposes the file; any I/O or JSON error propagates to the caller's
    /// catch.
    /// </summary>
    private static async Task<T> ReadJson<T>(string path, CancellationToken ct) { await using var input = File.OpenRead(path); return (await JsonSerializer.DeserializeAsync<T>(input, cancellationToken: ct).ConfigureAwait(false))!; }
    /// <summary>
    /// Generates a fresh 32-byte secret returned once to the caller and persists only its salt and
    /// digest with scope and application; both creation and rotation use it.
    /// </summary>
    private async Task<ProviderOperationResult<AccessKeySecret>> KeyChange(StorageProviderContext c, string id, string? path, string application)
    {
        EnsurePrivateDirectory(Path.Combine(_basePath, "accesskeys"));
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var salt = RandomNumberGenerator.GetBytes(16);
        // Only a salted SHA-256 digest of the random secret is stored at rest.
        var digest = Convert.ToHexString(SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(secret)).ToArray()));
        // Written with CancellationToken.None, so caller cancellation cannot stop the record write
        // once the secret has been generated.
        await AtomicJson(path ?? KeyPath(id), new KeyMeta { AccessKeyId = id, ScopeIdentity = c.Scope.Identity, Application = application, Salt = Convert.ToBase64String(salt), Digest = digest }, CancellationToken.None).ConfigureAwait(false);
        return ProviderOperationResult<AccessKeySecret>.Success(new() { AccessKeyId = id, Secret = secret });
    }
    /// <summary>
    /// Accepts a handle only when its id is 32 hex digits, bucket and key validate, the staging
    /// path stays under the bucket's staging root and the manifest matches scope, id, bucket and
    /// key; every other case, including any exception, gives false.
    /// </summary>
    private bool TryResolveMultipart(StorageProviderContext c, MultipartUploadHandle handle, out string stage, out MultipartMeta manifest)
    {
        stage = ""; manifest = null!;
        if (handle is null || !ValidOpaqueId(handle.UploadId)) return false;
        try
        {
            ValidateBucket(handle.BucketId); ValidateKey(handle.ObjectKey); stage = StageDir(c.Scope, handle.BucketId, handle.UploadId);
            var root = Path.Combine(BucketDir(c.Scope, handle.BucketId), "staging");
            if (!Path.GetFullPath(stage).StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
            var manifestPath = Path.Combine(stage, "manifest.json"); if (!File.Exists(manifestPath)) return false;
            // Read synchronously because a method with out parameters cannot be async.
            manifest = ReadJson<MultipartMeta>(manifestPath, CancellationToken.None).GetAwaiter().GetResult();
            return manifest.ScopeIdentity == c.Scope.Identity && manifest.Handle.UploadId == handle.UploadId && manifest.Handle.BucketId == handle.BucketId && manifest.Handle.ObjectKey == handle.ObjectKey;
        }
        catch { return false; }
    }
    /// <summary>Key boundary probe: a generated DEK round-trips through wrap+unwrap inside a
    /// throwaway probe scope, so initialization proves the boundary without provisioning key
    /// state for real scopes.</summary>
    private async Task VerifyKeyBoundaryAsync(CancellationToken ct)
    {
        // The probe key and the unwrapped copy are both zeroed in finally blocks whatever the
        // outcome; a mismatch throws PayloadKeySeamException, which makes initialization fail.
        var probeDek = RandomNumberGenerator.GetBytes(32);
        try
        {
            await _seam!.ProvisionOrResolveCurrentAsync(CapabilityProbeScope, PhysicalRegion!, ct).ConfigureAwait(false);
            var envelope = await _seam.WrapDekAsync(CapabilityProbeScope, PhysicalRegion!, probeDek, ct).ConfigureAwait(false);
            var unwrapped = await _seam.UnwrapDekAsync(CapabilityProbeScope, PhysicalRegion!, envelope.Key, envelope.Wrapped, ct).ConfigureAwait(false);
            try { if (!CryptographicOperations.FixedTimeEquals(unwrapped, probeDek)) throw new PayloadKeySeamException("The payload key boundary probe did not round-trip the DEK."); } finally { CryptographicOperations.ZeroMemory(unwrapped); }
        }
        finally { CryptographicOperations.ZeroMemory(probeDek); }
        // Reached only after a successful round trip; a throw above leaves the flag and the
        // capabilities unchanged.
        _keyBoundaryVerified = true;
        _capabilities = BuildCapabilities(true);
    }

    /// <summary>
    /// Per-object metadata sidecar; Encrypted, PlaintextLength and Generation are set only by
    /// encrypted writes and are checked against the envelope on read.
    /// </summary>
    private sealed class ObjectMeta { public StorageTier Tier { get; set; } public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(); public string ETag { get; set; } = ""; public DateTimeOffset LastModified { get; set; } public bool Encrypted { get; set; } public long? PlaintextLength { get; set; } public uint Generation { get; set; } }
    /// <summary>
    /// Generic multipart manifest saved at creation and matched by TryResolveMultipart on every
    /// later call.
    /// </summary>
    private sealed class MultipartMeta { public MultipartUploadHandle Handle { get; set; } = null!; public MultipartUploadOptions Options { get; set; } = null!; public string ScopeIdentity { get; set; } = ""; }
    private sealed class RegionNotSupportedException : Exception { }
    private sealed class ObjectTooLargeException : Exception { }
    /// <summary>
    /// Stored access key record: Salt is base64 and Digest is uppercase hex of SHA-256 over the
    /// salt followed by the secret bytes; the secret itself is not kept.
    /// </summary>
    private sealed class KeyMeta { public string AccessKeyId { get; set; } = ""; public string ScopeIdentity { get; set; } = ""; public string Application { get; set; } = ""; public string Salt { get; set; } = ""; public string Digest { get; set; } = ""; }

    /// <summary>
    /// Forward-only wrapper that stops returning data after a byte budget; each request is
    /// shortened to the remaining count, and Length reports what is still left rather than the
    /// original total.
    /// </summary>
    private sealed class BoundedReadStream : Stream
    {
        private readonly Stream _inner;
        private long _remaining;
        public BoundedReadStream(Stream inner, long remaining) { _inner = inner; _remaining = remaining; }
        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _remaining;
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        /// <summary>
        /// Example: remaining 5 and a 4096-byte request read at most 5 bytes; once remaining
        /// reaches 0, every read asks for zero bytes and returns 0, ending the stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { var n = _inner.Read(buffer, offset, (int)Math.Min(count, _remaining)); _remaining -= n; return n; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) { var n = await _inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _remaining)], cancellationToken).ConfigureAwait(false); _remaining -= n; return n; }
        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper disposes the inner stream, so the consumer of GetObjectAsync
        /// closes the underlying reader through it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
    }
}
