namespace DaltaZo;

/// <summary>
/// The document in small: each line is a row of LinePx pixels with its words as bars, the lines
/// on screen are shaded, and a click scrolls the editor there.
/// </summary>
public sealed class Minimap : Control
{
    public const int LinePx = 2;

    public Minimap()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    /// <summary>The editor shown (the current one); null shows nothing.</summary>
    public Func<SciEditor?>? Source { get; set; }

    /// <summary>
    /// First document line at the top of the map. A document longer than the map scrolls with
    /// the editor, so the top of the document shows at first 0 and its end at the last first line.
    /// </summary>
    public static int TopLine(int lines, int first, int onScreen, int rows)
    {
        if (lines <= rows) return 0;
        int lastFirst = Math.Max(1, lines - onScreen);
        return (int)((long)Math.Min(first, lastFirst) * (lines - rows) / lastFirst);
    }

    /// <summary>The document line under a point y of the map (clamped to the document).</summary>
    public static int LineAt(int y, int top, int lines) => Math.Clamp(top + y / LinePx, 0, Math.Max(0, lines - 1));

    private (SciEditor Ed, int Lines, int First, int OnScreen, int Top)? State()
    {
        if (Source?.Invoke() is not { IsHandleCreated: true } ed) return null;
        int lines = ed.LineCount, onScreen = ed.LinesOnScreen;
        int first = (int)ed.Send(Sci.SCI_DOCLINEFROMVISIBLE, ed.FirstVisibleLine);
        return (ed, lines, first, onScreen, TopLine(lines, first, onScreen, Height / LinePx));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (State() is not (var ed, var lines, var first, var onScreen, var top)) return;
        using var bar = new SolidBrush(Color.FromArgb(150, ForeColor));
        using var shade = new SolidBrush(Color.FromArgb(40, ForeColor));
        for (int line = top, y = 0; line < lines && y < Height; line++, y += LinePx)
        {
            var bytes = ed.RangeBytes(ed.LineStart(line), ed.LineEnd(line));
            // One pixel per byte (a tab is four), words as bars.
            int x = 2, start = -1;
            for (int i = 0; i <= bytes.Length && x < Width; i++)
            {
                bool blank = i == bytes.Length || bytes[i] is (byte)' ' or (byte)'\t';
                if (!blank && start < 0) start = x;
                if (blank && start >= 0) { e.Graphics.FillRectangle(bar, start, y, x - start, LinePx - 1); start = -1; }
                x += i < bytes.Length && bytes[i] == '\t' ? 4 : 1;
            }
        }
        e.Graphics.FillRectangle(shade, 0, (first - top) * LinePx, Width, Math.Max(1, Math.Min(onScreen, lines - first)) * LinePx);
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); ScrollTo(e); }

    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (e.Button == MouseButtons.Left) ScrollTo(e); }

    /// <summary>Puts the line under the mouse in the middle of the editor.</summary>
    private void ScrollTo(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || State() is not (var ed, var lines, _, var onScreen, var top)) return;
        ed.FirstVisibleLine = Math.Max(0, ed.VisibleFromDocLine(LineAt(e.Y, top, lines)) - onScreen / 2);
        Invalidate();
    }
}
