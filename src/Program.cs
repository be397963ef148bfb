namespace pelneNor;

using pelneNor.App;
using pelneNor.Storage;

internal static class Program
{
    [STAThread]
    internal static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var store = new Store(AppInfo.StorePath);
        // Read on its own, so even a store whose keys cannot be read says so in the chosen language.
        Locale.Use(store.Language() ?? "English");

        // Null when the store exists but cannot be read: that has been said, and the program ends
        // without writing over it.
        using var context = TrayContext.Open(store);
        if (context is null) return;
        Application.Run(context);
    }
}
