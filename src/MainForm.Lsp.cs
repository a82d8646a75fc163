namespace DaltaZo;

/// <summary>
/// Diagnostics and go to definition through a language server: one server per
/// language (Settings.LspServers); its replies come to the UI thread through BeginInvoke.
/// </summary>
public sealed partial class MainForm
{
    private void LspDocOpened(EditorDoc d)
    {
        if (d.FilePath == null || d.IsLoading || _lspOpenMap?.ContainsKey(d) == true) return;
        var lang = d.Language.Name;
        if (!_s.LspServers.TryGetValue(lang, out var cmd)) return;
        _lspMap ??= new();
        _lspOpenMap ??= new();
        if (!_lspMap.TryGetValue(lang, out var start))
        {
            var root = Path.GetDirectoryName(d.FilePath)!;
            _lspMap[lang] = start = Task.Run(() =>
            {
                var c = LspClient.Start(cmd, root);
                c.Diagnostics += (path, list) => BeginInvoke(new Action(() => OnDiagnostics(path, list)));
                return c;
            });
        }
        start.ContinueWith(t => BeginInvoke(new Action(() =>
        {
            if (t.IsFaulted)
            {
                SetStatusMessage($"言語サーバーを起動できません（{cmd}）: " + t.Exception!.GetBaseException().Message);
                return;
            }
            if (_lspOpenMap == null || d.Disposed || d.FilePath == null || _lspOpenMap.ContainsKey(d)) return;
            _lspOpenMap[d] = (t.Result, 1);
            t.Result.DidOpen(d.FilePath, lang.ToLowerInvariant(), 1, d.Editor.AllText());
        })));
    }

    /// <summary>Edits go after _lspTimer's pause; a document new to the server is opened then.</summary>
    private void LspDocChanged(EditorDoc d)
    {
        _lspChanged.Add(d);
        _lspTimer.Tick -= OnLspTimer;
        _lspTimer.Tick += OnLspTimer;
        _lspTimer.Stop();
        _lspTimer.Start();
    }

    private void OnLspTimer(object? sender, EventArgs e)
    {
        _lspTimer.Stop();
        var docs = _lspChanged.ToList();
        _lspChanged.Clear();
        foreach (var d in docs)
        {
            if (_lspOpenMap?.TryGetValue(d, out var o) == true)
            {
                _lspOpenMap[d] = (o.Client, o.Version + 1);
                o.Client.DidChange(d.FilePath!, o.Version + 1, d.Editor.AllText());
            }
            else LspDocOpened(d);
        }
    }

    private void LspDocClosed(EditorDoc d)
    {
        _lspChanged.Remove(d);
        if (d.FilePath != null) _diags.Remove(d.FilePath);
        if (_lspOpenMap?.TryGetValue(d, out var o) != true) return;
        _lspOpenMap.Remove(d);
        o.Client.DidClose(d.FilePath!);
    }

    private void LspShutdown()
    {
        _lspTimer.Stop();
        if (_lspMap == null) return;
        // A server still starting is stopped once it has started.
        foreach (var t in _lspMap.Values)
            if (t.Status == TaskStatus.RanToCompletion) t.Result.Shutdown();
            else t.ContinueWith(s => s.Result.Shutdown(), TaskContinuationOptions.OnlyOnRanToCompletion);
        _lspMap = null;
        _lspOpenMap = null;
    }

    /// <summary>F12: asks the server for the definition at the caret, opens its file and puts the caret there.</summary>
    private void GoToDefinition(EditorDoc d)
    {
        if (_lspOpenMap?.TryGetValue(d, out var o) != true) { SetStatusMessage("この文書には言語サーバーがありません"); return; }
        if (_lspChanged.Contains(d)) OnLspTimer(null, EventArgs.Empty);
        var ed = d.ActiveEditor;
        int line = ed.LineOf(ed.Caret);
        o.Client.Definition(d.FilePath!, line, ed.CharCount(ed.LineStart(line), ed.Caret)).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            if (t.IsFaulted || t.Result == null) { SetStatusMessage("定義が見つかりません"); return; }
            if (OpenFile(t.Result.Path) is not { IsLoading: false } doc) return;
            var pos = PosOf(doc.ActiveEditor, t.Result.Line, t.Result.Character);
            doc.ActiveEditor.Select(pos, pos);
        })));
    }

    /// <summary>Keeps a file's diagnostics and marks them anew in its document; its views show the message at the caret.</summary>
    private void OnDiagnostics(string path, List<LspDiagnostic> list)
    {
        if (_diags.TryGetValue(path, out var old) && old.Any(x => x.Message == _stMsg.Text)) SetStatusMessage("");
        _diags[path] = list;
        var d = Docs.FirstOrDefault(x => string.Equals(x.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (d == null) return;
        foreach (var v in d.Views)
        {
            v.Send(Sci.SCI_INDICSETSTYLE, DiagIndicator, 1); // INDIC_SQUIGGLE
            v.Send(Sci.SCI_INDICSETFORE, DiagIndicator, SciEditor.Bgr(Color.Red));
            if (_diagHooked.Add(v)) v.UpdateUI += _ => { if (d == _cur) ShowDiagAtCaret(d, v); };
        }
        var ed = d.Editor;
        ed.Send(Sci.SCI_SETINDICATORCURRENT, DiagIndicator);
        ed.Send(Sci.SCI_INDICATORCLEARRANGE, 0, ed.Length);
        foreach (var x in list)
        {
            int s = PosOf(ed, x.Line, x.Character), e = PosOf(ed, x.EndLine, x.EndCharacter);
            // An empty range still marks one character.
            if (e <= s) e = Math.Min(s + 1, ed.Length);
            ed.Send(Sci.SCI_INDICATORFILLRANGE, s, e - s);
        }
        if (d == _cur) ShowDiagAtCaret(d, d.ActiveEditor);
    }

    /// <summary>The message of the diagnostic at the caret in the status bar; cleared when the caret leaves them.</summary>
    private void ShowDiagAtCaret(EditorDoc d, SciEditor ed)
    {
        if (d.FilePath == null || !_diags.TryGetValue(d.FilePath, out var list)) return;
        int caret = ed.Caret;
        var hit = list.FirstOrDefault(x => PosOf(ed, x.Line, x.Character) <= caret && caret <= PosOf(ed, x.EndLine, x.EndCharacter));
        if (hit != null) SetStatusMessage(hit.Message);
        else if (list.Any(x => x.Message == _stMsg.Text)) SetStatusMessage("");
    }
}
