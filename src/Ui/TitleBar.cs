using System.Drawing.Drawing2D;
using pelneNor.App;

namespace pelneNor.Ui;

/// <summary>
/// The window's own caption, drawn in place of the system one: the icon, the name, the state mark, then at
/// the right what there is to say about updates, the menu button and the close button.
/// </summary>
/// <remarks>
/// The buttons are parts of this one control rather than child controls: a press on a part is kept here
/// (its MouseDown is not raised), so the window's caption drag never starts from a button, while a press
/// anywhere else reaches <see cref="BorderlessForm" /> and moves the window.
/// </remarks>
internal sealed class TitleBar : Control
{
    private const string AppName = AppInfo.Name;

    private enum Part
    {
        None,
        Update,
        Menu,
        Close,
    }

    private readonly Icon _icon;
    private readonly System.Windows.Forms.Timer _flash = new() { Interval = 3000 };
    private Icon? _mark;
    private bool _menuOpen;
    private Part _hover;
    private Part _pressed;

    // What the update slot knows, kept rather than its text, so a change of language says it again.
    private string? _ready;
    private bool _checking;
    private string? _downloading;
    private bool _upToDate;

    internal TitleBar(Icon icon)
    {
        _icon = icon;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Surface;
        _flash.Tick += (_, _) =>
        {
            _flash.Stop();
            _upToDate = false;
            Invalidate();
        };
        Locale.Changed += OnLanguage;
    }

    /// <summary>The update slot was clicked while it offers an update to install.</summary>
    internal event Action? UpdateRequested;

    /// <summary>The menu button was clicked; its bounds in the bar, to open the menu under.</summary>
    internal event Action<Rectangle>? MenuRequested;

    internal event Action? CloseRequested;

    /// <summary>The small icon after the name that tells how the tunnels are. The caller owns it.</summary>
    internal void SetMark(Icon mark)
    {
        if (ReferenceEquals(mark, _mark))
        {
            return;
        }

        _mark = mark;
        Invalidate();
    }

    /// <summary>The menu button stays pressed while its menu is open, so it reads as what the menu hangs from.</summary>
    internal void SetMenuOpen(bool open)
    {
        _menuOpen = open;
        Invalidate();
    }

    /// <summary>An update that can be installed, or null.</summary>
    internal void SetUpdateReady(string? version)
    {
        _ready = string.IsNullOrEmpty(version) ? null : version;
        Invalidate();
    }

    internal void SetChecking(bool checking, string? downloading)
    {
        // A new check makes an earlier "up to date" stale: it is not said over what the check finds.
        if (checking && !_checking)
        {
            _flash.Stop();
            _upToDate = false;
        }

        _checking = checking;
        _downloading = string.IsNullOrEmpty(downloading) ? null : downloading;
        Invalidate();
    }

    /// <summary>Says that the check found nothing, for a few seconds: a check the user asked for must
    /// be seen to have ended.</summary>
    internal void FlashUpToDate()
    {
        _upToDate = true;
        _flash.Stop();
        _flash.Start();
        Invalidate();
    }

    /// <summary>In the order the tray menu says it: a download over a running check, both over an update
    /// ready to install.</summary>
    private string? SlotText =>
        _downloading is not null ? Locale.T("Downloading v{version}…", ("version", _downloading))
        : _checking ? Locale.T("Checking for updates…")
        : _ready is not null ? Locale.T("Update to v{version}", ("version", _ready))
        : _upToDate ? Locale.T("Up to date")
        : null;

    private bool SlotClickable => _downloading is null && !_checking && _ready is not null;

    private void OnLanguage()
    {
        // Locale.Changed is static and may fire for a bar that is already gone.
        if (IsDisposed)
        {
            return;
        }

        Invalidate();
    }

    // ---- Where things are.

    private Rectangle CloseBox => new(Width - Dpi.Px(this, 46), 0, Dpi.Px(this, 46), Height - 1);

    private Rectangle MenuBox
    {
        get
        {
            Rectangle close = CloseBox;
            return new(close.Left - Dpi.Px(this, 42), 0, Dpi.Px(this, 42), Height - 1);
        }
    }

    private Rectangle IconBox
    {
        get
        {
            int side = Dpi.Px(this, 16);
            return new(Dpi.Px(this, 12), (Height - side) / 2, side, side);
        }
    }

    private Rectangle NameBox
    {
        get
        {
            int x = IconBox.Right + Dpi.Px(this, 8);
            return new(x, 0, TextRenderer.MeasureText(AppName, Font).Width, Height - 1);
        }
    }

    private Rectangle MarkBox
    {
        get
        {
            int side = Dpi.Px(this, 10);
            return new(NameBox.Right + Dpi.Px(this, 4), (Height - side) / 2, side, side);
        }
    }

