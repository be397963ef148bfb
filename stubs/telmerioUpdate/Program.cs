// Stands in for telmerioUpdate, the maker's updater, which cannot be had here. Called as
//   telmerioUpdate.exe --mode check|apply --manifestUrl URL --installDir DIR --exe NAME.exe [--waitForPid PID]
// The manifest named by the URL's last segment is read from a local folder that stands in for the
// download server: TELMERIOUPDATE_FEED, else the feed folder beside this project. It never asks the
// URL's host. The manifest is {"version", "file", "sha256"}, the file lying beside it.
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace telmerioUpdate;

internal static class Program
{
    // The exit codes the program reads.
    private const int Success = 0, Failed = 1, Refused = 3, Staged = 5;

    private static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telmerioUpdate");

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        try
        {
            return options["mode"] switch
            {
                "check" => Check(options),
                "apply" => Apply(options),
                _ => throw new ArgumentException("unknown mode " + options["mode"]),
            };
        }
        catch (Exception e)
        {
            Say("ERROR: " + e.Message);
            return Failed;
        }
    }

    private static int Check(Dictionary<string, string> options)
    {
        string name = Path.GetFileName(new Uri(options["manifestUrl"]).AbsolutePath);
        string feed = Environment.GetEnvironmentVariable("TELMERIOUPDATE_FEED")
                      ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "feed");
        Manifest? manifest;
        try { manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(feed, name)), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Say("ERROR: no readable manifest: " + e.Message);
            return Refused;
        }
        if (manifest is null) return Refused;
        Say($"INFO: Manifest {manifest.Version}, {manifest.File}");

        string exe = options["exe"];
        var installed = AssemblyName.GetAssemblyName(Path.Combine(options["installDir"], exe)).Version;
        if (Whole(Version.Parse(manifest.Version)) <= Whole(installed))
        {
            Say($"INFO: {installed} is up to date");
            return Success;
        }

        Say($"INFO: Downloading {manifest.File}");
        string staged = Directory.CreateDirectory(Path.Combine(Home, "staged")).FullName;
        string target = Path.Combine(staged, exe);
        File.Copy(Path.Combine(feed, manifest.File), target, overwrite: true);
        using (var sha = SHA256.Create())
        using (var file = File.OpenRead(target))
        {
            string hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                file.Close();
                File.Delete(target);
                Say("ERROR: the download does not match the manifest's SHA-256");
                return Refused;
            }
        }
        File.WriteAllText(Marker(exe), JsonSerializer.Serialize(new { version = manifest.Version, declined = false }));
        Say($"INFO: Staged {manifest.Version}");
        return Staged;
    }

    private static int Apply(Dictionary<string, string> options)
    {
        // The files are in use while the program runs, so it goes first.
        if (options.TryGetValue("waitForPid", out string? pid))
        {
            Say("INFO: Waiting for process " + pid);
            while (Running(int.Parse(pid))) Thread.Sleep(200);
        }
        string exe = options["exe"];
        string target = Path.Combine(options["installDir"], exe);
        File.Copy(Path.Combine(Home, "staged", exe), target, overwrite: true);
        File.Delete(Path.Combine(Home, "staged", exe));
        File.Delete(Marker(exe));
        Say("INFO: Installed " + target);
        // Started from the folder that holds the stand-ins, as the README starts the program.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetFullPath("..") });
        return Success;
    }

    private static bool Running(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    private static string Marker(string exe) => Path.Combine(Home, "staged", Path.GetFileNameWithoutExtension(exe) + ".json");

    private static Version Whole(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    private static void Say(string line)
    {
        Console.WriteLine(line);
        Directory.CreateDirectory(Home);
        File.AppendAllText(Path.Combine(Home, "telmerioUpdate.log"), $"{DateTime.Now:s} {line}\n");
    }

    private sealed class Manifest
    {
        public string Version { get; set; } = "";
        public string File { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }
}
