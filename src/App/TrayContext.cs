namespace pelneNor.App;

using System.Net.NetworkInformation;
using pelneNor.Ssh;
using pelneNor.Storage;
using pelneNor.Tunnels;
using pelneNor.Ui;

/// <summary>
/// The running program: the store, the tunnels, the tray icon and the window. The window only asks;
/// every answer that changes something is saved here, so the store always says what is running.
/// </summary>
internal sealed class TrayContext : ApplicationContext, IWindowActions
{
    // Mono refuses a longer NotifyIcon.Text, and so does .NET Framework on Windows.
    const int TrayTextLimit = 63;

    readonly Store _store;
    readonly TunnelHost _host;
    readonly NotifyIcon _tray;
    readonly MainWindow _window;
    bool _autoEnable;
    string? _language;
    TrayState? _trayState;
    int _refreshQueued;
    bool _quitting;
    bool _disposed;

    /// <summary>
    /// The program over <paramref name="store"/>, or null where that file exists and cannot be read.
    /// Then it is said (in a message box unless <paramref name="tell"/> is given) and nothing is made,
    /// so nothing can save over the file the person may still want back.
    /// </summary>
    internal static TrayContext? Open(Store store, Action<string>? tell = null)
    {
        Saved saved;
        try
        {
            saved = store.Exists ? store.Load() : new Saved([], false);
        }
        catch (Exception x)
        {
            // Any failure counts: unreadable, not JSON, or keys this account cannot unprotect.
            var text = Locale.T("pelneNor.us cannot read its settings in {path}:\n{reason}\n\n" +
                                "The file has been left as it is. Restore it, or move it aside to start afresh, " +
                                "then start pelneNor.us again.",
                ("path", store.Path), ("reason", x.Message));
            (tell ?? SayInBox)(text);
            return null;
        }
        return new TrayContext(store, saved);
    }

    static void SayInBox(string text) =>
        MessageBox.Show(text, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Locale.BoxOptions);

    TrayContext(Store store, Saved saved)
    {
        _store = store;
        _autoEnable = saved.AutoEnable;
        _language = saved.Language;
        _host = new TunnelHost(saved.Entries, new TunnelOptions(AppInfo.KnownHostsPath));

        // The window and the tray share one menu; its owner is asked when it is used, because the
        // window may be hidden by then and a hidden owner is no owner for a message box.
        var menu = AppMenu.Create(() => _window!.BringForward(), () => _window, Quit);
        _tray = new NotifyIcon { ContextMenuStrip = menu };
        _tray.DoubleClick += OnTrayDoubleClick;
        _window = new MainWindow(this, menu);
        _window.FormClosing += OnWindowClosing;
        _window.FormClosed += OnWindowClosed;
        _window.ShowState(_host);
        ShowTray();
        _tray.Visible = true;
        _window.Show();

        _host.Changed += OnHostChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailability;

        // Settled before the background check starts, which may replace the staged marker this reads.
        UpdateChecker.EvaluateLastApplyAttempt();
        var failed = UpdateChecker.TakeApplyFailureToReport();
        UpdateChecker.TryStartOncePerProcess();

        if (_autoEnable)
        {
            ConnectAll();
            // A Run value left by another copy (an old install folder, say) would start that copy
            // at sign-in; this one is the one that was chosen.
            if (AutoStart.Current() != "\"" + Environment.ProcessPath + "\"") AutoStart.Apply(true);
        }

        // Said once the message loop runs, so an unanswered box does not hold the tunnels back.
        if (failed is not null) _window.BeginInvoke(new Action(() => UpdatePrompt.ReportApplyFailure(null, failed)));
    }

    internal MainWindow Window => _window;
    internal TunnelHost Host => _host;
    internal string TrayTextForTest => _tray.Text;
    internal ContextMenuStrip MenuForTest => _tray.ContextMenuStrip!;

    // ------------------------------------------------------------------ IWindowActions

    public bool AutoEnable => _autoEnable;

    public void SetAutoEnable(bool on)
    {
        _autoEnable = on;
        Save();
        AutoStart.Apply(on);
    }

    public void SetLanguage(string language)
    {
        Locale.Use(language);
        _language = language;
        Save();
        // The window follows Locale.Changed itself; the tooltip is said here.
        ShowTray();
    }

