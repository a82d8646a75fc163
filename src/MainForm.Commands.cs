/*
 * Fills the shared command table with every editor action under an id, a menu category and key
 * text. It then builds the menus from that table. ProcessCmdKey looks keys up in the same table,
 * so a key works even for a command shown in no menu. BindCommands must run before BuildMenu and
 * BuildContextMenus, which look commands up by id. BuildMenu must run before BuildExtraMenu, whose
 * check-mark update reads the menu item fields.
 */
namespace DaltaZo;

/// <summary>
/// The command table: every job of the editor is one command with a menu place (Category) and
/// its keys. Menus, the palette and the toolbar all run commands from here.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Only these categories become top menus, in this order; a command with another category gets
    /// no menu item.
    /// </summary>
    private static readonly string[] MenuOrder = { "ファイル", "編集", "検索", "表示", "ツール" };

    private void BindCommands()
    {
        void Add(string id, string name, string cat, string keys, Action run) => _cmds.Add(id, name, cat, keys, run);
        // OnCur runs the command only when a document is current; otherwise the key or click does
        // nothing.
        void OnCur(string id, string name, string cat, string keys, Action<EditorDoc> run) => Add(id, name, cat, keys, () => { if (_cur != null) run(_cur); });
        // OnEd fixes the category to 編集 and runs only when CurrentEditor is not null.
        void OnEd(string id, string name, string keys, Action<SciEditor> run) => Add(id, name, "編集", keys, () => { if (CurrentEditor is { } ed) run(ed); });

        Add("file.new", "新規", "ファイル", "Ctrl+N", () => NewDoc());
        Add("file.open", "開く...", "ファイル", "Ctrl+O", OpenWithDialog);
        OnCur("file.save", "上書き保存", "ファイル", "Ctrl+S", d => Save(d, false, "保存"));
        OnCur("file.saveas", "名前を付けて保存...", "ファイル", "Ctrl+Shift+S", d => Save(d, true, "名前を付けて保存"));
        OnCur("file.close", "閉じる", "ファイル", "Ctrl+W", d => CloseDoc(d));
        Add("file.exit", "終了", "ファイル", "", Close);

        OnEd("edit.undo", "元に戻す", "Ctrl+Z", ed => ed.Undo());
        OnEd("edit.redo", "やり直し", "Ctrl+Y", ed => ed.Redo());
        OnEd("edit.cut", "切り取り", "Ctrl+X", ed => ed.Cut());
        OnEd("edit.copy", "コピー", "Ctrl+C", ed => ed.Copy());
        OnEd("edit.paste", "貼り付け", "Ctrl+V", ed => ed.Paste());
        OnEd("edit.selectall", "すべて選択", "Ctrl+A", ed => ed.SelectAll());

        Add("search.find", "検索...", "検索", "Ctrl+F", () => ShowFind(false));
        Add("search.replace", "置換...", "検索", "Ctrl+H", () => ShowFind(true));
        // The key text is parsed by CommandTable.ParseKeys, so F3 and Shift+F3 are different
        // combinations.
        Add("search.next", "次を検索", "検索", "F3", () => FindAgain(true));
        Add("search.prev", "前を検索", "検索", "Shift+F3", () => FindAgain(false));
        Add("search.filter", "行の絞り込み...", "検索", "Ctrl+Shift+L", ShowFilterBar);
        Add("search.goto", "指定行へ移動...", "検索", "Ctrl+G", GoToLine);
        Add("search.palette", "コマンドパレット...", "検索", "Ctrl+Shift+P", ShowPalette);

        // Each view toggle only mutates the settings; ToggleSetting then reapplies theme, checks
        // and status.
        Add("view.wrap", "折り返し", "表示", "Alt+Z", () => ToggleSetting(s => s.WordWrap = !s.WordWrap));
        Add("view.ws", "空白文字を表示", "表示", "", () => ToggleSetting(s => s.ShowWhitespace = !s.ShowWhitespace));
        Add("view.lineno", "行番号", "表示", "", () => ToggleSetting(s => s.LineNumbers = !s.LineNumbers));
        Add("view.dark", "ダークテーマ", "表示", "", () => ToggleSetting(s => s.Theme = s.Theme == "dark" ? "light" : "dark"));
        Add("view.outline", "アウトライン", "表示", "", () => ShowOutline(!_s.ShowOutline));
        // ParseKeys maps ";" to Keys.Oemplus, so this is Ctrl with that key; the zoom stops at 20,
        // so at 20 it stays 20.
        Add("view.zoomin", "拡大", "表示", "Ctrl+;", () => ToggleSetting(s => s.Zoom = Math.Min(20, s.Zoom + 1)));
        // "-" parses to Keys.OemMinus; the zoom cannot drop below -10.
        Add("view.zoomout", "縮小", "表示", "Ctrl+-", () => ToggleSetting(s => s.Zoom = Math.Max(-10, s.Zoom - 1)));
        Add("view.zoomreset", "ズームを戻す", "表示", "Ctrl+0", () => ToggleSetting(s => s.Zoom = 0));
    }

    /// <summary>Find in files, definitions, bookmarks, the view parts and the tools.</summary>
    private void BindExtraCommands()
    {
        // The same local helpers as in BindCommands; there is no OnEd here.
        void Add(string id, string name, string cat, string keys, Action run) => _cmds.Add(id, name, cat, keys, run);
        void OnCur(string id, string name, string cat, string keys, Action<EditorDoc> run) => Add(id, name, cat, keys, () => { if (_cur != null) run(_cur); });

        Add("search.grep", "フォルダ内を検索...", "検索", "Ctrl+Shift+F", FindInFiles);
        OnCur("search.definition", "定義へ移動", "検索", "F12", GoToDefinition);

        OnCur("edit.bookmark", "ブックマークの切り替え", "編集", "Ctrl+F2", ToggleBookmark);
        OnCur("edit.bookmark.next", "次のブックマーク", "編集", "F2", d => NextBookmark(d, true));
        OnCur("edit.bookmark.prev", "前のブックマーク", "編集", "Shift+F2", d => NextBookmark(d, false));
        OnCur("edit.lastedit", "最後の編集位置へ", "編集", "Ctrl+Q", GoToLastEdit);

        Add("view.minimap", "ミニマップ", "表示", "", () => ToggleSetting(s => s.ShowMinimap = !s.ShowMinimap));
        Add("view.toolbar", "ツールバー", "表示", "", () => ToggleSetting(s => s.ShowToolbar = !s.ShowToolbar));
        OnCur("view.split", "分割表示", "表示", "", ToggleSplit);
        OnCur("view.tail", "ファイル末尾を追いかける", "表示", "", ToggleTail);

        OnCur("tools.history", "変更履歴...", "ツール", "", ShowHistory);
        OnCur("tools.csv", "表で表示 (CSV/TSV)...", "ツール", "", ShowCsvTable);
        // RunFormatter receives the document and a text function; the bool picks indented (true)
        // or one-line (false) output.
        OnCur("tools.json.format", "JSON を整形", "ツール", "", d => RunFormatter(d, t => Formatters.Json(t, true)));
        OnCur("tools.json.line", "JSON を1行に", "ツール", "", d => RunFormatter(d, t => Formatters.Json(t, false)));
        OnCur("tools.json.check", "JSON を検査", "ツール", "", d => RunFormatter(d, Formatters.ValidateJson));
        OnCur("tools.xml.format", "XML を整形", "ツール", "", d => RunFormatter(d, t => Formatters.Xml(t, true)));
        OnCur("tools.xml.compact", "XML を詰める", "ツール", "", d => RunFormatter(d, t => Formatters.Xml(t, false)));
        OnCur("tools.xml.check", "XML を検査", "ツール", "", d => RunFormatter(d, Formatters.ValidateXml));
        Add("tools.macro.record", "マクロの記録開始/終了", "ツール", "Ctrl+Shift+R", ToggleMacroRecording);
        OnCur("tools.macro.play", "マクロの実行", "ツール", "Ctrl+Shift+E", PlayLastMacro);
        Add("tools.macro.save", "マクロに名前を付けて保存...", "ツール", "", SaveLastMacro);
    }

    /// <summary>One menu per category in MenuOrder, items in table order.</summary>
    private void BuildMenu()
    {
        foreach (var cat in MenuOrder)
        {
            var top = new ToolStripMenuItem(cat);
            // Items follow the table's order within each category.
            foreach (var c in _cmds.All.Where(c => c.Category == cat)) top.DropDownItems.Add(MenuItem(c));
            // Undo / redo / paste are only enabled when the current editor can do them.
            if (cat == "編集") top.DropDownOpening += (_, _) => UpdateEditItems(top.DropDownItems);
            _menu.Items.Add(top);
        }
        // ItemOf throws if an id has no menu item, so these ids must be in MenuOrder categories
        // and BuildMenu must have made them.
        _miWrap = ItemOf("view.wrap"); _miWs = ItemOf("view.ws"); _miDark = ItemOf("view.dark");
        _miLineNo = ItemOf("view.lineno"); _miOutline = ItemOf("view.outline");
    }

    /// <summary>The menu items of the minimap and toolbar toggles, then every check mark.</summary>
    private void BuildExtraMenu()
    {
        _miMinimap = ItemOf("view.minimap"); _miToolbar = ItemOf("view.toolbar");
        UpdateChecks();
    }

    /// <summary>
    /// Each call makes a new item and records the pair, so one command can have several items, such
    /// as in the main menu and the context menu.
    /// </summary>
    private ToolStripMenuItem MenuItem(Command c)
    {
        // The key text is only displayed; the keys themselves are handled in ProcessCmdKey, not by
        // menu shortcuts.
        var mi = new ToolStripMenuItem(c.Name) { ShortcutKeyDisplayString = c.DefaultKeys, Tag = c };
        mi.Click += (_, _) => c.Run?.Invoke();
        _cmdItems.Add((mi, c));
        return mi;
    }

    /// <summary>
    /// Gives the earliest item recorded for the id.
    /// </summary>
    private ToolStripMenuItem ItemOf(string id) => _cmdItems.First(x => x.Cmd.Id == id).Item;

    private void UpdateEditItems(ToolStripItemCollection items)
    {
        var ed = CurrentEditor;
        foreach (ToolStripItem it in items)
        {
            // Separators and other items without a Command tag fall to the last arm and are
            // enabled whenever an editor exists.
            it.Enabled = (it.Tag as Command)?.Id switch
            {
                "edit.undo" => ed?.CanUndo == true,
                "edit.redo" => ed?.CanRedo == true,
                "edit.paste" => ed?.CanPaste == true,
                _ => ed != null,
            };
        }
    }

    private void BuildContextMenus()
    {
        // An empty id stands for a separator.
        foreach (var id in new[] { "edit.undo", "edit.redo", "", "edit.cut", "edit.copy", "edit.paste", "", "edit.selectall" })
        {
            if (id == "") { _editMenu.Items.Add(new ToolStripSeparator()); continue; }
            // The ! assumes every id listed was added in BindCommands.
            _editMenu.Items.Add(MenuItem(_cmds.Get(id)!));
        }
        // The enabled states are recomputed each time the menu opens, so they follow the current
        // editor.
        _editMenu.Opening += (_, _) => UpdateEditItems(_editMenu.Items);
        // The tab bar selects the tab under the mouse before it asks for this menu.
        _tabMenu.Items.Add("閉じる", null, (_, _) => { if (_cur != null) CloseDoc(_cur); });
    }

    /// <summary>Keys of the command table; edit keys stay with a focused text box (the key message's window).</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ForKeys needs the exact combination, modifiers included: Shift+F3 does not match F3.
        var c = _cmds.ForKeys(keyData);
        // Edit commands step aside when the key message comes from a text box, so Ctrl+C or Ctrl+A
        // act inside find or input boxes.
        if (c != null && !(c.Category == "編集" && FromChildHandle(msg.HWnd) is TextBoxBase))
        {
            c.Run?.Invoke();
            // Returning true marks the key as handled, so it is not processed further.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Changes a view setting, then applies the theme and settings to every part.</summary>
    private void ToggleSetting(Action<Settings> change)
    {
        // The change mutates the shared settings object _s directly.
        change(_s);
        ApplyTheme();
        UpdateChecks();
        UpdateStatus();
    }

    private void UpdateChecks()
    {
        // Every menu field must already be set, so this runs only after BuildMenu and
        // BuildExtraMenu.
        _miWrap.Checked = _s.WordWrap; _miWs.Checked = _s.ShowWhitespace; _miLineNo.Checked = _s.LineNumbers;
        _miDark.Checked = _theme.IsDark; _miOutline.Checked = _s.ShowOutline;
        _miMinimap.Checked = _s.ShowMinimap; _miToolbar.Checked = _s.ShowToolbar;
        // The toolbar is built after the menus' first call.
        if (_tbWrap != null) { _tbWrap.Checked = _s.WordWrap; _tbOutline.Checked = _s.ShowOutline; }
    }

    /// <summary>A one-line question; null when cancelled.</summary>
    internal string? Ask(string title, string label, string initial = "")
    {
        // The using disposes the dialog after the answer has been read from box.
        using var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // 360 pixels at 96 DPI; at 144 DPI Px gives 540.
        var box = new TextBox { Text = initial, Width = Dpi.Px(this, 360) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, AutoSize = true };
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
        p.Controls.Add(new Label { Text = label, AutoSize = true });
        p.Controls.Add(box);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        p.Controls.Add(buttons);
        f.Controls.Add(p);
        // Enter presses OK and Esc presses Cancel.
        f.AcceptButton = ok; f.CancelButton = cancel;
        // Closing the window or pressing Cancel gives null; OK with an empty box gives "".
        return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }
}
