/*
 * Every part maps to the path root/uploadId/part-N, so a writer and a later reader of the same
 * upload and part number meet at one file. Each method does its file work at once and returns an
 * already finished task.
 */
namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Stages multipart part frames as files: one folder per upload id under the root, one file per
/// part number.
/// </summary>
public sealed class FilePayloadPartStore : IPayloadPartStore
{
    private readonly string _root;

    public FilePayloadPartStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Resolved once, so a relative root stays tied to the working directory at construction.
        _root = Path.GetFullPath(root);
    }

    public Task<Stream> CreatePartWriterAsync(string uploadId, int partNumber, CancellationToken ct = default)
    {
        Directory.CreateDirectory(UploadDir(uploadId));
        // FileMode.Create truncates an earlier file for the same part, so writing that part again
        // replaces it.
        return Task.FromResult<Stream>(new FileStream(PartPath(uploadId, partNumber), FileMode.Create, FileAccess.Write, FileShare.None, 81920, true));
    }

    public Task<Stream> OpenPartReaderAsync(string uploadId, int partNumber, CancellationToken ct = default)
        => Task.FromResult<Stream>(new FileStream(PartPath(uploadId, partNumber), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true));

    public Task DeletePartAsync(string uploadId, int partNumber, CancellationToken ct = default)
    {
        File.Delete(PartPath(uploadId, partNumber));
        return Task.CompletedTask;
    }

    public Task DeleteUploadAsync(string uploadId, CancellationToken ct = default)
    {
        // The existence check makes an unknown upload id a no-op.
        if (Directory.Exists(UploadDir(uploadId))) Directory.Delete(UploadDir(uploadId), true);
        return Task.CompletedTask;
    }

    private string UploadDir(string uploadId) => Path.Combine(_root, uploadId);

    private string PartPath(string uploadId, int partNumber) => Path.Combine(UploadDir(uploadId), $"part-{partNumber}");
}
