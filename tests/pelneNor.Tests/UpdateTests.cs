/*
 * Drives the update flow against an updater run as its own process, through a feed folder named by
 * the TELMERIOUPDATE_FEED variable and a staged folder under local application data. Each test
 * sets up what the feed offers (Offer) or what the staged folder holds (Mark), then calls
 * UpdateChecker or UpdatePrompt and checks the outcome, the pending version, the saved
 * UpdateRecord and the menu label. The constructor and Dispose both reset the feed, the staged
 * folder and the record, so each test starts from empty folders and a fresh record.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using pelneNor.App;
using pelneNor.Storage;

namespace pelneNor.Tests;

/// <summary>Checking for updates and installing one, with the updater's stand-in (stubs/telmerioUpdate) as the updater.</summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// The variable has to be set for the run: with it missing, the null-forgiving operator lets
    /// null reach Directory.GetFiles or Path.Combine, which throw ArgumentNullException.
    /// </summary>
    static string Feed => Environment.GetEnvironmentVariable("TELMERIOUPDATE_FEED")!;
    /// <summary>
    /// Where a checked build and its json land; the tests read the build here and write the marker
    /// json here.
    /// </summary>
    static string Staged => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telmerioUpdate", "staged");

    public UpdateTests()
    {
        // The check the program starts with may still be running.
        Sandbox.Pump(() => !UpdateChecker.IsChecking);
        // Clearing only after the pump keeps a check that is still running from writing staged
        // files or the record after they were emptied.
        Clear();
    }

    public void Dispose() => Clear();

    /// <summary>
    /// Deletes only the files directly in Feed, removes Staged with everything under it, and saves
    /// a new default record; the tests that follow rely on Attempted and Failed being unset.
    /// </summary>
    static void Clear()
    {
        foreach (var file in Directory.GetFiles(Feed)) File.Delete(file);
        if (Directory.Exists(Staged)) Directory.Delete(Staged, true);
        UpdateRecord.Save(new UpdateRecord());
    }

    static void Offer(string version)
    {
        // Sixteen random bytes, so every offer has its own SHA-256 even when the version repeats.
        byte[] build = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(Path.Combine(Feed, "pelneNor.exe"), build);
        // BitConverter gives "AB-CD-..." in upper case; removing the dashes leaves 64 hex
        // characters.
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(build)).Replace("-", "");
        File.WriteAllText(Path.Combine(Feed, "pelneNor.json"), $$"""{"version": "{{version}}", "file": "pelneNor.exe", "sha256": "{{hash}}"}""");
    }

    /// <summary>
    /// Writes only the json, with no build beside it; CreateDirectory returns the folder whether or
    /// not it already existed, and $$ makes {{ }} the interpolation so single braces stay literal.
    /// </summary>
    static void Mark(string version, bool declined) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Staged).FullName, "pelneNor.json"), $$"""{"version": "{{version}}", "declined": {{(declined ? "true" : "false")}}}""");

    [Fact]
    public async Task ACheckThatFindsANewerVersionStagesIt()
    {
        // The test expects 9.9 to be newer than the running build.
        Offer("9.9");

        var result = await UpdatePrompt.RunAsync(null, report: false);

        Assert.Equal((UpdateCheckOutcome.Ready, "9.9"), (result.Outcome, result.Version));
        Assert.Equal("9.9", UpdateChecker.PendingUpdate()?.Version);
        Assert.True(File.Exists(Path.Combine(Staged, "pelneNor.exe")));
        Assert.Equal("Update to v9.9", UpdatePrompt.MenuLabel);
    }

    [Fact]
    public void InstallingHandsOverToTheUpdaterRecordsTheAttemptAndQuits()
    {
        // As on the program's own thread: what Quit awaits comes back on this one.
        using var loop = new Sandbox.Loop();
        // The store lives in the sandbox folder, so this test leaves the app's own store path
        // untouched.
        using var context = TrayContext.Open(new Store(Path.Combine(Sandbox.Folder, "install.json")))!;
        // The check the program starts with runs before the offer.
        Sandbox.Pump(() => !UpdateChecker.IsChecking);
        Offer("9.9");
        // The check has to finish so that PendingUpdate knows 9.9 before InstallUpdate runs.
        var check = UpdateChecker.CheckNowAsync();
        Sandbox.Pump(() => check.IsCompleted);
        bool ended = false;
        context.ThreadExit += (_, _) => ended = true;
        try
        {
            context.InstallUpdate();

            Sandbox.Pump(() => ended);
            // Attempted is saved before the program quits; it is what EvaluateLastApplyAttempt
            // settles at the next start.
            Assert.Equal("9.9", UpdateRecord.Current.Attempted);
        }
        finally
        {
            // It waits for this process to end before it would put the new build in place.
            Process.Start("pkill", $"-f \"waitForPid {Process.GetCurrentProcess().Id}\"")!.WaitForExit();
        }
    }

    [Fact]
    public void AFailedApplyIsReportedOnceAndThatVersionIsNotOfferedAgain()
    {
        // A staged 9.9 that was not declined, attempted, while a different build runs, counts as a
        // failed apply.
        Mark("9.9", declined: false);
        UpdateRecord.Save(new UpdateRecord { Attempted = "9.9" });

        // Still the old build: the apply did not take.
        UpdateChecker.EvaluateLastApplyAttempt();
        Assert.Equal("9.9", UpdateChecker.TakeApplyFailureToReport());
        // The failure is handed out once; a second take gets null.
        Assert.Null(UpdateChecker.TakeApplyFailureToReport());
        // Evaluating again does not raise the same failure a second time.
        UpdateChecker.EvaluateLastApplyAttempt();
        Assert.Null(UpdateChecker.TakeApplyFailureToReport());

        // A failed version cannot be installed, and the menu says so.
        Assert.False(UpdateChecker.CanInstall(UpdateChecker.PendingUpdate()));
        Assert.Equal("Update could not be installed", UpdatePrompt.MenuLabel);
    }

    [Fact]
    public void TheLastApplyIsSettledByTheRunningVersionAndTheMarker()
    {
        // The running build is the one attempted: it took, and the record is cleared.
        UpdateRecord.Save(new UpdateRecord { Attempted = AppInfo.Version, Failed = "0.9" });
        // Attempted equal to the running version clears both fields, Failed included.
        UpdateChecker.EvaluateLastApplyAttempt();
        Assert.Equal((null, null), (UpdateRecord.Current.Attempted, UpdateRecord.Current.Failed));

        // The updater declined that very version: no failure.
        Mark("9.9", declined: true);
        UpdateRecord.Save(new UpdateRecord { Attempted = "9.9" });
        // A marker that declined the attempted version turns the attempt into no failure at all.
        UpdateChecker.EvaluateLastApplyAttempt();
        Assert.Null(UpdateRecord.Current.Failed);
        Assert.Null(UpdateChecker.TakeApplyFailureToReport());
    }

    [Fact]
    public async Task ADeclinedVersionIsPendingButNotOffered()
    {
        Mark("9.9", declined: true);

        // Declined means staged but not installable; the label still reads "Update ready" and the
        // prompt answers ReadyButDeclined.
        Assert.False(UpdateChecker.CanInstall(UpdateChecker.PendingUpdate()));
        Assert.Equal("Update ready", UpdatePrompt.MenuLabel);
        Assert.Equal(UpdateCheckOutcome.ReadyButDeclined, (await UpdatePrompt.RunAsync(null, report: false)).Outcome);
    }

    [Theory]
    [InlineData("0.1", nameof(UpdateCheckOutcome.UpToDate))]    // exit 0
    [InlineData(null, nameof(UpdateCheckOutcome.Refused))]      // exit 3: no manifest
    [InlineData("x.y", nameof(UpdateCheckOutcome.Failed))]      // exit 1: the updater's own error
    public async Task EachExitOfTheUpdaterHasItsOutcome(string? version, string outcome)
    {
        // With a null version nothing is offered, so the feed stays empty.
        if (version is not null) Offer(version);

        Assert.Equal(outcome, (await UpdateChecker.CheckNowAsync()).Outcome.ToString());
        // None of these outcomes leaves a pending update.
        Assert.Null(UpdateChecker.PendingUpdate());
    }

    [Fact]
    public async Task WithoutTheUpdaterTheCheckSaysItIsMissing()
    {
        string stubs = Directory.GetCurrentDirectory();
        // From the sandbox folder the updater is not found, so the check has to report it missing;
        // the finally restores the folder so that later tests find the updater again.
        Directory.SetCurrentDirectory(Sandbox.Folder);
        try { Assert.Equal(UpdateCheckOutcome.UpdaterMissing, (await UpdateChecker.CheckNowAsync()).Outcome); }
        finally { Directory.SetCurrentDirectory(stubs); }
    }

    [Fact]
    public async Task ASecondCheckWhileOneRunsIsRefused()
    {
        Offer("0.1");
        // Not awaited, so the second call arrives while this one runs; the second is refused at
        // once, and the first still ends normally.
        var first = UpdateChecker.CheckNowAsync();

        Assert.Equal(UpdateCheckOutcome.AlreadyChecking, (await UpdateChecker.CheckNowAsync()).Outcome);
        Assert.Equal(UpdateCheckOutcome.UpToDate, (await first).Outcome);
    }

    [Theory]
    [InlineData("3", "2.9", true)]
    [InlineData("1.0.0.0", "1.0", false)]
    [InlineData("1.0.0.1", "1.0", true)]
    [InlineData("1.2-preview", "1.0", false)]
    [InlineData("2.0", "", false)]
    public void IsNewerComparesWholeVersionsAndNeverOffersWhatItCannotRead(string candidate, string running, bool newer) =>
        Assert.Equal(newer, UpdateChecker.IsNewer(candidate, running));

    [Theory]
    [InlineData("1.2.0.0", "1.2")]
    [InlineData("1.2.3.0", "1.2.3")]
    [InlineData("1.0.0.4", "1.0.0.4")]
    [InlineData("next", "next")]
    public void ForDisplayDropsZeroTails(string version, string shown) =>
        Assert.Equal(shown, UpdateChecker.ForDisplay(version));
}
