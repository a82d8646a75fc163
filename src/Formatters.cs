/*
 * Formats and checks JSON and XML text, and returns a Result that holds either the rewritten text
 * or an error message with a 1-based line and column. Json parses with comments skipped, trailing
 * commas allowed and a depth limit of 512, writes the document back through Utf8JsonWriter, and
 * re-spaces the indentation when a width other than two is asked for. Xml parses into an XDocument
 * and saves it through an XmlWriter whose target reports the declared encoding, then restores the
 * original encoding name in the declaration. The Validate methods run the indented formatter and
 * drop its text on success.
 */
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace DaltaZo;

/// <summary>
/// JSON / XMLの整形・検査。非破壊で、誤りの場所を行・列で返す。
/// </summary>
public static class Formatters
{
    public sealed record Result(bool Ok, string? Text, string Message, int Line = 0, int Column = 0);

    private static readonly JsonDocumentOptions ReadOpt = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        // .NETの既定最大深度は64。入れ子の深いJSONも扱えるよう広げる。
        MaxDepth = 512,
    };

    // ---------- JSON ----------

    /// <summary>
    /// indent=trueで整形、falseで1行に。
    /// コメントは読み飛ばすので出力からは消える（メッセージで注意する）。
    /// 日本語・絵文字はエスケープせずそのまま出す。
    /// </summary>
    public static Result Json(string text, bool indent, int indentSize = 2)
    {
        try
        {
            using var doc = JsonDocument.Parse(text, ReadOpt);
            using var ms = new MemoryStream();
            // The writer's using block ends before ms.ToArray(), so its buffered bytes are flushed
            // into the stream by then.
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
            {
                Indented = indent,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
                doc.WriteTo(w);
            var outText = Encoding.UTF8.GetString(ms.ToArray());
            // Utf8JsonWriter indents by two spaces, so Reindent is only needed for other widths.
            if (indent && indentSize != 2) outText = Reindent(outText, indentSize);
            // This checks the raw input, so "//" inside a string value also adds the note.
            var hadComments = text.Contains("//") || text.Contains("/*");
            return new Result(true, outText,
                (indent ? "JSON を整形しました" : "JSON を1行にしました") + (hadComments ? "（注意: コメントは消えます）" : ""));
        }
        catch (JsonException ex)
        {
            // BytePositionInLineはUTF-8のバイト位置なので文字列の列に直す
            var line = (int)(ex.LineNumber ?? 0) + 1;
            var col = (int)(ex.BytePositionInLine ?? 0) + 1;
            var lines = text.Split('\n');
            // If the reported line is past the last split line, the byte-based column is kept.
            if (line - 1 < lines.Length)
            {
                var bytes = Encoding.UTF8.GetBytes(lines[line - 1]);
                // For the line "あ x" with the error at x, BytePositionInLine is 4, so col starts
                // at 5; the first 4 bytes decode to 2 chars, which gives col 3.
                col = Encoding.UTF8.GetCharCount(bytes, 0, Math.Min(bytes.Length, col - 1)) + 1;
            }
            return new Result(false, null, $"JSON の誤り（{line} 行目 {col} 文字目付近）: {Short(ex.Message)}", line, col);
        }
    }

    /// <summary>検査のみ（整形しない）。</summary>
    public static Result ValidateJson(string text)
    {
        // Validation runs the full indented format and discards the text, so its messages and
        // positions match Json exactly.
        var r = Json(text, true);
        return r.Ok ? new Result(true, null, "JSON として正しい形です") : r;
    }

    private static string Reindent(string s, int size)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var line in s.Split('\n'))
        {
            // n counts the leading spaces and assumes two-space steps; with size 4, a line with 6
            // spaces (depth 3) gets 12.
            int n = 0;
            while (n < line.Length && line[n] == ' ') n++;
            sb.Append(new string(' ', (n / 2) * size)).Append(line, n, line.Length - n).Append('\n');
        }
        // A '\n' is appended after every line, so the final one is trimmed; Split always yields at
        // least one element.
        return sb.ToString(0, sb.Length - 1);
    }

    // ---------- XML ----------

    /// <summary>
    /// indent=trueで整形、falseで詰める。宣言の有無と文字コード名は元のまま保つ。
    /// </summary>
    public static Result Xml(string text, bool indent)
    {
        try
        {
            var doc = XDocument.Parse(text, LoadOptions.SetLineInfo);
            var settings = new XmlWriterSettings
            {
                Indent = indent,
                IndentChars = "  ",
                OmitXmlDeclaration = doc.Declaration == null,
                NewLineHandling = NewLineHandling.Replace,   // 改行はLFのままにする
                NewLineChars = "\n",
                Encoding = new UTF8Encoding(false),
            };
            var sb = new StringBuilder();
            // 宣言の文字コードを、元の宣言に書かれたものに合わせる
            using (var xw = XmlWriter.Create(new StringWriterWithEncoding(sb, doc.Declaration?.Encoding), settings))
                doc.Save(xw);
            var outText = sb.ToString();
            var declEnc = doc.Declaration?.Encoding;
            // Whatever encoding name the writer emitted in a declaration at the very start of the
            // output is replaced with the original name from the source.
            if (!string.IsNullOrEmpty(declEnc))
                outText = System.Text.RegularExpressions.Regex.Replace(outText, @"^(<\?xml[^>]*encoding="")[^""]*""", m => m.Groups[1].Value + declEnc + "\"");
            return new Result(true, outText, indent ? "XML を整形しました" : "XML を詰めました");
        }
        catch (XmlException ex)
        {
            // XmlException already gives 1-based character positions, so no byte conversion is
            // needed here.
            return new Result(false, null,
                $"XML の誤り（{ex.LineNumber} 行目 {ex.LinePosition} 文字目付近）: {Short(ex.Message)}", ex.LineNumber, ex.LinePosition);
        }
    }

    public static Result ValidateXml(string text)
    {
        var r = Xml(text, true);
        return r.Ok ? new Result(true, null, "XML として正しい形です（整形式）") : r;
    }

    private static string Short(string m)
    {
        // " Path:" 以降の場所情報を落とし、内容だけ出す
        var i = m.IndexOf(" Path:", StringComparison.Ordinal);
        // A message that lacks " Path:", or that starts with it (i == 0), is returned whole.
        return i > 0 ? m[..i] : m;
    }

    /// <summary>StringWriter(UTF-16)のまま出さず、宣言に書かれた符号化を返す。
    /// UTF-8前提のままだと、原文がShift_JISのとき「<?xml ... encoding="Shift_JIS"?>」と
    /// 中身の文字コードが食い違うため。</summary>
    private sealed class StringWriterWithEncoding : StringWriter
    {
        private readonly string? enc;
        public StringWriterWithEncoding(StringBuilder sb, string? encodingName) : base(sb) => enc = encodingName;
        /// <summary>
        /// XmlWriter reads this property to choose the encoding name it writes into the
        /// declaration.
        /// </summary>
        public override Encoding Encoding
        {
            get
            {
                if (string.IsNullOrEmpty(enc)) return new UTF8Encoding(false);
                // Any exception from GetEncoding falls back to UTF-8 without a BOM.
                try { return Encoding.GetEncoding(enc); }   // "Shift_JIS"等
                catch { return new UTF8Encoding(false); }   // 解釈できない名前はUTF-8にする
            }
        }
    }
}
