namespace pelneNor.Tunnels;

/// <summary>
/// The profile's tunnels, each under its own supervisor.
/// </summary>
sealed class TunnelHost : IAsyncDisposable
{
    readonly TunnelOptions _options;
    readonly List<Supervisor> _supervisors = [];

    internal TunnelHost(IEnumerable<Entry> entries, TunnelOptions options)
    {
        _options = options;
        foreach (var entry in entries)
        {
            Attach(new Supervisor(entry, options));
        }
    }

    internal IReadOnlyList<Supervisor> Supervisors => _supervisors;
    internal IEnumerable<Entry> Entries => _supervisors.Select(s => s.Entry);

    /// <summary>Raised when the set of tunnels, or what one of them is doing, changes.</summary>
    internal event Action? Changed;

    internal Supervisor? Find(string id) => _supervisors.FirstOrDefault(s => s.Entry.Id == id);

    internal void ConnectAll()
    {
        foreach (var supervisor in _supervisors) supervisor.Start();
    }

    internal Task DisconnectAllAsync() =>
        Task.WhenAll(_supervisors.Select(s => s.StopAsync()));

    internal async Task RestartAsync()
    {
        await DisconnectAllAsync();
        ConnectAll();
    }

    internal void Nudge()
    {
        foreach (var supervisor in _supervisors) supervisor.Nudge();
    }

    // ------------------------------------------------------- changes the profile

    /// <summary>Adds a tunnel.</summary>
    internal void Add(Entry entry)
    {
        Attach(new Supervisor(entry, _options));
        Changed?.Invoke();
    }

    /// <summary>
    /// Replaces a tunnel's settings: the old connection is torn down and, if the tunnel was wanted, a new
    /// one is made with the new ones. Its activity store carries across, so the day's numbers do not
    /// restart because someone fixed a key's path.
    /// </summary>
    internal async Task ReplaceAsync(Entry entry)
    {
        var old = Find(entry.Id);
        if (old is null)
        {
            Add(entry);
            return;
        }

        // Off and Failed mean nobody wants the tunnel running, so the replacement is only started
        // when the old one was in another state.
        var wanted = old.Status.State is not (TunnelState.Off or TunnelState.Failed);
        await old.StopAsync();
        // Handlers come off before the slot is swapped, so the old supervisor can raise no more
        // changes through this host.
        Detach(old);
        // Passing the old activity keeps the open, carried and drop numbers across the
        // replacement.
        var replacement = new Supervisor(entry, _options, old.Activity);
        // The replacement takes the old one's slot, so the tunnel keeps its place in the list and
        // the menu.
        _supervisors[_supervisors.IndexOf(old)] = replacement;
        Hook(replacement);
        if (wanted) replacement.Start();
        Changed?.Invoke();
    }

    internal async Task RemoveAsync(string id)
    {
        var supervisor = Find(id);
        if (supervisor is null) return;
        await supervisor.StopAsync();
        Detach(supervisor);
        _supervisors.Remove(supervisor);
        Changed?.Invoke();
    }

    internal void TrustAndConnect(string id)
    {
        // Does nothing unless the tunnel exists and currently reports a changed host key.
        if (Find(id) is not { Status.HostKeyChange: { } change } supervisor) return;
        // The key is trusted before the restart, so the new attempt accepts it.
        KnownHosts.Trust(_options.KnownHostsPath, change);
        supervisor.Start();
    }

    /// <summary>
    /// A worst-to-best rollup for the tray icon, with a short summary of each failing or reconnecting
    /// tunnel for the tooltip.
    /// </summary>
    internal (App.TrayState State, string Tooltip, int Connected, int Total) Summary()
    {
        // Tunnels that are Off count neither toward the total nor toward the state.
        var statuses = Supervisors.Select(s => (s.Entry, s.Status)).Where(x => x.Status.State != TunnelState.Off)
            .ToList();
        var total = statuses.Count;
        var connected = statuses.Count(x => x.Status.State == TunnelState.Connected);
        // Any failure outranks reconnecting; for example, 2 of 3 connected with none failed shows
        // Reconnecting.
        var state = total == 0 ? App.TrayState.Grey
            : statuses.Any(x => x.Status.State == TunnelState.Failed) ? App.TrayState.Red
            : connected < total ? App.TrayState.Amber
            : App.TrayState.Green;

        var overall = App.Locale.N("{count}/{total} connected", connected, ("total", total));
        var lines = new List<string> { "pelneNor.us - " + overall };
        foreach (var (entry, status) in statuses)
        {
            // An empty reason text counts as no reason, so the tooltip never ends in a bare dash.
            var reason = status.Reason?.ToString() is { Length: > 0 } text ? text : null;
            var description = status.State switch
            {
                TunnelState.Reconnecting => reason is null
                    ? App.Locale.T("{server}: reconnecting, attempt {attempt}",
                        ("server", entry.Server), ("attempt", status.Attempt))
                    : App.Locale.T("{server}: reconnecting, attempt {attempt} - {reason}",
                        ("server", entry.Server), ("attempt", status.Attempt), ("reason", reason)),
                TunnelState.Failed => reason is null
                    ? App.Locale.T("{server}: failed", ("server", entry.Server))
                    : App.Locale.T("{server}: failed - {reason}", ("server", entry.Server), ("reason", reason)),
                _ => null,
            };
            if (description is not null) lines.Add(description);
        }

        // Every tunnel with open connections, whatever its state.
        foreach (var supervisor in _supervisors)
        {
            var open = supervisor.Activity.Snapshot().Open;
            if (open > 0)
                lines.Add(App.Locale.N("{server}: {count} open", open, ("server", supervisor.Entry.Server)));
        }

        return (state, string.Join("\n", lines), connected, total);
    }

    void Attach(Supervisor s)
    {
        Hook(s);
        _supervisors.Add(s);
    }

    void Hook(Supervisor s)
    {
        s.Changed += OnChanged;
        s.Activity.Changed += OnActivity;
    }

    void Detach(Supervisor s)
    {
        s.Changed -= OnChanged;
        s.Activity.Changed -= OnActivity;
    }

    void OnChanged(Supervisor _) => Changed?.Invoke();
    void OnActivity() => Changed?.Invoke();

    public async ValueTask DisposeAsync() => await DisconnectAllAsync().ConfigureAwait(false);
}
