// Stand-in for native Scintilla: painting in one monospace font, keyboard and mouse input.
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ScintillaStandIn;

public sealed unsafe partial class View
{
    static readonly StringFormat Typo = new(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };

    int LineHeight { get { Metrics(); return _lh; } }

    void Metrics()
    {
        if (_fontZoom == _zoom && _font != null) return;
        _font?.Dispose();
        // All text is drawn in this one font at 10 points plus zoom, and style fonts and sizes
        // change nothing; Scintilla draws each style in its own font.
        _font = new Font("VL Gothic", Math.Max(2, 10 + _zoom), GraphicsUnit.Point);
        _fontZoom = _zoom;
        _cell = Measure.MeasureString(new string('M', 20), _font, PointF.Empty, Typo).Width / 20;
        _lh = Math.Max(1, (int)Math.Ceiling(_font.GetHeight(Measure)));
    }

    float X(int pos) => LeftPad + Cols(pos, true) * _cell;

    void Paint(Graphics g)
    {
        Metrics();
        var size = C.ClientSize;
        g.FillRectangle(Brushes.White, 0, 0, size.Width, size.Height);
        int s0 = SelStart, s1 = SelEnd, caretLine = D.LineOf(_caret);
        using var selBrush = new SolidBrush(Color.FromArgb(0xC0, 0xD8, 0xFF));
        using var lineBrush = new SolidBrush(Color.FromArgb(0xFF, 0xFA, 0xE0));
        int y = 0;
        for (int line = DocFromVisible(_first); line < D.Lines && y < size.Height; line++)
        {
            if (_hidden[line]) continue;
            int ls = D.Starts[line], le = D.LineEnd(line);
            if (line == caretLine) g.FillRectangle(lineBrush, 0, y, size.Width, _lh);
            if (s1 > s0 && s1 >= ls && s0 <= le && (s0 < le || s1 > le))
            {
                float x0 = X(Math.Max(s0, ls)), x1 = s1 > le ? X(le) + _cell : X(s1);
                g.FillRectangle(selBrush, x0, y, x1 - x0, _lh);
            }
            foreach (var kv in D.Ind)
                foreach (var r in kv.Value)
                    if (r.e > ls && r.s <= le)
                    {
                        float x0 = X(Math.Max(r.s, ls)), x1 = X(Math.Min(r.e, le));
                        using var pen = new Pen(_indFore.TryGetValue(kv.Key, out var c) ? c : Color.Green);
                        g.DrawRectangle(pen, x0, y, Math.Max(1, x1 - x0 - 1), _lh - 1);
                    }
            g.DrawString(Shown(ls, le), _font, Brushes.Black, LeftPad, y, Typo);
            if (line == caretLine && C.Focused) g.FillRectangle(Brushes.Black, X(_caret), y, 2, _lh);
            y += _lh;
        }
    }

    /// <summary>The text of a line as drawn: tabs expanded, control characters as '?'.</summary>
    string Shown(int s, int e)
    {
        var sb = new StringBuilder();
        int col = 0;
        for (int i = s; i < e;)
        {
            int c = CharAt(i, out int n), nc = Step(col, c, true);
            if (c == '\t') sb.Append(' ', nc - col);
            else sb.Append(c < 0x20 ? "?" : char.ConvertFromUtf32(c));
            col = nc; i += n;
        }
        return sb.ToString();
    }

    // ---------------- input ----------------
    void KeyDown(KeyEventArgs e)
    {
        if (e.Handled) return;
        bool sh = e.Shift, ctrl = e.Control;
        int x = sh ? 1 : 0;
        // Only these keys are bound; Scintilla's default keymap also has Ctrl+Left and Ctrl+Right
        // word moves, Shift+Tab back tab, and Shift+Delete, Ctrl+Insert and Shift+Insert for the
        // clipboard.
        int msg = (e.KeyCode, ctrl) switch
        {
            (Keys.Left, false) => 2304 + x, (Keys.Right, false) => 2306 + x,
            (Keys.Up, false) => 2302 + x, (Keys.Down, false) => 2300 + x,
            (Keys.Home, false) => 2312 + x, (Keys.End, false) => 2314 + x,
            (Keys.Home, true) => 2316 + x, (Keys.End, true) => 2318 + x,
            (Keys.PageUp, false) => 2320 + x, (Keys.PageDown, false) => 2322 + x,
            (Keys.Enter, false) => 2329, (Keys.Back, false) => 2326, (Keys.Delete, false) => 2180,
            (Keys.Tab, false) => sh ? 0 : 2327, (Keys.Insert, false) => sh ? 0 : 2324,
            (Keys.A, true) => 2013, (Keys.C, true) => 2178, (Keys.X, true) => 2177, (Keys.V, true) => 2179,
            (Keys.Z, true) => 2176, (Keys.Y, true) => 2011,
            _ => 0,
        };
        if (msg == 0) return;
        Message(msg, IntPtr.Zero, IntPtr.Zero);
        e.Handled = e.SuppressKeyPress = true;
    }

    void KeyPress(KeyPressEventArgs e)
    {
        char ch = e.KeyChar;
        if (e.Handled || ch < ' ' || ch == 0x7F) return;
        e.Handled = true;
        if (char.IsHighSurrogate(ch)) { _highSurrogate = ch; return; }
        if (char.IsLowSurrogate(ch)) { if (_highSurrogate != 0) Typed(new string(new[] { _highSurrogate, ch })); _highSurrogate = '\0'; return; }
        Typed(ch.ToString());
    }

    void Mouse(MouseEventArgs e, bool down)
    {
        if (down && e.Button != MouseButtons.Left) return;
        if (down) C.Focus();
        int p = FromPoint(e.X, e.Y, false);
        Sel(down && (Control.ModifierKeys & Keys.Shift) == 0 ? p : _anchor, p, !down);
    }
}
