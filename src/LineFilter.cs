/*
 * Hides every line that does not match the search (or, with invert, every line that does), by
 * first marking matching lines in a per-line bool array and then hiding each contiguous run of
 * unwanted lines with one call.
 */
namespace DaltaZo;

/// <summary>行フィルタ: 条件に一致する行だけを表示する(他は非表示にする)。
/// Scintilla の行の表示/非表示を使った、論理行単位のフィルタ。
/// 行番号は各チャンク内の改行数から求め、範囲外の行は無視する。</summary>
public static class LineFilter
{
    public static int Apply(SciEditor ed, SearchOptions opt, bool invert)
    {
        Clear(ed);
        var rx = SearchEngine.Build(opt, false);
        int total = ed.LineCount;
        // 一致行集合
        var hit = new bool[total];
        foreach (var (cs, ce) in SearchEngine.Chunks(ed, 0, ed.Length, true))
        {
            var text = ed.Range(cs, ce);
            int ln = ed.LineOf(cs);
            int done = 0;
            for (int i = 0; i <= text.Length;)
            {
                var m = rx.Match(text, i);
                if (!m.Success) break;
                // The line number advances by the newlines between the previous match and this
                // one, and done keeps those newlines from being counted twice.
                for (int k = done; k < m.Index; k++) if (text[k] == '\n') ln++;
                done = m.Index;
                if (ln < total) hit[ln] = true;
                // Resuming after the next newline means at most one match per line is looked at.
                int nl = text.IndexOf('\n', m.Index);
                if (nl < 0) break;
                i = nl + 1;
            }
        }
        int shown = 0;
        int runStart = -1;
        for (int ln = 0; ln <= total; ln++)
        {
            bool want = ln < total && hit[ln] ^ invert;
            if (ln < total && want) shown++;
            bool hide = ln < total && !want;
            if (hide && runStart < 0) runStart = ln;
            if ((!hide || ln == total) && runStart >= 0)
            {
                ed.Send(Sci.SCI_HIDELINES, runStart, ln - 1);
                runStart = -1;
            }
        }
        return shown;
    }

    public static void Clear(SciEditor ed)
    {
        if (ed.LineCount > 0) ed.Send(Sci.SCI_SHOWLINES, 0, ed.LineCount - 1);
    }
}
