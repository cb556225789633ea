using System.Drawing;
using System.Drawing.Drawing2D;
using PDoomTray.Core;

namespace PDoomTray.UI;

// Renders the taskbar number from two-digit reference geometry, so every
// reading of the same magnitude (70, 70.3, 70.37) prints at exactly the same
// size and position, and the digits can never bleed past the icon edge the
// way font metrics let a real wide digit do.

internal static class TrayIconRenderer
{
    /// <summary>
    /// Labels never exceed two characters. 99.5 and above show "99". Math.Round rounds halves to
    /// even: 70.5 gives "70", 71.5 gives "72".
    /// </summary>
    public static string Label(double? pct) => pct switch
    {
        null => "–",
        < 1 => "<1",
        >= 99.5 => "99",
        _ => Math.Round(pct.Value).ToString("0")
    };

    // darkTaskbar picks the fill colour; null asks what theme the taskbar is showing.
    public static Icon Render(double? pct, int size, bool? darkTaskbar = null)
    {
        using var bmp = RenderBitmap(pct, size, darkTaskbar);
        var hIcon = bmp.GetHicon();
        // FromHandle does not own the handle, so the clone copies the icon before the HICON is
        // destroyed.
        try { return (Icon)System.Drawing.Icon.FromHandle(hIcon).Clone(); }
        finally { Native.DestroyIcon(hIcon); }
    }

    public static Bitmap RenderBitmap(double? pct, int size, bool? darkTaskbar = null)
    {
        // Sizes below 16 px are raised to 16.
        size = Math.Max(16, size);
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);

        // The taskbar is light or dark independently of the app theme, so the
        // fill must track what it is drawn on, not our own setting.
        using var brush = new SolidBrush((darkTaskbar ?? Native.IsTaskbarDark()) ? Color.White : Color.FromArgb(24, 24, 24));
        using var family = new FontFamily("Segoe UI");
        using var glyphs = Glyphs(Label(pct), family);
        using var reference = Glyphs("88", family);
        var refBounds = reference.GetBounds();
        // The scale is fitted to "88" at 98% of the width and 80% of the height, so every
        // two-digit label gets the same size.
        var scale = Math.Min(size * 0.98f / refBounds.Width, size * 0.80f / refBounds.Height);
        var bounds = glyphs.GetBounds();
        // A label wider than the reference, such as "<1", is shrunk further so it stays inside the
        // icon.
        scale = Math.Min(scale, size * 0.98f / bounds.Width);
        using var m = new Matrix();
        // Horizontal centring uses the label's own bounds and vertical centring uses the
        // reference, so all labels share one baseline.
        m.Translate(-(bounds.X + bounds.Width / 2f), -(refBounds.Y + refBounds.Height / 2f), MatrixOrder.Append);
        m.Scale(scale, scale, MatrixOrder.Append);
        m.Translate(size / 2f, size / 2f, MatrixOrder.Append);
        glyphs.Transform(m);
        g.FillPath(brush, glyphs);
        return bmp;
    }

    private static GraphicsPath Glyphs(string text, FontFamily family)
    {
        var path = new GraphicsPath();
        // The em size of 100 is arbitrary, since the path is rescaled afterwards.
        path.AddString(text, family, (int)FontStyle.Bold, 100f, PointF.Empty, StringFormat.GenericTypographic);
        return path;
    }
}
