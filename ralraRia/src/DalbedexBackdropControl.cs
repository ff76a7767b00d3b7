/*
 * Paints a full-size backdrop chosen by the Look string: a solid body fill, then translucent
 * radial glows tinted from AccentColor, plus a faint grid in the default scene. OnRender reads the
 * control size, picks a case, and draws each glow through DrawRadialGlow with a frozen brush that
 * fades from the given alpha to transparent. Deeper and Lighter derive darker and lighter tints of
 * the accent for the secondary glows.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ralraRia.Views;

/// <summary>
/// Full-window backdrop that visualizes the selected Dalbedex "Look".
/// Four independent scenes — nothing is shared between them:
///   Nexus = navy body with accent/violet glow + blue grid
///   Glass = dark navy body + big accent glows
///   Black = pure black body with a subtle accent glow
///   White = light body with a subtle accent glow
/// </summary>
public class DalbedexBackdropControl : FrameworkElement
{
    public string Look { get; set; } = "Nexus";
    public Color AccentColor { get; set; } = Color.FromRgb(122, 176, 255);

    // ── Reusable glow renderer ──

    private static void DrawRadialGlow(DrawingContext dc, Color color, byte alpha,
        Point center, double radius, double w, double h)
    {
        // A zero or negative radius returns before any brush is built, so nothing is drawn.
        if (radius <= 0)
        {
            return;
        }
        var brush = Freeze(new RadialGradientBrush(
            Color.FromArgb(alpha, color.R, color.G, color.B),
            Color.FromArgb(0, color.R, color.G, color.B))
        {
            Center = center,
            GradientOrigin = center,
            RadiusX = radius,
            RadiusY = radius,
            MappingMode = BrushMappingMode.Absolute
        });
        // The brush fills the whole control, so a glow centred off the edge (for example at w *
        // 1.05) still shows its fading tail. Past the radius it is fully transparent.
        dc.DrawRectangle(brush, null, new Rect(0, 0, w, h));
    }

    private static RadialGradientBrush Freeze(RadialGradientBrush brush)
    {
        // A frozen brush can no longer be changed.
        brush.Freeze();
        return brush;
    }

    // ── Public look-blending helpers ──

    public static Color Deeper(Color c, float factor) => Color.FromRgb(
        (byte)Math.Max(0, c.R * (1 - factor)),
        (byte)Math.Max(0, c.G * (1 - factor)),
        (byte)Math.Max(0, c.B * (1 - factor)));

    /// <summary>
    /// Lighter moves each channel toward 255 by the factor. For example, R = 122 with factor 0.25
    /// gives 122 + 133 * 0.25 = 155.25, which the byte cast truncates to 155.
    /// </summary>
    public static Color Lighter(Color c, float factor) => Color.FromRgb(
        (byte)Math.Min(255, c.R + (255 - c.R) * factor),
        (byte)Math.Min(255, c.G + (255 - c.G) * factor),
        (byte)Math.Min(255, c.B + (255 - c.B) * factor));

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double w = ActualWidth;
        double h = ActualHeight;
        // Before layout the size is zero, so the control draws nothing until it has a real size.
        if (w <= 0 || h <= 0)
        {
            return;
        }
        // Glow radii scale with the larger side. For example, an 800x600 control gives a first
        // Glass glow radius of 800 * 0.72 = 576.
        double maxDim = Math.Max(w, h);

        // Any Look other than Glass, Black or White, including a misspelled one, falls through to
        // the Nexus scene.
        switch (Look)
        {
            case "Glass":
                // Dark #080B16 body + accent glows
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(8, 11, 22)), null, new Rect(0, 0, w, h));
                DrawRadialGlow(dc, AccentColor, 110, new Point(0, 0), maxDim * 0.72, w, h);
                // For example, with the default accent (122,176,255), Deeper at 0.35 gives
                // (79,114,165) after truncation.
                DrawRadialGlow(dc, Deeper(AccentColor, 0.35f), 90, new Point(w * 1.05, h * 0.4), maxDim * 0.62, w, h);
                DrawRadialGlow(dc, Lighter(AccentColor, 0.25f), 50, new Point(w * 0.15, h * 0.72), maxDim * 0.45, w, h);
                DrawRadialGlow(dc, Deeper(AccentColor, 0.2f), 70, new Point(w * 0.95, h * 1.02), maxDim * 0.62, w, h);
                return;
            case "Black":
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0, 0, 0)), null, new Rect(0, 0, w, h));
                DrawRadialGlow(dc, AccentColor, 30, new Point(w * 0.5, 0), maxDim * 0.6, w, h);
                return;
            case "White":
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(245, 247, 251)), null, new Rect(0, 0, w, h));
                DrawRadialGlow(dc, AccentColor, 25, new Point(w * 0.5, 0), maxDim * 0.6, w, h);
                return;
            default:
                // Nexus — navy body + top-right accent glow + bottom-left violet glow + grid
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(6, 10, 23)), null, new Rect(0, 0, w, h));
                DrawRadialGlow(dc, AccentColor, 90, new Point(w * 0.9, h * 0.05), maxDim * 0.75, w, h);
                DrawRadialGlow(dc, Color.FromRgb(124, 58, 237), 70, new Point(w * 0.1, h * 0.95), maxDim * 0.65, w, h);
                DrawBlueGrid(dc, w, h);
                return;
        }
    }

    // Very faint cell grid used by the Nexus scene only.
    private static void DrawBlueGrid(DrawingContext dc, double w, double h)
    {
        // An alpha of 14 out of 255 keeps the grid lines barely visible.
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(14, 120, 150, 255)), 1);
        pen.Freeze();
        const double step = 32;
        // Lines start at 0 and step by 32 while still inside the control. For example, w = 100
        // gives lines at 0, 32, 64 and 96.
        for (double x = 0; x < w; x += step)
        {
            dc.DrawLine(pen, new Point(x, 0), new Point(x, h));
        }
        for (double y = 0; y < h; y += step)
        {
            dc.DrawLine(pen, new Point(0, y), new Point(w, y));
        }
    }
}
