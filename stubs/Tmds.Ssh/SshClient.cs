// A stand-in for the Tmds.Ssh library, built on SSH.NET, with only what the program calls.
using System.Net;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Tmds.Ssh;

/// <summary>One SSH connection: connected once by ConnectAsync, over for good once Disconnected fires.</summary>
public sealed class SshClient : IDisposable
{
    private readonly SshClientSettings _settings;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly CancellationTokenSource _disconnected = new();
    private readonly List<IDisposable> _forwards = [];
    private readonly object _gate = new();
    private Renci.SshNet.SshClient? _ssh;
    private Timer? _watchdog;
    private bool _disposed;

    public SshClient(SshClientSettings settings) : this(settings, null) { }

    // SSH.NET keeps a blocked thread-pool thread per forwarded connection, and the pool adds threads
    // only slowly: a burst of connections would wait seconds for one. The pool is let grow at once.
    static SshClient()
    {
        ThreadPool.GetMinThreads(out int workers, out int io);
        if (workers < 128) ThreadPool.SetMinThreads(128, io);
    }

    public SshClient(SshClientSettings settings, ILoggerFactory? loggerFactory)
    {
        _settings = settings;
        _loggerFactory = loggerFactory;
        Logger = loggerFactory?.CreateLogger("Tmds.Ssh.SshClient");
    }

    /// <summary>Cancelled when the session ends: the server or the network dropped it, or it was disposed.</summary>
    public CancellationToken Disconnected => _disconnected.Token;

    internal ILogger? Logger { get; }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        var info = await ConnectionInfoAsync(cancellationToken).ConfigureAwait(false);
        var ssh = _ssh = new Renci.SshNet.SshClient(info);
        ssh.HostKeyReceived += (_, e) => e.CanTrust = Trust(e, cancellationToken);
        ssh.ErrorOccurred += (_, _) => End();
        if (_settings.KeepAliveInterval > TimeSpan.Zero) ssh.KeepAliveInterval = _settings.KeepAliveInterval;

        // SSH.NET's asynchronous connect fails under Mono ("None of the discovered or specified
        // addresses match the socket address family": a dual-mode socket given a DnsEndPoint), so
        // the synchronous one runs on the pool. It does not always stop at ConnectionInfo.Timeout
        // (a server that accepts and never speaks holds it), so the whole connect is bounded by
        // ConnectTimeout here; at that time, or when cancelled, the client is disposed and the
        // attempt abandoned.
        Task connect = Task.Run(ssh.Connect);
        using var giveUp = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        giveUp.CancelAfter(_settings.ConnectTimeout);
        var abandoned = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (giveUp.Token.Register(() => abandoned.TrySetResult(true)))
        {
            if (await Task.WhenAny(connect, abandoned.Task).ConfigureAwait(false) != connect)
            {
                _ = connect.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
                try { ssh.Dispose(); } catch (Exception) { }
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException($"Connection to {_settings.HostName} port {_settings.Port} timed out");
            }
        }
        await connect.ConfigureAwait(false);

        // SSH.NET notices a dead transport when a read or a keep-alive fails (ErrorOccurred); the
        // watchdog also ends the session when the connection has quietly gone.
        if (_settings.KeepAliveInterval > TimeSpan.Zero)
            lock (_gate)
            {
                if (!_disposed)
                    _watchdog = new Timer(_ => { if (!ssh.IsConnected) End(); }, null, _settings.KeepAliveInterval, _settings.KeepAliveInterval);
            }
    }

    private async Task<Renci.SshNet.ConnectionInfo> ConnectionInfoAsync(CancellationToken cancellationToken)
    {
        var keys = new List<IPrivateKeySource>();
        foreach (Credential credential in _settings.Credentials)
            keys.Add(await credential.LoadAsync(cancellationToken).ConfigureAwait(false));
        var info = new Renci.SshNet.ConnectionInfo(_settings.HostName, _settings.Port, _settings.UserName,
            new PrivateKeyAuthenticationMethod(_settings.UserName, keys.ToArray()))
        {
            Timeout = _settings.ConnectTimeout,
            LoggerFactory = _loggerFactory,
        };
        // Only the listed algorithms are offered, in the listed order.
        var wanted = _settings.ServerHostKeyAlgorithms.Where(info.HostKeyAlgorithms.ContainsKey).Distinct().ToList();
        foreach (string name in info.HostKeyAlgorithms.Keys.Except(wanted).ToList()) info.HostKeyAlgorithms.Remove(name);
        for (int i = 0; i < wanted.Count; i++) info.HostKeyAlgorithms.SetPosition(wanted[i], i);
        return info;
    }

    private bool Trust(HostKeyEventArgs e, CancellationToken cancellationToken)
    {
        if (_settings.HostAuthentication is not { } authenticate) return false;
        var context = new HostAuthenticationContext(new SshConnectionInfo(new HostKey(new PublicKey(e.HostKey))));
        // SSH.NET asks on its own thread during key exchange and waits for the answer.
        return authenticate(context, cancellationToken).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Listens on a local endpoint; each connection is carried to the remote host and port through the server.</summary>
    public async Task<LocalForward> StartForwardAsync(EndPoint bindEndPoint, RemoteHostEndPoint remoteEndPoint, CancellationToken cancellationToken = default)
    {
        var forward = new LocalForward(Connected(), this, bindEndPoint, remoteEndPoint);
        await Adopt(forward, forward.StartAsync(cancellationToken)).ConfigureAwait(false);
        return forward;
    }

    /// <summary>Asks the server to listen; each connection it gets is carried to the local endpoint.</summary>
    public async Task<RemoteForward> StartRemoteForwardAsync(RemoteIPListenEndPoint bindEndPoint, EndPoint localEndPoint, CancellationToken cancellationToken = default)
    {
        var forward = new RemoteForward(Connected(), this, bindEndPoint, localEndPoint);
        await Adopt(forward, forward.StartAsync(cancellationToken)).ConfigureAwait(false);
        return forward;
    }

    private Renci.SshNet.SshClient Connected()
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SshClient));
            if (_ssh is not { IsConnected: true } ssh || _disconnected.IsCancellationRequested)
                throw new SshConnectionException("The client is not connected.");
            return ssh;
        }
    }

    // A forward that started is disposed with the client; one that failed is disposed at once.
    private async Task Adopt(IDisposable forward, Task start)
    {
        try { await start.ConfigureAwait(false); }
        catch { forward.Dispose(); throw; }
        lock (_gate) _forwards.Add(forward);
    }

    // Called from SSH.NET's threads: the token is cancelled elsewhere, so what its listeners do
    // (dispose this client, say) cannot wait on the thread that raised the event.
    private void End()
    {
        if (_disconnected.IsCancellationRequested) return;
        _ = Task.Run(() => { try { _disconnected.Cancel(); } catch (ObjectDisposedException) { } });
    }

    public void Dispose()
    {
        List<IDisposable> forwards;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            forwards = [.. _forwards];
            _forwards.Clear();
        }
        lock (_gate) _watchdog?.Dispose();
        try { _disconnected.Cancel(); } catch (AggregateException) { }
        foreach (IDisposable forward in forwards) forward.Dispose();
        _ssh?.Dispose();
    }
}
