namespace DaltaZo;

public sealed class PluginHost
{
}

public sealed class AltKeyFilter
{
}

/// <summary>How a line of a comparison differs.</summary>
public enum DiffKind { Same, Added, Removed, Changed }

/// <summary>Files dropped on the window or an editor.</summary>
public static class DropFiles
{
    public static event Action<string[]>? Dropped;

    /// <summary>Lets the control take files dragged from the shell and raises Dropped with them.</summary>
    public static void Attach(Control c)
    {
        c.AllowDrop = true;
        c.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        c.DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] files) Dropped?.Invoke(files); };
    }
}

/// <summary>
/// Saved macros live in Folder, one file per name. A macro is text, one message a line:
/// "message\twParam" or "message\twParam\ttext" (text with \\, \t, \r, \n escaped).
/// </summary>
public static class MacroEngine
{
    private const string Ext = ".macro";

    public static string Folder => Path.Combine(AppInfo.DataDir, "macros");

    public static void EnsureFolder() => Directory.CreateDirectory(Folder);

    public static string ToText(IEnumerable<(int Msg, nint WParam, string? Text)> steps)
        => string.Concat(steps.Select(s => $"{s.Msg}\t{(long)s.WParam}" + (s.Text == null ? "" : "\t" + Escape(s.Text)) + "\n"));

    public static List<(int Msg, nint WParam, string? Text)> Parse(string macro)
    {
        var steps = new List<(int, nint, string?)>();
        foreach (var line in macro.Split('\n'))
        {
            if (line.Length == 0) continue;
            var f = line.Split(new[] { '\t' }, 3);
            steps.Add((int.Parse(f[0]), (nint)long.Parse(f[1]), f.Length > 2 ? Unescape(f[2]) : null));
        }
        return steps;
    }

    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

    private static string Unescape(string s)
    {
        var b = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
            b.Append(s[++i] switch { 't' => '\t', 'r' => '\r', 'n' => '\n', var c => c });
        }
        return b.ToString();
    }

    /// <summary>Sends every step to the editor as one undo step.</summary>
    public static void Play(SciEditor ed, string macro)
    {
        ed.BeginUndo();
        try
        {
            foreach (var (msg, w, text) in Parse(macro))
                if (text != null) ed.SendStr(msg, w, text); else ed.Send(msg, w);
        }
        finally { ed.EndUndo(); }
    }

    /// <summary>Names of the saved macros, sorted.</summary>
    public static List<string> Names()
        => Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*" + Ext).Select(p => Path.GetFileNameWithoutExtension(p)).OrderBy(n => n, StringComparer.CurrentCulture).ToList() : new();

    public static string Load(string name) => File.ReadAllText(Path.Combine(Folder, name + Ext));

    public static void Save(string name, string macro)
    {
        EnsureFolder();
        File.WriteAllText(Path.Combine(Folder, name + Ext), macro); // UTF-8 without BOM
    }
}

/// <summary>Collects Scintilla's SCN_MACRORECORD steps while Recording.</summary>
public sealed class MacroRecorder
{
    private readonly List<(int Msg, nint WParam, string? Text)> _steps = new();

    public bool Recording { get; private set; }

    public void Start()
    {
        _steps.Clear();
        Recording = true;
    }

    /// <summary>Ends recording; the macro text, or null when nothing was recorded.</summary>
    public string? Stop()
    {
        Recording = false;
        return _steps.Count > 0 ? MacroEngine.ToText(_steps) : null;
    }

    public void OnSci(int msg, nint wParam, string? text)
    {
        if (Recording) _steps.Add((msg, wParam, text));
    }
}
