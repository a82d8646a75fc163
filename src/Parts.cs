namespace DaltaZo;

/// <summary>Outline of the current document; Jump gives the line to go to (issue [G] completes it).</summary>
public sealed class OutlinePanel : Control
{
    public event Action<int>? Jump;
}

/// <summary>The document in small (issue [G]).</summary>
public sealed class Minimap : Control
{
}

public sealed class PluginHost
{
}

public sealed class AltKeyFilter
{
}

/// <summary>How a line of a comparison differs.</summary>
public enum DiffKind { Same, Added, Removed, Changed }

/// <summary>Files dropped on the window or an editor (issue [F]).</summary>
public static class DropFiles
{
    public static event Action<string[]>? Dropped;
}

/// <summary>Saved macros live in Folder.</summary>
public static class MacroEngine
{
    public static string Folder => Path.Combine(AppInfo.DataDir, "macros");

    public static void EnsureFolder() => Directory.CreateDirectory(Folder);
}

/// <summary>Collects Scintilla's SCN_MACRORECORD steps while Recording (issue [F] completes it).</summary>
public sealed class MacroRecorder
{
    private readonly List<(int Msg, nint WParam, string? Text)> _steps = new();

    public bool Recording { get; set; }

    public void OnSci(int msg, nint wParam, string? text)
    {
        if (Recording) _steps.Add((msg, wParam, text));
    }
}
