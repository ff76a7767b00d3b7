using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ralraRia.Views;

/// <summary>
/// Living orb: many concentric rings of dots, each ring wobbling its radius with
/// two overlapping sine waves at different speeds/phases.
/// Drawn in code-behind, driven by a DispatcherTimer.
/// </summary>
public class DalbedexOrbControl : FrameworkElement
{
    private const int RingCount = 14;
    // Many outline points per ring keeps the wobbled path smooth
    private const int Segments = 72;

    private readonly DispatcherTimer _timer;
    private double _phase;
    /// <summary>
    /// Ring brushes are built only when the accent changes, not on every 33 ms frame.
    /// </summary>
    private SolidColorBrush[]? _cachedBrushes;
    private Color _lastAccentColor;

    /// <summary>When true, the orb animates faster (shows an active state).</summary>
    public bool IsConnected { get; set; }

    public Color AccentColor { get; set; } = Color.FromRgb(122, 176, 255);

    public DalbedexOrbControl()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) }; // ~30 FPS
        _timer.Tick += (s, e) =>
        {
            // The phase grows without bound; it is only used inside Sin, so growth does not change
            // the look, only precision after very long runs.
            _phase += IsConnected ? 0.055 : 0.018;
            InvalidateVisual();
        };
        // The timer runs only while the control is loaded and visible, so a hidden orb costs
        // nothing.
        Loaded += (s, e) => _timer.Start();
        Unloaded += (s, e) => _timer.Stop();
        IsVisibleChanged += (s, e) =>
        {
            if (IsVisible)
            {
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double w = ActualWidth;
        double h = ActualHeight;
        // Under 10 px the dots (up to 2.6 px across) would overlap into a blob.
        if (w <= 10 || h <= 10)
        {
            return;
        }
        double cx = w / 2;
        double cy = h / 2;
        double baseR = Math.Min(w, h) / 2;

        // The brush cache is rebuilt only when AccentColor has changed since the last render.
        if (_cachedBrushes == null || _lastAccentColor != AccentColor)
        {
            _lastAccentColor = AccentColor;
            _cachedBrushes = new SolidColorBrush[RingCount];
            for (int r = 0; r < RingCount; r++)
            {
                double depth = r / (RingCount - 1.0);
                var brush = new SolidColorBrush(Color.FromArgb(
                    (byte)Math.Max(20, Math.Min(240, (1.0 - depth * 0.55) * 240)),
                    AccentColor.R, AccentColor.G, AccentColor.B));
                brush.Freeze();
                _cachedBrushes[r] = brush;
            }
        }

        // ── Build concentric rings, smallest first
        for (int i = 0; i < RingCount; i++)
        {
            double depth = i / (RingCount - 1.0);          // 0 inner -> 1 outer
            // Both wobble waves at full strength add 11%, so the outer ring reaches up to 0.96R *
            // 1.11 ≈ 1.07R and can go past the control edge.
            double baseRadius = baseR * (0.50 + 0.46 * depth); // 0.50R (inner) -> 0.96R (outer)
            double dotSize = 1.5 + 1.1 * (1 - depth);

            // Each ring uses its own brush for a soft radial falloff
            // rather than one flat colour across the full diameter.
            Brush brush = _cachedBrushes[i];

            for (int s = 0; s < Segments; s++)
            {
                double angle = 2 * Math.PI * s / Segments;
                // Waves with 3 and 5 lobes run in opposite directions at different speeds, and the
                // per-ring phase offset keeps the rings from moving in step.
                double wobble = 1.0
                    + 0.070 * Math.Sin(3 * angle + _phase + i * 0.35)
                    + 0.040 * Math.Sin(5 * angle - _phase * 1.4 + i * 0.2);
                double r = baseRadius * wobble;
                double px = cx + r * Math.Cos(angle);
                double py = cy + r * Math.Sin(angle);

                dc.DrawEllipse(brush, null, new Point(px, py), dotSize, dotSize);
            }
        }
    }
}
