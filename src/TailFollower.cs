/*
 * Follows a growing file like tail -f: a 500 ms timer polls the file size, reads only the bytes
 * past the last known length, converts them to UTF-8 and appends them to the read-only editor,
 * then scrolls views that were near the end. A shrinking file raises Truncated and resets the
 * length without changing the buffer.
 */
namespace DaltaZo;

/// <summary>Tail -f 相当。ファイル末尾を定期的に読み、バッファ末尾に追記して末尾へスクロールする。
/// 縮小(ログローテート／トランケート)を検知したら Truncated を通知する。</summary>
public sealed class TailFollower : IDisposable
{
    private readonly EditorDoc _doc;
    private readonly string _path;
    private long _length;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    /// <summary>
    /// The decoder keeps its state between polls, so a multibyte character split across two reads
    /// is completed on the next one.
    /// </summary>
    private readonly System.Text.Decoder _dec;
    public event Action<EditorDoc, int>? Appended;   // 追加バイト数
    public event Action<EditorDoc>? Truncated;

    public TailFollower(EditorDoc doc)
    {
        _doc = doc;
        _path = doc.FilePath ?? throw new InvalidOperationException("ファイルに保存されていない文書は追いかけられません");
        // Starting from the current size means only bytes written after construction are appended.
        _length = new FileInfo(_path).Length;
        var enc = TextFileIO.GetEncoding(doc.Format.EncodingName, false);
        _dec = enc.GetDecoder();
        _doc.Editor.ReadOnly = true;          // 追跡中は閲覧専用
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    public bool Running => _timer.Enabled;

    public unsafe void Poll()
    {
        long len;
        try { len = new FileInfo(_path).Length; }
        catch { return; }
        if (len < _length) { Truncated?.Invoke(_doc); _length = len; return; }
        if (len == _length) return;
        byte[] data;
        try
        {
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Seek(_length, SeekOrigin.Begin);
            // Reads at most 64 MB (67,108,864 bytes) per tick, so 100 MB of growth arrives over
            // two ticks of 64 MB and 36 MB.
            int n = (int)Math.Min(len - _length, 64 << 20);   // 一度に64MBまで
            data = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = fs.Read(data, got, n - got);
                if (r == 0) break;
                got += r;
            }
            if (got < n) Array.Resize(ref data, got);
            _length += got;
        }
        catch { return; }
        // UTF-8へ正規化してから一括挿入
        var chars = new char[_dec.GetCharCount(data, 0, data.Length, false)];
        _dec.GetChars(data, 0, data.Length, chars, 0, false);
        var utf8 = System.Text.Encoding.UTF8.GetBytes(chars);
        if (utf8.Length == 0) return;

        var ed = _doc.Editor;
        // Checked before appending, while the caret is still measured against the old text: within
        // the last two lines counts as at the end.
        bool atEnd = ed.LineOf(ed.Caret) >= ed.LineCount - 2;
        ed.ReadOnly = false;
        fixed (byte* p = utf8) ed.Send(Sci.SCI_APPENDTEXT, utf8.Length, (nint)p);
        ed.ReadOnly = true;
        // Clearing undo and setting the save point keep the appended text from being undoable or
        // marking the document as modified.
        ed.EmptyUndoBuffer();
        ed.SetSavePoint();
        try { _doc.FileTimeUtc = File.GetLastWriteTimeUtc(_path); } catch { }
        // 末尾にいたビューだけ追従
        foreach (var v in _doc.Views)
            if (v == ed ? atEnd : v.LineOf(v.Caret) >= v.LineCount - 2 - CountLines(utf8))
            {
                // Other views are tested after the append, so the appended newlines are subtracted
                // from their line count to judge where they were before.
                v.GotoPos(v.Length);
                v.Send(Sci.SCI_SCROLLCARET, 0, 0);
            }
        Appended?.Invoke(_doc, utf8.Length);
    }

    private static int CountLines(byte[] b) { int n = 0; foreach (var c in b) if (c == 10) n++; return n; }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
        // Editing is re-enabled only while the document has not been disposed.
        if (!_doc.Disposed) _doc.Editor.ReadOnly = false;
    }
}
