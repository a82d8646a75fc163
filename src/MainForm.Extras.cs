namespace DaltaZo;

/// <summary>
/// Macros, tail follow, bookmarks, split view, last edit position, auto-save and dropped files
/// (issue [F]).
/// </summary>
public sealed partial class MainForm
{
    private void RefreshMacroCommands() { }

    private void SetupAutoSave() { }

    private void ToggleMacroRecording() { }

    private void PlayLastMacro(EditorDoc d) { }

    private void SaveLastMacro() { }

    private void ToggleTail(EditorDoc d) { }

    private void ToggleBookmark(EditorDoc d) { }

    private void NextBookmark(EditorDoc d, bool forward) { }

    private void ToggleSplit(EditorDoc d) { }

    private void GoToLastEdit(EditorDoc d) { }

    private void OnEditorFilesDropped(string[] files)
    {
        foreach (var f in files) OpenFile(f);
    }
}
