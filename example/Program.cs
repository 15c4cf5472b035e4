/*
 * Runs one pass of the SDK against a local folder. It builds and initializes an encrypting local
 * provider, then wraps it in a client bound to a fixed scope. Through that client it creates a
 * bucket, stores two objects, reads one whole and in part, lists, heads and totals them, then
 * deletes everything. A failed initialize ends the run with exit code 1 before any client exists.
 */
using System.Text;
using Dravonix.Sdk.ObjectStorage;
using Dravonix.Sdk.ObjectStorage.Models;
using Stubs;

// Stores into the folder given as the first argument, or a new one under the temp directory.
var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), $"dravonix-example-{Guid.NewGuid():N}");
const string region = "eu-central-1";
// The same zone map goes to the provider and to the client, so both check the bucket region
// against one table.
var zones = new Dictionary<string, string> { [region] = "EU" };

using var provider = new LocalStorageProvider(folder, region, zones, payloadKeySeam: new InMemoryPayloadKeyEnvelopeSeam());
var init = await provider.InitializeAsync();
Console.WriteLine($"initialize {folder}: healthy={init.Value?.Healthy ?? false}, encrypted={provider.EncryptionEnabled}, error={init.Error?.Code ?? "none"}");
// Exit code 1 when initialize failed; the line above has already printed the error code.
if (!init.IsSuccess) return 1;

// The client reads the provider's capabilities once, so it is built after the key boundary is verified.
var client = new ObjectStorageClient(provider, new FixedStorageScopeResolver(new StorageScope("acme", "example", "live")), zones);

var bucket = await client.CreateBucketAsync("reports", new BucketCreateOptions { Region = region });
Console.WriteLine($"create bucket: {bucket.BucketId} in {bucket.Region}, tier {bucket.DefaultTier}");

foreach (var (key, text) in new[] { ("2026/q1.txt", "first quarter: revenue up"), ("2026/q2.txt", "second quarter: flat") })
{
    var put = await client.PutObjectAsync("reports", key, new MemoryStream(Encoding.UTF8.GetBytes(text)), new PutObjectOptions { Metadata = new Dictionary<string, string> { ["author"] = "example" } });
    Console.WriteLine($"put {put.Object.ObjectKey}: {put.Object.Size} bytes, etag {put.Object.ETag}");
}

var whole = await client.GetObjectAsync("reports", "2026/q1.txt");
using (var reader = new StreamReader(whole.Content)) Console.WriteLine($"get whole: \"{await reader.ReadToEndAsync()}\"");
// RangeStart and RangeEnd are byte offsets with an inclusive end, as the range reads in JobTests
// expect. So bytes 15 to 21 of "first quarter: revenue up" are the 7 bytes "revenue".
var part = await client.GetObjectAsync("reports", "2026/q1.txt", new GetObjectOptions { RangeStart = 15, RangeEnd = 21 });
using (var reader = new StreamReader(part.Content)) Console.WriteLine($"get range 15-21: \"{await reader.ReadToEndAsync()}\" ({part.Object.Size} bytes)");

var list = await client.ListObjectsAsync("reports", new ListObjectsOptions { Prefix = "2026/" });
Console.WriteLine($"list 2026/: {string.Join(", ", list.Objects.Select(o => $"{o.ObjectKey} ({o.Size} bytes)"))}");
var head = await client.HeadObjectAsync("reports", "2026/q2.txt");
Console.WriteLine($"head {head.ObjectKey}: {head.Size} bytes, author={head.Metadata["author"]}, modified {head.LastModified:O}");
var info = await client.InfoAsync();
Console.WriteLine($"info: {info.BucketCount} bucket(s), {info.ObjectCount} object(s), {info.StoredBytes} bytes stored");

// Objects are deleted first because deleting a bucket that still holds one is refused with
// BUCKET_NOT_EMPTY, as JobTests expects.
foreach (var key in new[] { "2026/q1.txt", "2026/q2.txt" })
{
    await client.DeleteObjectAsync("reports", key);
    Console.WriteLine($"delete {key}: done");
}

await client.DeleteBucketAsync("reports");
Console.WriteLine($"delete bucket: {(await client.ListBucketsAsync()).Count} bucket(s) left");
return 0;
