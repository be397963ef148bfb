using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace pelneNor.Tunnels;

// Carries the ssh client's one connection through a process - Windows' ssh with -W for a jump
// host, or a ProxyCommand - so the client can reach the server on a local port.
internal sealed class ProxyRelay : IAsyncDisposable
{
    private readonly Process _process;
    private readonly TcpListener _listener;
    private readonly StringBuilder _errors = new();
    private readonly Task _carry;
    private TcpClient? _client;

    private ProxyRelay(Process process, TcpListener listener)
    {
        _process = process;
        _listener = listener;
        // What the process says on stderr is kept, as its last line explains a failure best.
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_errors) _errors.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        _carry = CarryAsync();
    }

    internal int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    internal static ProxyRelay Start(ProcessStartInfo start)
    {
        // Port 0: the system picks a free one, read back through Port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var process = Process.Start(start) ?? throw new InvalidOperationException(start.FileName);
            return new ProxyRelay(process, listener);
        }
        catch { listener.Stop(); throw; }
    }

    private async Task CarryAsync()
    {
        try
        {
            _client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            // Only the one connection is carried.
            _listener.Stop();
            var socket = _client.GetStream();
            var up = Pump(socket, _process.StandardInput.BaseStream);
            var down = Pump(_process.StandardOutput.BaseStream, socket);
            await Task.WhenAny(up, down).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException) { }
        finally
        {
            // Either side ending ends the other, so the ssh client sees the stream close.
            _client?.Close();
            try { _process.StandardInput.Close(); } catch (Exception e) when (e is IOException or InvalidOperationException) { }
        }
    }

    private static async Task Pump(Stream from, Stream to)
    {
        var buffer = new byte[16384];
        int read;
        while ((read = await from.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
        {
            await to.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            // A pipe to a process buffers; the server waits for every byte.
            await to.FlushAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Null unless the process failed; else its last word on stderr, or its exit code, and whether retrying is pointless.</summary>
    internal async Task<(string Text, bool Final)?> FailureAsync()
    {
        // The client gives up as soon as the stream ends; the process may need a moment to exit.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await _process.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        // Waiting without a limit also waits for stderr to be read to its end.
        _process.WaitForExit();
        if (_process.ExitCode is 0) return null;
        string errors;
        lock (_errors) errors = _errors.ToString();
        string text = SshConfig.LastLine(errors) ?? App.Locale.T("ssh exited with {code}", ("code", _process.ExitCode));
        // A refused key or host key meets the same refusal on every retry.
        bool final = text.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
                     || text.Contains("Host key verification failed", StringComparison.OrdinalIgnoreCase);
        return (text, final);
    }

    public async ValueTask DisposeAsync()
    {
        try { _process.Kill(entireProcessTree: true); } catch { /* it already exited */ }
        _listener.Stop();
        _client?.Close();
        await _carry.ConfigureAwait(false);
        _process.Dispose();
    }
}
