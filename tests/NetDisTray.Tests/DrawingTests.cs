/*
 * Checks the drawing helpers' output pixel by pixel: badge size and round shape, which logo file
 * is picked and how it is resized, the blended selection colour of the menu, and the availability
 * gauge's arc. Each test builds its inputs in memory or under a fresh temporary root from NewRoot,
 * so no test depends on another's files.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;
using static NetDisTray.Tests.TestSupport;

namespace NetDisTray.Tests;

public class DrawingTests
{
    [Fact]
    public void BadgesAreRoundDiscsOfTheBackground()
    {
        // With empty text, the checks below expect the plain disc colour at the centre and a fully
        // transparent corner, which together show the badge is a disc and not a filled square.
        using var faBadge = IconFactory.FaBadge("", Color.Red, Color.White, NewRoot());
        using var badge = IconFactory.Badge("", Color.Blue, Color.White);

        Assert.Equal(new Size(18, 18), faBadge.Size);
        Assert.Equal(Color.Red.ToArgb(), faBadge.GetPixel(9, 9).ToArgb());
        Assert.Equal(0, faBadge.GetPixel(0, 0).A);
        Assert.Equal(new Size(16, 16), badge.Size);
        Assert.Equal(Color.Blue.ToArgb(), badge.GetPixel(8, 8).ToArgb());
        Assert.Equal(0, badge.GetPixel(0, 0).A);
    }

    [Fact]
    public void LoadLogoResizesTheFirstCandidateFound()
    {
        var root = NewRoot();
        // A fresh root has no assets folder, so no logo is found and null comes back; TrayApp then
        // falls back to a drawn badge.
        Assert.Null(IconFactory.LoadLogo(root, 16));

        var assets = Directory.CreateDirectory(Path.Combine(root, "src", "views", "assets")).FullName;
        // Both candidate files exist, each in its own colour, so a green centre proves
        // icon-192.png is preferred over logoph.png.
        foreach (var (name, color) in new[] { ("icon-192.png", Color.Green), ("logoph.png", Color.Blue) })
        {
            using var image = new Bitmap(64, 64);
            using (var g = Graphics.FromImage(image)) g.Clear(color);
            image.Save(Path.Combine(assets, name), ImageFormat.Png);
        }

        using var logo = IconFactory.LoadLogo(root, 24);
        // The 64x64 source must come back at the requested 24x24.
        Assert.Equal(new Size(24, 24), logo!.Size);
        Assert.Equal(Color.Green.ToArgb(), logo.GetPixel(12, 12).ToArgb());
    }

    [Fact]
    public void SelectionIsAQuarterOfSecondaryDuoOverMainDark()
    {
        var palette = new ThemePalette { SecondaryDuo = Color.FromArgb(240, 100, 0), MainDark = Color.FromArgb(20, 40, 200) };

        // 240 * 0.25 + 20 * 0.75 = 75; 100 * 0.25 + 40 * 0.75 = 55; 0 * 0.25 + 200 * 0.75 = 150.
        Assert.Equal(Color.FromArgb(75, 55, 150), new ThemeColorTable(palette).MenuItemSelected);
    }

    [Fact]
    public void GaugeFillsTheRingUpToTheValueOnlyWhileOnline()
    {
        using var gauge = new AvailabilityControl(new ThemePalette());

        // At 50 the arc covers half the ring clockwise from the top, so 90 degrees (the right
        // side) is coloured and 270 (the left side) is not.
        gauge.SetValue(50, true);
        Assert.True(ArcAt(gauge, 90));
        Assert.False(ArcAt(gauge, 270));

        // Offline, the arc is gone even where a value of 50 had filled it.
        gauge.SetValue(0, false);
        Assert.False(ArcAt(gauge, 90));
    }

    [Theory]
    [InlineData(150, 100)]
    [InlineData(-20, 0)]
    public void GaugeClampsValuesOutsideTheRange(double outside, double limit)
    {
        // The clamp is shown by output, not by reading a value: a gauge given 150 must draw the
        // same as one given 100, and -20 the same as 0.
        using var clamped = new AvailabilityControl(new ThemePalette());
        using var atLimit = new AvailabilityControl(new ThemePalette());
        clamped.SetValue(outside, true);
        atLimit.SetValue(limit, true);

        using var drawn = Draw(clamped);
        using var expected = Draw(atLimit);
        for (var x = 0; x < drawn.Width; x++)
            for (var y = 0; y < drawn.Height; y++)
                Assert.Equal(expected.GetPixel(x, y), drawn.GetPixel(x, y));
    }
}
