using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Priravik.SDK.Core.Csv;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Interfaces
{
    /// <summary>
    /// Contract for encrypting and decrypting values, raw bytes, table rows, JSON documents and
    /// streams.
    /// </summary>
    public interface ICryptoService
    {
        Task<string> EncryptValueAsync(string value, EncryptValueParams parameters, CancellationToken ct = default);
        /// <summary>
        /// A nomadic value's own wrapper overrides the parameters; with Mask set, a maskable
        /// failure returns the mask instead of throwing.
        /// </summary>
        Task<string> DecryptValueAsync(string value, DecryptValueParams parameters, CancellationToken ct = default);
        Task<string> EncryptRawAsync(byte[] plaintext, EncryptRawParams parameters, CancellationToken ct = default);
        Task<byte[]> DecryptRawAsync(string encrypted, DecryptRawParams parameters, CancellationToken ct = default);
        /// <summary>
        /// Encrypts a row by the SDK schema's table; keys for RLE, C and E fields come only from keysToUse.
        /// </summary>
        Task<Dictionary<string, string>> EncryptObjectAsync(string table, Dictionary<string, string> data, List<string>? keysToUse = null, CancellationToken ct = default);
        Task<Dictionary<string, string>> DecryptObjectAsync(string table, Dictionary<string, string> data, List<string>? keysToUse = null, CancellationToken ct = default);
        /// <summary>
        /// Reads JSON lines; without an SDK schema the stream must open with a begin_schema block.
        /// </summary>
        Task EncryptStreamAsync(string table, Stream readable, Stream writable, StreamOptions? options = null, CancellationToken ct = default);
        Task DecryptStreamAsync(string table, Stream readable, Stream writable, StreamOptions? options = null, CancellationToken ct = default);
        Task EncryptCsvStreamAsync(string table, Stream readable, Stream writable, CsvStreamOptions? options = null, CancellationToken ct = default);
        Task DecryptCsvStreamAsync(string table, Stream readable, Stream writable, CsvStreamOptions? options = null, CancellationToken ct = default);
        /// <summary>
        /// Works on a copy, so the caller's node is left unchanged.
        /// </summary>
        Task<JsonNode?> EncryptJsonAsync(JsonConvertSchema schema, JsonNode? data, JsonConvertOptions? options = null, CancellationToken ct = default);
        Task<JsonNode?> DecryptJsonAsync(JsonConvertSchema schema, JsonNode? data, JsonConvertOptions? options = null, CancellationToken ct = default);
        Task<T?> EncryptJsonAsync<T>(JsonConvertSchema schema, T? data, JsonTypeInfo<T> jsonTypeInfo, JsonConvertOptions? options = null, CancellationToken ct = default);
        Task<T?> DecryptJsonAsync<T>(JsonConvertSchema schema, T? data, JsonTypeInfo<T> jsonTypeInfo, JsonConvertOptions? options = null, CancellationToken ct = default);
        /// <summary>
        /// Reads one JSON document per line and skips blank lines.
        /// </summary>
        Task EncryptJsonStreamAsync(JsonConvertSchema schema, Stream readable, Stream writable, JsonConvertOptions? options = null, CancellationToken ct = default);
        Task DecryptJsonStreamAsync(JsonConvertSchema schema, Stream readable, Stream writable, JsonConvertOptions? options = null, CancellationToken ct = default);
    }
}
