using System.Diagnostics;

namespace DaltaZo;

/// <summary>
/// Scaling for high-DPI screens and the UI font. net48 (and Mono) have neither Control.DeviceDpi
/// nor Application.SetDefaultFont, so the scale is read once from the screen's Graphics and the
/// UI font is applied by Begin to each form or control being built.
/// </summary>
public static class Dpi
{
    private static float _scale;
    private static Font? _uiFont;

    private static float Scale
    {
        get
        {
            if (_scale > 0) return _scale;
            try { using var g = Graphics.FromHwnd(IntPtr.Zero); _scale = g.DpiX / 96f; } catch { }
            if (_scale <= 0) _scale = 1;
            return _scale;
        }
    }

    /// <summary>Starts building a control: gives it the UI font and suspends its layout.</summary>
    public static void Begin(Control c)
    {
        if (_uiFont != null) c.Font = _uiFont;
        c.SuspendLayout();
    }

    /// <summary>Ends what Begin started.</summary>
    public static void End(Control c) => c.ResumeLayout(true);

    /// <summary>Pixels at 96 DPI to pixels on this screen.</summary>
    public static int Px(Control c, int px) => (int)Math.Round(px * Scale);

    /// <summary>Returns the control as it is (marks a layout panel built inside Begin/End).</summary>
    public static T Hold<T>(T c) => c;

    /// <summary>Chooses the UI font once: a Japanese UI font that is installed, else the message box font.</summary>
    public static void ApplyFakeDefaultFont()
    {
        foreach (var name in new[] { "Yu Gothic UI", "Meiryo UI", "メイリオ", "MS UI Gothic" })
        {
            var f = new Font(name, 9f);
            if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) { _uiFont = f; return; }
            f.Dispose();
        }
        _uiFont = SystemFonts.MessageBoxFont;
    }
}

/// <summary>Start-up timing marks (milliseconds since start), written to the debug output only.</summary>
public static class Trace
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static void Mark(string what) => Debug.WriteLine($"[{Clock.ElapsedMilliseconds,6} ms] {what}");
}
