namespace pelneNor.Tunnels;

/// <summary>The wait between reconnects: from 10 seconds to 5 minutes. At the cap, checking every
/// five minutes is kinder to the server and to the person's connection than hammering it.</summary>
internal sealed class Backoff(TimeSpan first, TimeSpan cap, Random? random = null)
{
    private readonly Random _random = random ?? Random.Shared;

    /// <summary>
    /// Attempt 1 waits about first, each later attempt doubles it up to cap, then jitter of plus or
    /// minus ten percent spreads reconnects; attempts 0 and below count as 1. Example: attempt 3
    /// gives 40 seconds, so 36 to 44.
    /// </summary>
    internal TimeSpan Delay(int attempt)
    {
        var seconds = Math.Min(first.TotalSeconds * Math.Pow(2, Math.Max(0, attempt - 1)), cap.TotalSeconds)
            * (0.9 + _random.NextDouble() * 0.2);
        return TimeSpan.FromSeconds(seconds);
    }

    internal static readonly Backoff Default = new(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5));
}
