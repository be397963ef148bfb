/*
 * Draws and hit-tests a scrollable column of entry rows followed by an add pill, and reports
 * clicks through the Selected and AddPressed events. The host pushes rows and the selected id
 * through Show. The control never changes its own selection, so a clicked row shows as selected
 * only after the host calls Show again. The scroll offset is kept in logical units and converted
 * to pixels wherever bounds are computed, so layout follows the control's DPI. A one-second timer
 * compares freshly computed notes with those last painted and repaints only when one differs.
 */
using System.Drawing.Drawing2D;
using pelneNor.App;

namespace pelneNor.Ui;

// The sidebar rail: a flat list of entries plus a trailing add-entry pill. Rows render from the update payload while live
// dynamic notes refresh once per second. Single-select; scrolls if the list outgrows the view.
internal sealed class EntryList : Control {
  /// <summary>
  /// Id of the highlighted row, set only by Show and compared with each entry's Id during paint.
  /// </summary>
  string? _selected;
  /// <summary>
  /// Scroll offset in logical pixels, kept between 0 and the logical overflow by ClampScroll.
  /// </summary>
  int _scroll;
  IReadOnlyList<(Tunnels.Entry Entry, Tunnels.TunnelStatus Status, Tunnels.ActivitySnapshot Activity)> _rows = [];
  int _hover = -2; // -2 none, -1 add pill, >=0 row

  internal EntryList() {
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    BackColor = Brand.Surface;
    Font = Dpi.Scaled(this, Brand.Ui);
    Cursor = Cursors.Hand;
    // Hidden controls skip the repaint, and so do visible ones whose notes for the current moment
    // match the last painted set.
    _tick.Tick += (_, _) => { if (Visible && !Enumerable.SequenceEqual(Notes(), _notes)) Invalidate(); }; // once a second
    _tick.Start();
  }

  string?[] Notes() { // the dynamic notes, read against a single clock reading
    var now = DateTimeOffset.Now;
    return [.. _rows.Select(r => StateInk.RowNote(r.Activity, now))];
  }

  /// <summary>
  /// Returns the notes as of the last paint, not a fresh computation.
  /// </summary>
  internal IReadOnlyList<string?> NotesForTest => _notes;

  protected override void Dispose(bool disposing) {
    // Disposing the timer also stops it, so no tick reaches a disposed control.
    if (disposing) _tick.Dispose();
    base.Dispose(disposing);
  }

  readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
  string?[] _notes = [];

  internal event Action<string>? Selected;
  internal event Action? AddPressed;

  internal void Show(
    IReadOnlyList<(Tunnels.Entry Entry, Tunnels.TunnelStatus Status, Tunnels.ActivitySnapshot Activity)> rows,
    string? selected) {
    // Replacing rows can shrink the content, so the scroll is clamped before the repaint.
    _rows = rows;
    _selected = selected;
    ClampScroll();
    Invalidate();
  }

  int Pad => Dpi.Px(this, 8);
  int RowHeight => Dpi.Px(this, 50);
  int Gap => Dpi.Px(this, 6);
  int AddHeight => Dpi.Px(this, 34);
  /// <summary>
  /// Height is the top pad, one row plus gap per entry, the add pill and the bottom pad. With Px
  /// returning its input unchanged, 3 rows give 8 + 3*56 + 34 + 8 = 218.
  /// </summary>
  int ContentHeight => Pad + (_rows.Count * (RowHeight + Gap)) + AddHeight + Pad;

  Rectangle RowBounds(int i) =>
    new(Pad, Pad + (i * (RowHeight + Gap)) - Dpi.Px(this, _scroll), Width - (Pad * 2), RowHeight);

  Rectangle AddBounds => new(Pad, Pad + (_rows.Count * (RowHeight + Gap)) - Dpi.Px(this, _scroll), Width - (Pad * 2), AddHeight);

