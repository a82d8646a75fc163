using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace DaltaZo;

/// <summary>LSP診断の抽出結果(0起点の行・文字)。</summary>
public sealed record LspDiagnostic(int Line, int Character, int EndLine, int EndCharacter, int Severity, string Message);

/// <summary>LSPクエリ結果の位置1件。</summary>
public sealed record LspLocation(string Path, int Line, int Character);

/// <summary>
/// Speaks the Language Server Protocol with one server: Content-Length framed JSON-RPC over its
/// stdin/stdout. Replies and diagnostics arrive on a reader thread.
/// </summary>
public sealed class LspClient
{
    private readonly Stream _out;
    private readonly Process? _proc;
    private readonly Dictionary<int, TaskCompletionSource<JsonNode?>> _pending = new();
    private int _lastId;

    /// <summary>A file's diagnostics (publishDiagnostics); raised on the reader thread.</summary>
    public event Action<string, List<LspDiagnostic>>? Diagnostics;

    public LspClient(Stream fromServer, Stream toServer, Process? proc = null)
    {
        _out = toServer;
        _proc = proc;
        new Thread(() => ReadLoop(new BufferedStream(fromServer))) { IsBackground = true }.Start();
    }

    /// <summary>Starts the server ("program arguments") and waits for its answer to initialize; throws when it cannot start.</summary>
    public static LspClient Start(string commandLine, string rootFolder)
    {
        var parts = commandLine.Trim().Split(new[] { ' ' }, 2);
        var p = Process.Start(new ProcessStartInfo(parts[0], parts.Length > 1 ? parts[1] : "")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        var c = new LspClient(p.StandardOutput.BaseStream, p.StandardInput.BaseStream, p);
        c.Request("initialize", new JsonObject { ["processId"] = Environment.ProcessId, ["rootUri"] = ToUri(rootFolder), ["capabilities"] = new JsonObject() }).Wait();
        c.Notify("initialized", new JsonObject());
        return c;
    }

    public void DidOpen(string path, string languageId, int version, string text) => Notify("textDocument/didOpen", new JsonObject
    {
        ["textDocument"] = new JsonObject { ["uri"] = ToUri(path), ["languageId"] = languageId, ["version"] = version, ["text"] = text },
    });

    /// <summary>Sends the whole text as the document's new version.</summary>
    public void DidChange(string path, int version, string text) => Notify("textDocument/didChange", new JsonObject
    {
        ["textDocument"] = new JsonObject { ["uri"] = ToUri(path), ["version"] = version },
        ["contentChanges"] = new JsonArray(new JsonObject { ["text"] = text }),
    });

    public void DidClose(string path) => Notify("textDocument/didClose", Doc(path));

    /// <summary>The first location of the definition at a 0-based line and UTF-16 character; null when none.</summary>
    public Task<LspLocation?> Definition(string path, int line, int character)
    {
        var prms = Doc(path);
        prms["position"] = new JsonObject { ["line"] = line, ["character"] = character };
        return Request("textDocument/definition", prms).ContinueWith(t =>
        {
            var r = t.Result is JsonArray a ? a.FirstOrDefault() : t.Result;
            if (r == null) return null;
            var start = r["range"]!["start"]!;
            return new LspLocation(ToPath((string)r["uri"]!), (int)start["line"]!, (int)start["character"]!);
        });
    }

    /// <summary>shutdown, then exit; the process is killed when it has not ended within 2 s.</summary>
    public void Shutdown()
    {
        try { Request("shutdown", null).Wait(2000); Notify("exit", null); } catch (Exception) { }
        if (_proc != null && !_proc.WaitForExit(2000)) try { _proc.Kill(); } catch (InvalidOperationException) { }
    }

    public static string ToUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    public static string ToPath(string uri) => Path.GetFullPath(new Uri(Uri.UnescapeDataString(uri)).LocalPath);

    private static JsonObject Doc(string path) => new() { ["textDocument"] = new JsonObject { ["uri"] = ToUri(path) } };

    private Task<JsonNode?> Request(string method, JsonObject? prms)
    {
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        lock (_pending) _pending[id = ++_lastId] = tcs;
        Send(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = prms });
        return tcs.Task;
    }

    private void Notify(string method, JsonObject? prms) => Send(new JsonObject { ["method"] = method, ["params"] = prms });

    /// <summary>One message: the Content-Length header (bytes of the UTF-8 body), a blank line, the JSON body.</summary>
    private void Send(JsonObject m)
    {
        m["jsonrpc"] = "2.0";
        if (m["params"] == null) m.Remove("params");
        var body = Encoding.UTF8.GetBytes(m.ToJsonString());
        var head = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        lock (_out)
        {
            _out.Write(head, 0, head.Length);
            _out.Write(body, 0, body.Length);
            _out.Flush();
        }
    }

    private void ReadLoop(Stream s)
    {
        // Ends with the stream, or on a message it cannot read; whoever waits for a reply then gets an error.
        try
        {
            while (ReadMessage(s) is { } body) Dispatch(JsonNode.Parse(body)!);
        }
        catch (Exception) { }
        lock (_pending)
        {
            foreach (var t in _pending.Values) t.TrySetException(new IOException("言語サーバーが終了しました"));
            _pending.Clear();
        }
    }

    /// <summary>Reads the headers up to the blank line, then exactly Content-Length bytes; null at the end of the stream.</summary>
    private static byte[]? ReadMessage(Stream s)
    {
        int length = -1;
        var line = new StringBuilder();
        for (int b; (b = s.ReadByte()) != '\n' || line.Length > 0;)
        {
            if (b < 0) return null;
            if (b == '\n')
            {
                var h = line.ToString();
                if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(h.Substring(15));
                line.Clear();
            }
            else if (b != '\r') line.Append((char)b);
        }
        var body = new byte[length];
        for (int n = 0, r; n < length; n += r)
            if ((r = s.Read(body, n, length - n)) <= 0) return null;
        return body;
    }

    private void Dispatch(JsonNode m)
    {
        var id = m["id"];
        if (m["method"] is { } method)
        {
            // Requests from the server (configuration, registrations, progress) get an empty result.
            if (id != null) Send(new JsonObject { ["id"] = id.DeepClone(), ["result"] = null });
            else if ((string)method! == "textDocument/publishDiagnostics")
            {
                int At(JsonNode d, string end, string part) => (int)d["range"]![end]![part]!;
                // A message of several lines is shown on one line (the status bar).
                Diagnostics?.Invoke(ToPath((string)m["params"]!["uri"]!), m["params"]!["diagnostics"]!.AsArray().Select(d => new LspDiagnostic(
                    At(d!, "start", "line"), At(d!, "start", "character"), At(d!, "end", "line"), At(d!, "end", "character"),
                    (int?)d!["severity"] ?? 1, string.Join(" ", ((string)d["message"]!).Split('\n').Select(l => l.Trim())))).ToList());
            }
            return;
        }
        TaskCompletionSource<JsonNode?>? tcs = null;
        lock (_pending) if (id != null && _pending.TryGetValue((int)id, out tcs)) _pending.Remove((int)id);
        if (m["error"] is { } err) tcs?.SetException(new IOException((string)err["message"]!));
        else tcs?.SetResult(m["result"]);
    }
}
