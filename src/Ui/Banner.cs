using System.Drawing.Drawing2D;

namespace pelneNor.Ui;

/// <summary>
/// A strip above the editor's fields that says what is wrong with the tunnel, in a colour for how wrong,
/// with a button for each answer it offers. Its height follows its words: the host sets the width and
/// reads the height back.
/// </summary>
internal sealed class Banner : Control
{
    internal enum Kind
    {
        /// <summary>Passing trouble: it is being dealt with (a reconnect).</summary>
        Orange,

        /// <summary>It has stopped and waits for the user.</summary>
        Red,
    }

    private static readonly Color Amber = Color.FromArgb(0xE0, 0x9A, 0x2F);

    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;

    private readonly List<PaintedButton> _buttons = [];
    private Action[] _acts = [];
    private Kind _kind;
    private string _text = "";

    internal Banner()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        Visible = false;
    }

    /// <summary>Whether the banner is up, whatever its parent's visibility: the editor lays out by it.</summary>
    internal bool Showing { get; private set; }

    /// <summary>Says <paramref name="text" />, with a button for each answer. Called again with the same
    /// answers (a countdown ticking), the buttons stay where they are and keep the keyboard's focus.</summary>
    internal void Show(Kind kind, string text, params (string Text, Action Act)[] buttons)
    {
        _kind = kind;
        _text = text;
        _acts = [.. buttons.Select(b => b.Act)];

        while (_buttons.Count > buttons.Length)
        {
            PaintedButton gone = _buttons[^1];
            _buttons.RemoveAt(_buttons.Count - 1);
            Controls.Remove(gone);
            // The button may be the one whose click asked for this Show: it is disposed once that click is done.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(gone.Dispose));
            }
            else
            {
                gone.Dispose();
            }
        }

        while (_buttons.Count < buttons.Length)
        {
            int index = _buttons.Count;
            PaintedButton button = new();
            // Looked up at the click, so a button kept from an earlier Show runs the answer given last.
            button.Click += (_, _) =>
            {
                if (index < _acts.Length)
                {
                    _acts[index]();
                }
            };
            _buttons.Add(button);
            Controls.Add(button);
        }

        for (int i = 0; i < buttons.Length; i++)
        {
            _buttons[i].Text = buttons[i].Text;
            _buttons[i].Backdrop = Fill;
        }

        Showing = true;
        Visible = true;
        Refit();
        PerformLayout();
        Invalidate();
    }

    /// <summary>Takes the banner down. Hides <see cref="Control.Hide" />, which would leave <see cref="Showing" /> set.</summary>
    internal new void Hide()
    {
        Showing = false;
        Visible = false;
    }

    private Color Accent => _kind == Kind.Red ? Theme.Stop : Amber;

    // A tint of the accent over the editor's surface: the colour says the kind without shouting over the text.
    private Color Fill
    {
        get
        {
            Color under = Parent?.BackColor ?? Brand.Content;
            Color a = Accent;
            const double tint = 0.16;
            return Color.FromArgb((int)(under.R + (a.R - under.R) * tint), (int)(under.G + (a.G - under.G) * tint),
                                  (int)(under.B + (a.B - under.B) * tint));
        }
    }

    private int Pad => Dpi.Px(this, 12);
    private int Stripe => Dpi.Px(this, 4);
    private int ButtonHeight => Dpi.Px(this, 28);
    private int Gap => Dpi.Px(this, 8);

    private Rectangle TextBox(int width) => new(Stripe + Pad, Pad, Math.Max(1, width - Stripe - Pad * 2), 0);

    /// <summary>The height the words and the buttons take at <paramref name="width" />.</summary>
    private int Fit(int width)
    {
        // Hidden, it takes no room; and before the host has given it a width there is nothing to wrap
        // against - measured a letter wide, a long text would ask for a line per letter.
        if (!Showing)
        {
            return 0;
        }

        Rectangle box = TextBox(width);
        if (box.Width < Dpi.Px(this, 40))
        {
            return Pad * 2 + Font.Height;
        }

        int text = TextRenderer.MeasureText(_text, Font, new Size(box.Width, int.MaxValue), Wrap).Height;
        int rows = Rows(box.Width).Count;
        int buttons = rows == 0 ? 0 : Gap + rows * ButtonHeight + (rows - 1) * Gap;
        return Pad + text + buttons + Pad;
    }

    /// <summary>The buttons in rows that fit the text's width, so a narrow pane wraps them rather than
    /// pushing the last one out of sight.</summary>
    private List<List<PaintedButton>> Rows(int width)
    {
        List<List<PaintedButton>> rows = [];
        int used = 0;
        foreach (PaintedButton button in _buttons)
        {
            int w = button.PreferredWidth;
            if (rows.Count == 0 || used + Gap + w > width)
            {
                rows.Add([]);
                used = -Gap;
            }

            rows[^1].Add(button);
            used += Gap + w;
        }

        return rows;
    }

    private void Refit() => Height = Fit(Width);

    // Whatever height the host asks for, the banner takes the height its words need at the width given.
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        base.SetBoundsCore(x, y, width, Fit(width), specified | BoundsSpecified.Height);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Refit();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Rectangle box = TextBox(Width);
        int text = TextRenderer.MeasureText(_text, Font, new Size(box.Width, int.MaxValue), Wrap).Height;
        int y = Pad + text + Gap;
        foreach (List<PaintedButton> row in Rows(box.Width))
        {
            int x = box.Left;
            foreach (PaintedButton button in row)
            {
                int w = button.PreferredWidth;
                button.SetBounds(x, y, w, ButtonHeight);
                x += w + Gap;
            }

            y += ButtonHeight + Gap;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color under = Parent?.BackColor ?? Brand.Content;
        Color fill = Fill;
        g.Clear(under);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Rectangle all = new(0, 0, Width - 1, Height - 1);
        int radius = Dpi.Px(this, 6);
        using (GraphicsPath path = Rounding.Path(all, radius))
        using (SolidBrush brush = new(fill))
        using (Pen rim = new(Color.FromArgb(0x70, Accent)))
        {
            g.FillPath(brush, path);
            // The stripe is the accent at full strength, clipped to the rounded shape so it follows the corners.
            GraphicsState state = g.Save();
            g.SetClip(path);
            using (SolidBrush stripe = new(Accent))
            {
                g.FillRectangle(stripe, 0, 0, Stripe, Height);
            }

            g.Restore(state);
            g.DrawPath(rim, path);
        }

        Rectangle box = TextBox(Width);
        box.Height = Height - Pad;
        TextRenderer.DrawText(g, _text, Font, box, Theme.Readable(Theme.Text, fill), App.Locale.Flow(Wrap, _text));
    }
}
