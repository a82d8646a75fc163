namespace DaltaZo;

/// <summary>
/// Find in files and replacing in its results.
/// </summary>
public sealed partial class MainForm
{
    private void BuildGrepPanel()
    {
        _grepList.Columns.Add("ファイル", Dpi.Px(this, 240));
        _grepList.Columns.Add("行", Dpi.Px(this, 60), HorizontalAlignment.Right);
        _grepList.Columns.Add("内容", Dpi.Px(this, 800));
        _grepList.RetrieveVirtualItem += (_, e) =>
        {
            var h = _grepHits[e.ItemIndex];
            var name = _grepRoot is { Length: > 0 } root && h.File.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? h.File.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : h.File;
            e.Item = new ListViewItem(new[] { name, (h.Line + 1).ToString(), h.Text.Trim() });
        };
        _grepList.ItemActivate += (_, _) =>
        {
            if (_grepList.SelectedIndices.Count > 0) OpenHit(_grepHits[_grepList.SelectedIndices[0]]);
        };
        _grepStop.Click += (_, _) => _grepCts?.Cancel();
        _grepReplace.Click += (_, _) => ReplaceInResults();
        // Docking takes the last added first: the buttons go right, the header fills the rest.
        var top = new Panel { Dock = DockStyle.Top, Height = Dpi.Px(this, 28) };
        top.Controls.Add(_grepHeader);
        top.Controls.Add(_grepStop);
        top.Controls.Add(_grepReplace);
        _grepPanel.Controls.Add(_grepList);
        _grepPanel.Controls.Add(top);
    }

    /// <summary>Asks for the folder, then the pattern, filter, recursion and options, and starts the search.</summary>
    private void FindInFiles()
    {
        var last = _lastGrep;
        using var dlg = new FolderBrowserDialog { Description = "検索するフォルダを選んでください" };
        dlg.SelectedPath = last?.Folder ?? (_cur?.FilePath is { } p ? Path.GetDirectoryName(p) : "");
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedPath.Length == 0) return;

        using var f = new Form { Text = "フォルダ内を検索", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var pattern = new TextBox { Text = last?.Search.Pattern ?? "", Width = Dpi.Px(this, 360) };
        var filter = new TextBox { Text = last?.Filter ?? "*.*", Width = Dpi.Px(this, 360) };
        var sub = new CheckBox { Text = "サブフォルダも検索", Checked = last?.Recursive ?? true, AutoSize = true };
        var mcase = new CheckBox { Text = "大文字と小文字を区別", Checked = last?.Search.MatchCase ?? false, AutoSize = true };
        var word = new CheckBox { Text = "単語単位", Checked = last?.Search.WholeWord ?? false, AutoSize = true };
        var regex = new CheckBox { Text = "正規表現", Checked = last?.Search.Regex ?? false, AutoSize = true };
        var ok = new Button { Text = "検索", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, AutoSize = true };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        panel.Controls.AddRange(new Control[]
        {
            new Label { Text = "フォルダ: " + dlg.SelectedPath, AutoSize = true },
            new Label { Text = "検索する文字列:", AutoSize = true }, pattern,
            new Label { Text = "対象ファイル（; で区切って複数指定）:", AutoSize = true }, filter,
            sub, mcase, word, regex, buttons,
        });
        f.Controls.Add(panel);
        f.AcceptButton = ok; f.CancelButton = cancel;
        if (f.ShowDialog(this) != DialogResult.OK || pattern.Text.Length == 0) return;
        StartGrep(new GrepRequest
        {
            Folder = dlg.SelectedPath, Filter = filter.Text, Recursive = sub.Checked,
            Search = new SearchOptions { Pattern = pattern.Text, MatchCase = mcase.Checked, WholeWord = word.Checked, Regex = regex.Checked },
        });
    }

