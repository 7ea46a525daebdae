namespace NetDisTray;

/// <summary>
/// The web app's theme colours as HTML colour text, filled by System.Text.Json from a "colors"
/// object (keys cmain … gline_high, matched case-insensitively); ThemePalette.FromTheme parses them.
/// </summary>
internal sealed class ThemeColors
{
    public string Cmain { get; set; } = "";
    public string Cmaindark { get; set; } = "";
    public string Cmainlight { get; set; } = "";
    public string Csecuno { get; set; } = "";
    public string Csecduo { get; set; } = "";
    public string Csectrio { get; set; } = "";
    public string Gline_med { get; set; } = "";
    public string Gline_high { get; set; } = "";
}
