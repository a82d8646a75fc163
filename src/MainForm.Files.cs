/*
 * Opens, saves, reloads and backs up documents, and keeps the window title and status bar current.
 * Files up to SyncLoadBytes are read at once. Larger ones go to OpenInBackground, which marks the
 * document IsLoading and read-only, feeds UTF-8 to a Scintilla loader on a worker task and
 * installs the result on the UI thread. Save, Reload, BackupNow, ConvertEol, UpdateStatus and
 * CheckExternalChange all skip a document while IsLoading is set. Opened, Save and Reload record
 * the file's write time in FileTimeUtc. CheckExternalChange compares against it when the window or
 * a document is activated.
 */
using System.Text;

namespace DaltaZo;

/// <summary>
/// Opening, saving, backups and the status bar of the main window.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Labels for the encoding menus. "UTF-8 BOM" is not passed on as a name: ReopenIn and SaveIn
    /// turn it into UTF-8.
    /// </summary>
    private static readonly string[] Encodings = { "UTF-8", "UTF-8 BOM", "Shift_JIS", "EUC-JP", "UTF-16LE", "UTF-16BE" };

    private void OpenWithDialog()
    {
        using var dlg = new OpenFileDialog { Filter = FileFilter, Multiselect = true };
        if (_cur?.FilePath is { } p) dlg.InitialDirectory = Path.GetDirectoryName(p);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        foreach (var f in dlg.FileNames) OpenFile(f);
    }

    /// <summary>
    /// Opens a file in a new tab, or selects the tab that already holds it. Files over
    /// SyncLoadBytes are read in the background through a Scintilla loader; IsLoading is true
    /// until the text is in place, and afterLoad runs then.
    /// </summary>
    public EditorDoc? OpenFile(string path, string? encoding = null, bool restore = false, Action<EditorDoc>? afterLoad = null)
    {
        // A path that cannot be normalised yields null with no message. Normalising also lets
        // relative and full forms of one file match the open tab.
        try { path = Path.GetFullPath(path); } catch { return null; }
        var open = Docs.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (open != null) { _tabs.Select(open); return open; }
        if (!File.Exists(path))
        {
            // With restore set, a missing or unreadable file is skipped without a message box.
            if (!restore) MessageBox.Show(this, "ファイルが見つかりません。\n" + path, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        try
        {
            long len = new FileInfo(path).Length;
            if (len <= SyncLoadBytes)
            {
                var (text, fmt) = TextFileIO.Read(path, encoding);
                var d = CreateDoc();
                d.LoadText(text, fmt, path);
                Opened(d, encoding, afterLoad);
                return d;
            }
            long avail = Native.AvailablePhysicalMemory();
            // A zero reading skips the check. Otherwise three times the file size must be free,
            // e.g. a 400 MB file needs 1200 MB available.
            if (avail != 0 && avail < len * 3)
            {
                MessageBox.Show(this, $"メモリが足りないため開けません（{len / 1048576:N0} MB）。\n" + path, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            // The document comes back at once, still loading; afterLoad runs only when the text is
            // in place.
            return OpenInBackground(path, encoding, afterLoad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            if (!restore) MessageBox.Show(this, "開けませんでした。\n" + path + "\n\n" + ex.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
    }

    private EditorDoc OpenInBackground(string path, string? encoding, Action<EditorDoc>? afterLoad)
    {
        var d = CreateDoc();
        d.FilePath = path;
        // IsLoading and ReadOnly together keep edits and saves away from the half-filled editor.
        d.IsLoading = true;
        d.Editor.ReadOnly = true;
        d.RaiseStateChanged();
        SetStatusMessage("読み込み中: " + path);
        var loader = new SciLoader(d.Editor.CreateLoader(new FileInfo(path).Length, 0));
        Task.Run(() =>
        {
            var bytes = File.ReadAllBytes(path);
            var fmt = TextFileIO.Detect(bytes);
            // A forced encoding replaces only the detected name; the detected BOM and line ends
            // are kept.
            if (encoding != null) fmt = fmt with { EncodingName = encoding };
            // UTF-8 goes to the editor as it is (without the BOM); other encodings are converted.
            var utf8 = fmt.EncodingName == "UTF-8" ? bytes.AsMemory(fmt.Bom ? 3 : 0) : Encoding.UTF8.GetBytes(TextFileIO.Decode(bytes, fmt));
            // Fed in 1 MiB chunks, the last one being the remainder, e.g. 2.5 MiB goes as 1, 1 and
            // 0.5. A nonzero result faults the task.
            for (int i = 0; i < utf8.Length; i += 1 << 20)
                if (loader.AddData(utf8.Span.Slice(i, Math.Min(1 << 20, utf8.Length - i))) != 0) throw new IOException("読み込みに失敗しました");
            return fmt;
        }).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            // If the tab closed during loading, or the read failed, the loader is released and
            // nothing is installed. A failed load also closes its tab.
            if (d.Disposed || t.IsFaulted)
            {
                loader.Release();
                if (!d.Disposed) { SetStatusMessage("開けませんでした: " + t.Exception?.InnerException?.Message); CloseDoc(d, false); }
                return;
            }
            var doc = loader.ConvertToDocument();
            d.Editor.SetDocument(doc);
            d.Editor.ReleaseDocument(doc);
            d.Format = t.Result;
            // The editor takes the file's line end, so new lines typed match it.
            d.Editor.EolMode = t.Result.Eol;
            d.Editor.ReadOnly = false;
            d.IsLoading = false;
            Opened(d, encoding, afterLoad);
            // Activation skipped the outline and the language server while the text was loading.
            if (d == _cur) { if (_s.ShowOutline) RefreshOutline(); OnDocActivated(d); }
            SetStatusMessage("読み込みました: " + path);
        })));
        return d;
    }

    private void Opened(EditorDoc d, string? encoding, Action<EditorDoc>? afterLoad)
    {
        d.EncodingForced = encoding != null;
        // CheckExternalChange compares the file's write time against this.
        d.FileTimeUtc = File.GetLastWriteTimeUtc(d.FilePath!);
        d.ApplyAppearance(_theme, _s, Language.ForPath(d.FilePath));
        afterLoad?.Invoke(d);
        d.RaiseStateChanged();
    }

    /// <summary>
    /// Writes the document in its own encoding, BOM and line ends, keeps a version of what was
    /// written (reason as given) and clears the dirty mark. Returns false when cancelled or failed.
    /// </summary>
    public bool Save(EditorDoc d, bool saveAs, string reason)
    {
        // Saving during a load would write partial text.
        if (d.IsLoading) return false;
        var path = d.FilePath;
        if (saveAs || path == null)
        {
            using var dlg = new SaveFileDialog { Filter = FileFilter, FileName = d.Title };
            if (path != null) dlg.InitialDirectory = Path.GetDirectoryName(path);
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;
            path = dlg.FileName;
        }
        var text = d.Editor.AllText();
        // The write comes before any state change, so a failure leaves the path, dirty mark and
        // backups as they were.
        try { TextFileIO.Write(path, text, d.Format); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(this, "保存できませんでした。\n" + path + "\n\n" + ex.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // The comparison is case-sensitive, so a Save As that only changes letter case counts as a
        // rename.
        bool renamed = d.FilePath != path;
        // The language server closes the old path and opens the new one.
        if (renamed) LspDocClosed(d);
        d.FilePath = path;
        d.Recovered = false;
        d.Editor.SetSavePoint();
        d.FileTimeUtc = File.GetLastWriteTimeUtc(path);
        _backup.Remove(d.Id);
        // BackedUpVersion equal to Version makes BackupNow(false) skip the document until it
        // changes again.
        d.BackedUpVersion = d.Version;
        // A failed history entry is ignored; the file itself is already written.
        try { VersionHistory.Add(path, text, reason); } catch (IOException) { }
        if (renamed) { d.ApplyAppearance(_theme, _s, Language.ForPath(path)); LspDocOpened(d); }
        d.RaiseStateChanged();
        SetStatusMessage("保存しました: " + path);
        return true;
    }

    /// <summary>Reads the file again (in the given encoding), keeping caret and scroll position.</summary>
    private void Reload(EditorDoc d, string? encoding)
    {
        if (d.FilePath == null || d.IsLoading) return;
        // Position is taken before LoadText replaces the text.
        int caret = d.Editor.Caret, first = d.Editor.FirstVisibleLine;
        var (text, fmt) = TextFileIO.Read(d.FilePath, encoding);
        d.LoadText(text, fmt, d.FilePath);
        d.Recovered = false;
        d.EncodingForced = encoding != null;
        d.FileTimeUtc = File.GetLastWriteTimeUtc(d.FilePath);
        // Clamped since the reloaded file may be shorter.
        d.Editor.GotoPos(Math.Min(caret, d.Editor.Length));
        d.Editor.FirstVisibleLine = first;
        d.RaiseStateChanged();
    }

    /// <summary>Offers to reload a document whose file another program changed.</summary>
    private void CheckExternalChange(EditorDoc d)
    {
        // _checkingExternal stops a second prompt while one is open. Closing the message box
        // reactivates the form, and OnActivated calls this again.
        if (_checkingExternal || d.FilePath == null || d.IsLoading || !File.Exists(d.FilePath)) return;
        var t = File.GetLastWriteTimeUtc(d.FilePath);
        if (t == d.FileTimeUtc) return;
        _checkingExternal = true;
        try
        {
            // The new time is stored before asking, so answering No does not bring the same prompt
            // back.
            d.FileTimeUtc = t;
            var note = d.Dirty ? "\n（読み込み直すと、この画面での変更は失われます）" : "";
            if (MessageBox.Show(this, $"「{d.FilePath}」はほかのプログラムで変更されました。\n読み込み直しますか？{note}",
                AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Reload(d, d.EncodingForced ? d.Format.EncodingName : null);
        }
        finally { _checkingExternal = false; }
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (_cur != null) CheckExternalChange(_cur);
    }

    /// <summary>
    /// Writes the changed documents to the backup folder. all=false skips documents whose text
    /// has not changed since their last backup.
    /// </summary>
    private void BackupNow(bool all)
    {
        foreach (var d in Docs)
        {
            if (d.IsLoading) continue;
            // A clean document has its old backup removed instead.
            if (!d.Dirty) { _backup.Remove(d.Id); continue; }
            if (!all && d.BackedUpVersion == d.Version) continue;
            try
            {
                _backup.Write(new BackupMeta
                {
                    Id = d.Id, Title = d.Title, OriginalPath = d.FilePath,
                    Encoding = d.Format.EncodingName, Bom = d.Format.Bom, Eol = d.Format.Eol,
                }, d.Editor.Bytes);
                // Set only after a successful write; a swallowed IOException leaves it behind, so
                // the next run tries again.
                d.BackedUpVersion = d.Version;
            }
            catch (IOException) { }
        }
    }

    // ── 状態表示 ────────────────────────────────────
    private void BuildStatus()
    {
        _status.Items.AddRange(new ToolStripItem[] { _stMsg, _stPos, _stSel, _stLang, _stEnc, _stEol, _stMode, _stZoom, _stLic });
        // The language list is rebuilt at every opening, so the check mark follows the current
        // document.
        _stLang.DropDownOpening += (_, _) =>
        {
            _stLang.DropDownItems.Clear();
            foreach (var lang in Language.All)
                _stLang.DropDownItems.Add(new ToolStripMenuItem(lang.Name, null, (_, _) =>
                {
                    _cur?.ApplyAppearance(_theme, _s, lang);
                    UpdateStatus();
                    if (_s.ShowOutline) RefreshOutline();
                }) { Checked = _cur?.Language == lang });
        };
        var reopen = new ToolStripMenuItem("この文字コードで開き直す");
        var saveIn = new ToolStripMenuItem("この文字コードで保存し直す");
        foreach (var name in Encodings)
        {
            reopen.DropDownItems.Add(name, null, (_, _) => ReopenIn(name));
            saveIn.DropDownItems.Add(name, null, (_, _) => SaveIn(name));
        }
        _stEnc.DropDownItems.AddRange(new ToolStripItem[] { reopen, saveIn });
        // Reopening needs a file on disk. Saving in another encoding does not, since Save asks for
        // a path.
        _stEnc.DropDownOpening += (_, _) => reopen.Enabled = _cur?.FilePath != null;
        foreach (var (label, eol) in new[] { ("CRLF", "\r\n"), ("LF", "\n"), ("CR", "\r") })
            _stEol.DropDownItems.Add(label + " に変換", null, (_, _) => ConvertEol(eol));
    }

    private void ReopenIn(string name)
    {
        var d = _cur;
        if (d?.FilePath == null) return;
        if (d.Dirty && MessageBox.Show(this, "変更を破棄して開き直しますか？", AppInfo.Name, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        Reload(d, name == "UTF-8 BOM" ? "UTF-8" : name);
    }

    private void SaveIn(string name)
    {
        var d = _cur;
        if (d == null) return;
        var old = d.Format;
        // The BOM label means UTF-8 with a BOM; every other choice clears Bom.
        d.Format = name == "UTF-8 BOM" ? old with { EncodingName = "UTF-8", Bom = true }
            : old with { EncodingName = name, Bom = false };
        // If the save is cancelled or fails, the old format is put back so Format still describes
        // the file.
        if (!Save(d, false, "文字コードを変更")) d.Format = old;
    }

    private void ConvertEol(string eol)
    {
        var d = _cur;
        if (d == null || d.IsLoading) return;
        // Every view gets the mode, so new lines in a split view match too. ConvertEols rewrites
        // the existing text, and Format carries the choice to the next save.
        foreach (var v in d.Views) v.EolMode = eol;
        d.Editor.ConvertEols(eol);
        d.Format = d.Format with { Eol = eol };
        d.RaiseStateChanged();
    }

    public void SetStatusMessage(string msg) => _stMsg.Text = msg;

    private void UpdateTitle()
    {
        var d = _cur;
        // A leading ● marks unsaved changes; an untitled document shows its title instead of a
        // path.
        Text = d == null ? AppInfo.Name : $"{(d.Dirty ? "● " : "")}{d.FilePath ?? d.Title} - {AppInfo.Name}";
    }

    private void UpdateStatus()
    {
        var d = _cur;
        var ed = CurrentEditor;
        if (d == null || ed == null || d.IsLoading)
        {
            _stPos.Text = _stSel.Text = "";
            return;
        }
        int caret = ed.Caret;
        int line = ed.LineOf(caret);
        _stPos.Text = $"{line + 1:N0} 行, {ed.ColumnOf(caret) + 1:N0} 列";
        int a = ed.SelStart, b = ed.SelEnd;
        _stSel.Text = a == b ? "" : $"選択 {ed.CharCount(a, b):N0} 文字 / {ed.LineOf(b) - ed.LineOf(a) + 1:N0} 行";
        _stLang.Text = d.Language.Name;
        _stEnc.Text = d.Format.EncodingName + (d.Format.Bom ? " BOM" : "");
        // Any value other than LF or CR shows as CRLF.
        _stEol.Text = d.Format.Eol switch { "\n" => "LF", "\r" => "CR", _ => "CRLF" };
        _stMode.Text = ed.Overtype ? "上書" : "挿入";
        // Shows a sign only when nonzero: 2 gives "+2", -1 gives "-1", 0 gives "0".
        _stZoom.Text = $"ズーム {ed.Zoom:+0;-0;0}";
    }

    private void OnUpdateUI(EditorDoc d, SciEditor ed, int flags)
    {
        // Stop then Start restarts the interval, so the status bar refreshes once the caret and
        // text stop changing.
        _statusTimer.Stop(); _statusTimer.Start();
        RequestHighlights();
        _minimap.Invalidate();
    }

    private void OnDocEdited(EditorDoc d)
    {
        LspDocChanged(d);
    }

    private void OnDocActivated(EditorDoc d)
    {
        CheckExternalChange(d);
        LspDocOpened(d);
    }

    private void OnDocClosing(EditorDoc d)
    {
        // A followed file stops being watched when its tab closes.
        if (_tails.TryGetValue(d, out var tail)) { tail.Dispose(); _tails.Remove(d); }
        // A view keeps its diagnostics hook through a rename (Save As); a closed one lets it go.
        foreach (var v in d.Views) _diagHooked.Remove(v);
        LspDocClosed(d);
    }

    private void StopBackgroundWork()
    {
        foreach (var t in new[] { _statusTimer, _highlightTimer, _outlineTimer, _autoSaveTimer, _lspTimer, _backupTimer }) t.Stop();
        _grepCts?.Cancel();
        foreach (var t in _tails.Values) t.Dispose();
        _tails.Clear();
        LspShutdown();
    }

    /// <summary>Colours and view settings on every part of the window and every document.</summary>
    private void ApplyTheme()
    {
        _theme = Theme.Get(_s.Theme);
        var t = _theme;
        // Menus, drop-downs, context menus, the toolbar and the status bar draw through the manager's renderer.
        ToolStripManager.Renderer = new ThemeRenderer(t);
        _status.RenderMode = ToolStripRenderMode.ManagerRenderMode;
        foreach (Control c in new Control[] { _menu, _toolbar, _status, _outline, _grepPanel, _grepList, _grepHeader, _filterBar, _host, _outerSplit, _split })
        {
            c.BackColor = t.Panel;
            c.ForeColor = t.PanelFore;
        }
        foreach (Control c in new Control[] { _minimap, _filterBox })
        {
            c.BackColor = t.Back;
            c.ForeColor = t.Fore;
        }
        _tabs.ApplyTheme(t);
        foreach (var d in Docs) d.ApplyAppearance(t, _s);
        // The title bar can be set only once the window handle exists.
        if (IsHandleCreated) Native.SetDarkTitleBar(Handle, t.IsDark);
        ApplyViewParts();
    }
}
