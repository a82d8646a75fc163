namespace DaltaZo;

/// <summary>
/// Diagnostics and go to definition through a language server (issue [H]).
/// </summary>
public sealed partial class MainForm
{
    private void LspDocOpened(EditorDoc d) { }

    private void LspDocChanged(EditorDoc d) { }

    private void LspDocClosed(EditorDoc d) { }

    private void LspShutdown() { }

    private void GoToDefinition(EditorDoc d) { }
}
