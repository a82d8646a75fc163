using System.Text;

namespace DaltaZo;

/// <summary>Reading and writing text files: encoding and line-end detection, decoding, encoding.</summary>
public static class TextFileIO
{
    /// <summary>
    /// .NET Framework has the code pages (Shift_JIS, EUC-JP …) built in, so nothing has to be
    /// registered; kept as the one place to do it.
    /// </summary>
    public static void EnsureRegistered() { }

    /// <summary>The encoding for a FileFormat name. bom only affects GetPreamble.</summary>
    public static Encoding GetEncoding(string name, bool bom) => name.ToUpperInvariant() switch
    {
        "UTF-8" => new UTF8Encoding(bom),
        "UTF-16LE" => new UnicodeEncoding(false, bom),
        "UTF-16BE" => new UnicodeEncoding(true, bom),
        "SHIFT_JIS" => Encoding.GetEncoding("shift_jis"),
        _ => Encoding.GetEncoding(name),
    };

    /// <summary>Turns every CRLF, CR and LF into eol.</summary>
    public static string ConvertEol(string text, string eol)
    {
        if (text.IndexOf('\r') < 0 && (eol == "\n" || text.IndexOf('\n') < 0)) return text;
        var sb = new StringBuilder(text.Length + text.Length / 16);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                sb.Append(eol);
            }
            else if (c == '\n') sb.Append(eol);
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// BOM first; otherwise UTF-8 when the bytes are valid UTF-8 (an incomplete sequence at the
    /// very end is allowed, so a head sample works), else Shift_JIS. Eol is the first line break,
    /// CRLF when there is none.
    /// </summary>
    public static unsafe FileFormat Detect(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return new FileFormat("UTF-8", true, FindEol(data.Slice(3), 1, false));
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return new FileFormat("UTF-16LE", true, FindEol(data.Slice(2), 2, false));
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return new FileFormat("UTF-16BE", true, FindEol(data.Slice(2), 2, true));
        bool utf8 = true;
        try
        {
            var dec = new UTF8Encoding(false, true).GetDecoder();
            if (data.Length > 0) fixed (byte* p = data) dec.GetCharCount(p, data.Length, false);
        }
        catch (DecoderFallbackException) { utf8 = false; }
        return new FileFormat(utf8 ? "UTF-8" : "Shift_JIS", false, FindEol(data, 1, false));
    }

    /// <summary>The first line break, read in code units of 1 or 2 bytes.</summary>
    private static string FindEol(ReadOnlySpan<byte> d, int unit, bool bigEndian)
    {
        for (int i = 0; i + unit <= d.Length; i += unit)
        {
            int c = CodeUnit(d, i, unit, bigEndian);
            if (c == '\n') return "\n";
            if (c == '\r') return i + 2 * unit <= d.Length && CodeUnit(d, i + unit, unit, bigEndian) == '\n' ? "\r\n" : "\r";
        }
        return "\r\n";
    }

    private static int CodeUnit(ReadOnlySpan<byte> d, int i, int unit, bool bigEndian)
        => unit == 1 ? d[i] : bigEndian ? d[i] << 8 | d[i + 1] : d[i] | d[i + 1] << 8;

    /// <summary>Decodes data in fmt's encoding, skipping that encoding's BOM when present.</summary>
    public static string Decode(byte[] data, FileFormat fmt)
    {
        var enc = GetEncoding(fmt.EncodingName, false);
        int skip = BomLength(data, fmt.EncodingName);
        return enc.GetString(data, skip, data.Length - skip);
    }

    /// <summary>Length of the encoding's BOM at the start of data, 0 when it is not there.</summary>
    private static int BomLength(byte[] data, string encodingName)
    {
        var pre = GetEncoding(encodingName, true).GetPreamble();
        return pre.Length > 0 && data.AsSpan().StartsWith(pre) ? pre.Length : 0;
    }

    /// <summary>
    /// Reads and decodes a file (shared with writers, as logs are). encoding forces the encoding
    /// name; Bom is then whether the file starts with that encoding's BOM.
    /// </summary>
    public static (string Text, FileFormat Format) Read(string path, string? encoding = null)
    {
        byte[] data;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            data = new byte[fs.Length];
            int got = 0;
            while (got < data.Length)
            {
                int r = fs.Read(data, got, data.Length - got);
                if (r == 0) break;
                got += r;
            }
            if (got < data.Length) Array.Resize(ref data, got);
        }
        var fmt = Detect(data);
        if (encoding != null) fmt = fmt with { EncodingName = encoding, Bom = BomLength(data, encoding) > 0 };
        return (Decode(data, fmt), fmt);
    }

    /// <summary>Line ends converted to fmt.Eol, then encoded, with the BOM first when fmt.Bom.</summary>
    public static byte[] Encode(string text, FileFormat fmt)
    {
        var enc = GetEncoding(fmt.EncodingName, fmt.Bom);
        var pre = fmt.Bom ? enc.GetPreamble() : Array.Empty<byte>();
        text = ConvertEol(text, fmt.Eol);
        var bytes = new byte[pre.Length + enc.GetByteCount(text)];
        pre.CopyTo(bytes, 0);
        enc.GetBytes(text, 0, text.Length, bytes, pre.Length);
        return bytes;
    }

    public static void Write(string path, string text, FileFormat fmt) => DocIO.WriteRaw(path, Encode(text, fmt));
}

public static class DocIO
{
    /// <summary>
    /// Writes data to a temporary file beside path, then puts it in place, so a failed write
    /// never leaves a half-written file.
    /// </summary>
    public static void WriteRaw(string path, ReadOnlySpan<byte> data)
    {
        path = Path.GetFullPath(path);
        var tmp = path + "." + Environment.ProcessId + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(data);
                fs.Flush(true);
            }
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}
