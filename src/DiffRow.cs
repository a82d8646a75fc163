/*
 * Holds a row's kind, nullable line numbers and both texts.
 */
namespace DaltaZo;

public sealed record DiffRow(DiffKind Kind, int? LeftLine, int? RightLine, string Left, string Right);
