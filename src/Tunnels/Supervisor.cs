namespace pelneNor.Tunnels;

// Keeps one tunnel alive for as long as it stays switched on: opens it, and reopens it whenever
// it ends, waiting between attempts on the backoff schedule - or less, when nudged.
internal sealed class Supervisor : IAsyncDisposable
{
    private readonly TunnelOptions _options;
    private CancellationTokenSource? _run;
    private readonly object _gate = new();
    private Task _loop = Task.CompletedTask;
    // Completed by Nudge to end a backoff wait early.
    private TaskCompletionSource _nudge = NewNudge();
    // The record of this tunnel's attempts and connections.
    internal TunnelActivity Activity { get; }
    private TunnelStatus _status = TunnelStatus.Off;

    internal Supervisor(Entry entry, TunnelOptions options, TunnelActivity? activity = null)
    {
        Entry = entry;
        _options = options;
        Activity = activity ?? new TunnelActivity();
    }
    internal Entry Entry { get; }
    internal TunnelStatus Status { get { lock (_gate) return _status; } }
    internal event Action<Supervisor>? Changed;

    internal void Start()
    {
        // An incomplete entry has nothing to connect to and is not opened.
        if (!Entry.IsComplete) return;
        lock (_gate)
        {
            if (_run is not null) return;
            _run = new CancellationTokenSource();
            // The token is read inside the lock, so this run always sees its own source.
            _loop = Task.Run(() => RunAsync(_run.Token));
        }
    }

    internal async Task StopAsync()
    {
        CancellationTokenSource? run;
        Task loop;
        lock (_gate)
        {
            run = _run; loop = _loop;
            // Cancel inside the lock: nothing can supersede this run between reading it and
            // cancelling it.
            run?.Cancel();
        }
        if (run is null)
        {
            // Off already - including a run that ended on a final failure and left the
            // status on Failed: switching off leaves it Off.
            if (Status.State is TunnelState.Failed) Set(TunnelStatus.Off);
            return;
        }
        await loop.ConfigureAwait(false);
        // Only cleared if still this run: a Start after the cancel may already have set a newer
        // one.
        lock (_gate) { if (_run == run) _run = null; }   // the run may have stopped itself
        run.Dispose();
    }

    // Something outside the connection says a fresh attempt is worth making now - the network
    // is back, say: an attempt still waiting out its backoff is overtaken, and the schedule
    // starts again from its first step.
    internal void Nudge()
    {
        TaskCompletionSource nudge;
        lock (_gate) nudge = _nudge;
        // A nudge with no wait in progress completes a source the next wait replaces, so it is
        // lost rather than saved up.
        nudge.TrySetResult();       // quietly a no-op unless an attempt is actually waiting
    }

    private async Task RunAsync(CancellationToken stop)
    {
        var attempt = 0;
        App.Phrase? reason = null;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                Set(new TunnelStatus(TunnelState.Connecting, attempt, reason));
                Tunnel? tunnel = null;
                // A final failure ends the run and keeps Failed; any other failure only records
                // its reason and falls through to the backoff.
                try { tunnel = await Tunnel.OpenAsync(Entry, _options, stop, Activity.Attempt()).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                catch (TunnelFailure tf) when (tf.Final)
                {
                    Set(new TunnelStatus(TunnelState.Failed, attempt, tf.Reason) { HostKeyChange = tf.HostKeyChange });
                    return;
                }
                catch (Exception e) { reason = e is TunnelFailure tf ? tf.Reason : App.Phrase.As(Tunnel.Describe(e)); }

                if (tunnel is not null)
                {
                    // A successful connection resets the schedule, so the next drop starts again
                    // at its first step.
                    attempt = 0;
                    Activity.Connected();
                    Set(new TunnelStatus(TunnelState.Connected));
                    try
                    {
                        using var either = CancellationTokenSource.CreateLinkedTokenSource(tunnel.Ended, stop);
                        // Waits until the connection or forward ends, or the tunnel is switched
                        // off.
                        await Task.Delay(-1, either.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                    await tunnel.DisposeAsync().ConfigureAwait(false);
                    Activity.Ended(!stop.IsCancellationRequested);
                    // Switched off while connected: no reconnect, and Ended was recorded as not a
                    // drop.
                    if (stop.IsCancellationRequested) break;
                    reason = App.Locale.Later(() => App.Locale.T("The connection dropped"));
                }
                attempt++;
                var delay = _options.Backoff.Delay(attempt);
                Set(new TunnelStatus(TunnelState.Reconnecting, attempt, reason) { NextAttempt = DateTimeOffset.Now + delay });
                // A nudge ends the wait early, and the schedule then begins again rather than
                // climbing on.
                if (await WaitAsync(delay, stop).ConfigureAwait(false)) attempt = 0;
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            // Failed survives the end of the run so its reason stays shown until the tunnel is
            // switched off.
            if (Status.State is not TunnelState.Failed) Set(TunnelStatus.Off);
            // When cancelled, StopAsync clears and disposes the source; only a run that ended by
            // itself does it here.
            if (!stop.IsCancellationRequested)
            {
                CancellationTokenSource? done = null;
                lock (_gate)
                {
                    // A run that ended on its own forgets itself - unless a newer run has
                    // already taken its place.
                    if (_run is not null && _run.Token == stop) { done = _run; _run = null; }
                }
                done?.Dispose();
            }
        }
    }

    // Whether the wait was ended by a nudge. Each wait gets a fresh nudge to race the delay.
    private async Task<bool> WaitAsync(TimeSpan delay, CancellationToken stop)
    {
        TaskCompletionSource nudge;
        lock (_gate) nudge = _nudge = NewNudge();
        var woke = await Task.WhenAny(Task.Delay(delay, stop), nudge.Task).ConfigureAwait(false);
        // A stop during the wait throws rather than counting as a nudge or a timeout.
        stop.ThrowIfCancellationRequested();
        return woke == nudge.Task;
    }

    private void Set(TunnelStatus status)
    {
        lock (_gate)
        {
            // An unchanged status is not reported again.
            if (_status == status) return;
            _status = status;
        }
        // Raised outside the lock, so handlers may read Status or call back without deadlocking.
        Changed?.Invoke(this);
    }

    private static TaskCompletionSource NewNudge() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
