namespace DaltaZo;

/// <summary>LSP診断の抽出結果(0起点の行・文字)。</summary>
public sealed record LspDiagnostic(int Line, int Character, int EndLine, int EndCharacter, int Severity, string Message);

/// <summary>LSPクエリ結果の位置1件。</summary>
public sealed record LspLocation(string Path, int Line, int Character);

/// <summary>Speaks the Language Server Protocol with one server process (issue [H]).</summary>
public sealed class LspClient
{
}
