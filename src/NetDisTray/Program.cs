/*
 * Starts a Windows Forms tray app from a root folder and server URL taken from the arguments, and
 * holds the theme and icon helpers it uses. ThemePalette reads colors from the first entry of
 * bin/theme_default.json or from a ThemeColors object, and falls back to fixed defaults one color
 * at a time. TrayIcons turns a palette into one badge bitmap per menu action through IconFactory.
 * IconFactory loads a glyph font from the web app's assets only once per process, using the
 * rootDir of its first call, and draws glyphs on filled circles. ThemeRenderer and ThemeColorTable
 * paint tool strip menus with the same palette.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NetDisTray;

internal static class Program
{
    /// <summary>
    /// NetDisTray.exe [root] [serverUrl]: the web app's folder (default the current one) and its
    /// URL, which ends in '/' since the pages and commands are appended to it.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Visual styles must be enabled before any control exists, so this runs before TrayApp is
        // constructed.
        Application.EnableVisualStyles();
        // Run blocks on the message loop until the TrayApp context exits. With one argument only
        // the root is set and the localhost URL is used.
        Application.Run(new TrayApp(
            args.Length > 0 ? args[0] : Environment.CurrentDirectory,
            args.Length > 1 ? args[1] : "http://localhost:3000/"));
    }
}

/// <summary>
/// Signature is "default" when the palette comes from the file, the raw color strings joined with
/// '|' when it comes from FromTheme, and empty for the all-default instance.
/// </summary>
internal sealed class ThemePalette
{
    /// <summary>
    /// A missing file, a root that is not an array, an empty array or any exception (bad JSON, no
    /// "colors" property) gives an all-default palette with an empty Signature.
    /// </summary>
    public static ThemePalette Load(string root)
    {
        try
        {
            var palettePath = Path.Combine(root, "bin", "theme_default.json");
            if (!File.Exists(palettePath)) return new ThemePalette();

            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(palettePath));
            var elem = doc.RootElement;
            if (elem.ValueKind != System.Text.Json.JsonValueKind.Array || elem.GetArrayLength() == 0)
            {
                return new ThemePalette();
            }

            // Only the first array entry is read and any others are ignored.
            elem = elem[0];
            // GetProperty throws when "colors" is absent, and the catch below turns that into the
            // default palette.
            var colors = elem.GetProperty("colors");
            return new ThemePalette
            {
                Main = ParseColor(colors, "cmain", "#202743"),
                MainDark = ParseColor(colors, "cmaindark", "#141930"),
                MainLight = ParseColor(colors, "cmainlight", "#f2f2f2"),
                SecondaryUno = ParseColor(colors, "csecuno", "#f40000"),
                SecondaryDuo = ParseColor(colors, "csecduo", "#f53d8d"),
                SecondaryTri = ParseColor(colors, "csectrio", "#6b0000"),
                GlineMed = ParseColor(colors, "gline_med", "#ffaa2b"),
                GlineHigh = ParseColor(colors, "gline_high", "#52c41a"),
                Signature = "default"
            };
        }
        catch
        {
            return new ThemePalette();
        }
    }

    /// <summary>
    /// Each raw string is parsed on its own, so one bad value falls back alone. Signature uses the
    /// untrimmed strings, so " #fff" and "#fff" give different signatures for the same color.
    /// </summary>
    public static ThemePalette FromTheme(ThemeColors theme)
    {
        return new ThemePalette
        {
            Main = ParseColor(theme.Cmain, "#202743"),
            MainDark = ParseColor(theme.Cmaindark, "#141930"),
            MainLight = ParseColor(theme.Cmainlight, "#f2f2f2"),
            SecondaryUno = ParseColor(theme.Csecuno, "#f40000"),
            SecondaryDuo = ParseColor(theme.Csecduo, "#f53d8d"),
            SecondaryTri = ParseColor(theme.Csectrio, "#6b0000"),
            GlineMed = ParseColor(theme.Gline_med, "#ffaa2b"),
            GlineHigh = ParseColor(theme.Gline_high, "#52c41a"),
            Signature = string.Join(
                "|",
                theme.Cmain,
                theme.Cmaindark,
                theme.Cmainlight,
                theme.Csecuno,
                theme.Csecduo,
                theme.Csectrio,
                theme.Gline_med,
                theme.Gline_high)
        };
    }

    /// <summary>
    /// Gives the fallback when the key is missing, its value is blank or not a string (GetString
    /// throws on non-string kinds), or the text is not something ColorTranslator.FromHtml accepts.
    /// </summary>
    private static Color ParseColor(System.Text.Json.JsonElement colors, string key, string fallback)
    {
        try
        {
            if (colors.TryGetProperty(key, out var value))
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return ColorTranslator.FromHtml(text.Trim());
                }
            }
        }
        catch
        { }
        return ColorTranslator.FromHtml(fallback);
    }

    /// <summary>
    /// Same rules as the JSON overload: blank or unparseable text gives the fallback color.
    /// </summary>
    private static Color ParseColor(string value, string fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return ColorTranslator.FromHtml(value.Trim());
            }
        }
        catch
        { }

        return ColorTranslator.FromHtml(fallback);
    }

    /// <summary>
    /// These initializers are the colors an instance created with a plain new ThemePalette()
    /// carries.
    /// </summary>
    public Color Main { get; init; } = ColorTranslator.FromHtml("#202743");
    public Color MainDark { get; init; } = ColorTranslator.FromHtml("#141930");
    public Color MainLight { get; init; } = ColorTranslator.FromHtml("#f2f2f2");
    public Color SecondaryUno { get; init; } = ColorTranslator.FromHtml("#f40000");
    public Color SecondaryDuo { get; init; } = ColorTranslator.FromHtml("#f53d8d");
    public Color SecondaryTri { get; init; } = ColorTranslator.FromHtml("#6b0000");
    public Color GlineMed { get; init; } = ColorTranslator.FromHtml("#ffaa2b");
    public Color GlineHigh { get; init; } = ColorTranslator.FromHtml("#52c41a");
    public string Signature { get; init; } = "";
}

/// <summary>
/// Built once per palette. The bitmaps are created here and nothing in this class disposes them.
/// </summary>
internal sealed class TrayIcons
{
    public Bitmap Dashboard { get; }
    public Bitmap Admin { get; }
    public Bitmap TelemetryPage { get; }
    public Bitmap Ping { get; }
    public Bitmap Dns { get; }
    public Bitmap Speed { get; }
    public Bitmap TelemetryToggle { get; }
    public Bitmap RefreshNetinfo { get; }
    public Bitmap BackupFolder { get; }
    public Bitmap ReloadViews { get; }
    public Bitmap ReloadApp { get; }
    public Bitmap Quit { get; }

    public TrayIcons(ThemePalette palette, string rootDir)
    {
        // Every badge gets the same rootDir, but only the first FaBadge call in the process
        // decides where the font is loaded from.
        Dashboard = IconFactory.FaBadge(IconFactory.GlyphGauge, palette.SecondaryDuo, palette.MainLight, rootDir);
        Admin = IconFactory.FaBadge(IconFactory.GlyphCog, palette.SecondaryTri, palette.MainLight, rootDir);
        TelemetryPage = IconFactory.FaBadge(IconFactory.GlyphChart, palette.GlineMed, palette.MainDark, rootDir);
        Ping = IconFactory.FaBadge(IconFactory.GlyphWifi, palette.SecondaryUno, palette.MainLight, rootDir);
        Dns = IconFactory.FaBadge(IconFactory.GlyphGlobe, palette.SecondaryDuo, palette.MainLight, rootDir);
        Speed = IconFactory.FaBadge(IconFactory.GlyphBolt, palette.GlineHigh, palette.MainDark, rootDir);
        TelemetryToggle = IconFactory.FaBadge(IconFactory.GlyphSignal, palette.GlineMed, palette.MainDark, rootDir);
        RefreshNetinfo = IconFactory.FaBadge(IconFactory.GlyphSync, palette.SecondaryDuo, palette.MainLight, rootDir);
        BackupFolder = IconFactory.FaBadge(IconFactory.GlyphFolder, palette.SecondaryTri, palette.MainLight, rootDir);
        ReloadViews = IconFactory.FaBadge(IconFactory.GlyphEye, palette.SecondaryDuo, palette.MainLight, rootDir);
        ReloadApp = IconFactory.FaBadge(IconFactory.GlyphRestart, palette.SecondaryUno, palette.MainLight, rootDir);
        Quit = IconFactory.FaBadge(IconFactory.GlyphPower, palette.SecondaryUno, palette.MainLight, rootDir);
    }
}

internal static class IconFactory
{
    public const string GlyphGauge = "\uF3FD";
    public const string GlyphCog = "\uF013";
    public const string GlyphChart = "\uF201";
    public const string GlyphWifi = "\uF1EB";
    public const string GlyphGlobe = "\uF0AC";
    public const string GlyphBolt = "\uF0E7";
    public const string GlyphSignal = "\uF012";
    public const string GlyphSync = "\uF021";
    public const string GlyphFolder = "\uF07C";
    public const string GlyphEye = "\uF06E";
    public const string GlyphRestart = "\uF2F1";
    public const string GlyphPower = "\uF011";
    public const string GlyphDesktop = "\uF108";
    public const string GlyphNetwork = "\uF6FF";
    public const string GlyphTools = "\uF0AD";

    /// <summary>
    /// Shared by all calls. faLoaded makes font loading a single attempt per process.
    /// </summary>
    private static System.Drawing.Text.PrivateFontCollection? faFonts;
    private static FontFamily? faFamily;
    private static bool faLoaded;

    /// <summary>
    /// Tries the PNG candidates in order and uses the first that exists, then the .ico. Any
    /// exception, such as an unreadable image, gives null.
    /// </summary>
    public static Bitmap? LoadLogo(string rootDir, int size)
    {
        try
        {
            var candidates = new[]
            {
                Path.Combine(rootDir, "src", "views", "assets", "ico.png"),
                Path.Combine(rootDir, "src", "views", "assets", "icon-192.png"),
                Path.Combine(rootDir, "src", "views", "assets", "logoph.png")
            };

            foreach (var path in candidates)
            {
                if (File.Exists(path))
                {
                    // The source image is disposed on return, which is safe because Resize draws
                    // it into a new bitmap.
                    using var img = new Bitmap(path);
                    return Resize(img, size, size);
                }
            }

            var icoPath = Path.Combine(rootDir, "src", "views", "assets", "ico.ico");
            if (File.Exists(icoPath))
            {
                // This Icon constructor picks the stored image closest to size × size before
                // converting it.
                using var ico = new Icon(icoPath, size, size);
                return ico.ToBitmap();
            }
        }
        catch
        { }
        return null;
    }

    /// <summary>
    /// Draws an 18×18 transparent bitmap with a 16px circle inset by 1px, so the antialiased border
    /// stays inside the edge. The caller owns the returned bitmap.
    /// </summary>
    public static Bitmap FaBadge(string glyph, Color background, Color foreground, string rootDir)
    {
        EnsureFaFont(rootDir);

        var badge = new Bitmap(18, 18);
        using var g = Graphics.FromImage(badge);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        using var bg = new SolidBrush(background);
        var rect = new RectangleF(1f, 1f, 16f, 16f);
        g.FillEllipse(bg, rect);

        // The border is the foreground color at alpha 60 of 255, a faint ring.
        using var border = new Pen(Color.FromArgb(60, foreground), 1f);
        g.DrawEllipse(border, rect);

        using var fg = new SolidBrush(foreground);
        // Uses the loaded font when available, otherwise Segoe UI Symbol. Either font is disposed
        // after drawing, which is why GetFaFont creates a new Font on each call.
        using var font = GetFaFont(10.5f) ?? new Font("Segoe UI Symbol", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
        var textSize = g.MeasureString(glyph, font);
        // Centers by measured size, e.g. a glyph measuring 12×14 lands at x = 3, y = 1.5 − 0.5 =
        // 1.
        var x = (18f - textSize.Width) / 2f;
        var y = (18f - textSize.Height) / 2f - 0.5f;
        g.DrawString(glyph, font, fg, x, y);
        return badge;
    }

    /// <summary>
    /// A 16px variant that never loads the custom font and uses a 14px circle with Segoe UI text.
    /// </summary>
    public static Bitmap Badge(string glyph, Color background, Color foreground)
    {
        var badge = new Bitmap(16, 16);
        using var g = Graphics.FromImage(badge);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        using var bg = new SolidBrush(background);
        var rect = new RectangleF(1f, 1f, 14f, 14f);
        g.FillEllipse(bg, rect);

        using var border = new Pen(Color.FromArgb(60, foreground), 1f);
        g.DrawEllipse(border, rect);

        using var fg = new SolidBrush(foreground);
        using var font = new Font("Segoe UI", 8.25f, FontStyle.Bold, GraphicsUnit.Pixel);
        var textSize = g.MeasureString(glyph, font);
        var x = (16f - textSize.Width) / 2f;
        var y = (16f - textSize.Height) / 2f - 0.5f;
        g.DrawString(glyph, font, fg, x, y);
        return badge;
    }

    /// <summary>
    /// faLoaded is set before the attempt, so a missing or broken font file is never retried, and
    /// the rootDir of any later call is ignored.
    /// </summary>
    private static void EnsureFaFont(string rootDir)
    {
        if (faLoaded) return;
        faLoaded = true;

        try
        {
            var fontPath = Path.Combine(rootDir, "src", "views", "assets", "webfonts", "fa-solid-900.ttf");
            if (!File.Exists(fontPath))
            {
                return;
            }

            // The collection is kept in a static field so the family taken from it stays usable
            // for later badges.
            faFonts = new System.Drawing.Text.PrivateFontCollection();
            faFonts.AddFontFile(fontPath);

            if (faFonts.Families.Length > 0)
            {
                faFamily = faFonts.Families[0];
            }
        }
        catch
        {
            faFamily = null;
        }
    }

    /// <summary>
    /// Returns null when no family was loaded or the Font constructor throws, which sends FaBadge
    /// to its fallback font.
    /// </summary>
    private static Font? GetFaFont(float size)
    {
        if (faFamily is null) return null;
        try
        {
            return new Font(faFamily, size, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stretches to exactly width × height without keeping the aspect ratio. The caller owns the
    /// result.
    /// </summary>
    private static Bitmap Resize(Bitmap source, int width, int height)
    {
        var result = new Bitmap(width, height);
        using var g = Graphics.FromImage(result);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, new Rectangle(0, 0, width, height));
        return result;
    }
}

/// <summary>
/// Uses ThemeColorTable for backgrounds and borders, and forces every item's text to MainLight
/// whatever its state.
/// </summary>
internal sealed class ThemeRenderer : ToolStripProfessionalRenderer
{
    private readonly ThemePalette palette;

    public ThemeRenderer(ThemePalette palette) : base(new ThemeColorTable(palette))
    {
        // Turns off the rounded corners of the professional renderer so menus are drawn with
        // square edges.
        RoundedEdges = false;
        this.palette = palette;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = palette.MainLight;
        base.OnRenderItemText(e);
    }
}

internal sealed class ThemeColorTable : ProfessionalColorTable
{
    private readonly ThemePalette palette;

    public ThemeColorTable(ThemePalette palette)
    {
        this.palette = palette;
        // Without this, ProfessionalColorTable can use system colors in place of the overrides
        // below.
        UseSystemColors = false;
    }

    /// <summary>
    /// Selection is 25% SecondaryDuo over MainDark. The gradient begin and end return the same
    /// value, so the highlight is flat.
    /// </summary>
    public override Color MenuItemSelected => Blend(palette.SecondaryDuo, palette.MainDark, 0.25f);
    public override Color MenuItemSelectedGradientBegin => MenuItemSelected;
    public override Color MenuItemSelectedGradientEnd => MenuItemSelected;
    public override Color MenuItemBorder => palette.SecondaryDuo;
    public override Color MenuBorder => palette.MainDark;
    public override Color ToolStripDropDownBackground => palette.MainDark;
    public override Color ImageMarginGradientBegin => palette.MainDark;
    public override Color ImageMarginGradientMiddle => palette.MainDark;
    public override Color ImageMarginGradientEnd => palette.MainDark;
    /// <summary>
    /// Separators are 15% MainLight over MainDark, a line just visible on the dark background.
    /// </summary>
    public override Color SeparatorDark => Blend(palette.MainLight, palette.MainDark, 0.15f);
    public override Color SeparatorLight => palette.MainDark;

    /// <summary>
    /// Linear mix where amount is the weight of a, e.g. a.R = 200, b.R = 40, amount 0.25 gives 50 +
    /// 30 = 80. Results are truncated and alpha is always 255.
    /// </summary>
    private static Color Blend(Color a, Color b, float amount)
    {
        int r = (int)(a.R * amount + b.R * (1 - amount));
        int g = (int)(a.G * amount + b.G * (1 - amount));
        int bb = (int)(a.B * amount + b.B * (1 - amount));
        return Color.FromArgb(255, r, g, bb);
    }
}
