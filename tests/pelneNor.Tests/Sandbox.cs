using System.Runtime.CompilerServices;

// Controls belong to the thread that made them, and the program keeps static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelneNor.Tests;

/// <summary>Where the tests keep the program's files, and how they wait on its message loop.</summary>
internal static class Sandbox
{
    internal static string Folder { get; private set; } = "";

    /// <summary>
    /// Before the program reads a folder: ApplicationData and LocalApplicationData follow XDG under Mono.
    /// The program runs from stubs/, as the README starts it, where the stand-ins stand at Windows' paths.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelneNor.Tests", Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        Environment.SetEnvironmentVariable("TELMERIOUPDATE_FEED", Directory.CreateDirectory(Path.Combine(Folder, "feed")).FullName);
        Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
    }

    /// <summary>Runs the message loop until <paramref name="done"/> holds, failing after <paramref name="seconds"/>.</summary>
    internal static void Pump(Func<bool> done, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
