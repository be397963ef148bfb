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
            (SynchronizationContext.Current as Loop)?.Run();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// This thread's context while it lasts, as the UI thread's is in the program: what is awaited on it
    /// comes back to it, in Pump. Mono's WinForms context posts to the first thread that made one,
    /// and each new control puts one in place unless AutoInstall is off.
    /// </summary>
    internal sealed class Loop : SynchronizationContext, IDisposable
    {
        readonly SynchronizationContext? _was = Current;
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();

        internal Loop()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));

        internal void Run()
        {
            while (_posted.TryDequeue(out var posted)) posted.Item1(posted.Item2);
        }

        public void Dispose()
        {
            WindowsFormsSynchronizationContext.AutoInstall = true;
            SetSynchronizationContext(_was);
        }
    }
}
