using System.Runtime.InteropServices;

namespace DaltaZo;

/// <summary>Loads the native Scintilla (and, on demand, Lexilla) DLLs from the exe's folder.</summary>
internal static class NativeLoader
{
    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint LoadLibrary(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    public static extern nint GetProcAddress(nint module, string name);

    private static nint _scintilla;

    /// <summary>
    /// Loads Scintilla.dll, which registers the "Scintilla" window class. Must run before the
    /// first SciEditor handle is created.
    /// </summary>
    public static void Prepare()
    {
        if (_scintilla != 0) return;
        var path = Path.Combine(AppContext.BaseDirectory, "Scintilla.dll");
        _scintilla = LoadLibrary(path);
        if (_scintilla == 0)
            throw new DllNotFoundException($"{path} を読み込めませんでした（エラー {Marshal.GetLastWin32Error()}）。");
    }
}
