namespace DaltaZo;

/// <summary>
/// Outline, minimap, toolbar, view settings and the licence state.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>Text buttons for the common commands; wrap and outline show their state.</summary>
    private void BuildToolbar()
    {
        ToolStripButton Button(string id)
        {
            var c = _cmds.Get(id)!;
            var b = new ToolStripButton(c.Name.TrimEnd('.')) { DisplayStyle = ToolStripItemDisplayStyle.Text, Tag = c,
                ToolTipText = c.DefaultKeys.Length > 0 ? $"{c.Name} ({c.DefaultKeys})" : c.Name };
            b.Click += (_, _) => c.Run?.Invoke();
            _toolbar.Items.Add(b);
            return b;
        }
        foreach (var id in new[] { "file.new", "file.open", "file.save", "", "edit.undo", "edit.redo", "", "search.find", "search.replace", "" })
            if (id == "") _toolbar.Items.Add(new ToolStripSeparator()); else Button(id);
        _tbWrap = Button("view.wrap");
        _tbOutline = Button("view.outline");
        UpdateChecks();
    }

    /// <summary>The status bar shows the licence state; there is only the free one.</summary>
    private void SetupLicense()
    {
        if (_lic == LicenseState.Free) _stLic.Text = "無料版";
    }

    /// <summary>Reminds a free user once after start, in the status bar (never blocks the work).</summary>
    private void RemindPurchase()
    {
        // A message already there (e.g. after recovery) is more important and stays.
        if (_lic == LicenseState.Free && _stMsg.Text.Length == 0)
            SetStatusMessage("無料版をお使いです。気に入っていただけたら製品版のご購入をご検討ください。");
    }

    /// <summary>Places the filter bar and the minimap beside the documents.</summary>
    private void SetupEditorArea()
    {
        _split.Panel1.Controls.Add(_minimap);
        _split.Panel1.Controls.Add(_filterBar);
        SetupFilterBar();
        SetupAutoSave();
        _minimap.Source = () => CurrentEditor;
        _tabs.SelectedChanged += _ => _minimap.Invalidate();
    }

    private void ShowOutline(bool show)
    {
        _s.ShowOutline = show;
        _outerSplit.Panel1Collapsed = !show;
        if (show) RefreshOutline();
        UpdateChecks();
    }

    /// <summary>Headings or definitions of the current document (none while it loads).</summary>
    private void RefreshOutline()
    {
        var d = _cur;
        _outline.SetItems(d == null || d.IsLoading ? new() : OutlinePanel.Parse(d.Language.Name, d.Editor.AllText()));
    }

    /// <summary>Shows or hides the toolbar and minimap as the settings say.</summary>
    private void ApplyViewParts()
    {
        _toolbar.Visible = _s.ShowToolbar;
        _minimap.Visible = _s.ShowMinimap;
        _minimap.Invalidate();
    }

    /// <summary>Draws menus, context menus, the toolbar and the status bar in the theme's panel colours.</summary>
    private sealed class ThemeRenderer(Theme t) : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(t.Panel);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is not ToolStripDropDown) return;
            using var p = new Pen(t.PanelBorder);
            e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) => Highlight(e, e.Item.Selected || e.Item.Pressed);

        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e) => Highlight(e, e.Item.Selected || e.Item.Pressed);

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
            => Highlight(e, e.Item.Selected || e.Item.Pressed || e.Item is ToolStripButton { Checked: true });

        private void Highlight(ToolStripItemRenderEventArgs e, bool on)
        {
            if (!on || !e.Item.Enabled) return;
            using var b = new SolidBrush(t.Selection);
            e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? t.PanelFore : t.PanelBorder;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var r = e.ImageRectangle;
            using var p = new Pen(t.PanelFore, 2);
            e.Graphics.DrawLines(p, new[] { new Point(r.Left + 3, r.Top + r.Height / 2), new Point(r.Left + r.Width / 2 - 1, r.Bottom - 4), new Point(r.Right - 3, r.Top + 3) });
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = t.PanelFore;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var p = new Pen(t.PanelBorder);
            var s = e.Item.Size;
            if (e.Vertical) e.Graphics.DrawLine(p, s.Width / 2, 3, s.Width / 2, s.Height - 3);
            else e.Graphics.DrawLine(p, 3, s.Height / 2, s.Width - 3, s.Height / 2);
        }
    }
}
