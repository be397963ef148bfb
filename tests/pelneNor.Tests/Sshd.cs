/*
 * Runs a real OpenSSH server for the tunnel tests. The constructor writes authorized_keys, a fresh
 * ed25519 host key and an sshd_config into a folder of the instance's own under Sandbox.Folder. It
 * then starts /usr/sbin/sshd and waits until its port accepts TCP. Kill takes the server down
 * together with its session processes, and Start can bring it back on the same port with the same
 * files. NewHostKey replaces the key files, and Dispose is Kill.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace pelneNor.Tests;

/// <summary>Debian's sshd on 127.0.0.1, on a free port, with its own config, host key and authorized_keys.</summary>
internal sealed class Sshd : IDisposable
{
    readonly string _folder = Directory.CreateDirectory(Path.Combine(Sandbox.Folder, "sshd-" + Guid.NewGuid().ToString("N"))).FullName;
    Process? _process;

    /// <summary>
    /// The port is chosen once per instance, so a restart after Kill listens on the port that the
    /// entries already point at.
    /// </summary>
    internal int Port { get; } = FreePort();
    internal string AuthorizedKeys => Path.Combine(_folder, "authorized_keys");
    string HostKey => Path.Combine(_folder, "host_ed25519");

    internal Sshd(params string[] authorized)
    {
        // Each argument is a whole authorized_keys line, with any options it carries.
        File.WriteAllText(AuthorizedKeys, string.Join("\n", authorized) + "\n");
        NewHostKey();
        // Password and keyboard-interactive logins are off, so only the listed keys get in.
        // StrictModes is off so the temporary folder's permissions are not checked, and forwarding
        // is allowed because the tunnels need it.
        File.WriteAllText(Path.Combine(_folder, "sshd_config"), string.Join("\n",
            $"Port {Port}", "ListenAddress 127.0.0.1", $"HostKey {HostKey}", $"AuthorizedKeysFile {AuthorizedKeys}",
            $"PidFile {_folder}/sshd.pid", "StrictModes no", "UsePAM no", "PasswordAuthentication no",
            "KbdInteractiveAuthentication no", "PermitRootLogin yes", "AllowTcpForwarding yes", "LogLevel ERROR") + "\n");
        // Privilege separation wants its empty folder.
        Directory.CreateDirectory("/run/sshd");
        Start();
    }

    internal void NewHostKey()
    {
        // ssh-keygen asks before it overwrites a file, so both key files go first; File.Delete
        // does nothing when they are absent.
        File.Delete(HostKey);
        File.Delete(HostKey + ".pub");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {HostKey}");
    }

    internal void Start()
    {
        // -D keeps sshd in the foreground, so the process held here is the server itself. -e sends
        // its log to stderr, which is read asynchronously so a full pipe never stalls it.
        _process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {_folder}/sshd_config") { UseShellExecute = false, RedirectStandardError = true })!;
        _process.BeginErrorReadLine();
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // The server counts as ready once a TCP connect succeeds. Failures are retried every
            // 50 ms for 10 seconds; after that the filter lets the SocketException through, and
            // the test fails.
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(50); }
        }
    }

    internal void Kill()
    {
        if (_process is null) return;
        // Its children carry the sessions: the whole tree goes, as when a server dies.
        Run("sh", $"-c \"t() {{ for c in $(pgrep -P $1); do t $c; done; kill -KILL $1; }}; t {_process.Id}\"");
        _process.WaitForExit();
        // Null marks the server as stopped, so a second Kill, or Dispose after Kill, does nothing.
        _process = null;
    }

    public void Dispose() => Kill();

    internal static int FreePort()
    {
        // Port 0 lets the system pick an unused port; the listener stops at once so the caller can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static void Run(string file, string args)
    {
        // Waits for the tool to finish; its exit code is not checked.
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!;
        p.WaitForExit();
    }
}
