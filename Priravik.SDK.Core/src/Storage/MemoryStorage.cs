using System.Collections.Concurrent;
using Priravik.SDK.Core.Interfaces;

namespace Priravik.SDK.Core.Storage;

/// <summary>
/// Items kept in process memory. Concurrent, since the services read and write the key cache from
/// parallel requests.
/// </summary>
public class MemoryStorage : IStorageProvider
{
    private readonly ConcurrentDictionary<string, string> _items = new();

    public int? Length => _items.Count;

    public string? GetItem(string key) => _items.TryGetValue(key, out var value) ? value : null;

    public void SetItem(string key, string value) => _items[key] = value;

    public void RemoveItem(string key) => _items.TryRemove(key, out _);

    public void Clear() => _items.Clear();
}