    /// <summary>The update pill, left of the menu button; empty while there is nothing to say. It gives way
    /// to the name rather than covering it.</summary>
    private Rectangle SlotBox
    {
        get
        {
            string? text = SlotText;
            if (text is null)
            {
                return Rectangle.Empty;
            }

            int right = MenuBox.Left - Dpi.Px(this, 8);
            int left = Math.Max(MarkBox.Right + Dpi.Px(this, 12), right - TextRenderer.MeasureText(text, Font).Width - Dpi.Px(this, 12) * 2);
            int height = Math.Min(Dpi.Px(this, 24), Height - 2);
            return right - left < Dpi.Px(this, 24) ? Rectangle.Empty : new(left, (Height - height) / 2, right - left, height);
        }
    }

    private Part At(Point p) =>
        CloseBox.Contains(p) ? Part.Close
        : MenuBox.Contains(p) ? Part.Menu
        : SlotBox.Contains(p) ? Part.Update
        : Part.None;

    // ---- The mouse.

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Part part = At(e.Location);
        if (part == _hover)
        {
            return;
        }

        _hover = part;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = Part.None;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Part part = e.Button == MouseButtons.Left ? At(e.Location) : Part.None;
        // A status that cannot be clicked is caption like the rest: the window can be moved by it.
        if (part == Part.None || part == Part.Update && !SlotClickable)
        {
            base.OnMouseDown(e);
            return;
        }

        // Not passed on: a press on a button must not also grab the window.
        _pressed = part;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Part pressed = _pressed;
        _pressed = Part.None;
        if (pressed == Part.None)
        {
            return;
        }

        Invalidate();
        // Released elsewhere is a press taken back.
        if (At(e.Location) != pressed)
        {
            return;
        }

        switch (pressed)
        {
            case Part.Update when SlotClickable:
                UpdateRequested?.Invoke();
                break;
            case Part.Menu:
                MenuRequested?.Invoke(MenuBox);
                break;
            case Part.Close:
                CloseRequested?.Invoke();
                break;
        }
    }

    // ---- Drawing.

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Brand.Surface);
        using (Pen rule = new(Brand.Rule))
        {
            g.DrawLine(rule, 0, Height - 1, Width, Height - 1);
        }

        g.DrawIcon(_icon, IconBox);
        TextRenderer.DrawText(g, AppName, Font, NameBox, Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        if (_mark is not null)
        {
            g.DrawIcon(_mark, MarkBox);
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        PaintSlot(g);
        PaintMenu(g);
        PaintClose(g);
    }

    private void PaintSlot(Graphics g)
    {
        string? text = SlotText;
        Rectangle box = SlotBox;
        if (text is null || box.IsEmpty)
        {
            return;
        }

        // Ready to install, it is a primary button; anything else is a note in a quiet pill.
        bool live = SlotClickable;
        Color fill = live ? Theme.Highlight : Brand.Surface;
        if (live && _pressed == Part.Update)
        {
            fill = Theme.Shade(fill, 0.18);
        }
        else if (live && _hover == Part.Update)
        {
            fill = Theme.Deepen(fill);
        }

        using (GraphicsPath path = Rounding.Path(box, box.Height / 2))
        using (SolidBrush brush = new(fill))
        using (Pen rim = new(live ? fill : Brand.Rule))
        {
            g.FillPath(brush, path);
            g.DrawPath(rim, path);
        }

        Color ink = live ? Theme.Readable(Color.White, fill) : Theme.Readable(Theme.Passive, fill);
        TextRenderer.DrawText(g, text, Font, Rectangle.Inflate(box, -Dpi.Px(this, 8), 0), ink,
            Locale.Flow(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                        | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix, text));
    }

    private void PaintMenu(Graphics g)
    {
        Rectangle box = MenuBox;
        Rectangle pill = Rectangle.Inflate(box, -Dpi.Px(this, 5), -Dpi.Px(this, 5));
        Color? fill = _menuOpen || _pressed == Part.Menu ? Theme.Field
            : _hover == Part.Menu ? Brand.PillHover
            : null;
        if (fill is { } f)
        {
            using GraphicsPath path = Rounding.Path(pill, Dpi.Px(this, 4));
            using SolidBrush brush = new(f);
            g.FillPath(brush, path);
        }

        Glyphs.Menu(g, Centred(box, Dpi.Px(this, 16)), Theme.Text, this.DeviceDpi);
    }

    private void PaintClose(Graphics g)
    {
        Rectangle box = CloseBox;
        bool hot = _hover == Part.Close || _pressed == Part.Close;
        if (hot)
        {
            using SolidBrush brush = new(_pressed == Part.Close ? Theme.Shade(Theme.Stop, 0.18) : Theme.Stop);
            g.FillRectangle(brush, box);
        }

        Glyphs.Close(g, Centred(box, Dpi.Px(this, 16)), hot ? Color.White : Theme.Text, this.DeviceDpi);
    }

    private static Rectangle Centred(Rectangle box, int side) =>
        new(box.Left + (box.Width - side) / 2, box.Top + (box.Height - side) / 2, side, side);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Static event: without this a closed window's bar would stay alive and keep being called.
            Locale.Changed -= OnLanguage;
            _flash.Dispose();
        }

        base.Dispose(disposing);
    }
}
