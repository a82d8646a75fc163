using System.Text;
using System.Text.RegularExpressions;

namespace DaltaZo;

/// <summary>
/// Find / replace, find again, the line filter bar, go to line, the command palette and the
/// highlighting of the selected word.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>Indicator of the selected word's other occurrences (FindForm uses 9, marks 8).</summary>
    private const int HighlightIndicator = 10;

    /// <summary>Opens the dialog with a one-line selection as the pattern.</summary>
    private void ShowFind(bool replace)
    {
        _find ??= new FindForm(this);
        var ed = CurrentEditor;
        string initial = ed != null && ed.SelStart != ed.SelEnd && ed.LineOf(ed.SelStart) == ed.LineOf(ed.SelEnd)
            ? ed.Range(ed.SelStart, ed.SelEnd) : "";
        _find.ShowFor(replace, initial);
    }

    /// <summary>Repeats the dialog's last pattern; without one the dialog opens.</summary>
    private void FindAgain(bool forward)
    {
        if (_find == null || _find.LastPattern.Length == 0) { ShowFind(false); return; }
        _find.Find(forward);
    }

    private void ShowFilterBar()
    {
        _filterBar.Visible = true;
        _filterBox.Focus();
        _filterBox.SelectAll();
    }

    /// <summary>Enter filters the current editor's lines, Esc shows them all and hides the bar.</summary>
    private void SetupFilterBar()
    {
        _filterBar.Controls.AddRange(new Control[] { _filterBox, _filterRegex, _filterCase, _filterInvert, _filterInfo });
        _filterBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { ApplyFilter(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { ClearFilter(); e.SuppressKeyPress = true; }
        };
    }

    private void ApplyFilter()
    {
        var ed = CurrentEditor;
        if (ed == null) return;
        if (_filterBox.Text.Length == 0) { LineFilter.Clear(ed); _filterInfo.Text = ""; return; }
        var o = new SearchOptions { Pattern = _filterBox.Text, Regex = _filterRegex.Checked, MatchCase = _filterCase.Checked };
        try
        {
            int n = LineFilter.Apply(ed, o, _filterInvert.Checked);
            _filterInfo.Text = $"{n:N0} / {ed.LineCount:N0} 行を表示";
        }
        catch (ArgumentException ex) { _filterInfo.Text = "正規表現の誤り: " + ex.Message; }
    }

    private void ClearFilter()
    {
        if (CurrentEditor is { } ed) { LineFilter.Clear(ed); ed.Focus(); }
        _filterInfo.Text = "";
        _filterBar.Visible = false;
    }

    private void GoToLine()
    {
        var ed = CurrentEditor;
        if (ed == null) return;
        var s = Ask("指定行へ移動", $"行番号 (1 - {ed.LineCount:N0}):", (ed.LineOf(ed.Caret) + 1).ToString());
        if (s == null) return;
        if (int.TryParse(s.Trim(), out int n) && n > 0) GoToLineInEditor(ed, n - 1);
        else SetStatusMessage("行番号を入れてください: " + s);
    }

    /// <summary>Every command and every open tab; ":N" goes to line N of the current editor.</summary>
    private void ShowPalette()
    {
        var items = _cmds.All.Select(c => new PaletteItem(c.Name,
                c.Category + (c.DefaultKeys.Length > 0 ? "  " + c.DefaultKeys : ""), () => c.Run?.Invoke()))
            .Concat(Docs.ToList().Select(d => new PaletteItem(d.Title, "タブ  " + (d.FilePath ?? ""), () => _tabs.Select(d))));
        new CommandPalette(items, _theme, line => CurrentEditor is { } ed && GoToLineInEditor(ed, line - 1)).ShowOver(this);
    }

    /// <summary>Byte position in the editor of a 0-based line and UTF-16 column (clamped to the line).</summary>
    private static int PosOf(SciEditor ed, int line, int column)
    {
        if (line >= ed.LineCount) return ed.Length;
        var text = ed.LineText(line);
        return ed.LineStart(line) + Encoding.UTF8.GetByteCount(text.Substring(0, Math.Min(column, text.Length)));
    }

    /// <summary>Moves the caret to the start of a 0-based line and brings it near the middle.</summary>
    private bool GoToLineInEditor(SciEditor ed, int line)
    {
        ed.GotoLineCentered(line);
        ed.Focus();
        return true;
    }

    /// <summary>Restarts the short delay, so fast caret moves and scrolling paint once.</summary>
    private void RequestHighlights()
    {
        _highlightTimer.Stop();
        _highlightTimer.Start();
    }

    /// <summary>
    /// When the selection is exactly one whole word, marks its other occurrences (same case, whole
    /// word) in the lines on screen; otherwise only clears the old marks.
    /// </summary>
    private void PaintHighlights()
    {
        var ed = CurrentEditor;
        // The timer can still tick once after the window closed.
        if (ed == null || ed.IsDisposed) return;
        ed.Send(Sci.SCI_SETINDICATORCURRENT, HighlightIndicator);
        ed.Send(Sci.SCI_INDICATORCLEARRANGE, 0, ed.Length);
        int s = ed.SelStart, e = ed.SelEnd;
        if (s == e || ed.LineOf(s) != ed.LineOf(e)
            || ed.Send(Sci.SCI_WORDSTARTPOSITION, s, 1) != s || ed.Send(Sci.SCI_WORDENDPOSITION, s, 1) != e) return;
        ed.Send(Sci.SCI_INDICSETSTYLE, HighlightIndicator, 8);   // INDIC_STRAIGHTBOX
        ed.Send(Sci.SCI_INDICSETFORE, HighlightIndicator, SciEditor.Bgr(_theme.IsDark ? Color.Gold : Color.Orange));
        ed.Send(Sci.SCI_INDICSETALPHA, HighlightIndicator, 60);
        ed.Send(Sci.SCI_INDICSETUNDER, HighlightIndicator, 1);
        int first = (int)ed.Send(Sci.SCI_DOCLINEFROMVISIBLE, ed.FirstVisibleLine);
        int last = (int)ed.Send(Sci.SCI_DOCLINEFROMVISIBLE, ed.FirstVisibleLine + ed.LinesOnScreen);
        int from = ed.LineStart(first), to = ed.LineEnd(Math.Min(last, ed.LineCount - 1));
        string text = ed.Range(from, to);
        var re = SearchEngine.Build(new SearchOptions { Pattern = ed.Range(s, e), MatchCase = true, WholeWord = true });
        foreach (Match m in re.Matches(text))
        {
            int p = from + Encoding.UTF8.GetByteCount(text.AsSpan(0, m.Index));
            if (p != s) ed.Send(Sci.SCI_INDICATORFILLRANGE, p, e - s);
        }
    }
}
