namespace DaltaZo;

/// <summary>
/// Version history, the CSV table and the JSON / XML formatters (issue [E]).
/// </summary>
public sealed partial class MainForm
{
    private void ShowHistory(EditorDoc d) { }

    private void ShowCsvTable(EditorDoc d) { }

    private void RunFormatter(EditorDoc d, Func<string, Formatters.Result> run) { }
}
