using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaZo;

/// <summary>
/// Metadata saved as {Id}.json beside the {Id}.txt backup text; Id names both files, and
/// FindOrphans ignores any entry whose Id is empty.
/// </summary>
public sealed class BackupMeta
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? OriginalPath { get; set; }
    public string Encoding { get; set; } = "UTF-8";
    public bool Bom { get; set; }
    public string Eol { get; set; } = "\r\n";
    public DateTime SavedAt { get; set; }
}

public sealed class BackupManager
{
    /// <summary>
    /// Each process writes under a subfolder named by its PID, so two running editors never share
    /// files, and FindOrphans can judge a folder's owner from its name.
    /// </summary>
    private readonly string _dir;  // PID 別
    public BackupManager()
    {
        _dir = Path.Combine(AppInfo.BackupDir, Environment.ProcessId.ToString());
    }

    /// <summary>
    /// Write creates the folder on every call, so it works even after RemoveAll. SavedAt is stamped
    /// before serialising so the JSON carries the write time. The text is written before the JSON,
    /// and FindOrphans only lists a backup when both exist.
    /// </summary>
    public void Write(BackupMeta meta, ReadOnlySpan<byte> utf8)
    {
        Directory.CreateDirectory(_dir);
        meta.SavedAt = DateTime.Now;
        DocIO.WriteRaw(Path.Combine(_dir, meta.Id + ".txt"), utf8);
        Settings.SaveJson(Path.Combine(_dir, meta.Id + ".json"), meta);
    }

    /// <summary>
    /// Each delete is tried on its own, so a failure on the .txt still lets the .json go. Errors
    /// are swallowed and the folder itself is left in place.
    /// </summary>
    public void Remove(string id)
    {
        try { File.Delete(Path.Combine(_dir, id + ".txt")); } catch { }
        try { File.Delete(Path.Combine(_dir, id + ".json")); } catch { }
    }

    public void RemoveAll()
    {
        // Only this process's PID folder is removed, recursively. Other instances' folders and
        // _old are untouched.
        try { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Returns each usable backup with its .txt path and owning folder. As a side effect, it
    /// deletes every scanned folder that yields none.
    /// </summary>
    public static List<(BackupMeta Meta, string File, string Folder)> FindOrphans()
    {
        var list = new List<(BackupMeta Meta, string File, string Folder)>();
        if (!Directory.Exists(AppInfo.BackupDir)) return list;
        foreach (var folder in Directory.GetDirectories(AppInfo.BackupDir))
        {
            // Skip our own folder, folders whose PID is still running as this editor and _old,
            // which keeps the declined backups. Any other folder whose name is not a number is
            // scanned, and deleted if it has no usable backup.
            if (Path.GetFileName(folder) == "_old" || int.TryParse(Path.GetFileName(folder), out var pid) && (pid == Environment.ProcessId || IsOurProcessAlive(pid))) continue;
            foreach (var json in Directory.GetFiles(folder, "*.json"))
            {
                // The backup is keyed off the .json, so a .txt whose JSON was never written is not
                // offered.
                var meta = Settings.LoadJson<BackupMeta>(json);
                var txt = Path.ChangeExtension(json, ".txt");
                if (File.Exists(txt) && meta.Id != "") list.Add((meta, txt, folder));
            }
            // The list accumulates across folders, so this asks whether the current folder
            // contributed any entry.
            if (list.All(x => x.Folder != folder))
            {
                // .txt だけ残っているなど JSON が無い場合が残ると蓄積する
                try { Directory.Delete(folder, true); } catch { }
            }
        }
        return list;
    }

    // PID が再利用されていて別プロセスが DaltaZo なら「生き」扱い（取り残されず残るだけ）。安全側。
    private static bool IsOurProcessAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.ProcessName.Equals("DaltaZo", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }   // 終了済みの PID or 他者のプロセスが見えない権限
    }
}

/// <summary>
/// Match multiplies Priority by 1000, so one step of Priority outweighs word position and recency.
/// Detail may carry a hidden reading after ReadingMark that is searched but not drawn.
/// </summary>
public sealed record PaletteItem(string Label, string Detail, Action Run, int Priority = 0);

// ===== コマンドパレット =====
public sealed class CommandPalette : Form
{
    private readonly TextBox _box;
    private readonly ListBox _list;
    private readonly List<PaletteItem> _all;
    private List<PaletteItem> _shown = new();
    private readonly Theme _t;
    private readonly Func<int, bool>? _gotoLine;
    public const char ReadingMark = '\u2063';   // 末尾に読みを足して検索対象にする（画面には出さない）
    // 直近に実行した候補（ラベル）。一致アイテムの優先度を上げる
    private static readonly List<string> Recent = new();

