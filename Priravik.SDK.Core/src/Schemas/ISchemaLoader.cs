/*
 * Loads a Schema from a source string, with CanLoad to test a source before LoadAsync.
 */
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Schemas
{
    public interface ISchemaLoader
    {
        string SourceType { get; }
        bool CanLoad(string source);
        Task<Schema> LoadAsync(string source, CancellationToken ct = default);
    }
}
