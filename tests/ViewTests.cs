/*
 * Tests for the view: the outline panel, the minimap, the toolbar, view settings that reach every
 * document and survive a restart, and the licence state in the status bar. The static parsers and
 * mappings behind the outline and the minimap are also tested directly. Mouse actions are sent
 * through the control's own protected handlers via Raise, and the tests run on the UI thread given
 * by Run.
 */
using System.Reflection;
using DaltaZo;
using static DaltaZo.Tests.Ui;

namespace DaltaZo.Tests;

/// <summary>Jobs 29–33: outline, minimap, toolbar, view settings and theme, licence state.</summary>
public class ViewTests
{
    /// <summary>
    /// Writes a file into a fresh temp folder and returns its path.
    /// </summary>
    private static string Write(string name, string text)
    {
        var path = Path.Combine(TempDir(), name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>What a mouse does to a control, through its own handler.</summary>
    private static void Raise(Control c, string handler, EventArgs e)
        => typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { e });

    [Fact]
    public void OutlineListsHeadingsAndAClickJumps() => Run(() =>
    {
        var f = Start(Write("o.md", "# 一\n本文\n## 二\n本文\n"));
        Cmd(f, "view.outline");
        var list = (ListBox)Field<OutlinePanel>(f, "_outline").Controls[0];
        Assert.True(f.AppSettings.ShowOutline);
        // The heading level sets the indent: "##" gives two spaces.
        Assert.Equal(new[] { "一", "  二" }, list.Items.Cast<string>());
        var ed = Cur(f).Editor;
        ed.GotoPos(ed.Length);
        ed.ReplaceSelection("### 三\n");
        // The outline refreshes some time after the edit, so it is polled.
        WaitUntil(() => list.Items.Count == 3);
        list.SelectedIndex = 1;
        Raise(list, "OnClick", EventArgs.Empty);
        // Item 1 is "二" on line index 2; the click moves the caret there.
        Assert.Equal(2, ed.LineOf(ed.Caret));
        Cmd(f, "view.outline");
        Assert.False(f.AppSettings.ShowOutline);
        ed.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void MinimapShowsTheDocumentAndAClickScrollsThere() => Run(() =>
    {
        var f = Start(Write("m.txt", string.Concat(Enumerable.Range(0, 400).Select(i => $"line {i}\n"))));
        var map = Field<Minimap>(f, "_minimap");
        // The minimap starts hidden.
        Assert.False(map.Visible);
        Cmd(f, "view.minimap");
        Assert.True(map.Visible);
        Pump();
        var ed = Cur(f).Editor;
        Assert.Equal(0, ed.FirstVisibleLine);
        Raise(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 300, 0));
        Assert.Equal(300 / Minimap.LinePx - ed.LinesOnScreen / 2, ed.FirstVisibleLine);
        Cmd(f, "view.minimap");
        Assert.False(map.Visible);
        f.Close();
    });

    [Fact]
    public void ToolbarRunsCommandsAndShowsTheirState() => Run(() =>
    {
        var f = Start();
        var bar = Field<ToolStrip>(f, "_toolbar");
        bar.Items.Cast<ToolStripItem>().First(i => i.Text == "新規").PerformClick();
        Assert.Equal(2, Docs(f).Count);
        Field<ToolStripButton>(f, "_tbWrap").PerformClick();
        Assert.True(f.AppSettings.WordWrap);
        // The button, the menu item and the setting stay in step.
        Assert.True(Field<ToolStripButton>(f, "_tbWrap").Checked);
        Assert.True(Field<ToolStripMenuItem>(f, "_miWrap").Checked);
        Field<ToolStripButton>(f, "_tbOutline").PerformClick();
        Assert.True(Field<ToolStripButton>(f, "_tbOutline").Checked);
        Cmd(f, "view.toolbar");
        Assert.False(bar.Visible);
        f.Close();
    });

    [Fact]
    public void ViewSettingsReachEveryDocumentAndAreKept() => Run(() =>
    {
        var f = Start(Write("a.txt", "a"), Write("b.txt", "b"));
        // Zoom in twice and out once leaves zoom at 1; line numbers are toggled off.
        foreach (var id in new[] { "view.ws", "view.lineno", "view.dark", "view.zoomin", "view.zoomin", "view.zoomout" }) Cmd(f, id);
        Assert.All(Docs(f), d => Assert.Equal(1, d.Editor.Zoom));
        Assert.Equal(Theme.Get("dark").Panel, Field<OutlinePanel>(f, "_outline").BackColor);
        Assert.Equal(Theme.Get("dark").Back, Field<Minimap>(f, "_minimap").BackColor);
        Assert.True(Field<ToolStripMenuItem>(f, "_miDark").Checked);
        f.Close();
        // Show reuses the same data folder, so this is a restart that loads the saved settings.
        var g = Show();
        var s = g.AppSettings;
        Assert.True(s.ShowWhitespace && !s.LineNumbers && s.Theme == "dark" && s.Zoom == 1);
        Assert.All(Docs(g), d => Assert.Equal(1, d.Editor.Zoom));
        Cmd(g, "view.zoomreset");
        Assert.All(Docs(g), d => Assert.Equal(0, d.Editor.Zoom));
        g.Close();
    });

    [Fact]
    public void LicenceShowsTheFreeStateAndRemindsWithoutADialog() => Run(() =>
    {
        var f = Start();
        Assert.Equal("無料版", Field<ToolStripStatusLabel>(f, "_stLic").Text);
        Assert.Contains("製品版", Field<ToolStripStatusLabel>(f, "_stMsg").Text);
        // The reminder goes to the status bar only; no modal dialog opens.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), x => x.Modal);
        f.Close();
    });

    [Fact]
    public void OutlinePatternsPerLanguage()
    {
        static string[] Of(string lang, string text) => OutlinePanel.Parse(lang, text).Select(i => $"{i.Line}:{i.Level}:{i.Text}").ToArray();
        // Trailing "#" are dropped, lines inside a ``` block are skipped, and seven "#" or a "#"
        // with no space are not headings. Lines are 0-based and level is the "#" count.
        Assert.Equal(new[] { "0:1:表題", "4:3:小見出し" },
            Of("Markdown", "# 表題 #\r\n```\n# コード\n```\n### 小見出し\n####### 七つ\n#タグ\n"));
        // Indented members get level 2; "async" is left out of the text.
        Assert.Equal(new[] { "0:1:class A", "1:2:def run", "3:1:def main" },
            Of("Python", "class A:\n    async def run(self):\n        pass\ndef main():\n"));
        // export, default, async and abstract are dropped, "function*" counts, and "functional()"
        // is no declaration.
        Assert.Equal(new[] { "0:1:function go", "1:2:function gen", "4:1:class Box" },
            Of("TypeScript", "export default async function go() {\n  function* gen() {}\n  functional();\n}\nexport abstract class Box {}\n"));
        // Access modifiers are dropped, and neither End Sub nor the Declare line is listed.
        Assert.Equal(new[] { "0:1:Sub Main", "2:1:Function Calc", "3:1:Property Get Name" },
            Of("VB", "Public Sub Main()\nEnd Sub\nPrivate Function Calc()\nProperty Get Name()\nDeclare Sub Sleep Lib \"k\"\n"));
        // A language without patterns gives no outline.
        Assert.Empty(Of("テキスト", "# 見出し\ndef f():\n"));
    }

    [Fact]
    public void MinimapMapsLinesToPositions()
    {
        // A document that fits stays at the top; a longer one scrolls with the editor, end to end.
        Assert.Equal(0, Minimap.TopLine(100, 60, 40, 300));
        // With the editor at its top, the map is at 0 as well.
        Assert.Equal(0, Minimap.TopLine(1000, 0, 40, 300));
        // 960 is 1000 - 40, the editor at its end; the map is then at 1000 - 300 = 700.
        Assert.Equal(700, Minimap.TopLine(1000, 960, 40, 300));
        // 480 is half of 960, which gives half of 700.
        Assert.Equal(350, Minimap.TopLine(1000, 480, 40, 300));
        Assert.Equal(710, Minimap.LineAt(20, 700, 1000));
        // A point below the document gives its last line, 999.
        Assert.Equal(999, Minimap.LineAt(900, 700, 1000));
    }
}
