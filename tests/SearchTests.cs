/*
 * Tests for searching. They cover the find / replace dialog, F3 and Shift+F3, the line filter bar,
 * go to line, the command palette and highlighting of the selected word, driven through the main
 * window's commands and private fields. They also test the static rules of SearchEngine,
 * LineFilter and CommandPalette directly. UI tests set the text with Ed, which leaves the caret at
 * 0, and finish with Done, which marks every document saved so the form can close.
 */
using System.Text.RegularExpressions;
using DaltaZo;
using static DaltaZo.Tests.Ui;

namespace DaltaZo.Tests;

/// <summary>Jobs 11–16: find / replace, F3, line filter, go to line, palette, highlights; SearchEngine rules.</summary>
public class SearchTests
{
    /// <summary>
    /// Replaces the current document's text and moves the caret to 0, so each search starts from a
    /// known place.
    /// </summary>
    private static SciEditor Ed(MainForm f, string text) { var ed = Cur(f).Editor; ed.SetAllText(text); ed.GotoPos(0); return ed; }

    /// <summary>
    /// Pumps 150 ms so pending events run, then sets a save point on every document so closing
    /// meets no unsaved text.
    /// </summary>
    private static void Done(MainForm f) { Pump(150); foreach (var d in Docs(f)) d.Editor.SetSavePoint(); f.Close(); }

    /// <summary>
    /// Invokes the control's own key handler by reflection, as a key press would.
    /// </summary>
    private static void Key(Control c, Keys k) => Call(c, "OnKeyDown", new KeyEventArgs(k));

    [Fact]
    public void FindDialogFindsAndReplacesAllInOneUndoStep() => Run(() =>
    {
        var f = Start();
        var ed = Ed(f, "猫 cat\r\nCat 猫");
        // Positions are bytes: the first 猫 is bytes 0 to 3.
        ed.Select(0, 3);
        Cmd(f, "search.replace");
        var dlg = Field<FindForm>(f, "_find");
        // The selection becomes the dialog's pattern.
        Assert.Equal("猫", dlg.LastPattern);
        Field<TextBox>(dlg, "_repl").Text = "犬";
        dlg.Find(true);
        // The next 猫 follows "猫 cat\r\nCat " (3 + 1 + 3 + 2 + 3 + 1 bytes), so it spans bytes 13
        // to 16.
        Assert.Equal((13, 16), (ed.SelStart, ed.SelEnd));
        Call(dlg, "ReplaceAll");
        Assert.Equal("犬 cat\r\nCat 犬", ed.AllText());
        // The pattern used is put first in the find history.
        Assert.Equal("猫", f.AppSettings.FindHistory[0]);
        // A single undo takes back both replacements.
        ed.Undo();
        Assert.Equal("猫 cat\r\nCat 猫", ed.AllText());
        Done(f);
    });

    [Fact]
    public void F3AndShiftF3RepeatTheLastPattern() => Run(() =>
    {
        var f = Start();
        var ed = Ed(f, "ab ab ab");
        // With no pattern yet, the command opens the find dialog instead of searching.
        Cmd(f, "search.next");
        var dlg = Field<FindForm>(f, "_find");
        Assert.True(dlg.Visible);
        Field<TextBox>(dlg, "_find").Text = "ab";
        dlg.Hide();
        Cmd(f, "search.next");
        // With the caret at 0, the first repeat selects the match at 0 and the second selects the
        // one at 3.
        Cmd(f, "search.next");
        Assert.Equal(3, ed.SelStart);
        Cmd(f, "search.prev");
        Assert.Equal(0, ed.SelStart);
        Done(f);
    });

    [Fact]
    public void FilterBarFiltersOnEnterAndClearsOnEsc() => Run(() =>
    {
        var f = Start();
        var ed = Ed(f, "error 1\ninfo\nERROR 2");
        Cmd(f, "search.filter");
        var box = Field<TextBox>(f, "_filterBox");
        box.Text = "error";
        Key(box, Keys.Enter);
        // Plain matching here ignores case: "error 1" and "ERROR 2" are shown and "info" is
        // hidden.
        Assert.Equal("2 / 3 行を表示", Field<Label>(f, "_filterInfo").Text);
        Assert.Equal(0, ed.Send(2228, 1));   // SCI_GETLINEVISIBLE
        Field<CheckBox>(f, "_filterRegex").Checked = true;
        // An unbalanced "(" is an invalid regex; the error goes to the info label instead of
        // filtering.
        box.Text = "(";
        Key(box, Keys.Enter);
        Assert.StartsWith("正規表現の誤り", Field<Label>(f, "_filterInfo").Text);
        // Edit keys in the box (its key message) stay with the box.
        Assert.False((bool)Call(f, "ProcessCmdKey", Message.Create(box.Handle, 0x100, (nint)Keys.A, IntPtr.Zero), Keys.Control | Keys.A)!);
        Assert.Equal(ed.SelStart, ed.SelEnd);
        // Esc shows every line again and hides the bar.
        Key(box, Keys.Escape);
        Assert.Equal(1, ed.Send(2228, 1));   // SCI_GETLINEVISIBLE
        Assert.False(Field<FlowLayoutPanel>(f, "_filterBar").Visible);
        Done(f);
    });

