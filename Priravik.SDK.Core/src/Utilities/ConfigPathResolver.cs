namespace Priravik.SDK.Core.Utilities;

/// <summary>
/// Where the config file lives: the given path, or <c>~/.priravik/config.json</c>.
/// </summary>
public static class ConfigPathResolver
{
    public static string Resolve(string? path = null)
        => Path.GetFullPath(string.IsNullOrEmpty(path)
            ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".priravik", "config.json")
            : path);
}
