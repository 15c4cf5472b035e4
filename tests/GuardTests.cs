/*
 * Each test opens a fresh storage through the Storage helper and sets up only what its check
 * needs. It then expects RefusedAsync to report the named error code and status. The expected
 * statuses split into 400 for malformed requests, 403 and 422 for refusals of policy, and one 400
 * for a region the provider does not serve.
 */
using Dravonix.Sdk.ObjectStorage.Models;

namespace Dravonix.Sdk.ObjectStorage.Tests;

/// <summary>The client's request checks, each refused before the provider is reached.</summary>
public sealed class GuardTests
{
    [Fact]
    public async Task BucketIdGrammar()
    {
        using var storage = await Storage.OpenAsync();
        // An id with capitals and an underscore is refused, while the lowercase, hyphenated "a-b"
        // is accepted.
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.CreateBucketAsync("Bucket_A"));
        await storage.CreateBucketAsync("a-b");
    }

    [Fact]
    public async Task ReservedMetadataNamespace()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        // Keys under the reserved prefix are refused for writing, and the prefix is also refused
        // as a list filter.
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.PutAsync("__dravonix_meta__/index", [1]));
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.Client.ListObjectsAsync(Storage.Bucket, new ListObjectsOptions { Prefix = "__dravonix_meta__" }));
    }

    [Fact]
    public async Task InvertedRange()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        await storage.PutAsync("key", new byte[10]);
        // Start 5 after end 4 is refused even though both lie inside the 10-byte object.
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.GetAsync("key", 5, 4));
    }

    [Fact]
    public async Task MaxKeysBounds()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        // Both 0 and 1001 are refused; JobTests lists with MaxKeys 1 successfully.
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.Client.ListObjectsAsync(Storage.Bucket, new ListObjectsOptions { MaxKeys = 0 }));
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.Client.ListObjectsAsync(Storage.Bucket, new ListObjectsOptions { MaxKeys = 1001 }));
    }

    [Fact]
    public async Task UnsupportedRegion()
    {
        using var storage = await Storage.OpenAsync();
        await Storage.RefusedAsync("REGION_NOT_SUPPORTED", 400, () => storage.Client.CreateBucketAsync(Storage.Bucket, new BucketCreateOptions { Region = "us-1" }));
    }

    [Fact]
    public async Task Residency()
    {
        using var storage = await Storage.OpenAsync();
        // RegionLocked refuses any destination region at all. ComplianceZone refuses a destination
        // outside the bucket region's zone.
        await Storage.RefusedAsync("RESIDENCY_VIOLATION", 422, () => storage.Client.CreateBucketAsync(Storage.Bucket, new BucketCreateOptions
        {
            Region = Storage.Region, DataResidencyConstraint = DataResidencyConstraint.RegionLocked, DestinationRegions = ["eu-2"],
        }));
        await Storage.RefusedAsync("RESIDENCY_VIOLATION", 422, () => storage.Client.CreateBucketAsync(Storage.Bucket, new BucketCreateOptions
        {
            Region = Storage.Region, DataResidencyConstraint = DataResidencyConstraint.ComplianceZone, DestinationRegions = ["us-1"],
        }));
    }

    [Fact]
    public async Task EncryptionAtRestRequiredOnPlaintextArm()
    {
        // Without a key seam the provider stores plaintext, and creating a bucket there is refused
        // with 422.
        using var storage = await Storage.OpenAsync(encrypted: false);
        Assert.False(storage.Provider.EncryptionEnabled);
        await Storage.RefusedAsync("ENCRYPTION_AT_REST_UNSUPPORTED", 422, () => storage.CreateBucketAsync());
    }

    [Fact]
    public async Task DesignedRefusals()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        // Presigned URLs, lifecycle policies and multipart uploads started through the client are
        // all refused. JobTests instead runs encrypted multipart through the provider.
        await Storage.RefusedAsync("ACCESS_DENIED", 403, () => storage.Client.GeneratePresignedUrlAsync(Storage.Bucket, "key"));
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.Client.PutBucketLifecycleAsync(Storage.Bucket, new LifecyclePolicy()));
        await Storage.RefusedAsync("INVALID_REQUEST", 400, () => storage.Client.CreateMultipartUploadAsync(Storage.Bucket, "key"));
    }
}
