/*
 * Scintilla message numbers as named constants, passed as the message argument of SciEditor.Send
 * by the search highlighting and the minimap.
 */
namespace DaltaZo;

/// <summary>Scintilla message numbers used by name (values from Scintilla's documentation).</summary>
public static class Sci
{
    public const int SCI_INDICSETSTYLE = 2080;
    public const int SCI_INDICSETFORE = 2082;
    public const int SCI_SETSEL = 2160;
    public const int SCI_SCROLLCARET = 2169;
    /// <summary>
    /// Maps a visible line to its document line, so that folded, hidden or wrapped lines don't
    /// shift the lines on screen.
    /// </summary>
    public const int SCI_DOCLINEFROMVISIBLE = 2221;
    public const int SCI_SHOWLINES = 2226;
    public const int SCI_HIDELINES = 2227;
    public const int SCI_WORDSTARTPOSITION = 2266;
    public const int SCI_WORDENDPOSITION = 2267;
    public const int SCI_APPENDTEXT = 2282;
    /// <summary>
    /// Must be sent before the indicator fill and clear messages, which act on the current
    /// indicator.
    /// </summary>
    public const int SCI_SETINDICATORCURRENT = 2500;
    public const int SCI_INDICATORFILLRANGE = 2504;
    public const int SCI_INDICATORCLEARRANGE = 2505;
    public const int SCI_INDICATORVALUEAT = 2507;
    public const int SCI_INDICATOREND = 2509;
    public const int SCI_INDICSETUNDER = 2510;
    public const int SCI_INDICSETALPHA = 2523;
    public const int SCI_STARTRECORD = 3001;
    public const int SCI_STOPRECORD = 3002;
}
