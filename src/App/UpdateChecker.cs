using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using pelneNor.Storage;
using Version = System.Version;

namespace pelneNor.App;

/// <summary>
/// The application's interest in updates.
///
/// <para>
/// This class does none of the update work. The Updater owns every decision about whether to
/// update, the download, verification, staging and applying. The app only asks it to look, and
/// reads the answer.
/// </para>
///
/// <para>
/// A check is one process: the app starts the Updater and waits, and its exit code and the staged
/// marker it leaves behind are the result.
/// </para>
///
/// <para>
/// If the Updater is missing the check is simply unavailable, and this build is unaffected.
/// </para>
/// </summary>
internal static class UpdateChecker
{
    /// <summary>The manifest the Updater is given.</summary>
    private const string ManifestUrl = "https://downloads.example/pelneNor.json";

    /// <summary>The installer, for a download by hand.</summary>
    internal const string DownloadUrl = "https://downloads.example/pelneNor_Setup.exe";

    /// <summary>At most one check in flight, and at most one per process in any case.</summary>
    private static int _started;
    /// <summary>
    /// Shared by the background loop and the menu's update item. 1 while either holds it.
    /// </summary>
    private static int _running;

    // Kept in step with the Updater's own exit codes.
    private const int ExitSuccess     = 0;
    private const int ExitRefused     = 3;
    /// <summary>The Updater staged a new update; the app should say so and offer it.</summary>
    private const int ExitUpdateStaged = 5;

    /// <summary>How often the running app looks.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// The least a check holds the checking flag for, unless it staged an update, so a click that
    /// arrives during the tail coalesces into "already checking".
    /// </summary>
    private static readonly TimeSpan ShortestCheck = TimeSpan.FromMilliseconds(1500);

    /// <summary>The release the Updater is downloading right now, or null.</summary>
    private static string _downloading;

    /// <summary>The outcome of the most recent Updater run, for the button's own wording.</summary>
    private static int _lastClean;

    /// <summary>A failed apply, held only until it is reported. Taken once.</summary>
    private static string _failureToReport;