    /// <summary>
    /// Runs the search in the background in place of any running one. Each file's hits are added
    /// to the list on the UI thread as they come; the header shows the count.
    /// </summary>
    private void StartGrep(GrepRequest req)
    {
        _grepCts?.Cancel();
        var cts = _grepCts = new CancellationTokenSource();
        _lastGrep = req;
        _grepRoot = Path.GetFullPath(req.Folder);
        _grepHits.Clear();
        _grepList.VirtualListSize = 0;
        _grepStop.Visible = true;
        _grepReplace.Visible = false;
        if (_split.Panel2Collapsed)
        {
            _split.Panel2Collapsed = false;
            try { _split.SplitterDistance = Math.Max(_split.Panel1MinSize, _split.Height - Dpi.Px(this, 220)); } catch (InvalidOperationException) { }
        }
        GrepHeader("検索中...");
        // Hits are handed to the UI thread at most every 200 ms, so many small files do not
        // flood it; the rest comes with the end of the search.
        var pending = new List<GrepHit>();
        var since = System.Diagnostics.Stopwatch.StartNew();
        void Add(List<GrepHit> hits)
        {
            if (cts != _grepCts) return;
            _grepHits.AddRange(hits);
            _grepList.VirtualListSize = _grepHits.Count;
        }
        Task.Run(() => Grep.Search(req, hits =>
        {
            pending.AddRange(hits);
            if (since.ElapsedMilliseconds < 200) return;
            var batch = pending;
            pending = new List<GrepHit>();
            since.Restart();
            BeginInvoke(new Action(() => { Add(batch); GrepHeader("検索中..."); }));
        }, cts.Token)).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            Add(pending);
            if (cts != _grepCts) return;
            _grepStop.Visible = false;
            _grepReplace.Visible = _grepHits.Count > 0;
            GrepHeader(t.Exception?.InnerException is { } ex ? "エラー: " + ex.Message : cts.IsCancellationRequested ? "停止しました" : "");
        })));
    }

    private void GrepHeader(string state)
        => _grepHeader.Text = $"「{_lastGrep?.Search.Pattern}」 {_grepRoot} ({_lastGrep?.Filter}) : {_grepHits.Count:N0} 件 {state}";

    /// <summary>
    /// Opens the hit's file and selects the match. The hit counts UTF-16 units in the line; the
    /// editor counts UTF-8 bytes.
    /// </summary>
    private void OpenHit(GrepHit h)
    {
        void Show(EditorDoc d)
        {
            var ed = d.ActiveEditor;
            if (h.Line >= ed.LineCount) return;
            GoToLineInEditor(ed, h.Line);
            ed.Select(PosOf(ed, h.Line, h.Column), PosOf(ed, h.Line, h.Column + h.Length));
        }
        bool shown = false;
        var doc = OpenFile(h.File, afterLoad: d => { shown = true; Show(d); });
        // A document already open in a tab is returned without afterLoad.
        if (doc is { IsLoading: false } && !shown) Show(doc);
    }

    /// <summary>
    /// Asks the replacement and replaces the last search's pattern in every file of the results:
    /// in an open document through its editor (one undo, left unsaved), otherwise in the file,
    /// keeping its encoding, BOM and line ends.
    /// </summary>
    private void ReplaceInResults()
    {
        if (_lastGrep is not { } req || _grepHits.Count == 0) return;
        var o = req.Search;
        var rep = Ask("この結果を一括置換", $"「{o.Pattern}」を置き換える文字列:", o.Replacement);
        if (rep == null) return;
        var files = _grepHits.Select(h => h.File).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (MessageBox.Show(this, $"{files.Count:N0} 個のファイルで「{o.Pattern}」を「{rep}」に置換します。\n開いている文書はエディタ上で置換します（保存はしません）。\n\nよろしいですか？",
            AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        o.Replacement = rep;
        int total = 0, changed = 0, failed = 0;
        foreach (var file in files)
        {
            var d = Docs.FirstOrDefault(x => string.Equals(x.FilePath, file, StringComparison.OrdinalIgnoreCase));
            try
            {
                int n = d != null ? SearchEngine.ReplaceAll(d.Editor, o, out _) : Grep.ReplaceInFile(file, o);
                total += n;
                if (n > 0) changed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; }
        }
        _grepReplace.Visible = false;
        var msg = $"{changed:N0} 個のファイルで {total:N0} 件を置換しました" + (failed > 0 ? $"（{failed:N0} 個は書き込めませんでした）" : "");
        GrepHeader("— " + msg);
        SetStatusMessage(msg);
    }
}
