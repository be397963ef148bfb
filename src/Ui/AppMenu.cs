using pelneNor.App;

namespace pelneNor.Ui;

/// <summary>
/// The application's one menu: the tray icon and the title bar's menu button open the same strip, so the
/// two never offer different things.
/// </summary>
internal static class AppMenu
{
    /// <summary>The update item's label while nothing is staged or running.</summary>
    internal static string CheckForUpdates => Locale.T("Check for updates");

    /// <summary>
    /// Builds the menu. <paramref name="open" /> brings the window forward; <paramref name="owner" /> is
    /// asked at the click for the window an update message belongs to (null for none); <paramref name="exit" />
    /// quits the application, and is what an update that takes over calls.
    /// </summary>
    internal static DarkMenu.Strip Create(Action open, Func<IWin32Window?> owner, Action exit)
    {
        DarkMenu.Strip menu = DarkMenu.Create();
        ToolStripMenuItem show = new();
        ToolStripMenuItem update = new();
        ToolStripMenuItem quit = new();

        show.Click += (_, _) => open();
        update.Click += (_, _) => UpdatePrompt.Choose(owner(), exit);
        quit.Click += (_, _) => exit();
        menu.Items.AddRange(new ToolStripItem[] { show, update, new ToolStripSeparator(), quit });

        // Said afresh each time it opens: the menu is built once and outlives languages and update states.
        void Say()
        {
            show.Text = Locale.T("Open pelneNor.us");
            update.Text = UpdatePrompt.MenuLabel;
            update.Enabled = UpdatePrompt.MenuEnabled;
            quit.Text = Locale.T("Quit");
        }

        menu.Opening += (_, _) => Say();
        Say();
        return menu;
    }
}
