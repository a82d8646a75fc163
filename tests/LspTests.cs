/*
 * Drives the editor's language-server support end to end on the UI thread given by Run. A real
 * pyright run must publish diagnostics, which are marked with indicator 31 and shown in the status
 * bar when the caret sits on them, and must answer go to definition. A server that cannot start
 * must be reported. OnDiagnostics is called directly to check how UTF-16 character positions
 * become byte positions. LspClient is fed by the Chunks stream to check how it splits the server's
 * byte stream into messages. Waits on the real server allow up to 60 seconds.
 */
using System.Text;
using DaltaZo;
using static DaltaZo.Tests.Ui;

namespace DaltaZo.Tests;

/// <summary>Jobs 34–35: diagnostics and go to definition through the language server (pyright).</summary>
public class LspTests
{
    /// <summary>
    /// Reads the form's private map from file path to that file's latest diagnostics; tests poll it
    /// to learn that the server has published.
    /// </summary>
    private static Dictionary<string, List<LspDiagnostic>> Diags(MainForm f) => Field<Dictionary<string, List<LspDiagnostic>>>(f, "_diags");
    private static string Status(MainForm f) => Field<ToolStripStatusLabel>(f, "_stMsg").Text;
    /// <summary>
    /// Scintilla gives indicator 31's value at a byte position; nonzero means a diagnostic covers
    /// that byte.
    /// </summary>
    private static bool Marked(SciEditor ed, int pos) => ed.Send(Sci.SCI_INDICATORVALUEAT, 31, pos) != 0;

    [Fact]
    public void DiagnosticsOfTheServerAreMarkedAndShownAtTheCaret() => Run(() =>
    {
        var file = Path.Combine(TempDir(), "err.py");
        File.WriteAllText(file, "def greet():\n    return 1\n\nprint(undefined_name)\n");
        var f = Start(file);
        var ed = Cur(f).Editor;
        WaitUntil(() => Diags(f).TryGetValue(file, out var l) && l.Count > 0, 60000);
        int at = ed.AllText().IndexOf("undefined_name");
        // at + 3 lies inside the name and at - 1 is the "(" before it, so the mark starts exactly
        // at the name.
        Assert.True(Marked(ed, at + 3));
        Assert.False(Marked(ed, at - 1));
        ed.GotoPos(at + 3);
        // The status label is polled, since it is not checked as changing at the same moment as
        // the caret.
        WaitUntil(() => Status(f).Contains("undefined_name"));
        // The fix goes to the server after the pause; its new diagnostics clear the mark.
        ed.Select(at, at + "undefined_name".Length);
        ed.ReplaceSelection("greet()");
        // The entry for the file stays in the map; a later publish only empties its list.
        WaitUntil(() => Diags(f)[file].Count == 0, 60000);
        Assert.False(Marked(ed, at + 3));
        // Saved under a new name, the document goes on with the server; a message of two lines shows on one.
        var renamed = Path.Combine(Path.GetDirectoryName(file)!, "err2.py");
        // Mono's own save dialog: its file name box, then Save.
        OnDialog(dlg => { All(dlg).Last(c => c.GetType() == typeof(ComboBox)).Text = renamed; All(dlg).OfType<Button>().First(b => b.Text == "Save").PerformClick(); });
        // The save dialog is modal, so OnDialog must be set up before this command; its timer
        // fills the dialog inside the modal loop.
        Cmd(f, "file.saveas");
        ed.GotoPos(0);
        // Assigning an int to a str gives a type error; position 9 is the "1" in "x: str = 1".
        ed.ReplaceSelection("x: str = 1\n");
        // After the save the diagnostics arrive under the new path, not the old one.
        WaitUntil(() => Diags(f).TryGetValue(renamed, out var l) && l.Count > 0, 60000);
        Assert.True(Marked(ed, 9));
        ed.GotoPos(9);
        WaitUntil(() => Status(f).Contains("declared type"));
        Assert.DoesNotContain("\n", Status(f));
        // A save point marks the text unmodified, so closing finds no unsaved changes.
        ed.SetSavePoint();
        f.Close();
    });

    [Fact]
    public void F12OpensTheFileOfTheDefinitionAtItsPosition() => Run(() =>
    {
        var dir = TempDir();
        var lib = Path.Combine(dir, "lib.py");
        // The comment's two kanji take 3 UTF-8 bytes each, so the definition's byte position
        // differs from its UTF-16 character count.
        File.WriteAllText(lib, "# 挨拶\n\ndef greet():\n    return 1\n");
        var main = Path.Combine(dir, "main.py");
        File.WriteAllText(main, "from lib import greet\nprint(greet())\n");
        var f = Start(main);
        // Any publish for main.py, even an empty one, shows that the server has taken the file in.
        WaitUntil(() => Diags(f).ContainsKey(main), 60000);
        var ed = Cur(f).Editor;
        // + 2 puts the caret inside "greet", where the definition request is made.
        ed.GotoPos(ed.AllText().IndexOf("greet()") + 2);
        Cmd(f, "search.definition");
        WaitUntil(() => Cur(f).FilePath == lib, 60000);
        var le = Cur(f).Editor;
        // A byte position: "# 挨拶\n\ndef " is 14 bytes.
        Assert.Equal(14, le.Caret);
        f.Close();
    });

    [Fact]
    public void AServerThatCannotStartIsReportedInTheStatusBar() => Run(() =>
    {
        var file = Path.Combine(TempDir(), "x.py");
        File.WriteAllText(file, "x = 1\n");
        var f = Start();
        // The server command is changed after Start but before the file opens, so opening this .py
        // file tries to start a program that does not exist.
        f.AppSettings.LspServers["Python"] = "no-such-language-server --stdio";
        f.OpenFile(file);
        WaitUntil(() => Status(f).Contains("言語サーバーを起動できません"));
        f.Close();
    });

