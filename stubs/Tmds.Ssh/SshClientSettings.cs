// A stand-in for the Tmds.Ssh library, built on SSH.NET, with only what the program calls.
using System.Collections;

namespace Tmds.Ssh;

/// <summary>What one connection is made with.</summary>
public sealed class SshClientSettings
{
    public string HostName { get; set; } = "";
    public int Port { get; set; } = 22;
    public string UserName { get; set; } = Environment.UserName;
    public List<Credential> Credentials { get; set; } = [];

    // Kept for the caller's sake: this stand-in reads no known_hosts file; HostAuthentication
    // alone decides whether a host key is trusted.
    public List<string> UserKnownHostsFilePaths { get; set; } = [];
    public List<string> GlobalKnownHostsFilePaths { get; set; } = [];
    public bool UpdateKnownHostsFileAfterAuthentication { get; set; }

    /// <summary>Decides whether the server's host key is trusted; without one every key is refused.</summary>
    public HostAuthentication? HostAuthentication { get; set; }

    /// <summary>Bounds the whole connect: TCP, key exchange and login.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>SSH.NET's keep-alive interval; zero sends none.</summary>
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// Kept for the caller's sake. SSH.NET's keep-alives want no answer, so unanswered ones are not
    /// counted: the session ends when sending or reading fails (the server went away, the
    /// connection was reset), not when a server that still holds the connection stops answering.
    /// </summary>
    public int KeepAliveCountMax { get; set; } = 3;

    // The stand-in always connects only when asked and never reconnects, and never prompts.
    public bool AutoConnect { get; set; } = true;
    public bool AutoReconnect { get; set; }
    public bool BatchMode { get; set; }

    /// <summary>Host key algorithms offered, most preferred first; only ones SSH.NET supports count.</summary>
    public AlgorithmList ServerHostKeyAlgorithms { get; set; } = AlgorithmList.SupportedHostKeyAlgorithms();
}

/// <summary>An ordered list of algorithm names.</summary>
public sealed class AlgorithmList : IEnumerable<string>
{
    private readonly List<string> _names = [];

    public void Add(string name) => _names.Add(name);

    public IEnumerator<string> GetEnumerator() => _names.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // SSH.NET's own list, in its order of preference.
    internal static AlgorithmList SupportedHostKeyAlgorithms()
    {
        var info = new Renci.SshNet.ConnectionInfo("localhost", 22, "user", new Renci.SshNet.NoneAuthenticationMethod("user"));
        var list = new AlgorithmList();
        foreach (string name in info.HostKeyAlgorithms.Keys) list.Add(name);
        return list;
    }
}

/// <summary>Answers whether the server's host key is trusted; false refuses the connection.</summary>
public delegate ValueTask<bool> HostAuthentication(HostAuthenticationContext context, CancellationToken cancellationToken);

public sealed class HostAuthenticationContext
{
    internal HostAuthenticationContext(SshConnectionInfo connectionInfo) => ConnectionInfo = connectionInfo;
    public SshConnectionInfo ConnectionInfo { get; }
}

public sealed class SshConnectionInfo
{
    internal SshConnectionInfo(HostKey serverKey) => ServerKey = serverKey;
    public HostKey ServerKey { get; }
}

public sealed class HostKey
{
    internal HostKey(PublicKey key) => Key = key;
    public PublicKey Key { get; }
}

/// <summary>A public key as the SSH wire blob; ToString gives "type base64", as in known_hosts.</summary>
public sealed class PublicKey
{
    private readonly byte[] _blob;

    internal PublicKey(byte[] blob) => _blob = blob;

    // The blob starts with the key type as an SSH string: a big-endian length, then the name.
    public override string ToString() =>
        System.Text.Encoding.ASCII.GetString(_blob, 4, _blob[0] << 24 | _blob[1] << 16 | _blob[2] << 8 | _blob[3]) + " " + Convert.ToBase64String(_blob);
}
