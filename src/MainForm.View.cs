namespace DaltaZo;

/// <summary>
/// Outline, minimap, toolbar, view settings and the licence state (issue [G]).
/// </summary>
public sealed partial class MainForm
{
    private void BuildToolbar() { }

    private void SetupLicense() { }

    private void RemindPurchase() { }

    /// <summary>Places the filter bar and the minimap beside the documents.</summary>
    private void SetupPhase3Layout()
    {
        _split.Panel1.Controls.Add(_minimap);
        _split.Panel1.Controls.Add(_filterBar);
        SetupFilterBar();
        SetupAutoSave();
    }

    private void ShowOutline(bool show)
    {
        _s.ShowOutline = show;
        _outerSplit.Panel1Collapsed = !show;
        if (show) RefreshOutline();
        UpdateChecks();
    }

    private void RefreshOutline() { }

    /// <summary>Shows or hides the toolbar and minimap as the settings say.</summary>
    private void ApplyViewParts()
    {
        _toolbar.Visible = _s.ShowToolbar;
        _minimap.Visible = _s.ShowMinimap;
    }
}
