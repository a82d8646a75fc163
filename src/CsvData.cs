/*
 * Holds a delimited text grid that is parsed from a string, edited in place and written back out.
 * Parse fills Rows and Quoted side by side, with one flag per cell. The column edits and Sort
 * change both lists together, so Serialize can still quote the cells that were quoted on input.
 * GuessDelimiter chooses the delimiter that Parse is given, and the caller supplies the line
 * ending to Serialize.
 */
namespace DaltaZo;

/// <summary>
/// RFC-4180-ish CSV grid: Rows[r][c] is the raw cell text WITHOUT quotes.
/// Quoted[r][c] remembers whether the cell was quoted in the source so
/// unmodified saves round-trip; other cells are quoted as needed.
/// Delimiter is , or ; or tab (GuessDelimiter sniffs the first line).
/// </summary>
public sealed class CsvData
{
    public char Delimiter { get; set; } = ',';
    public List<List<string>> Rows { get; } = new();
    public List<List<bool>> Quoted { get; } = new();
    public bool EndsWithNewline { get; set; }
    /// <summary>
    /// Rows may have different lengths, so this is the length of the longest row, or 0 when there
    /// are no rows.
    /// </summary>
    public int ColumnCount => Rows.Count == 0 ? 0 : Rows.Max(r => r.Count);

    public static char GuessDelimiter(string text, string? path)
    {
        if (path != null && Path.GetExtension(path).Equals(".tsv", StringComparison.OrdinalIgnoreCase)) return '\t';
        int nl = text.IndexOf('\n');
        string first = nl < 0 ? text : text[..nl];
        int tabs = first.Count(c => c == '\t'), commas = first.Count(c => c == ','), semis = first.Count(c => c == ';');
        // Tab wins only if it strictly beats commas and at least ties semicolons. For example,
        // "a;b,c" has one semicolon and one comma, so the tie goes to comma.
        if (tabs > commas && tabs >= semis) return '\t';
        return semis > commas ? ';' : ',';
    }

    public static CsvData Parse(string text, char delim)
    {
        var d = new CsvData { Delimiter = delim, EndsWithNewline = text.EndsWith('\n') || text.EndsWith('\r') };
        var row = new List<string>();
        var q = new List<bool>();
        var sb = new System.Text.StringBuilder();
        bool inQuote = false, wasQuoted = false;
        void EndField() { row.Add(sb.ToString()); q.Add(wasQuoted); sb.Clear(); wasQuoted = false; }
        // EndRow puts fresh lists in row and q, so each stored row keeps its own list.
        void EndRow() { EndField(); d.Rows.Add(row); d.Quoted.Add(q); row = new(); q = new(); }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is one literal quote, and i++ skips the
                    // second one. A single quote closes the quoted section.
                    if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuote = false;
                }
                else sb.Append(c);
            }
            else if (c == '"' && sb.Length == 0 && !wasQuoted) { inQuote = true; wasQuoted = true; }
            else if (c == delim) EndField();
            else if (c == '\r' || c == '\n')
            {
                EndRow();
                // CRLF counts as one break. A lone CR or a lone LF also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            }
            else sb.Append(c);
        }
        // Text that ends in a newline leaves an empty pending row, and that row is dropped. A
        // trailing delimiter or a quoted empty cell still flushes the last row.
        if (sb.Length > 0 || row.Count > 0 || wasQuoted) EndRow();
        return d;
    }

    public string Serialize(string eol)
    {
        var sb = new System.Text.StringBuilder();
        for (int r = 0; r < Rows.Count; r++)
        {
            var row = Rows[r];
            for (int c = 0; c < row.Count; c++)
            {
                if (c > 0) sb.Append(Delimiter);
                string v = row[c] ?? "";
                // Bounds checks let a cell with no Quoted entry fall back to the content rule.
                bool needs = (r < Quoted.Count && c < Quoted[r].Count && Quoted[r][c])
                    || v.IndexOfAny(new[] { Delimiter, '"', '\r', '\n' }) >= 0;
                if (needs) sb.Append('"').Append(v.Replace("\"", "\"\"")).Append('"');
                else sb.Append(v);
            }
            // eol goes between rows and after the last row only when EndsWithNewline is set.
            if (r < Rows.Count - 1 || EndsWithNewline) sb.Append(eol);
        }
        return sb.ToString();
    }

    public void InsertColumn(int at)
    {
        for (int r = 0; r < Rows.Count; r++)
        {
            // A row shorter than at gets the blank cell appended at its end.
            int i = Math.Min(at, Rows[r].Count);
            Rows[r].Insert(i, "");
            Quoted[r].Insert(i, false);
        }
    }
    public void DeleteColumn(int at)
    {
        for (int r = 0; r < Rows.Count; r++)
            if (at < Rows[r].Count) { Rows[r].RemoveAt(at); Quoted[r].RemoveAt(at); }
    }
    public void Sort(int col, bool descending, bool header)
    {
        int start = header ? 1 : 0;
        // With a header, row 0 stays fixed. Fewer than two rows to sort means nothing to do.
        if (Rows.Count - start < 2) return;
        string Key(int r) => col < Rows[r].Count ? Rows[r][col] : "";
        // Numeric mode needs every non-empty key to parse under invariant culture. Empty keys then
        // compare as double.MinValue, below every number.
        bool numeric = Enumerable.Range(start, Rows.Count - start).All(r => Key(r).Length == 0 || double.TryParse(Key(r), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _));
        Comparison<int> cmp = numeric
            ? (a, b) =>
            {
                double x = double.TryParse(Key(a), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pa) ? pa : double.MinValue;
                double y = double.TryParse(Key(b), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pb) ? pb : double.MinValue;
                return x.CompareTo(y);
            }
            : (a, b) => string.Compare(Key(a), Key(b), StringComparison.CurrentCulture);
        // ThenBy on the original index keeps rows with equal keys in their first order.
        var idx = Enumerable.Range(start, Rows.Count - start).OrderBy(r => r, Comparer<int>.Create(cmp)).ThenBy(r => r).ToList();
        // Order is computed up front (stable: original index breaks ties), then applied.
        if (descending) idx = Enumerable.Range(start, Rows.Count - start).OrderByDescending(r => r, Comparer<int>.Create(cmp)).ThenBy(r => r).ToList();
        // The reordered rows are gathered into new lists first, because writing in place would
        // overwrite rows before they are read.
        var newRows = idx.Select(r => Rows[r]).ToList();
        var newQ = idx.Select(r => Quoted[r]).ToList();
        for (int i = 0; i < newRows.Count; i++) { Rows[start + i] = newRows[i]; Quoted[start + i] = newQ[i]; }
    }
}
