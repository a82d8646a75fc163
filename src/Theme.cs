namespace DaltaZo;

/// <summary>Colours of the editor and the panels around it: a light and a dark palette.</summary>
public sealed class Theme
{
    public string Name { get; private init; } = "light";
    public bool IsDark { get; private init; }
    public Color Back { get; private init; }
    public Color Fore { get; private init; }
    public Color Panel { get; private init; }
    public Color PanelFore { get; private init; }
    public Color PanelBorder { get; private init; }
    public Color Selection { get; private init; }
    public Color Comment { get; private init; }
    public Color Keyword { get; private init; }
    public Color String { get; private init; }
    public Color Number { get; private init; }

    private static readonly Theme Light = new()
    {
        Name = "light",
        Back = Color.White, Fore = Color.FromArgb(30, 30, 30),
        Panel = Color.FromArgb(243, 243, 243), PanelFore = Color.FromArgb(40, 40, 40), PanelBorder = Color.FromArgb(204, 204, 204),
        Selection = Color.FromArgb(173, 214, 255),
        Comment = Color.FromArgb(0, 128, 0), Keyword = Color.FromArgb(0, 0, 255),
        String = Color.FromArgb(163, 21, 21), Number = Color.FromArgb(9, 134, 88),
    };

    private static readonly Theme Dark = new()
    {
        Name = "dark", IsDark = true,
        Back = Color.FromArgb(30, 30, 30), Fore = Color.FromArgb(212, 212, 212),
        Panel = Color.FromArgb(37, 37, 38), PanelFore = Color.FromArgb(204, 204, 204), PanelBorder = Color.FromArgb(63, 63, 70),
        Selection = Color.FromArgb(38, 79, 120),
        Comment = Color.FromArgb(106, 153, 85), Keyword = Color.FromArgb(86, 156, 214),
        String = Color.FromArgb(206, 145, 120), Number = Color.FromArgb(181, 206, 168),
    };

    /// <summary>"dark" gives the dark palette, anything else the light one.</summary>
    public static Theme Get(string name) => string.Equals(name, "dark", StringComparison.OrdinalIgnoreCase) ? Dark : Light;
}
