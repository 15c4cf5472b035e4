/*
 * Each test opens a fresh storage through the Storage helper and drives one job end to end,
 * asserting on returned results and, where needed, on the folder itself. Two private helpers shape
 * timing and side effects: HeldStream parks a put inside its read until the test lets it go, and
 * RecordingDispatcher logs or refuses replication dispatches. Client calls are expected to fail
 * through RefusedAsync. Provider calls instead return results whose Error and IsSuccess the tests
 * read directly.
 */
using System.Text;
using Dravonix.Sdk.ObjectStorage.Models;
using Dravonix.Sdk.ObjectStorage.Payload;
using Stubs;

namespace Dravonix.Sdk.ObjectStorage.Tests;

/// <summary>One test a job, through the provider and client as a caller joins them.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task InitializeAndPing()
    {
        using var storage = await Storage.OpenAsync();
        Assert.True((await storage.Client.PingAsync()).Healthy);
        Assert.True(storage.Provider.EncryptionEnabled);
        Assert.True(storage.Provider.PlacementAdmitted);

        // Region mars-1 must fail initialize with PROVIDER_UNAVAILABLE and leave no folder behind,
        // so the refusal has to come before anything is written to disk.
        var folder = Storage.NewFolder();
        using var unregistered = new LocalStorageProvider(folder, "mars-1", Storage.Zones, payloadKeySeam: new InMemoryPayloadKeyEnvelopeSeam());
        Assert.Equal("PROVIDER_UNAVAILABLE", (await unregistered.InitializeAsync()).Error?.Code);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task Buckets()
    {
        using var storage = await Storage.OpenAsync();
        var bucket = await storage.CreateBucketAsync();
        Assert.Equal((Storage.Bucket, Storage.Region, StorageTier.Standard), (bucket.BucketId, bucket.Region, bucket.DefaultTier));
        Assert.Equal(Storage.Bucket, Assert.Single(await storage.Client.ListBucketsAsync()).BucketId);
        await storage.Client.PutBucketReplicationAsync(Storage.Bucket, new ReplicationConfig { Mode = ReplicationMode.None });
        // A second create of the same bucket id in the same scope is a 409.
        await Storage.RefusedAsync("BUCKET_ALREADY_EXISTS", 409, () => storage.CreateBucketAsync());

        await storage.PutAsync("file", [1, 2, 3]);
        // The bucket is refused while "file" exists; deleting the object first lets the bucket go
        // and leaves the list empty.
        await Storage.RefusedAsync("BUCKET_NOT_EMPTY", 500, () => storage.Client.DeleteBucketAsync(Storage.Bucket));
        await storage.Client.DeleteObjectAsync(Storage.Bucket, "file");
        await storage.Client.DeleteBucketAsync(Storage.Bucket);
        Assert.Empty(await storage.Client.ListBucketsAsync());
    }

    [Fact]
    public async Task Objects()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        var data = Storage.Random(2_500_000);
        var put = await storage.PutAsync("docs/big.bin", data, new PutObjectOptions { Metadata = new Dictionary<string, string> { ["owner"] = "ops" } });
        Assert.Equal(data.Length, put.Object.Size);
        await storage.PutAsync("docs/small.txt", "old"u8.ToArray());
        await storage.PutAsync("other.txt", []);

        Assert.Equal(data, await storage.GetAsync("docs/big.bin"));
        // The end offset is inclusive: 1,048,570 to 1,048,590 is 21 bytes, hence the exclusive
        // slice end 1,048,591. The range straddles offset 1,048,576.
        Assert.Equal(data[1_048_570..1_048_591], await storage.GetAsync("docs/big.bin", 1_048_570, 1_048_590));
        var head = await storage.Client.HeadObjectAsync(Storage.Bucket, "docs/big.bin");
        Assert.Equal((2_500_000L, "ops"), (head.Size, head.Metadata["owner"]));
        var listed = await storage.Client.ListObjectsAsync(Storage.Bucket, new ListObjectsOptions { Prefix = "docs/" });
        // The prefix drops other.txt and the two docs keys come back in key order.
        Assert.Equal(["docs/big.bin", "docs/small.txt"], listed.Objects.Select(o => o.ObjectKey));
        // MaxKeys 1 caps the page at one of the three objects.
        Assert.Single((await storage.Client.ListObjectsAsync(Storage.Bucket, new ListObjectsOptions { MaxKeys = 1 })).Objects);

        // An overwrite must return the newer content. The following check shows that a zero-length
        // object reads back empty rather than failing.
        await storage.PutAsync("docs/small.txt", "newer"u8.ToArray());
        Assert.Equal("newer", Encoding.UTF8.GetString(await storage.GetAsync("docs/small.txt")));
        Assert.Empty(await storage.GetAsync("other.txt"));

        await storage.Client.DeleteObjectAsync(Storage.Bucket, "docs/big.bin");
        await Storage.RefusedAsync("NOT_FOUND", 404, () => storage.Client.GetObjectAsync(Storage.Bucket, "docs/big.bin"));
    }

    [Fact]
    public async Task EncryptedMultipart()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        var data = Storage.Random(2_000_000);
        // The 1,200,000 given at creation is the part size. Part 1 fills it and part 2 carries the
        // remaining 800,000, so the final part may be shorter.
        var upload = (await storage.Provider.CreateEncryptedMultipartUploadAsync(storage.Context, Storage.Bucket, "joined.bin", data.Length, 1_200_000)).Value!;
        var first = await upload.EncryptPartAsync(1, new MemoryStream(data[..1_200_000]), 1_200_000);
        var second = await upload.EncryptPartAsync(2, new MemoryStream(data[1_200_000..]), 800_000);
        // Completion names each part with the ETag its EncryptPartAsync result reported, in part
        // order.
        var completed = await upload.CompleteAsync([new PayloadPartRef(1, first.ETag), new PayloadPartRef(2, second.ETag)]);
        Assert.True(completed.IsSuccess);
        Assert.Equal(data.Length, completed.Value!.Object.Size);
        Assert.Equal(data, await storage.GetAsync("joined.bin"));
        // The range 1,100,000 to 1,300,000 crosses the part boundary at 1,200,000. It takes
        // 100,000 bytes from part 1 and 100,001 from part 2, 200,001 in all.
        Assert.Equal(data[1_100_000..1_300_001], await storage.GetAsync("joined.bin", 1_100_000, 1_300_000));

        var aborted = (await storage.Provider.CreateEncryptedMultipartUploadAsync(storage.Context, Storage.Bucket, "dropped.bin", 10, 10)).Value!;
        await aborted.EncryptPartAsync(1, new MemoryStream(new byte[10]), 10);
        await aborted.AbortAsync();
        // Abort must remove the staged parts, leaving payload-staging empty, and no object for the
        // key may appear.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(storage.Folder, "payload-staging")));
        await Storage.RefusedAsync("NOT_FOUND", 404, () => storage.Client.HeadObjectAsync(Storage.Bucket, "dropped.bin"));
    }

    [Fact]
    public async Task CancelledWaitOnTheBaseCommitLockReleasesTheScope()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        var other = new StorageProviderContext { Scope = new StorageScope("other", "app", "test") };
        // The same bucket id in a second scope gives a put that contends for the base commit lock
        // without touching the first scope's bucket.
        await storage.Provider.CreateBucketAsync(other, Storage.Bucket, new BucketCreateOptions { Region = Storage.Region });
        await storage.PutAsync("key", [1]);
        var upload = (await storage.Provider.CreateEncryptedMultipartUploadAsync(storage.Context, Storage.Bucket, "joined", 1, 1)).Value!;
        var part = await upload.EncryptPartAsync(1, new MemoryStream([1]), 1);
        Func<CancellationToken, Task>[] waits =
        [
            ct => storage.Provider.PutObjectAsync(storage.Context, Storage.Bucket, "key", new MemoryStream([2]), new PutObjectOptions(), ct),
            ct => storage.Provider.DeleteObjectAsync(storage.Context, Storage.Bucket, "key", ct),
            ct => upload.CompleteAsync([new PayloadPartRef(1, part.ETag)], ct),
        ];
        foreach (var wait in waits)
        {
            // A put in another scope holds the base commit lock until its plaintext is released.
            var held = new HeldStream();
            var holder = storage.Provider.PutObjectAsync(other, Storage.Bucket, "held", held, new PutObjectOptions());
            // Waiting for the first read makes sure the holder is inside its put, holding the
            // lock, before the contending call starts.
            await held.Reading.Task;
            // The token fires after 200 ms. The awaited call must then come back without throwing,
            // or the test fails here.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200))) await wait(cancel.Token);
            held.Release.SetResult();
            Assert.True((await holder).IsSuccess);
            // This put in the first scope must finish within 10 seconds, or WaitAsync throws
            // TimeoutException. That only succeeds if the cancelled waiter gave the scope back.
            await storage.PutAsync("key", [3]).WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task AccessKeys()
    {
        using var storage = await Storage.OpenAsync();
        var created = await storage.Client.CreateAccessKeyAsync();
        var rotated = await storage.Client.RotateAccessKeyAsync(created.AccessKeyId);
        Assert.Equal(created.AccessKeyId, rotated.AccessKeyId);
        // Rotation keeps the key id but issues a new secret. A second revoke of the same id is
        // then a 404.
        Assert.NotEqual(created.Secret, rotated.Secret);
        await storage.Client.RevokeAccessKeyAsync(created.AccessKeyId);
        await Storage.RefusedAsync("ACCESS_KEY_NOT_FOUND", 404, () => storage.Client.RevokeAccessKeyAsync(created.AccessKeyId));
    }

    [Fact]
    public async Task Info()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        await storage.PutAsync("a", new byte[10]);
        await storage.PutAsync("b", new byte[1_048_577]);
        var info = await storage.Client.InfoAsync();
        Assert.Equal((1L, 2L), (info.BucketCount, info.ObjectCount));
        // Stored bytes are the sealed sizes from PayloadFrameFormat.StoredSize for 10 and
        // 1,048,577 plaintext bytes, not their plaintext sum.
        Assert.Equal(PayloadFrameFormat.StoredSize(10) + PayloadFrameFormat.StoredSize(1_048_577), info.StoredBytes);
    }

    [Fact]
    public async Task ReplicationDispatch()
    {
        var dispatcher = new RecordingDispatcher();
        using (var storage = await Storage.OpenAsync(dispatcher: dispatcher))
        {
            await storage.CreateBucketAsync();
            await storage.PutAsync("key", [1]);
            // Creating the bucket dispatches nothing. The one put dispatches exactly once, with
            // source arm "local" and the scope identity.
            Assert.Equal((Storage.Bucket, "key", "local", Storage.Scope.Identity), Assert.Single(dispatcher.Calls));
        }

        using var failing = await Storage.OpenAsync(dispatcher: new RecordingDispatcher { Fail = true });
        await failing.CreateBucketAsync();
        // A dispatcher that throws must not fail the put, which still reports its 1-byte object.
        Assert.Equal(1, (await failing.PutAsync("key", [1])).Object.Size);
    }

    [Fact]
    public async Task Quota()
    {
        using var storage = await Storage.OpenAsync(capacity: new LocalStorageCapacitySettings { MaxStorageBytes = 200 });
        await storage.CreateBucketAsync();
        await storage.PutAsync("fits", new byte[10]);
        // With MaxStorageBytes 200 the 10-byte object fits but the 100-byte one is refused with
        // 429. The refusal carries a RetryAfter hint, and the refused key must not exist
        // afterwards.
        var error = await Storage.RefusedAsync("QUOTA_EXCEEDED", 429, () => storage.PutAsync("too-big", new byte[100]));
        Assert.NotNull(error.RetryAfter);
        await Storage.RefusedAsync("NOT_FOUND", 404, () => storage.Client.HeadObjectAsync(Storage.Bucket, "too-big"));
    }

    [Fact]
    public async Task BasePathLock()
    {
        var folder = Storage.NewFolder();
        Directory.CreateDirectory(folder);
        var marker = Path.Combine(folder, ".dravonix-arm.lock");
        var variant = folder.Replace("dravonix-test-", "Dravonix-Test-");
        try
        {
            // Pid 1 is always a live process; int.MaxValue is never one.
            await File.WriteAllTextAsync(marker, "1\n");
            using (var contended = new LocalStorageProvider(folder, Storage.Region, Storage.Zones, payloadKeySeam: new InMemoryPayloadKeyEnvelopeSeam()))
            {
                Assert.Equal("STORAGE_LOCK_CONTENDED", (await contended.InitializeAsync()).Error?.Code);
                // A contended lease refuses later calls too, and the refused access-key call must
                // not create the accesskeys folder.
                Assert.Equal("STORAGE_LOCK_CONTENDED", (await contended.CreateAccessKeyAsync(new StorageProviderContext { Scope = Storage.Scope }, null)).Error?.Code);
                Assert.False(Directory.Exists(Path.Combine(folder, "accesskeys")));
            }

            await File.WriteAllTextAsync(marker, $"{int.MaxValue}\n");
            using var reclaimed = new LocalStorageProvider(folder, Storage.Region, Storage.Zones, payloadKeySeam: new InMemoryPayloadKeyEnvelopeSeam());
            Assert.True((await reclaimed.InitializeAsync()).IsSuccess);
            // A marker naming a dead pid is taken over and rewritten with this process's id.
            Assert.StartsWith($"{Environment.ProcessId}\n", await File.ReadAllTextAsync(marker));

            // A spelling that differs only in case, linked as a case-insensitive file system
            // resolves it, shares the live lease, so releasing it keeps the marker.
            Directory.CreateSymbolicLink(variant, folder);
            using (var shared = new LocalStorageProvider(variant, Storage.Region, Storage.Zones, payloadKeySeam: new InMemoryPayloadKeyEnvelopeSeam()))
            {
                Assert.True((await shared.InitializeAsync()).IsSuccess);
            }

            // The marker survives because the shared provider's disposal does not end the lease
            // the reclaiming provider still holds.
            Assert.True(File.Exists(marker));
        }
        finally
        {
            // File.Delete does not throw when the link was never created, so this cleanup also
            // runs after an early failure.
            File.Delete(variant);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A one-byte stream whose async read blocks until the test lets it go, so the put reading it
    /// keeps its lock meanwhile.
    /// </summary>
    private sealed class HeldStream() : MemoryStream(new byte[] { 1 })
    {
        // RunContinuationsAsynchronously keeps SetResult from running the awaiting provider or
        // test code inline on the caller's thread.
        public TaskCompletionSource Reading { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // TrySetResult, since later reads after the release call this again on an already
            // finished source.
            Reading.TrySetResult();
            await Release.Task;
            return await base.ReadAsync(buffer, cancellationToken);
        }
    }

    private sealed class RecordingDispatcher : IStorageReplicationDispatcher
    {
        public List<(string, string, string, string)> Calls { get; } = [];

        public bool Fail { get; init; }

        public Task DispatchAsync(string bucketId, string objectKey, string sourceArmId, StorageScope scope, CancellationToken cancellationToken = default)
        {
            // The throw comes before recording, so a failing dispatcher logs no calls.
            if (Fail) throw new InvalidOperationException("The replication peer is unreachable.");
            Calls.Add((bucketId, objectKey, sourceArmId, scope.Identity));
            return Task.CompletedTask;
        }
    }
}
