/*
 * Starts the application with single-instance hand-off: when another instance holds the named
 * mutex, the full paths of the arguments are sent to it over a per-user named pipe and this
 * process exits. Otherwise the settings, native components and main form are set up, and the
 * process that created the mutex runs a background pipe server. That server passes each batch of
 * received paths to the form on its UI thread. Native wraps a few Win32 calls: dark title bars and
 * a query of available physical memory.
 */
namespace DaltaZo;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class Native
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);

    public static void SetDarkTitleBar(nint hwnd, bool dark)
    {
        int v = dark ? 1 : 0;
        // DWMWA_USE_IMMERSIVE_DARK_MODE = 20
        _ = DwmSetWindowAttribute(hwnd, 20, ref v, 4);
    }

    // 低メモリ時は大容量開きを拒否するためのガード（巨大ファイル対策）
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    public static long AvailablePhysicalMemory()
    {
        // GlobalMemoryStatusEx requires dwLength to be set to the struct size before the call.
        var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusEx(ref m) ? (long)m.ullAvailPhys : 0; // 0 は取得失敗→判定しない
    }
}
// ---------------- Program ----------------
internal static class Program
{
    private static readonly string PipeName = "DaltaZo_" + Environment.UserName;

    [STAThread]
    static int Main(string[] args)
    {
        Trace.Mark("main");
        Directory.CreateDirectory(AppInfo.DataDir);
        Settings settings = Settings.Load();

        // シングルインスタンス：既存があれば引数を渡して終了。
        // パスは相対指定・短いファイル名のままだと転送先で別プロセスの既定フォルダ基準に解決されてしまうため、
        // こちらで解決してから渡す（--new-window などのフラグは解決しない）
        string[] targets = args.Where(a => !a.StartsWith("--")).Select(Path.GetFullPath).ToArray();
        Mutex mutex = null;
        bool created = false;
        if (settings.SingleInstance && !args.Contains("--new-window"))
        {
            mutex = new Mutex(initiallyOwned: true, @"Local\DaltaZo_SingleInstance", out created);
            // If forwarding fails, startup continues as a normal instance, but without a pipe
            // server, because created is false.
            if (!created && SendToRunning(targets))
                return 0;
        }

        TextFileIO.EnsureRegistered();
        ApplicationConfiguration.Initialize();
        Dpi.ApplyFakeDefaultFont();

        // Failure shows an error box and ends with exit code 1 before any form is built.
        try { NativeLoader.Prepare(); }
        catch (Exception ex)
        {
            MessageBox.Show("編集部品（Scintilla）を読み込めませんでした。\n\n" + ex.Message,
                "kuroエディター Win", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        Trace.Mark("native");

        var form = new MainForm(settings, targets);
        Trace.Mark("form");
        // Exceptions on the UI thread and unhandled ones on other threads both go to the form's
        // OnFatal.
        Application.ThreadException += (_, e) => form.OnFatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => form.OnFatal(e.ExceptionObject as Exception);

        if (created)
            StartPipeServer(form);

        Application.Run(form);
        // This keeps the mutex reachable until the window closes, so later launches keep finding
        // it already created.
        GC.KeepAlive(mutex);
        return 0;
    }

    private static bool SendToRunning(string[] files)
    {
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out);
            // Waits at most 1500 ms; a timeout throws and makes the method return false.
            client.Connect(1500);
            // ASFW_ANY lets the receiving instance bring its window to the front.
            Native.AllowSetForegroundWindow(-1); // ASFW_ANY
            // Paths are joined with newlines. With no files, an empty string is sent, so the
            // connection itself still reaches the running instance.
            var payload = Encoding.UTF8.GetBytes(string.Join("\n", files.Length == 0 ? [""] : files));
            client.Write(payload);
            client.Flush();
            return true;
        }
        catch { return false; }
    }

    private static void StartPipeServer(MainForm form)
    {
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Only one server instance exists at a time; each loop iteration serves one
                    // client and then creates a new server.
                    using var server = new System.IO.Pipes.NamedPipeServerStream(PipeName,
                        System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.None);
                    server.WaitForConnection();
                    using var ms = new MemoryStream();
                    // CopyTo reads until the client closes its end, so the whole payload arrives
                    // before it is split.
                    server.CopyTo(ms);
                    var paths = Encoding.UTF8.GetString(ms.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // Paths that arrive before the form's handle exists are dropped; BeginInvoke
                    // moves the rest onto the UI thread.
                    if (form.IsHandleCreated)
                        form.BeginInvoke(new Action(() => form.OpenFromOtherInstance(paths)));
                }
                catch { Thread.Sleep(200); }
            }
        }) { IsBackground = true, Name = "pipe" };
        t.Start();
    }
}
