using Microsoft.Win32;

namespace pelneNor.Storage;

internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "pelneNor";

    /// <summary>
    /// Writes to the current user's Run key only, so no elevation is needed; disabling when no
    /// value exists does not throw.
    /// </summary>
    internal static void Apply(bool enabled)
    {
        // CreateSubKey, not OpenSubKey: the Run key may not exist yet on a fresh account.
        using var run = Registry.CurrentUser.CreateSubKey(RunKey, true);
        // The value carries no arguments.
        if (enabled) run.SetValue(ValueName, "\"" + Environment.ProcessPath + "\"");
        else run.DeleteValue(ValueName, false);
    }

    /// <summary>The command today's Run value points at, for the tray's check to compare - null if it has none.</summary>
    internal static string? Current()
    {
        // Opens read-only and does not create the key, so a missing Run key yields null instead of
        // an exception.
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, false);
        return run?.GetValue(ValueName) as string;
    }
}
