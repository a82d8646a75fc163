namespace DaltaZo;

/// <summary>How a document's file is written: encoding name, BOM, line end ("\r\n", "\n" or "\r").</summary>
public sealed record FileFormat(string EncodingName, bool Bom, string Eol);

/// <summary>
/// One open document: its Scintilla view(s) inside View, and what it knows about its file.
/// </summary>
public sealed class EditorDoc : IDisposable
{
    /// <summary>Marker number of bookmarks. Markers live in the document, so every view shows them.</summary>
    public const int BookmarkMarker = 1;

    private static int _untitledCount;
    private int _untitledNo;
    private readonly List<SciEditor> _views = new();

    public EditorDoc()
    {
        View = new Panel { Dock = DockStyle.Fill };
        Editor = new SciEditor { Dock = DockStyle.Fill };
        View.Controls.Add(Editor);
        // The handle is made now, so Send works before the view is placed on the form.
        _ = Editor.Handle;
        Editor.Send(2037, 65001); // SCI_SETCODEPAGE (UTF-8)
        Editor.SavePointLeft += (_, _) => RaiseStateChanged();
        Editor.SavePointReached += (_, _) => RaiseStateChanged();
        Editor.TextModified += (_, _, _) => Version++;
        AddView(Editor);
        ActiveEditor = Editor;
    }

    /// <summary>Tracks focus, so ActiveEditor is the view last used; takes dropped files.</summary>
    private void AddView(SciEditor ed)
    {
        _views.Add(ed);
        ed.GotFocus += (_, _) => ActiveEditor = ed;
        DropFiles.Attach(ed);
    }

    public bool IsSplit => _views.Count > 1;

    /// <summary>
    /// Adds a second view of the same document below the first, or removes it. The view shares the
    /// document pointer itself (not SetDocument, which would clear the undo history and save point).
    /// </summary>
    public void ToggleSplit()
    {
        if (IsSplit)
        {
            var v = _views[1];
            _views.RemoveAt(1);
            if (ActiveEditor == v) ActiveEditor = Editor;
            foreach (var c in View.Controls.OfType<Control>().Where(c => c != Editor).ToList()) c.Dispose();
            Editor.Focus();
            return;
        }
        var ed = new SciEditor { Dock = DockStyle.Bottom, Height = View.Height / 2 };
        // Docking goes from the last added: the new view at the bottom, the splitter above it.
        View.Controls.Add(new Splitter { Dock = DockStyle.Bottom });
        View.Controls.Add(ed);
        ed.Send(2358, 0, Editor.DocPointer); // SCI_SETDOCPOINTER
        AddView(ed);
        ViewCreated?.Invoke(this, ed);
        ed.Focus();
    }

    public SciEditor Editor { get; }
    public SciEditor ActiveEditor { get; private set; }
    public Control View { get; }
    public IEnumerable<SciEditor> Views => _views;
    /// <summary>Raised for views made after construction (split view).</summary>
    public event Action<EditorDoc, SciEditor>? ViewCreated;
    public event Action<EditorDoc>? StateChanged;
    public void RaiseStateChanged() => StateChanged?.Invoke(this);

    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>A number taken just before the path came (the tab is made before the file is read) is given back.</summary>
    public string? FilePath
    {
        get;
        set
        {
            if (value != null && _untitledNo != 0 && _untitledNo == _untitledCount) { _untitledCount--; _untitledNo = 0; }
            field = value;
        }
    }
    public string Title => FilePath != null ? Path.GetFileName(FilePath)
        : "無題" + (_untitledNo != 0 ? _untitledNo : _untitledNo = ++_untitledCount);
    public FileFormat Format { get; set; } = new("UTF-8", false, "\r\n");
    public bool EncodingForced { get; set; }
    public bool IsLoading { get; set; }
    /// <summary>Text restored from a backup: counts as changed until the caller saves and clears it.</summary>
    public bool Recovered { get; set; }
    public bool Dirty => !Disposed && (Recovered || Editor.Modified);
    /// <summary>Counts text insertions and deletions.</summary>
    public int Version { get; private set; }
    /// <summary>Version at the last backup; -1 forces the next backup.</summary>
    public int BackedUpVersion { get; set; }
    public DateTime FileTimeUtc { get; set; }
    public bool Disposed { get; private set; }
    public Language Language { get; private set; } = Language.Plain;

    /// <summary>
    /// Replaces the text and starts clean: no undo history, at the save point, already counted
    /// as backed up.
    /// </summary>
    public void LoadText(string text, FileFormat fmt, string? path)
    {
        var ro = Editor.ReadOnly;
        Editor.ReadOnly = false;
        Editor.SetAllText(text);
        Editor.ReadOnly = ro;
        Format = fmt;
        FilePath = path;
        foreach (var v in _views) v.EolMode = fmt.Eol;
        Editor.EmptyUndoBuffer();
        Editor.SetSavePoint();
        BackedUpVersion = Version;
        RaiseStateChanged();
    }

