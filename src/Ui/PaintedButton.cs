using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace pelneNor.Ui;

/// <summary>
/// A rounded button drawn in the house colours. The stock button is drawn by the system, in its colours,
/// and would stand out of the dark window; this one is painted whole.
/// </summary>
internal class PaintedButton : Control
{
    internal enum Look
    {
        /// <summary>The accent fill: the one action the eye should land on.</summary>
        Primary,

        /// <summary>A field-coloured pill with a rim: every other action.</summary>
        Secondary,
    }

    private Look _style = Look.Secondary;
    private Color? _ink;
    private Color? _backdrop;
    private bool _hover;
    private bool _pressed;

    internal PaintedButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Look Style
    {
        get => _style;
        set { _style = value; Invalidate(); }
    }

    /// <summary>The caption's colour, where it must say more than the look does (a destructive press). It is
    /// still moved until it reads on the fill.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Color? Ink
    {
        get => _ink;
        set { _ink = value; Invalidate(); }
    }

    /// <summary>What shows behind the rounded corners, when the button sits on something other than its
    /// parent's colour (a footer panel, a banner).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Color? Backdrop
    {
        get => _backdrop;
        set { _backdrop = value; Invalidate(); }
    }

    /// <summary>The caption plus its padding, and never so narrow that a short word makes a stub.</summary>
    internal int PreferredWidth =>
        Math.Max(Dpi.Px(this, 64), TextRenderer.MeasureText(Text, Font).Width + Dpi.Px(this, 14) * 2);

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        _pressed = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Cleared before the base raises Click, so a handler that repaints at once (a busy caption)
        // does not draw the button still held down.
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    /// <summary>Enter and Space press it, as they do a stock button, so the window works without a mouse.</summary>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode is Keys.Enter or Keys.Space && Enabled)
        {
            e.Handled = true;
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color surface = Backdrop ?? Parent?.BackColor ?? Brand.Content;
        g.Clear(surface);

        Color fill = !Enabled ? surface : Style == Look.Primary ? Theme.Highlight : Theme.Field;
        if (Enabled && _pressed && _hover)
        {
            fill = Theme.Shade(fill, 0.18);
        }
        else if (Enabled && (_hover || _pressed))
        {
            fill = Theme.Deepen(fill);
        }

        // The focus cue wins over the look's own rim: it is the only sign of where the keyboard is.
        Color rim = Focused && ShowFocusCues ? Theme.Lit(Theme.Highlight, surface)
            : Style == Look.Primary && Enabled ? fill
            : Brand.Rule;

        // One pixel narrower and shorter, so the rim's right and bottom strokes fall inside the control.
        Rectangle box = new(0, 0, Width - 1, Height - 1);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Rounding.Path(box, Dpi.Px(this, 4)))
        using (SolidBrush brush = new(fill))
        using (Pen edge = new(rim))
        {
            g.FillPath(brush, path);
            g.DrawPath(edge, path);
        }

        Color ink = Enabled
            ? Theme.Readable(Ink ?? (Style == Look.Primary ? Color.White : Theme.OnField), fill)
            : Theme.Passive;
        int pad = Dpi.Px(this, 8);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(pad, 0, Math.Max(0, Width - pad * 2), Height), ink,
            App.Locale.Flow(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix, Text));
    }
}
