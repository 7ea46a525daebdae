/*
 * A WinForms control that draws a 0–100 value as a ring gauge, with a title and a status line to
 * its right. SetValue and ApplyTheme only store state and call Invalidate. OnPaint reads the
 * stored value, the online flag and the palette to draw, in order: a faded full ring, a gradient
 * arc starting at the top with a dot at its end, an inner disc, the rounded number or "--", and
 * the two labels. The control creates both fonts itself and releases them in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetDisTray;

internal sealed class AvailabilityControl : Control
{
    private double value;
    private bool online;
    private ThemePalette palette;
    private readonly Font titleFont;
    private readonly Font valueFont;

    public AvailabilityControl(ThemePalette palette)
    {
        this.palette = palette;
        DoubleBuffered = true;
        Size = new Size(260, 62);
        titleFont = new Font(SystemFonts.MenuFont.FontFamily, 8.5f);
        valueFont = new Font(SystemFonts.MenuFont.FontFamily, 11.5f, FontStyle.Bold);
    }

    public void ApplyTheme(ThemePalette palette)
    {
        this.palette = palette;
        Invalidate();
    }

    public void SetValue(double nextValue, bool isOnline)
    {
        // Clamps the input to 0–100, so 130 becomes 100 and -5 becomes 0; the sweep in OnPaint
        // therefore never goes past a full circle.
        var normalized = Math.Max(0, Math.Min(100, nextValue));
        // Skips the repaint when the value moved by less than 0.01 and the online state is
        // unchanged.
        if (Math.Abs(normalized - value) < 0.01 && isOnline == online)
            return;

        value = normalized;
        online = isOnline;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(palette.MainDark);

        const int pad = 10;
        // Leaves an 8px margin above and below, capped at 54; at the default height of 62 this
        // gives 46.
        var diameter = Math.Min(Height - 16, 54);
        var arcBounds = new RectangleF(pad, (Height - diameter) / 2f, diameter, diameter);
        // The stroke is 22% of the diameter with a 6px floor, so 46 gives 10.12. drawBounds
        // shrinks by half a stroke on each side so the whole pen width stays inside arcBounds.
        var stroke = Math.Max(6f, diameter * 0.22f);
        var inset = stroke / 2f;
        var drawBounds = new RectangleF(
            arcBounds.X + inset,
            arcBounds.Y + inset,
            arcBounds.Width - stroke,
            arcBounds.Height - stroke
        );

        // Faded background ring
        var fadeColor = Blend(palette.MainLight, palette.MainDark, 0.18f);
        using var basePen = new Pen(Color.FromArgb(120, fadeColor), stroke);
        basePen.StartCap = LineCap.Round;
        basePen.EndCap = LineCap.Round;
        graphics.DrawEllipse(basePen, drawBounds);

        // Fill ring
        var startColor = online ? palette.SecondaryDuo : palette.SecondaryTri;
        var endColor = online
            ? palette.SecondaryUno
            : Blend(palette.SecondaryTri, palette.MainLight, 0.2f);

        using var fillBrush = new LinearGradientBrush(
            arcBounds,
            startColor,
            endColor,
            LinearGradientMode.Vertical
        );
        using var fillPen = new Pen(fillBrush, stroke);
        fillPen.StartCap = LineCap.Round;
        fillPen.EndCap = LineCap.Round;

        // Maps the percentage to degrees, so 75 gives 270. At 0.5 degrees or less, no arc or tip
        // is drawn.
        var sweep = (float)(360 * value / 100.0);
        if (sweep > 0.5f)
        {
            // Round tip: a small ellipse at the end point of the arc.
            graphics.DrawArc(fillPen, drawBounds, -90, sweep);

            // The arc starts at -90 degrees, which is the top, and runs clockwise. The end angle
            // is turned into radians so the tip can be placed on the ring's centre line.
            var endAngle = (-90f + sweep) * 0.017453292f;
            var radius = drawBounds.Width / 2;
            var center = new PointF(drawBounds.X + radius, drawBounds.Y + radius);
            var tipRadius = stroke * 0.55f;
            var tipCenter = new PointF(
                center.X + MathF.Cos(endAngle) * radius,
                center.Y + MathF.Sin(endAngle) * radius
            );
            using var tipBrush = new SolidBrush(endColor);
            // FillEllipse takes a width and height, so the dot is tipRadius wide and centred on
            // tipCenter.
            graphics.FillEllipse(tipBrush, tipCenter.X - tipRadius / 2, tipCenter.Y - tipRadius / 2, tipRadius, tipRadius);
        }

        // Inner dark disc
        var innerInset = stroke * 0.9f;
        // An inset of 0.9 strokes is slightly less than the ring's inner edge, so the disc covers
        // the innermost tenth of the stroke.
        var innerBounds = new RectangleF(
            arcBounds.X + innerInset,
            arcBounds.Y + innerInset,
            arcBounds.Width - innerInset * 2,
            arcBounds.Height - innerInset * 2
        );
        using var innerBrush = new SolidBrush(Blend(palette.Main, palette.MainDark, 0.62f));
        graphics.FillEllipse(innerBrush, innerBounds);

        // Value text centered in the ring
        var valueText = online ? $"{value:0}" : "--";
        using var textFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        using var valueBrush = new SolidBrush(palette.MainLight);
        // The number is centred in arcBounds, which is the full square of the ring.
        graphics.DrawString(valueText, valueFont, valueBrush, arcBounds, textFormat);

        // Title on the right
        var titleLeft = arcBounds.Right + 12f;
        var titleBounds = new RectangleF(titleLeft, 8f, Width - titleLeft - 6f, Height - 16f);
        using var titleBrush = new SolidBrush(palette.MainLight);
        graphics.DrawString("Disponibilité", titleFont, titleBrush, titleBounds);

        // The status line starts 4px below the vertical middle, under the title.
        var statusBounds = new RectangleF(titleLeft, Height / 2f + 4f, Width - titleLeft - 6f, Height / 2f);
        using var statusBrush = new SolidBrush(Color.FromArgb(200, palette.MainLight));
        var statusText = online ? "Services actifs" : "Hors ligne";
        graphics.DrawString(statusText, titleFont, statusBrush, statusBounds);
    }

    private static Color Blend(Color a, Color b, float amount)
    {
        // Linear blend in which amount weights a. For example, amount 0.18 with a.R 200 and b.R 50
        // gives 36 + 41 = 77. Alpha is always set to 255.
        var inv = 1f - amount;
        return Color.FromArgb(
            255,
            (int)(a.R * amount + b.R * inv),
            (int)(a.G * amount + b.G * inv),
            (int)(a.B * amount + b.B * inv)
        );
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts are released only when disposing is true.
        if (disposing)
        {
            titleFont.Dispose();
            valueFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