    /// <summary>Font, colours, lexer and view options on every view; language when given.</summary>
    public void ApplyAppearance(Theme t, Settings s, Language? language = null)
    {
        if (language != null) Language = language;
        foreach (var ed in _views)
        {
            ed.StyleResetDefault();
            ed.StyleFont(32, s.FontName); // STYLE_DEFAULT
            ed.StyleSize(32, s.FontSize);
            ed.StyleFore(32, t.Fore);
            ed.StyleBack(32, t.Back);
            ed.StyleClearAll();
            ed.StyleFore(33, t.PanelFore); // STYLE_LINENUMBER
            ed.StyleBack(33, t.Panel);
            ed.Element(11, t.Selection); // SC_ELEMENT_SELECTION_BACK
            ed.Element(17, t.Selection); // SC_ELEMENT_SELECTION_INACTIVE_BACK
            ed.Element(40, t.Fore);      // SC_ELEMENT_CARET

            ed.SetLexer(Language.Lexer);
            ed.SetKeywords(0, Language.Keywords ?? "");
            if (Language.Lexer != null && LexerStyles.TryGetValue(Language.Lexer, out var st))
            {
                foreach (var n in st.Comment) ed.StyleFore(n, t.Comment);
                foreach (var n in st.Keyword) ed.StyleFore(n, t.Keyword);
                foreach (var n in st.String) ed.StyleFore(n, t.String);
                foreach (var n in st.Number) ed.StyleFore(n, t.Number);
            }

            ed.Send(2268, s.WordWrap ? 1 : 0);       // SCI_SETWRAPMODE: SC_WRAP_WORD / NONE
            ed.Send(2021, s.ShowWhitespace ? 1 : 0); // SCI_SETVIEWWS: SCWS_VISIBLEALWAYS / INVISIBLE
            ed.Send(2240, 0, 1);                     // margin 0: SC_MARGIN_NUMBER
            // Wide enough for the current line count, at least 5 digits, plus a little space.
            var digits = Math.Max(5, ed.LineCount.ToString().Length);
            ed.Send(2242, 0, s.LineNumbers ? ed.TextWidth(33, "_" + new string('9', digits)) : 0);
            ed.Send(2240, 1, 0);                     // margin 1: SC_MARGIN_SYMBOL, for bookmarks
            ed.Send(2242, 1, Dpi.Px(ed, 16));
            ed.Send(2040, BookmarkMarker, 31);       // SCI_MARKERDEFINE: SC_MARK_BOOKMARK
            ed.Send(2041, BookmarkMarker, SciEditor.Bgr(t.Back));    // SCI_MARKERSETFORE
            ed.Send(2042, BookmarkMarker, SciEditor.Bgr(t.Keyword)); // SCI_MARKERSETBACK
            ed.Zoom = s.Zoom;
        }
    }

    /// <summary>Style numbers of Lexilla's lexers that take the theme's colours.</summary>
    private static readonly Dictionary<string, (int[] Comment, int[] Keyword, int[] String, int[] Number)> LexerStyles = new()
    {
        ["python"] = (new[] { 1, 12 }, new[] { 5, 14 }, new[] { 3, 4, 6, 7, 16, 17, 18, 19 }, new[] { 2 }),
        ["cpp"] = (new[] { 1, 2, 3, 15, 17, 18 }, new[] { 5, 16 }, new[] { 6, 7, 12, 13, 14, 20 }, new[] { 4 }),
        ["hypertext"] = (new[] { 9, 42, 43, 44 }, new[] { 1, 46 }, new[] { 6, 7, 48, 49 }, new[] { 5, 45 }),
        ["css"] = (new[] { 9 }, new[] { 1, 6 }, new[] { 13, 14 }, Array.Empty<int>()),
        ["json"] = (new[] { 6, 7 }, new[] { 4, 11 }, new[] { 2, 3 }, new[] { 1 }),
        ["vb"] = (new[] { 1 }, new[] { 3 }, new[] { 4 }, new[] { 2 }),
        ["markdown"] = (new[] { 19, 20, 21 }, new[] { 6, 7, 8, 9, 10, 11 }, new[] { 2, 3, 4, 5 }, Array.Empty<int>()),
    };

    /// <summary>Lines (0-based) carrying the bookmark marker, ascending.</summary>
    public List<int> Bookmarks()
    {
        var lines = new List<int>();
        for (int line = (int)Editor.Send(2047, 0, 1 << BookmarkMarker); line >= 0; // SCI_MARKERNEXT
             line = (int)Editor.Send(2047, line + 1, 1 << BookmarkMarker))
            lines.Add(line);
        return lines;
    }

    public void SetBookmarks(List<int> lines)
    {
        Editor.Send(2045, BookmarkMarker); // SCI_MARKERDELETEALL
        foreach (var line in lines) Editor.Send(2043, line, BookmarkMarker); // SCI_MARKERADD
    }

    public void Dispose()
    {
        if (Disposed) return;
        Disposed = true;
        View.Dispose();
    }
}
