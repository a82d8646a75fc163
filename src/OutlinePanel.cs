using System.Text.RegularExpressions;

namespace DaltaZo;

/// <summary>One entry of the outline: 0-based line, nesting level (1 = top) and the text shown.</summary>
public readonly record struct OutlineItem(int Line, int Level, string Text);

/// <summary>Outline of the current document; a click on an entry raises Jump with its 0-based line.</summary>
public sealed class OutlinePanel : Control
{
    // Drawn here, in the theme's colours (the list's own drawing keeps the system ones).
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed };
    private List<OutlineItem> _items = new();

    public event Action<int>? Jump;

    public OutlinePanel()
    {
        Controls.Add(_list);
        _list.DrawItem += (_, e) =>
        {
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using var back = new SolidBrush(selected ? SystemColors.Highlight : BackColor);
            e.Graphics.FillRectangle(back, e.Bounds);
            using var fore = new SolidBrush(selected ? SystemColors.HighlightText : ForeColor);
            e.Graphics.DrawString((string)_list.Items[e.Index], e.Font, fore, e.Bounds.X, e.Bounds.Y + 1);
        };
        _list.Click += (_, _) => { if (_list.SelectedIndex >= 0) Jump?.Invoke(_items[_list.SelectedIndex].Line); };
    }

    /// <summary>Shows these entries, indented by level.</summary>
    public void SetItems(List<OutlineItem> items)
    {
        _items = items;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var it in items) _list.Items.Add(new string(' ', (it.Level - 1) * 2) + it.Text);
        _list.EndUpdate();
    }

    // The list keeps its own colours, so the theme's colours are passed on.
    protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); _list.BackColor = BackColor; _list.Invalidate(); }

    /// <summary>Definitions per language Name: group 1 the indent, 2 the kind, 3 the name.</summary>
    private static readonly Dictionary<string, Regex> Definitions = new()
    {
        ["Python"] = new(@"^([ \t]*)(?:async\s+)?(def|class)\s+(\w+)"),
        ["JavaScript"] = Script(),
        ["TypeScript"] = Script(),
        ["VB"] = new(@"^([ \t]*)(?:(?:Public|Private|Friend|Protected|Static|Shared|Overrides|Overloads)\s+)*(Sub|Function|Property(?:\s+(?:Get|Let|Set))?)\s+(\w+)",
            RegexOptions.IgnoreCase),
    };

    private static Regex Script() => new(@"^([ \t]*)(?:export\s+)?(?:default\s+)?(?:async\s+)?(?:abstract\s+)?(function|class)\b\*?\s*([\w$]+)");

    private static readonly Regex Heading = new(@"^(#{1,6})\s+(.*?)[\s#]*$");

    /// <summary>
    /// Markdown headings (level = number of #, not inside ``` or ~~~ blocks), or the definitions
    /// of a code language (level from the indent of the enclosing definitions); none for others.
    /// </summary>
    public static List<OutlineItem> Parse(string language, string text)
    {
        var items = new List<OutlineItem>();
        bool markdown = language == "Markdown";
        if (!markdown && !Definitions.ContainsKey(language)) return items;
        var lines = text.Split('\n');
        bool fenced = false;
        var indents = new Stack<int>();
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (markdown)
            {
                if (line.StartsWith("```") || line.StartsWith("~~~")) fenced = !fenced;
                else if (!fenced && Heading.Match(line) is { Success: true } h && h.Groups[2].Length > 0)
                    items.Add(new(i, h.Groups[1].Length, h.Groups[2].Value));
                continue;
            }
            var m = Definitions[language].Match(line);
            if (!m.Success) continue;
            int indent = m.Groups[1].Value.Replace("\t", "    ").Length;
            while (indents.Count > 0 && indents.Peek() >= indent) indents.Pop();
            indents.Push(indent);
            items.Add(new(i, indents.Count, m.Groups[2].Value + " " + m.Groups[3].Value));
        }
        return items;
    }
}
