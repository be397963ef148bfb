namespace pelneNor.Ui;

/// <summary>
/// The colours that carry meaning - fields, text, the accent, the stop colour - and the few rules for
/// deriving one colour from another, so a colour put on a different surface still reads there.
/// </summary>
internal static class Theme
{
    /// <summary>Text boxes, menus, secondary buttons, the selected row.</summary>
    internal static readonly Color Field = Color.FromArgb(0x2E, 0x30, 0x35);

    /// <summary>Text on <see cref="Field" />.</summary>
    internal static readonly Color OnField = Color.FromArgb(0xEC, 0xEC, 0xEE);

    /// <summary>Text on the window's own surfaces.</summary>
    internal static readonly Color Text = Color.FromArgb(0xE4, 0xE5, 0xE8);

    /// <summary>Captions, notes, whatever is said but not asked to be read first.</summary>
    internal static readonly Color Passive = Color.FromArgb(0x9C, 0xA0, 0xA8);

    /// <summary>The accent. Dark enough that white reads on it, so a primary button can carry a white caption.</summary>
    internal static readonly Color Highlight = Color.FromArgb(0x2D, 0x6F, 0xC4);

    /// <summary>Errors, a failed tunnel, a destructive press.</summary>
    internal static readonly Color Stop = Color.FromArgb(0xE0, 0x4F, 0x4F);

    // WCAG's ratios: 3 for a mark that has to be seen (a rim, a tick), 4.5 for text.
    private const double SeenRatio = 3.0;
    private const double ReadRatio = 4.5;

    /// <summary>The accent moved until it stands out on <paramref name="on" />: the accent as-is is too dark to
    /// see as a rim on a field.</summary>
    internal static Color Lit(Color ink, Color on) => Towards(ink, on, SeenRatio);

    /// <summary><paramref name="ink" /> moved until text in it reads on <paramref name="on" />.</summary>
    internal static Color Readable(Color ink, Color on) => Towards(ink, on, ReadRatio);

    /// <summary>The hover shade of a surface: lighter on a dark one, where darker would not show, darker on a light one.</summary>
    internal static Color Deepen(Color surface) =>
        Luminance(surface) < 0.2 ? Mix(surface, Color.White, 0.08) : Shade(surface, 0.1);

    /// <summary><paramref name="color" /> moved toward black by <paramref name="amount" /> (0 leaves it, 1 is black).</summary>
    internal static Color Shade(Color color, double amount) => Mix(color, Color.Black, amount);

    /// <summary>
    /// Steps <paramref name="ink" /> toward white or black - whichever end reads better on the surface -
    /// until the contrast is reached, so the colour keeps as much of its hue as the surface allows.
    /// </summary>
    private static Color Towards(Color ink, Color on, double ratio)
    {
        Color end = Contrast(Color.White, on) >= Contrast(Color.Black, on) ? Color.White : Color.Black;
        Color moved = ink;
        for (int step = 1; step <= 20 && Contrast(moved, on) < ratio; step++)
        {
            moved = Mix(ink, end, step / 20.0);
        }

        return moved;
    }

    private static Color Mix(Color from, Color to, double amount)
    {
        amount = Math.Max(0, Math.Min(1, amount));
        int Channel(int a, int b) => (int)Math.Round(a + (b - a) * amount);
        return Color.FromArgb(from.A, Channel(from.R, to.R), Channel(from.G, to.G), Channel(from.B, to.B));
    }

    private static double Contrast(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    // The relative luminance of sRGB, as the contrast ratio is defined on.
    private static double Luminance(Color c)
    {
        static double Linear(int channel)
        {
            double v = channel / 255.0;
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
    }
}
