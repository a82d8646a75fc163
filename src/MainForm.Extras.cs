/*
 * Implements the main window's macros, tail following, bookmarks, split views, jump to last edit,
 * a periodic auto-save and files dropped from the shell. Toggling recording sends the start or
 * stop message to every view of every document. A recording that captured something becomes
 * _lastMacro, which can be played into a view or saved under a name. Saving a macro rebuilds the
 * macro commands so the tools menu matches them. The extended style set in CreateParams makes the
 * shell send WM_DROPFILES, and WndProc turns that message into paths for OpenFile.
 */
namespace DaltaZo;

/// <summary>
/// Macros, tail follow, bookmarks, split view, last edit position, auto-save and dropped files.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Macro command ids are this prefix plus the macro name. RefreshMacroCommands finds earlier
    /// ones by this prefix, so no other command id may start with it.
    /// </summary>
    private const string MacroRunPrefix = "macro.run.";

    /// <summary>One command per saved macro (ツール); once the menu exists its entries follow.</summary>
    private void RefreshMacroCommands()
    {
        // Removing before re-adding means a deleted macro leaves no command behind and a kept one
        // is not added twice.
        _cmds.RemoveWhere(c => c.Id.StartsWith(MacroRunPrefix));
        foreach (var name in MacroEngine.Names())
            _cmds.Add(MacroRunPrefix + name, "マクロ: " + name, "ツール", "", () => RunSavedMacro(name));

        var tools = _menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(m => m.Text == "ツール");
        if (tools == null) return;
        // ToList copies the matches so _cmdItems can be changed inside the loop.
        foreach (var old in _cmdItems.Where(x => x.Cmd.Id.StartsWith(MacroRunPrefix)).ToList())
        {
            tools.DropDownItems.Remove(old.Item);
            _cmdItems.Remove(old);
            // Each old menu item is disposed once removed, and a fresh one is built from the
            // command below.
            old.Item.Dispose();
        }
        foreach (var c in _cmds.All.Where(c => c.Id.StartsWith(MacroRunPrefix))) tools.DropDownItems.Add(MenuItem(c));
    }

    private void RunSavedMacro(string name)
    {
        if (CurrentEditor is not { } ed) return;
        // Load and Play share the try, so a macro file that cannot be read or parsed only gives a
        // status message. Other exception types still propagate.
        try { MacroEngine.Play(ed, MacroEngine.Load(name)); }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            SetStatusMessage($"マクロ「{name}」を実行できませんでした: " + ex.Message);
        }
    }

    /// <summary>Every AutoSaveSec seconds (0 = off) saves the changed documents that have a file.</summary>
    private void SetupAutoSave()
    {
        // The handler is attached before the off check, so the timer carries it whether or not it
        // is started here.
        _autoSaveTimer.Tick += (_, _) =>
        {
            // Only documents with a path are picked, so Save(d, false, ...) never shows a Save As
            // dialog.
            foreach (var d in Docs.Where(d => d.Dirty && d.FilePath != null && !d.IsLoading).ToList())
                Save(d, false, "自動保存");
        };
        if (_s.AutoSaveSec <= 0) return;
        // Seconds become milliseconds, e.g. 30 gives 30000.
        _autoSaveTimer.Interval = _s.AutoSaveSec * 1000;
        _autoSaveTimer.Start();
    }

    private void ToggleMacroRecording()
    {
        bool start = !_rec.Recording;
        if (start) _rec.Start();
        // Starting, _rec.Start runs before the views are told to record; stopping, the views are
        // told first and _rec.Stop follows.
        foreach (var ed in Docs.SelectMany(d => d.Views)) ed.Send(start ? Sci.SCI_STARTRECORD : Sci.SCI_STOPRECORD);
        if (start) { SetStatusMessage("マクロを記録しています（Ctrl+Shift+R で終了）"); return; }
        var macro = _rec.Stop();
        // A null from Stop keeps any earlier _lastMacro.
        if (macro == null) { SetStatusMessage("記録された操作はありません"); return; }
        _lastMacro = macro;
        SetStatusMessage("マクロを記録しました（Ctrl+Shift+E で実行）");
    }

    private void PlayLastMacro(EditorDoc d)
    {
        if (_lastMacro == null) { SetStatusMessage("記録したマクロがありません"); return; }
        MacroEngine.Play(d.ActiveEditor, _lastMacro);
    }

    private void SaveLastMacro()
    {
        if (_lastMacro == null) { SetStatusMessage("記録したマクロがありません"); return; }
        var name = Ask("マクロの保存", "マクロの名前:")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // A name containing characters invalid in file names is refused before anything is
        // written.
        if (name!.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { SetStatusMessage("その名前は使えません: " + name); return; }
        try { MacroEngine.Save(name, _lastMacro); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatusMessage("マクロを保存できませんでした: " + ex.Message);
            return;
        }
        RefreshMacroCommands();
        SetStatusMessage($"マクロ「{name}」を保存しました");
    }

    /// <summary>Follows the end of the saved file (read-only meanwhile), or stops following.</summary>
    private void ToggleTail(EditorDoc d)
    {
        // A second call on a followed document stops following, and the follower is disposed.
        if (_tails.TryGetValue(d, out var tail))
        {
            tail.Dispose();
            _tails.Remove(d);
            SetStatusMessage("追いかけを終えました: " + d.Title);
            return;
        }
        // A changed document would lose its edits' dirty mark at the first append.
        if (d.FilePath == null || d.Dirty || d.IsLoading) { SetStatusMessage("保存済みのファイルだけ追いかけられます"); return; }
        tail = new TailFollower(d);
        tail.Appended += (doc, bytes) => SetStatusMessage($"{doc.Title}: {bytes} バイト追加されました");
        tail.Truncated += doc => SetStatusMessage($"{doc.Title}: ファイルが短くなりました（切り詰め）");
        // Keyed by document so that OnDocClosing and StopBackgroundWork can find and dispose it.
        _tails[d] = tail;
        SetStatusMessage("ファイル末尾を追いかけています（読み取り専用）: " + d.Title);
    }

    private void ToggleBookmark(EditorDoc d)
    {
        var ed = d.ActiveEditor;
        var line = ed.LineOf(ed.Caret);
        var marks = d.Bookmarks();
        // Remove returns false when the line had no mark, so one call clears or sets it. With
        // marks {3, 7}, caret on 7 gives {3}; caret on 5 gives {3, 7, 5}.
        if (!marks.Remove(line)) marks.Add(line);
        d.SetBookmarks(marks);
    }

    /// <summary>The next (or previous) bookmarked line from the caret's, wrapping around.</summary>
    private void NextBookmark(EditorDoc d, bool forward)
    {
        var marks = d.Bookmarks();
        if (marks.Count == 0) { SetStatusMessage("ブックマークがありません"); return; }
        var ed = d.ActiveEditor;
        var line = ed.LineOf(ed.Caret);
        var target = forward ? marks.Where(l => l > line).DefaultIfEmpty(marks[0]).First()
            : marks.Where(l => l < line).DefaultIfEmpty(marks[marks.Count - 1]).Last();
        GoToLineInEditor(ed, target);
    }

    private void ToggleSplit(EditorDoc d)
    {
        d.ToggleSplit();
        // The new view takes the theme and view settings like the first.
        if (d.IsSplit) d.ApplyAppearance(_theme, _s);
    }

    private void GoToLastEdit(EditorDoc d)
    {
        if (!_lastEdit.TryGetValue(d, out var pos)) { SetStatusMessage("この文書はまだ編集されていません"); return; }
        var ed = d.ActiveEditor;
        // Clamped because the text may be shorter now, e.g. a stored 500 in a 320-long text goes
        // to 320.
        ed.GotoPos(Math.Min(pos, ed.Length));
        ed.Send(Sci.SCI_SCROLLCARET);
        ed.Focus();
    }

    private void OnEditorFilesDropped(string[] files)
    {
        foreach (var f in files) OpenFile(f);
    }

    /// <summary>WS_EX_ACCEPTFILES: the shell sends WM_DROPFILES for files dropped on the window.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x10;
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // Only WM_DROPFILES is handled here; every other message goes to the base form.
        if (m.Msg != WM_DROPFILES) { base.WndProc(ref m); return; }
        var drop = m.WParam;
        // Index uint.MaxValue makes DragQueryFile return the number of dropped files.
        var files = new string[DragQueryFile(drop, uint.MaxValue, null, 0)];
        for (uint i = 0; i < files.Length; i++)
        {
            // With a null buffer it returns the name's length without the terminating null, hence
            // the +1.
            var buf = new char[DragQueryFile(drop, i, null, 0) + 1];
            var n = DragQueryFile(drop, i, buf, (uint)buf.Length);
            files[i] = new string(buf, 0, (int)n);
        }
        // All names are copied out before DragFinish frees the drop handle, and only then opened.
        DragFinish(drop);
        OnEditorFilesDropped(files);
    }
}