    public CommandPalette(IEnumerable<PaletteItem> items, Theme theme, Func<int, bool> gotoLine)
    {
        _box = new TextBox { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle };
        _list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed };
        Dpi.Begin(this);
        _all = items.ToList(); _t = theme; _gotoLine = gotoLine;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        KeyPreview = true; Padding = new Padding(1);
        BackColor = theme.PanelBorder;   // 1px の枠

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BackColor = theme.Panel };
        // WinForms docks the last-added control first. Adding the list, spacer and box in this
        // order puts the box at the very top, the 6px gap below it, and the list filling the rest.
        panel.Controls.Add(_list);
        panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 6 });
        panel.Controls.Add(_box);
        Controls.Add(panel);

        _box.Font = new Font(Font.FontFamily, Font.Size * 1.25f);
        _box.BackColor = theme.IsDark ? theme.Back : SystemColors.Window;
        _box.ForeColor = theme.IsDark ? theme.Fore : SystemColors.WindowText;
        _box.PlaceholderText = "コマンド名・ファイル名の一部（:数字 で指定行へ）";
        _list.BackColor = theme.Panel; _list.ForeColor = theme.PanelFore;

        _box.TextChanged += (_, _) => Filter();
        _list.DrawItem += DrawItem;
        _list.MouseClick += (_, _) => RunSelected();
        // KeyPreview lets the form see arrow and paging keys while focus stays in the text box, so
        // typing and moving the selection work together.
        KeyDown += (_, e) =>
        {
            switch (e.KeyCode)
            {
                case Keys.Escape: Close(); e.Handled = true; break;
                // SuppressKeyPress keeps the Enter from reaching the text box after the item has
                // run.
                case Keys.Enter: RunSelected(); e.Handled = true; e.SuppressKeyPress = true; break;
                case Keys.Down: MoveSel(1); e.Handled = true; break;
                case Keys.Up: MoveSel(-1); e.Handled = true; break;
                case Keys.PageDown: MoveSel(10); e.Handled = true; break;
                case Keys.PageUp: MoveSel(-10); e.Handled = true; break;
            }
        };
        Deactivate += (_, _) => Close();
        // The item height depends on the font and the DPI of the real window, so it is set once
        // the handle exists, with 18px as the floor.
        HandleCreated += (_, _) => _list.ItemHeight = Math.Max(18, Font.Height + Dpi.Px(this, 10));
        Filter();
        Dpi.End(this);
    }

    /// <summary>
    /// Width is 640 scaled pixels, capped at the owner's client width minus 40, then centred. For
    /// example, a 600px-wide client at 100% gives w=560 at x=20. The client point is converted to
    /// screen coordinates because an owned top-level form is placed in screen space.
    /// </summary>
    public void ShowOver(Form owner)
    {
        var w = Math.Min(Dpi.Px(owner, 640), owner.ClientSize.Width - 40);
        var h = Dpi.Px(owner, 420);
        var pt = owner.PointToScreen(new Point((owner.ClientSize.Width - w) / 2, Dpi.Px(owner, 60)));
        Bounds = new Rectangle(pt, new Size(w, h));
        Show(owner);
        _box.Focus();
    }

    // ひらがな（ぁ-ゖ）→全角カナ（ァ-ヶ）。ひらがな／カタカナを区別せず検索できるようにする。
    // 全角英数・記号（！-～）は半角に寄せ、全角と半角を区別せず検索できるようにする。
    public static string Fold(string s)
    {
        // Example: 'あ' U+3042 + 0x60 becomes 'ア' U+30A2, and 'Ａ' U+FF21 - 0xFEE0 becomes 'A', then
        // lowercased to 'a'. Each character maps to one, so lengths match before lowercasing.
        var a = s.ToCharArray();
        for (var i = 0; i < a.Length; i++)
        {
            var ch = a[i];
            if (ch >= '\u3041' && ch <= '\u3096') a[i] = (char)(ch + 0x60);
            else if (ch >= '\uff01' && ch <= '\uff5e') a[i] = (char)(ch - 0xfee0);
        }
        return new string(a).ToLowerInvariant();
    }

    // スペース区切りのAND検索（すべての単語が含まれる）。
    // 単語の出現位置が前ほど上位に、直近実行した候補は加点する。
    public static List<PaletteItem> Match(IEnumerable<PaletteItem> items, string query)
    {
        // The query is folded the same way as the text it is matched against. An empty query
        // yields no words, so every item passes, scored only by Priority and recency.
        var words = Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var keep = new List<(PaletteItem it, int score)>();
        foreach (var it in items)
        {
            var hay = Fold(it.Label + " " + it.Detail);
            int score = it.Priority * 1000;
            bool ok = true;
            foreach (var w in words)
            {
                int p = hay.IndexOf(w, StringComparison.Ordinal);
                if (p < 0) { ok = false; break; }
                score -= p; // 先頭寄り（小さい位置）ほど上位
            }
            if (!ok) continue;
            var ri = Recent.IndexOf(it.Label);
            // Example: Priority 0, words found at positions 0 and 5 gives -5. If the label is
            // third in Recent (ri=2), the score becomes -5+498=493. That still loses to a Priority
            // 1 item at position 10 (990).
            if (ri >= 0) score += 500 - ri;   // 最近使ったものを寄せる
            keep.Add((it, score));
        }
        // OrderByDescending is stable, so tied items keep their input order.
        return keep.OrderByDescending(x => x.score).Select(x => x.it).ToList();
    }

    private void Filter()
    {
        var q = _box.Text.Trim();
        if (q.StartsWith(':') && _gotoLine != null)  // 行番号へ移動
        {
            _shown = int.TryParse(q[1..], out var ln) && ln > 0
                ? new() { new PaletteItem($"{ln:N0} 行目へ移動", "指定行へ", () => _gotoLine(ln)) }
                : new() { new PaletteItem("行番号を入れてください（例 :120）", "", () => { }) };
        }
        else
        {
            // Caps the list at 500 entries so refilling the ListBox on every keystroke stays
            // bounded.
            _shown = Match(_all, q).Take(500).ToList();
        }
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var it in _shown) _list.Items.Add(it);
        _list.EndUpdate();
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void MoveSel(int d)
    {
        if (_list.Items.Count == 0) return;
        // Clamped to the ends rather than wrapping, so PageUp near the top lands on the first
        // item.
        _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + d, 0, _list.Items.Count - 1);
    }

    private void RunSelected()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _shown.Count) return;
        var it = _shown[_list.SelectedIndex];
        // Moves the label to the front without duplicates, then drops the oldest once more than 30
        // are held.
        Recent.Remove(it.Label);
        Recent.Insert(0, it.Label);
        if (Recent.Count > 30) Recent.RemoveAt(Recent.Count - 1);
        // The palette closes before the action runs, so the command executes with the palette
        // already dismissed.
        Close();
        it.Run();
    }

    private void DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _shown.Count) return;
        var it = _shown[e.Index];
        bool sel = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(sel ? _t.Selection : _t.Panel)) e.Graphics.FillRectangle(b, e.Bounds);
        var fore = sel ? _t.Fore : _t.PanelFore;
        // Both strings share one rectangle inset by 8 scaled pixels. The label is left-aligned
        // with an ellipsis and the detail is right-aligned at alpha 160. NoPrefix shows '&'
        // literally.
        var r = e.Bounds; r.Inflate(-Dpi.Px(this, 8), 0);
        TextRenderer.DrawText(e.Graphics, it.Label, _list.Font, r, fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // 読み（ReadingMark 以降）は画面に出さない。
        TextRenderer.DrawText(e.Graphics, it.Detail.Split(ReadingMark)[0], _list.Font, r, Color.FromArgb(160, fore), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}

/// <summary>
/// Id, Name and Category must be set at creation. Run is settable afterwards and may stay null.
/// </summary>
public sealed class Command
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Category { get; init; }
    public string DefaultKeys { get; init; } = "";
    public Action? Run { get; set; }
}
