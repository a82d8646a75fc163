// Stand-in for native Scintilla: entry point, SendMessage and direct-function callbacks,
// document pointers and the loader (SCI_CREATELOADER).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScintillaStandIn;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
delegate IntPtr SendFn(IntPtr a, int msg, IntPtr w, IntPtr l);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
delegate int LoaderRelease(IntPtr loader);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
unsafe delegate int LoaderAdd(IntPtr loader, byte* data, IntPtr length);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
delegate IntPtr LoaderConvert(IntPtr loader);

public static unsafe class Host
{
    [DllImport("user32.dll")] static extern void WinStubSetSendCallback(IntPtr fn);

    static readonly System.Reflection.PropertyInfo CreateParams = typeof(Control).GetProperty("CreateParams",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    static SendFn _send, _direct; // kept alive: native code holds their pointers
    static LoaderRelease _lRelease;
    static LoaderAdd _lAdd;
    static LoaderConvert _lConvert;
    static IntPtr _directPtr, _loaderTable;
    static readonly Dictionary<Control, View> Views = new();
    static readonly Dictionary<IntPtr, View> ViewIds = new();
    static readonly Dictionary<IntPtr, Doc> Docs = new();
    static readonly Dictionary<IntPtr, Doc> Loaders = new();
    static long _nextId = 0x10000;

    /// <summary>Called once by the stub LoadLibraryW("Scintilla.dll").</summary>
    public static void Start()
    {
        _send = OnSendMessage;
        _direct = OnDirect;
        _directPtr = Marshal.GetFunctionPointerForDelegate(_direct);
        WinStubSetSendCallback(Marshal.GetFunctionPointerForDelegate(_send));
    }

    static IntPtr OnSendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l)
    {
        // Only windows of the class "Scintilla" are answered; messages to other windows do nothing.
        var c = Control.FromHandle(hwnd);
        if (c == null || (!Views.ContainsKey(c) && (CreateParams.GetValue(c) as CreateParams)?.ClassName != "Scintilla")) return IntPtr.Zero;
        return Call(ViewOf(c), msg, w, l);
    }

    static IntPtr OnDirect(IntPtr ptr, int msg, IntPtr w, IntPtr l) => ViewIds.TryGetValue(ptr, out var v) ? Call(v, msg, w, l) : IntPtr.Zero;

    static IntPtr Call(View v, int msg, IntPtr w, IntPtr l)
    {
        try { return msg == 2184 ? _directPtr : msg == 2185 ? v.Ptr : v.Message(msg, w, l); } // SCI_GETDIRECTFUNCTION, SCI_GETDIRECTPOINTER
        catch (Exception e) { Console.Error.WriteLine("Scintilla stand-in: " + e); return IntPtr.Zero; }
    }

    static View ViewOf(Control c)
    {
        if (Views.TryGetValue(c, out var v)) return v;
        // The view and its empty document are made on the first message a Scintilla window
        // receives, not when the window is created as in Scintilla.
        v = new View(c, NewId(), NewDoc(0));
        Views[c] = v;
        ViewIds[v.Ptr] = v;
        c.Disposed += (s, e) => { Views.Remove(c); ViewIds.Remove(v.Ptr); Release(v.D); };
        return v;
    }

    static IntPtr NewId() { lock (Docs) return (IntPtr)(_nextId += 16); }

    public static Doc NewDoc(long capacity)
    {
        var d = new Doc(NewId(), (int)Math.Min(Math.Max(capacity, 0), int.MaxValue / 2));
        lock (Docs) Docs[d.Id] = d;
        return d;
    }

    public static Doc DocOf(IntPtr id) { lock (Docs) return Docs.TryGetValue(id, out var d) ? d : null; }

    public static void Release(Doc d)
    {
        if (d == null || --d.Refs > 0) return;
        lock (Docs) Docs.Remove(d.Id);
        d.Free();
    }

    /// <summary>SCI_CREATELOADER: an object whose first field points at {Release, AddData, ConvertToDocument}.</summary>
    public static IntPtr CreateLoader(long bytes)
    {
        if (_loaderTable == IntPtr.Zero)
        {
            _lRelease = l => { lock (Loaders) { if (Loaders.TryGetValue(l, out var d)) { Loaders.Remove(l); Release(d); } } Marshal.FreeHGlobal(l); return 0; };
            _lAdd = (l, data, n) => { Doc d; lock (Loaders) d = Loaders[l]; return d.Raw(d.Len, 0, data, (int)n, false) ? 0 : -1; };
            _lConvert = l => { Doc d; lock (Loaders) { d = Loaders[l]; Loaders.Remove(l); } Marshal.FreeHGlobal(l); return d.Id; };
            var t = (IntPtr*)Marshal.AllocHGlobal(3 * IntPtr.Size);
            t[0] = Marshal.GetFunctionPointerForDelegate(_lRelease);
            t[1] = Marshal.GetFunctionPointerForDelegate(_lAdd);
            t[2] = Marshal.GetFunctionPointerForDelegate(_lConvert);
            _loaderTable = (IntPtr)t;
        }
        var p = Marshal.AllocHGlobal(2 * IntPtr.Size);
        *(IntPtr*)p = _loaderTable;
        lock (Loaders) Loaders[p] = NewDoc(bytes);
        return p;
    }
}
