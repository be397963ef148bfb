using pelneNor.App;
using pelneNor.Tunnels;

namespace pelneNor.Ui;

/// <summary>How a tunnel's state is shown: the colour of its dot and the words of its row and of the
/// editor's Activity line, in one place so the rail and the editor never say it two ways.</summary>
internal static class StateInk
{
    private static readonly Color Grey = Color.FromArgb(0x80, 0x84, 0x8C);
    private static readonly Color Amber = Color.FromArgb(0xE0, 0x9A, 0x2F);
    private static readonly Color Green = Color.FromArgb(0x3F, 0xB9, 0x50);

    /// <summary>The row's dot, in the tray icon's colours.</summary>
    internal static Color Of(TunnelState state) => state switch
    {
        TunnelState.Connected => Green,
        TunnelState.Connecting or TunnelState.Reconnecting => Amber,
        TunnelState.Failed => Theme.Stop,
        _ => Grey,
    };

    /// <summary>
    /// The row's right-hand note, from the clock: the connections open now, else how long ago the tunnel
    /// last carried one, else nothing. Read against <paramref name="now" /> so every row of one paint is
    /// judged at the same instant.
    /// </summary>
    internal static string? RowNote(ActivitySnapshot a, DateTimeOffset now)
    {
        if (a.Open > 0)
        {
            return Locale.N("{count} open", a.Open);
        }

        if (a.LastUsed is not { } used)
        {
            return null;
        }

        // A clock set back reads as just now rather than as a negative age.
        TimeSpan ago = now - used;
        return ago.TotalMinutes < 1 ? Locale.T("used just now")
            : ago.TotalHours < 1 ? Locale.N("used {count} min ago", (long)ago.TotalMinutes)
            : ago.TotalDays < 1 ? Locale.N("used {count} h ago", (long)ago.TotalHours)
            : Locale.N("used {count} d ago", (long)ago.TotalDays);
    }

    /// <summary>A row's second line: the ports, the way they run, and the state.</summary>
    internal static string Describe(Entry e, TunnelStatus s)
    {
        string local = Port(e.LocalPort), remote = Port(e.RemotePort);
        // The arrow points the way a connection is carried: from the local port out to the server's, or from
        // the server's port in to the local one.
        string ports = e.Direction == Direction.Reverse
            ? Locale.T("{local} ← {remote}", ("local", local), ("remote", remote))
            : Locale.T("{local} → {remote}", ("local", local), ("remote", remote));
        return ports + " · " + StateName(s.State);
    }

    /// <summary>
    /// The editor's Activity line. Connected, it says since when and what the tunnel has carried; otherwise
    /// when it was last used and how often it dropped today, or that it is not connected.
    /// </summary>
    internal static string Activity(TunnelStatus s, ActivitySnapshot a)
    {
        List<string> parts = [];
        if (s.State == TunnelState.Connected)
        {
            parts.Add(a.ConnectedSince is { } since
                ? Locale.T("Connected since {time}", ("time", since.ToLocalTime().ToString("HH:mm")))
                : Locale.T("Connected"));
            parts.Add(Locale.N("{count} open", a.Open));
            parts.Add(Locale.N("{count} carried", a.CarriedSince));
        }
        else if (a.LastUsed is { } used)
        {
            // An absolute time: this line is said again only when the state changes, so "5 min ago" would go stale.
            DateTimeOffset local = used.ToLocalTime();
            string time = local.Date == DateTime.Today
                ? local.ToString("HH:mm")
                : local.ToString("d MMM HH:mm", Locale.Culture);
            parts.Add(Locale.T("Last used {time}", ("time", time)));
        }

        if (a.DropsToday > 0)
        {
            parts.Add(Locale.N("{count} drops today", a.DropsToday));
        }

        return parts.Count == 0 ? Locale.T("Not connected") : string.Join(" · ", parts);
    }

    private static string Port(int port) => port == 0 ? "—" : port.ToString();

    private static string StateName(TunnelState state) => state switch
    {
        TunnelState.Connecting => Locale.T("Connecting"),
        TunnelState.Connected => Locale.T("Connected"),
        TunnelState.Reconnecting => Locale.T("Reconnecting"),
        TunnelState.Failed => Locale.T("Failed"),
        _ => Locale.T("Off"),
    };
}
