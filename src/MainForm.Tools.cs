namespace DaltaZo;

/// <summary>
/// Version history, the CSV table and the JSON / XML formatters.
/// </summary>
public sealed partial class MainForm
{
    private void ShowHistory(EditorDoc d)
    {
        if (d.FilePath == null) { SetStatusMessage("保存していない文書には変更履歴がありません"); return; }
        HistoryForm? form = null;
        form = new HistoryForm(d.FilePath, () => d.Editor.AllText(),
            compare: (label, text) =>
            {
                using var diff = new DiffView($"{label} と今の内容 - {d.Title}", label, text, "今の内容", d.Editor.AllText());
                diff.ShowDialog(form);
            },
            openAsNew: (label, text) =>
            {
                // The copy stays untitled and unsaved, so saving it asks for a name.
                NewDoc().Editor.SetAllText(text);
                SetStatusMessage(label + "を新しいタブで開きました");
            },
            restore: text => { ReplaceText(d, text); SetStatusMessage("以前の版に戻しました（Ctrl+Z で元に戻せます）"); });
        using (form) form.ShowDialog(this);
    }

    private void ShowCsvTable(EditorDoc d)
    {
        using var form = new CsvTableForm(d.Title, d.Editor.AllText(), d.FilePath ?? "", d.Format.Eol, text => ReplaceText(d, text));
        form.ShowDialog(this);
    }

    /// <summary>
    /// Runs a formatter on the whole text. A result text replaces the document; an error moves the
    /// caret to its line and column (1-based, the column in UTF-16 characters). The message goes to
    /// the status bar either way.
    /// </summary>
    private void RunFormatter(EditorDoc d, Func<string, Formatters.Result> run)
    {
        var r = run(d.Editor.AllText());
        if (r.Ok && r.Text != null) ReplaceText(d, TextFileIO.ConvertEol(r.Text, d.Format.Eol));
        else if (!r.Ok && r.Line > 0)
        {
            var ed = d.ActiveEditor;
            int line = Math.Min(r.Line - 1, ed.LineCount - 1);
            GoToLineInEditor(ed, line);
            ed.GotoPos(PosOf(ed, line, Math.Max(0, r.Column - 1)));
        }
        SetStatusMessage(r.Message);
    }

    /// <summary>Replaces the whole text as one undo step.</summary>
    private static void ReplaceText(EditorDoc d, string text)
    {
        var ed = d.Editor;
        ed.BeginUndo();
        ed.ReplaceRange(0, ed.Length, text);
        ed.EndUndo();
    }
}
