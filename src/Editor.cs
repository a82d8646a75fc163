/*
 * Hosts a Scintilla window as a WinForms control and talks to it through the direct function
 * pointer fetched when the handle is created, so every property, command and string helper ends up
 * in Send. Strings go out as NUL-terminated UTF-8, and text comes back either as spans over
 * Scintilla's own buffer or as strings decoded from those spans. Scintilla notifications arrive as
 * reflected WM_NOTIFY messages; WndProc unpacks them from SCNotification and raises them as .NET
 * events. Lexers come from Lexilla, whose load is tried at most once per process. SciLoader drives
 * the ILoader object returned by CreateLoader through its vtable to build a document pointer for
 * SetDocument.
 */
namespace DaltaZo;

using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>Scintilla（SCI_*）の薄いラッパー。</summary>
public sealed partial class SciEditor : Control
{
    /// <summary>
    /// Scintilla's direct pointer (SCI_GETDIRECTPOINTER), passed to _fn by Send.
    /// </summary>
    private nint _ptr;

    /// <summary>Scintilla's direct function (SCI_GETDIRECTFUNCTION); null until the handle exists.</summary>
    private unsafe delegate* unmanaged[Stdcall]<nint, int, nint, nint, nint> _fn;

    /// <summary>
    /// Module handle of Lexilla.dll, or 0 if the load failed. It is static, so every editor
    /// instance shares one load.
    /// </summary>
    private static nint _lexilla;

    public static string ScintillaVersion { get; private set; } = "";

    /// <summary>
    /// Used only in OnHandleCreated, to fetch the direct function and pointer through the window
    /// procedure before _fn exists.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint SendMessage(nint h, int msg, nint w, nint l);

