using System.Windows.Media;

namespace PDoomTray.UI;

/// <summary>
/// Charting colors for the light and dark theme. The trace is ONE color — the color of agreement —
/// and every band is that hue at a fraction of its opacity. No gradients, no per-source colors: the
/// story is *convergence*.
/// </summary>
public sealed record ChartPalette(
    Brush Surface, Brush Line, Brush Band, Brush Up, Brush Down, Brush Grid,
    Brush Crosshair, Brush TextPrimary, Brush TextMuted, Brush TooltipBg)
{
    /// <summary>
    /// The dark theme uses the same hue for Line and Down, and Band is that hue at reduced opacity.
    /// This keeps the chart to one colour apart from Up.
    /// </summary>
    public static ChartPalette For(bool dark) => dark
        ? new(B("#2b2b2b"), B("#3987e5"), B("#3987e5", .14), B("#e66767"), B("#3987e5"), B("#3d3d3a"), B("#6b6a64"), B("#f0efec"), B("#c3c2b7"), B("#323232"))
        : new(B("#ffffff"), B("#2a78d6"), B("#2a78d6", .10), B("#e34948"), B("#2a78d6"), B("#e8e7e3"), B("#b5b4ae"), B("#0b0b0b"), B("#52514e"), B("#ffffff"));

    public static SolidColorBrush B(string hex, double opacity = 1)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Opacity must be set before Freeze, because a frozen brush cannot be modified afterwards.
        b.Opacity = opacity;
        // Freezing makes the shared static brushes immutable, so they can be used from any thread.
        b.Freeze();
        return b;
    }
}
