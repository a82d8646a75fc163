namespace DaltaZo;

/// <summary>
/// Find in files and replacing in its results (issue [D]).
/// </summary>
public sealed partial class MainForm
{
    private void BuildGrepPanel() { }

    private void FindInFiles() { }
}
