/*
 * Holds the launcher's single persisted setting, the app name, kept in a JSON file beside the
 * executable, and derives the install folder and update URLs from it plus two environment
 * overrides. Load, Create and Save all run the name through ValidateAppName, so a bad name is
 * rejected before any path or URL is built from it.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Launcher;

internal sealed class LauncherConfig
{
    private const string ConfigFileName = "launcher.config.json";
    /// <summary>
    /// Read on each access, so a changed variable applies without reloading; BaseUrl appends
    /// AppName directly, so the root needs its trailing slash.
    /// </summary>
    private static string UpdateRootUrl => Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_ROOT_URL") ?? "https://updates.example/autoupdate/";
    private static string InstallRoot => Environment.GetEnvironmentVariable("LAUNCHER_INSTALL_ROOT") ?? @"C:\";

    public string AppName { get; set; } = "";

    /// <summary>
    /// With AppName Foo, this gives InstallRoot\Foo\, and VersionUrl ends in Foo/version.txt.
    /// </summary>
    public string InstallDir => EnsureTrailingSeparator(Path.Combine(InstallRoot, AppName));
    public string BaseUrl => UpdateRootUrl + AppName + "/";
    public string VersionUrl => BaseUrl + "version.txt";
    public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, ConfigFileName);

    public static LauncherConfig? Load()
    {
        // A missing file returns null; malformed JSON becomes InvalidDataException, while other IO
        // errors propagate unchanged.
        if (!File.Exists(ConfigPath)) return null;
        try
        {
            string json = File.ReadAllText(ConfigPath);
            // A JSON literal null deserializes to null and is turned into an exception here.
            LauncherConfig config = JsonSerializer.Deserialize<LauncherConfig>(json)
                ?? throw new InvalidDataException("Launcher 設定檔內容為空白。");
            config.AppName = config.AppName.Trim();
            ValidateAppName(config.AppName);
            return config;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("launcher.config.json 格式錯誤。", ex);
        }
    }

    public static LauncherConfig Create(string appName)
    {
        appName = appName.Trim();
        ValidateAppName(appName);
        return new LauncherConfig { AppName = appName };
    }

    public void Save()
    {
        ValidateAppName(AppName);
        string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        string tempPath = ConfigPath + ".tmp";
        File.WriteAllText(tempPath, json);
        // Writing a temp file and then moving it over the target keeps a half-written file from
        // replacing a good config.
        File.Move(tempPath, ConfigPath, true);
    }

    public static void ValidateAppName(string appName)
    {
        if (string.IsNullOrWhiteSpace(appName))
            throw new InvalidDataException("AppName 不可為空白。");
        if (appName.Length > 80)
            throw new InvalidDataException("AppName 長度不可超過 80 個字元。");
        // Rejecting dot names and separators keeps Path.Combine in InstallDir inside InstallRoot.
        if (appName is "." or ".." ||
            appName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            appName.Contains(Path.DirectorySeparatorChar) ||
            appName.Contains(Path.AltDirectorySeparatorChar))
        {
            throw new InvalidDataException("AppName 包含不允許的路徑字元。");
        }
    }

    private static string EnsureTrailingSeparator(string path)
    {
        // With C:\ and Foo, GetFullPath gives C:\Foo, which then becomes C:\Foo\.
        string fullPath = Path.GetFullPath(path);
        return fullPath.EndsWith(Path.DirectorySeparatorChar)
            ? fullPath
            : fullPath + Path.DirectorySeparatorChar;
    }
}