    [Fact]
    public void GoToLineMovesTheCaret() => Run(() =>
    {
        var f = Start();
        var ed = Ed(f, "1\n2\n3\n4");
        // The go-to-line dialog is modal and Cmd does not return until it closes, so a timer
        // answers it from inside its modal loop.
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal) is not { } box) return;
            t.Dispose();
            box.Controls[0].Controls.OfType<TextBox>().First().Text = "3";
            box.DialogResult = DialogResult.OK;
        };
        t.Start();
        Cmd(f, "search.goto");
        Assert.Equal(ed.LineStart(2), ed.Caret);
        Done(f);
    });

    [Fact]
    public void PaletteListsCommandsAndTabsAndGoesToLine() => Run(() =>
    {
        var f = Start();
        // A second tab, so the palette lists two tab entries.
        Cmd(f, "file.new");
        var ed = Ed(f, "1\n2\n3");
        Cmd(f, "search.palette");
        var p = Application.OpenForms.OfType<CommandPalette>().Single();
        var shown = Field<List<PaletteItem>>(p, "_shown");
        Assert.Contains(shown, i => i.Label == "検索..." && i.Detail == "検索  Ctrl+F");
        Assert.Equal(2, shown.Count(i => i.Detail.StartsWith("タブ")));
        // A leading ":" makes the entry a line number; running it moves the caret and disposes the
        // palette.
        Field<TextBox>(p, "_box").Text = ":3";
        Call(p, "RunSelected");
        Assert.Equal(ed.LineStart(2), ed.Caret);
        Assert.True(p.IsDisposed);
        Done(f);
    });

    [Fact]
    public void SelectedWordIsHighlightedInTheVisibleLines() => Run(() =>
    {
        var f = Start();
        // The last "foo" sits 300 lines down, beyond the lines on screen.
        var ed = Ed(f, "foo food foo\n" + string.Concat(Enumerable.Repeat("x\n", 300)) + "foo");
        ed.Select(0, 3);
        Call(f, "PaintHighlights");
        int At(int pos) => (int)ed.Send(Sci.SCI_INDICATORVALUEAT, 10, pos);
        // The selected word itself (0) and "food" (4) are unmarked, the third word "foo" (9) is
        // marked, and the far "foo" is unmarked since only visible lines are painted.
        Assert.Equal((0, 0, 1, 0), (At(0), At(4), At(9), At(ed.Length - 2)));
        // "fo" is not a whole word, so nothing is marked.
        ed.Select(0, 2);
        Call(f, "PaintHighlights");
        Assert.Equal(0, At(9));
        Done(f);
    });

    [Fact]
    public void PatternAndReplacementAreAdapted()
    {
        // "." becomes a class without line-end characters, "$" becomes a lookahead over an
        // optional "\r", and text inside a class or escaped is kept.
        Assert.Equal(@"a[^\r\n]b(?=\r?$)[.$]\.", SearchEngine.AdaptPattern(@"a.b$[.$]\."));
        // A "]" right after "[" is literal, so the class runs on to the next "]".
        Assert.Equal("[]a.]", SearchEngine.AdaptPattern("[]a.]"));
        var o = new SearchOptions { Regex = true, Replacement = @"\1/\n\12\\\$" };
        // \1 becomes ${1}, \n becomes \r\n, \12 is group 1 followed by "2", \\ becomes one
        // backslash and \$ becomes the .NET escape $$.
        Assert.Equal("${1}/\r\n${1}2\\$$", SearchEngine.AdaptReplacement(o));
        // In a non-regex replacement every "$" is doubled, so "$1" stays text.
        Assert.Equal("$$1", SearchEngine.AdaptReplacement(new SearchOptions { Replacement = "$1" }));
        // A literal backslash before "n" stays text; a line end matches any of them.
        Assert.Matches(SearchEngine.Build(new SearchOptions { Pattern = @"C:\new" + "\n" }), @"C:\new" + "\r\n");
        // '$' ends a CRLF line without taking the '\r'; '.' does not take it either.
        var re = SearchEngine.Build(new SearchOptions { Pattern = "b.*$", Regex = true });
        Assert.Equal(new[] { "b1", "b2" }, re.Matches("b1\r\nb2").Cast<Match>().Select(m => m.Value));
    }

    [Fact]
    public void FindNextKeepsToTheScopeAndMovesPastEmptyMatchesBothWays() => Run(() =>
    {
        var f = Start();
        var ed = Ed(f, "ab ab ab\nx");
        // In "ab ab ab\nx" the matches are at 0, 3 and 6. Scope 3 to 7 holds the one at 3, while
        // the one at 6 ends at 8, past the scope.
        var o = new SearchOptions { Pattern = "ab", Scope = (3, 7) };
        Assert.True(SearchEngine.FindNext(ed, o, true, out _));
        Assert.Equal((3, 5), (ed.SelStart, ed.SelEnd));
        // The match at 6 does not fit, so the search wraps to 3 and reports the wrap.
        Assert.True(SearchEngine.FindNext(ed, o, true, out var msg));
        Assert.Equal("文書の先頭に戻って検索しました", msg);
        // A match running past the end of the scope gives way to an earlier one; replacing keeps
        // to the scope too.
        o.Scope = (0, 7);
        ed.GotoPos(7);
        // Searching backwards from 7, the match at 6 ends past 7 and is skipped for the one at 3.
        Assert.True(SearchEngine.FindNext(ed, o, false, out _));
        Assert.Equal((3, 5), (ed.SelStart, ed.SelEnd));
        o = new SearchOptions { Pattern = "ab", Replacement = "X", Scope = (3, 8) };
        // Scope 3 to 8 takes the matches at 3 and 6 but not the one at 0.
        Assert.Equal(2, SearchEngine.ReplaceAll(ed, o, out _));
        Assert.Equal("ab X X\nx", ed.AllText());
        ed.Undo();
        o = new SearchOptions { Pattern = "^|$", Regex = true, WrapAround = false };
        ed.GotoPos(0);
        // The empty match at the caret (0) is passed over, so the search stops at the end of the
        // first line, 8.
        SearchEngine.FindNext(ed, o, true, out _);
        Assert.Equal(8, ed.Caret);
        ed.GotoPos(ed.Length);
        SearchEngine.FindNext(ed, o, false, out _);
        Assert.Equal(9, ed.Caret);
        SearchEngine.FindNext(ed, o, false, out _);
        Assert.Equal(8, ed.Caret);
        Assert.False(SearchEngine.FindNext(ed, new SearchOptions { Pattern = "zz" }, false, out msg));
        Assert.Equal("見つかりません: zz", msg);
        Done(f);
    });

    [Fact]
    public void PaletteMatchFoldsKanaAndWidthAndRanksEarlierWordsFirst()
    {
        // Full-width letters become ASCII lower case and hiragana become katakana.
        Assert.Equal("abc!ア", CommandPalette.Fold("ＡＢＣ！あ"));
        var items = new[] { new PaletteItem("保存 ファイル", "", () => { }), new PaletteItem("ファイルを開く", "", () => { }),
            new PaletteItem("閉じる", "ファイル", () => { }, 1) };
        // The query, folded, matches ファイル. ファイルを開く starts with it and comes before 保存 ファイル, where
        // it is the second word; 閉じる matches through its detail and is listed first.
        Assert.Equal(new[] { "閉じる", "ファイルを開く", "保存 ファイル" }, CommandPalette.Match(items, "ふぁいる").Select(i => i.Label));
        // Every word of the query must match, in any order.
        Assert.Equal(new[] { "保存 ファイル" }, CommandPalette.Match(items, "ファイル 保存").Select(i => i.Label));
    }

    [Fact]
    public void LineFilterInvertShowsTheOtherLines() => Run(() =>
    {
        var f = Start();
        var ed = Ed(f, "a1\r\nb\r\na2\r\n");
        // The text has four lines, the last empty. Inverted, the lines without "a" are shown: "b"
        // and the empty one, which makes 2.
        Assert.Equal(2, LineFilter.Apply(ed, new SearchOptions { Pattern = "a" }, invert: true));
        Assert.Equal((0, 1, 0, 1), ((int)ed.Send(2228, 0), (int)ed.Send(2228, 1), (int)ed.Send(2228, 2), (int)ed.Send(2228, 3)));
        Done(f);
    });
}
