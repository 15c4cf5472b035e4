namespace Dravonix.Sdk.ObjectStorage.Payload;

/// <summary>
/// Physical plaintext part staging for AEAD multipart. Identity is logical only (plant id);
/// never filesystem part keys in wire truth.
/// </summary>
public interface IPayloadPartStore
{
    /// <summary>
    /// Parts are addressed by uploadId plus partNumber. Writing the same pair twice targets the
    /// same staged part.
    /// </summary>
    Task<Stream> CreatePartWriterAsync(string uploadId, int partNumber, CancellationToken ct = default);

    Task<Stream> OpenPartReaderAsync(string uploadId, int partNumber, CancellationToken ct = default);

    Task DeletePartAsync(string uploadId, int partNumber, CancellationToken ct = default);

    /// <summary>
    /// This removes staged parts by uploadId alone, without listing part numbers.
    /// </summary>
    Task DeleteUploadAsync(string uploadId, CancellationToken ct = default);
}
