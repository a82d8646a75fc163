/*
 * Describes each document language: its lexer, its extensions and its keyword set, with Plain as
 * the fallback. ForPath picks a language from a file's extension. It looks first in a user map
 * that ApplyUserExtensions rebuilds from the settings, then in the built-in list.
 */
namespace DaltaZo;

/// <summary>A document language: its Lexilla lexer, file extensions and main keywords (set 0).</summary>
public sealed class Language
{
    public string Name { get; }
    public string? Lexer { get; }
    public string[] Extensions { get; }
    public string Keywords { get; }

    /// <summary>
    /// Private, so the only languages are Plain and those listed in All.
    /// </summary>
    private Language(string name, string? lexer, string[] extensions, string keywords = "")
    {
        Name = name; Lexer = lexer; Extensions = extensions; Keywords = keywords;
    }

    /// <summary>
    /// Plain serves as the fallback of ForPath and also heads All.
    /// </summary>
    public static Language Plain { get; } = new("テキスト", null, [".txt", ".log"]);

    /// <summary>
    /// The order matters because ByName and ForPath take the first match. JavaScript and TypeScript
    /// share the "cpp" lexer and differ only in keywords, which are space-separated.
    /// </summary>
    public static IReadOnlyList<Language> All { get; } =
    [
        Plain,
        new("Markdown", "markdown", [".md"]),
        new("Python", "python", [".py"],
            "False None True and as assert async await break class continue def del elif else except finally for from global if import in is lambda nonlocal not or pass raise return try while with yield"),
        new("JavaScript", "cpp", [".js", ".mjs", ".jsx"],
            "async await break case catch class const continue default delete do else export extends false finally for function if import in instanceof let new null return super switch this throw true try typeof undefined var void while yield"),
        new("TypeScript", "cpp", [".ts", ".tsx"],
            "abstract any as async await boolean break case catch class const continue default delete do else enum export extends false finally for function if implements import in instanceof interface let new null number private protected public readonly return string super switch this throw true try type typeof undefined var void while yield"),
        new("HTML", "hypertext", [".html", ".htm"],
            "a body br button div form h1 h2 h3 head html img input li link meta ol option p script select span style table td textarea th title tr ul"),
        new("CSS", "css", [".css"],
            "background border color display flex font font-family font-size grid height margin padding position width"),
        new("JSON", "json", [".json"]),
        new("VB", "vb", [".bas", ".cls", ".frm", ".vba", ".vbs"],
            "and as boolean byref byval call case const dim do double each else elseif end exit false for function if integer long loop me new next not nothing object or private public redim set string sub then to true until wend while with"),
    ];

    /// <summary>User extensions from the settings (".xyz" -> language Name); they win over the built-in ones.</summary>
    private static readonly Dictionary<string, Language> UserExtensions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The name is compared ignoring case, so "python" finds "Python"; an unknown name gives null.
    /// </summary>
    public static Language? ByName(string name) => All.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The language for a file's extension; Plain when unknown or without a path.</summary>
    public static Language ForPath(string? path)
    {
        // A null path becomes "" and gives Plain; "dir/a.PY" gives ".PY", dot included.
        var ext = Path.GetExtension(path ?? "");
        if (ext.Length == 0) return Plain;
        // The user map is checked first, so a user entry overrides the built-in owner of that
        // extension.
        if (UserExtensions.TryGetValue(ext, out var user)) return user;
        // ".PY" matches ".py" because the comparison ignores case; when several languages list an
        // extension, the earliest in All wins.
        return All.FirstOrDefault(l => l.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) ?? Plain;
    }

    public static void ApplyUserExtensions(Settings s)
    {
        // The map is cleared first, so entries removed from the settings stop applying when this
        // runs again.
        UserExtensions.Clear();
        foreach (var kv in s.Extensions)
        {
            // "xyz" and ".xyz" both become ".xyz"; if both appear, the one enumerated last wins.
            var ext = kv.Key.StartsWith(".") ? kv.Key : "." + kv.Key;
            // A value naming no language is dropped without notice, and that extension keeps its
            // built-in language.
            if (ByName(kv.Value) is { } lang) UserExtensions[ext] = lang;
        }
    }
}
