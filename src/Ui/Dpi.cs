using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace pelneNor.Ui;

/// <summary>Sizes in pixels, which depend on the scale: every size this window uses is a logical value at 96 DPI, turned into
/// device pixels for the scale its control is on.</summary>
internal static class Dpi
{
    internal const int Logical = 96;

    private const uint MonitorDefaultToNearest = 2;
    private const int MdtEffectiveDpi = 0;

    /// <summary>The system DPI the process was started at; fonts asked for at this scale are returned untouched.</summary>
    private static readonly int SystemDpi = (int)GetDpiForSystem();

    // The fonts resized for every scale they are met at, kept so a re-layout costs no allocation. Weakly keyed, so a font that
    // is no longer used takes its resized copies with it.
    private static readonly ConditionalWeakTable<Font, Dictionary<int, Font>> Fonts = new();

    internal static int Px(this Control c, int logical) => c.LogicalToDeviceUnits(logical);

    /// <summary>
    /// Unrounded, for strokes: 1.5 logical at 144 DPI gives 2.25.
    /// </summary>
    internal static float Px(this Control c, float logical) => logical * c.DeviceDpi / Logical;

    internal static Size Px(this Control c, Size logical) => c.LogicalToDeviceUnits(logical);

    internal static Padding Px(this Control c, Padding p)
    {
        return new(c.Px(p.Left), c.Px(p.Top), c.Px(p.Right), c.Px(p.Bottom));
    }

    /// <summary>The logical size behind a device one.</summary>
    internal static int ToLogical(this Control c, int device) => (int)Math.Round(device * Logical / (double)c.DeviceDpi);

    /// <summary>Where a line of the given width should be centred so that it lands on whole pixels: an odd width is centred on
    /// a pixel centre, an even one on a pixel edge.</summary>
    internal static float Centre(float mid, float size) => ((int)MathF.Round(size) & 1) == 1 ? MathF.Floor(mid) + 0.5f : MathF.Round(mid);

    /// <summary><paramref name="font" /> resized for the scale its control is on, reusing the resized instance while that scale holds.</summary>
    internal static Font Scaled(this Control c, Font font)
    {
        int target = c.DeviceDpi;

        // At the system scale the font is already the right size.
        if (target == SystemDpi)
        {
            return font;
        }

        // GetValue makes the per-font dictionary once. The lock is there because a Dictionary is
        // not safe for concurrent use.
        Dictionary<int, Font> byDpi = Fonts.GetValue(font, static _ => []);
        lock (byDpi)
        {
            // For example, a 9-point font with the system at 96 DPI becomes 13.5 points at 144.
            if (!byDpi.TryGetValue(target, out Font? resized))
            {
                // Rescaled from the system scale to the target one, keeping the font's own unit.
                resized = new(font.FontFamily, font.Size * target / SystemDpi, font.Style, font.Unit);
                byDpi[target] = resized;
            }

            return resized;
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    /// <summary>A system metric at an explicit scale rather than the system one.</summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point point, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    /// <summary>
    /// The metric at the DPI of the monitor the control is on.
    /// </summary>
    internal static int Metric(this Control c, int index)
    {
        return Metric(index, c.DeviceDpi);
    }

    internal static int Metric(int index, int dpi)
    {
        return GetSystemMetricsForDpi(index, (uint)dpi);
    }

    /// <summary>The effective DPI of the monitor nearest to <paramref name="screen" />, or the logical one when it cannot be read.</summary>
    internal static int OfMonitorAt(Point screen)
    {
        // Nonzero means failure. Nearest means a point off every monitor still finds one, and only
        // the horizontal DPI is used.
        if (GetDpiForMonitor(MonitorFromPoint(screen, MonitorDefaultToNearest), MdtEffectiveDpi, out uint dpiX, out _) != 0)
        {
            return Logical;
        }

        return (int)dpiX;
    }
}
