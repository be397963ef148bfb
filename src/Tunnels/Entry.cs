namespace pelneNor.Tunnels;

/// <summary>
/// One tunnel as the person set it up: the server it goes through, which way it runs, the two
/// ports and its own key. Compared by value, which is how the editor tells a draft from what is saved.
/// </summary>
internal sealed record Entry(string Server, int SshPort, string User, Direction Direction, int LocalPort, int RemotePort, string PrivateKey)
{
    internal string Id { get; init; } = "";

    /// <summary>It connects once it has a server and both ports.</summary>
    internal bool IsComplete => Server.Trim().Length > 0 && LocalPort is not 0 && RemotePort is not 0;

    /// <summary>Zero means the entry sets no port, so ssh's own 22 applies.</summary>
    internal int EffectiveSshPort => SshPort is 0 ? 22 : SshPort;
}
