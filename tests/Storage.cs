/*
 * Gives each test an initialized LocalStorageProvider on a fresh temporary folder, plus an
 * ObjectStorageClient bound to one fixed scope, region and zone map. Helpers create the default
 * bucket, put and get whole or ranged objects, locate stored files on disk for tamper tests, and
 * assert SDK errors by code and status. Dispose disposes the provider and then deletes its folder.
 */
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.ObjectStorage.Models;
using Stubs;

namespace Dravonix.Sdk.ObjectStorage.Tests;

/// <summary>A provider on its own temporary folder, initialized, with a client over it.</summary>
internal sealed class Storage : IDisposable
{
    public const string Region = "eu-1";
    public const string Bucket = "bucket-a";
    /// <summary>
    /// Maps regions to zones: eu-1 and eu-2 share EU and us-1 is in US, which gives tests both a
    /// same-zone region and a cross-zone region.
    /// </summary>
    public static readonly Dictionary<string, string> Zones = new() { [Region] = "EU", ["eu-2"] = "EU", ["us-1"] = "US" };
    public static readonly StorageScope Scope = new("tenant", "app", "test");

    private Storage(string folder, LocalStorageProvider provider, ObjectStorageClient client)
    {
        Folder = folder;
        Provider = provider;
        Client = client;
    }

    public string Folder { get; }

    public LocalStorageProvider Provider { get; }

    public ObjectStorageClient Client { get; }

    /// <summary>
    /// Builds a new context on each access.
    /// </summary>
    public StorageProviderContext Context => new() { Scope = Scope };

    public static string NewFolder() => Path.Combine(Path.GetTempPath(), $"dravonix-test-{Guid.NewGuid():N}");

    public static async Task<Storage> OpenAsync(bool encrypted = true, LocalStorageCapacitySettings? capacity = null, IStorageReplicationDispatcher? dispatcher = null)
    {
        var folder = NewFolder();
        // Encryption is on by default through an in-memory key seam; with encrypted false the
        // provider gets no seam.
        var provider = new LocalStorageProvider(folder, Region, Zones, capacitySettings: capacity, payloadKeySeam: encrypted ? new InMemoryPayloadKeyEnvelopeSeam() : null);
        // The test fails here if initialization reports failure, before any client is built.
        Assert.True((await provider.InitializeAsync()).IsSuccess);
        return new Storage(folder, provider, new ObjectStorageClient(provider, new FixedStorageScopeResolver(Scope), Zones, dispatcher));
    }

    public Task<Bucket> CreateBucketAsync(string bucket = Bucket) => Client.CreateBucketAsync(bucket, new BucketCreateOptions { Region = Region });

    public Task<PutObjectResult> PutAsync(string key, byte[] data, PutObjectOptions? options = null) => Client.PutObjectAsync(Bucket, key, new MemoryStream(data), options);

    public async Task<byte[]> GetAsync(string key, long? start = null, long? end = null)
    {
        var result = await Client.GetObjectAsync(Bucket, key, new GetObjectOptions { RangeStart = start, RangeEnd = end });
        using var content = result.Content;
        using var copy = new MemoryStream();
        await content.CopyToAsync(copy);
        // The number of bytes actually read must equal the size reported on the result, for ranged
        // reads too.
        Assert.Equal(copy.Length, result.Object.Size);
        return copy.ToArray();
    }

    /// <summary>The stored file of a key under the bucket's tree named by <paramref name="tree"/>.</summary>
    public string StoredPath(string tree, string file) => Directory.EnumerateFiles(Folder, file, SearchOption.AllDirectories).Single(p => p.Contains($"{Path.DirectorySeparatorChar}{tree}{Path.DirectorySeparatorChar}"));

    public static byte[] Random(int length)
    {
        var data = new byte[length];
        // Uses the shared non-cryptographic generator, since the bytes are only test content.
        System.Random.Shared.NextBytes(data);
        return data;
    }

    /// <summary>
    /// Both the code and the HTTP status must match, and the exception is returned so that callers
    /// can inspect it further.
    /// </summary>
    public static async Task<DravonixSdkException> RefusedAsync(string code, int status, Func<Task> call)
    {
        var error = await Assert.ThrowsAsync<DravonixSdkException>(call);
        Assert.Equal((code, status), (error.Code, error.StatusCode));
        return error;
    }

    public void Dispose()
    {
        Provider.Dispose();
        Directory.Delete(Folder, true);
    }
}
