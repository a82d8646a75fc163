/*
 * Runs the main editor window. The constructor builds the commands, menus, status bar, outline,
 * search-results panel and split layout. Timers then handle delayed outline refreshes,
 * highlighting, status updates, and periodic backups with session saves. When the window is shown,
 * it recovers leftover backups, reopens the saved session and the startup files, and makes sure at
 * least one tab exists. Every document comes from CreateDoc, which hooks each editor view to
 * shared handlers; those handlers act only while the document is the current one (_cur).
 */
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace DaltaZo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// This settings object is changed in place (for example FontName in the constructor) and
    /// written back when the form closes.
    /// </summary>
    private readonly Settings _s;
    public Settings AppSettings => _s;
    private readonly CommandTable _cmds = new();
    private readonly BackupManager _backup = new();
    private readonly string[] _startupFiles;

    private Theme _theme;
    private readonly MenuStrip _menu = new();
    private readonly TabBar _tabs = new() { Dock = DockStyle.Top };
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel2 };
    private readonly SplitContainer _outerSplit = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1 };
    private readonly OutlinePanel _outline = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Delays outline rebuilds: each edit in the current document restarts this timer, so the
    /// outline is rebuilt only after 700 ms with no typing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _outlineTimer = new() { Interval = 700 };
    // ハイライトは表示中だけ少し遅れて描く（速く操作したら取り消し）
    private readonly System.Windows.Forms.Timer _highlightTimer = new() { Interval = 40 };
    private readonly MacroRecorder _rec = new();
    private string? _lastMacro;
    /// <summary>
    /// Holds, per document, the end offset of the latest modification. Inserting 5 characters at
    /// 100 records 105; a zero or negative length records the position itself. The entry is removed
    /// in CloseDoc.
    /// </summary>
    private readonly Dictionary<EditorDoc, int> _lastEdit = new();
    private GrepRequest? _lastGrep;
    private readonly Button _grepReplace = new() { Text = "この結果を一括置換...", AutoSize = true, Dock = DockStyle.Right, Visible = false };
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    private readonly StatusStrip _status = new() { SizingGrip = true };
    private readonly ToolStripStatusLabel _stMsg = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _stPos = new();
    private readonly ToolStripStatusLabel _stSel = new();
    private readonly ToolStripDropDownButton _stLang = new() { ShowDropDownArrow = false };
    private readonly ToolStripDropDownButton _stEnc = new() { ShowDropDownArrow = false, ToolTipText = "クリックで文字コードを変更" };
    private readonly ToolStripDropDownButton _stEol = new() { ShowDropDownArrow = false, ToolTipText = "クリックで改行コードを変更" };
    private readonly ToolStripStatusLabel _stMode = new();
    private readonly ToolStripStatusLabel _stZoom = new();
    private readonly ContextMenuStrip _editMenu = new();
    private readonly ContextMenuStrip _tabMenu = new();
    private readonly System.Windows.Forms.Timer _backupTimer = new();
    /// <summary>
    /// Works as a one-shot timer, so many UI updates within 80 ms lead to a single UpdateStatus
    /// call.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = 80 };
    private readonly List<(ToolStripMenuItem Item, Command Cmd)> _cmdItems = new();

    private readonly Panel _grepPanel = new() { Dock = DockStyle.Fill };
    private readonly ListView _grepList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, VirtualMode = true, HideSelection = false, BorderStyle = BorderStyle.None };
    private readonly Label _grepHeader = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Button _grepStop = new() { Text = "停止", AutoSize = true, Dock = DockStyle.Right, Visible = false };
    private readonly List<GrepHit> _grepHits = new();
    private CancellationTokenSource? _grepCts;
    private string? _grepRoot = "";
    private FindForm? _find;
    private EditorDoc? _cur;
    private bool _checkingExternal;

    /// <summary>
    /// Equals 8,388,608 bytes.
    /// </summary>
    private const long SyncLoadBytes = 8 * 1024 * 1024;

    private const string FileFilter =
        "すべてのファイル (*.*)|*.*|" +
        "テキスト (*.txt;*.log)|*.txt;*.log|" +
        "Markdown (*.md)|*.md|" +
        "Python (*.py)|*.py|" +
        "JavaScript / TypeScript|*.js;*.mjs;*.ts;*.jsx;*.tsx|" +
        "HTML / CSS|*.html;*.htm;*.css|" +
        "JSON (*.json)|*.json|" +
        "VBA / VB (*.bas;*.cls;*.frm;*.vbs)|*.bas;*.cls;*.frm;*.vba;*.vbs";

    /// <summary>
    /// Declared non-null with null!, so these must be assigned before they are first used.
    /// </summary>
    private ToolStripMenuItem _miWrap = null!, _miWs = null!, _miDark = null!, _miLineNo = null!, _miOutline = null!;

    private const int WM_DROPFILES = 0x0233;

    private LicenseState _lic = LicenseState.Free;
    private readonly ToolStripStatusLabel _stLic = new() { IsLink = false, Margin = new Padding(8, 0, 4, 0) };
    private readonly Minimap _minimap = new() { Dock = DockStyle.Right, Width = 110 };

    private PluginHost? _pluginHost;

    private readonly Dictionary<EditorDoc, TailFollower> _tails = new();

    private readonly System.Windows.Forms.Timer _autoSaveTimer = new();

    private AltKeyFilter? _altFilter;

    private readonly FlowLayoutPanel _filterBar = new()
    {
        Dock = DockStyle.Top, AutoSize = true, Visible = false, WrapContents = true,
        Padding = new Padding(4, 2, 4, 2),
    };
    private readonly TextBox _filterBox = new() { Width = 320, PlaceholderText = "この語を含む行だけ表示（Enter で絞り込み・Esc で解除）" };
    private readonly CheckBox _filterRegex = new() { Text = "正規表現", AutoSize = true };
    private readonly CheckBox _filterCase = new() { Text = "大文字と小文字を区別", AutoSize = true };
    private readonly CheckBox _filterInvert = new() { Text = "含まない行を表示", AutoSize = true };
    private readonly Label _filterInfo = new() { AutoSize = true, Anchor = AnchorStyles.Left };

    private Dictionary<string, Task<LspClient>>? _lspMap;
    private Dictionary<EditorDoc, (LspClient Client, int Version)>? _lspOpenMap;
    private readonly HashSet<EditorDoc> _lspChanged = new();
    private readonly System.Windows.Forms.Timer _lspTimer = new() { Interval = 400 };
    private readonly Dictionary<string, List<LspDiagnostic>> _diags = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<SciEditor> _diagHooked = new();
    private const int DiagIndicator = 31;

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint DragQueryFile(nint hDrop, uint i, char[]? buf, uint cch);
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void DragFinish(nint hDrop);

    private ToolStripMenuItem _miMinimap = null!, _miToolbar = null!;
    private readonly ToolStrip _toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top, CanOverflow = true, Stretch = true };
    private ToolStripButton _tbWrap = null!, _tbOutline = null!;

    /// <summary>
    /// Order matters here. Commands are bound before the menus and toolbar are built, and the
    /// layout is assembled afterwards. Dpi.Begin and Dpi.End bracket all control creation.
    /// </summary>
    public MainForm(Settings settings, string[] files)
    {
        Dpi.Begin(this);
        _s = settings;
        _startupFiles = files;
        _theme = Theme.Get(_s.Theme);

        Text = AppInfo.Name;
        Size = new Size(1200, 800);
        MinimumSize = new Size(480, 320);
        KeyPreview = false;
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        // If the configured font is not installed, the first available font in a fixed fallback
        // list replaces it in the settings, and that choice is saved on close.
        if (!FontExists(_s.FontName))
        {
            _s.FontName = FontExists("BIZ UDゴシック") ? "BIZ UDゴシック" : FontExists("MS ゴシック") ? "MS ゴシック" : "Consolas";
        }
        Language.ApplyUserExtensions(_s);
        try { MacroEngine.EnsureFolder(); } catch { }
        Trace.Mark("ctor: start");

        BindCommands();
        BindExtraCommands();
        RefreshMacroCommands();
        Trace.Mark("ctor: commands");
        BuildMenu();
        BuildExtraMenu();
        BuildToolbar();
        BuildStatus();
        SetupLicense();
        BuildGrepPanel();
        BuildContextMenus();
        Trace.Mark("ctor: menus");

        _split.Panel1.Controls.Add(_host);
        SetupEditorArea();
        Trace.Mark("ctor: layout");
        _split.Panel2.Controls.Add(_grepPanel);
        _split.Panel2Collapsed = true;

        _outerSplit.Panel1.Controls.Add(_outline);
        _outerSplit.Panel2.Controls.Add(_split);
        _outerSplit.Panel1Collapsed = !_s.ShowOutline;
        // The splitter distance can only be set once the handle exists. It is scaled from 240 by
        // Dpi.Px, and any exception from setting it is ignored.
        _outerSplit.HandleCreated += (_, _) => { try { _outerSplit.SplitterDistance = Dpi.Px(_outerSplit, 240); } catch { } };
        Controls.Add(_outerSplit);

        _outline.Jump += line =>
        {
            var ed = CurrentEditor;
            if (ed != null) GoToLineInEditor(ed, line);
        };
        _outlineTimer.Tick += (_, _) => { _outlineTimer.Stop(); RefreshOutline(); };
        _highlightTimer.Tick += (_, _) => { _highlightTimer.Stop(); PaintHighlights(); };

        Controls.Add(_tabs);
        // 最後に足したものが上に並ぶ（メニュー → ツールバー → タブの順にする）
        Controls.Add(_toolbar);
        Controls.Add(_menu);
        Controls.Add(_status);
        MainMenuStrip = _menu;

        _tabs.SelectedChanged += d => ActivateDoc(d);
        _tabs.CloseRequested += d => CloseDoc(d);
        _tabs.NewRequested += () => NewDoc();
        _tabs.ContextRequested += (d, p) => _tabMenu.Show(_tabs, p);

        // The interval is at least 5 seconds. A setting of 0 or 3 gives 5000 ms, and 30 gives
        // 30000 ms. Each tick backs up the documents and also saves the session.
        _backupTimer.Interval = Math.Max(5, _s.BackupIntervalSec) * 1000;
        _backupTimer.Tick += (_, _) => { BackupNow(false); SaveSession(); };
        _statusTimer.Tick += (_, _) => { _statusTimer.Stop(); UpdateStatus(); };
        DropFiles.Dropped += OnEditorFilesDropped;
        // Removing the handler on close stops the Dropped event from calling into a closed form.
        FormClosed += (_, _) => DropFiles.Dropped -= OnEditorFilesDropped;
        FormClosed += (_, _) => StopBackgroundWork();

        ApplyTheme();
        Trace.Mark("ctor: theme");

        Dpi.End(this);
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Caps the default 1200x800 size at 90% of the working area of the screen under the
        // cursor. For a 1366x728 area this gives 1200x655, since 728*9/10 truncates to 655. Saved
        // bounds then override this.
        Size = new Size(Math.Min(Width, wa.Width * 9 / 10), Math.Min(Height, wa.Height * 9 / 10));
        RestoreWindowBounds();
    }

    /// <summary>
    /// GDI+ substitutes another family when the requested one is missing, so comparing the created
    /// font's Name shows whether the font exists.
    /// </summary>
    private static bool FontExists(string name) { using var f = new Font(name, 10); return string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase); }
    public SciEditor? CurrentEditor => _cur?.ActiveEditor;
    private IEnumerable<EditorDoc> Docs => _tabs.Docs;

    /// <summary>
    /// Recovery runs first, so recovered documents come before session files, and session files
    /// come before command-line files. NewDoc runs only when nothing was opened. The backup timer
    /// starts only then, so no tick during the recovery question saves an empty session.
    /// RemindPurchase is posted with BeginInvoke so it runs after this handler returns.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Activate();
        Native.SetForegroundWindow(Handle);
        RecoverIfCrashed();
        if (_s.RestoreSession) RestoreSession();
        foreach (var f in _startupFiles) OpenFile(f);
        if (!Docs.Any()) NewDoc();
        _backupTimer.Start();
        Activate();
        BeginInvoke(RemindPurchase);
        Trace.Mark("shown");
    }

    // ── 復旧・終了 ────────────────────────────────────
    private void RecoverIfCrashed()
    {
        List<(BackupMeta M, string TextPath, string Dir)> orphans;
        // If scanning for leftover backups fails, recovery is skipped silently.
        try { orphans = BackupManager.FindOrphans(); } catch { return; }
        if (orphans.Count == 0) return;
        // The prompt lists at most 10 entries, while the count shows every orphan found.
        var names = string.Join("\n", orphans.Take(10).Select(o => "・" + (o.M.OriginalPath ?? o.M.Title)
            + $"（{o.M.SavedAt:M/d HH:mm}）"));
        var r = MessageBox.Show(this,
            $"前回、{AppInfo.Name} が正常に終了しませんでした。\n保存されていない内容が {orphans.Count} 件見つかりました。\n\n{names}\n\n復旧して開きますか？",
            AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r == DialogResult.Yes)
        {
            int recovered = 0;
            foreach (var o in orphans)
            {
                var m = o.M;
                try
                {
                    var text = File.ReadAllText(o.TextPath, Encoding.UTF8);
                    // CreateDoc selects each new document, so the last recovered one ends up
                    // active.
                    var d = CreateDoc();
                    d.LoadText(text, new FileFormat(m.Encoding, m.Bom, m.Eol), m.OriginalPath);
                    d.Recovered = true;
                    // Only a later change of the file is offered for reload.
                    if (m.OriginalPath != null) d.FileTimeUtc = File.GetLastWriteTimeUtc(m.OriginalPath);
                    d.BackedUpVersion = -1;
                    d.ApplyAppearance(_theme, _s, Language.ForPath(m.OriginalPath));
                    d.RaiseStateChanged();
                    // Only a recovered document's backup is removed; one that failed stays.
                    File.Delete(o.TextPath);
                    File.Delete(Path.ChangeExtension(o.TextPath, ".json"));
                    recovered++;
                }
                catch (Exception ex) { SetStatusMessage("復旧できませんでした: " + ex.Message); }
            }
            // Backup folders are deleted only after the loop has tried every document, and only
            // when emptied; the recovered text is then backed up again.
            foreach (var dir in orphans.Select(o => o.Dir).Distinct())
                try { Directory.Delete(dir, false); } catch { }
            BackupNow(false);
            // A failure's message stays in the status bar.
            if (recovered == orphans.Count) SetStatusMessage($"{orphans.Count} 件を復旧しました。内容を確認して保存してください。");
        }
        else
        {
            // Declining keeps the content: folders move into a time-stamped _old subfolder. A
            // folder that fails to move stays where it was.
            var back = Path.Combine(AppInfo.BackupDir, "_old", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(back);
            foreach (var dir in orphans.Select(o => o.Dir).Distinct())
                try { Directory.Move(dir, Path.Combine(back, Path.GetFileName(dir))); } catch { }
            MessageBox.Show(this,
                "復旧しなかった内容は次の場所に残してあります（不要なら削除してください）。\n" + back,
                AppInfo.Name);
        }
    }

    /// <summary>
    /// Saved bounds are used only if they overlap some screen's working area by more than 200x150
    /// pixels, so the window cannot appear off-screen after a monitor change. Maximized is applied
    /// either way.
    /// </summary>
    private void RestoreWindowBounds()
    {
        var s = Settings.LoadJson<Session>(AppInfo.SessionPath);
        if (s.WindowBounds is { Length: 4 } wb)
        {
            var r = new Rectangle(wb[0], wb[1], wb[2], wb[3]);
            if (Screen.AllScreens.Any(sc => { var i = Rectangle.Intersect(sc.WorkingArea, r); return i.Width > 200 && i.Height > 150; }))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
        }
        if (s.Maximized) WindowState = FormWindowState.Maximized;
    }

    private void RestoreSession()
    {
        var s = Settings.LoadJson<Session>(AppInfo.SessionPath);
        EditorDoc? active = null;
        // s.Active indexes the saved list, including skipped entries. With files [a, missing, c]
        // and Active=2, c is selected; if the active file itself is missing, no tab is chosen
        // here.
        for (int i = 0; i < s.Files.Count; i++)
        {
            var sf = s.Files[i];
            if (!File.Exists(sf.Path)) continue;
            // The encoding is passed only when the user forced it; null lets OpenFile decide.
            // Caret, scroll position and bookmarks are applied in afterLoad so they land once the
            // text is present.
            var d = OpenFile(sf.Path, sf.Forced ? sf.Encoding : null, restore: true, afterLoad: doc =>
            {
                doc.Editor.Send(Sci.SCI_SETSEL, sf.Caret, sf.Caret);
                doc.Editor.FirstVisibleLine = sf.FirstLine;
                if (sf.Bookmarks != null) doc.SetBookmarks(sf.Bookmarks);
            });
            if (d != null && i == s.Active) active = d;
        }
        if (active != null) _tabs.Select(active);
    }

    private void SaveSession()
    {
        // Untitled documents are not saved. For documents still loading, caret and first line are
        // stored as 0 and bookmarks as null, because their editor content is not ready yet.
        var s = new Session
        {
            Files = Docs.Where(d => d.FilePath != null).Select(d => new SessionFile
            {
                Path = d.FilePath!, Encoding = d.Format.EncodingName, Bom = d.Format.Bom, Forced = d.EncodingForced,
                Caret = d.IsLoading ? 0 : d.Editor.Caret,
                FirstLine = d.IsLoading ? 0 : d.Editor.FirstVisibleLine,
                Bookmarks = d.IsLoading ? null : (d.Bookmarks() is { Count: > 0 } bm ? bm : null),
            }).ToList(),
            Maximized = WindowState == FormWindowState.Maximized,
        };
        // If the current document is untitled, FindIndex returns -1 and this is clamped to 0.
        s.Active = Math.Max(0, s.Files.FindIndex(f => f.Path == _cur?.FilePath));
        // When maximized or minimized, RestoreBounds holds the normal-state rectangle, so that
        // rectangle is what gets saved.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        s.WindowBounds = new[] { b.X, b.Y, b.Width, b.Height };
        try { Settings.SaveJson(AppInfo.SessionPath, s); } catch { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The base call runs first so other FormClosing handlers can cancel before any prompt
        // appears.
        base.OnFormClosing(e);
        if (e.Cancel) return;
        // ToList snapshots the dirty documents. Cancelling at any prompt stops the close, but
        // files already saved stay saved.
        foreach (var d in Docs.Where(d => d.Dirty).ToList())
        {
            if (!ConfirmSave(d)) { e.Cancel = true; return; }
        }
        _grepCts?.Cancel();
        SaveSession();
        try { _s.Save(); } catch { }
        // The backup timer is stopped before RemoveAll so a tick cannot write new backups after
        // they have been deleted.
        _backupTimer.Stop();
        _backup.RemoveAll();
    }

    /// <summary>
    /// May be called from another thread. The backup and the message box run only on the UI thread,
    /// while the error log is always attempted. Each step is wrapped so a failure cannot throw out
    /// of this handler.
    /// </summary>
    public void OnFatal(Exception ex)
    {
        try { if (!InvokeRequired) BackupNow(true); } catch { }
        try { File.AppendAllText(Path.Combine(AppInfo.DataDir, "error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\r\n\r\n"); } catch { }
        if (!InvokeRequired)
            MessageBox.Show(this, "予期しないエラーが起きました。編集中の内容はバックアップしてあります。\n\n" + ex?.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// 二重起動した2回目から来たファイルを受け取る
    public void OpenFromOtherInstance(string[] paths)
    {
        // Empty path strings are skipped. The window is restored from minimized and brought to the
        // front.
        foreach (var p in paths)
            if (p.Length > 0) OpenFile(p);
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        Native.SetForegroundWindow(Handle);
    }

    // ── ドキュメント ──────────────────────────────────
    private EditorDoc CreateDoc()
    {
        var d = new EditorDoc();
        // Hooks the first editor now, and any editor view created later through ViewCreated, to
        // the same handlers.
        HookView(d, d.Editor);
        d.ViewCreated += (doc, ed) => HookView(doc, ed);
        d.Editor.TextModified += (pos, len, _) =>
        {
            _lastEdit[d] = pos + Math.Max(0, len);
            OnDocEdited(d);
            // The outline timer restarts only for the current document, and only while the outline
            // pane is shown.
            if (d == _cur && _s.ShowOutline) { _outlineTimer.Stop(); _outlineTimer.Start(); }
        };
        d.StateChanged += _ => { if (d == _cur) { UpdateTitle(); UpdateStatus(); } };
        _host.Controls.Add(d.View);
        d.Editor.CreateControl();
        d.ApplyAppearance(_theme, _s);
        // The new tab goes right after the current one: with the current tab at index 2 it lands
        // at 3, and with no current tab idx is -1. Selecting it raises SelectedChanged, which runs
        // ActivateDoc.
        var idx = _cur == null ? -1 : _tabs.Docs.IndexOf(_cur) + 1;
        _tabs.Add(d, idx);
        _tabs.Select(d);
        return d;
    }

    private void HookView(EditorDoc d, SciEditor ed)
    {
        ed.ContextMenuStrip = _editMenu;
        // Handlers check d == _cur so background tabs never update the shared status bar or
        // highlights.
        ed.UpdateUI += flags => { if (d == _cur) OnUpdateUI(d, ed, flags); };
        ed.ZoomChanged += (_, _) => { if (d == _cur) { UpdateStatus(); RequestHighlights(); } };
        ed.MacroRecord += (msg, wp, txt) => _rec.OnSci(msg, wp, txt);
        // A view created while recording starts recording as well, so its actions are captured.
        if (_rec.Recording) ed.Send(Sci.SCI_STARTRECORD);
    }

    public EditorDoc NewDoc()
    {
        var d = CreateDoc();
        var enc = _s.NewFileEncoding;
        // "UTF-8 BOM" becomes UTF-8 with a BOM. Other names get a BOM only if they start with
        // "UTF-16".
        d.Format = enc == "UTF-8 BOM" ? new FileFormat("UTF-8", true, "\r\n") : new FileFormat(enc, enc.StartsWith("UTF-16"), "\r\n");
        // Only "LF" gives "\n"; any other setting gives CRLF.
        d.Format = d.Format with { Eol = _s.NewFileEol == "LF" ? "\n" : "\r\n" };
        d.Editor.EolMode = d.Format.Eol;
        d.RaiseStateChanged();
        return d;
    }

    private void ActivateDoc(EditorDoc d)
    {
        // Returns early only when the document is already current and visible, so a hidden current
        // view is still shown.
        if (_cur == d && d.View.Visible) return;
        var prev = _cur;
        _cur = d;
        d.View.Visible = true;
        d.View.BringToFront();
        // Only the previous view is hidden, so at most the new and old views change visibility.
        if (prev != null && prev != d) prev.View.Visible = false;
        d.ActiveEditor.Focus();
        UpdateTitle();
        UpdateStatus();
        if (_s.ShowOutline) RefreshOutline();
        RequestHighlights();
        OnDocActivated(d);
    }

    private bool ConfirmSave(EditorDoc d)
    {
        // Selects the tab first so the user can see which document the prompt is about.
        _tabs.Select(d);
        var r = MessageBox.Show(this, $"「{d.FilePath ?? d.Title}」は変更されています。\n保存しますか？",
            AppInfo.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Returns false on Cancel or a failed save. Choosing No returns true and the changes are
        // discarded.
        if (r == DialogResult.Cancel) return false;
        if (r == DialogResult.Yes && !Save(d, false, "保存")) return false;
        return true;
    }

    private bool CloseDoc(EditorDoc d, bool ask = true)
    {
        if (ask && d.Dirty && !ConfirmSave(d)) return false;
        // The index is taken before removal so a neighbour can be selected. Closing index 2 of 4
        // selects the tab now at 2, the former next one. Closing index 3 of 4 selects min(3, 2) =
        // 2.
        var idx = _tabs.Docs.IndexOf(d);
        _tabs.Remove(d);
        _backup.Remove(d.Id);
        OnDocClosing(d);
        _host.Controls.Remove(d.View);
        _lastEdit.Remove(d);
        // _cur is cleared before Dispose so the next ActivateDoc does not treat the disposed
        // document as the previous one.
        if (_cur == d) _cur = null;
        d.Dispose();
        // Closing the last tab opens a new empty document, so the window always has at least one.
        if (_tabs.Docs.Count == 0) NewDoc();
        else _tabs.Select(_tabs.Docs[Math.Min(idx, _tabs.Docs.Count - 1)]);
        return true;
    }
}