    public Entry AddEntry()
    {
        var entry = new Entry("", 0, "", Direction.Forward, 0, 0, SshKey.GenerateEd25519(SshKey.LocalComment))
        {
            Id = Guid.NewGuid().ToString("N"),
        };
        _host.Add(entry);
        Save();
        return entry;
    }

    public void ConnectAll() => _host.ConnectAll();

    public Task DisconnectAllAsync() => _host.DisconnectAllAsync();

    public void InstallUpdate() => UpdatePrompt.Choose(_window, Quit);

    public async Task SaveAsync(Entry entry)
    {
        await _host.ReplaceAsync(entry);
        Save();
        // Shown before the editor says "Saved.": a later refresh would take the saved entry for a
        // change made elsewhere, and clear what it said.
        Refresh();
    }

    public void Connect(string id) => _host.Find(id)?.Start();

    public Task DisconnectAsync(string id) => _host.Find(id)?.StopAsync() ?? Task.CompletedTask;

    public async Task DeleteAsync(string id)
    {
        await _host.RemoveAsync(id);
        Save();
    }

    public void TrustNewKey(string id) => _host.TrustAndConnect(id);

    // ------------------------------------------------------------------ the rest

    void Save() => _store.Save(new Saved(_host.Entries.ToList(), _autoEnable, _language));

    /// <summary>Disconnects every tunnel, then ends: the update prompt's exit and the menu's Quit.</summary>
    async void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        try
        {
            await _host.DisconnectAllAsync();
        }
        catch (Exception)
        {
            // The program ends either way, and a tunnel that would not stop ends with the process.
        }
        if (!_disposed) _tray.Visible = false;
        ExitThread();
    }

    void OnHostChanged()
    {
        // Raised on tunnel threads, often in bursts: one refresh waits at a time, and it reads the
        // state as it is when it runs.
        if (Interlocked.Exchange(ref _refreshQueued, 1) != 0) return;
        try
        {
            if (_window.IsHandleCreated && !_window.IsDisposed)
            {
                _window.BeginInvoke(new Action(Refresh));
                return;
            }
        }
        catch (InvalidOperationException)
        {
            // The handle went between the check and the post: the program is closing.
        }
        Volatile.Write(ref _refreshQueued, 0);
    }

    void Refresh()
    {
        // Cleared first, so a change that lands while this reads queues another refresh.
        Volatile.Write(ref _refreshQueued, 0);
        if (_disposed || _window.IsDisposed) return;
        _window.ShowState(_host);
        ShowTray();
    }

    void ShowTray()
    {
        var (state, tooltip, _, _) = _host.Summary();
        if (state != _trayState)
        {
            var previous = _tray.Icon;
            _tray.Icon = AppInfo.LoadTrayIcon(state);
            previous?.Dispose();
            _trayState = state;
        }
        _tray.Text = Cut(tooltip);
    }

    static string Cut(string text)
    {
        if (text.Length <= TrayTextLimit) return text;
        var keep = TrayTextLimit - 1;
        // Half a surrogate pair would show as a broken glyph.
        if (char.IsHighSurrogate(text[keep - 1])) keep--;
        return text[..keep] + "…";
    }

    void OnTrayDoubleClick(object? sender, EventArgs e) => _window.BringForward();

    void OnWindowClosing(object? sender, FormClosingEventArgs e)
    {
        // Closing the window by hand only puts it away: the tunnels, and the tray, stay.
        if (e.CloseReason != CloseReason.UserClosing || _quitting) return;
        e.Cancel = true;
        _window.Hide();
    }

    // Closed for any other reason (the session ending, say), the window is gone, and so is the program.
    void OnWindowClosed(object? sender, FormClosedEventArgs e) => Quit();

    void OnNetworkAvailability(object? sender, NetworkAvailabilityEventArgs e)
    {
        // A tunnel waiting out its backoff tries again now rather than minutes later.
        if (e.IsAvailable) _host.Nudge();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            _host.Changed -= OnHostChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailability;
            _window.FormClosing -= OnWindowClosing;
            _window.FormClosed -= OnWindowClosed;
            _tray.DoubleClick -= OnTrayDoubleClick;
            _tray.Visible = false;
            var icon = _tray.Icon;
            _tray.Dispose();
            icon?.Dispose();
            // The window disposes the menu it shares with the tray.
            _window.Dispose();
            try
            {
                // Quit has normally stopped every tunnel already; the bound keeps one stuck stop
                // from holding the process open.
                _host.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // Ending anyway.
            }
        }
        base.Dispose(disposing);
    }
}
