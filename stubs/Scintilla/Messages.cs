// Stand-in for native Scintilla: the messages, with Scintilla's documented meanings.
// Anything not listed (styles, lexers, margins, colours, ...) is accepted and returns 0.
using System;
using System.Text;
using System.Windows.Forms;

namespace ScintillaStandIn;

public sealed unsafe partial class View
{
    public IntPtr Message(int msg, IntPtr wp, IntPtr lp)
    {
        if (_rec && (Recordable.Contains(msg) || (msg >= 2300 && msg <= 2349))) RecordMacro(msg, wp, lp);
        return (IntPtr)Handle(msg, (long)wp, (long)lp, wp, lp);
    }

    long Handle(int msg, long w, long l, IntPtr wp, IntPtr lp)
    {
        int iw = (int)w, il = (int)l, len = D.Len;
        switch (msg)
        {
            // ---- text ----
            case 2006: case 2183: return len; // GETLENGTH, GETTEXTLENGTH
            case 2181: // SETTEXT
                if (D.ReadOnly) return 0;
                D.BeginUndo(); D.Delete(0, len); Sel(0, 0); D.Insert(0, (byte*)lp, StrLen((byte*)lp)); D.EndUndo();
                Sel(0, 0); return 0;
            case 2182: return lp == IntPtr.Zero ? len : w <= 0 ? 0 : CopyOut(0, (int)Math.Min(w - 1, len), lp); // GETTEXT
            case 2520: return (long)D.P; // GETCHARACTERPOINTER
            case 2643: return (long)(D.P + Clamp(iw)); // GETRANGEPOINTER
            case 2162: { var t = (int*)lp; return CopyOut(t[0], t[1] < 0 ? len : t[1], *(IntPtr*)(t + 2)); } // GETTEXTRANGE
            case 2039: { var t = (long*)lp; return CopyOut((int)t[0], t[1] < 0 ? len : (int)t[1], (IntPtr)t[2]); } // GETTEXTRANGEFULL
            case 2161: return lp == IntPtr.Zero ? SelEnd - SelStart : CopyOut(SelStart, SelEnd, lp); // GETSELTEXT
            case 2190: _ts = iw; return 0;
            case 2191: return _ts;
            case 2192: _te = iw; return 0;
            case 2193: return _te;
            case 2686: _ts = iw; _te = il; return 0; // SETTARGETRANGE
            case 2194: // REPLACETARGET
            {
                int n = w < 0 ? StrLen((byte*)lp) : iw, s = Clamp(Math.Min(_ts, _te)), e = Clamp(Math.Max(_ts, _te));
                if (D.ReadOnly) return 0;
                D.BeginUndo(); D.Delete(s, e - s); D.Insert(s, (byte*)lp, n); D.EndUndo();
                _ts = s; _te = s + n; return n;
            }
            case 2170: ReplaceSel((byte*)lp, StrLen((byte*)lp)); return 0; // REPLACESEL
            case 2282: D.Insert(len, (byte*)lp, iw); return 0; // APPENDTEXT
            case 2001: { int p = _caret; if (D.Insert(p, (byte*)lp, iw)) Sel(p + iw, p + iw, true); return 0; } // ADDTEXT
            case 2003: D.Insert(w < 0 ? _caret : Clamp(iw), (byte*)lp, StrLen((byte*)lp)); return 0; // INSERTTEXT
            case 2645: D.Delete(Clamp(iw), Math.Min(il, len - Clamp(iw))); return 0; // DELETERANGE
            case 2004: if (D.Delete(0, len)) Sel(0, 0); return 0; // CLEARALL
            case 2180: // CLEAR
            {
                int s = SelStart, e = SelEnd == s ? Next(s) : SelEnd;
                if (D.Delete(s, e - s)) Sel(s, s, true);
                return 0;
            }
            // ---- selection, caret ----
            case 2008: return _caret;
            case 2009: return _anchor;
            case 2160: { int c = l < 0 ? len : il; Sel(w < 0 ? c : iw, c, true); return 0; } // SETSEL
            case 2141: Sel(_anchor, iw); return 0; // SETCURRENTPOS
            case 2026: Sel(iw, _caret); return 0; // SETANCHOR
            case 2142: Sel(iw, Math.Max(SelEnd, iw)); return 0; // SETSELECTIONSTART
            case 2144: Sel(Math.Min(SelStart, iw), iw); return 0; // SETSELECTIONEND
            case 2143: return SelStart;
            case 2145: return SelEnd;
            case 2556: Sel(iw, iw); return 0; // SETEMPTYSELECTION
            case 2025: Sel(iw, iw, true); return 0; // GOTOPOS
            case 2024: { int p = D.LineStart(Math.Max(0, Math.Min(iw, D.Lines - 1))); Sel(p, p, true); return 0; } // GOTOLINE
            case 2169: ScrollCaret(); return 0; // SCROLLCARET
            case 2013: Sel(0, len); return 0; // SELECTALL
            // Only one selection exists in this stub, so the count is fixed at 1; Scintilla can
            // hold several selections.
            case 2570: return 1; // GETSELECTIONS
            case 2422: _selMode = iw; return 0; // SETSELECTIONMODE
            case 2423: return _selMode;
            // ---- lines and positions ----
            case 2154: return D.Lines;
            case 2167: return w < 0 ? D.LineStart(D.LineOf(SelStart)) : w > D.Lines ? -1 : D.LineStart(iw); // POSITIONFROMLINE
            case 2136: return D.LineEnd(Math.Max(0, iw)); // GETLINEENDPOSITION
            case 2166: return D.LineOf(Clamp(iw)); // LINEFROMPOSITION
            case 2350: return w < 0 || w >= D.Lines ? 0 : D.LineStart(iw + 1) - D.LineStart(iw); // LINELENGTH
            case 2129: return Cols(Clamp(iw), false); // GETCOLUMN
            case 2456: return PosAtCol(Math.Max(0, Math.Min(iw, D.Lines - 1)), il, false, false); // FINDCOLUMN
            case 2417: return Prev(Snap(iw)); // POSITIONBEFORE
            case 2418: return Next(Snap(iw)); // POSITIONAFTER
            case 2266: case 2267: return Word(Clamp(iw), msg == 2266, l != 0); // WORDSTART/ENDPOSITION
            case 2022: case 2023: return FromPoint(iw, il, msg == 2023); // POSITIONFROMPOINT(CLOSE)
            case 2164: Metrics(); return LeftPad + (int)(Cols(Clamp(il), true) * _cell); // POINTXFROMPOSITION
            case 2165: return (VisibleFromDoc(D.LineOf(Clamp(il))) - _first) * LineHeight; // POINTYFROMPOSITION
            case 2279: return LineHeight; // TEXTHEIGHT
            // The style in wParam is ignored and every character is measured in the one monospace
            // cell; Scintilla measures with that style's font.
            case 2276: { Metrics(); var s = Str(lp); int c = 0; foreach (var ch in s) if (!char.IsLowSurrogate(ch)) c = Step(c, ch, true); return (int)(c * _cell); } // TEXTWIDTH
            // ---- scrolling and hidden lines ----
            case 2152: return _first;
            case 2613: SetFirst(iw); return 0;
            case 2370: return LinesOnScreen;
            case 2168: SetFirst(_first + il); return 0; // LINESCROLL
            case 2220: return VisibleFromDoc(iw);
            case 2221: return DocFromVisible(iw);
            case 2226: case 2227: // SHOWLINES, HIDELINES
                for (int i = Math.Max(0, iw); i <= il && i < D.Lines; i++) _hidden[i] = msg == 2227;
                _hiddenCount = 0; foreach (var h in _hidden) if (h) _hiddenCount++;
                SetFirst(_first); C.Invalidate(); return 0;
            case 2228: return w >= 0 && w < D.Lines && !_hidden[iw] ? 1 : 0; // GETLINEVISIBLE
            // ---- undo ----
            case 2176: case 2011: { int c = D.UndoRedo(msg == 2176); if (c >= 0) Sel(c, c, true); return 0; }
            case 2174: return D.CanUndo ? 1 : 0;
            case 2016: return D.CanRedo ? 1 : 0;
            case 2078: D.BeginUndo(); return 0;
            case 2079: D.EndUndo(); return 0;
            case 2175: D.EmptyUndo(); return 0;
            case 2012: D.Collect = w != 0; return 0;
            case 2014: D.SetSavePoint(); return 0;
            case 2159: return D.Modified ? 1 : 0;
            // ---- clipboard ----
            case 2178: case 2177: // COPY, CUT
                if (SelEnd > SelStart) try { Clipboard.SetText(Encoding.UTF8.GetString(D.P + SelStart, SelEnd - SelStart)); } catch (Exception) { }
                if (msg == 2177 && SelEnd > SelStart) ReplaceSel("");
                return 0;
            case 2179: { string t = null; try { t = Clipboard.GetText(); } catch (Exception) { } if (!string.IsNullOrEmpty(t)) ReplaceSel(t); return 0; }
            case 2173: return D.ReadOnly ? 0 : 1; // CANPASTE
            // ---- line ends, modes, zoom ----
            case 2030: return D.Eol;
            case 2031: D.Eol = iw; return 0;
            case 2029: ConvertEols(iw); return 0;
            case 2171: D.ReadOnly = w != 0; return 0;
            case 2140: return D.ReadOnly ? 1 : 0;
            case 2186: _over = w != 0; return 0;
            case 2187: return _over ? 1 : 0;
            case 2324: _over = !_over; return 0; // EDITTOGGLEOVERTYPE
            // A width of zero or less becomes 1 here, and the width belongs to this view;
            // Scintilla ignores a width below 1 and keeps the tab width in the document, shared by
            // all its views.
            case 2036: _tab = Math.Max(1, iw); C.Invalidate(); return 0; // SETTABWIDTH
            case 2373: SetZoom(iw); return 0;
            case 2374: return _zoom;
            case 2333: SetZoom(_zoom + 1); return 0;
            case 2334: SetZoom(_zoom - 1); return 0;
            // ---- keyboard commands ----
            case 2300: case 2301: case 2302: case 2303: case 2320: case 2321: case 2322: case 2323:
            {
                int line = D.LineOf(_caret), v = VisibleFromDoc(line), page = Math.Max(1, LinesOnScreen - 1);
                int step = msg is 2300 or 2301 ? 1 : msg is 2302 or 2303 ? -1 : msg is 2320 or 2321 ? -page : page;
                int want = _wantX >= 0 ? _wantX : Cols(_caret, true);
                int target = DocFromVisible(Math.Max(0, Math.Min(v + step, D.Lines - _hiddenCount - 1)));
                if (Math.Abs(step) > 1) SetFirst(_first + step);
                MoveTo(PosAtCol(target, want, true, false), (msg & 1) == 1);
                _wantX = want; return 0;
            }
            case 2304: case 2305: MoveTo(msg == 2304 && _caret != _anchor ? SelStart : Prev(_caret), msg == 2305); return 0;
            case 2306: case 2307: MoveTo(msg == 2306 && _caret != _anchor ? SelEnd : Next(_caret), msg == 2307); return 0;
            // VCHOME goes to the line start just like HOME; Scintilla's VCHOME goes to the first
            // non-blank character of the line and only from there to the line start.
            case 2312: case 2313: case 2331: case 2332: MoveTo(D.LineStart(D.LineOf(_caret)), (msg & 1) == 1); return 0; // HOME, VCHOME
            case 2314: case 2315: MoveTo(D.LineEnd(D.LineOf(_caret)), msg == 2315); return 0; // LINEEND
            case 2316: case 2317: MoveTo(0, msg == 2317); return 0; // DOCUMENTSTART
            case 2318: case 2319: MoveTo(len, msg == 2319); return 0; // DOCUMENTEND
            case 2326: // DELETEBACK
            {
                int s = _caret == _anchor ? Prev(_caret) : SelStart, e = _caret == _anchor ? _caret : SelEnd;
                if (D.Delete(s, e - s)) Sel(s, s, true);
                return 0;
            }
            // A tab character always replaces the selection; Scintilla inserts spaces when
            // SCI_SETUSETABS is off and indents every selected line when the selection spans
            // lines.
            case 2327: ReplaceSel("\t"); return 0; // TAB
            case 2329: ReplaceSel(Eol); return 0; // NEWLINE
            // ---- indicators ----
            case 2500: _indCur = iw; return 0;
            case 2502: _indVal = iw; return 0;
            case 2504: D.IndFill(_indCur, Clamp(iw), Clamp(iw + il), _indVal); C.Invalidate(); return 0;
            case 2505: D.IndClear(_indCur, Clamp(iw), Clamp(iw + il)); C.Invalidate(); return 0;
            case 2507: return D.IndValue(iw, il);
            case 2508: return D.IndStart(iw, il);
            case 2509: return D.IndEnd(iw, il);
            case 2082: _indFore[iw] = System.Drawing.Color.FromArgb(il & 0xFF, (il >> 8) & 0xFF, (il >> 16) & 0xFF); return 0; // INDICSETFORE
            // ---- markers ----
            case 2043: if (w < 0 || w >= D.Lines) return -1; D.Marks[iw] |= 1 << il; return iw * 32 + il + 1; // MARKERADD
            case 2044: if (w >= 0 && w < D.Lines) D.Marks[iw] &= l < 0 ? 0 : ~(1 << il); return 0; // MARKERDELETE
            case 2045: for (int i = 0; i < D.Lines; i++) D.Marks[i] &= w < 0 ? 0 : ~(1 << iw); return 0; // MARKERDELETEALL
            case 2046: return w >= 0 && w < D.Lines ? D.Marks[iw] : 0; // MARKERGET
            case 2047: for (int i = Math.Max(0, iw); i < D.Lines; i++) if ((D.Marks[i] & il) != 0) return i; return -1;
            case 2048: for (int i = Math.Min(iw, D.Lines - 1); i >= 0; i--) if ((D.Marks[i] & il) != 0) return i; return -1;
            // ---- documents, loader ----
            case 2357: return (long)D.Id;
            case 2358: SetDoc(Host.DocOf(lp)); return 0;
            // The document options in lParam are ignored, here and for SCI_CREATELOADER; Scintilla
            // reads them for choices such as text-only or large documents.
            case 2375: { var d = Host.NewDoc(w); return (long)d.Id; }
            case 2376: { var d = Host.DocOf(lp); if (d != null) d.Refs++; return 0; }
            case 2377: Host.Release(Host.DocOf(lp)); return 0;
            case 2632: return (long)Host.CreateLoader(w);
            // ---- macro recording ----
            case 3001: _rec = true; return 0;
            case 3002: _rec = false; return 0;
            default: return 0;
        }
    }

