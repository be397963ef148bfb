/*
 * Runs real tunnels end to end. Each test makes an entry with a fresh ed25519 key and starts an
 * Sshd that authorizes the matching restricted line. It opens the entry through a TunnelHost,
 * polls the Supervisor's Status until a state is reached, and then sends bytes through a local
 * echo listener. Servers and listeners go into _ends and are stopped in Dispose after the host
 * disconnects. Asked runs the system ssh with the same key to probe what the authorized line
 * allows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using pelneNor.Ssh;
using pelneNor.Tunnels;
using pelneNor.Ui;

namespace pelneNor.Tests;

/// <summary>Each entry's tunnel against Debian's sshd, through TunnelHost and Supervisor as the program joins them.</summary>
public class TunnelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder and its own
    /// known_hosts.
    /// </summary>
    readonly string _folder = Directory.CreateDirectory(Path.Combine(Sandbox.Folder, "tunnels-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<IDisposable> _ends = [];
    TunnelHost? _host;

    string KnownHosts => Path.Combine(_folder, "known_hosts");

    public void Dispose()
    {
        // The tunnels are disconnected before the servers and listeners stop, so they end on
        // request rather than by losing their server. The wait is bounded at 20 seconds.
        _host?.DisconnectAllAsync().Wait(TimeSpan.FromSeconds(20));
        foreach (var end in _ends) end.Dispose();
    }

    /// <summary>An entry with the key the program makes for a new one, and the authorized_keys line the program copies for it.</summary>
    internal static (Entry Entry, string Authorized) Made(Direction way, int local, int remote, int sshPort, string server = "127.0.0.1", string user = "")
    {
        // A new key for each call, so each entry's authorized line admits only that entry.
        string key = SshKey.GenerateEd25519(SshKey.LocalComment);
        // An empty user falls back to the current user. The alias test passes a space to avoid
        // that fallback and then clears User itself.
        var entry = new Entry(server, sshPort, user.Length > 0 ? user : Environment.UserName, way, local, remote, key) { Id = Guid.NewGuid().ToString("N") };
        // The line is built from the direction and the remote port, so it can be limited to that
        // one forward; the first two tests probe this with the system ssh.
        return (entry, SshKey.FromPrivate(key).AuthorizedKeysLine(way, remote));
    }

    Sshd Server(params string[] authorized)
    {
        var sshd = new Sshd(authorized);
        _ends.Add(sshd);
        return sshd;
    }

    Supervisor Host(Entry entry, TunnelOptions? options = null)
    {
        // By default the options hold only the test's known_hosts path. The host is kept in _host
        // for Nudge and Dispose.
        _host = new TunnelHost([entry], options ?? new TunnelOptions(KnownHosts));
        _host.ConnectAll();
        // Only one entry is passed in, so the first supervisor is that entry's.
        return _host.Supervisors[0];
    }

    /// <summary>Echoes what it reads, on 127.0.0.1.</summary>
    int Echo(int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // Stopping the listener makes AcceptTcpClientAsync throw, which ends the accept loop
        // below.
        _ends.Add(new Ending(listener.Stop));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    // Copies each client's bytes back to it until it closes; an IOException from a
                    // reset ends that copy quietly.
                    using (client) try { await client.GetStream().CopyToAsync(client.GetStream()); } catch (IOException) { }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Sends the text and requires it back exactly. The client is returned still open, so a test
    /// can hold several connections at once.
    /// </summary>
    static TcpClient Through(int port, string said = "hello")
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        client.ReceiveTimeout = 10000;
        var stream = client.GetStream();
        byte[] bytes = Encoding.ASCII.GetBytes(said);
        stream.Write(bytes, 0, bytes.Length);
        var back = new byte[bytes.Length];
        // Read may return fewer bytes than asked, so the loop runs until the buffer is full. A
        // read of 0 means the other end closed before echoing everything; a stall fails after the
        // 10-second receive timeout.
        for (int read = 0; read < back.Length;) read += stream.Read(back, read, back.Length - read) is > 0 and var n ? n : throw new IOException("closed");
        Assert.Equal(said, Encoding.ASCII.GetString(back));
        return client;
    }

    /// <summary>What this machine's ssh gets from the server, holding the entry's own key.</summary>
    (int Code, string Out, string Error) Asked(Entry entry, int sshPort, string options, string command = "", string input = "")
    {
        string key = Path.Combine(_folder, "key-" + entry.Id);
        File.WriteAllText(key, entry.PrivateKey);
        // ssh refuses a private key file that others can read, hence mode 600.
        Sshd.Run("chmod", $"600 {key}");
        // -F /dev/null ignores any user config. Host-key checking is off because these probes test
        // the authorized line, not the server's key.
        using var ssh = Process.Start(new ProcessStartInfo("ssh",
            $"-F /dev/null -i {key} -p {sshPort} -o BatchMode=yes -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null {options} {Environment.UserName}@127.0.0.1 {command}")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        ssh.StandardInput.Write(input);
        // Input is closed at once so a command that reads stdin can end. Stderr is read
        // asynchronously while stdout is read to the end, so neither pipe fills and stalls ssh.
        ssh.StandardInput.Close();
        var error = ssh.StandardError.ReadToEndAsync();
        string said = ssh.StandardOutput.ReadToEnd();
        ssh.WaitForExit();
        return (ssh.ExitCode, said, error.Result);
    }

    static void Wait(Func<bool> done, int seconds = 30, Func<string>? said = null)
    {
        // Polls every 50 ms; on timeout the said callback adds the last status to the failure
        // message.
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out " + said?.Invoke());
            Thread.Sleep(50);
        }
    }

    static void WaitFor(Supervisor s, TunnelState state, int seconds = 30) =>
        Wait(() => s.Status.State == state, seconds, () => $"at {s.Status.State}: {s.Status.Reason}");

    /// <summary>
    /// Turns an action, such as a listener's Stop, into an IDisposable so it can go into _ends.
    /// </summary>
    sealed class Ending(Action end) : IDisposable { public void Dispose() => end(); }

    [Fact]
    public void AForwardCarriesALocalPortToTheServersPort()
    {
        // echo is the target port on the server's side, and local is the port the tunnel listens
        // on. SSH port 0 is replaced once the server's port is known.
        int echo = Echo(), local = Sshd.FreePort();
        var (entry, authorized) = Made(Direction.Forward, local, echo, 0);
        var sshd = Server(authorized);
        var supervisor = Host(entry with { SshPort = sshd.Port });

        WaitFor(supervisor, TunnelState.Connected);
        // An echo through the local port proves that bytes cross the tunnel; using closes the
        // client at once.
        using (Through(local)) { }
        // The first host key is remembered once connected.
        Assert.Contains($"[127.0.0.1]:{sshd.Port} ssh-ed25519 ", File.ReadAllText(KnownHosts));
        // The copied line holds the key to this one forward: no command runs, and no port is published.
        var (code, said, _) = Asked(entry, sshd.Port, "", "echo ran");
        Assert.Equal((1, ""), (code, said));
        // Even a -R request for another free port is refused. ExitOnForwardFailure makes ssh
        // report that refusal on stderr instead of carrying on.
        Assert.Contains("remote port forwarding failed", Asked(entry, sshd.Port, $"-o ExitOnForwardFailure=yes -R {Sshd.FreePort()}:127.0.0.1:{echo}", "echo ran").Error);
    }

    [Fact]
    public void AReverseCarriesTheServersPortToALocalOne()
    {
        // Here echo is the local target, and remote is the port sshd publishes on 127.0.0.1.
        int echo = Echo(), remote = Sshd.FreePort();
        var (entry, authorized) = Made(Direction.Reverse, echo, remote, 0);
        var sshd = Server(authorized);
        var supervisor = Host(entry with { SshPort = sshd.Port });

        WaitFor(supervisor, TunnelState.Connected);
        // The published port may not accept connections the moment the state turns Connected, so
        // connecting is retried until one echoes.
        Wait(() => { try { using (Through(remote)) return true; } catch (Exception e) when (e is SocketException or IOException) { return false; } });
        // Publishing is all the copied line allows: the key reaches no port on the server's side.
        Assert.Contains("administratively prohibited", Asked(entry, sshd.Port, $"-W 127.0.0.1:{echo}", input: "hello").Error);
    }

    [Fact]
    public void AnSshConfigAliasGetsItsHostPortAndUser()
    {
        int echo = Echo(), local = Sshd.FreePort();
        var (entry, authorized) = Made(Direction.Forward, local, echo, 0, server: "tunnelhost", user: " ");
        var sshd = Server(authorized);
        string config = Path.Combine(_folder, "ssh_config");
        // The entry names only the alias, so the host, port and user must all come from this file,
        // given through SshConfigPath.
        File.WriteAllText(config, $"Host tunnelhost\n  HostName 127.0.0.1\n  Port {sshd.Port}\n  User {Environment.UserName}\n");

        var supervisor = Host(entry with { User = "" }, new TunnelOptions(KnownHosts) { SshConfigPath = config });

        WaitFor(supervisor, TunnelState.Connected);
        using (Through(local)) { }
    }

    [Theory]
    [InlineData("ProxyJump {user}@localhost:{port}")]
    [InlineData("ProxyCommand ssh -F {config} -W %h:%p -p {port} {user}@127.0.0.1")]
    public void AJumpHostOrAProxyCommandCarriesTheConnection(string proxy)
    {
        int echo = Echo(), local = Sshd.FreePort();
        var (entry, authorized) = Made(Direction.Forward, local, echo, 0, server: "behind");
        // The way in has a key of its own, not limited to the tunnel's one port.
        string jumpKey = Path.Combine(_folder, "jump");
        Sshd.Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {jumpKey}");
        // The server authorizes both the tunnel's restricted key and the jump key.
        var sshd = Server(authorized, File.ReadAllText(jumpKey + ".pub").Trim());
        string config = Path.Combine(_folder, "ssh_config");
        // Host * gives the proxy hop its own key and turns off host-key checking for that hop.
        File.WriteAllText(config,
            $"Host behind\n  HostName 127.0.0.1\n  Port {sshd.Port}\n  " +
            proxy.Replace("{user}", Environment.UserName).Replace("{port}", sshd.Port.ToString()).Replace("{config}", config) +
            $"\nHost *\n  IdentityFile {jumpKey}\n  StrictHostKeyChecking no\n  UserKnownHostsFile /dev/null\n  LogLevel ERROR\n");

        var supervisor = Host(entry, new TunnelOptions(KnownHosts) { SshConfigPath = config });

        WaitFor(supervisor, TunnelState.Connected);
        using (Through(local)) { }
    }

    [Fact]
    public void AProxyThatIsRefusedSaysWhyAndIsNotRetried()
    {
        var (entry, _) = Made(Direction.Forward, Sshd.FreePort(), 80, 0, server: "behind");
        string config = Path.Combine(_folder, "ssh_config");
        // The ProxyCommand prints a refusal on stderr and exits 255; the reason is expected to
        // carry that line, prefixed with the host it was on the way to.
        File.WriteAllText(config, "Host behind\n  ProxyCommand echo 'jump: Permission denied (publickey).' >&2; exit 255\n");

        var supervisor = Host(entry, new TunnelOptions(KnownHosts) { SshConfigPath = config });

        WaitFor(supervisor, TunnelState.Failed);
        Assert.Equal("On the way to behind: jump: Permission denied (publickey).", supervisor.Status.Reason?.ToString());
    }

    [Fact]
    public void AKeyTheServerRefusesFailsAndIsNotRetried()
    {
        var (entry, _) = Made(Direction.Forward, Sshd.FreePort(), 80, 0);
        // Only other's key is authorized, so entry's own key is refused at login.
        var (other, authorized) = Made(Direction.Forward, 1, 80, 0);
        var sshd = Server(authorized);
        var supervisor = Host(entry with { SshPort = sshd.Port });

        WaitFor(supervisor, TunnelState.Failed);
        Assert.Equal("The server refused the key", supervisor.Status.Reason?.ToString());
        // A second later it is still Failed at attempt 0, so a refused key is not retried.
        Thread.Sleep(1000);
        Assert.Equal((TunnelState.Failed, 0), (supervisor.Status.State, supervisor.Status.Attempt));
    }

    [Fact]
    public void ALocalPortInUseIsRetried()
    {
        // A listener already holding the local port makes the tunnel's bind fail.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        _ends.Add(new Ending(taken.Stop));
        int local = ((IPEndPoint)taken.LocalEndpoint).Port;
        var (entry, authorized) = Made(Direction.Forward, local, Echo(), 0);
        var sshd = Server(authorized);
        var supervisor = Host(entry with { SshPort = sshd.Port });

        WaitFor(supervisor, TunnelState.Reconnecting);
        Assert.Equal($"Port {local} is already in use on this machine", supervisor.Status.Reason?.ToString());
        // Attempt 1 shows that the tunnel went into the backoff rather than failing.
        Assert.Equal(1, supervisor.Status.Attempt);
    }

    [Fact]
    public void WithNoServerItWaitsToReconnectAndANudgeTriesAtOnce()
    {
        // Nothing listens on the chosen SSH port, so each connect is refused.
        var (entry, _) = Made(Direction.Forward, Sshd.FreePort(), 80, Sshd.FreePort());
        var supervisor = Host(entry);

        WaitFor(supervisor, TunnelState.Reconnecting);
        var waiting = supervisor.Status;
        Assert.Equal(1, waiting.Attempt);
        // The first wait ends more than 5 seconds out, so a new wait within the next 5 seconds can
        // only come from the nudge.
        Assert.True(waiting.NextAttempt > DateTimeOffset.Now + TimeSpan.FromSeconds(5));

        _host!.Nudge();
        // Tried again at once: a new wait, long before the first one would have ended.
        Wait(() => supervisor.Status is { State: TunnelState.Reconnecting } now && now.NextAttempt != waiting.NextAttempt, 5);
    }

    [Fact]
    public void AServerThatDiesIsReconnectedOnceItIsBack()
    {
        int echo = Echo(), local = Sshd.FreePort();
        var (entry, authorized) = Made(Direction.Forward, local, echo, 0);
        var sshd = Server(authorized);
        var supervisor = Host(entry with { SshPort = sshd.Port });
        WaitFor(supervisor, TunnelState.Connected);

        // Kill takes the sessions down too, so the tunnel sees its connection drop.
        sshd.Kill();
        WaitFor(supervisor, TunnelState.Reconnecting);
        Assert.Equal("The connection dropped", supervisor.Status.Reason?.ToString());
        Assert.Equal(1, supervisor.Activity.Snapshot().DropsToday);

        sshd.Start();
        // Nudged so the reconnect need not wait out the backoff.
        _host!.Nudge();
        WaitFor(supervisor, TunnelState.Connected);
        using (Through(local)) { }
    }

    [Fact]
    public void ActivityCountsTheConnectionsItCarries()
    {
        int echo = Echo(), local = Sshd.FreePort();
        var (entry, authorized) = Made(Direction.Forward, local, echo, 0);
        var sshd = Server(authorized);
        var supervisor = Host(entry with { SshPort = sshd.Port });
        WaitFor(supervisor, TunnelState.Connected);

        // Two clients are held open at once, each with its own payload.
        using (Through(local, "one"))
        using (Through(local, "two"))
        {
            // The counts follow tunnel events asynchronously, hence the wait.
            Wait(() => supervisor.Activity.Snapshot().Open == 2, 10);
            Assert.Equal("2 open", StateInk.RowNote(supervisor.Activity.Snapshot(), DateTimeOffset.Now));
            Assert.Contains("2 open", StateInk.Activity(supervisor.Status, supervisor.Activity.Snapshot()));
            // The tray tooltip names the server along with its count.
            Assert.Contains("127.0.0.1: 2 open", _host!.Summary().Tooltip);
        }
        // Closing both clients brings Open back to 0, while CarriedSince keeps the 2 and LastUsed
        // is set.
        Wait(() => supervisor.Activity.Snapshot().Open == 0, 10);
        var after = supervisor.Activity.Snapshot();
        Assert.Equal(2, after.CarriedSince);
        Assert.NotNull(after.LastUsed);
        Assert.Equal("used just now", StateInk.RowNote(after, DateTimeOffset.Now));
    }
}
