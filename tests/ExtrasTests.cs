/*
 * Drives the main form through macros, log tail following, bookmarks, split views, the jump to the
 * last edit, auto-save and dropped files, and adds a plain round trip of macro text. The UI tests
 * start a form, act through command ids, private members reached by name and the editor API, and
 * set a save point before closing wherever they leave edits. One tail test calls Poll directly
 * instead of waiting, so its checks do not depend on timing.
 */
using System.Runtime.InteropServices;
using System.Text;
using DaltaZo;
using static DaltaZo.Tests.Ui;

namespace DaltaZo.Tests;

/// <summary>Jobs 22–28: macros, tail follow, bookmarks, split view, last edit, auto-save, dropped files.</summary>
public class ExtrasTests
{
    /// <summary>
    /// Builds a drop handle from a NUL-separated list of paths; the handle is passed as the wParam
    /// of a window message sent straight to the form's WndProc.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint WinStubDropCreate(string paths, int n);

    /// <summary>Types the text into the next input dialog, then OK.</summary>
    private static void AnswerText(string text)
        => OnDialog(dlg => { All(dlg).OfType<TextBox>().First().Text = text; dlg.DialogResult = DialogResult.OK; });

    private static string Status(MainForm f) => Field<ToolStripStatusLabel>(f, "_stMsg").Text;