    void SetZoom(int z)
    {
        z = Math.Max(-10, Math.Min(60, z));
        if (z == _zoom) return;
        _zoom = z;
        SetFirst(_first); C.Invalidate();
        Notify(new SCNotification { code = 2018 });
    }

    int Word(int pos, bool start, bool onlyWord)
    {
        // The character classes are fixed, so SCI_SETWORDCHARS and the related messages have no
        // effect here, whereas Scintilla lets the application set them.
        int Kind(int i) { byte b = D.P[i]; return b == '\r' || b == '\n' ? 3 : b <= ' ' ? 0 : b >= 0x80 || b == '_' || char.IsLetterOrDigit((char)b) ? 1 : 2; }
        int k = start ? (pos > 0 ? Kind(pos - 1) : -1) : (pos < D.Len ? Kind(pos) : -1);
        if (k < 0 || k == 3 || (onlyWord && k != 1)) return pos;
        if (start) while (pos > 0 && Kind(pos - 1) == k) pos--;
        else while (pos < D.Len && Kind(pos) == k) pos++;
        return pos;
    }

    int FromPoint(int x, int y, bool close)
    {
        Metrics();
        int v = _first + (int)Math.Floor(y / (double)_lh);
        if (close && (y < 0 || v >= D.Lines - _hiddenCount)) return -1;
        int line = DocFromVisible(Math.Max(0, v));
        double col = (x - LeftPad) / _cell;
        int p = PosAtCol(line, col, true, true);
        if (close && (x < 0 || (p == D.LineEnd(line) && col > Cols(p, true) + 0.5))) return -1;
        return p;
    }
}
