using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaZo;

/// <summary>One kept version of a file (HistoryJson writes it beside the copy).</summary>
public sealed class VersionEntry
{
    public DateTime Time { get; set; }
    public string Reason { get; set; } = "";
    public long Bytes { get; set; }
    public int Lines { get; set; }
    /// <summary>The file the version was saved to.</summary>
    public string Source { get; set; } = "";
    /// <summary>The stored copy (UTF-8 text).</summary>
    public string File { get; set; } = "";
}

/// <summary>
/// Keeps the text of each save: Root/&lt;hash of the path&gt;/&lt;time&gt;.txt with a .json entry
/// beside it, at most MaxPerFile per file.
/// </summary>
public static class VersionHistory
{
    public const int MaxPerFile = 100;

    public static string Root => Path.Combine(AppInfo.DataDir, "history");

    /// <summary>One folder per file. Windows paths ignore case, so the key does too.</summary>
    private static string FolderOf(string path)
    {
        using var sha = SHA1.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()));
        return Path.Combine(Root, string.Concat(hash.Take(10).Select(b => b.ToString("x2"))));
    }

    public static void Add(string path, string text, string reason)
    {
        var dir = FolderOf(path);
        Directory.CreateDirectory(dir);
        var now = DateTime.Now;
        var name = now.ToString("yyyyMMdd-HHmmss-fff");
        for (int i = 1; System.IO.File.Exists(Path.Combine(dir, name + ".txt")); i++)
            name = now.ToString("yyyyMMdd-HHmmss-fff") + "-" + i;
        var bytes = Encoding.UTF8.GetBytes(text);
        var e = new VersionEntry
        {
            Time = now, Reason = reason, Bytes = bytes.Length, Lines = CountLines(text),
            Source = Path.GetFullPath(path), File = Path.Combine(dir, name + ".txt"),
        };
        // The .txt goes first: List only shows entries whose copy exists.
        DocIO.WriteRaw(e.File, bytes);
        DocIO.WriteRaw(Path.ChangeExtension(e.File, ".json"), JsonSerializer.SerializeToUtf8Bytes(e, HistoryJson.Default.VersionEntry));
        foreach (var old in List(path).Skip(MaxPerFile)) Delete(old);
    }

    /// <summary>The versions of path, newest first.</summary>
    public static List<VersionEntry> List(string path)
    {
        var list = new List<VersionEntry>();
        var dir = FolderOf(path);
        if (!Directory.Exists(dir)) return list;
        foreach (var json in Directory.GetFiles(dir, "*.json"))
        {
            try
            {
                var e = JsonSerializer.Deserialize(System.IO.File.ReadAllBytes(json), HistoryJson.Default.VersionEntry);
                if (e == null) continue;
                // The entry is found by its own place, even if the data folder was moved.
                e.File = Path.ChangeExtension(json, ".txt");
                if (System.IO.File.Exists(e.File)) list.Add(e);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return list.OrderByDescending(e => e.Time).ToList();
    }

    public static string Read(VersionEntry e) => System.IO.File.ReadAllText(e.File, Encoding.UTF8);

    public static void Delete(VersionEntry e)
    {
        System.IO.File.Delete(e.File);
        System.IO.File.Delete(Path.ChangeExtension(e.File, ".json"));
    }

    /// <summary>Lines as the editor counts them: line breaks + 1 (CRLF is one break).</summary>
    private static int CountLines(string text)
    {
        int n = 1;
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '\n' || text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')) n++;
        return n;
    }
}
