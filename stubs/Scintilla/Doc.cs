// Stand-in for native Scintilla: a document of UTF-8 bytes with line starts, undo, markers
// and indicators, shared by the views showing it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ScintillaStandIn;

public sealed unsafe class Doc
{
    public readonly IntPtr Id;
    public byte* P; public int Len, Cap; // P[Len] is always 0
    public readonly List<int> Starts = new() { 0 };
    public readonly List<int> Marks = new() { 0 }; // marker mask per line
    public readonly List<View> Views = new();
    public readonly Dictionary<int, List<(int s, int e, int v)>> Ind = new();
    public int Refs = 1, Eol;
    public bool ReadOnly, Collect = true;

    [DllImport("libc")] static extern IntPtr memmove(byte* dst, byte* src, IntPtr n);

    sealed class Act { public bool Ins; public int Pos; public byte[] Data; }
    sealed class Group { public List<Act> Acts = new(); public bool Typing; }
    readonly List<Group> _undo = new(), _redo = new();
    Group _open; int _depth, _save;

    public Doc(IntPtr id, int capacity)
    {
        Id = id; Cap = Math.Max(capacity + 1, 256);
        P = (byte*)Marshal.AllocHGlobal(Cap); P[0] = 0;
    }
    public void Free() { if (P != null) Marshal.FreeHGlobal((IntPtr)P); P = null; Len = Cap = 0; }

    public int Lines => Starts.Count;
    public int LineOf(int pos)
    {
        int lo = 0, hi = Starts.Count - 1;
        while (lo < hi) { int m = (lo + hi + 1) / 2; if (Starts[m] <= pos) lo = m; else hi = m - 1; }
        return lo;
    }
    public int LineStart(int line) => line >= Starts.Count ? Len : Starts[Math.Max(0, line)];
    public int LineEnd(int line)
    {
        if (line >= Starts.Count) return Len;
        int s = Starts[line], e = LineStart(line + 1);
        if (e > s && P[e - 1] == '\n') e--;
        if (e > s && P[e - 1] == '\r') e--;
        return e;
    }
    public bool Modified => _save != _undo.Count;
    public bool CanUndo => _undo.Count > 0 && !ReadOnly;
    public bool CanRedo => _redo.Count > 0 && !ReadOnly;
    public byte[] Bytes(int s, int e) { var b = new byte[e - s]; Marshal.Copy((IntPtr)(P + s), b, 0, e - s); return b; }

    // ---- editing with undo ----
    public bool Insert(int pos, byte[] data, bool typing = false)
    {
        if (data.Length == 0) return true;
        fixed (byte* p = data) return Insert(pos, p, data.Length, typing);
    }
    public bool Insert(int pos, byte* data, int n, bool typing = false)
    {
        // A read-only document refuses the change here without any notification; Scintilla first
        // sends SCN_MODIFYATTEMPTRO so the application can lift the read-only state.
        if (ReadOnly || n <= 0) return n == 0;
        var act = new Act { Ins = true, Pos = pos, Data = new byte[n] };
        Marshal.Copy((IntPtr)data, act.Data, 0, n);
        bool was = Modified;
        Record(act, typing);
        Raw(pos, 0, data, n, true);
        SavePointCheck(was);
        return true;
    }
    public bool Delete(int pos, int n)
    {
        if (ReadOnly || n <= 0) return n == 0;
        bool was = Modified;
        // Deletions are always recorded as separate undo steps, so each Backspace is undone alone;
        // Scintilla joins consecutive deletions made with Backspace or Delete into one step.
        Record(new Act { Ins = false, Pos = pos, Data = Bytes(pos, pos + n) }, false);
        Raw(pos, n, null, 0, true);
        SavePointCheck(was);
        return true;
    }

    void Record(Act a, bool typing)
    {
        if (!Collect) return;
        if (_save > _undo.Count) _save = -1; // the save point was in the discarded redo branch
        _redo.Clear();
        if (_depth > 0 && _open != null) { _open.Acts.Add(a); return; }
        var last = _undo.Count > 0 ? _undo[_undo.Count - 1] : null;
        if (typing && _depth == 0 && last != null && last.Typing && _save != _undo.Count
            && last.Acts[0].Pos + last.Acts[0].Data.Length == a.Pos)
        { // consecutive typing is one undo step
            var o = last.Acts[0];
            var merged = new byte[o.Data.Length + a.Data.Length];
            o.Data.CopyTo(merged, 0); a.Data.CopyTo(merged, o.Data.Length);
            o.Data = merged;
            return;
        }
        var g = new Group { Typing = typing && _depth == 0 };
        g.Acts.Add(a);
        _undo.Add(g);
        if (_depth > 0) _open = g;
    }
    public void BeginUndo() { _depth++; }
    public void EndUndo() { if (_depth > 0 && --_depth == 0) _open = null; }
    public void EmptyUndo() { _undo.Clear(); _redo.Clear(); _open = null; _save = 0; }
    public void SetSavePoint() { _save = _undo.Count; Notify(2002); }

