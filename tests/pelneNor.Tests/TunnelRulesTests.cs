/*
 * Tests the rules under the tunnels without any server. These are the Backoff delays, reading
 * ssh_config output into a Route, building the proxy's start arguments, the activity counters tied
 * to each attempt, and the known_hosts helpers. Written is the minimal entry shared by the
 * SshConfig tests.
 */
using Polyfills;
using pelneNor.Tunnels;

namespace pelneNor.Tests;

/// <summary>The rules the tunnels rest on: the backoff, ssh_config, the activity count and known_hosts.</summary>
public class TunnelRulesTests
{
    /// <summary>
    /// SSH port 0 and an empty user leave Parse to take the port and user from the config output,
    /// as the first assertion shows.
    /// </summary>
    static readonly Entry Written = new("alias", 0, "", Direction.Forward, 8080, 80, "") { Id = "x" };

    /// <summary>
    /// The expected delay for attempt n is 10·2^(n−1) seconds, so attempt 3 gives 10·4 = 40.
    /// Attempts below 1 give the 10-second base, and attempt 30 stops at the 300-second cap. A
    /// seeded Random and 50 draws check that the jitter stays within ±10%.
    /// </summary>
    [Theory]
    [InlineData(-3, 10)]
    [InlineData(3, 40)]
    [InlineData(30, 300)]
    public void BackoffDoublesUpToItsCapWithinTenPercent(int attempt, double seconds)
    {
        var backoff = new Backoff(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), new Random(7));
        for (int i = 0; i < 50; i++)
            Assert.InRange(backoff.Delay(attempt).TotalSeconds, seconds * 0.9, seconds * 1.1);
    }

    [Fact]
    public void ParseTakesTheFirstValueAndTheEntrysOwnPortAndUserFirst()
    {
        // The duplicated hostname keeps its first value, and proxyjump none counts as no jump, so
        // the Route carries the proxy command.
        string output = "hostname real.example\nhostname second\nport 2222\nuser configured\nproxyjump none\nproxycommand nc %h %p\n";

        Assert.Equal(new Route("real.example", 2222, "configured", null, "nc %h %p"), SshConfig.Parse(output, Written));
        Assert.Equal(new Route("real.example", 2200, "mine", null, "nc %h %p"), SshConfig.Parse(output, Written with { SshPort = 2200, User = "mine" }));
        // A port out of range falls back to the entry's 22, and a jump outranks a command.
        Assert.Equal(new Route("alias", 22, Environment.UserName, "a,b", null), SshConfig.Parse("port 0\nproxyjump a,b\nproxycommand nc\n", Written));
    }

    [Fact]
    public void ProxyStartJumpsThroughEveryHopButTheLast()
    {
        var start = SshConfig.ProxyStart(new Route("target", 2222, "me", " a , b:2200 ", null), Written, null);

        Assert.Equal(["-o", "BatchMode=yes", "-J", "a", "-W", "[target]:2222", "--", "ssh://b:2200"], start.ArgumentList.ToArray());
    }

    [Theory]
    [InlineData("%r@%n %% %x %", "me@alias % %x %")]
    public void ExpandFillsTheTokensItKnows(string command, string expanded) =>
        Assert.Equal(expanded, SshConfig.Expand(command, new Route("target", 2222, "me", null, command), Written));

    [Theory]
    [InlineData("jump", "jump")]
    [InlineData("ssh://jump:2200", "ssh://jump:2200")]
    public void DestinationWritesAPortAsAnSshUri(string hop, string destination) =>
        Assert.Equal(destination, SshConfig.Destination(hop));

    [Fact]
    public void ActivityIgnoresTheEventsOfAnEarlierAttempt()
    {
        // Each Attempt starts a new generation, and notes tagged with an older one are dropped.
        // Late events from an earlier session therefore cannot move the counts: here only b's
        // opening counts, giving Open 1 and CarriedSince 1.
        var activity = new TunnelActivity();
        var earlier = activity.Attempt();
        TunnelActivity.NoteForTest(earlier, "ForwardConnection", "a", "t");
        var now = activity.Attempt();
        TunnelActivity.NoteForTest(now, "ForwardConnection", "b", "t");
        TunnelActivity.NoteForTest(earlier, "ForwardConnection", "c", "t");
        TunnelActivity.NoteForTest(earlier, "ForwardConnectionClosed", "a", "t");
        Assert.Equal((1, 1), (activity.Snapshot().Open, activity.Snapshot().CarriedSince));

        // An ending whose opening was never seen counts as carried, and never below zero.
        TunnelActivity.NoteForTest(now, "ForwardConnectionFailed", "z", "t");
        TunnelActivity.NoteForTest(now, "ForwardConnectionAborted", "b", "t");
        // After both endings Open is 0, not −1, and CarriedSince counts z as well, giving 2.
        Assert.Equal((0, 2), (activity.Snapshot().Open, activity.Snapshot().CarriedSince));
    }

    [Fact]
    public void KnownHostsNamesPort22PlainlyAndOtherPortsInBrackets()
    {
        string path = Path.Combine(Sandbox.Folder, Guid.NewGuid().ToString("N"));
        // A file that does not exist yet yields no keys.
        Assert.Empty(KnownHosts.RememberedKeys(path, "h", 22));

        // The comment after the key is not written. Port 22 is written as the bare host, and any
        // other port as [host]:port.
        KnownHosts.Remember(path, "h", 22, "ssh-ed25519 AAAA comment");
        KnownHosts.Remember(path, "h", 2222, "ssh-rsa BBBB");

        Assert.Equal(["h ssh-ed25519 AAAA", "[h]:2222 ssh-rsa BBBB"], File.ReadAllLines(path));
        Assert.True(KnownHosts.IsRemembered(KnownHosts.RememberedKeys(path, "h", 22), "ssh-ed25519 AAAA"));
        Assert.Equal("ssh-rsa BBBB", KnownHosts.Remembered(path, "h", 2222));

        // Trust swaps the old key for the new one on that host and port's own line and leaves the
        // port-22 line as it was.
        KnownHosts.Trust(path, new HostKeyChange("h", 2222, "ssh-rsa BBBB", "ssh-ed25519 CCCC"));
        Assert.Equal(["h ssh-ed25519 AAAA", "[h]:2222 ssh-ed25519 CCCC"], File.ReadAllLines(path));
    }
}
