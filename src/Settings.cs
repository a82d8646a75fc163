using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace DaltaZo;

/// <summary>Name and per-user folders of the application.</summary>
public static class AppInfo
{
    public const string Name = "DaltaZo";
    public static string DataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Name);
    public static string BackupDir => Path.Combine(DataDir, "backup");
    public static string SessionPath => Path.Combine(DataDir, "session.json");
    public static string SettingsPath => Path.Combine(DataDir, "settings.json");
}

/// <summary>User settings, kept in settings.json (read at start, written on close).</summary>
public sealed class Settings
{
    public bool SingleInstance { get; set; } = true;
    public string Theme { get; set; } = "light";
    public string FontName { get; set; } = "BIZ UDゴシック";
    public float FontSize { get; set; } = 11;
    public bool ShowOutline { get; set; }
    public int BackupIntervalSec { get; set; } = 30;
    public bool RestoreSession { get; set; } = true;
    /// <summary>"UTF-8", "UTF-8 BOM" or an encoding name.</summary>
    public string NewFileEncoding { get; set; } = "UTF-8";
    /// <summary>"CRLF" or "LF".</summary>
    public string NewFileEol { get; set; } = "CRLF";
    public List<string> FindHistory { get; set; } = new();
    public List<string> ReplaceHistory { get; set; } = new();
    /// <summary>User extension (".xyz") to a language Name.</summary>
    public Dictionary<string, string> Extensions { get; set; } = new();
    public bool WordWrap { get; set; }
    public bool ShowWhitespace { get; set; }
    public bool LineNumbers { get; set; } = true;
    public bool ShowMinimap { get; set; }
    public bool ShowToolbar { get; set; } = true;
    public int Zoom { get; set; }
    /// <summary>Seconds between auto-saves; 0 = off.</summary>
    public int AutoSaveSec { get; set; }
    /// <summary>Language Name to the server's command line.</summary>
    public Dictionary<string, string> LspServers { get; set; } = new() { ["Python"] = "pyright-langserver --stdio" };

    public static Settings Load() => LoadJson<Settings>(AppInfo.SettingsPath);

    public void Save() => SaveJson(AppInfo.SettingsPath, this);

    /// <summary>Reads JSON through JsonCtx; a missing or broken file gives a new T.</summary>
    public static T LoadJson<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize(File.ReadAllBytes(path), Info<T>()) is { } v) return v;
        }
        catch { }
        return new T();
    }

    /// <summary>Writes indented UTF-8 JSON, creating the folder first.</summary>
    public static void SaveJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        DocIO.WriteRaw(path, JsonSerializer.SerializeToUtf8Bytes(value, Info<T>()));
    }

    private static JsonTypeInfo<T> Info<T>() => (JsonTypeInfo<T>)JsonCtx.Default.GetTypeInfo(typeof(T))!;
}

/// <summary>Open files and window state, kept in session.json.</summary>
public sealed class Session
{
    public List<SessionFile> Files { get; set; } = new();
    public int Active { get; set; }
    public bool Maximized { get; set; }
    public int[]? WindowBounds { get; set; }
}

public sealed class SessionFile
{
    public string Path { get; set; } = "";
    public string Encoding { get; set; } = "UTF-8";
    public bool Bom { get; set; }
    public bool Forced { get; set; }
    public int Caret { get; set; }
    public int FirstLine { get; set; }
    public List<int>? Bookmarks { get; set; }
}

/// <summary>The editor has only the free state.</summary>
public enum LicenseState { Free }

/// <summary>Stored licence data: nothing is kept (no key, no activation).</summary>
public sealed class LicenseStored
{
}
