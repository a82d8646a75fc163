/*
 * Tests search in a folder and replace in the results, both through the form, which fills its
 * result list and opens hits, and through the static search call. The form path waits until the
 * stop button is hidden; the direct path collects the batches of hits given to its callback and
 * can cancel after the first batch. Shift_JIS files and files open in tabs check that replacing
 * keeps each file's encoding and edits open documents through the editor.
 */
using System.Text;
using DaltaZo;
using static DaltaZo.Tests.Ui;

namespace DaltaZo.Tests;

/// <summary>Jobs 17–18: find in a folder, replace in the results.</summary>
public class GrepTests
{
    private static readonly Encoding Sjis = Encoding.GetEncoding("shift_jis");

    private static void Grep(MainForm f, GrepRequest req)
    {
        Call(f, "StartGrep", req);
        WaitUntil(() => !Field<Button>(f, "_grepStop").Visible);
    }

    /// <summary>
    /// The search runs synchronously here; when a token source is given, the callback cancels it
    /// after the first batch of hits.
    /// </summary>
    private static List<GrepHit> Search(GrepRequest req, CancellationTokenSource? cts = null)
    {
        var hits = new List<GrepHit>();
        DaltaZo.Grep.Search(req, h => { hits.AddRange(h); cts?.Cancel(); }, (cts ?? new()).Token);
        return hits;
    }

    [Fact]
    public void FindInFolderFillsTheListAndOpensAHitAtTheMatch() => Run(() =>
    {
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "foo\n日本 foo bar\n");
        File.WriteAllText(Path.Combine(dir, "sub", "b.md"), "no\nFOO\n");
        var f = Start();
        Grep(f, new GrepRequest { Folder = dir, Search = new SearchOptions { Pattern = "foo" } });
        var hits = Field<List<GrepHit>>(f, "_grepHits").OrderBy(h => h.File).ThenBy(h => h.Line).ToList();
        // Columns count characters: 日本 plus a space is three characters but seven bytes, so foo
        // sits at column 3; FOO also matches, so case is ignored by default.
        Assert.Equal(new[] { (0, 0), (1, 3), (1, 0) }, hits.Select(h => (h.Line, h.Column)));
        Assert.Equal("日本 foo bar", hits[1].Text);
        var list = Field<ListView>(f, "_grepList");
        Assert.Equal(3, list.VirtualListSize);
        Assert.Contains("3 件", Field<Label>(f, "_grepHeader").Text);
        Assert.True(Field<Button>(f, "_grepReplace").Visible);

        list.SelectedIndices.Add(Field<List<GrepHit>>(f, "_grepHits").IndexOf(hits[1]));
        Call(list, "OnItemActivate", EventArgs.Empty);
        Assert.Equal(Path.Combine(dir, "a.txt"), Cur(f).FilePath);
        var ed = Cur(f).Editor;
        Assert.Equal("foo", ed.Range(ed.SelStart, ed.SelEnd));
        Assert.Equal(1, ed.LineOf(ed.SelStart));
        f.Close();
    });

    [Fact]
    public void ReplaceInResultsKeepsEachFilesFormatAndEditsOpenDocumentsThroughTheEditor() => Run(() =>
    {
        var dir = TempDir();
        var sjis = Path.Combine(dir, "sjis.txt");
        File.WriteAllBytes(sjis, Sjis.GetBytes("猫が好き\r\n黒い猫\r\n"));
        var open = Path.Combine(dir, "open.txt");
        File.WriteAllText(open, "猫\n");
        var f = Start(open);
        var req = new GrepRequest { Folder = dir, Search = new SearchOptions { Pattern = "猫", Replacement = "犬" } };
        Grep(f, req);
        // Two dialogs are answered, OK and then Yes, and both are recorded in seen.
        var seen = Answer(DialogResult.OK, DialogResult.Yes);
        Field<Button>(f, "_grepReplace").PerformClick();
        Assert.Equal(2, seen.Count);
        // There are three replacements: two in the Shift_JIS file and one in the open file.
        Assert.Contains("2 個のファイルで 3 件を置換しました", Field<Label>(f, "_grepHeader").Text);
        Assert.Equal(Sjis.GetBytes("犬が好き\r\n黒い犬\r\n"), File.ReadAllBytes(sjis));
        var d = Docs(f).Single(x => x.FilePath == open);
        Assert.Equal("犬\n", d.Editor.AllText());
        Assert.True(d.Dirty);
        // The open file changes only in its editor, where it stays dirty and can be undone, while
        // the file on disk keeps 猫.
        Assert.Equal("猫\n", File.ReadAllText(open));
        d.Editor.Undo();
        Assert.Equal("猫\n", d.Editor.AllText());
        d.Editor.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void FilterPatternsWithoutRecursionFindAShiftJisFile() => Run(() =>
    {
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllBytes(Path.Combine(dir, "a.txt"), Sjis.GetBytes("一行目\r\n日本語です\r\n"));
        foreach (var n in new[] { "b.md", "c.log", Path.Combine("sub", "d.txt") })
            File.WriteAllText(Path.Combine(dir, n), "日本語");
        var hits = Search(new GrepRequest { Folder = dir, Filter = "*.txt; *.md", Recursive = false, Search = new SearchOptions { Pattern = "日本語" } });
        Assert.Equal(new[] { "a.txt", "b.md" }, hits.Select(h => Path.GetFileName(h.File)).OrderBy(n => n));
        Assert.Equal((1, 0, 3), hits.Where(h => h.File.EndsWith("a.txt")).Select(h => (h.Line, h.Column, h.Length)).Single());
    });

    [Fact]
    public void CancellingStopsBeforeTheNextFile() => Run(() =>
    {
        var dir = TempDir();
        for (int i = 0; i < 3; i++) File.WriteAllText(Path.Combine(dir, i + ".txt"), "x");
        // Cancelling after the first callback leaves the hit of only one of the three files.
        var hits = Search(new GrepRequest { Folder = dir, Search = new SearchOptions { Pattern = "x" } }, new CancellationTokenSource());
        Assert.Single(hits);
    });
}
