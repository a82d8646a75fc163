/*
 * Tests for the tools: version history with its diff window, the CSV table editor, JSON / XML
 * formatting, and the static CsvData, Formatters, DiffView.Diff and VersionHistory rules. A
 * command that opens a modal form is prepared with When, whose timer acts on the form inside its
 * modal loop and then closes it. Failures raised there are kept in _error, and Done rethrows them
 * once the command has returned.
 */
using DaltaZo;
using static DaltaZo.Tests.Ui;

namespace DaltaZo.Tests;

/// <summary>Jobs 19–21: version history with its diff, the CSV table, JSON / XML formatting.</summary>
public class ToolsTests
{
    /// <summary>
    /// Keeps the first exception thrown in a When callback; later ones are dropped by ??=.
    /// </summary>
    private static Exception? _error;

    /// <summary>Runs act on the next shown form of type T (inside its modal loop), then closes it.</summary>
    private static void When<T>(Action<T> act) where T : Form
    {
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            // Waits until a visible form of type T exists.
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
            if (form == null) return;
            t.Dispose();
            try { act(form); } catch (Exception ex) { _error ??= ex; }
            // The form is closed even after a failure, so the modal loop ends and the command
            // returns.
            form.Close();
        };
        t.Start();
    }

    /// <summary>
    /// Clears the stored error before rethrowing it, so the next test starts clean.
    /// </summary>
    private static void Done() { var e = _error; _error = null; if (e != null) throw new Exception(e.Message, e); }

    private static void Click(Control form, string text) => All(form).OfType<Button>().First(b => b.Text == text).PerformClick();

    [Fact]
    public void HistoryListsComparesOpensAsNewRestoresAndDeletes() => Run(() =>
    {
        var file = Path.Combine(TempDir(), "h.txt");
        File.WriteAllText(file, "");
        var f = Start(file);
        var d = Cur(f);
        d.Editor.SetAllText("一\n二\n三");
        // Two saves give two history versions.
        Cmd(f, "file.save");
        d.Editor.SetAllText("一\n2\n三\n四");
        Cmd(f, "file.save");
        d.Editor.SetAllText("今");
        List<DiffRow>? rows = null;
        When<HistoryForm>(h =>
        {
            var list = Field<ListView>(h, "_list");
            Assert.Equal(2, list.Items.Count);
            // Newest version first, with its reason in the second column.
            Assert.Equal("保存", list.Items[0].SubItems[1].Text);
            // Registered before the compare click, so its timer catches the diff window that the
            // click opens; the rows are read from each item's Tag.
            When<DiffView>(v => rows = All(v).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => (DiffRow)i.Tag!).ToList());
            Click(h, "今の内容と比べる");
            Click(h, "新しいタブで開く");
            // Removes the selected newest version, leaving one.
            Click(h, "この版を消す");
            Assert.Single(list.Items);
            // Answers the confirmation that restoring asks for.
            Answer(DialogResult.OK);
            Click(h, "この版に戻す");
        });
        Cmd(f, "tools.history");
        Done();
        // The newest version (4 lines) is compared with "今" (1 line): one pair changed and three
        // lines removed.
        Assert.Equal("Changed Removed Removed Removed", string.Join(" ", rows!.Select(r => r.Kind)));
        Assert.Equal("一\n2\n三\n四", Docs(f)[1].Editor.AllText());
        // The version opened as new has no path and counts as unsaved.
        Assert.Null(Docs(f)[1].FilePath);
        Assert.True(Docs(f)[1].Dirty);
        Assert.Single(VersionHistory.List(file));
        Assert.Equal("一\n二\n三", d.Editor.AllText());
        // Restoring is an undoable edit on the same document.
        d.Editor.Undo();
        Assert.Equal("今", d.Editor.AllText());
        foreach (var x in Docs(f)) x.Editor.SetSavePoint();
        Pump(200);
        f.Close();
    });

    [Fact]
    public void CsvTableSortsAndAppliesToTheDocumentInOneUndoStep() => Run(() =>
    {
        var file = Path.Combine(TempDir(), "t.csv");
        File.WriteAllText(file, "名前,数\na,10\nb,9\n");
        var f = Start(file);
        var d = Cur(f);
        When<CsvTableForm>(c =>
        {
            var grid = All(c).OfType<DataGridView>().Single();
            // Simulates a click on the header of column 1 ("数"). The values sort as numbers, 9
            // before 10, and the header row stays on top.
            Call(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(1, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Click(c, "文書に反映");
        });
        Cmd(f, "tools.csv");
        Done();
        Assert.Equal("名前,数\nb,9\na,10\n", d.Editor.AllText());
        d.Editor.Undo();
        Assert.Equal("名前,数\na,10\nb,9\n", d.Editor.AllText());
        d.Editor.SetSavePoint();
        // On an empty document with the heading box on, a row to type into comes below the heading.
        Cmd(f, "file.new");
        When<CsvTableForm>(c =>
        {
            // On the empty document a row is added below the heading; the grid indexer is column
            // then row.
            Click(c, "行を下に追加");
            var grid = All(c).OfType<DataGridView>().Single();
            grid[0, 0].Value = "x";
            Click(c, "文書に反映");
        });
        Cmd(f, "tools.csv");
        Done();
        // The heading line stays empty and "x" follows on the next line.
        Assert.Equal(Cur(f).Format.Eol + "x", Cur(f).Editor.AllText());
        Cur(f).Editor.SetSavePoint();
        Pump(200);
        f.Close();
    });

    [Fact]
    public void JsonFormatIsOneUndoStepAndAnErrorMovesTheCaret() => Run(() =>
    {
        var f = Start();
        var d = Cur(f);
        var ed = d.Editor;
        ed.SetAllText("{\"a\":[1]}");
        Cmd(f, "tools.json.format");
        // Output uses two-space indents and the document's own line ending.
        Assert.Equal(string.Join(d.Format.Eol, "{", "  \"a\": [", "    1", "  ]", "}"), ed.AllText());
        ed.Undo();
        Assert.Equal("{\"a\":[1]}", ed.AllText());
        ed.SetAllText("{\n\"名前\": x}");
        Cmd(f, "tools.json.check");
        // The caret is a byte position: 名前 takes 6 bytes but 2 characters, hence the extra 4.
        Assert.Equal(ed.LineStart(1) + "\"名前\": ".Length + 4, ed.Caret);
        Assert.StartsWith("JSON の誤り（2 行目 7 文字目付近）", Field<ToolStripStatusLabel>(f, "_stMsg").Text);
        ed.SetSavePoint();
        Pump(200);
        f.Close();
    });

    [Fact]
    public void CsvDataKeepsQuotingAndCrlfAndSortsNumbersOrTextBelowTheHeader()
    {
        // One field holds a comma and doubled quotes, another a CRLF inside quotes.
        var text = "\"名\",b\r\n\"x,\"\"y\"\"\",\"1\r\n2\"\r\n";
        var d = CsvData.Parse(text, CsvData.GuessDelimiter(text, "a.csv"));
        Assert.Equal(new[] { "x,\"y\"", "1\r\n2" }, d.Rows[1]);
        // Serializing gives back the exact input, quotes included.
        Assert.Equal(text, d.Serialize("\r\n"));
        d = CsvData.Parse("h\n10\n9\n\n", ',');
        d.Sort(0, false, true);
        // The header stays first, the empty row sorts ahead, and 9 comes before 10 by number.
        Assert.Equal("h\n\n9\n10\n", d.Serialize("\n"));
        d = CsvData.Parse("h\n10\n9\nb\n", ',');
        d.Sort(0, true, true);
        // With text present, "b" comes before 9 and 10, which keep numeric order.
        Assert.Equal("h\nb\n9\n10\n", d.Serialize("\n"));
        // A .TSV name, in any case, chooses tab even though the text has a comma.
        Assert.Equal('\t', CsvData.GuessDelimiter("a,b", "x.TSV"));
    }

    [Fact]
    public void FormatterErrorsCountCharactersAndXmlKeepsTheDeclaredEncoding()
    {
        var json = Formatters.Json("[\n\"日本語\", 🎌]", true);
        Assert.False(json.Ok);
        Assert.Equal((2, 8), (json.Line, json.Column));
        var xml = Formatters.ValidateXml("<a>\n  <名前>x</b>\n</a>");
        // Column 10 is the "b" of the wrong end tag, counting each kanji as one character.
        Assert.Equal((2, 10), (xml.Line, xml.Column));
        var decl = Formatters.Xml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><a><b>あ</b></a>", true);
        // The declared encoding is kept, and lines end in \n with two-space indents.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>\n<a>\n  <b>あ</b>\n</a>", decl.Text);
        // Validation alone gives no formatted text.
        Assert.Null(Formatters.ValidateJson("{}").Text);
    }

    [Fact]
    public void DiffKeepsInsertedAndDeletedLinesAndPairsChangedOnes()
    {
        // "d" removed next to "E" inserted are paired as one Changed row. Line numbers are 1-based
        // and null on the side without the line.
        var rows = DiffView.Diff("a\nb\nc\nd\ne", "a\nx\nb\nc\nE\ne\nf");
        Assert.Equal(new[]
        {
            new DiffRow(DiffKind.Same, 1, 1, "a", "a"),
            new DiffRow(DiffKind.Added, null, 2, "", "x"),
            new DiffRow(DiffKind.Same, 2, 3, "b", "b"),
            new DiffRow(DiffKind.Same, 3, 4, "c", "c"),
            new DiffRow(DiffKind.Changed, 4, 5, "d", "E"),
            new DiffRow(DiffKind.Same, 5, 6, "e", "e"),
            new DiffRow(DiffKind.Added, null, 7, "", "f"),
        }, rows);
        // The lines of "x\r\ny" are split at CRLF, so "y" still matches "y".
        Assert.Equal("Removed Same", string.Join(" ", DiffView.Diff("x\r\ny", "y").Select(r => r.Kind)));
    }

    [Fact]
    public void HistoryKeepsTheNewest100()
    {
        var file = Path.Combine(TempDir(), "many.txt");
        // 102 versions with reasons 0 to 101.
        for (int i = 0; i < 102; i++) VersionHistory.Add(file, "v" + i, i.ToString());
        var list = VersionHistory.List(file);
        // Only the newest 100 (reasons 101 down to 2) remain, newest first.
        Assert.Equal(Enumerable.Range(2, 100).Reverse().Select(i => i.ToString()), list.Select(e => e.Reason));
        Assert.Equal("v101", VersionHistory.Read(list[0]));
    }
}
