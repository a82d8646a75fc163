/*
 * Lists the saved versions of one file in a dialog and passes the chosen version to callbacks
 * supplied by the caller, which compare it, open it in a new tab or restore it. Each row comes
 * from VersionHistory.List and keeps its VersionEntry in the item's Tag. Sel reads that entry back
 * for every button. When no row is selected, Sel returns null and the buttons do nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaZo;

// trim しても形が消えない出力物の読み書き：型情報を発展前に機械で固める。
[JsonSerializable(typeof(VersionEntry))]
internal partial class HistoryJson : JsonSerializerContext
{
}

// 変更履歴。保存のたびに版を残し、過去の版を見比べて戻す。
public sealed class HistoryForm : Form
{
    private readonly string _path;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };

    public HistoryForm(string path, Func<string> currentText, Action<string, string> compare,
                       Action<string, string> openAsNew, Action<string> restore)
    {
        Button B(string t, Action e) { var b = new Button { Text = t, AutoSize = true }; b.Click += (_, _) => e(); return b; }

        Dpi.Begin(this);
        _path = path;
        Text = "変更履歴 - " + Path.GetFileName(path);
        Size = new Size(720, 480);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        _list.Columns.Add("日時", Dpi.Px(this, 190));
        _list.Columns.Add("いつ残したか", Dpi.Px(this, 170));
        _list.Columns.Add("大きさ", Dpi.Px(this, 100), HorizontalAlignment.Right);
        _list.Columns.Add("行数", Dpi.Px(this, 90), HorizontalAlignment.Right);

        var box = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
        box.Controls.Add(B("今の内容と比べる", () => Act(compare)));
        box.Controls.Add(B("新しいタブで開く", () => Act(openAsNew)));
        // Only an OK answer reads the version's text and hands it to restore. The dialog then
        // closes.
        box.Controls.Add(B("この版に戻す", () => {
            var e = Sel();
            if (e is null) return;
            if (MessageBox.Show(this, $"{VersionLabel(e)}に戻します（Ctrl+Z で今の内容に戻せます）。よろしいですか？",
                Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            restore(VersionHistory.Read(e));
            Close();
        }));
        box.Controls.Add(B("この版を消す", () => {
            var e = Sel();
            if (e is null) return;
            // Fill rebuilds the whole list after the delete, so the removed row disappears and the
            // first row is selected again.
            VersionHistory.Delete(e);
            Fill();
        }));
        Controls.Add(_list); Controls.Add(box);
        Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), ForeColor = SystemColors.GrayText,
            Text = $"保存するたびに中身を残しています（1ファイル最新 {VersionHistory.MaxPerFile} 版まで）。保存場所: {VersionHistory.Root}" });
        // Activating a row, by double-click or Enter, runs the same action as the compare button.
        _list.ItemActivate += (_, _) => Act(compare);
        Fill();
        Dpi.End(this);
    }

    /// <summary>
    /// The label uses 24-hour time with seconds. It serves as the compare or tab title and also
    /// appears in the restore prompt.
    /// </summary>
    internal static string VersionLabel(VersionEntry e) => $"{e.Time:yyyy/MM/dd HH:mm:ss} の版";

    private VersionEntry? Sel()
        => _list.SelectedItems.Count == 0 ? null : (VersionEntry)_list.SelectedItems[0].Tag!;

    private void Act(Action<string, string> act)
    {
        var e = Sel(); if (e is null) return;
        act(VersionLabel(e), VersionHistory.Read(e));
    }

    private void Fill()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var e in VersionHistory.List(_path))
        {
            // Bytes are divided by 1024 and shown with one decimal, so 1536 bytes shows as 1.5 KB.
            _list.Items.Add(new ListViewItem(new[] {
                e.Time.ToString("yyyy/MM/dd HH:mm:ss"), e.Reason,
                $"{e.Bytes / 1024.0:N1} KB", e.Lines.ToString("N0") }) { Tag = e });
        }
        _list.EndUpdate();
        // With an empty history no row is selected, so every button is a no-op.
        if (_list.Items.Count > 0) _list.Items[0].Selected = true;
    }
}
