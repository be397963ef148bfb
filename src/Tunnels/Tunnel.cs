using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Tmds.Ssh;

namespace pelneNor.Tunnels;

// A failed attempt, with the reason to show. Final ones - a host key that no longer matches,
// a key the server refuses - are not retried; every other failure is retried on the backoff
// schedule.
internal sealed class TunnelFailure(App.Phrase reason, bool final, Exception? cause = null) : Exception(reason, cause)
{
    internal App.Phrase Reason { get; } = reason;
    internal bool Final { get; } = final;
    internal HostKeyChange? HostKeyChange { get; init; }
}

// One open ssh connection carrying a local port forward or a remote one. Ended fires when the
// connection or the forward stops; disposing closes both.
internal sealed class Tunnel : IAsyncDisposable
{
    private readonly SshClient _client;
    private readonly IDisposable _forward;
    private readonly ProxyRelay? _relay;
    private readonly CancellationTokenSource _ended;
    private int _disposed;
    private Tunnel(SshClient client, IDisposable forward, ProxyRelay? relay, CancellationToken forwardStopped)
    {
        _client = client;
        _forward = forward;
        _relay = relay;
        _ended = CancellationTokenSource.CreateLinkedTokenSource(client.Disconnected, forwardStopped);
    }
    internal CancellationToken Ended => _ended.Token;

