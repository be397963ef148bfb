namespace pelneNor.Ui;

/// <summary>The <seealso cref="ToolTip" /> drawn dark, because the stock one is drawn in system colours and stood out from
/// the themed window. Owner-drawn in the shape of the menu and the buttons: field surface with a shaded edge.</summary>
internal sealed class DarkTip : ToolTip
{
    private static readonly TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                                                    | TextFormatFlags.Left | TextFormatFlags.NoPadding;

    /// <summary>
    /// A single base font, rescaled for each owner's DPI when measured and drawn.
    /// </summary>
    private static readonly Font TipFont = SystemFonts.DefaultFont;

    private const int PadX = 8;
    private const int PadY = 5;

    /// <summary>
    /// OnPopup prefers this over GetToolTip, because a tip shown through ShowAt need not be
    /// registered for the control.
    /// </summary>
    private string? _shown;

    internal DarkTip()
    {
        OwnerDraw = true;
        Popup += OnPopup;
        Draw += OnDraw;
    }

    /// <summary>The size the tip needs at the scale of the control it belongs to.</summary>
    internal static Size Measure(string text, Control owner)
    {
        // The unbounded size together with SingleLine keeps the text from wrapping, so the width
        // is the whole line.
        Size measured = TextRenderer.MeasureText(text, owner.Scaled(TipFont), new(int.MaxValue, int.MaxValue),
                                              App.Locale.Flow(Flags, text));
        // At 96 DPI a 100×15 text gives a 116×25 tip.
        return new(measured.Width + Dpi.Px(owner, PadX) * 2, measured.Height + Dpi.Px(owner, PadY) * 2);
    }

    /// <summary>Shows <paramref name="text" /> at a point relative to <paramref name="owner" />.</summary>
    internal void ShowAt(string text, Control owner, int x, int y, int duration)
    {
        _shown = text;
        Show(text, owner, x, y, duration);
    }

    /// <summary>Takes the tip down and forgets the text it was showing.</summary>
    internal void HideFor(Control owner)
    {
        _shown = null;
        Hide(owner);
    }

    private void OnPopup(object? sender, PopupEventArgs e)
    {
        string? text = _shown ?? GetToolTip(e.AssociatedControl!);
        // The text is for the one tip it was shown with, which may have timed out by itself.
        _shown = null;
        // With no text or no control, the size the ToolTip worked out is kept.
        if (!string.IsNullOrEmpty(text) && e.AssociatedControl is { } owner)
        {
            e.ToolTipSize = Measure(text, owner);
        }
    }

    private static void OnDraw(object? sender, DrawToolTipEventArgs e)
    {
        Graphics g = e.Graphics;
        using (SolidBrush fill = new(Theme.Field))
        {
            g.FillRectangle(fill, e.Bounds);
        }

        using (Pen edge = new(Theme.Shade(Theme.Field, 0.45)))
        {
            // One pixel less on each axis, so the right and bottom strokes land inside the tip.
            g.DrawRectangle(edge, new(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1));
        }

        Control? owner = e.AssociatedControl;
        Font font = owner?.Scaled(TipFont) ?? TipFont;
        Rectangle bounds = e.Bounds;
        // With no control, the logical padding is used unscaled.
        int padX = owner is null ? PadX : Dpi.Px(owner, PadX);
        int padY = owner is null ? PadY : Dpi.Px(owner, PadY);

        // The negative inflate removes the same padding Measure added, so the text fits the
        // measured size.
        TextRenderer.DrawText(g, e.ToolTipText, font, Rectangle.Inflate(bounds, -padX, -padY), Theme.OnField,
                              App.Locale.Flow(Flags, e.ToolTipText));
    }
}
