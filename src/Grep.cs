using System.Text.RegularExpressions;

namespace DaltaZo;

/// <summary>
/// Find in files: walks a folder, matches each line with SearchEngine's rules, and replaces in
/// files keeping their encoding, BOM and line ends.
/// </summary>
public static class Grep
{
    /// <summary>
    /// The files under req.Folder whose names match one of the ';'-separated patterns of
    /// req.Filter; subfolders only when req.Recursive.
    /// </summary>
    public static IEnumerable<string> Files(GrepRequest req)
    {
        var folder = Path.GetFullPath(req.Folder);
        var patterns = req.Filter.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).DefaultIfEmpty("*.*");
        var depth = req.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return patterns.SelectMany(p => Directory.EnumerateFiles(folder, p, depth)).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches every file of req, read with the program's encoding detection, and hands each
    /// file's hits to found as soon as that file is done. Stops between files when ct is
    /// cancelled. A file that cannot be read is skipped.
    /// </summary>
    public static void Search(GrepRequest req, Action<List<GrepHit>> found, CancellationToken ct)
    {
        var re = SearchEngine.Build(req.Search);
        foreach (var file in Files(req))
        {
            if (ct.IsCancellationRequested) return;
            string text;
            try { text = TextFileIO.Read(file).Text; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            var hits = Match(file, text, re);
            if (hits.Count > 0) found(hits);
        }
    }

    /// <summary>The matches of re in each line of text; Column and Length count UTF-16 units.</summary>
    private static List<GrepHit> Match(string file, string text, Regex re)
    {
        var hits = new List<GrepHit>();
        int start = 0;
        for (int line = 0; start <= text.Length; line++)
        {
            int end = text.IndexOfAny(new[] { '\r', '\n' }, start);
            if (end < 0) end = text.Length;
            var s = text.Substring(start, end - start);
            for (var m = re.Match(s); m.Success; m = m.NextMatch())
                hits.Add(new GrepHit(file, line, m.Index, m.Length, s));
            if (end == text.Length) break;
            start = end + (text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? 2 : 1);
        }
        return hits;
    }

    /// <summary>
    /// Replaces every match of o (o.Replacement, with SearchEngine's replacement rules) in the
    /// file and writes it back in its own format. Returns the count; the file is left untouched
    /// when it is 0.
    /// </summary>
    public static int ReplaceInFile(string path, SearchOptions o)
    {
        var (text, fmt) = TextFileIO.Read(path);
        var rep = SearchEngine.AdaptReplacement(o);
        int count = 0;
        var result = SearchEngine.Build(o).Replace(text, m => { count++; return m.Result(rep); });
        if (count > 0) TextFileIO.Write(path, result, fmt);
        return count;
    }
}
