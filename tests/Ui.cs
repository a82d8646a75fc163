using System.Reflection;
using DaltaZo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaZo.Tests;

/// <summary>
/// Runs test bodies on one UI thread (WinForms under Mono/Xvfb with the stand-in from stubs/),
/// answers message boxes and reaches the window's private parts.
/// </summary>
public static class Ui
{
    private static Control? _marshal;

    private static Control Marshal()
    {
        if (_marshal != null) return _marshal;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            TextFileIO.EnsureRegistered();
            NativeLoader.Prepare();
            _marshal = new Control();
            _ = _marshal.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return _marshal!;
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        Marshal().Invoke(new Action(() => { try { body(); } catch (Exception ex) { error = ex; } }));
        if (error != null) throw new Exception(error.Message, error);
    }

    public static void WaitUntil(Func<bool> done, int ms = 15000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int ms = 100) { var end = DateTime.Now.AddMilliseconds(ms); while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(5); } }

    /// <summary>Closes the next message box (or other modal dialog) with this answer and keeps its text.</summary>
    public static List<string> Answer(params DialogResult[] answers)
    {
        var seen = new List<string>();
        var queue = new Queue<DialogResult>(answers);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (box == null) return;
            // Mono's message box keeps its text in a field, not in a child control.
            var text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box);
            seen.Add(text + " " + string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)));
            box.DialogResult = queue.Dequeue();
            if (queue.Count == 0) timer.Dispose();
        };
        timer.Start();
        return seen;
    }

    /// <summary>Runs act on the next modal dialog (inside its modal loop).</summary>
    public static void OnDialog(Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal) is not { } dlg) return;
            timer.Dispose();
            act(dlg);
        };
        timer.Start();
    }

    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>A fresh data folder, then the main window as Program starts it, shown.</summary>
    public static MainForm Start(params string[] files)
    {
        if (Directory.Exists(AppInfo.DataDir)) Directory.Delete(AppInfo.DataDir, true);
        Directory.CreateDirectory(AppInfo.DataDir);
        return Show(files);
    }

    /// <summary>The main window over the existing data folder (a restart).</summary>
    public static MainForm Show(params string[] files)
    {
        var f = new MainForm(Settings.Load(), files);
        f.Show();
        WaitUntil(() => Docs(f).Count > 0);
        Pump();
        return f;
    }

    public static List<EditorDoc> Docs(MainForm f) => Field<TabBar>(f, "_tabs").Docs;
    public static EditorDoc Cur(MainForm f) => Field<EditorDoc>(f, "_cur");
    public static void Cmd(MainForm f, string id) => Field<CommandTable>(f, "_cmds").Get(id)!.Run!();

    public static T Field<T>(object o, string name)
        => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    public static object? Call(object o, string name, params object?[] args)
    {
        try { return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(o, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "daltazo-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