  /// <summary>
  /// Rows are checked before the pill. Gaps, padding and empty space return -2.
  /// </summary>
  int At(Point p) {
    for (var i = 0; i < _rows.Count; i++) if (RowBounds(i).Contains(p)) return i;
    return AddBounds.Contains(p) ? -1 : -2;
  }

  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    var h = At(e.Location);
    // Repaints only when the hovered target changes, not on every move.
    if (h == _hover) return;
    _hover = h;
    Invalidate();
  }

  protected override void OnMouseLeave(EventArgs e) {
    base.OnMouseLeave(e);
    _hover = -2;
    Invalidate();
  }

  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    if (e.Button != MouseButtons.Left) return;
    var at = At(e.Location);
    // Only left-button releases count. A row reports its entry Id rather than its index, since
    // Show replaces the rows.
    if (at == -1) AddPressed?.Invoke();
    else if (at >= 0) Selected?.Invoke(_rows[at].Entry.Id);
  }

  protected override void OnMouseWheel(MouseEventArgs e) {
    base.OnMouseWheel(e);
    // Each 120-unit notch scrolls one row pitch. Integer division drops partial notches, and a
    // positive delta (wheel up) lowers the offset; a delta of 240 moves two rows.
    _scroll -= (e.Delta / 120) * Dpi.ToLogical(this, RowHeight + Gap);
    ClampScroll();
    Invalidate();
  }

  protected override void OnResize(EventArgs e) {
    base.OnResize(e);
    ClampScroll();
  }

  /// <summary>
  /// The upper bound is how far the content overflows the control, in logical units. When the
  /// content fits, the bound is 0 and the list snaps to the top.
  /// </summary>
  void ClampScroll() => _scroll = Math.Clamp(_scroll, 0, Math.Max(0, Dpi.ToLogical(this, ContentHeight - Height)));

  protected override void OnPaint(PaintEventArgs e) {
    var g = e.Graphics;
    g.Clear(Brand.Surface);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    var radius = Dpi.Px(this, 6);
    _notes = Notes(); // one read per frame, so the dynamic notes below and the repaint check share a single clock read
    for (var i = 0; i < _rows.Count; i++) {
      var (entry, status, activity) = _rows[i];
      var bounds = RowBounds(i);
      var selected = entry.Id == _selected;
      // Hover fills with the pill colour and selection with the field colour. Only the selected
      // row also gets a highlighted rim.
      using (var path = Rounding.Path(bounds, radius)) {
        if (i == _hover || selected) {
          using var fill = new SolidBrush(selected ? Theme.Field : Brand.PillHover);
          g.FillPath(fill, path);
        }

        if (selected) using (var rim = new Pen(Theme.Lit(Theme.Highlight, Theme.Field))) g.DrawPath(rim, path);
      }

      var dot = Dpi.Px(this, 8);
      var dotX = bounds.Left + Dpi.Px(this, 10);
      var lineH = bounds.Height / 2;
      // Centres the dot in the top half of the row, nudged down 3px to match the name line's
      // offset.
      using (var dotBrush = new SolidBrush(StateInk.Of(status.State))) g.FillEllipse(dotBrush, dotX, bounds.Top + ((lineH - dot) / 2) + Dpi.Px(this, 3), dot, dot);

      // The dynamic note from the single per-frame read above: right-aligned and scaled down, so the name and status read at a glance while the note shares the rail.
      var textLeft = dotX + dot + Dpi.Px(this, 8);
      var textWidth = bounds.Right - textLeft - Dpi.Px(this, 6);
      var nameWidth = textWidth;
      var note = _notes[i];
      if (note is not null) {
        var f = Dpi.Scaled(this, Brand.Small);
        // The note gets its measured width but never more than half the text area. The name then
        // loses that width plus an 8px gap; textWidth 200 and a note measuring 130 give a budget
        // of 100 and leave the name 92.
        var budget = Math.Min(textWidth / 2, TextRenderer.MeasureText(g, note, f, Size.Empty, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix).Width);
        // Drawn in the full text colour while activity.Open is positive, otherwise in the passive
        // colour.
        TextRenderer.DrawText(g, note, f, new Rectangle(bounds.Right - Dpi.Px(this, 6) - budget, bounds.Top + Dpi.Px(this, 3), budget, lineH),
          activity.Open > 0 ? Theme.Text : Theme.Passive, Locale.Flow(TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis, note));
        nameWidth -= budget + Dpi.Px(this, 8);
      }

      // A blank Server falls back to a localised placeholder, drawn in the passive colour.
      TextRenderer.DrawText(g, entry.Server.Length > 0 ? entry.Server : Locale.T("New entry"), Dpi.Scaled(this, Brand.Ui),
        new Rectangle(textLeft, bounds.Top + Dpi.Px(this, 3), nameWidth, lineH), entry.Server.Length > 0 ? Theme.Text : Theme.Passive,
        Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis, entry.Server.Length > 0 ? entry.Server : Locale.T("New entry")));

      // Second line: the entry's status description.
      var sub = StateInk.Describe(entry, status);
      // The description starts 2px above the half-row mark and spans the full text width,
      // unaffected by the note.
      TextRenderer.DrawText(g, sub, Dpi.Scaled(this, Brand.Small), new Rectangle(textLeft, bounds.Top + lineH - Dpi.Px(this, 2), textWidth, lineH), Theme.Passive,
        Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis, sub));
    }

    var addBounds = AddBounds;
    // The add pill is filled only on hover, and its label switches to the full text colour at the
    // same time.
    if (_hover == -1) using (var path = Rounding.Path(addBounds, radius)) { using var fill = new SolidBrush(Brand.PillHover); g.FillPath(fill, path); }

    var add = Locale.T("+ Add entry");
    TextRenderer.DrawText(g, add, Dpi.Scaled(this, Brand.Ui), Rectangle.Inflate(addBounds, -Dpi.Px(this, 10), 0),
      _hover == -1 ? Theme.Text : Theme.Passive,
      Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix, add));
  }
}
