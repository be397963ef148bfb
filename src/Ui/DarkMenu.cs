using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace pelneNor.Ui;

/// <summary>The context menu, drawn dark. The stock one is drawn in system colours, so a
/// <seealso cref="ToolStripProfessionalRenderer" /> with a dark colour table paints it instead.</summary>
internal static class DarkMenu
{
    /// <summary>The menu surface, the same as the window's fields.</summary>
    internal static Color ColMenu => Theme.Field;
    internal static readonly Color ColMenuBorder = Color.FromArgb(80, 80, 80);
    private static readonly Color ColMenuSeparator = Color.FromArgb(78, 78, 78);

    /// <summary>The hovered item, set off from the surface it sits on.</summary>
    internal static Color ColMenuHover => Theme.Deepen(ColMenu);
    internal static Color ColMenuText => Theme.OnField;
    internal static Color ColMenuTextDim => Theme.Readable(Theme.Passive, ColMenu);
    internal static Color ColMenuTextHot => Theme.Lit(Theme.Highlight, ColMenuHover);

    /// <summary>A menu strip that is put on the scale of the monitor it opens on before it is shown, rather than keeping the
    /// scale its window was created at.</summary>
    internal sealed class Strip : ContextMenuStrip
    {
        /// <summary>Puts the window on <paramref name="screen" />'s scale before it is shown.</summary>
        internal void ReadyAt(Point screen)
        {
            // Nothing to do only when a window already exists at the target monitor's DPI.
            // Otherwise it is made or remade below.
            if (IsHandleCreated && this.DeviceDpi == Dpi.OfMonitorAt(screen))
            {
                return;
            }

            // The point is what decides here, not the window: the menu opens on the monitor under that point.
            Location = screen;
            // Location is set before the handle is made, so the new window is created at that
            // point and takes that monitor's scale.
            if (IsHandleCreated)
            {
                RecreateHandle();
            }
            else
            {
                // Reading Handle forces the window to be created now rather than on Show.
                _ = Handle;
            }
        }

        internal void Open(Control control, Point at)
        {
            // The same point Show is given, turned into screen coordinates to find its monitor.
            ReadyAt(control.PointToScreen(at));
            Show(control, at);
        }

        internal void Open(Control control, Point at, ToolStripDropDownDirection direction)
        {
            ReadyAt(control.PointToScreen(at));
            Show(control, at, direction);
        }

        internal void Open(Point screen, ToolStripDropDownDirection direction)
        {
            ReadyAt(screen);
            Show(screen, direction);
        }
    }

    /// <summary>A menu for this window, styled and with its font on the menu's scale.</summary>
    internal static Strip Create()
    {
        Strip menu = new();

        // The UI font, sized for the scale the menu is on.
        menu.Font = Dpi.Scaled(menu, Brand.Ui);
        // Styled after the font is set, so the rounding is applied to a menu that already has its
        // font.
        Style(menu);
        return menu;
    }

    /// <summary>Gives any menu - the top-level one or a submenu dropped from it - the house look.</summary>
    internal static void Style(ToolStripDropDown menu)
    {
        // Each menu gets its own renderer instance.
        menu.Renderer = new DarkRenderer();
        menu.BackColor = ColMenu;
        menu.ForeColor = ColMenuText;
        if (menu is ToolStripDropDownMenu plain)
        {
            // No icons in these menus, so no margin is reserved for them.
            plain.ShowImageMargin = false;
        }

        Rounding.RoundMenu(menu);

        // Clicking an item that runs something closes the whole menu chain, from the top-level menu down; an item that opens a
        // submenu leaves it open.
        menu.ItemClicked += (_, e) =>
        {
            ToolStripItem? item = e.ClickedItem;
            // A null item, one that cannot be selected, and one that owns a submenu all leave the
            // menus open. `not` binds tighter than `or` here.
            if (item is not { CanSelect: true } or ToolStripDropDownItem { HasDropDownItems: true })
            {
                return;
            }

            // Closing the root closes every submenu dropped from it.
            RootOf(menu).Close(ToolStripDropDownCloseReason.ItemClicked);
        };
    }

    private static ToolStripDropDown RootOf(ToolStripDropDown menu)
    {
        // Climbs through each submenu's owning item. It stops at the first menu whose owner item
        // is missing or is not held by a drop-down.
        while (menu.OwnerItem?.Owner is ToolStripDropDown outer)
        {
            menu = outer;
        }

        return menu;
    }

    private sealed class DarkRenderer : ToolStripProfessionalRenderer
    {
        internal DarkRenderer() : base(new DarkColors())
        {
            // Edges off: the menu carries Rounding.RoundMenu's rounded region instead.
            RoundedEdges = false;
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // With rounded menus the border follows the rounded region instead of four straight edges.
            if (!Rounding.MenusAreRounded)
            {
                base.OnRenderToolStripBorder(e);
                return;
            }

            // One pixel in from the right and bottom, so the stroke stays inside the strip.
            Rectangle box = new(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath path = Rounding.Path(box, Rounding.MenuRadius);
            using Pen edge = new(ColMenuBorder);
            e.Graphics.DrawPath(edge, path);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled and hovered items get their own text colours.
            if (e.Item is { Enabled: false })
            {
                e.TextColor = ColMenuTextDim;
            }
            else if (e.Item is { Selected: true })
            {
                e.TextColor = ColMenuTextHot;
            }

            // Mirrored on a system reading right to left.
            e.TextFormat = App.Locale.Flow(e.TextFormat, e.Text);
            // The base draws the text with the colour and flags set above, so they must be set
            // before this call.
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// The base is never called, so only this tick is drawn and no stock check box appears.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle r = e.ImageRectangle;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // A tick drawn in the highlight colour, its stroke scaled with the menu.
            using Pen pen = new(Theme.Lit(Theme.Highlight, ColMenu), 1.6f * (e.ToolStrip?.DeviceDpi ?? Dpi.Logical) / Dpi.Logical);
            // The stroke is 1.6 pixels at 96 DPI and 2.4 at 144, and 96 is assumed when there is
            // no strip. The points are fractions of the check rectangle: down to (0.42, 0.75),
            // then up to (0.8, 0.3).
            g.DrawLines(pen,
            [
                new PointF(r.Left + r.Width * 0.2f, r.Top + r.Height * 0.55f),
                new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.75f),
                new PointF(r.Left + r.Width * 0.8f, r.Top + r.Height * 0.3f),
            ]);
        }
    }

    /// <summary>
    /// Every gradient has the same start and end, so nothing is shaded. The image margin matches
    /// the surface, so the check margin blends in, and SeparatorLight does the same, so only the
    /// dark line of a separator shows.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => ColMenu;
        public override Color MenuBorder => ColMenuBorder;
        public override Color MenuItemBorder => ColMenuHover;
        public override Color MenuItemSelected => ColMenuHover;
        public override Color MenuItemSelectedGradientBegin => ColMenuHover;
        public override Color MenuItemSelectedGradientEnd => ColMenuHover;
        public override Color ImageMarginGradientBegin => ColMenu;
        public override Color ImageMarginGradientMiddle => ColMenu;
        public override Color ImageMarginGradientEnd => ColMenu;
        public override Color SeparatorDark => ColMenuSeparator;
        public override Color SeparatorLight => ColMenu;
        public override Color CheckBackground => ColMenu;
        public override Color CheckSelectedBackground => ColMenuHover;
        public override Color CheckPressedBackground => ColMenuHover;
    }
}