    [Fact]
    public void MacroIsRecordedPlayedSavedAndRunByName() => Run(() =>
    {
        var f = Start();
        var ed = Cur(f).Editor;
        // The same command starts and stops recording; play then appends the recorded text once
        // more.
        Cmd(f, "tools.macro.record");
        ed.ReplaceSelection("日本\t語");
        Cmd(f, "tools.macro.record");
        Cmd(f, "tools.macro.play");
        Assert.Equal("日本\t語日本\t語", ed.AllText());
        // A single undo removes the whole played macro as one step.
        ed.Undo();
        Assert.Equal("日本\t語", ed.AllText());
        AnswerText("挨拶");
        Cmd(f, "tools.macro.save");
        var tools = Field<MenuStrip>(f, "_menu").Items.Cast<ToolStripMenuItem>().First(m => m.Text == "ツール");
        Assert.Contains(tools.DropDownItems.Cast<ToolStripItem>(), i => i.Text == "マクロ: 挨拶");
        ed.SetSavePoint();
        Cmd(f, "file.new");
        // The saved macro runs in a new document through its command id, which is macro.run.
        // followed by its name.
        Cmd(f, "macro.run.挨拶");
        Assert.Equal("日本\t語", Cur(f).Editor.AllText());
        Cur(f).Editor.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void MacroTextRoundTripsJapaneseTabsAndLineEnds()
    {
        // Each step is a message, a wParam and a text; the cases cover a tab, a literal
        // backslash-t, CRLF, a null text and an empty text, and all of them must parse back
        // unchanged.
        var steps = new List<(int, nint, string?)> { (2170, 0, "テキスト"), (2170, 0, "a\tb\\t\r\nc"), (2329, 0, null), (2170, 0, ""), (2025, 12, null) };
        var text = MacroEngine.ToText(steps);
        // Each step becomes one line of message, wParam and text, separated by tabs.
        Assert.StartsWith("2170\t0\tテキスト\n", text);
        Assert.Equal(steps, MacroEngine.Parse(text));
    }

    [Fact]
    public void TailFollowsAppendedTextReadOnlyUntilToggledOff() => Run(() =>
    {
        var path = Path.Combine(TempDir(), "t.log");
        File.WriteAllText(path, "一\n");
        var f = Start(path);
        var d = Cur(f);
        Cmd(f, "view.tail");
        // Following the file makes the editor read-only, and text appended to the file arrives
        // without making the document dirty.
        Assert.True(d.Editor.ReadOnly);
        File.AppendAllText(path, "二\n");
        WaitUntil(() => d.Editor.AllText() == "一\n二\n");
        Assert.Contains("バイト追加", Status(f));
        Assert.False(d.Dirty);
        Cmd(f, "view.tail");
        Assert.False(d.Editor.ReadOnly);
        f.Close();
    });

    [Fact]
    public void TailJoinsASplitCharacterReportsTruncationAndRefusesChangedText() => Run(() =>
    {
        var path = Path.Combine(TempDir(), "t.log");
        File.WriteAllText(path, "a");
        var f = Start(path);
        var d = Cur(f);
        Cmd(f, "view.tail");
        var tails = Field<Dictionary<EditorDoc, TailFollower>>(f, "_tails");
        var tail = tails[d];
        var ji = Encoding.UTF8.GetBytes("字");
        // 字 is three bytes in UTF-8; after only two of them, Poll adds nothing, and the third byte
        // completes the character.
        using (var s = File.Open(path, FileMode.Append)) s.Write(ji, 0, 2);
        tail.Poll();
        Assert.Equal("a", d.Editor.AllText());
        using (var s = File.Open(path, FileMode.Append)) s.Write(ji, 2, 1);
        tail.Poll();
        Assert.Equal("a字", d.Editor.AllText());
        // Emptying the file is reported as truncation.
        File.WriteAllText(path, "");
        tail.Poll();
        Assert.Contains("切り詰め", Status(f));
        // Following is stopped, the text is edited, and following is then refused because the text
        // no longer matches the file, so no follower remains.
        Cmd(f, "view.tail");
        d.Editor.ReplaceSelection("x");
        Cmd(f, "view.tail");
        Assert.Empty(tails);
        d.Editor.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void BookmarksToggleAndGoInLineOrderWrappingAround() => Run(() =>
    {
        var f = Start();
        var ed = Cur(f).Editor;
        ed.ReplaceSelection("0\n1\n2\n3\n4\n");
        Cmd(f, "edit.bookmark.next");
        Assert.Contains("ありません", Status(f));
        foreach (var line in new[] { 4, 1, 3, 2, 3, 0 }) { ed.GotoPos(ed.LineStart(line)); if (line > 0) Cmd(f, "edit.bookmark"); }
        Assert.Equal(new List<int> { 1, 2, 4 }, Cur(f).Bookmarks());
        int Go(string id) { Cmd(f, "edit.bookmark." + id); return ed.LineOf(ed.Caret); }
        Assert.Equal(new[] { 1, 2, 4, 1, 4, 2 }, new[] { "next", "next", "next", "next", "prev", "prev" }.Select(Go));
        ed.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void SplitShowsTheSameDocumentInASecondView() => Run(() =>
    {
        var f = Start();
        var d = Cur(f);
        d.Editor.ReplaceSelection("共有");
        Cmd(f, "view.split");
        // The second view shares the document, so its text is the same and its edits show in the
        // first editor.
        var second = d.Views.Last();
        Assert.Equal(2, d.Views.Count());
        Assert.Equal("共有", second.AllText());
        Assert.NotNull(second.ContextMenuStrip); // hooked through ViewCreated
        Assert.True(d.Dirty && d.ActiveEditor == second);
        second.GotoPos(second.Length);
        second.ReplaceSelection("の文");
        Assert.Equal("共有の文", d.Editor.AllText());
        // A second split command removes the extra view and makes the first editor active again.
        Cmd(f, "view.split");
        Assert.Single(d.Views);
        Assert.Same(d.Editor, d.ActiveEditor);
        d.Editor.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void GoesToTheLastEditPosition() => Run(() =>
    {
        var f = Start();
        var ed = Cur(f).Editor;
        ed.ReplaceSelection("abc\ndef");
        ed.GotoPos(2);
        // Inserting XY at 2 ends at 4; jumping to the last edit from 0 brings the caret back
        // there.
        ed.ReplaceSelection("XY");
        ed.GotoPos(0);
        Cmd(f, "edit.lastedit");
        Assert.Equal(4, ed.Caret);
        ed.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void AutoSaveWritesChangedDocumentsThatHaveAFile() => Run(() =>
    {
        var path = Path.Combine(TempDir(), "a.txt");
        File.WriteAllText(path, "前");
        var f = Start();
        // The interval is set on a first form and saved by closing it, so the second form starts
        // with a one-second auto-save.
        f.AppSettings.AutoSaveSec = 1;
        f.Close();
        var g = Show(path);
        var d = Cur(g);
        d.Editor.GotoPos(d.Editor.Length);
        d.Editor.ReplaceSelection("後");
        var untitled = g.NewDoc();
        untitled.Editor.ReplaceSelection("無題");
        WaitUntil(() => !d.Dirty, 5000);
        Assert.Equal("前後", File.ReadAllText(path));
        Assert.Equal("自動保存", VersionHistory.List(path)[0].Reason);
        // The untitled document has no file, so auto-save leaves it dirty.
        Assert.True(untitled.Dirty);
        untitled.Editor.SetSavePoint();
        g.Close();
    });

    [Fact]
    public void FilesDroppedOnTheWindowOrAnEditorOpenInTabs() => Run(() =>
    {
        var dir = TempDir();
        var a = Path.Combine(dir, "あ.txt");
        var b = Path.Combine(dir, "b.txt");
        var c = Path.Combine(dir, "c.txt");
        foreach (var p in new[] { a, b, c }) File.WriteAllText(p, p);
        var f = Start();
        // Each path ends in NUL, and the count passed includes the final NUL.
        var paths = a + "\0" + b + "\0";
        var m = Message.Create(f.Handle, 0x0233, WinStubDropCreate(paths, paths.Length), IntPtr.Zero);
        Call(f, "WndProc", m);
        // The first tab is the untitled one from the start; the dropped files follow it in order.
        Assert.Equal(new[] { a, b }, Docs(f).Skip(1).Select(d => d.FilePath));
        var data = new DataObject(DataFormats.FileDrop, new[] { c });
        // A file dropped on an editor also opens and becomes the current document.
        Call(Cur(f).Editor, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(c, Cur(f).FilePath);
        f.Close();
    });
}
