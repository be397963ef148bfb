/*
 * Hosts a borderless TextBox inset inside a custom-painted control: the box does the editing while
 * the rim colour shows focus and validity. Text, Placeholder and the Edited event pass through to
 * the inner box, and clicking the padding moves focus into it.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace pelneNor.Ui;

// A shaded text box (light holding field, dark text) with a 1px rim. Draws no caption — the form does.
internal sealed class Field : Control {
  bool _invalid;

  internal Field(string placeholder) {
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    BackColor = Theme.Field;
    Box = new() { BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.OnField, PlaceholderText = placeholder };
    Box.Font = Dpi.Scaled(Box, Brand.Ui);
    // Focus changes repaint the control so the rim follows focus.
    Box.GotFocus += (_, _) => Invalidate();
    Box.LostFocus += (_, _) => Invalidate();
    // Fires for every change, including changes made through the Text setter.
    Box.TextChanged += (_, _) => Edited?.Invoke();
    Controls.Add(Box);
  }

  internal TextBox Box { get; }

  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  internal string Placeholder { get => Box.PlaceholderText; set => Box.PlaceholderText = value; }

  internal event Action? Edited;

  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  internal bool Invalid { get => _invalid; set { _invalid = value; Invalidate(); } }

  /// <summary>
  /// Setting null stores an empty string.
  /// </summary>
  public override string Text { get => Box.Text; set => Box.Text = value ?? ""; }

  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    var pad = Dpi.Px(this, 8);
    // Keeps an 8px horizontal inset and centres the box vertically. Width is floored at 0 for very
    // narrow controls.
    Box.SetBounds(pad, (Height - Box.Height) / 2, Math.Max(0, Width - (pad * 2)), Box.Height);
  }

  protected override void OnClick(EventArgs e) {
    base.OnClick(e);
    Box.Focus();
  }

  protected override void OnPaint(PaintEventArgs e) {
    var g = e.Graphics;
    g.Clear(Theme.Field);
    // An invalid field shows the stop colour even while focused. Focus shows the highlight, and
    // otherwise the plain rule colour is used.
    using var rim = new Pen(Invalid ? Theme.Stop : Box.Focused ? Theme.Lit(Theme.Highlight, Theme.Field) : Brand.Rule);
    // Subtracting 1 keeps the 1px rim inside the client area.
    g.DrawRectangle(rim, 0, 0, Width - 1, Height - 1);
  }
}
