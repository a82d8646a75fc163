/*
 * Holds the types for searching a folder: one hit per match, and a request that gives the folder,
 * the file filter, recursion and the match options.
 */
using System.IO;

namespace DaltaZo;

public sealed record GrepHit(string File, int Line, int Column, int Length, string Text);

/// <summary>
/// フォルダ内を探す（FindInFiles）ときの条件。対象フォルダ・ファイルの絞り込み・
/// 再帰の有無と検索条件を持つ。
/// </summary>
public sealed class GrepRequest
{
    public string Folder { get; set; } = "";
    public string Filter { get; set; } = "*.*";
    public bool Recursive { get; set; } = true;
    public SearchOptions Search { get; set; } = new();
}
