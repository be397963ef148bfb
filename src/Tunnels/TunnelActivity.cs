using Microsoft.Extensions.Logging;

namespace pelneNor.Tunnels;

/// <summary>
/// What one tunnel is doing right now.
/// </summary>
sealed record ActivitySnapshot(int Open, DateTimeOffset? LastUsed, DateTimeOffset? ConnectedSince,
    int CarriedSince, int DropsToday)
{
    internal static readonly ActivitySnapshot None = new(0, null, null, 0, 0);
}

/// <summary>
/// One tunnel's account of how it is doing: since when it is connected, how many connections are open now,
/// how many it has carried, when the last one began or ended, and how often it dropped today. The display
/// knows nothing of the forwarder behind it. Connections are counted from the events the forwarder logs
/// (each connection opening and each one ending).
/// </summary>
sealed class TunnelActivity
{
    readonly Func<DateTimeOffset> _now;
    readonly object _gate = new();
    // Bumped each time an attempt starts or the session ends. The forwarder of a session that has ended can
    // still be finishing the connection it was carrying, and that event must not count against the next
    // session. Events from an earlier session are ignored rather than raced.
    int _session;
    // Keyed by connection, not a running sum: an ending whose opening was never logged must not take the
    // count below zero.
    readonly Dictionary<string, int> _open = new();
    int _count;
    // Only grows within a session; it tells a tunnel that has carried nothing apart from one that has.
    int _carried;
    DateTimeOffset? _lastUsed;
    DateTimeOffset? _connectedSince;
    // Drops are counted for the current day only.
    DateOnly _dropDay;
    int _drops;

    internal TunnelActivity(Func<DateTimeOffset>? now = null) =>
        _now = now ?? (() => DateTimeOffset.Now);

    internal event Action? Changed;

    internal ActivitySnapshot Snapshot()
    {
        // Drops from an earlier day read as zero without the stored count being reset here.
        lock (_gate) return new ActivitySnapshot(_count, _lastUsed, _connectedSince, _carried,
            _dropDay == Today() ? _drops : 0);
    }

    /// <summary>
    /// The logger one attempt's forwarder logs its events to. Each attempt gets a fresh number, so events
    /// from the forwarder of an earlier attempt are ignored.
    /// </summary>
    internal ILoggerFactory Attempt()
    {
        int session;
        // A new attempt starts from no open and no carried connections, and the incremented number
        // lets events from older attempts be recognised.
        lock (_gate) { session = ++_session; _open.Clear(); _count = 0; _carried = 0; }
        return new Notes(this, session);
    }

    internal void Connected()
    {
        lock (_gate) _connectedSince = _now();
        // Raised outside the lock, so a handler that calls Snapshot cannot deadlock on the gate.
        Changed?.Invoke();
    }

    /// <remarks>
    /// Bumping the session number first is what keeps the forwarder of the session being thrown away from counting
    /// against the next one: its connections are still ending.
    /// </remarks>
    internal void Ended(bool dropped)
    {
        lock (_gate)
        {
            _session++;
            // Connections still open when the session ends were in use until now.
            if (_count > 0)
                _lastUsed = _now();
            _open.Clear();
            _count = 0;
            _carried = 0;
            _connectedSince = null;
            if (dropped)
            {
                var today = Today();
                // The day's count restarts on the first drop of a new local day; an ending that is
                // not a drop never touches it.
                if (_dropDay != today)
                {
                    _dropDay = today;
                    _drops = 0;
                }
                _drops++;
            }
        }
        Changed?.Invoke();
    }

    void Opened(int session, string connection)
    {
        lock (_gate)
        {
            // An event from an earlier attempt's forwarder is dropped, so a session that was
            // thrown away cannot change the numbers of the current one.
            if (session != _session)
                return;
            // A connection key can repeat while still open, so each key holds a count; two
            // openings then one ending leave the key at 1 and the total at 1.
            _open[connection] = _open.GetValueOrDefault(connection) + 1;
            _count++;
            _carried++;
            _lastUsed = _now();
        }
        Changed?.Invoke();
    }

    void Ended(int session, string connection)
    {
        lock (_gate)
        {
            if (session != _session)
                return;
            // Only endings matched to a logged opening lower the count.
            if (_open.TryGetValue(connection, out var open))
            {
                if (open <= 1) _open.Remove(connection);
                else _open[connection] = open - 1;
                _count--;
            }
            else
            {
                // An ending whose opening was never seen still counts as carried, but leaves the
                // open count alone so it never goes below zero.
                _carried++;
            }
            _lastUsed = _now();
        }
        Changed?.Invoke();
    }

    // Days are counted by the local clock.
    DateOnly Today() => DateOnly.FromDateTime(_now().LocalDateTime);

    /// <summary>Test seam: every event the forwarder wrote, as the mapping saw it.</summary>
    internal static event Action<LogLevel, string>? SeenForTest;

    /// <summary>Test seam: logs one of the events by the name the forwarder gives it, so the mapping can be exercised without sshd.</summary>
    internal static void NoteForTest(ILoggerFactory notes, string name, string source, string target) =>
        notes.CreateLogger("test").Log<IReadOnlyList<KeyValuePair<string, object?>>>(LogLevel.Information,
            new EventId(0, name), [new("SourceEndPoint", source), new("TargetEndPoint", target)],
            null, (_, _) => name);

    sealed class Notes(TunnelActivity activity, int session) : ILoggerFactory, IDisposable, ILogger
    {
        public ILogger CreateLogger(string _) => this;
        public void AddProvider(ILoggerProvider _) { }

        // Nothing here has a scope worth returning.
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;
        /// <summary>
        /// Below Information nothing is wanted, so the forwarder can skip building those events.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Only these event names change the counts; every other event is passed through to the
            // test seam unchanged.
            switch (eventId.Name)
            {
                case "ForwardConnection":
                    activity.Opened(session, Connection(state));
                    break;
                case "ForwardConnectionClosed":
                case "ForwardConnectionAborted":
                case "ForwardConnectionFailed":
                    activity.Ended(session, Connection(state));
                    break;
            }
            SeenForTest?.Invoke(logLevel, eventId.Name!);
        }

        static string Connection<TState>(TState state)
        {
            if (state is IReadOnlyList<KeyValuePair<string, object?>> fields)
            {
                string? source = null;
                string? target = null;
                foreach (var (key, value) in fields)
                {
                    if (key == "SourceEndPoint")
                        source = value?.ToString();
                    else if (key == "TargetEndPoint")
                        target = value?.ToString();
                }
                if (source is not null || target is not null)
                    return source + " " + target;
            }
            // Without either endpoint there is nothing to identify the connection by.
            return state?.ToString() ?? "";
        }

        public void Dispose() { }
    }
}
