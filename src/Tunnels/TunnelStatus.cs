namespace pelneNor.Tunnels;

/// <summary>
/// What a supervised tunnel is doing right now, in a form the tray menu and dialog can render without
/// knowing anything about Supervisor or Tunnel.
/// </summary>
sealed record TunnelStatus(TunnelState State, int Attempt = 0, App.Phrase? Reason = null)
{
    /// <summary>
    /// The shared starting status before any attempt: attempt 0, no reason.
    /// </summary>
    internal static readonly TunnelStatus Off = new(TunnelState.Off);

    /// <summary>
    /// Only meaningful while waiting to reconnect; null otherwise.
    /// </summary>
    internal DateTimeOffset? NextAttempt { get; init; }

    /// <summary>Set when the server's key differs from the one trusted for it; see Supervisor's TOFU note.</summary>
    internal HostKeyChange? HostKeyChange { get; init; }
}
