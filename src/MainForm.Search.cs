namespace DaltaZo;

/// <summary>
/// Find / replace, find again, the line filter bar, go to line, the command palette and the
/// highlighting of the selected word (issue [C]).
/// </summary>
public sealed partial class MainForm
{
    private void ShowFind(bool replace) { }

    private void FindAgain(bool forward) { }

    private void ShowFilterBar() { }

    private void SetupFilterBar() { }

    private void GoToLine() { }

    private void ShowPalette() { }

    /// <summary>Moves the caret to the start of a 0-based line and brings it near the middle.</summary>
    private bool GoToLineInEditor(SciEditor ed, int line)
    {
        ed.GotoLineCentered(line);
        ed.Focus();
        return true;
    }

    private void RequestHighlights() { }

    private void PaintHighlights() { }
}