    public SciEditor()
    {
        // Turning off user painting and double buffering leaves all drawing to the native
        // Scintilla window.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, false);
        // Selectable lets the control take focus.
        SetStyle(ControlStyles.Selectable, true);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // The native window is created from the Scintilla window class rather than a WinForms
            // class, so that class must be registered before the handle is created.
            cp.ClassName = "Scintilla";
            return cp;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // 破棄の前に ContextMenuStrip を外しておく
            ContextMenuStrip = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>文字列を UTF-8 の NUL 終端バイト列にして lParam で送る</summary>
    public unsafe nint SendStr(int msg, nint w, string s)
    {
        // Example: a 200-byte UTF-8 string gets a 201-byte stack buffer; at 512 bytes or more, the
        // buffer is rented from the shared pool and returned in the finally block.
        int byteCount = Encoding.UTF8.GetByteCount(s);
        byte[] rented = null;
        Span<byte> bytes = byteCount < 512
            ? stackalloc byte[byteCount + 1]
            : (rented = System.Buffers.ArrayPool<byte>.Shared.Rent(byteCount + 1));
        Encoding.UTF8.GetBytes(s, bytes);
        // A rented array can be longer than requested and hold old data, so the terminator is
        // written explicitly after the encoded bytes.
        bytes[byteCount] = 0;
        try
        {
            fixed (byte* p = &bytes.GetPinnableReference())
                return Send(msg, w, (nint)p);
        }
        finally { if (rented != null) System.Buffers.ArrayPool<byte>.Shared.Return(rented); }
    }

    protected override unsafe void OnHandleCreated(EventArgs e)
    {
        // Messages then go straight to Scintilla instead of through the window procedure.
        _fn = (delegate* unmanaged[Stdcall]<nint, int, nint, nint, nint>)SendMessage(Handle, 2184, 0, 0); // SCI_GETDIRECTFUNCTION
        // The direct pointer identifies this Scintilla instance and is passed as the first
        // argument on every direct call.
        _ptr = SendMessage(Handle, 2185, 0, 0); // SCI_GETDIRECTPOINTER
        // Both fields are set before base.OnHandleCreated raises HandleCreated, so handlers of
        // that event can already call Send.
        base.OnHandleCreated(e);
    }

    protected override unsafe void OnHandleDestroyed(EventArgs e)
    {
        // Clearing the pointer makes the next Send go through Handle again instead of calling into
        // a destroyed window.
        _fn = null;
        _ptr = 0;
        base.OnHandleDestroyed(e);
    }

    /// <summary>Sends a message through the direct function. Creates the window first when needed.</summary>
    public unsafe nint Send(int msg, nint wParam = 0, nint lParam = 0)
    {
        if (_fn == null) _ = Handle; // OnHandleCreated sets _fn
        // Every wrapper in the class ends up here, so the call runs synchronously on the caller's
        // thread with no message queue in between.
        return _fn(_ptr, msg, wParam, lParam);
    }

    /// <summary>Two strings as UTF-8, NUL-terminated, in wParam and lParam.</summary>
    public unsafe nint SendStr2(int msg, string w, string l)
    {
        // Both strings get heap arrays and are pinned together, because the native call needs both
        // addresses at the same time.
        byte[] wb = Utf8Z(w), lb = Utf8Z(l);
        fixed (byte* pw = wb, pl = lb) return Send(msg, (nint)pw, (nint)pl);
    }

    private static byte[] Utf8Z(string s)
    {
        // The extra byte is never written by GetBytes, so it stays zero from array creation and
        // acts as the NUL terminator.
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    private static bool _lexillaTried;
    private static nint _createLexer;

    /// <summary>Sets the Lexilla lexer by name (SCI_SETILEXER); null or an unknown name gives plain text.</summary>
    public unsafe void SetLexer(string? name)
    {
        if (!_lexillaTried)
        {
            // Lexilla is loaded once, from the exe's folder. Without it every document stays plain.
            _lexillaTried = true;
            _lexilla = NativeLoader.LoadLibrary(Path.Combine(AppContext.BaseDirectory, "Lexilla.dll"));
            // If the DLL loads but has no CreateLexer export, _createLexer stays 0 and the result
            // is the same as a missing DLL.
            if (_lexilla != 0) _createLexer = NativeLoader.GetProcAddress(_lexilla, "CreateLexer");
        }
        nint lexer = 0;
        if (name != null && _createLexer != 0)
        {
            // CreateLexer takes a NUL-terminated name and returns a lexer pointer, which Scintilla
            // takes over through SCI_SETILEXER below.
            var create = (delegate* unmanaged[Stdcall]<byte*, nint>)_createLexer;
            fixed (byte* p = Utf8Z(name)) lexer = create(p);
        }
        Send(4033, 0, lexer); // SCI_SETILEXER
    }

    // ---------------- 通知 ----------------
    public event EventHandler SavePointLeft;
    public event EventHandler SavePointReached;
    public event EventHandler ZoomChanged;
    /// <summary>
    /// Receives the updated flags from the notification, which tell the handler what changed.
    /// </summary>
    public event Action<int> UpdateUI;
    public event Action<int, int, int> TextModified; // pos, 変化バイト数(挿入は+/削除は-), 増えた行数
    public event Action<int> CharAdded;
    public event Action<int, int> MarginClick; // 文書位置, margin
    public event Action<int, nint, string> MacroRecord; // message, wParam, lParam 文字列

    /// <summary>マウスメッセージの横取り。処理したので捨てさせるときは true。</summary>
    public Func<int, nint, nint, bool> MouseIntercept { get; set; }

    /// <summary>
    /// Order matters here: mouse interception first, then notifications, then the text-length
    /// override, then the dialog code, and finally the default procedure.
    /// </summary>
    protected override unsafe void WndProc(ref Message m)
    {
        // WM_MOUSEFIRST..WM_MOUSELAST を先に横取りできるようにする
        if (MouseIntercept != null && m.Msg is >= 0x200 and <= 0x20E
            && MouseIntercept(m.Msg, m.WParam, m.LParam)) return;
        if (m.Msg == 0x204E) // WM_REFLECT+WM_NOTIFY = 0x2000 + 0x4E
        {
            // LParam points to a native SCNotification whose layout must match the struct at the
            // end of this class field for field.
            var n = (SCNotification*)m.LParam;
            switch (n->code)
            {
                case 2002: SavePointReached?.Invoke(this, EventArgs.Empty); break; // SCN_SAVEPOINTREACHED
                case 2003: SavePointLeft?.Invoke(this, EventArgs.Empty); break;    // SCN_SAVEPOINTLEFT
                case 2007: UpdateUI?.Invoke(n->updated); break;                    // SCN_UPDATEUI
                case 2018: ZoomChanged?.Invoke(this, EventArgs.Empty); break;      // SCN_ZOOM
                case 2001: CharAdded?.Invoke(n->ch); break;                        // SCN_CHARADDED
                case 2010: MarginClick?.Invoke((int)n->position, n->margin); break; // SCN_MARGINCLICK
                case 2009: // SCN_MACRORECORD … 文字列を取るメッセージだけ lParam を読む
                    string ls = null;
                    // For these message ids, lParam is read as a UTF-8 string; for any other
                    // message, or a zero lParam, the handler receives null.
                    if ((n->message is 2170 or 2003 or 2367 or 2368) && n->lParam != 0)
                        ls = Marshal.PtrToStringUTF8(n->lParam);
                    MacroRecord?.Invoke(n->message, n->wParam, ls);
                    break;
                case 2008: // SCN_MODIFIED
                    // Example: inserting "ab\n" at position 10 raises (10, 3, 1); deleting those
                    // bytes raises (10, -3, -1).
                    if ((n->modificationType & 0x01) != 0) // SC_MOD_INSERTTEXT
                        TextModified?.Invoke((int)n->position, (int)n->length, (int)n->linesAdded);
                    else if ((n->modificationType & 0x02) != 0) // SC_MOD_DELETETEXT
                        TextModified?.Invoke((int)n->position, -(int)n->length, (int)n->linesAdded);
                    break;
            }
            // Reflected notifications are handled here and never passed to the base procedure.
            return;
        }

        // 大きな文書では WM_GETTEXT / WM_GETTEXTLENGTH に空を返す
        if (m.Msg == 0x0D || m.Msg == 0x0E)
        {
            // Checking _fn first keeps Length, which itself calls Send, from being queried before
            // the direct function is set. Example: in a 100,000-byte document, WM_GETTEXTLENGTH
            // returns 0.
            if ((nint)_fn != 0 && Length > 65536)
            {
                // A non-zero WParam means the caller's buffer holds at least one character, so a
                // single UTF-16 NUL is written to make the returned text empty.
                if (m.Msg == 0x0D && m.WParam != IntPtr.Zero)
                    Marshal.WriteInt16(m.LParam, 0);
                m.Result = IntPtr.Zero;
                return;
            }
        }
        if (m.Msg == 0x87) // WM_GETDLGCODE
        {
            // Scintilla's own dialog code is kept, and the tab flag is OR-ed in so Tab reaches the
            // editor instead of moving focus.
            base.WndProc(ref m);
            m.Result = (nint)((long)m.Result | 4); // DLGC_WANTTAB
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>すべてのキーを入力として受け取る。</summary>
    protected override bool IsInputKey(Keys keyData)
    {
        return true;
    }

    // ---------------- 基本 ----------------
    public int Length => (int)Send(2006, 0, 0);       // SCI_GETLENGTH
    public bool Modified => Send(2159, 0, 0) != 0;    // SCI_GETMODIFY
    public bool CanUndo => Send(2174, 0, 0) != 0;
    public bool CanRedo => Send(2016, 0, 0) != 0;
    public bool CanPaste => Send(2173, 0, 0) != 0;
    public void Undo() => Send(2176, 0, 0);
    public void Redo() => Send(2011, 0, 0);
    public void Cut() => Send(2177, 0, 0);
    public void Copy() => Send(2178, 0, 0);
    public void Paste() => Send(2179, 0, 0);
    public void SelectAll() => Send(2013, 0, 0);
    public void ZoomIn() => Send(2333, 0, 0); // SCI_ZOOMIN
    public void ZoomOut() => Send(2334, 0, 0);
    public int Zoom { get => (int)Send(2374, 0, 0); set => Send(2373, value, 0); } // SET_ZOOM

    public bool ReadOnly { get => Send(2140, 0, 0) != 0; set => Send(2171, value ? 1 : 0, 0); }
    public void SetSavePoint() => Send(2014, 0, 0);
    public void EmptyUndoBuffer() => Send(2175, 0, 0);
    public void BeginUndo() => Send(2078, 0, 0);
    public void EndUndo() => Send(2079, 0, 0);
    public void ReplaceSelection(string s) => SendStr(2170, 0, s);

    // ---------------- 改行コード ----------------
    public string EolMode
    {
        get => (int)Send(2030, 0, 0) switch { 1 => "\r", 2 => "\n", _ => "\r\n" };
        set => Send(2031, EolCode(value), 0);
    }

    public static int EolCode(string eol) => eol switch { "\r" => 1, "\n" => 2, _ => 0 };
    public void ConvertEols(string eol) => Send(2029, EolCode(eol), 0);

    // ---------------- 位置・選択 ----------------
    public int Caret => (int)Send(2008, 0, 0);
    public int AnchorPos => (int)Send(2009, 0, 0);
    public int SelStart => (int)Send(2143, 0, 0);
    public int SelEnd => (int)Send(2145, 0, 0);
    public int LineCount => (int)Send(2154, 0, 0);
    public int LineOf(int pos) => (int)Send(2166, pos, 0);
    public int LineStart(int line) => (int)Send(2167, line, 0);
    public int LineEnd(int line) => (int)Send(2136, line, 0);
    /// <summary>文書位置→列（タブ幅を考慮）</summary>
    public int ColumnOf(int pos) => (int)Send(2129, pos, 0);
    public int FirstVisibleLine { get => (int)Send(2152, 0, 0); set => Send(2613, value, 0); }

    /// <summary>画面に見えている行数</summary>
    public int LinesOnScreen => (int)Send(2370, 0, 0);

    /// <summary>文書行→表示行（折りたたみを含む）</summary>
    public int VisibleFromDocLine(int line) => (int)Send(2220, line, 0);
    public bool Overtype => Send(2187, 0, 0) != 0;
    public int Selections => (int)Send(2570, 0, 0);
    public bool BoxMode { get => Send(2423, 0, 0) != 0; set => Send(2422, value ? 1 : 0, 0); }
    public void Select(int anchor, int caret) { Send(Sci.SCI_SETSEL, anchor, caret); Send(Sci.SCI_SCROLLCARET, 0, 0); }
    public void GotoPos(int pos) => Send(2025, pos, 0);

    /// <summary>行をほぼ画面中央へ寄せる</summary>
    public void GotoLineCentered(int line)
    {
        line = Math.Clamp(line, 0, LineCount - 1);
        Send(2024, line, 0); // SCI_GOTOLINE
        FirstVisibleLine = Math.Max(0, VisibleFromDocLine(line) - LinesOnScreen / 3);
    }

    // ---------------- テキスト本体（Unicode） ----------------
    public unsafe ReadOnlySpan<byte> Bytes
    {
        get
        {
            int len = Length;
            // The span wraps Scintilla's memory directly, without a copy, so it reflects the
            // buffer only while Scintilla keeps that memory in place.
            byte* p = (byte*)Send(2520, 0, 0); // SCI_GETCHARACTERPOINTER … NUL 終端つきの連続バッファ
            return len > 0 && p != null ? new ReadOnlySpan<byte>(p, len) : ReadOnlySpan<byte>.Empty;
        }
    }

    public unsafe ReadOnlySpan<byte> RangeBytes(int start, int end)
    {
        int len = Length;
        // Clamping keeps the range inside the document. Example: start -5 and end 10 on an 8-byte
        // document become 0..8, and an end before the start gives an empty span.
        start = Math.Clamp(start, 0, len);
        end = Math.Clamp(end, start, len);
        if (end == start) return ReadOnlySpan<byte>.Empty;
        // SCI_GETRANGEPOINTER takes a start position and a byte length, not an end position.
        byte* p = (byte*)Send(2643, start, end - start); // SCI_GETRANGEPOINTER
        return p != null ? new ReadOnlySpan<byte>(p, end - start) : ReadOnlySpan<byte>.Empty;
    }

    public string Range(int start, int end) => Encoding.UTF8.GetString(RangeBytes(start, end));
    public string AllText() => Encoding.UTF8.GetString(Bytes);
    /// <summary>
    /// LineEnd is the position before the line's end-of-line characters, so the returned text does
    /// not include them.
    /// </summary>
    public string LineText(int line) => Range(LineStart(line), LineEnd(line));

    /// <summary>指定範囲の UTF-16 文字数。バイトをデコードして数える</summary>
    public int CharCount(int start, int end) => Encoding.UTF8.GetCharCount(RangeBytes(start, end));

    /// <summary>SCI_SETTEXT。NUL 終端で渡すので NUL を含まないテキストのみ</summary>
    public unsafe void SetAllText(string text)
    {
        var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
        Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
        // The trailing zero byte from array creation terminates the text, so any NUL inside the
        // string would cut it short there.
        fixed (byte* p = bytes) Send(2181, 0, (nint)p);
    }

    /// <summary>SCI_REPLACETARGET（戻り値は置き換えたテキストのバイト数）</summary>
    public unsafe int ReplaceRange(int start, int end, string text)
    {
        // No terminator is needed here because the byte length is passed in wParam.
        var bytes = Encoding.UTF8.GetBytes(text);
        // The target is set first because SCI_REPLACETARGET acts on whatever target range is
        // current.
        Send(2686, start, end); // SCI_SETTARGETRANGE
        fixed (byte* p = bytes) Send(2194, bytes.Length, (nint)p); // SCI_REPLACETARGET
        // The count is in UTF-8 bytes, not characters. Example: "é" returns 2.
        return bytes.Length;
    }

    // ---------------- スタイル ----------------
    /// <summary>Win32 の COLORREF（0x00BBGGRR）</summary>
    public static int Bgr(System.Drawing.Color c) => c.R | c.G << 8 | c.B << 16;

    /// <summary>BGRA32（SCI_SETELEMENTCOLOUR。0xAARRGGBB のリトルエンディアン並び）</summary>
    public static nint Bgra(System.Drawing.Color c, int a = 255) => (nint)((uint)(c.R | c.G << 8 | c.B << 16 | a << 24));

    public void StyleResetDefault() => Send(2058, 0, 0);
    public void StyleClearAll() => Send(2050, 0, 0);
    public void StyleFore(int style, System.Drawing.Color c) => Send(2051, style, Bgr(c));
    public void StyleBack(int style, System.Drawing.Color c) => Send(2052, style, Bgr(c));
    public void StyleBold(int style, bool b) => Send(2053, style, b ? 1 : 0);
    public void StyleItalic(int style, bool b) => Send(2054, style, b ? 1 : 0);
    public void StyleFont(int style, string font) => SendStr(2056, style, font);
    /// <summary>
    /// Sizes are sent in hundredths of a point. Example: 10.5 pt is sent as 1050.
    /// </summary>
    public void StyleSize(int style, float pt) => Send(2061, style, (nint)Math.Round(pt * 100)); // SET_SIZEFRACTIONAL

    /// <summary>要素色（SCI_SETELEMENTCOLOUR）</summary>
    public void Element(int element, System.Drawing.Color c, int alpha = 255) => Send(2753, element, Bgra(c, alpha));
    public void ResetElement(int element) => Send(2754, element, 0);

    /// <summary>スタイルでのテキストの描画幅（SCI_TEXTWIDTH）</summary>
    public int TextWidth(int style, string text) => (int)SendStr(2276, style, text);

    public void SetKeywords(int set, string words) => SendStr(4005, set, words);

    public void SetProperty(string key, string value) => SendStr2(4004, key, value); // SCI_SETPROPERTY

    public void Colourise() => Send(4003, 0, -1); // SCI_COLOURISE（文書全体）

    /// <summary>現在の文書ポインタ</summary>
    public nint DocPointer => Send(2357, 0, 0);

    /// <summary>文書を差し替え、コードページ・Undo 記録・保存点を初期化する</summary>
    public void SetDocument(nint doc)
    {
        // The document is swapped first, because the code page, undo collection and save point
        // that follow all apply to whichever document is current.
        Send(2358, 0, doc);   // SCI_SETDOCPOINTER
        Send(2037, 65001, 0); // SCI_SETCODEPAGE（UTF-8）
        Send(2012, 1, 0);     // SCI_SETUNDOCOLLECTION
        Send(2175, 0, 0);     // SCI_EMPTYUNDOBUFFER
        // Setting the save point last makes Modified report false for the newly attached document.
        Send(2014, 0, 0);     // SCI_SETSAVEPOINT
    }

    /// <summary>文書を解放する（SCI_RELEASEDOCUMENT）</summary>
    public void ReleaseDocument(nint doc) => Send(2377, 0, doc);

    /// <summary>テキストローダーを作る。bytes は初期バッファ容量、options は文書オプション。</summary>
    public nint CreateLoader(long bytes, int options) => Send(2632, (nint)bytes, options); // SCI_CREATELOADER

    /// <summary>
    /// Fields that Scintilla declares as positions or pointers are nint, so the layout follows the
    /// native pointer size; WndProc reads this struct straight from native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SCNotification
    {
        public nint hwndFrom, idFrom;
        public int code;
        public nint position;
        public int ch, modifiers, modificationType;
        public nint text, length, linesAdded;
        public int message;
        public nint wParam, lParam;
        public nint line;
        public int foldLevelNow, foldLevelPrev, margin, listType, x, y, token;
        public nint annotationLinesAdded;
        public int updated, listCompletionMethod, characterSource;
    }
}

/// <summary>SCI_CREATELOADER で作ったローダーの薄いラッパー</summary>
public sealed partial class SciLoader
{
    private nint _p;
    public SciLoader(nint p) { _p = p; }

    /// <summary>
    /// The first pointer-sized field of the native loader object is its vtable, in the COM style;
    /// slots 0, 1 and 2 are indexed below.
    /// </summary>
    private unsafe void** VTable => *(void***)_p;
    public unsafe int AddData(ReadOnlySpan<byte> data) { fixed (byte* p = data) return AddData(p, data.Length); }

    /// <summary>ILoader::AddData (slot 1). Returns 0 (SC_STATUS_OK) on success.</summary>
    private unsafe int AddData(byte* data, nint length)
        => ((delegate* unmanaged[Stdcall]<nint, byte*, nint, int>)VTable[1])(_p, data, length);

    /// <summary>ILoader::ConvertToDocument (slot 2). The loader is gone afterwards; the document has one reference.</summary>
    public unsafe nint ConvertToDocument()
    {
        var doc = ((delegate* unmanaged[Stdcall]<nint, nint>)VTable[2])(_p);
        // After conversion the loader no longer exists, so the pointer is cleared; a later Release
        // then returns 0 without calling into it.
        _p = 0;
        return doc;
    }

    /// <summary>ILoader::Release (slot 0): drops the loader without making a document.</summary>
    public unsafe int Release()
    {
        // A second call, or a call after ConvertToDocument, finds the pointer already cleared and
        // does nothing.
        if (_p == 0) return 0;
        int r = ((delegate* unmanaged[Stdcall]<nint, int>)VTable[0])(_p);
        _p = 0;
        return r;
    }
}
