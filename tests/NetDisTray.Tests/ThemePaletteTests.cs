/*
 * Checks the two ways a ThemePalette is made: Load reads bin/theme_default.json under a root, and
 * FromTheme takes a ThemeColors object. Both fall back key by key to the colours of a new
 * ThemePalette. The tests also pin the Signature each source yields.
 */
using System.IO;
using Xunit;
using static NetDisTray.Tests.TestSupport;

namespace NetDisTray.Tests;

public class ThemePaletteTests
{
    /// <summary>
    /// A null json writes no file, so Load finds a root with no bin folder at all.
    /// </summary>
    private static ThemePalette LoadFile(string? json)
    {
        var root = NewRoot();
        if (json is not null)
        {
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            File.WriteAllText(Path.Combine(root, "bin", "theme_default.json"), json);
        }
        return ThemePalette.Load(root);
    }

    [Fact]
    public void LoadFallsBackKeyByKey()
    {
        // Only the first array entry is read. Its valid keys win, while the blank string, the
        // number, the unparsable colour and the missing gline_high each fall back. The second
        // entry's white cmain is ignored.
        var palette = LoadFile("""
            [{ "colors": { "cmain": "#112233", "cmaindark": " ", "cmainlight": 5, "csecuno": "#zzzzzz",
                           "csecduo": "#445566", "csectrio": "#778899", "gline_med": "#aabbcc" } },
             { "colors": { "cmain": "#ffffff" } }]
            """);
        var defaults = new ThemePalette();

        Assert.Equal(Argb("#112233"), palette.Main.ToArgb());
        Assert.Equal(defaults.MainDark.ToArgb(), palette.MainDark.ToArgb());
        Assert.Equal(defaults.MainLight.ToArgb(), palette.MainLight.ToArgb());
        Assert.Equal(defaults.SecondaryUno.ToArgb(), palette.SecondaryUno.ToArgb());
        Assert.Equal(Argb("#445566"), palette.SecondaryDuo.ToArgb());
        Assert.Equal(Argb("#778899"), palette.SecondaryTri.ToArgb());
        Assert.Equal(Argb("#aabbcc"), palette.GlineMed.ToArgb());
        Assert.Equal(defaults.GlineHigh.ToArgb(), palette.GlineHigh.ToArgb());
        // A palette loaded from a file signs as "default" whatever its colours, while the defaults
        // alone sign as an empty string.
        Assert.Equal("default", palette.Signature);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("""{ "colors": { "cmain": "#112233" } }""")]
    [InlineData("""[{ "name": "sans couleurs", "cmain": "#112233" }]""")]
    [InlineData("[{ not json")]
    public void LoadGivesTheDefaultsWithoutAUsableFile(string? json)
    {
        // The four cases are no file, an object instead of an array, an entry without a colors
        // object, and malformed JSON; each gives the defaults.
        var palette = LoadFile(json);

        Assert.Equal(new ThemePalette().Main.ToArgb(), palette.Main.ToArgb());
        Assert.Equal("", palette.Signature);
    }

    [Fact]
    public void FromThemeParsesEachValueAndSignsTheEightStrings()
    {
        var palette = ThemePalette.FromTheme(new ThemeColors
        {
            Cmain = "#112233",
            Cmaindark = " ",
            Csecuno = "#zzzzzz",
            Csecduo = "#445566",
        });
        var defaults = new ThemePalette();

        Assert.Equal(Argb("#112233"), palette.Main.ToArgb());
        Assert.Equal(defaults.MainDark.ToArgb(), palette.MainDark.ToArgb());
        Assert.Equal(defaults.SecondaryUno.ToArgb(), palette.SecondaryUno.ToArgb());
        Assert.Equal(Argb("#445566"), palette.SecondaryDuo.ToArgb());
        // The signature is the eight raw strings joined by "|" in property order. Blank and
        // invalid values are kept as written, and unset ones appear as empty strings.
        Assert.Equal("#112233| ||#zzzzzz|#445566|||", palette.Signature);
    }
}
