using System.Text.Json;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Interfaces;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Core.Storage;

/// <summary>
/// Items kept in a JSON file of <c>PRIRAVIK_*</c> names and values. The file is read once when
/// created and rewritten on every change, so a crash never loses a saved session.
/// </summary>
public class FileStorage : IStorageProvider
{
    private readonly string _path;
    private readonly Dictionary<string, string> _items;
    private readonly object _lock = new();

    /// <summary>
    /// A null path means the default that <see cref="ConfigPathResolver"/> resolves.
    /// </summary>
    public FileStorage(string? path = null)
    {
        _path = ConfigPathResolver.Resolve(path);
        try
        {
            _items = File.Exists(_path)
                ? JsonSerializer.Deserialize(File.ReadAllText(_path), CoreJsonContext.Default.DictionaryStringString) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ValidationException($"Cannot read config file {_path}: {ex.Message}", ErrorCodes.Cy4ConfigRead);
        }
    }

    public int? Length
    {
        get { lock (_lock) return _items.Count; }
    }

    public string? GetItem(string key)
    {
        lock (_lock)
            return _items.TryGetValue(key, out var value) ? value : null;
    }

    public void SetItem(string key, string value)
    {
        lock (_lock)
        {
            _items[key] = value;
            Save();
        }
    }

    public void RemoveItem(string key)
    {
        lock (_lock)
        {
            if (_items.Remove(key))
                Save();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _items.Clear();
            Save();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_items, CoreJsonContext.Default.DictionaryStringString));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ValidationException($"Cannot write config file {_path}: {ex.Message}", ErrorCodes.Cy4ConfigWrite);
        }
    }
}
