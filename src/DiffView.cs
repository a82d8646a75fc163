using System.Text.RegularExpressions;

namespace DaltaZo;

/// <summary>
/// A line comparison of two texts in a plain list: one row per line, coloured by its kind.
/// </summary>
public sealed class DiffView : Form
{
    public DiffView(string title, string leftName, string left, string rightName, string right)
    {
        Dpi.Begin(this);
        Text = "比較 - " + title;
        Size = new Size(1000, 640);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        var rows = Diff(left, right);
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        list.Columns.Add("行", Dpi.Px(this, 60), HorizontalAlignment.Right);
        list.Columns.Add(leftName, Dpi.Px(this, 400));
        list.Columns.Add("行", Dpi.Px(this, 60), HorizontalAlignment.Right);
        list.Columns.Add(rightName, Dpi.Px(this, 400));
        list.BeginUpdate();
        foreach (var r in rows)
            list.Items.Add(new ListViewItem(new[] { r.LeftLine?.ToString() ?? "", r.Left, r.RightLine?.ToString() ?? "", r.Right })
            {
                Tag = r,
                BackColor = r.Kind switch
                {
                    DiffKind.Added => Color.FromArgb(0xDD, 0xF4, 0xDD),
                    DiffKind.Removed => Color.FromArgb(0xF8, 0xDA, 0xDA),
                    DiffKind.Changed => Color.FromArgb(0xFA, 0xF0, 0xC8),
                    _ => SystemColors.Window,
                },
            });
        list.EndUpdate();
        int Count(DiffKind k) => rows.Count(r => r.Kind == k);
        Controls.Add(list);
        Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8),
            Text = $"追加 {Count(DiffKind.Added)} 行・削除 {Count(DiffKind.Removed)} 行・変更 {Count(DiffKind.Changed)} 行" });
        Dpi.End(this);
    }

    /// <summary>
    /// A line diff of left against right (longest common subsequence). Between two same lines the
    /// removed lines pair with the added ones in order as changed rows; the rest stay removed or
    /// added. Line numbers are 1-based.
    /// </summary>
    public static List<DiffRow> Diff(string left, string right)
    {
        string[] a = Regex.Split(left, "\r\n|\r|\n"), b = Regex.Split(right, "\r\n|\r|\n");
        // The common start and end need no table; only the middle is compared.
        int pre = 0;
        while (pre < a.Length && pre < b.Length && a[pre] == b[pre]) pre++;
        int suf = 0;
        while (suf < a.Length - pre && suf < b.Length - pre && a[a.Length - 1 - suf] == b[b.Length - 1 - suf]) suf++;
        int n = a.Length - pre - suf, m = b.Length - pre - suf;
        // lcs[i, j]: the common length of a's middle from i and b's middle from j.
        var lcs = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                lcs[i, j] = a[pre + i] == b[pre + j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var rows = new List<DiffRow>();
        var removed = new List<int>();
        var added = new List<int>();
        void Flush()
        {
            int k = 0;
            for (; k < removed.Count && k < added.Count; k++)
                rows.Add(new DiffRow(DiffKind.Changed, removed[k] + 1, added[k] + 1, a[removed[k]], b[added[k]]));
            foreach (var x in removed.Skip(k)) rows.Add(new DiffRow(DiffKind.Removed, x + 1, null, a[x], ""));
            foreach (var y in added.Skip(k)) rows.Add(new DiffRow(DiffKind.Added, null, y + 1, "", b[y]));
            removed.Clear(); added.Clear();
        }
        void Same(int x, int y) => rows.Add(new DiffRow(DiffKind.Same, x + 1, y + 1, a[x], b[y]));

        for (int i = 0; i < pre; i++) Same(i, i);
        for (int i = 0, j = 0; i < n || j < m;)
        {
            if (i < n && j < m && a[pre + i] == b[pre + j]) { Flush(); Same(pre + i++, pre + j++); }
            else if (j == m || i < n && lcs[i + 1, j] >= lcs[i, j + 1]) removed.Add(pre + i++);
            else added.Add(pre + j++);
        }
        Flush();
        for (int k = suf; k > 0; k--) Same(a.Length - k, b.Length - k);
        return rows;
    }
}
