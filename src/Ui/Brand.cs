namespace pelneNor.Ui;

/// <summary>The house surfaces and type: the few colours the window is built from, and its three fonts.</summary>
internal static class Brand
{
    /// <summary>The rail and the footer: a step darker than the content, so the editor reads as the place of work.</summary>
    internal static readonly Color Surface = Color.FromArgb(0x1A, 0x1B, 0x1E);

    /// <summary>The window and the editor.</summary>
    internal static readonly Color Content = Color.FromArgb(0x22, 0x23, 0x27);

    /// <summary>One-pixel lines and rims: visible on both surfaces without competing with text.</summary>
    internal static readonly Color Rule = Color.FromArgb(0x3A, 0x3C, 0x42);

    /// <summary>A hovered row or pill on the rail.</summary>
    internal static readonly Color PillHover = Color.FromArgb(0x27, 0x29, 0x2E);

    internal static readonly Font Ui = Make(9f, FontFamily.GenericSansSerif, "Segoe UI", "Noto Sans", "DejaVu Sans");

    internal static readonly Font Small = Make(8f, FontFamily.GenericSansSerif, "Segoe UI", "Noto Sans", "DejaVu Sans");

    /// <summary>For the key's fingerprint, whose characters must line up.</summary>
    internal static readonly Font Mono = Make(9f, FontFamily.GenericMonospace, "Cascadia Mono", "Consolas", "DejaVu Sans Mono", "Noto Sans Mono");

    /// <summary>
    /// The first family the machine has. Asked by name, GDI+ quietly substitutes a family it lacks,
    /// and under Mono that substitute is not monospaced - so the families are looked up first.
    /// </summary>
    private static Font Make(float size, FontFamily fallback, params string[] families)
    {
        // In the order of preference given, not the order the machine lists its families in.
        FontFamily family = families
            .Select(name => Installed.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(f => f is not null) ?? fallback;
        return new Font(family, size, FontStyle.Regular, GraphicsUnit.Point);
    }

    private static FontFamily[]? _installed;

    // Read once: listing the families walks every font file fontconfig knows.
    private static FontFamily[] Installed => _installed ??= FontFamily.Families;
}
