/*
 * Draws small stroked icons on a 16x16 design grid. Stroke handles scaling, centring and restoring
 * the graphics state for each glyph.
 */
namespace pelneNor.Ui;

// Button glyphs: 16-unit strokes (round caps/joins) scaled to fit the bounds, for any size/DPI.
internal static class Glyphs {
  static void Stroke(Graphics g, Rectangle r, Color ink, int dpi, float width, Action<Graphics, Pen> draw) {
    var state = g.Save();
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    var side = Math.Min(r.Width, r.Height);
    // Worked example for a 32x24 rect at dpi equal to Dpi.Logical: side 24, max(12, 12) = 12,
    // min(24, 12) = 12, unit 0.75. The glyph spans 12px and is offset (10, 6) to centre it.
    var unit = Math.Min(side, Math.Max(12f * dpi / Dpi.Logical, side * 0.50f)) / 16f;
    g.TranslateTransform(r.X + ((r.Width - (16 * unit)) / 2), r.Y + ((r.Height - (16 * unit)) / 2));
    g.ScaleTransform(unit, unit);
    // Pen width is in grid units, so it scales with the glyph; 1.5 at unit 0.75 draws 1.125px.
    using var pen = new Pen(ink, width) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
    draw(g, pen);
    // Restores the caller's transform and smoothing mode.
    g.Restore(state);
  }

  /// <summary>
  /// A downward V centred on the grid.
  /// </summary>
  internal static void Chevron(Graphics g, Rectangle r, Color ink, int dpi) => Stroke(g, r, ink, dpi, 1.5f, (a, p) =>
    a.DrawLines(p, [new PointF(4, 6), new PointF(8, 10), new PointF(12, 6)]));

  // Three bars: the title bar's menu button.
  internal static void Menu(Graphics g, Rectangle r, Color ink, int dpi) => Stroke(g, r, ink, dpi, 1.5f, (a, p) => {
    foreach (var y in new[] { 4f, 8f, 12f }) a.DrawLine(p, 3, y, 13, y);
  });

  // An ×: the title bar's close button.
  internal static void Close(Graphics g, Rectangle r, Color ink, int dpi) => Stroke(g, r, ink, dpi, 1.5f, (a, p) => {
    a.DrawLine(p, 4, 4, 12, 12);
    a.DrawLine(p, 12, 4, 4, 12);
  });
}
