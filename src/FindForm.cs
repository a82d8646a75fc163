/*
 * Implements a non-modal find/replace tool window that reads its check boxes and text boxes into
 * SearchOptions and hands them, with the main form's current editor, to SearchEngine. The "in
 * selection" scope is kept inside the editor as a Scintilla indicator: CaptureScope draws it,
 * Scope reads its range back for each search, and ClearScope removes it when the box is unchecked
 * or the window hides. Find and replace patterns are pushed into the history lists in AppSettings
 * by Remember and offered again by ShowHistory. Closing only hides the window, so the same
 * instance is configured and shown again through ShowFor.
 */
namespace DaltaZo;

/// <summary>
/// Find / replace dialog.
/// </summary>
public sealed class FindForm : Form
{
    /// <summary>
    /// Indicator number shared by CaptureScope, ClearScope and Scope; all three must use the same
    /// number or the scope cannot be found again.
    /// </summary>
    private const int ScopeIndicator = 9;
    private const int IndicStraightBox = 8;
    /// <summary>
    /// Raw message number, sent in CaptureScope with a value of zero as the scope indicator's
    /// outline alpha.
    /// </summary>
    private const int SciIndicSetOutlineAlpha = 2558;
    private readonly MainForm _main;
    private readonly TextBox _find;
    private readonly TextBox _repl;
    private readonly Button _findHist;
    private readonly Button _replHist;
    private readonly Label _replLabel;
    private readonly CheckBox _case;
    private readonly CheckBox _word;
    private readonly CheckBox _regex;
    private readonly CheckBox _wrap;
    private readonly CheckBox _insel;
    private readonly Label _status;
    private readonly Button _bReplace;
    private readonly Button _bReplaceAll;
    /// <summary>
    /// Null when no scope is captured; Scope compares it with the current editor, so switching
    /// editors turns the scope off without clearing it.
    /// </summary>
    private SciEditor? _scopeEditor;       // editor whose indicator the selection range is drawn into

    /// <summary>true を置換モード、false を検索のみのモードで開く。</summary>
    public bool ReplaceMode { get; private set; }

