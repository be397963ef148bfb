/*
 * Opens the real TrayContext with its MainWindow and EntryEditor on entries saved first to the
 * app's store path, and drives them through the controls' ForTest members or by calling Control's
 * protected On... methods through reflection in place of real input. Results are checked in the
 * store file, the host's entries and supervisors, the clipboard, the known hosts file and the auto
 * start value. Some tests run ssh-keygen or an Sshd as real processes. Tests whose buttons await
 * something create a Sandbox.Loop first so that those continuations come back on the test thread,
 * and Dispose disposes whichever context is current.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using pelneNor.App;
using pelneNor.Ssh;
using pelneNor.Storage;
using pelneNor.Tunnels;
using pelneNor.Ui;

namespace pelneNor.Tests;

/// <summary>The window and the editor on the real application context, used through the controls' own test seams.</summary>
public class WindowTests : IDisposable
{
    /// <summary>
    /// Uses the app's own store path, so Open overwrites whatever is saved there, and the context
    /// reads the same file.
    /// </summary>
    readonly Store _store = new(AppInfo.StorePath);
    /// <summary>
    /// Null until Open runs; one test replaces it partway through, and Dispose then disposes the
    /// replacement.
    /// </summary>
    TrayContext? _context;

    public void Dispose() => _context?.Dispose();

    /// <summary>
    /// Saving with AutoEnable false keeps the entries from connecting on open; the pump waits until
    /// the window shows, so its controls exist before a test touches them.
    /// </summary>
    TrayContext Open(params Entry[] entries)
    {
        _store.Save(new Saved(entries, AutoEnable: false));
        _context = TrayContext.Open(_store)!;
        Sandbox.Pump(() => _context.Window.Visible);
        return _context;
    }

    /// <summary>
    /// Single throws unless the window holds exactly one editor.
    /// </summary>
    EntryEditor Editor => _context!.Window.Controls.OfType<EntryEditor>().Single();
    /// <summary>
    /// Reads the file again on every call, so it shows what was written, not what the host holds in
    /// memory.
    /// </summary>
    Entry Saved(int at = 0) => _store.Load().Entries[at];

    /// <summary>
    /// Lists every descendant, each control ahead of its own children, but leaves out the parent
    /// itself.
    /// </summary>
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// The text has to match exactly one control, or Single throws.
    /// </summary>
    static T Find<T>(Control parent, string text) where T : Control => All(parent).OfType<T>().Single(c => c.Text == text);

    // The footer's one label: the count of connected tunnels.
    internal static Label FooterCount(MainWindow window) => window.Controls.OfType<Panel>().Single().Controls.OfType<Label>().Single();

    // What a click runs, without the pointer.
    static void Raise(Control control, string handler, EventArgs e) =>
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [e]);

    /// <summary>
    /// Only OnClick runs, so anything wired to mouse down or up does not fire.
    /// </summary>
    static void Press(Control button) => Raise(button, "OnClick", EventArgs.Empty);

    /// <summary>
    /// For controls that act on where the pointer is rather than on Click; the point is in the
    /// control's own coordinates, and down and up land on the same spot.
    /// </summary>
    static void ClickAt(Control control, Point at)
    {
        var e = new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0);
        Raise(control, "OnMouseDown", e);
        Raise(control, "OnMouseUp", e);
    }

    [Fact]
    public void AddEntryMakesANewEntryWithItsOwnKeyAndPutsTheCaretInServer()
    {
        var window = Open().Window;

        // On an empty list the test expects a click at (20, 20) to hit the row that adds an entry.
        ClickAt(window.Controls.OfType<EntryList>().Single(), new Point(20, 20));

        var entry = Assert.Single(_context!.Host.Entries);
        Assert.Equal(entry.Id, Editor.EntryId);
        Assert.StartsWith("Ed25519", SshKey.FromPrivate(entry.PrivateKey).Label);
        Assert.Equal(entry, Saved());
        // The caret counts as being in Server when the only focused TextBox is the box of the
        // editor's first Field.
        Assert.Same(All(Editor).OfType<Field>().First().Box, All(window).OfType<TextBox>().Single(b => b.Focused));
    }

    [Fact]
    public async Task EditedFieldsAreSavedAndSaveStandsOutOnlyWhileThereIsSomethingToSave()
    {
        Open(StartTests.Forward("first.example"), StartTests.Reverse("second.example"));
        Assert.False(Editor.SaveStandsOutForTest);

        // Arguments go server, SSH port, user, local port, remote port, direction, as the tuple
        // below reads them back.
        Editor.TypeForTest("db.example", "2222", "me", "15432", "5432", Direction.Reverse);
        Assert.True(Editor.SaveStandsOutForTest);
        await Editor.SaveForTest();
        // The refresh the save raised has run too.
        Application.DoEvents();

        Assert.False(Editor.SaveStandsOutForTest);
        Assert.Equal("Saved.", Editor.MessageForTest);
        Assert.Equal(("db.example", 2222, "me", Direction.Reverse, 15432, 5432),
            (Saved().Server, Saved().SshPort, Saved().User, Saved().Direction, Saved().LocalPort, Saved().RemotePort));
    }

    /// <summary>
    /// Zero, a number above 65535 and text are all refused alike.
    /// </summary>
    [Theory]
    [InlineData("0")]
    [InlineData("70000")]
    [InlineData("x")]
    public async Task APortOutsideOneTo65535IsMarkedAndNothingIsSaved(string port)
    {
        Open(StartTests.Forward());

        Editor.TypeForTest("changed.example", "", "", port, "80", Direction.Forward);
        await Editor.SaveForTest();

        Assert.Equal("Ports are numbers from 1 to 65535.", Editor.MessageForTest);
        // The bad field is the one whose text is the typed port.
        Assert.True(All(Editor).OfType<Field>().Single(f => f.Text == port).Invalid);
        Assert.Equal("127.0.0.1", Saved().Server);
    }

    [Fact]
    public void ADraftSurvivesGoingToAnotherEntryAndBack()
    {
        Entry first = StartTests.Forward("first.example"), second = StartTests.Reverse("second.example");
        var window = Open(first, second).Window;

        Editor.TypeForTest("draft.example", "", "", "1", "2", Direction.Forward);
        // Another entry shows its own saved server, not the draft.
        window.Select(second.Id);
        Assert.Equal("second.example", Editor.ServerForTest);
        window.Select(first.Id);

        Assert.Equal("draft.example", Editor.ServerForTest);
        // Back on the first entry the draft returns, still unsaved.
        Assert.True(Editor.SaveStandsOutForTest);
    }

    [Theory]
    [InlineData("ed25519", "", "Ed25519")]
    [InlineData("rsa", "-b 2048", "RSA 2048")]
    [InlineData("rsa", "-b 2048 -m PEM", "RSA 2048")]
    public void APastedKeyIsTakenWithTheFingerprintSshKeygenPrints(string type, string format, string label)
    {
        string file = Path.Combine(Sandbox.Folder, Guid.NewGuid().ToString("N"));
        // -N "" writes a key without a passphrase; -m PEM writes the RSA key in the older PEM
        // form, which gets the same label.
        Run("ssh-keygen", $"-q -t {type} {format} -N \"\" -f {file}");
        Open(StartTests.Forward());

        Clipboard.SetText(File.ReadAllText(file));
        Press(Find<PaintedButton>(Editor, "Paste key"));

        // ssh-keygen -l prints bits, fingerprint, comment and type, so the second field is the
        // fingerprint.
        string fingerprint = Run("ssh-keygen", $"-lf {file}").Split(' ')[1];
        Assert.Equal(label + "\n" + fingerprint, Editor.KeyForTest);
        Assert.Equal($"Key replaced with {label} {fingerprint}. Save to keep it.", Editor.MessageForTest);
    }

    [Theory]
    [InlineData("-N secret", "This key has a passphrase. pelneNor takes keys without one.")]
    [InlineData("cut", "This key is not complete - paste all of it, from BEGIN to END.")]
    [InlineData("", "The clipboard has no key in it.")]
    public void AKeyThatCannotBeUsedIsRefusedWithItsReason(string how, string reason)
    {
        string file = Path.Combine(Sandbox.Folder, Guid.NewGuid().ToString("N"));
        // Only the "-N secret" case gets a passphrase; the others are generated without one.
        Run("ssh-keygen", $"-q -t ed25519 {(how == "-N secret" ? how : "-N \"\"")} -f {file}");
        Open(StartTests.Forward());
        string before = Editor.KeyForTest;

        string text = File.ReadAllText(file);
        if (how == "") Clipboard.Clear();
        else Clipboard.SetText(how == "cut" ? text.Substring(0, 150) + "\n-----END OPENSSH PRIVATE KEY-----" : text);
        Press(Find<PaintedButton>(Editor, "Paste key"));

        Assert.Equal(reason, Editor.MessageForTest);
        // A refused paste leaves the key as it was.
        Assert.Equal(before, Editor.KeyForTest);
    }

    [Fact]
    public void CopyPublicKeyPutsTheLimitedLineOnTheClipboard()
    {
        var entry = StartTests.Reverse();
        Open(entry);

        // The remote port is left empty, so the copy is refused.
        Editor.TypeForTest("127.0.0.1", "", "", "18081", "", Direction.Reverse);
        Editor.CopyForTest();
        Assert.Equal("Set the remote port first - the line limits the key to it.", Editor.MessageForTest);

        Editor.TypeForTest("127.0.0.1", "", "", "18081", "9000", Direction.Reverse);
        Editor.CopyForTest();
        // The line copied is the options restrict, port-forwarding, command="/bin/false",
        // permitlisten="9000" and permitopen="localhost:1", followed by the entry's public key
        // line.
        Assert.Equal($"restrict,port-forwarding,command=\"/bin/false\",permitlisten=\"9000\",permitopen=\"localhost:1\" {SshKey.FromPrivate(entry.PrivateKey).PublicLine}", Clipboard.GetText());
    }

    [Fact]
    public async Task DeleteArmsOnTheFirstPressDeletesOnTheSecondAndDisarmsByItself()
    {
        Entry first = StartTests.Forward("first.example"), second = StartTests.Reverse("second.example");
        Open(first, second);

        // The first press only arms the button, which then reads "Press again to delete"; within
        // the pump's limit of 10 it goes back to "Delete" by itself.
        await Editor.DeleteForTest();
        Find<PaintedButton>(Editor, "Press again to delete");
        Sandbox.Pump(() => All(Editor).OfType<PaintedButton>().Any(b => b.Text == "Delete"), 10);

        // After disarming, one press arms again and the next deletes the first entry, in the host
        // and in the store alike.
        await Editor.DeleteForTest();
        await Editor.DeleteForTest();
        Assert.Equal([second.Id], _context!.Host.Entries.Select(e => e.Id));
        Assert.Equal(second.Id, Saved().Id);
        Assert.Single(_store.Load().Entries);
    }

    [Fact]
    public void ConnectAllAndDisconnectAllFollowTheTunnelsAndTheCount()
    {
        // As on the program's own thread: what the footer's button awaits comes back on this one.
        using var loop = new Sandbox.Loop();
        var window = Open(StartTests.Forward(), StartTests.Reverse()).Window;
        Label count = FooterCount(window);
        Assert.Equal("0/0 connected", count.Text);

        Press(Find<PaintedButton>(window, "Connect all"));
        // The count goes to 0/2 without any tunnel connecting, so its second number counts the
        // tunnels switched on; after Disconnect all it drops back to 0/0.
        Sandbox.Pump(() => window.FooterForTest.Connect == "Disconnect all" && count.Text == "0/2 connected");

        Press(Find<PaintedButton>(window, "Disconnect all"));
        Sandbox.Pump(() => window.FooterForTest.Connect == "Connect all" && count.Text == "0/0 connected");
        Assert.All(_context!.Host.Supervisors, s => Assert.Equal(TunnelState.Off, s.Status.State));
    }

    [Fact]
    public void DisconnectInTheEditorTurnsTheTunnelOffAndFreesTheLocalPort()
    {
        // As on the program's own thread: what the editor's button awaits comes back on this one.
        using var loop = new Sandbox.Loop();
        // The local port is a free one, and the server gets its own port through the Sshd.
        var (entry, authorized) = TunnelTests.Made(Direction.Forward, Sshd.FreePort(), 80, 0);
        using var sshd = new Sshd(authorized);
        var window = Open(entry with { SshPort = sshd.Port }).Window;
        Editor.ConnectForTest();
        Sandbox.Pump(() => FooterCount(window).Text == "1/1 connected", 30);

        // The second press on the same button disconnects the tunnel.
        var disconnected = Editor.ConnectForTest();
        Sandbox.Pump(() => disconnected.IsCompleted);

        Assert.Equal(TunnelState.Off, _context!.Host.Supervisors[0].Status.State);
        // Start throws SocketException if the port is still bound, so getting through Start and
        // Stop shows the tunnel let the port go.
        var again = new TcpListener(IPAddress.Loopback, entry.LocalPort);
        again.Start();
        again.Stop();
    }

    [Fact]
    public void AChangedHostKeyFailsUntilTrustedInTheBannerAndThenConnects()
    {
        var (entry, authorized) = TunnelTests.Made(Direction.Forward, Sshd.FreePort(), 80, 0);
        using var sshd = new Sshd(authorized);
        Open(entry with { SshPort = sshd.Port });
        Editor.ConnectForTest();
        var supervisor = _context!.Host.Supervisors[0];
        Sandbox.Pump(() => supervisor.Status.State == TunnelState.Connected, 30);
        string remembered = File.ReadAllText(AppInfo.KnownHostsPath);

        // The server comes back on the same port with a new host key; Nudge makes the supervisor
        // try again at once instead of waiting.
        sshd.Kill();
        sshd.NewHostKey();
        sshd.Start();
        _context.Host.Nudge();

        Sandbox.Pump(() => Editor.BannerShownForTest && All(Editor).OfType<PaintedButton>().Any(b => b.Text == "Trust the new key"), 30);
        var change = supervisor.Status.HostKeyChange!;
        Assert.Equal($"127.0.0.1:{sshd.Port}", change.Host);
        Assert.NotEqual(change.RememberedFingerprint, change.PresentedFingerprint);
        // The wait checks that the tunnel stays failed rather than connecting to the new key.
        Thread.Sleep(1000);
        Assert.Equal(TunnelState.Failed, supervisor.Status.State);

        Press(Find<PaintedButton>(Editor, "Trust the new key"));
        Sandbox.Pump(() => supervisor.Status.State == TunnelState.Connected, 30);
        Assert.NotEqual(remembered, File.ReadAllText(AppInfo.KnownHostsPath));
        // After trust there is exactly one known hosts line for the port, in the [host]:port form
        // used for a port other than 22.
        Assert.Single(File.ReadAllLines(AppInfo.KnownHostsPath), line => line.StartsWith($"[127.0.0.1]:{sshd.Port} "));
    }

    [Fact]
    public void AutoEnableIsSavedWritesTheRunValueAndConnectsEveryEntryAtTheNextStart()
    {
        Open(StartTests.Forward(), StartTests.Reverse());
        try
        {
            // Checking the box is enough to save AutoEnable and to write the run value, the quoted
            // path of this process.
            All(_context!.Window).OfType<CheckBox>().Single().Checked = true;
            Assert.True(_store.Load().AutoEnable);
            Assert.Equal("\"" + Process.GetCurrentProcess().MainModule!.FileName + "\"", AutoStart.Current());

            _context.Dispose();
            // The reopened context reads AutoEnable from the store and starts every tunnel, so no
            // supervisor stays Off.
            _context = TrayContext.Open(_store)!;
            Sandbox.Pump(() => _context.Host.Supervisors.All(s => s.Status.State != TunnelState.Off));
        }
        finally { AutoStart.Apply(false); }
    }

    [Fact]
    public void TheMenuOpensFromTheTitleBarCloseHidesAndQuitEnds()
    {
        var window = Open().Window;
        var bar = window.TitleForTest;
        Assert.Equal(["Open pelneNor.us", "Check for updates", "Quit"], window.MenuRowsForTest);

        // Points measured from the title bar's right edge: 69 pixels in opens the menu, and 25
        // pixels in hides the window without disposing it.
        ClickAt(bar, new Point(bar.Width - 69, bar.Height / 2));
        Sandbox.Pump(() => window.MenuVisibleForTest);
        _context!.MenuForTest.Close();

        ClickAt(bar, new Point(bar.Width - 25, bar.Height / 2));
        Assert.False(window.Visible);
        Assert.False(window.IsDisposed);
        // The first menu item shows the window again.
        _context.MenuForTest.Items[0].PerformClick();
        Assert.True(window.Visible);

        bool ended = false;
        _context.ThreadExit += (_, _) => ended = true;
        // Index 3 of the menu's items is the one the test expects to end the program, which raises
        // ThreadExit.
        _context.MenuForTest.Items[3].PerformClick();
        Sandbox.Pump(() => ended);
    }

    static string Run(string file, string args)
    {
        // Standard output is read to the end before WaitForExit, so a full pipe cannot leave the
        // process blocked; standard error is not redirected.
        using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
