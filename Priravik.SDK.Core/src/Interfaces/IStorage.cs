/*
 * Abstracts string key/value storage, with a service exposing separate persistent and session
 * providers.
 */
namespace Priravik.SDK.Core.Interfaces
{
    public interface IStorageProvider
    {
        string? GetItem(string key);
        void SetItem(string key, string value);
        void RemoveItem(string key);
        int? Length { get; }
        void Clear();
    }

    public interface IStorageService
    {
        IStorageProvider Persistent { get; }
        IStorageProvider Session { get; }
    }
}
