/*
 * Five tunnel states, numbered zero to four, running from Off through Connecting, Connected and
 * Reconnecting to Failed.
 */
namespace pelneNor.Tunnels;

internal enum TunnelState
{
    Off = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3,
    Failed = 4,
}
