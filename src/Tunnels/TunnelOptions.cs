namespace pelneNor.Tunnels;

/// <summary>
/// Shared starting point for every tunnel in the profile: the bits that are independent of which server
/// a given tunnel connects to.
/// </summary>
sealed record TunnelOptions(string KnownHostsPath)
{
    /// <summary>
    /// Shared by every tunnel, so changing a value here changes it for all supervisors built from
    /// these options.
    /// </summary>
    internal Backoff Backoff { get; init; } = Backoff.Default;

    internal TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Sent after this much silence, to keep NAT and the server's idle timeout from dropping a quiet tunnel.</summary>
    internal TimeSpan KeepAliveInterval { get; init; } = TimeSpan.FromSeconds(2.5);

    /// <summary>Unanswered keepalives tolerated before the transport is declared dead.</summary>
    internal int KeepAliveCountMax { get; init; } = 1;

    /// <summary>An OpenSSH ssh_config to resolve HostName and such from.</summary>
    internal string? SshConfigPath { get; init; }
}
