/*
 * Holds the pattern, replacement, matching flags and optional range that the search and replace
 * operations share.
 */
namespace DaltaZo;

/// <summary>検索・置換の共通オプション</summary>
public sealed class SearchOptions
{
    public string Pattern { get; set; } = "";
    public string Replacement { get; set; } = "";
    public bool MatchCase { get; set; }
    public bool WholeWord { get; set; }
    public bool Regex { get; set; }
    public bool WrapAround { get; set; } = true;
    public bool InSelection { get; set; }
    public (int start, int end)? Scope { get; set; } // 検索対象範囲（範囲内検索・一括置換）
}
