// Stand-in for native Scintilla: one view per "Scintilla" control. Answers the messages the
// program sends, sends notifications through the control's WndProc, paints and edits.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ScintillaStandIn;

[StructLayout(LayoutKind.Sequential)]
public struct SCNotification
{
    public IntPtr hwndFrom, idFrom;
    public int code;
    public IntPtr position;
    public int ch, modifiers, modificationType;
    public IntPtr text, length, linesAdded;
    public int message;
    public IntPtr wParam, lParam;
    public IntPtr line;
    public int foldLevelNow, foldLevelPrev, margin, listType, x, y, token;
    public IntPtr annotationLinesAdded;
    public int updated, listCompletionMethod, characterSource;
}

public sealed unsafe partial class View
{
    static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly Graphics Measure = Graphics.FromImage(new Bitmap(1, 1));
    static readonly HashSet<int> Recordable = new() { 2001, 2003, 2004, 2013, 2024, 2025, 2170, 2177, 2178, 2179, 2180, 2282, 2367, 2368 };
    const int LeftPad = 2;

    public readonly Control C;
    public readonly IntPtr Ptr;
    public Doc D;
    int _caret, _anchor, _first, _zoom, _selMode, _ts, _te, _indCur, _indVal = 1, _tab = 8, _wantX = -1, _ui;
    bool _over, _rec;
    List<bool> _hidden = new() { false };
    int _hiddenCount;
    readonly Dictionary<int, Color> _indFore = new();
    Font _font; float _cell; int _lh, _fontZoom = int.MinValue;
    char _highSurrogate;

