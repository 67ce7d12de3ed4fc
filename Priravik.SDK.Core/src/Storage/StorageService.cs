using Priravik.SDK.Core.Interfaces;

namespace Priravik.SDK.Core.Storage;

/// <summary>
/// The SDK's two stores: Persistent for config and session that outlive the process, Session for
/// caches of this process, plus the policy for what is saved and when.
/// </summary>
public class StorageService : IStorageService
{
    public IStorageProvider Persistent { get; }
    public IStorageProvider Session { get; }
    public StoragePolicy Policy { get; }

    public StorageService(IStorageProvider persistent, IStorageProvider session, StoragePolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(persistent);
        ArgumentNullException.ThrowIfNull(session);
        Persistent = persistent;
        Session = session;
        Policy = policy ?? new StoragePolicy();
    }

    /// <summary>
    /// Both stores in memory: nothing outlives the process.
    /// </summary>
    public static StorageService CreateDefault() => new(new MemoryStorage(), new MemoryStorage());

    /// <summary>
    /// Persistent store in the config file at <paramref name="path"/> (null for the default path),
    /// session store in memory.
    /// </summary>
    public static StorageService CreateWithFileStorage(string? path, StoragePolicy policy)
        => new(new FileStorage(path), new MemoryStorage(), policy);
}

/// <summary>
/// What the SDK saves on its own. The password stays out of storage unless asked for.
/// </summary>
public class StoragePolicy
{
    /// <summary>
    /// Save config and session to persistent storage whenever they change.
    /// </summary>
    public bool AutoSave { get; set; } = true;

    /// <summary>
    /// Include the password hash when saving.
    /// </summary>
    public bool SavePassword { get; set; }
}
