/*
 * Finds, replaces, counts and marks regex or literal matches in an editor whose positions are
 * UTF-8 byte offsets. Build turns SearchOptions into a Regex, using EscapeLiteral or AdaptPattern
 * for the pattern, and AdaptReplacement prepares the replacement. Each operation splits its range
 * into line-aligned pieces with Chunks, matches each piece's string, and converts char indexes
 * back to bytes by counting UTF-8 bytes. FindNext drives FindForward and FindBackward with
 * wrap-around, ReplaceOne replaces the selection only when it is itself a match and then calls
 * FindNext, and ReplaceAll rewrites pieces from last to first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaZo;

/// <summary>
/// 検索・置換エンジン。Regex は UTF-16 の文字インデックスで、エディタは UTF-8 の
/// バイト位置で扱うため、両者を都度変換する。
/// </summary>
public static class SearchEngine
{
    // 一度にマッチングにかけるバイト数。巨大文書を行境界で細切れに。
    public const int ChunkBytes = 8 * 1024 * 1024;

    // 検索結果のマークに使うインジケータ番号。
    private const int FindMarkIndicator = 8;

    /// <summary>
    /// 検索パターンを Regex にコンパイルする。
    /// リテラル指定はエスケープし、正規表現指定は AdaptPattern で .NET 向けに直す。
    /// </summary>
    public static Regex Build(SearchOptions o, bool compiled = false)
    {
        // Regex mode goes through AdaptPattern; otherwise the text is escaped so every character
        // matches literally.
        string p = o.Regex ? AdaptPattern(o.Pattern) : EscapeLiteral(o.Pattern);
        // The lookarounds require a non-word character or the text edge on both sides, and the
        // non-capturing group keeps an alternation such as a|b entirely inside that test.
        if (o.WholeWord)
            p = @"(?<![\w])(?:" + p + @")(?![\w])";

        // Multiline lets ^ and $ match at every line, which the $ rewritten by AdaptPattern relies
        // on.
        var opt = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!o.MatchCase) opt |= RegexOptions.IgnoreCase;
        if (compiled) opt |= RegexOptions.Compiled;
        // A single match running past 30 seconds makes .NET throw RegexMatchTimeoutException.
        return new Regex(p, opt, TimeSpan.FromSeconds(30));
    }

    // Each line is escaped on its own, so a typed backslash before "n" is never read as a line end.
    public static string EscapeLiteral(string pattern) =>
        string.Join(@"(?:\r\n|\r|\n)", pattern.Replace("\r\n", "\n").Split('\r', '\n').Select(Regex.Escape));

    /// <summary>拡張メニューの指定を .NET の正規表現に直す。</summary>
    public static string AdaptPattern(string pat)
    {
        var sb = new StringBuilder(pat.Length + 16);
        bool inClass = false;
        for (int i = 0; i < pat.Length; i++)
        {
            char c = pat[i];
            // A backslash and its next char are copied as a pair, so an escaped '.', '$' or '[' is
            // never rewritten; a lone trailing backslash falls through and is copied as is.
            if (c == '\\' && i + 1 < pat.Length)
            {
                // エスケープはそのまま。\r\n などは .NET も解する。
                sb.Append(c).Append(pat[++i]);
                continue;
            }
            // Inside a character class '.' and '$' are literals, so everything is copied unchanged
            // until the closing ']'.
            if (inClass)
            {
                if (c == ']') inClass = false;
                sb.Append(c);
                continue;
            }
            // A ']' right after '[' is a literal member, as in "[]a]", so it is copied without
            // ending the class.
            if (c == '[') { inClass = true; sb.Append(c); if (i + 1 < pat.Length && pat[i + 1] == ']') sb.Append(pat[++i]); continue; }
            // .NET's '.' excludes only '\n'; this class also excludes '\r', so a match never takes
            // the CR of a CRLF ending.
            if (c == '.') { sb.Append(@"[^\r\n]"); continue; }   // 1 行分だけ
            // In Multiline mode .NET's $ matches only before '\n'; the lookahead also allows one
            // '\r' first, so "abc$" matches in "abc\r\n" without consuming the CR.
            if (c == '$') { sb.Append(@"(?=\r?$)"); continue; }  // treat \r\n as 1 EOL
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 置換文字列の変換。拡張メニューの表記（\r\n・\t・\1..\9）は .NET の置換文法へ。
    /// </summary>
    public static string AdaptReplacement(SearchOptions o)
    {
        string r = o.Replacement;
        // Literal mode doubles every '$' so Regex.Replace inserts it verbatim instead of reading
        // $1 or $& as substitutions.
        if (!o.Regex) return r.Replace("$", "$$");
        var sb = new StringBuilder();
        for (int i = 0; i < r.Length; i++)
        {
            char c = r[i];
            if (c == '\\' && i + 1 < r.Length)
            {
                char d = r[++i];
                // \1 becomes ${1}, whose braces keep "\10" as group 1 followed by '0'; \n gives
                // CRLF for FixEol to convert later, \\ one backslash, \$ a literal dollar, other
                // escapes keep their backslash, and an unescaped $1 passes through as .NET syntax.
                if (char.IsDigit(d)) sb.Append("${").Append(d).Append('}');
                else sb.Append(d switch { 'n' => "\r\n", 't' => "\t", 'r' => "\r", '\\' => "\\", '$' => "$$", _ => "\\" + d });
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only text holding a CR or LF goes through TextFileIO.ConvertEol with the editor's EOL mode,
    /// so inserted line ends match the document.
    /// </summary>
    private static string FixEol(string s, string eol)
        => s.AsSpan().IndexOfAny('\r', '\n') >= 0 ? TextFileIO.ConvertEol(s, eol) : s;

    /// <summary>
    /// 行頭で始まるチャンク列。行頭を前提にしたパターンが
    /// チャンク境界で取りこぼされないように、境界は行頭に揃える。
    /// </summary>
    public static List<(int Start, int End)> Chunks(SciEditor ed, int from, int to, bool alignStart = true)
    {
        var list = new List<(int, int)>();
        // Starting at the line start gives ^ and lookbehinds the context they have in the whole
        // document; the first piece may therefore begin before from.
        int pos = alignStart ? ed.LineStart(ed.LineOf(from)) : from;
        while (pos < to)
        {
            int end = to;
            // With 8 MB pieces, a 20 MB range from 0 first ends at the start of the line holding
            // byte 8,388,608, so no line is split.
            if (to - pos > ChunkBytes)
            {
                end = ed.LineStart(ed.LineOf(pos + ChunkBytes));
                if (end <= pos)
                {
                    // 1 行が ChunkBytes を超える。分けないと無限ループになるため文字境界でぶつ切り。
                    end = pos + ChunkBytes;
                    // Up to four bytes after the cut are read; each UTF-8 continuation byte
                    // (10xxxxxx) moves the cut one byte on, so it lands on a character's first
                    // byte.
                    var b = ed.RangeBytes(end, Math.Min(to, end + 4));
                    int back = 0;
                    while (back < b.Length && (b[back] & 0xC0) == 0x80) back++;
                    end += back;
                }
            }
            list.Add((pos, end));
            pos = end;
        }
        return list;
    }

    /// <summary>
    /// Counts the UTF-8 bytes of the first charIndex UTF-16 units, turning a match index into a
    /// byte offset from the piece's start.
    /// </summary>
    private static int ByteOffset(string text, int charIndex) => Encoding.UTF8.GetByteCount(text.AsSpan(0, charIndex));

    // ---------- Find Next / Find Previous ----------

    /// <summary>
    /// 次/前の一致へ移動して選択する。
    /// </summary>
    public static bool FindNext(SciEditor ed, SearchOptions o, bool forward, out string message)
    {
        message = "";
        // An empty pattern returns false with an empty message.
        if (o.Pattern.Length == 0) return false;
        Regex re;
        try { re = Build(o); }
        catch (ArgumentException ex) { message = "正規表現の誤り: " + ex.Message; return false; }

        // Forward search starts at the selection end and, with no selection, passes the caret as
        // skipEmptyAt so a zero-width match there is not found again; backward search must start
        // before the selection start.
        int caretS = ed.SelStart, caretE = ed.SelEnd;
        int n = ed.Length;
        int rangeFrom = 0, rangeTo = n;
        if (o.Scope is (int sf, int st))
        {
            rangeFrom = Math.Clamp(sf, 0, n);
            rangeTo = Math.Clamp(st, rangeFrom, n);
        }

        (int S, int E)? hit = forward
            ? FindForward(ed, re, Math.Clamp(caretE, rangeFrom, rangeTo), rangeTo, caretS == caretE ? caretS : -1)
            : FindBackward(ed, re, rangeFrom, Math.Clamp(caretS, rangeFrom, rangeTo), rangeTo);
        // A backward search reads from the start of rangeFrom's line, so a hit can begin before
        // rangeFrom. Such a hit counts as no hit at all.
        if (hit is { } h && (h.S < rangeFrom || h.E > rangeTo)) hit = null;   // 検索範囲指定の外へは出ない

        bool wrapped = false;
        // The second pass covers the whole scope; wrapped is set only when it finds something,
        // which selects the message.
        if (hit == null && o.WrapAround)
        {
            hit = forward ? FindForward(ed, re, rangeFrom, rangeTo, -1) : FindBackward(ed, re, rangeFrom, rangeTo, rangeTo);
            if (hit is { } h2 && (h2.S < rangeFrom || h2.E > rangeTo)) hit = null;
            wrapped = hit != null;
        }
        if (hit is not { } fh)
        {
            message = "見つかりません: " + o.Pattern;
            return false;
        }
        ed.Select(fh.S, fh.E);
        if (wrapped) message = forward ? "文書の先頭に戻って検索しました" : "文書の末尾に戻って検索しました";
        return true;
    }

    /// <summary>
    /// Returns the first match starting at or after byte from as byte offsets, or null.
    /// </summary>
    private static (int S, int E)? FindForward(SciEditor ed, Regex re, int from, int to, int skipEmptyAt)
    {
        foreach (var (start, end) in Chunks(ed, from, to))
        {
            // Skips pieces lying wholly before from, but never the last piece.
            if (end <= from && end < to) continue;
            bool headOverlap = from > start;
            string text = ed.Range(start, end);
            // Matching from charFrom instead of cutting the string keeps earlier text visible to ^
            // and lookbehinds while matches still start at or after from.
            int charFrom = headOverlap ? Encoding.UTF8.GetCharCount(ed.RangeBytes(start, from)) : 0;
            var m = re.Match(text, charFrom);
            // A zero-width match at skipEmptyAt is retried one char later; past the text's end
            // Match.Empty ends the loop unsuccessfully.
            while (m.Success && m.Length == 0 && start + ByteOffset(text, m.Index) == skipEmptyAt)
                m = m.Index + 1 <= text.Length ? re.Match(text, m.Index + 1) : Match.Empty;
            if (!m.Success) continue;
            int s = start + ByteOffset(text, m.Index);
            return (s, s + Encoding.UTF8.GetByteCount(text.AsSpan(m.Index, m.Length)));
        }
        return null;
    }

    /// <summary>
    /// Returns the match nearest before byte before that ends by byte to, scanning pieces from the
    /// last backward.
    /// </summary>
    private static (int S, int E)? FindBackward(SciEditor ed, Regex re, int from, int before, int to)
    {
        if (before <= from) return null;

        // before を含む行の末尾までをチャンクに含め、その行全体でパターンを評価する。
        int cutLineEnd = ed.LineEnd(ed.LineOf(before));
        // Extending to the end of before's line lets $ and lookaheads see the rest of that line.
        var chunks = Chunks(ed, from, Math.Max(before, cutLineEnd));

        for (int k = chunks.Count - 1; k >= 0; k--)
        {
            var (start, end) = chunks[k];
            string text = ed.Range(start, end);
            // When before lies past this piece, limit is its length plus one, so even a zero-width
            // match at its very end qualifies.
            int limit = (before > end) ? text.Length + 1 : Encoding.UTF8.GetCharCount(ed.RangeBytes(start, before));
            // A match may not end past the range end to, so an earlier one in the range is taken.
            int endLimit = to < end ? Encoding.UTF8.GetCharCount(ed.RangeBytes(start, to)) : text.Length;
            Match? last = null;
            // Matches arrive in order, so the last one kept is the closest to before; the loop
            // stops at the first match starting at or past limit.
            for (var m = re.Match(text); m.Success && m.Index < limit; m = m.NextMatch())
            {
                if (m.Index >= limit) continue;
                // ちょうど before に接する空マッチは採らない。
                if (m.Length == 0 && m.Index == limit) continue;
                if (m.Index + m.Length > endLimit) continue;
                last = m;
            }
            if (last != null)
            {
                int s = start + ByteOffset(text, last.Index);
                return (s, s + Encoding.UTF8.GetByteCount(text.AsSpan(last.Index, last.Length)));
            }
        }
        return null;
    }

    // ---------- Replace ----------

    /// <summary>カレット位置のマッチを置換して、次を探す（置換して次へ）。</summary>
    public static bool ReplaceOne(SciEditor ed, SearchOptions o, out string message)
    {
        message = "";
        Regex re;
        try { re = Build(o); } catch (ArgumentException ex) { message = "正規表現の誤り: " + ex.Message; return false; }

        int selS = ed.SelStart, selE = ed.SelEnd;
        // An empty selection replaces nothing and only moves to the next match.
        if (selS != selE)
        {
            // Matching over the selection's whole lines gives ^, $ and lookarounds the context
            // they had when it was found.
            int ls = ed.LineStart(ed.LineOf(selS)), le = ed.LineEnd(ed.LineOf(selE));
            string text = ed.Range(ls, le);
            int charS = Encoding.UTF8.GetCharCount(ed.RangeBytes(ls, selS));
            int charE = charS + Encoding.UTF8.GetCharCount(ed.RangeBytes(selS, selE));
            var m = re.Match(text, charS);
            // The match must start and end exactly at the selection; selecting "abc" for pattern
            // "ab" replaces nothing.
            if (m.Success && m.Index == charS && m.Index + m.Length == charE)
            {
                string rep = FixEol(m.Result(AdaptReplacement(o)), ed.EolMode);
                // Collapsing the caret after the inserted text makes the following FindNext start
                // past the replacement, so it cannot hit it again.
                int delta = ed.ReplaceRange(selS, selE, rep);
                ed.Select(selS + delta, selS + delta);
            }
        }
        return FindNext(ed, o, true, out message);
    }

    /// <summary>全件置換。1 回の Undo で戻るように Undo アクションで包む。件数を返す。</summary>
    public static int ReplaceAll(SciEditor ed, SearchOptions o, out string message)
    {
        message = "";
        Regex re;
        try { re = Build(o); } catch (ArgumentException ex) { message = "正規表現の誤り: " + ex.Message; return 0; }

        int from = 0, to = ed.Length;
        // A scope, when set, wins over the selection; the selection bounds the range only with
        // InSelection on.
        bool useSel = o.InSelection && (o.Scope != null || ed.SelStart != ed.SelEnd);
        if (o.Scope is (int sf, int st)) { from = Math.Clamp(sf, 0, to); to = Math.Clamp(st, from, to); }
        else if (useSel) { from = ed.SelStart; to = ed.SelEnd; }

        // When working within a selection or a scope, chunks start exactly at its start and not at
        // its line start, so text outside it is never rewritten.
        var chunks = Chunks(ed, from, to, alignStart: !useSel && o.Scope == null);
        string repFmt = AdaptReplacement(o);
        string eol = ed.EolMode;
        int keepLine = ed.LineOf(ed.Caret), keepFirst = ed.FirstVisibleLine;
        int total = 0;
        int delta = 0;
        bool undoOpen = false;
        // Going from the last piece backward keeps the byte offsets of pieces not yet done valid.
        for (int i = chunks.Count - 1; i >= 0; i--)   // 末尾から。置換でずらない
        {
            var (start, end) = chunks[i];
            string text = ed.Range(start, end);
            int count = 0;
            string newText = re.Replace(text, m => { count++; return FixEol(m.Result(repFmt), eol); });
            // delta sums the range's final byte length: a 100-byte selection with three "a" to
            // "bb" replacements ends at 103.
            if (count == 0) { delta += end - start; continue; }
            // The undo group opens only at the first real change, so a run without hits leaves no
            // empty undo step.
            if (!undoOpen) { ed.BeginUndo(); undoOpen = true; }
            delta += ed.ReplaceRange(start, end, newText);
            total += count;
        }
        if (undoOpen) ed.EndUndo();

        if (total == 0) { message = "見つかりません: " + o.Pattern; return 0; }
        // A selection is reselected over its rewritten extent; otherwise the caret goes to its old
        // line, clamped to the new line count, and the scroll position is restored.
        if (useSel)
            ed.Select(from, from + delta);
        else
        {
            // カーソル行をできるだけ画面の同じ位置に残す。
            ed.GotoPos(ed.LineStart(Math.Min(keepLine, ed.LineCount - 1)));
            ed.FirstVisibleLine = keepFirst;
        }
        message = $"{total:N0} 件を置換しました（Ctrl+Z で一度に元に戻せます）";
        return total;
    }

    // ---------- Count / Mark ----------

    /// <summary>件数数え上げ。mark=true はヒット位置にインジケータを付ける。</summary>
    public static int CountOrMark(SciEditor ed, SearchOptions o, bool mark, out string message)
    {
        message = "";
        // Old marks are cleared first, even when the pattern is empty or invalid.
        ClearMarks(ed);
        if (o.Pattern.Length == 0) return 0;
        Regex re;
        try { re = Build(o); } catch (ArgumentException ex) { message = "正規表現の誤り: " + ex.Message; return 0; }

        int count = 0;
        if (mark) ed.Send(Sci.SCI_SETINDICATORCURRENT, FindMarkIndicator, 0);
        foreach (var (start, end) in Chunks(ed, 0, ed.Length))
        {
            string text = ed.Range(start, end);
            // byteAcc and charAt advance from match to match, so each costs only the UTF-8 count
            // of the gap; ASCII matches at chars 3 and 10 give 3, then 3 + 7 = 10.
            int byteAcc = 0, charAt = 0;
            foreach (Match mt in re.Matches(text))
            {
                count++;
                // Every match is counted, but zero-width ones and those after the 500,000th are
                // not marked.
                if (!mark || count > 500_000 || mt.Length == 0) continue;
                byteAcc += Encoding.UTF8.GetByteCount(text.AsSpan(charAt, mt.Index - charAt));
                charAt = mt.Index;
                ed.Send(Sci.SCI_INDICATORFILLRANGE, start + byteAcc, Encoding.UTF8.GetByteCount(text.AsSpan(mt.Index, mt.Length)));
            }
        }
        message = count == 0 ? "見つかりません: " + o.Pattern : $"{count:N0} 件見つかりました";
        return count;
    }

    public static void ClearMarks(SciEditor ed)
    {
        ed.Send(Sci.SCI_SETINDICATORCURRENT, FindMarkIndicator, 0);
        // SCI_INDICATORCLEARRANGE acts on the current indicator, so selecting the find indicator
        // first limits clearing to find marks.
        ed.Send(Sci.SCI_INDICATORCLEARRANGE, 0, ed.Length);
    }
}