    public View(Control c, IntPtr ptr, Doc d)
    {
        C = c; Ptr = ptr; D = d; d.Views.Add(this);
        c.Paint += (s, e) => Paint(e.Graphics);
        c.KeyDown += (s, e) => KeyDown(e);
        c.KeyPress += (s, e) => KeyPress(e);
        c.MouseDown += (s, e) => Mouse(e, true);
        c.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) Mouse(e, false); };
        // Scrolls a fixed three lines per 120-unit wheel notch, and integer division drops smaller
        // deltas; Scintilla instead takes the number of lines per notch from the Windows wheel
        // setting.
        c.MouseWheel += (s, e) => { SetFirst(_first - e.Delta / 120 * 3); };
        c.Resize += (s, e) => { SetFirst(_first); C.Invalidate(); };
        c.GotFocus += (s, e) => C.Invalidate();
        c.LostFocus += (s, e) => C.Invalidate();
    }

    // ---------------- notifications ----------------
    public void Notify(SCNotification n)
    {
        if (!C.IsHandleCreated || C.IsDisposed) return;
        n.hwndFrom = C.Handle;
        var p = Marshal.AllocHGlobal(Marshal.SizeOf<SCNotification>());
        try
        {
            Marshal.StructureToPtr(n, p, false);
            WndProc.Invoke(C, new object[] { System.Windows.Forms.Message.Create(C.Handle, 0x204E, IntPtr.Zero, p) });
        }
        catch (TargetInvocationException e) { Application.OnThreadException(e.InnerException); }
        finally { Marshal.FreeHGlobal(p); }
    }

    /// <summary>SCN_UPDATEUI is sent later, as Scintilla does when it paints.</summary>
    void UI(int flags)
    {
        C.Invalidate();
        if (_ui == 0 && C.IsHandleCreated)
            C.BeginInvoke((Action)(() => { int f = _ui; _ui = 0; if (f != 0) Notify(new SCNotification { code = 2007, updated = f }); }));
        _ui |= flags;
    }

    /// <summary>Called by the document after each change, for every view showing it.</summary>
    public void Edited(int pos, int del, int ins, int line, int added, bool notify)
    {
        int Map(int x) => del > 0 ? (x <= pos ? x : x >= pos + del ? x - del : pos) : (x > pos ? x + ins : x);
        _caret = Map(_caret); _anchor = Map(_anchor);
        if (added > 0) _hidden.InsertRange(line + 1, new bool[added]);
        else if (added < 0) _hidden.RemoveRange(line + 1, -added);
        _hiddenCount = 0;
        if (added != 0) foreach (var h in _hidden) if (h) _hiddenCount++;
        if (!notify) return;
        // Sends only one notification, after the change, with just the insert or delete flag;
        // Scintilla by default also reports the change before it happens and adds flags telling
        // whether the user, an undo or a redo made it.
        Notify(new SCNotification
        {
            code = 2008, modificationType = del > 0 ? 2 : 1, position = (IntPtr)pos,
            length = (IntPtr)(del > 0 ? del : ins), linesAdded = (IntPtr)added,
            text = del > 0 ? IntPtr.Zero : (IntPtr)(D.P + pos),
        });
        UI(1);
    }

    void RecordMacro(int msg, IntPtr w, IntPtr l) => Notify(new SCNotification { code = 2009, message = msg, wParam = w, lParam = l });

    // ---------------- positions ----------------
    int Clamp(int p) => Math.Max(0, Math.Min(p, D.Len));
    int Snap(int p) { p = Clamp(p); while (p > 0 && p < D.Len && (D.P[p] & 0xC0) == 0x80) p--; return p; }
    int Next(int p)
    {
        if (p >= D.Len) return D.Len;
        if (D.P[p] == '\r' && p + 1 < D.Len && D.P[p + 1] == '\n') return p + 2;
        p++;
        while (p < D.Len && (D.P[p] & 0xC0) == 0x80) p++;
        return p;
    }
    int Prev(int p)
    {
        if (p <= 0) return 0;
        if (p >= 2 && D.P[p - 1] == '\n' && D.P[p - 2] == '\r') return p - 2;
        p--;
        while (p > 0 && (D.P[p] & 0xC0) == 0x80) p--;
        return p;
    }
    /// <summary>Decodes the UTF-8 character at i; invalid bytes count as one U+FFFD.</summary>
    int CharAt(int i, out int len)
    {
        int b = D.P[i];
        len = b < 0x80 ? 1 : b >= 0xF0 ? 4 : b >= 0xE0 ? 3 : b >= 0xC0 ? 2 : 0;
        if (len == 0 || i + len > D.Len) { len = 1; return 0xFFFD; }
        if (len == 1) return b;
        int c = b & (0x7F >> len);
        for (int k = 1; k < len; k++) { if ((D.P[i + k] & 0xC0) != 0x80) { len = 1; return 0xFFFD; } c = c << 6 | (D.P[i + k] & 0x3F); }
        return c;
    }
    /// <summary>
    /// Chooses double-width characters from a fixed table of code-point ranges, while Scintilla
    /// measures each character with the font when it lays out text.
    /// </summary>
    static bool Wide(int c) => c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
        || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6) || c >= 0x1F000);
    int Step(int col, int c, bool wide) => c == '\t' ? (col / _tab + 1) * _tab : col + (wide && Wide(c) ? 2 : 1);

    /// <summary>Columns (tabs expanded; wide: East Asian wide characters count 2) from the line start to pos.</summary>
    int Cols(int pos, bool wide)
    {
        int i = D.Starts[D.LineOf(pos)], col = 0;
        while (i < pos) { col = Step(col, CharAt(i, out int n), wide); i += n; }
        return col;
    }
    /// <summary>Position on a line at a column; nearest rounds to the nearer character edge.</summary>
    int PosAtCol(int line, double col, bool wide, bool nearest)
    {
        int i = D.LineStart(line), end = D.LineEnd(line), c = 0;
        while (i < end)
        {
            int nc = Step(c, CharAt(i, out int n), wide);
            if (nearest ? (c + nc) / 2.0 > col : nc > col) break;
            c = nc; i += n;
        }
        return i;
    }

    // ---------------- lines shown ----------------
    int VisibleFromDoc(int line)
    {
        line = Math.Max(0, Math.Min(line, D.Lines));
        if (_hiddenCount == 0) return line;
        int v = 0;
        for (int i = 0; i < line; i++) if (!_hidden[i]) v++;
        return v;
    }
    int DocFromVisible(int v)
    {
        if (_hiddenCount == 0) return Math.Max(0, Math.Min(v, D.Lines - 1));
        for (int i = 0; i < D.Lines; i++) if (!_hidden[i] && v-- <= 0) return i;
        return D.Lines - 1;
    }
    int LinesOnScreen { get { Metrics(); return Math.Max(1, C.ClientSize.Height / _lh); } }
    void SetFirst(int v)
    {
        v = Math.Max(0, Math.Min(v, D.Lines - _hiddenCount - LinesOnScreen));
        if (v != _first) { _first = v; UI(4); }
    }
    void ScrollCaret()
    {
        int v = VisibleFromDoc(D.LineOf(_caret)), los = LinesOnScreen;
        if (v < _first) SetFirst(v);
        else if (v >= _first + los) SetFirst(v - los + 1);
    }

    // ---------------- selection and editing ----------------
    int SelStart => Math.Min(_caret, _anchor);
    int SelEnd => Math.Max(_caret, _anchor);
    void Sel(int anchor, int caret, bool scroll = false)
    {
        _anchor = Snap(anchor); _caret = Snap(caret); _wantX = -1;
        if (scroll) ScrollCaret();
        UI(2);
    }
    void MoveTo(int pos, bool extend) => Sel(extend ? _anchor : pos, pos, true);

    /// <summary>Replaces the selection with text; the caret goes after it.</summary>
    bool ReplaceSel(byte* text, int n, bool typing = false)
    {
        if (D.ReadOnly) return false;
        int s = SelStart, e = SelEnd;
        if (e > s) { D.BeginUndo(); D.Delete(s, e - s); }
        D.Insert(s, text, n, typing && e == s);
        if (e > s) D.EndUndo();
        Sel(s + n, s + n, true);
        return true;
    }
    bool ReplaceSel(string s, bool typing = false) { var b = Encoding.UTF8.GetBytes(s); fixed (byte* p = b) return ReplaceSel(p, b.Length, typing); }
    string Eol => D.Eol == 1 ? "\r" : D.Eol == 2 ? "\n" : "\r\n";

    static int StrLen(byte* p) { int n = 0; if (p != null) while (p[n] != 0) n++; return n; }
    static string Str(IntPtr p) { var b = (byte*)p; return b == null ? "" : Encoding.UTF8.GetString(b, StrLen(b)); }
    int CopyOut(int s, int e, IntPtr dest, bool nul = true)
    {
        s = Clamp(s); e = Math.Max(s, Clamp(e));
        if (dest != IntPtr.Zero) { Buffer.MemoryCopy(D.P + s, (byte*)dest, e - s, e - s); if (nul) ((byte*)dest)[e - s] = 0; }
        return e - s;
    }

    void Typed(string s)
    {
        if (D.ReadOnly) return;
        if (_over && _caret == _anchor && _caret < D.LineEnd(D.LineOf(_caret))) _anchor = Next(_caret);
        var b = Encoding.UTF8.GetBytes(s + "\0");
        if (_rec) fixed (byte* p = b) RecordMacro(2170, IntPtr.Zero, (IntPtr)p);
        fixed (byte* p = b) ReplaceSel(p, b.Length - 1, true);
        Notify(new SCNotification { code = 2001, ch = char.IsSurrogatePair(s, 0) ? char.ConvertToUtf32(s, 0) : s[0] });
    }

    void ConvertEols(int mode)
    {
        string eol = mode == 1 ? "\r" : mode == 2 ? "\n" : "\r\n";
        string text = Encoding.UTF8.GetString(D.P, D.Len);
        string conv = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", eol);
        if (conv == text) return;
        int line = D.LineOf(_caret), col = _caret - D.Starts[line];
        var b = Encoding.UTF8.GetBytes(conv);
        D.BeginUndo();
        D.Delete(0, D.Len);
        D.Insert(0, b);
        D.EndUndo();
        int p = Math.Min(D.LineStart(line) + col, D.LineEnd(Math.Min(line, D.Lines - 1)));
        Sel(p, p);
    }

    void SetDoc(Doc d)
    {
        D.Views.Remove(this);
        Host.Release(D);
        if (d == null) d = Host.NewDoc(0); else d.Refs++;
        D = d; d.Views.Add(this);
        _hidden = new List<bool>(new bool[d.Lines]); _hiddenCount = 0;
        _caret = _anchor = _first = _ts = _te = 0;
        UI(1 | 2 | 4);
    }
}
