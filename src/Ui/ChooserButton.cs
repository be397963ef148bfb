using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace pelneNor.Ui;

/// <summary>A command button that opens a menu of choices. The chevron is what tells it apart from the other buttons. The
/// button owns no options, only how they are shown; the list is handed to it.</summary>
internal sealed class ChooserButton : PaintedButton
{
    /// <summary>Fills the menu before it opens.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Action<ContextMenuStrip>? Choices { get; set; }

    /// <summary>Whether anything is selected. When it is not, the caption is drawn in the quiet colour, so an empty button
    /// is not shown as a choice somebody has already made.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Empty { get; set; }

    /// <summary>Whether the menu opens upwards, for buttons that sit near the bottom edge.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool OpensUp { get; set; }

    /// <summary>The width that keeps the whole caption showing, rather than truncating it.</summary>
    internal int FitWidth => TextRenderer.MeasureText(Text, Font).Width
                             + Dpi.Px(this, 8) * 3 + Dpi.Px(this, 12) + Dpi.Px(this, 4);

    /// <summary>
    /// Click handlers run before the menu opens. Without Choices the button acts as a plain button
    /// and opens nothing.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Choices is not { } choices)
        {
            return;
        }

        // A new menu is built and filled on every click, so it always lists the choices as they
        // stand at that moment.
        DarkMenu.Strip menu = DarkMenu.Create();
        choices(menu);

        // The same ticks the context menu shows, and in the same place.
        menu.ShowCheckMargin = true;

        // Disposed a turn later rather than inside Closed: the click that chose an item is still being handled.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);

        if (OpensUp)
        {
            // With AboveRight the menu's bottom edge sits at this point, 2 logical pixels above
            // the button's top.
            menu.Open(this, new(0, -Dpi.Px(this, 2)), ToolStripDropDownDirection.AboveRight);
        }
        else
        {
            menu.Open(this, new(0, Height + Dpi.Px(this, 2)));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The control's own Backdrop wins, then the parent's colour, then the brand surface when
        // there is no parent.
        Color surface = Backdrop ?? Parent?.BackColor ?? Brand.Surface;
        g.Clear(surface);
        // One pixel narrower and shorter, so the right and bottom strokes of the pen fall inside
        // the control.
        Rectangle box = new(0, 0, Width - 1, Height - 1);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Rounding.Path(box, Dpi.Px(this, 4)))
        using (SolidBrush fill = new(Enabled ? Theme.Field : surface))
        using (Pen edge = new(Focused && ShowFocusCues ? Theme.Lit(Theme.Highlight, surface) : Brand.Rule))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }

        // The caption gets Width - 3 * pad - chev: pad on the left, two pads and the chevron on
        // the right. At 96 DPI a 100-pixel button leaves 100 - 24 - 12 = 64 pixels of text.
        int chev = Dpi.Px(this, 12);
        int pad = Dpi.Px(this, 8);
        Glyphs.Chevron(g, new(Width - pad - chev, (Height - chev) / 2, chev, chev), Theme.Passive, this.DeviceDpi);

        // EndEllipsis, so a caption too long for the button is visibly cut short. Locale.Flow mirrors the caption on a system reading right to left.
        TextRenderer.DrawText(g, Text, Font,
            new Rectangle(pad, 0, Width - pad * 3 - chev, Height),
            Empty || !Enabled ? Theme.Passive : Theme.OnField,
            App.Locale.Flow(TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix, Text));
    }
}
