namespace pelneNor.Tunnels;

/// <summary>Where the ssh connection really goes once ssh_config(5) has had its say.</summary>
internal sealed record Route(string HostName, int Port, string User, string? ProxyJump, string? ProxyCommand)
{
    /// <summary>Reached through a jump host or a command rather than directly.</summary>
    internal bool Proxied => ProxyJump is not null || ProxyCommand is not null;
}