    // notes receives the ssh client's log, if given.
    internal static async Task<Tunnel> OpenAsync(Entry entry, TunnelOptions options, CancellationToken cancel, Microsoft.Extensions.Logging.ILoggerFactory? notes = null)
    {
        // ssh_config(5) supplies what the entry leaves unset, jump hosts included.
        Route route = await SshConfig.ResolveAsync(entry, options.SshConfigPath, cancel).ConfigureAwait(false);
        // Keys are looked up under the entry's own name and port, not the resolved host, so a
        // changed ssh configuration does not change what is remembered.
        var remembered = KnownHosts.RememberedKeys(options.KnownHostsPath, entry.Server, entry.EffectiveSshPort);
        string? presentedKey = null, firstKey = null;
        // Through a jump or command the client connects to the relay's local port on loopback
        // instead of the host.
        var relay = route.Proxied ? ProxyRelay.Start(SshConfig.ProxyStart(route, entry, options.SshConfigPath)) : null;
        var settings = new SshClientSettings
        {
            HostName = relay is null ? route.HostName : IPAddress.Loopback.ToString(),
            Port = relay?.Port ?? route.Port,
            UserName = route.User,
            Credentials = [KeyCredential(entry.PrivateKey)],
            UserKnownHostsFilePaths = [], GlobalKnownHostsFilePaths = [],   // decided in the callback instead
            UpdateKnownHostsFileAfterAuthentication = false,
            HostAuthentication = new HostAuthentication((context, _) =>
            {
                // With no key remembered the first one is trusted, and remembered once
                // connected; otherwise only a remembered key is accepted.
                string key = context.ConnectionInfo.ServerKey.Key.ToString();
                // The first key is only noted here; it is written after the connection succeeds,
                // so a failed attempt remembers nothing.
                if (remembered.Count is 0) { firstKey = key; return ValueTask.FromResult(true); }
                if (KnownHosts.IsRemembered(remembered, key)) return ValueTask.FromResult(true);
                // Kept so the failure below reports a changed key rather than a generic error.
                presentedKey = key;
                return ValueTask.FromResult(false);
            }),
            ConnectTimeout = options.ConnectTimeout,
            KeepAliveInterval = options.KeepAliveInterval,
            KeepAliveCountMax = options.KeepAliveCountMax,
            AutoConnect = false, AutoReconnect = false,
            BatchMode = true
        };
        // The algorithms of the remembered keys are offered first, so the server presents a
        // key that can be recognised.
        settings.ServerHostKeyAlgorithms = PreferRemembered(settings.ServerHostKeyAlgorithms, remembered);

        var client = notes is null ? new SshClient(settings) : new SshClient(settings, notes);
        try
        {
            try { await client.ConnectAsync(cancel).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
            {
                // A changed host key is checked first and is final: retrying would only meet the
                // same key.
                if (presentedKey is not null)
                    throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("The server's identity has changed - its host key is not the one remembered")), true, e)
                    { HostKeyChange = new HostKeyChange(entry.Server, entry.EffectiveSshPort, KnownHosts.Remembered(options.KnownHostsPath, entry.Server, entry.EffectiveSshPort), presentedKey) };
                if (IsRefusedKey(e))
                    throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("The server refused the key")), true, e);
                // A failed relay often explains the failure better than the client's error;
                // whether it is final is the relay's call.
                if (relay is not null && await relay.FailureAsync().ConfigureAwait(false) is { } way)
                    throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("On the way to {server}: {said}", ("server", entry.Server), ("said", way.Text))), way.Final, e);
                throw new TunnelFailure(App.Phrase.As(Describe(e)), false, e);
            }
            // Saved before the forward starts, so a port clash still keeps the key just accepted.
            if (firstKey is not null) KnownHosts.Remember(options.KnownHostsPath, entry.Server, entry.EffectiveSshPort, firstKey);
            (IDisposable stop, CancellationToken stopped) = await StartForwardAsync(client, entry, cancel).ConfigureAwait(false);
            return new Tunnel(client, stop, relay, stopped);
        }
        catch { client.Dispose(); if (relay is not null) await relay.DisposeAsync().ConfigureAwait(false); throw; }
    }

    // The client's defaults in their own order, with the types of the remembered keys moved to
    // the front - never added. An ssh-rsa key is also offered under its SHA-2 signature names.
    private static AlgorithmList PreferRemembered(IEnumerable<string> defaults, List<string> remembered)
    {
        var inDefaults = defaults.ToList();
        // The type is the first space-separated field of a remembered key, e.g. "ssh-ed25519
        // AAAA…".
        var first = remembered.Select(k => k.Split(' ')[0])
            .SelectMany(type => type is "ssh-rsa"
                ? new[] { "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa" }
                : new[] { type })
            .Where(inDefaults.Contains).Distinct();
        var order = new AlgorithmList();
        // Distinct keeps each type at its first place: the preferred ones lead and the defaults
        // follow without duplicates.
        foreach (string type in first.Concat(inDefaults).Distinct()) order.Add(type);
        return order;
    }

    private static async Task<(IDisposable stop, CancellationToken stopped)> StartForwardAsync(SshClient client, Entry entry, CancellationToken cancel)
    {
        try
        {
            if (entry.Direction is Direction.Forward)
            {
                LocalForward forward = await client.StartForwardAsync(
                    new IPEndPoint(IPAddress.Loopback, entry.LocalPort),
                    new RemoteHostEndPoint("localhost", entry.RemotePort), cancel).ConfigureAwait(false);
                return (forward, forward.Stopped);
            }
            RemoteForward remote = await client.StartRemoteForwardAsync(
                new RemoteIPListenEndPoint("localhost", entry.RemotePort),
                new IPEndPoint(IPAddress.Loopback, entry.LocalPort), cancel).ConfigureAwait(false);
            return (remote, remote.Stopped);
        }
        catch (SocketException se) when (se.SocketErrorCode is SocketError.AddressAlreadyInUse)
        {
            int local = entry.LocalPort;
            throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("Port {port} is already in use on this machine", ("port", local))), false, se);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // A failure already built here passes through unchanged.
            if (e is TunnelFailure) throw;
            int remote = entry.RemotePort;
            // A remote forward whose bind the server refuses is almost always the remnant of
            // an earlier session still holding the port.
            if (entry.Direction is Direction.Reverse)
                throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("The server would not listen on its port {port} - usually it is still holding it for a connection that has died", ("port", remote))), false, e);
            string said = Describe(e);
            throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("The tunnel to port {port} could not be started: {said}", ("port", remote), ("said", said))), false, e);
        }
    }

    private static PrivateKeyCredential KeyCredential(string pem)
    {
        // Tmds reads OpenSSH-format keys; a PKCS#1 RSA key is loaded through .NET's RSA instead.
        if (pem.Contains("BEGIN RSA PRIVATE KEY", StringComparison.Ordinal))
            return new Pkcs1Credential(pem);
        return new PrivateKeyCredential(pem.ToCharArray(), null, "pelneNor");
    }

    // A credential for a PKCS#1 PEM RSA key.
    private sealed class Pkcs1Credential(string pem)
        : PrivateKeyCredential((_) => Load(pem), "pelneNor")
    {
        private static ValueTask<Key> Load(string pem)
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            return ValueTask.FromResult(new Key(rsa));
        }
    }

    private static bool IsRefusedKey(Exception e)
    {
        // The whole inner chain is searched, as the authentication error may be wrapped.
        for (Exception? x = e; x is not null; x = x.InnerException)
            if (x.Message.Contains("authentic", StringComparison.OrdinalIgnoreCase) ||
                x.Message.Contains("permission denied", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // The message worth showing: the first socket error on the way down, or else the
    // innermost exception's.
    internal static string Describe(Exception e)
    {
        Exception root = e;
        while (root.InnerException is not null && root is not SocketException) root = root.InnerException;
        return root.Message.TrimEnd('.');
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _forward.Dispose();
        _client.Dispose();
        if (_relay is not null) await _relay.DisposeAsync().ConfigureAwait(false);
        _ended.Dispose();
    }
}
