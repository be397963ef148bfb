using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace pelneNor.Tunnels;

// Asks Windows' own ssh what configuration ssh_config(5) gives a host: -G prints the
// configuration "ssh host" would use, without connecting. A value is taken where it is first
// obtained.
internal static class SshConfig
{
    internal static string SshExe => Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh.exe");

    internal static async Task<Route> ResolveAsync(Entry entry, string? configPath, CancellationToken cancel)
    {
        // A server name starting with '-' would be read by ssh as an option, so it is never passed
        // on; with no ssh.exe either, the entry is used as written.
        if (!File.Exists(SshExe) || entry.Server.StartsWith('-')) return AsWritten(entry);
        var start = new ProcessStartInfo(SshExe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        if (configPath is not null) { start.ArgumentList.Add("-F"); start.ArgumentList.Add(configPath); }
        start.ArgumentList.Add("-G");
        // Zero means the entry sets no port, so the configured or default one applies.
        if (entry.SshPort is not 0)
        {
            start.ArgumentList.Add("-p");
            start.ArgumentList.Add(entry.SshPort.ToString());
        }

        // The user only when the entry names one: otherwise ssh_config(5) decides it.
        if (!string.IsNullOrWhiteSpace(entry.User)) { start.ArgumentList.Add("-l"); start.ArgumentList.Add(entry.User); }
        // "--" ends the options, so the server name is always taken as a destination.
        start.ArgumentList.Add("--");
        start.ArgumentList.Add(entry.Server);
        using var process = Process.Start(start) ??
            throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("Windows' ssh could not be started to read the ssh configuration")), false);

        // Both streams are read before waiting for exit: a full pipe would otherwise block ssh and
        // the wait would never end.
        var output = process.StandardOutput.ReadToEndAsync(cancel);
        var errors = process.StandardError.ReadToEndAsync(cancel);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        // The 10 s limit is linked to the caller's token, so the filter below tells a timeout
        // apart from the caller cancelling.
        try { await process.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Killing the tree stops any child ssh may have started as well as ssh itself.
            try { process.Kill(entireProcessTree: true); } catch { /* it already exited */ }
            throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("Reading this machine's ssh configuration took longer than 10 s")), false);
        }
        if (process.ExitCode is not 0)
        {
            // The last non-empty line of stderr is usually ssh's own complaint; with none, the
            // exit code is shown instead.
            string? said = LastLine(await errors.ConfigureAwait(false));
            int code = process.ExitCode;
            throw new TunnelFailure(App.Locale.Later(() => App.Locale.T("This machine's ssh configuration could not be read: {said}", ("said", said ?? App.Locale.T("ssh exited with {code}", ("code", code))))), false);
        }
        return Parse(await output.ConfigureAwait(false), entry);
    }

    // The route as the entry writes it.
    internal static Route AsWritten(Entry entry) =>
        new(entry.Server, entry.EffectiveSshPort,
            string.IsNullOrWhiteSpace(entry.User) ? Environment.UserName : entry.User, null, null);

    internal static Route Parse(string output, Entry entry)
    {
        // ssh -G prints lowercase keys but compares case-insensitively; TryAdd keeps the first
        // value of a repeated key, as ssh_config(5) does.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in output.Split('\n'))
        {
            string l = line.TrimEnd('\r');
            int space = l.IndexOf(' ');
            // A line is "key value"; a line with no space or starting with one is skipped.
            if (space > 0) values.TryAdd(l[..space], l[(space + 1)..].Trim());
        }
        Route asWritten = AsWritten(entry);
        // The entry's port wins, then a configured port in 1..65535, then the entry's default;
        // "port abc" or "port 0" falls through.
        int port = entry.SshPort is not 0 ? entry.SshPort
            : int.TryParse(set("port"), out int p) && p is > 0 and <= 65535 ? p
            : asWritten.Port;
        string user = string.IsNullOrWhiteSpace(entry.User) ? set("user") ?? asWritten.User : entry.User;
        // ProxyJump takes precedence over ProxyCommand, so a command is read only when no jump is
        // set.
        string? jump = set("proxyjump"), command = jump is null ? set("proxycommand") : null;
        return new Route(set("hostname") ?? entry.Server, port, user, jump, command);

        // An empty value or "none" counts as unset, as ssh_config(5) uses "none" to switch an
        // option off.
        string? set(string key) => values.TryGetValue(key, out string? v) && v.Length > 0 && !v.Equals("none", StringComparison.OrdinalIgnoreCase) ? v : null;
    }

    // The process that carries the connection: for a ProxyJump, Windows' ssh to the last hop
    // with -W (the earlier hops by -J), in batch mode since no one can type a jump host's
    // password; otherwise the ProxyCommand.
    internal static ProcessStartInfo ProxyStart(Route route, Entry entry, string? configPath)
    {
        var start = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        if (route.ProxyJump is { } jump)
        {
            // With "a,b,c", ssh connects to c by -J a,b and then opens the -W stream to the
            // target.
            string[] hops = jump.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            start.FileName = SshExe;
            if (configPath is not null) { start.ArgumentList.Add("-F"); start.ArgumentList.Add(configPath); }
            start.ArgumentList.Add("-o"); start.ArgumentList.Add("BatchMode=yes");
            if (hops.Length > 1)
            {
                start.ArgumentList.Add("-J");
                start.ArgumentList.Add(string.Join(',', hops[..^1]));
            }
            start.ArgumentList.Add("-W");
            // The host is bracketed so an IPv6 address keeps its colons apart from the port.
            start.ArgumentList.Add($"[{route.HostName}]:{route.Port}");
            start.ArgumentList.Add("--");
            start.ArgumentList.Add(Destination(hops[^1]));
        }
        else
        {
            // ssh runs a ProxyCommand through a shell; here that is cmd /c.
            start.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            // /s keeps the outer quotes intact so the expanded command runs as written; /d skips
            // AutoRun commands.
            start.Arguments = "/d /s /c \"" + Expand(route.ProxyCommand!, route, entry) + "\"";
        }
        return start;
    }

    internal static string Destination(string hop)
    {
        // ssh takes a port in a destination only as an ssh:// URI, so a host:port hop is
        // written as one.
        if (!hop.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase) && hop.Contains(':'))
            return "ssh://" + hop;
        return hop;
    }

    // Expands the ssh_config(5) tokens a ProxyCommand may hold: %h, %p, %r, %n and %%; any
    // other stays as written.
    internal static string Expand(string command, Route route, Entry entry)
    {
        var sb = new StringBuilder(command.Length);
        for (int i = 0; i < command.Length; i++)
        {
            // A lone '%' at the very end is copied as it is.
            if (command[i] is not '%' || i + 1 == command.Length) { sb.Append(command[i]); continue; }
            switch (command[++i])
            {
                case 'h': sb.Append(route.HostName); break;
                case 'p': sb.Append(route.Port); break;
                case 'r': sb.Append(route.User); break;
                case 'n': sb.Append(entry.Server); break;
                case '%': sb.Append('%'); break;
                // An unknown token such as "%x" is kept whole, both characters.
                default: sb.Append('%').Append(command[i]); break;
            }
        }
        return sb.ToString();
    }

    internal static string? LastLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
}
