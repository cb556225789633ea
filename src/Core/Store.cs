/*
 * Persists app state and settings as JSON in one data folder, which an environment variable can
 * override. Reads turn a missing or unreadable file into defaults and copy a bad file aside.
 * Writes go to a temp file that then replaces the target, under a lock shared with reads. Log
 * appends timestamped lines to a size-capped file in the same folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PDoomTray.Core;

/// <summary>All state lives in this one folder. Writes are atomic (temp + rename).</summary>
public static class Store
{
    /// <summary>
    /// Evaluated once when the type is first used; later changes to the variable have no effect.
    /// </summary>
    public static readonly string Dir =
        Environment.GetEnvironmentVariable("PDOOM_DATA_DIR") is { Length: > 0 } d
            ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "PDoomTray");

    static string StatePath => Path.Combine(Dir, "state.json");
    static string SettingsPath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// Shared options: camelCase names, enums as strings, null properties omitted on write.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Serialises reads and writes within this process only.
    /// </summary>
    static readonly object FileLock = new();

    public static AppState LoadState()
    {
        var s = Read<AppState>(StatePath);
        // Only schema version 2 is accepted. Any other version is backed up as .v{version}.bak and
        // replaced by fresh state.
        if (s is not null && s.SchemaVersion == 2) return s;
        if (s is not null)
        {
            // Schema changed: keep a copy, start fresh.
            try { File.Copy(StatePath, StatePath + $".v{s.SchemaVersion}.bak", true); } catch { }
            Log.Write($"State was schema v{s.SchemaVersion}; starting fresh (backup kept).");
        }
        // A missing or unreadable file also yields fresh state, without a version backup.
        return new AppState();
    }

    public static void SaveState(AppState s) => Write(StatePath, s);

    public static AppSettings LoadSettings() => Read<AppSettings>(SettingsPath) ?? new AppSettings();

    public static void SaveSettings(AppSettings s) => Write(SettingsPath, s);

    static T? Read<T>(string path) where T : class
    {
        try
        {
            lock (FileLock)
            {
                if (!File.Exists(path)) return default;
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
            }
        }
        catch (Exception e)
        {
            Log.Write($"Could not read {Path.GetFileName(path)}: {e.Message}");
            // Set aside a corrupt file.
            try { File.Copy(path, path + ".bad", true); } catch { }
            return default;
        }
    }

    /// <summary>
    /// Unlike Read, this lets exceptions reach the caller.
    /// </summary>
    static void Write<T>(string path, T value)
    {
        lock (FileLock)
        {
            Directory.CreateDirectory(Dir);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            // Replacing the file in one move means an interrupted write leaves the previous file
            // intact.
            File.Move(tmp, path, overwrite: true);
        }
    }
}

/// <summary>Small local log; rotated to one old file at 512 KB.</summary>
public static class Log
{
    static readonly object Gate = new();
    static string LogPath => Path.Combine(Store.Dir, "log.txt");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Store.Dir);
                var fi = new FileInfo(LogPath);
                // Past 512 KB the log becomes .old, replacing the previous .old, so at most two
                // files exist.
                if (fi.Exists && fi.Length > 512 * 1024) File.Move(LogPath, LogPath + ".old", true);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the app */ }
    }
}