    /// <summary>
    /// Multiline keeps pasted multi-line patterns intact, while AcceptsReturn false lets a plain
    /// Enter reach the form's AcceptButton.
    /// </summary>
    private static TextBox NewBox() => new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        AcceptsReturn = false,             // ctrl+enter inserts a line break instead (handled in KeyDown)
        WordWrap = false,
        ScrollBars = ScrollBars.None,
        Height = 44,
    };

    /// <summary>
    /// TabStop false keeps the history arrows out of the Tab order between the text boxes and the
    /// buttons.
    /// </summary>
    private static Button HistButton() => new()
    {
        Text = "▼",
        Width = 26,
        AutoSize = false,
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 3, 3, 3),
        TabStop = false,
    };

    public FindForm(MainForm main)
    {
        // Local helper that makes an auto-sized button running the given action on click.
        Button B(string text, Action a)
        {
            var q = new Button { Text = text, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(3) };
            q.Click += (_, _) => a();
            return q;
        }

        _find = NewBox();
        _repl = NewBox();
        _findHist = HistButton();
        _replHist = HistButton();
        _replLabel = new Label { Text = "置換後(&P):", AutoSize = true, Anchor = AnchorStyles.Left };
        _case = new CheckBox { Text = "大文字と小文字を区別(&C)", AutoSize = true };
        _word = new CheckBox { Text = "単語単位(&W)", AutoSize = true };
        _regex = new CheckBox { Text = "正規表現(&E)", AutoSize = true };
        _wrap = new CheckBox { Text = "文書の端で折り返す(&O)", AutoSize = true, Checked = true };
        _insel = new CheckBox { Text = "選択範囲の中だけ(&L)", AutoSize = true };
        _status = new Label { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
        _bReplace = new Button { Text = "置換して次へ(&R)", AutoSize = true, Dock = DockStyle.Fill };
        _bReplaceAll = new Button { Text = "すべて置換(&A)", AutoSize = true, Dock = DockStyle.Fill };

        // Dpi.Begin here and Dpi.End at the end of the constructor bracket all control creation
        // and layout.
        Dpi.Begin(this);
        _main = main;
        Text = "検索";
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        // Manual, because ShowFor computes Location itself on the first show.
        StartPosition = FormStartPosition.Manual;
        KeyPreview = true;
        Font = main.Font;

        // Columns: labels, the text boxes (taking all spare width), the history arrows, and the
        // stacked action buttons.
        var box = Dpi.Hold(new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            AutoSize = true,
            Padding = new Padding(10),
        });
        box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var bFind = B("下検索(&N)", () => Find(forward: true));
        var bPrev = B("上検索(&U)", () => Find(forward: false));
        var bCount = B("数える(&T)", () => Count(mark: false));
        var bMark = B("すべて色付け(&M)", () => Count(mark: true));
        var bClose = B("閉じる", () => Hide());
        _bReplace.Click += (_, _) => ReplaceOne();
        _bReplaceAll.Click += (_, _) => ReplaceAll();

        var col3 = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = false,
        };
        // A fixed width gives every action button in the stack the same size.
        foreach (var b in new[] { bFind, bPrev, _bReplace, _bReplaceAll, bCount, bMark, bClose })
        {
            b.Width = 150;
            col3.Controls.Add(b);
        }

        var col4 = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = false,
        };
        col4.Controls.AddRange(new Control[] { _case, _word, _regex, _wrap, _insel });

        box.Controls.Add(new Label { Text = "検索(&F):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        box.Controls.Add(_find, 1, 0);
        box.Controls.Add(_findHist, 2, 0);
        box.Controls.Add(col3, 3, 0);
        // The button stack spans all four rows, so it runs beside the text boxes, options and
        // status line.
        box.SetRowSpan(col3, 4);

        box.Controls.Add(_replLabel, 0, 1);
        box.Controls.Add(_repl, 1, 1);
        box.Controls.Add(_replHist, 2, 1);

        box.Controls.Add(col4, 1, 2);

        box.Controls.Add(_status, 0, 3);
        box.SetColumnSpan(_status, 3);

        Controls.Add(box);
        // Enter runs a forward search, and Esc clicks the close button, which only hides the
        // window.
        AcceptButton = bFind;
        CancelButton = bClose;
        // Editing the pattern clears the last result message, so a stale count or "not found" is
        // not shown for the new text.
        _find.TextChanged += (_, _) => _status.Text = "";
        foreach (var box2 in new[] { _find, _repl })
        {
            box2.KeyDown += (_, e) =>
            {
                // Ctrl+Enter inserts a CRLF at the caret for multi-line patterns; Ctrl+A is
                // handled here so it selects the whole box. SuppressKeyPress stops the key from
                // being processed any further.
                if (e.KeyCode == Keys.Enter && e.Control) { box2.SelectedText = "\r\n"; e.SuppressKeyPress = true; }
                if (e.KeyCode == Keys.A && e.Control) { box2.SelectAll(); e.SuppressKeyPress = true; }
            };
        }
        _findHist.Click += (_, _) => ShowHistory(_find, _main.AppSettings.FindHistory, _findHist);
        _replHist.Click += (_, _) => ShowHistory(_repl, _main.AppSettings.ReplaceHistory, _replHist);
        // Checking the box captures the current selection. If nothing is selected, CaptureScope
        // unchecks it again, which re-enters this handler and runs ClearScope harmlessly.
        _insel.CheckedChanged += (_, _) => { if (_insel.Checked) CaptureScope(); else ClearScope(); };
        var tip = new ToolTip();
        tip.SetToolTip(_regex, "例: ^\\s*$（空行）  (\\d+)年 → \\1/ のように \\1 や $1 で参照できます。\\n は改行、\\t はタブ");
        tip.SetToolTip(_insel, "チェックした時に選んでいた範囲の中だけを検索・置換します（範囲はうすく色が付きます）");
        tip.SetToolTip(_find, "複数行の文字も貼り付けて探せます（Ctrl+Enter で改行）");
        FormClosing += (s, e) =>
        {
            // Only a close by the user is turned into Hide, keeping the instance for reuse; other
            // close reasons let the form close.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
        VisibleChanged += (_, _) => { if (!Visible) ClearScope(); };
        Dpi.End(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Set once the form has been laid out: a DPI-scaled minimum width of 480, and the current
        // height as the minimum height.
        MinimumSize = new Size(Dpi.Px(this, 480), Height);
    }

    // ------------------------------------------------------------------ scope (search inside selection)

    private void CaptureScope()
    {
        // Any earlier scope is removed first, even when it belongs to another editor.
        ClearScope();
        var ed = _main.CurrentEditor;
        if (ed == null) return;
        int s = ed.SelStart, en = ed.SelEnd;
        if (s == en)
        {
            _status.Text = "先に範囲を選択してください";
            _insel.Checked = false;
            return;
        }
        // Configures the indicator's style, colour, transparency, outline and draw-under-text,
        // then fills it over the selection. For example, a selection of 10..25 fills 15 characters
        // starting at 10.
        ed.Send(Sci.SCI_INDICSETSTYLE, ScopeIndicator, IndicStraightBox);
        ed.Send(Sci.SCI_INDICSETFORE, ScopeIndicator, SciEditor.Bgr(Color.FromArgb(61, 139, 255)));
        ed.Send(Sci.SCI_INDICSETALPHA, ScopeIndicator, 28);
        ed.Send(SciIndicSetOutlineAlpha, ScopeIndicator, 0);
        ed.Send(Sci.SCI_INDICSETUNDER, ScopeIndicator, 1);
        ed.Send(Sci.SCI_SETINDICATORCURRENT, ScopeIndicator, 0);
        ed.Send(Sci.SCI_INDICATORFILLRANGE, s, en - s);
        _scopeEditor = ed;
        ed.Select(s, s);                     // collapse so that Find starts at the top of the range
    }

    private void ClearScope()
    {
        var ed = _scopeEditor;
        // A disposed editor (for example a closed tab) is skipped, but the field is still reset.
        // The whole document is cleared, not only the old range.
        if (ed != null && !ed.IsDisposed)
        {
            ed.Send(Sci.SCI_SETINDICATORCURRENT, ScopeIndicator, 0);
            ed.Send(Sci.SCI_INDICATORCLEARRANGE, 0, ed.Length);
        }
        _scopeEditor = null;
    }

    private (int Min, int Max)? Scope()
    {
        // There is no scope unless the box is checked and the marked editor is still alive and
        // current.
        if (!_insel.Checked || _scopeEditor == null || _scopeEditor.IsDisposed
            || !ReferenceEquals(_scopeEditor, _main.CurrentEditor)) return null;
        var ed = _scopeEditor;
        // Walks the indicator's runs; SCI_INDICATOREND gives the end of the run containing i. With
        // the scope at 10..25 in a 100-character document: i=0 gives end 10 and value 0; i=10
        // gives end 25 and a nonzero value, so (10, 25) is returned. The end <= i check stops the
        // loop when it cannot advance.
        for (int i = 0; i < ed.Length;)
        {
            int end = (int)ed.Send(Sci.SCI_INDICATOREND, ScopeIndicator, i);
            if (ed.Send(Sci.SCI_INDICATORVALUEAT, ScopeIndicator, i) != 0) return (i, end);
            if (end <= i) break;
            i = end;
        }
        return null;
    }

    // ------------------------------------------------------------------ history dropdown

    private void ShowHistory(TextBox box, List<string> history, Control anchor)
    {
        // An empty history shows a single disabled placeholder item.
        var menu = new ContextMenuStrip();
        if (history.Count == 0) menu.Items.Add(new ToolStripMenuItem("（履歴なし）") { Enabled = false });
        // At most 30 entries are shown. Line breaks are displayed as ⏎ and labels are cut at 60
        // characters plus an ellipsis, but a click puts the full original pattern back into the
        // box.
        foreach (var pattern in history.Take(30))
        {
            string item = pattern.Replace("\r\n", " ⏎ ").Replace("\n", " ⏎ ");
            if (item.Length > 60) item = item[..60] + "…";
            menu.Items.Add(item, null, (_, _) =>
            {
                box.Text = pattern;
                box.Focus();
                box.SelectAll();
            });
        }
        if (history.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            // Clears the AppSettings list itself, because it is passed by reference.
            menu.Items.Add("履歴を消す", null, (_, _) => history.Clear());
        }
        // Disposed once closed, after the clicked item's handler has run.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        // Opens just below the arrow button.
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>
    /// Keeps the list most-recent-first: empty text is ignored, a duplicate moves to the front, and
    /// the list is cut to 30 entries. For example, remembering "a" in [b, a, c] gives [a, b, c].
    /// </summary>
    private static void Remember(TextBox box, List<string> history)
    {
        string p = box.Text;
        if (p.Length == 0) return;
        history.Remove(p);
        history.Insert(0, p);
        if (history.Count > 30) history.RemoveRange(30, history.Count - 30);
    }

    // ------------------------------------------------------------------ mode / UI state

    public SearchOptions Options => new()
    {
        Pattern = _find.Text,
        Replacement = _repl.Text,
        MatchCase = _case.Checked,
        WholeWord = _word.Checked,
        Regex = _regex.Checked,
        WrapAround = _wrap.Checked,
        InSelection = _insel.Checked,
        Scope = Scope(),
    };

    public void ShowFor(bool replace, string initial)
    {
        ReplaceMode = replace;
        Text = replace ? "置換" : "検索";
        // Replace-only controls are shown only in replace mode.
        _bReplace.Visible = _bReplaceAll.Visible = _replHist.Visible = _replLabel.Visible = _repl.Visible = replace;
        var ed = _main.CurrentEditor;
        bool hasMultiLineSel = ed != null && ed.SelStart != ed.SelEnd && ed.LineOf(ed.SelStart) != ed.LineOf(ed.SelEnd);
        if (replace && hasMultiLineSel)
        {
            // A multi-line selection in replace mode becomes the scope; toggling re-captures it.
            _insel.Checked = false;
            // Unchecking first makes the CheckedChanged handler run even if the box was already
            // checked, so the new selection replaces the old scope.
            _insel.Checked = true;
        }
        else if (!string.IsNullOrEmpty(initial)) _find.Text = initial;
        // Only a window that was hidden gets shown with the main form as owner and repositioned;
        // an already visible one keeps its place.
        bool wasHidden = !Visible;
        if (wasHidden) Show(_main);
        // Width grows to at least 640 scaled pixels and never shrinks; height follows the layout.
        ClientSize = new Size(Math.Max(ClientSize.Width, Dpi.Px(this, 640)), PreferredSize.Height);
        if (wasHidden)
        {
            // Place near the upper right of the main window, within the work area of its screen.
            Rectangle wa = Screen.FromControl(_main).WorkingArea;
            Rectangle main = _main.WindowState == FormWindowState.Maximized ? wa : _main.Bounds;
            int x = main.Right - Width - Dpi.Px(this, 40);
            int y = main.Top + Dpi.Px(this, 110);
            // Math.Max keeps the clamp's upper bound no lower than its lower bound when the window
            // is wider or taller than the work area. With a work area from 0 to 1920 and Width
            // 700, x is kept within 0..1220.
            Location = new Point(Math.Clamp(x, wa.Left, Math.Max(wa.Left, wa.Right - Width)),
                                 Math.Clamp(y, wa.Top, Math.Max(wa.Top, wa.Bottom - Height)));   // keep on screen
        }
        Activate();
        _find.Focus();
        _find.SelectAll();
    }

    // ------------------------------------------------------------------ find / replace actions

    public void Find(bool forward)
    {
        var ed = _main.CurrentEditor;
        // Does nothing without an editor or with an empty pattern; the pattern is remembered
        // before searching.
        if (ed == null || _find.Text.Length == 0) return;
        Remember(_find, _main.AppSettings.FindHistory);
        SearchEngine.FindNext(ed, Options, forward, out string msg);
        _status.Text = msg;
        // The result goes to both the dialog and the main window's status bar.
        _main.SetStatusMessage(msg);
    }

    private void ReplaceOne()
    {
        var ed = _main.CurrentEditor;
        if (ed == null || _find.Text.Length == 0) return;
        Remember(_find, _main.AppSettings.FindHistory);
        Remember(_repl, _main.AppSettings.ReplaceHistory);
        // Unlike Find and ReplaceAll, the message is shown only in the dialog.
        SearchEngine.ReplaceOne(ed, Options, out string msg);
        _status.Text = msg;
    }

    private void ReplaceAll()
    {
        var ed = _main.CurrentEditor;
        if (ed == null || _find.Text.Length == 0) return;
        Remember(_find, _main.AppSettings.FindHistory);
        Remember(_repl, _main.AppSettings.ReplaceHistory);
        // The wait cursor is restored in finally, even if ReplaceAll throws.
        Cursor = Cursors.WaitCursor;
        try
        {
            SearchEngine.ReplaceAll(ed, Options, out string msg);
            _status.Text = msg;
            _main.SetStatusMessage(msg);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void Count(bool mark)
    {
        var ed = _main.CurrentEditor;
        if (ed == null) return;
        Remember(_find, _main.AppSettings.FindHistory);
        // Passing mark true colours every match, and passing false only counts them; the message
        // appears only in the dialog.
        SearchEngine.CountOrMark(ed, Options, mark, out string msg);
        _status.Text = msg;
    }

    /// <summary>Gets the current search string.</summary>
    public string LastPattern => _find.Text;
}