    /// <summary>Undo (or redo) one group; returns the caret position after it, or -1.</summary>
    public int UndoRedo(bool undo)
    {
        var from = undo ? _undo : _redo;
        if (ReadOnly || from.Count == 0) return -1;
        bool was = Modified;
        var g = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        (undo ? _redo : _undo).Add(g);
        g.Typing = false;   // typing after an undo or redo starts a new step
        int caret = 0;
        for (int k = 0; k < g.Acts.Count; k++)
        {
            var a = g.Acts[undo ? g.Acts.Count - 1 - k : k];
            bool ins = a.Ins != undo;
            fixed (byte* p = a.Data) Raw(a.Pos, ins ? 0 : a.Data.Length, p, ins ? a.Data.Length : 0, true);
            caret = ins ? a.Pos + a.Data.Length : a.Pos;
        }
        _open = null; _depth = 0;
        SavePointCheck(was);
        return caret;
    }

    void SavePointCheck(bool was)
    {
        if (was != Modified) Notify(was ? 2002 : 2003); // SCN_SAVEPOINTREACHED / LEFT
    }
    void Notify(int code) { foreach (var v in Views.ToArray()) v.Notify(new SCNotification { code = code }); }

    /// <summary>Replaces del bytes at pos with n bytes; keeps line starts, markers, indicators and views in step.</summary>
    public bool Raw(int pos, int del, byte* ins, int n, bool notify)
    {
        int line = LineOf(pos), oldLines = Starts.Count;
        if (Len - del + n + 1 > Cap)
        {
            Cap = Math.Max(Len - del + n + 1, Cap * 2);
            P = (byte*)Marshal.ReAllocHGlobal((IntPtr)P, (IntPtr)Cap);
        }
        memmove(P + pos + n, P + pos + del, (IntPtr)(Len - pos - del)); // Mono's Buffer.MemoryCopy is not overlap-safe
        if (n > 0) Buffer.MemoryCopy(ins, P + pos, n, n);
        Len += n - del;
        P[Len] = 0;
        // Line starts: rescan from the line before the change to the first untouched start.
        int a = Math.Max(0, line - 1), b = a + 1, delta = n - del;
        while (b < Starts.Count && Starts[b] <= pos + del + 1) b++;
        Starts.RemoveRange(a + 1, b - a - 1);
        for (int i = a + 1; i < Starts.Count; i++) Starts[i] += delta;
        int end = a + 1 < Starts.Count ? Starts[a + 1] : Len + 1;
        var found = new List<int>();
        for (int i = Starts[a]; i <= end - 2; i++)
            if (P[i] == '\n' || (P[i] == '\r' && (i + 1 >= Len || P[i + 1] != '\n'))) found.Add(i + 1);
        Starts.InsertRange(a + 1, found);
        int added = Starts.Count - oldLines;
        if (added > 0) Marks.InsertRange(line + 1, new int[added]);
        else if (added < 0)
        {
            for (int i = line + 1; i <= line - added; i++) Marks[line] |= Marks[i];
            Marks.RemoveRange(line + 1, -added);
        }
        foreach (var runs in Ind.Values)
            for (int i = runs.Count - 1; i >= 0; i--)
            {
                var (s, e, v) = runs[i];
                if (del > 0) { s = MapDel(s, pos, del); e = MapDel(e, pos, del); }
                if (n > 0) { if (pos <= s) { s += n; e += n; } else if (pos < e) e += n; }
                if (e > s) runs[i] = (s, e, v); else runs.RemoveAt(i);
            }
        foreach (var v in Views.ToArray()) v.Edited(pos, del, n, line, added, notify);
        return true;
    }
    static int MapDel(int x, int pos, int del) => x <= pos ? x : x >= pos + del ? x - del : pos;

    // ---- indicators ----
    public List<(int s, int e, int v)> Runs(int ind)
    {
        if (!Ind.TryGetValue(ind, out var r)) Ind[ind] = r = new();
        return r;
    }
    public void IndClear(int ind, int s, int e)
    {
        var r = Runs(ind);
        for (int i = r.Count - 1; i >= 0; i--)
        {
            var (rs, re, v) = r[i];
            if (re <= s || rs >= e) continue;
            r.RemoveAt(i);
            if (re > e) r.Insert(i, (e, re, v));
            if (rs < s) r.Insert(i, (rs, s, v));
        }
    }
    public void IndFill(int ind, int s, int e, int value)
    {
        if (e <= s) return;
        IndClear(ind, s, e);
        if (value == 0) return;
        var r = Runs(ind);
        int i = 0;
        while (i < r.Count && r[i].s < s) i++;
        r.Insert(i, (s, e, value));
        if (i + 1 < r.Count && r[i + 1].s == e && r[i + 1].v == value) { r[i] = (s, r[i + 1].e, value); r.RemoveAt(i + 1); }
        if (i > 0 && r[i - 1].e == s && r[i - 1].v == value) { r[i - 1] = (r[i - 1].s, r[i].e, value); r.RemoveAt(i); }
    }
    public int IndValue(int ind, int pos) { foreach (var x in Runs(ind)) if (x.s <= pos && pos < x.e) return x.v; return 0; }
    public int IndStart(int ind, int pos)
    {
        int st = 0;
        foreach (var x in Runs(ind)) { if (x.s <= pos && pos < x.e) return x.s; if (x.e <= pos) st = x.e; }
        return st;
    }
    public int IndEnd(int ind, int pos)
    {
        foreach (var x in Runs(ind)) { if (x.s <= pos && pos < x.e) return x.e; if (x.s > pos) return x.s; }
        return Len;
    }
}
