/*
 * Drives the update menu item and its dialogs on top of UpdateChecker's state. MenuLabel and
 * MenuEnabled describe the item from what is downloading, checking or staged on disk. Choose
 * either restarts into the updater for an installable staged update or falls through to a check.
 * RunAsync answers from a staged update when there is one and only otherwise runs a check. Report
 * picks a usable owner window and shows the text Describe builds from an UpdateCheckResult.
 */
namespace pelneNor.App;

using pelneNor.Ui;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class UpdatePrompt
{
    /// <summary>
    /// The first match wins: a running download, then a running check, then the staged update's
    /// state. With nothing staged the plain check label is shown. A staged update that CanInstall
    /// rejects reads "Update could not be installed" if its apply failed and "Update ready"
    /// otherwise.
    /// </summary>
    internal static string MenuLabel {
        get {
            var downloading = UpdateChecker.DownloadingVersion;
            if (!string.IsNullOrEmpty(downloading)) {
                return Locale.T("Downloading v{version}…", ("version", downloading));
            }
            if (UpdateChecker.IsChecking) {
                return Locale.T("Checking for updates…");
            }

            var staged = UpdateChecker.PendingUpdate();
            if (staged == null) {
                return AppMenu.CheckForUpdates;
            }
            if (UpdateChecker.CanInstall(staged)) {
                return Locale.T("Update to v{version}", ("version", staged.Version));
            }
            if (UpdateChecker.ApplyFailedFor(staged.Version)) {
                return Locale.T("Update could not be installed");
            }
            return Locale.T("Update ready");
        }
    }

    /// <summary>
    /// Only IsChecking disables the item; a download in progress changes the label alone.
    /// </summary>
    internal static bool MenuEnabled => !UpdateChecker.IsChecking;

    /// <summary>
    /// The staged! dereference relies on CanInstall accepting only a non-null update. An
    /// installable update is never handed over while a check runs; that case reports
    /// AlreadyChecking with exit code 0 instead.
    /// </summary>
    internal static void Choose(IWin32Window? owner, Action exit) {
        var staged = UpdateChecker.PendingUpdate();
        if (UpdateChecker.CanInstall(staged)) {
            if (UpdateChecker.IsChecking) {
                Report(owner, new UpdateCheckResult(UpdateCheckOutcome.AlreadyChecking, staged!.Version, 0));
                return;
            }
            RestartToInstall(owner, exit);
            return;
        }
        Run(owner);
    }

    /// <summary>
    /// Being async void, this cannot be awaited and what RunAsync throws never reaches the caller;
    /// use RunAsync to get the result.
    /// </summary>
    internal static async void Run(IWin32Window? owner) {
        await RunAsync(owner, report: true);
    }

    internal static async Task<UpdateCheckResult> RunAsync(IWin32Window? owner, bool report = true) {
        // A staged update is answered for from what is on disk, without running a check.
        var staged = UpdateChecker.PendingUpdate();
        // Declined takes precedence over a failed apply, and staged answers carry exit code 0
        // because no updater ran. For example, a staged version that was not declined and has a
        // recorded apply failure yields ApplyFailed.
        var result = staged != null
            ? new UpdateCheckResult(staged.Declined
                ? UpdateCheckOutcome.ReadyButDeclined
                : (UpdateChecker.ApplyFailedFor(staged.Version) ? UpdateCheckOutcome.ApplyFailed : UpdateCheckOutcome.Ready), staged.Version, 0)
            : await UpdateChecker.CheckNowAsync();
        // Passing report false lets a caller take the result without any dialog.
        if (report) {
            Report(owner, result);
        }
        return result;
    }

    /// <summary>
    /// exit runs only after the hand-over succeeds. A failed hand-over is reported as Failed for
    /// the running version with exit code -1, which Describe shows as "could not run
    /// telmerioUpdate".
    /// </summary>
    internal static void RestartToInstall(IWin32Window? owner, Action exit) {
        if (!UpdateChecker.TryHandOverToUpdater()) {
            Report(owner, new UpdateCheckResult(UpdateCheckOutcome.Failed, AppInfo.Version, -1));
            return;
        }
        exit();
    }

    internal static void ReportApplyFailure(IWin32Window? owner, string? version) {
        Report(owner, new UpdateCheckResult(UpdateCheckOutcome.ApplyFailed, version, 0));
    }

    private static void Report(IWin32Window? owner, UpdateCheckResult result) {
        // A window that is gone by now is no owner for the dialog.
        if (owner is Form { IsDisposed: true }
            or Form { IsHandleCreated: false }
            or Form { Visible: false }) {
            owner = null;
        }
        var (message, icon) = Describe(result);
        // Ready yields no message, so a successful staged result shows nothing.
        if (message == null) {
            return;
        }
        if (owner is null) {
            MessageBox.Show(message, AppInfo.Name, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, Locale.BoxOptions);
        } else {
            MessageBox.Show(owner, message, AppInfo.Name, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, Locale.BoxOptions);
        }
    }

    /// <summary>
    /// Maps each outcome to a message and an icon. ApplyFailed, UpdaterMissing and Failed get
    /// Warning, while Ready gets None with no message. Every other listed outcome gets Information.
    /// </summary>
    internal static (string? Message, MessageBoxIcon Icon) Describe(UpdateCheckResult r) {
        switch (r.Outcome) {
        case UpdateCheckOutcome.UpToDate:
            return (Locale.T("pelneNor.us {version} is up to date.", ("version", r.Version!)), MessageBoxIcon.Information);
        case UpdateCheckOutcome.Ready:
            return (null, MessageBoxIcon.None);
        case UpdateCheckOutcome.ReadyButDeclined:
            return (Locale.T("pelneNor.us {version} has been downloaded, but installing it was cancelled at the Windows permission prompt.\n\n" +
                                   "pelneNor.us will not ask again for this version. To take it now, install it yourself from {url}",
                ("version", r.Version!), ("url", UpdateChecker.DownloadUrl)), MessageBoxIcon.Information);
        case UpdateCheckOutcome.ApplyFailed:
            return (Locale.T("pelneNor.us {version} was downloaded, but installing it did not complete.\n\n" +
                                   "Installing an update needs Windows administrator permission. On a machine where " +
                                   "that permission cannot be granted from this account, updates have to be installed " +
                                   "by hand from an administrator account.\n\n" +
                                   "pelneNor.us will not offer this version again, so it is not going to keep restarting " +
                                   "itself to no effect. To take it now, install it from {url}\n\n" +
                                   "Log: {log}",
                ("version", r.Version!), ("url", UpdateChecker.DownloadUrl), ("log", UpdateChecker.UpdaterLogPath)), MessageBoxIcon.Warning);
        case UpdateCheckOutcome.AlreadyChecking:
            return (Locale.T("A check for updates is already running."), MessageBoxIcon.Information);
        case UpdateCheckOutcome.UpdaterMissing:
            return (Locale.T("pelneNor.us cannot check for updates: telmerioUpdate is not installed.\n\n" +
                                   "The installer puts it in {folder}. A copy running from a build folder has no updater to call.",
                ("folder", "C:\\Program Files\\telmerioUpdate")), MessageBoxIcon.Warning);
        case UpdateCheckOutcome.Refused:
            return (Locale.T("telmerioUpdate refused to check for updates.\n\n" +
                                   "That is what a copy running out of a build directory gets - only an installed " +
                                   "copy updates itself. The same answer covers a download that failed its hash " +
                                   "check, so read the log if this copy is an installed one.\n\n" +
                                   "Running from: {folder}\n" +
                                   "Log: {log}",
                ("folder", AppContext.BaseDirectory), ("log", UpdateChecker.UpdaterLogPath)), MessageBoxIcon.Information);
        default:
            // Failed and any unlisted outcome land here; a negative exit code means telmerioUpdate
            // never ran.
            return (r.ExitCode < 0
                ? Locale.T("pelneNor.us could not run telmerioUpdate.\n\nLog: {log}", ("log", UpdateChecker.UpdaterLogPath))
                : Locale.T("The update check did not complete - telmerioUpdate exited {code}.\n\nLog: {log}", ("code", r.ExitCode), ("log", UpdateChecker.UpdaterLogPath)), MessageBoxIcon.Warning);
        }
    }
}
