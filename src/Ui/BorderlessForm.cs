namespace pelneNor.Ui;

/// <summary>
/// A window without the system's frame, so the whole of it can be dark; it draws its own one-pixel rim
/// and is moved by its caption, which the derived window says where is.
/// </summary>
/// <remarks>
/// The move is done here, from the mouse, rather than by answering WM_NCHITTEST with HTCAPTION: Mono's
/// WinForms never asks that question, and the caption is covered by child controls (the title bar), whose
/// presses would not reach the form anyway. So every child's mouse is watched too.
/// </remarks>
internal class BorderlessForm : Form
{
    private bool _dragging;
    private Point _grabbedAt;
    private Point _startedAt;

    internal BorderlessForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        // The rim is drawn in the padding, so docked children never cover it.
        Padding = new Padding(1);
        ControlAdded += (_, e) => Watch(e.Control);
        ControlRemoved += (_, e) => Unwatch(e.Control);
    }

    /// <summary>True once the window has been on screen: from then on its size is the user's, not the one it
    /// was built with.</summary>
    protected bool HasBeenShown { get; private set; }

    /// <summary>Puts the sizes on the window's scale. The derived window calls it when it is built.</summary>
    protected virtual void ApplySizes()
    {
    }

    /// <summary>Whether a press at <paramref name="clientPoint" /> (in this form's client coordinates) grabs
    /// the window to move it.</summary>
    protected virtual bool IsCaptionAt(Point clientPoint) => false;

    protected override void OnShown(EventArgs e)
    {
        HasBeenShown = true;
        base.OnShown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen rim = new(Brand.Rule);
        e.Graphics.DrawRectangle(rim, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Pressed(this, e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Dragged();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }

    /// <summary>Watches a child and everything it will hold: a control added later under the caption must
    /// move the window as well.</summary>
    private void Watch(Control control)
    {
        control.MouseDown += ChildPressed;
        control.MouseMove += ChildDragged;
        control.MouseUp += ChildReleased;
        control.ControlAdded += ChildAdded;
        control.ControlRemoved += ChildRemoved;
        foreach (Control child in control.Controls)
        {
            Watch(child);
        }
    }

    private void Unwatch(Control control)
    {
        control.MouseDown -= ChildPressed;
        control.MouseMove -= ChildDragged;
        control.MouseUp -= ChildReleased;
        control.ControlAdded -= ChildAdded;
        control.ControlRemoved -= ChildRemoved;
        foreach (Control child in control.Controls)
        {
            Unwatch(child);
        }
    }

    private void ChildAdded(object? sender, ControlEventArgs e) => Watch(e.Control);

    private void ChildRemoved(object? sender, ControlEventArgs e) => Unwatch(e.Control);

    private void ChildPressed(object? sender, MouseEventArgs e) => Pressed((Control)sender!, e);

    private void ChildDragged(object? sender, MouseEventArgs e) => Dragged();

    private void ChildReleased(object? sender, MouseEventArgs e) => _dragging = false;

    private void Pressed(Control source, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || WindowState != FormWindowState.Normal)
        {
            return;
        }

        Point client = source == this ? e.Location : PointToClient(source.PointToScreen(e.Location));
        if (!IsCaptionAt(client))
        {
            return;
        }

        _dragging = true;
        _grabbedAt = MousePosition;
        _startedAt = Location;
    }

    /// <summary>
    /// Moves by how far the pointer has gone on the screen since the press. The pointer's place in the
    /// control would not do: the control moves with the window, so that place hardly changes.
    /// </summary>
    private void Dragged()
    {
        if (!_dragging)
        {
            return;
        }

        // A release missed (outside the window, or the capture taken away) ends the drag at the next move.
        if ((MouseButtons & MouseButtons.Left) == 0)
        {
            _dragging = false;
            return;
        }

        Point now = MousePosition;
        Location = new Point(_startedAt.X + now.X - _grabbedAt.X, _startedAt.Y + now.Y - _grabbedAt.Y);
    }
}