    /// <summary>The Updater's log on disk, for the update messages to disclose.</summary>
    internal static string UpdaterLogPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "telmerioUpdate", "telmerioUpdate.log");

    /// <summary>
    /// Whether anything is checking, for the menu and the title bar.
    ///
    /// <para>
    /// The button is not the only caller: startup runs a check too.
    /// </para>
    /// </summary>
    internal static bool IsChecking => Volatile.Read(ref _running) != 0;

    /// <summary>The release being fetched when <see cref="IsChecking"/> is true, or null.</summary>
    internal static string DownloadingVersion => Volatile.Read(ref _downloading);

    /// <summary>True once the most recent Updater run ended with a genuine answer.</summary>
    internal static bool LastCheckWasClean => Volatile.Read(ref _lastClean) != 0;

    /// <summary>
    /// A check finished and the staged update may have changed. May be raised from a background
    /// thread, so a subscriber marshals.
    /// </summary>
    internal static event Action PendingChanged;

    /// <summary>A check started, finished, or began downloading.</summary>
    internal static event Action CheckingChanged;

    // The Updater's staged-update marker for this app.
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "telmerioUpdate", "staged", "pelneNor.json");

    private static string UpdaterPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "telmerioUpdate", "telmerioUpdate.exe");

    /// <summary>The update this install holds that has not yet been applied, or null.</summary>
    internal static StagedUpdate PendingUpdate()
    {
        var marker = ReadMarker();
        // A declined marker still counts as pending here. CanInstall is what keeps it from being
        // offered.
        return marker != null && IsNewer(marker.Version, AppInfo.Version) ? marker : null;
    }

    /// <summary>The version this install could not apply, taken exactly once.</summary>
    internal static string TakeApplyFailureToReport() =>
        Interlocked.Exchange(ref _failureToReport, null);

    /// <summary>Whether THIS install could not apply <paramref name="version"/>.</summary>
    internal static bool ApplyFailedFor(string version) =>
        string.Equals(UpdateRecord.Current.Failed, version, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the menu and the title bar may offer to install: something worth installing, fine on both counts.</summary>
    internal static bool CanInstall([NotNullWhen(true)] StagedUpdate staged) =>
        staged != null && !staged.Declined && !ApplyFailedFor(staged.Version);

    /// <summary>
    /// Settles the record of the last apply the Updater was handed. A running build at or past
    /// that version clears the record; otherwise the apply failed, unless the Updater declined
    /// that version, and a failure is held for one report.
    /// </summary>
    internal static void EvaluateLastApplyAttempt()
    {
        var attempted = UpdateRecord.Current.Attempted;
        if (string.IsNullOrWhiteSpace(attempted)) return;
        // The running build is at or past the attempted version, so that apply worked and the
        // whole record is reset.
        if (!IsNewer(attempted, AppInfo.Version))
        {
            UpdateRecord.Save(new UpdateRecord());
            return;
        }

        // A marker that declines exactly the attempted version means the Updater chose not to
        // apply it. That is not counted as a failure.
        var declined = ReadMarker() is { Declined: true } marker
            && string.Equals(marker.Version, attempted, StringComparison.OrdinalIgnoreCase);
        // Replaces the record, so Attempted is cleared either way and the same attempt is never
        // judged twice.
        UpdateRecord.Save(new UpdateRecord { Failed = declined ? null : attempted });
        if (!declined) Volatile.Write(ref _failureToReport, attempted);
    }

    /// <summary>
    /// Starts the Updater in apply mode for a staged, newer, not declined update, to run once this
    /// process has exited. True when it was handed over.
    /// </summary>
    internal static bool TryHandOverToUpdater()
    {
        try
        {
            var staged = ReadMarker();
            if (staged == null || staged.Declined || !IsNewer(staged.Version, AppInfo.Version)) return false;

            var updater = UpdaterPath;
            if (!File.Exists(updater)) return false;

            var start = NewUpdaterStart(updater, "apply");
            // The Updater waits for this process to exit before applying, since the files it
            // replaces are in use while the app runs.
            start.ArgumentList.Add("--waitForPid");
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            using var process = Process.Start(start);
            // Written only after the Updater has started, so a launch that throws records no
            // attempt. The earlier Failed value is carried over so a known failure is not
            // forgotten by a new attempt.
            UpdateRecord.Save(new UpdateRecord { Attempted = staged.Version, Failed = UpdateRecord.Current.Failed });
            return true;
        }
        catch (Exception)
        {
            // Any failure to hand over leaves the app running as it is, with no attempt recorded.
            return false;
        }
    }

    /// <summary>Starts the periodic background check, once per process.</summary>
    internal static void TryStartOncePerProcess()
    {
        // The exchange lets only the first caller in a process start the loop. Later calls return
        // at once.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            while (RunBackgroundCheck()) await Task.Delay(CheckInterval);
        });
    }

    /// <summary>One background pass. False when the check failed or was refused, which ends the periodic checks.</summary>
    private static bool RunBackgroundCheck()
    {
        // A check already in flight, such as one from the menu's update item, makes this pass a no-op
        // that still reports success, so the loop just waits for the next interval.
        if (Interlocked.Exchange(ref _running, 1) != 0) return true;

        int? exit = null;
        // Taken before listeners are told, so the minimum hold counts from the moment the UI could
        // show "checking".
        var startedAt = Stopwatch.GetTimestamp();
        RaiseCheckingChanged();
        try
        {
            exit = RunCheck();
        }
        finally
        {
            // Linger is negative once the check outlasts ShortestCheck, and then nothing is slept.
            // For example, a check that took 400 ms sleeps another 1100 ms, one that took 2 s
            // sleeps none, and a staged update is reported at once.
            var lingered = Linger(startedAt, exit);
            if (lingered > TimeSpan.Zero) Thread.Sleep(lingered);
            // Recorded before the flag is released, so there is no instant at which nothing is
            // checking yet the answer is stale.
            MarkClean(exit);
            Volatile.Write(ref _running, 0);
            RaiseCheckingChanged();
        }

        RaisePendingChanged();
        // Ends the periodic loop when the Updater could not run or refused, so a missing or
        // refusing Updater is not restarted every six hours. A skipped pass returns true higher up
        // and keeps the schedule.
        return exit.HasValue && exit != ExitRefused;
    }

    /// <summary>An on-demand check, for the menu's update item.</summary>
    internal static async Task<UpdateCheckResult> CheckNowAsync()
    {
        // Never two in flight.
        if (Interlocked.Exchange(ref _running, 1) != 0)
            return new UpdateCheckResult(UpdateCheckOutcome.AlreadyChecking, AppInfo.Version, 0);

        var startedAt = Stopwatch.GetTimestamp();
        RaiseCheckingChanged();

        int? exit = null;
        try
        {
            // The Updater wait blocks, so it runs on the pool rather than on the caller's thread.
            exit = await Task.Run(RunCheck);
        }
        finally
        {
            // Same tail as the background pass, but awaited, so the caller's thread is not blocked
            // while the flag is held.
            var lingered = Linger(startedAt, exit);
            if (lingered > TimeSpan.Zero) await Task.Delay(lingered);

            // Recorded before the flag is released, as in the background pass.
            MarkClean(exit);
            Volatile.Write(ref _running, 0);
            RaiseCheckingChanged();
        }

        RaisePendingChanged();
        return Interpret(exit);
    }

    /// <summary>How much of <see cref="ShortestCheck"/> remains, given when the check started.</summary>
    private static TimeSpan Linger(long startedAt, int? exit) =>
        exit == ExitUpdateStaged
            ? TimeSpan.Zero
            : ShortestCheck - Stopwatch.GetElapsedTime(startedAt);

    /// <summary>Raises <see cref="PendingChanged"/>; a subscriber's exception never takes the check with it.</summary>
    private static void RaisePendingChanged()
    {
        // Listeners run on whatever thread finished the check.
        try { PendingChanged?.Invoke(); } catch (Exception) { }
    }

    /// <summary>Raises <see cref="CheckingChanged"/>; a subscriber's exception never takes the check with it.</summary>
    private static void RaiseCheckingChanged()
    {
        try { CheckingChanged?.Invoke(); } catch (Exception) { }
    }

    private static void MarkClean(int? exit) =>
        Volatile.Write(ref _lastClean, exit is ExitSuccess or ExitUpdateStaged ? 1 : 0);

    /// <summary>
    /// The Updater's verdict, from the staged marker when it holds a newer release and otherwise
    /// from its exit code, never its wording.
    /// </summary>
    private static UpdateCheckResult Interpret(int? exit)
    {
        // A null exit means the Updater never ran. Checking the file again tells "not installed"
        // apart from "could not run".
        if (exit == null) return new(File.Exists(UpdaterPath)
            ? UpdateCheckOutcome.Failed
            : UpdateCheckOutcome.UpdaterMissing, AppInfo.Version, 0);

        // The staged marker is the durable answer for a newer release.
        if (ReadMarker() is { } staged && IsNewer(staged.Version, AppInfo.Version))
        {
            // Declined takes precedence over a failed apply, and either takes precedence over
            // offering the staged release.
            return new(
                staged.Declined ? UpdateCheckOutcome.Refused
                    : ApplyFailedFor(staged.Version) ? UpdateCheckOutcome.ApplyFailed
                        : UpdateCheckOutcome.Ready,
                staged.Version, exit.Value);
        }

        // Any unrecognised code is reported as a failure, never success.
        UpdateCheckOutcome OutcomeFor(int e) => e switch
        {
            ExitSuccess => UpdateCheckOutcome.UpToDate,
            ExitRefused => UpdateCheckOutcome.Refused,
            ExitUpdateStaged => UpdateCheckOutcome.UpToDate,
            _ => UpdateCheckOutcome.Failed,
        };

        return new(OutcomeFor(exit.Value), AppInfo.Version, exit.Value);
    }

    /// <summary>Starts the Updater and waits. The exit code is the answer; null when it could not run.</summary>
    private static int? RunCheck()
    {
        // The downloading release is cleared even when the process would not start or the wait throws.
        try
        {
            var updater = UpdaterPath;
            if (!File.Exists(updater)) return null;   // not installed / removed: say so, do not fake a result

            var start = NewUpdaterStart(updater, "check");
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.StandardErrorEncoding = Encoding.UTF8;
            using var process = Process.Start(start);
            // Process.Start can return null without throwing. This is treated like a missing
            // Updater.
            if (process == null) return null;

            // The release named by the Updater's manifest line, shown once it starts downloading.
            string manifest = null;

            void OnLine(string line)
            {
                var at = line.IndexOf("INFO: Manifest ", StringComparison.Ordinal);
                if (at >= 0)
                {
                    var rest = line.Substring(at + "INFO: Manifest ".Length);
                    var comma = rest.IndexOf(',');
                    manifest = comma > 0 ? ForDisplay(rest.Substring(0, comma).Trim()) : null;
                    return;
                }

                // Downloading is reported only after a manifest line has named a release, so an
                // unnamed download shows nothing.
                if (manifest == null || line.IndexOf("INFO: Downloading ", StringComparison.Ordinal) < 0) return;
                Volatile.Write(ref _downloading, manifest);
                RaiseCheckingChanged();
            }

            process.OutputDataReceived += (_, e) =>
            {
                // Blank lines are skipped, including the null that marks the end of output.
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                OnLine(e.Data);
            };
            // Standard error is read and thrown away so its pipe never fills and stalls the
            // Updater while this side waits for it to exit.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Cleared on every path, including a start that fails or a wait that throws, so the
            // menu and the title bar never show a stale download.
            Volatile.Write(ref _downloading, null);
        }
    }

    /// <summary>
    /// Normalises a release for display, dropping a zero fourth component and then a zero third.
    /// </summary>
    internal static string ForDisplay(string version)
    {
        if (!Version.TryParse(Normalise(version), out var v))
            return version;
        if (v.Revision > 0) return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
        if (v.Build > 0) return $"{v.Major}.{v.Minor}.{v.Build}";
        return $"{v.Major}.{v.Minor}";
    }

    /// <summary>The Updater launch every mode shares: install, manifest, exe.</summary>
    private static ProcessStartInfo NewUpdaterStart(string updater, string mode) => new()
    {
        FileName = updater,
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = Path.GetDirectoryName(updater),
        // Binds telmerioUpdate to THIS app's files.
        ArgumentList =
        {
            "--mode", mode,
            "--manifestUrl", ManifestUrl,
            "--installDir", AppContext.BaseDirectory.TrimEnd('\\'),
            "--exe", "pelneNor.exe",
        },
    };

    /// <summary>The staged-update marker, or null when it is missing, unreadable or torn.</summary>
    private static StagedUpdate ReadMarker()
    {
        var path = MarkerPath;
        // No marker means nothing is staged. Reading errors are also treated as no marker, below.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize(
                File.ReadAllText(path), StagedUpdateJson.Default.StagedUpdate);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>True when <paramref name="candidate"/> names a build above <paramref name="running"/>.</summary>
    internal static bool IsNewer(string candidate, string running)
    {
        // Either side failing to parse means "not newer", so an unreadable version is never
        // offered or installed.
        return Version.TryParse(Normalise(candidate), out var c)
            && Version.TryParse(Normalise(running), out var r)
            && Whole(c) > Whole(r);
    }

    private static Version Whole(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Version.TryParse needs at least two components, so a bare "3" is compared as "3.0".
    /// </summary>
    private static string Normalise(string v) => v.Contains('.') ? v : v + ".0";
}

internal readonly record struct UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    string Version,
    int ExitCode);

/// <summary>The marker the Updater writes for a version it staged or declined.</summary>
internal sealed class StagedUpdate
{
    [JsonPropertyName("version")]  public string Version { get; set; } = "";
    [JsonPropertyName("declined")] public bool Declined { get; set; }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(StagedUpdate))]
internal sealed partial class StagedUpdateJson : JsonSerializerContext;
