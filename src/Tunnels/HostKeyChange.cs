using pelneNor.Ssh;

namespace pelneNor.Tunnels;

/// <summary>A server that presented another host key than the one remembered for it; both keys are "type base64".</summary>
internal sealed record HostKeyChange(string Server, int Port, string? RememberedKey, string PresentedKey)
{
    /// <summary>The host as known_hosts names it: the port only where it is not 22.</summary>
    internal string Host => Port is 22 ? Server : $"{Server}:{Port}";

    internal string? RememberedFingerprint => RememberedKey is null ? null : Fingerprints.OfLine(RememberedKey);

    internal string? PresentedFingerprint => Fingerprints.OfLine(PresentedKey);
}
