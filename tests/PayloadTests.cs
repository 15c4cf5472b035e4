/*
 * Exercises the encrypted payload format, both through a full storage provider and through its
 * writer, reader, envelope and multipart upload types directly. The tamper tests edit files that
 * the provider wrote on disk. They expect the next read to be refused with PROVIDER_UNAVAILABLE
 * (503) rather than return altered bytes. The lower-level tests build uploads with an in-memory
 * key seam and a file part store rooted in a per-instance staging folder, which Dispose removes.
 * CompleteThreePartsAsync supplies a valid three-part envelope that the validation and commitment
 * tests then alter.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dravonix.Sdk.ObjectStorage.Payload;
using Stubs;

namespace Dravonix.Sdk.ObjectStorage.Tests;

/// <summary>Tampering, envelope and multipart rules of the encrypted payload format.</summary>
public sealed class PayloadTests : IDisposable
{
    /// <summary>
    /// Storage.NewFolder only builds a path and does not create it, so Dispose deletes the folder
    /// only if something created it.
    /// </summary>
    private readonly string _staging = Storage.NewFolder();

    public void Dispose()
    {
        if (Directory.Exists(_staging)) Directory.Delete(_staging, true);
    }

    [Fact]
    public async Task FlippedPayloadByteDeniesTheRead()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        await storage.PutAsync("key", Storage.Random(5000));
        var path = storage.StoredPath("objects", "key");
        var stored = await File.ReadAllBytesAsync(path);
        // Flips the low bit of the byte 20 positions from the end of the stored object file,
        // leaving its length unchanged.
        stored[^20] ^= 1;
        await File.WriteAllBytesAsync(path, stored);
        await Storage.RefusedAsync("PROVIDER_UNAVAILABLE", 503, () => storage.GetAsync("key"));
    }

    [Fact]
    public async Task EnvelopeCopiedOntoAnotherKeyDeniesTheRead()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        await storage.PutAsync("source", Storage.Random(100));
        await storage.PutAsync("target", Storage.Random(100));
        // Copies the object bytes, metadata and envelope of "source" over those of "target", so
        // each of target's files is well formed but was written for another key; the read must
        // still be refused.
        foreach (var tree in new[] { "objects", "objectmeta", "payloadenvelopes" })
        {
            var source = storage.StoredPath(tree, tree == "objects" ? "source" : "source.json");
            // Replace changes every occurrence of "source" in the full path, so this relies on the
            // word appearing only in the file name.
            File.Copy(source, source.Replace("source", "target"), true);
        }

        await Storage.RefusedAsync("PROVIDER_UNAVAILABLE", 503, () => storage.GetAsync("target"));
    }

    [Fact]
    public async Task DirectPutAfterEarlierBytesReadsBack()
    {
        var data = Storage.Random(3000);
        var seam = new InMemoryPayloadKeyEnvelopeSeam();
        var objectId = PayloadObjectIdentity.Create(Storage.Scope, Storage.Bucket, "key");
        using var destination = new MemoryStream();
        // Forty bytes are already in the destination before encryption starts, so the ciphertext
        // begins at offset 40; slicing them off afterwards checks that the stored form does not
        // depend on where it was written.
        destination.Write(new byte[40]);
        var envelope = await PayloadCiphertextWriter.EncryptAsync(seam, Storage.Scope, Storage.Region, objectId, 1, data.Length, new MemoryStream(data), destination);
        using var stored = new MemoryStream(destination.ToArray()[40..]);
        // For the 3000-byte input this asks for positions 0 through 2999, which is the whole
        // object.
        using var plaintext = await PayloadAuthenticatedReader.OpenAsync(seam, Storage.Scope, Storage.Region, envelope, stored, 0, data.Length - 1);
        using var copy = new MemoryStream();
        await plaintext.CopyToAsync(copy);
        Assert.Equal(data, copy.ToArray());
    }

    [Fact]
    public async Task EnvelopeValidationRejectsReorderedGappedAndMisdigestedParts()
    {
        var envelope = await CompleteThreePartsAsync();
        var parts = envelope.Parts;
        // Round-tripping through JSON checks that a serialized envelope still validates.
        var stored = JsonSerializer.Deserialize<PayloadEnvelope>(JsonSerializer.Serialize(envelope))!;
        stored.Validate();
        // Swapped parts 1 and 2, a gap left by dropping part 2, and a zeroed manifest digest must
        // each fail validation.
        Assert.Throws<PayloadFormatException>(() => (envelope with { Parts = [parts[1], parts[0], parts[2]] }).Validate());
        Assert.Throws<PayloadFormatException>(() => (envelope with { Parts = [parts[0], parts[2]] }).Validate());
        Assert.Throws<PayloadFormatException>(() => (envelope with { PartManifestDigest = new byte[32] }).Validate());
    }

    [Fact]
    public async Task CompletionCommitmentRejectsAnAlteredPart()
    {
        var envelope = await CompleteThreePartsAsync();
        var key = RandomNumberGenerator.GetBytes(32);
        // The value is computed over scope, region, object, generation, upload id, committed
        // length and parts under a random 32-byte key; changing only one part's content digest
        // must make Verify throw.
        var mac = PayloadCompletionCommitment.Compute(key, Storage.Scope, Storage.Region, envelope.ObjectId, envelope.Generation, envelope.UploadId, envelope.CommittedLength, envelope.Parts);
        PayloadCompletionCommitment.Verify(key, Storage.Scope, Storage.Region, envelope.ObjectId, envelope.Generation, envelope.UploadId, envelope.CommittedLength, envelope.Parts, mac);
        var altered = envelope.Parts.ToList();
        altered[1] = altered[1] with { ContentDigest = new byte[32] };
        Assert.Throws<PayloadIntegrityException>(() => PayloadCompletionCommitment.Verify(key, Storage.Scope, Storage.Region, envelope.ObjectId, envelope.Generation, envelope.UploadId, envelope.CommittedLength, altered, mac));
    }

    [Fact]
    public async Task MultipartRetryWithOtherContentConflicts()
    {
        await using var upload = NewUpload();
        var first = await upload.EncryptPartAsync(1, new MemoryStream(new byte[] { 1, 2, 3 }), 3);
        // A retry of part 1 with identical bytes returns the same result instance, while different
        // bytes of the same length conflict.
        Assert.Same(first, await upload.EncryptPartAsync(1, new MemoryStream(new byte[] { 1, 2, 3 }), 3));
        await Assert.ThrowsAsync<PayloadMultipartConflictException>(() => upload.EncryptPartAsync(1, new MemoryStream(new byte[] { 9, 9, 9 }), 3));
    }

    [Fact]
    public async Task CompletionWithWrongETagIsRefused()
    {
        using var storage = await Storage.OpenAsync();
        await storage.CreateBucketAsync();
        // A 3-byte object with 3-byte parts, so a single part completes it.
        var upload = (await storage.Provider.CreateEncryptedMultipartUploadAsync(storage.Context, Storage.Bucket, "key", 3, 3)).Value!;
        var part = await upload.EncryptPartAsync(1, new MemoryStream(new byte[] { 1, 2, 3 }), 3);
        // Replacing double quotes with single quotes makes the ETag mismatch; the refused
        // completion must leave no object visible and must not prevent a later completion with the
        // correct ETag.
        var refused = await upload.CompleteAsync([new PayloadPartRef(1, part.ETag.Replace('"', '\''))]);
        Assert.False(refused.IsSuccess);
        await Storage.RefusedAsync("NOT_FOUND", 404, () => storage.Client.HeadObjectAsync(Storage.Bucket, "key"));
        Assert.True((await upload.CompleteAsync([new PayloadPartRef(1, part.ETag)])).IsSuccess);
    }

    [Fact]
    public async Task EncryptPartAfterAbortIsRefused()
    {
        await using var upload = NewUpload();
        await upload.EncryptPartAsync(1, new MemoryStream(new byte[] { 1 }), 1);
        await upload.AbortAsync();
        // Abort removes the upload's folder under the staging root and leaves the upload refusing
        // further parts.
        Assert.False(Directory.Exists(Path.Combine(_staging, upload.UploadId)));
        await Assert.ThrowsAsync<PayloadMultipartStateException>(() => upload.EncryptPartAsync(2, new MemoryStream(new byte[] { 1 }), 1));
    }

    /// <summary>
    /// With the defaults, a 10-byte object in 3-byte parts splits into parts of 3, 3, 3 and 1
    /// bytes; each call uses a fresh in-memory key seam.
    /// </summary>
    private PayloadMultipartUpload NewUpload(long length = 10, long partSize = 3)
    {
        var objectId = PayloadObjectIdentity.Create(Storage.Scope, Storage.Bucket, "key");
        return new PayloadMultipartUpload(new InMemoryPayloadKeyEnvelopeSeam(), Storage.Scope, Storage.Region, objectId, 1, length, partSize, new FilePayloadPartStore(_staging));
    }

    private async Task<PayloadEnvelope> CompleteThreePartsAsync()
    {
        // Seven bytes in 3-byte parts gives exactly these three parts: 3, 3 and 1.
        await using var upload = NewUpload(7, 3);
        var refs = new List<PayloadPartRef>();
        foreach (var (number, length) in new[] { (1, 3), (2, 3), (3, 1) })
        {
            refs.Add(new PayloadPartRef(number, (await upload.EncryptPartAsync(number, new MemoryStream(Storage.Random(length)), length)).ETag));
        }

        return await upload.CompleteAsync(refs, new MemoryStream());
    }
}
