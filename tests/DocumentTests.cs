/*
 * Drives the main editor form end to end: startup with file arguments and the pipe hand-off, tabs
 * and the save prompt, encoding and line-end detection, background loading, saving with version
 * history, reloading after outside changes, the status bar, crash recovery from backups, session
 * restore, the edit menu and language lookup. Each UI test writes files into a temporary folder,
 * starts a form, works it through command ids or private members reached by name, checks the
 * result and closes the form. Tests that leave edits behind call SetSavePoint before closing, so
 * the document is no longer dirty when the form closes.
 */
using System.Text;
using DaltaZo;
using static DaltaZo.Tests.Ui;

namespace DaltaZo.Tests;

/// <summary>Jobs 1–10: start, tabs, open, save, status bar, backups, session, edit menu, languages.</summary>
public class DocumentTests
{
    /// <summary>
    /// Shift_JIS is not built into .NET (Core): GetEncoding throws unless a code-page provider is
    /// registered before this class is first used.
    /// </summary>
    private static readonly Encoding Sjis = Encoding.GetEncoding("shift_jis");

    [Fact]
    public void StartOpensEachFileInATabAndWritesSettingsOnClose() => Run(() =>
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "あ");
        File.WriteAllText(Path.Combine(dir, "b.md"), "# b");
        // The titles follow the order of the paths given at start.
        var f = Start(Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.md"));
        Assert.Equal(new[] { "a.txt", "b.md" }, Docs(f).Select(d => d.Title));
        f.Close();
        Assert.True(File.Exists(Path.Combine(AppInfo.DataDir, "settings.json")));
        // A start with no paths still opens one document, which is untitled and has no file path.
        var empty = Start();
        Assert.Single(Docs(empty));
        Assert.Null(Docs(empty)[0].FilePath);
        empty.Close();
    });

    [Fact]
    public void SecondStartHandsItsFilesToTheRunningWindowOverThePipe() => Run(() =>
    {
        var dir = TempDir();
        var file = Path.Combine(dir, "pipe.txt");
        File.WriteAllText(file, "x");
        var f = Start();
        var program = typeof(MainForm).Assembly.GetType("DaltaZo.Program")!;
        var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
        // The pipe server is started on the first form by reflection before anything is sent, so
        // SendToRunning has a listener to reach.
        program.GetMethod("StartPipeServer", flags)!.Invoke(null, new object[] { f });
        bool sent = false;
        // SendToRunning runs on a worker task so this thread stays free to wait in WaitUntil while
        // the form takes the path; sent is read only after the tab has appeared.
        var t = Task.Run(() => sent = (bool)program.GetMethod("SendToRunning", flags)!.Invoke(null, new object[] { new[] { file } })!);
        WaitUntil(() => Docs(f).Any(d => d.FilePath == file));
        Assert.True(sent);
        f.Close();
    });

    [Fact]
    public void TabsNewSwitchAndCloseWithTheSavePrompt() => Run(() =>
    {
        var f = Start();
        f.AppSettings.NewFileEol = "LF";
        // An untitled title is a two-character prefix followed by a number, so Substring(2) yields
        // the number: for 無題3, no is 3 and the next new tab must be 無題4.
        var no = int.Parse(Cur(f).Title.Substring(2));
        var file = Path.Combine(TempDir(), "t.txt");
        File.WriteAllText(file, "");
        f.OpenFile(file);
        Cmd(f, "file.close");
        Cmd(f, "file.new");
        var d = Cur(f);
        // A tab that got its file took no untitled number.
        Assert.Equal($"無題{no + 1}", d.Title);
        Assert.Equal(2, Docs(f).Count);
        // The new document takes its line end from the NewFileEol setting made above.
        Assert.Equal("\n", d.Format.Eol);
        d.Editor.ReplaceSelection("書きかけ");
        Assert.True(d.Dirty);
        // Cancel at the save question keeps the dirty tab, so the count stays at 2.
        Answer(DialogResult.Cancel);
        Cmd(f, "file.close");
        Assert.Equal(2, Docs(f).Count);
        // No closes the tab without saving; exactly one question was shown, and it is the save
        // question.
        var seen = Answer(DialogResult.No);
        Cmd(f, "file.close");
        Assert.Contains("保存しますか", Assert.Single(seen));
        Assert.Single(Docs(f));
        // Closing the only tab still leaves one tab, but it is a different document from the one
        // that was closed.
        Cmd(f, "file.close");
        Assert.Single(Docs(f));
        Assert.NotSame(d, Cur(f));
        f.Close();
    });

    [Fact]
    public void OpenDetectsEncodingAndLineEnds() => Run(() =>
    {
        var dir = TempDir();
        var sjis = Path.Combine(dir, "sjis.txt");
        File.WriteAllBytes(sjis, Sjis.GetBytes("日本語\r\n二行目\r\n"));
        var bom = Path.Combine(dir, "bom.txt");
        File.WriteAllBytes(bom, new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("ユー\nテフ\n")).ToArray());
        var f = Start(sjis, bom);
        var a = Docs(f)[0];
        // FileFormat holds the encoding name, the BOM flag and the line end, in that order; the
        // two files give one case without a BOM and one case with a BOM.
        Assert.Equal(new FileFormat("Shift_JIS", false, "\r\n"), a.Format);
        Assert.Equal("日本語\r\n二行目\r\n", a.Editor.AllText());
        Assert.Equal(new FileFormat("UTF-8", true, "\n"), Docs(f)[1].Format);
        f.Close();
    });

    [Fact]
    public void LargeFileLoadsInTheBackground() => Run(() =>
    {
        var dir = TempDir();
        var big = Path.Combine(dir, "big.md");
        var line = "0123456789 ログの行 abcdefghij\n";
        // The line is 35 UTF-8 bytes (11 + 12 + 11 + 1), so 9437184 / 35 + 1 gives 269634 lines,
        // or 9437190 bytes, which is just over 9 MiB before the heading is added.
        File.WriteAllText(big, "# 見出し\n" + string.Concat(Enumerable.Repeat(line, 9 * 1024 * 1024 / Encoding.UTF8.GetByteCount(line) + 1)));
        var f = Start();
        f.AppSettings.ShowOutline = true;
        // A server command that cannot start shows its failure in the status message, which proves
        // the loaded document was activated.
        f.AppSettings.LspServers["Markdown"] = "no-such-language-server";
        var d = f.OpenFile(big)!;
        Assert.True(d.IsLoading);
        WaitUntil(() => !d.IsLoading, 60000);
        // The file is UTF-8 without a BOM, so the editor's length in bytes equals the file size.
        Assert.Equal(new FileInfo(big).Length, d.Editor.Length);
        Assert.Equal("\n", d.Format.Eol);
        // The loaded current document gets what activation gives: its outline, its language server.
        Assert.Equal("見出し", ((ListBox)Field<OutlinePanel>(f, "_outline").Controls[0]).Items.Cast<string>().Single());
        WaitUntil(() => Field<ToolStripStatusLabel>(f, "_stMsg").Text.Contains("言語サーバーを起動できません"));
        f.Close();
    });

    [Fact]
    public void SaveKeepsTheFormatAndAddsAVersion() => Run(() =>
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "s.txt");
        File.WriteAllBytes(path, Sjis.GetBytes("一\r\n"));
        var f = Start(path);
        var d = Cur(f);
        d.Editor.GotoPos(d.Editor.Length);
        d.Editor.ReplaceSelection("二\r\n");
        // The title carries the changed marker while the document is dirty and loses it once the
        // document is saved.
        Assert.StartsWith("● ", f.Text);
        Cmd(f, "file.save");
        // The saved bytes are still Shift_JIS and keep the CRLF of the original.
        Assert.Equal(Sjis.GetBytes("一\r\n二\r\n"), File.ReadAllBytes(path));
        Assert.False(d.Dirty);
        Assert.DoesNotContain("●", f.Text);
        var v = VersionHistory.List(path);
        Assert.Equal("保存", v[0].Reason);
        Assert.Equal("一\r\n二\r\n", VersionHistory.Read(v[0]));
        f.Close();
    });

    [Fact]
    public void FileChangedOnDiskIsOfferedForReload() => Run(() =>
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "ext.txt");
        File.WriteAllText(path, "old");
        var f = Start(path);
        var d = Cur(f);
        File.WriteAllText(path, "new");
        // The write time is moved a minute ahead, so the change is seen even if the new write
        // falls on the same timestamp as the load.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        // The answer is set up before the check that raises the reload question; seen then holds
        // the text of that question.
        var seen = Answer(DialogResult.Yes);
        Call(f, "CheckExternalChange", d);
        Assert.Contains("変更されました", Assert.Single(seen));
        Assert.Equal("new", d.Editor.AllText());
        f.Close();
    });

    [Fact]
    public void StatusBarShowsAndChangesFormat() => Run(() =>
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "st.py");
        File.WriteAllText(path, "a = 1\r\nb = 2\r\n");
        var f = Start(path);
        var d = Cur(f);
        d.Editor.GotoPos(d.Editor.LineStart(1) + 2);
        Call(f, "UpdateStatus");
        Assert.Equal("2 行, 3 列", Field<ToolStripStatusLabel>(f, "_stPos").Text);
        Assert.Equal("Python", Field<ToolStripDropDownButton>(f, "_stLang").Text);
        Assert.Equal("UTF-8", Field<ToolStripDropDownButton>(f, "_stEnc").Text);
        var eol = Field<ToolStripDropDownButton>(f, "_stEol");
        Assert.Equal("CRLF", eol.Text);
        // Item 1 of the line-end drop-down is LF, as the converted text shows; the file changes
        // only after the save.
        eol.DropDownItems[1].PerformClick();
        Assert.Equal("a = 1\nb = 2\n", d.Editor.AllText());
        Cmd(f, "file.save");
        Assert.Equal("a = 1\nb = 2\n", File.ReadAllText(path));
        Call(f, "UpdateStatus");
        Assert.Equal("LF", eol.Text);
        // Item 1 of the encoding button is a submenu that holds the encoding names.
        var enc = (ToolStripMenuItem)Field<ToolStripDropDownButton>(f, "_stEnc").DropDownItems[1];
        enc.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Shift_JIS").PerformClick();
        Assert.Equal("Shift_JIS", d.Format.EncodingName);
        f.Close();
    });

    [Fact]
    public void BackupIsRecoveredAfterACrash() => Run(() =>
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "r.txt");
        var other = Path.Combine(dir, "o.txt");
        File.WriteAllText(path, "");
        File.WriteAllText(other, "o");
        var f = Start(other, path);
        f.AppSettings.BackupIntervalSec = 5;
        var d = Cur(f);
        d.Editor.ReplaceSelection("消えては困る文章");
        // Backs up at once instead of waiting for the interval; the file goes into a folder named
        // after this process id and is named after the document Id.
        Call(f, "BackupNow", false);
        var mine = Path.Combine(AppInfo.BackupDir, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
        Assert.True(File.Exists(Path.Combine(mine, d.Id + ".txt")));
        // A crash leaves the folder of a process that no longer runs.
        var dead = Path.Combine(AppInfo.BackupDir, "999999");
        Directory.Move(mine, dead);
        // A backup that cannot be read is kept for later.
        var unreadable = Path.Combine(dead, "bad.txt");
        File.WriteAllText(Path.ChangeExtension(unreadable, ".json"), "{\"Id\":\"bad\"}");
        // A symbolic link to a missing target makes bad.txt exist as an entry that cannot be read;
        // this step needs an ln command on the path.
        System.Diagnostics.Process.Start("ln", $"-s gone {unreadable}")!.WaitForExit();
        // Backups declined at an earlier start stay in _old.
        var kept = Path.Combine(AppInfo.BackupDir, "_old", "t", "1", "k.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
        File.WriteAllText(kept, "");
        // The save point lets the form close without a prompt, while the backup text stays on disk
        // to be recovered.
        d.Editor.SetSavePoint();
        f.Close();
        // The question stays open longer than the backup interval: the session is kept.
        var seen = new List<string>();
        // The dialog handler pumps messages for 5.5 seconds, longer than the 5-second interval,
        // before it answers Yes.
        OnDialog(_ => { Pump(5500); seen = Answer(DialogResult.Yes); });
        var g = Show();
        Assert.Contains("正常に終了しませんでした", Assert.Single(seen));
        Assert.Equal(new[] { path, other }, Docs(g).Select(x => x.FilePath));
        // The backup that was declined earlier and kept in _old is untouched.
        Assert.True(File.Exists(kept));
        var r = Cur(g);
        Assert.Equal("消えては困る文章", r.Editor.AllText());
        Assert.True(r.Dirty);
        // The file itself did not change: no reload is offered.
        Assert.Equal(File.GetLastWriteTimeUtc(path), r.FileTimeUtc);
        // The unreadable pair stays in the dead folder, and the status message reports that it
        // could not be recovered.
        Assert.Equal(new[] { "bad.json", "bad.txt" }, Directory.GetFileSystemEntries(dead).Select(Path.GetFileName).OrderBy(x => x));
        Assert.StartsWith("復旧できませんでした", Field<ToolStripStatusLabel>(g, "_stMsg").Text);
        // Cleanup: the dead folder is removed, and the recovered document is marked saved and no
        // longer recovered before the form closes.
        Directory.Delete(dead, true);
        r.Editor.SetSavePoint();
        r.Recovered = false;
        g.Close();
    });

    [Fact]
    public void SessionRestoresFilesCaretBookmarksAndActiveTab() => Run(() =>
    {
        var dir = TempDir();
        var a = Path.Combine(dir, "a.txt");
        var b = Path.Combine(dir, "b.txt");
        File.WriteAllText(a, "1\n2\n3\n4\n");
        File.WriteAllText(b, "x\ny\n");
        var f = Start(a, b);
        var da = Docs(f)[0];
        // Offset 4 is the start of the third line, right after the four bytes of 1\n2\n.
        da.Editor.GotoPos(4);
        da.SetBookmarks(new List<int> { 1, 3 });
        // Selecting the first tab makes it the active tab that must be restored.
        Field<TabBar>(f, "_tabs").Select(da);
        f.Close();
        // Show with no paths restores the last session.
        var g = Show();
        Assert.Equal(new[] { a, b }, Docs(g).Select(d => d.FilePath));
        var ra = Cur(g);
        Assert.Equal(a, ra.FilePath);
        Assert.Equal(4, ra.Editor.Caret);
        Assert.Equal(new List<int> { 1, 3 }, ra.Bookmarks());
        g.Close();
    });

    [Fact]
    public void EditMenuFollowsTheEditor() => Run(() =>
    {
        var f = Start();
        var ed = Cur(f).Editor;
        var menu = Field<ContextMenuStrip>(f, "_editMenu");
        // The enabled states are refreshed by a direct call; the first item is off in a new empty
        // document and on after the cut and the pastes.
        Call(f, "UpdateEditItems", menu.Items);
        Assert.False(menu.Items[0].Enabled);
        ed.ReplaceSelection("abc");
        Cmd(f, "edit.selectall");
        Cmd(f, "edit.cut");
        Assert.Equal("", ed.AllText());
        // Pasting twice after cutting abc gives abcabc, and one undo removes only the second
        // paste.
        Cmd(f, "edit.paste");
        Cmd(f, "edit.paste");
        Assert.Equal("abcabc", ed.AllText());
        Call(f, "UpdateEditItems", menu.Items);
        Assert.True(menu.Items[0].Enabled);
        Cmd(f, "edit.undo");
        Assert.Equal("abc", ed.AllText());
        Cmd(f, "edit.redo");
        Assert.Equal("abcabc", ed.AllText());
        ed.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void LanguageFollowsTheFileAndUserExtensions()
    {
        var s = new Settings();
        s.Extensions[".pyw2"] = "Python";
        // The user extensions go into the static Language table, so the lookup needs no form.
        Language.ApplyUserExtensions(s);
        Assert.Equal("Python", Language.ForPath("x.pyw2").Name);
        Assert.Equal("Markdown", Language.ForPath("README.md").Name);
        Assert.Same(Language.Plain, Language.ForPath(null));
    }
}