    [Fact]
    public void JapaneseDiagnosticsAreMarkedAtTheirBytesAndClearedOnTheNextPublish() => Run(() =>
    {
        var file = Path.Combine(TempDir(), "ja.txt");
        File.WriteAllText(file, "あいう𠮷えお\n漢字\n");
        var f = Start(file);
        var ed = Cur(f).Editor;
        // Character 5 in UTF-16 is after あいう (3 bytes each) and 𠮷 (2 UTF-16 units, 4 bytes): byte 13.
        Call(f, "OnDiagnostics", file, new List<LspDiagnostic> { new(0, 5, 0, 6, 1, "ここが違います") });
        // Bytes 9 to 12 hold 𠮷, so byte 12 is its last byte and stays unmarked.
        Assert.False(Marked(ed, 12));
        Assert.True(Marked(ed, 13));
        // Scintilla reports where indicator 31's run starting at byte 13 ends: byte 16, after the
        // 3 bytes of え.
        Assert.Equal(16, (int)ed.Send(Sci.SCI_INDICATOREND, 31, 13));
        ed.GotoPos(13);
        WaitUntil(() => Status(f) == "ここが違います");
        ed.GotoPos(ed.LineStart(1));
        WaitUntil(() => Status(f) == "");
        // Byte 14 falls inside え, so it still counts as on the diagnostic.
        ed.GotoPos(14);
        WaitUntil(() => Status(f) == "ここが違います");
        // A publish with an empty list removes the marks and clears the status straight away.
        Call(f, "OnDiagnostics", file, new List<LspDiagnostic>());
        Assert.False(Marked(ed, 13));
        Assert.Equal("", Status(f));
        f.Close();
    });

    [Fact]
    public void MessagesSplitAcrossReadsOrSharingOneReadAreAllRead()
    {
        // Content-Length counts UTF-8 bytes, not characters, so the Japanese messages give a
        // header larger than their string length.
        string Msg(string json) => $"Content-Length: {Encoding.UTF8.GetByteCount(json)}\r\n\r\n{json}";
        string Diag(string uri, string text) => Msg("{\"jsonrpc\":\"2.0\",\"method\":\"textDocument/publishDiagnostics\",\"params\":{\"uri\":\"" + uri
            + "\",\"diagnostics\":[{\"range\":{\"start\":{\"line\":1,\"character\":2},\"end\":{\"line\":1,\"character\":4}},\"severity\":1,\"message\":\"" + text + "\"}]}}");
        var a = LspClient.ToUri("/tmp/a.py");
        var b = LspClient.ToUri("/tmp/b.py");
        // Three messages in one stream: two publishes with multi-byte text and, between them, a
        // request from the server carrying id 7.
        var bytes = Encoding.UTF8.GetBytes(Diag(a, "未定義です") + Msg("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"workspace/configuration\",\"params\":{}}") + Diag(b, "二つ目"));
        // first is 10 bytes past the first "{", inside the first body. The pieces are therefore 8
        // bytes ("Content-"), then the rest of the header plus 10 body bytes, then everything
        // else. The first message is split three times, and the last piece holds its tail together
        // with the other two messages.
        int first = Array.IndexOf(bytes, (byte)'{') + 10;
        var chunks = new[] { bytes.Take(8), bytes.Skip(8).Take(first - 8), bytes.Skip(first) }.Select(c => c.ToArray());
        var got = new List<(string, List<LspDiagnostic>)>();
        var toServer = new MemoryStream();
        // Read blocks until Go is set, so the Diagnostics handler is attached before any message
        // can be parsed.
        var server = new Chunks(chunks);
        var c = new LspClient(server, toServer);
        c.Diagnostics += (p, l) => { lock (got) got.Add((p, l)); };
        server.Go.Set();
        // Only the two publishes raise Diagnostics; the configuration request does not add to got.
        Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count == 2; }, 5000));
        // The client turns the file URI back into a full local path.
        Assert.Equal(Path.GetFullPath("/tmp/a.py"), got[0].Item1);
        Assert.Equal(new LspDiagnostic(1, 2, 1, 4, 1, "未定義です"), got[0].Item2.Single());
        Assert.Equal("二つ目", got[1].Item2.Single().Message);
        // The server's request got an answer of its own.
        Assert.Contains("\"id\":7,\"result\":null", Encoding.UTF8.GetString(toServer.ToArray()));
    }

    /// <summary>A server output that gives its bytes in the given pieces, one piece per Read, once Go is set.</summary>
    private sealed class Chunks(IEnumerable<byte[]> pieces) : Stream
    {
        /// <summary>
        /// Gate that holds every Read until the test has wired up its handlers.
        /// </summary>
        public readonly ManualResetEventSlim Go = new();
        private readonly Queue<byte[]> _q = new(pieces);
        private byte[] _p = Array.Empty<byte>();
        private int _at;
        public override int Read(byte[] buffer, int offset, int count)
        {
            Go.Wait();
            // When the current piece is used up, the next one is taken; with none left, 0 signals
            // end of stream.
            if (_at == _p.Length) { if (_q.Count == 0) return 0; _p = _q.Dequeue(); _at = 0; }
            // A read never spans two pieces; a piece larger than count is handed out over several
            // reads.
            int n = Math.Min(count, _p.Length - _at);
            Array.Copy(_p, _at, buffer, offset, n);
            _at += n;
            return n;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
