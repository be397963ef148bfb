/*
 * Holds the app's fixed identity: its name, a per-user data folder and the paths inside it, the
 * running version string, and icons read from embedded resources. DataDir creates the folder when
 * the class is first initialized, so every path built on it points into a folder that exists.
 * Version is worked out once and then reused.
 */
using System.Drawing;
using System.Reflection;

namespace pelneNor.App;

internal static class AppInfo
{
    internal const string Name = "pelneNor.us";
    internal const string FileName = "pelneNor";

    /// <summary>%APPDATA%\pelneNor: one place for everything this tool keeps on a machine.</summary>
    internal static string DataDir { get; } = Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pelneNor")).FullName;

    internal static string KnownHostsPath => Path.Combine(DataDir, "known_hosts");
    internal static string StorePath => Path.Combine(DataDir, "entries.json");

    /// <summary>The running version, pre-release tag included, without the commit hash.</summary>
    internal static string Version { get; } = ResolveVersion();

    private static string ResolveVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // The SDK appends the commit after a '+': 1.3.1-preview.1+abc1234 -> 1.3.1-preview.1.
            var plus = informational.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }
        var v = assembly.GetName().Version;
        return v is null ? "0.0" : $"{v.Major}.{v.Minor}";
    }

    internal static Icon LoadIcon() => Load("pelneNor.icon.ico");

    /// <summary>
    /// The state's name, lowercased, picks the resource, for example a state named Idle loads
    /// pelneNor.Tray.idle.ico.
    /// </summary>
    internal static Icon LoadTrayIcon(TrayState state) =>
        Load("pelneNor.Tray." + state.ToString().ToLowerInvariant() + ".ico");

    private static Icon Load(string resource)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        // A missing resource falls back to the stock application icon instead of throwing.
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }
}
