/*
 * Saves two entries on hosts no server answers, opens the tray window from that store, checks that
 * it lists both and shows the first, then connects all and waits for a shortened tray summary;
 * Sandbox.Pump runs the message loop between steps, so each check waits on asynchronous work.
 */
using pelneNor.App;
using pelneNor.Ssh;
using pelneNor.Storage;
using pelneNor.Tunnels;
using pelneNor.Ui;

namespace pelneNor.Tests;

public class StartTests
{
    /// <summary>
    /// Each call generates a fresh Ed25519 key and a random Id, so entries built with equal
    /// arguments still differ.
    /// </summary>
    internal static Entry Forward(string server = "127.0.0.1", int port = 1) =>
        new(server, port, "tester", Direction.Forward, 18080, 80, SshKey.GenerateEd25519("test")) { Id = Guid.NewGuid().ToString("N") };

    internal static Entry Reverse(string server = "127.0.0.1", int port = 1) =>
        new(server, port, "tester", Direction.Reverse, 18081, 8081, SshKey.GenerateEd25519("test")) { Id = Guid.NewGuid().ToString("N") };

    [Fact]
    public void OpensTheWindowWithEveryEntryAndCountsThemInTheTray()
    {
        var store = new Store(AppInfo.StorePath);
        Entry forward = Forward("first.invalid"), reverse = Reverse("second.invalid");
        store.Save(new Saved([forward, reverse], AutoEnable: false));

        using var context = TrayContext.Open(store)!;
        var list = context.Window.Controls.OfType<EntryList>().Single();
        var editor = context.Window.Controls.OfType<EntryEditor>().Single();
        // The rows' notes are read at paint, one a row.
        Sandbox.Pump(() => list.NotesForTest.Count == 2);
        Assert.Equal("first.invalid", editor.ServerForTest);

        // Neither can be reached, so both count and neither is connected; saying why is more than the tray takes.
        context.ConnectAll();
        // The tray text must be the summary's first 62 characters plus an ellipsis, 63 in all.
        Sandbox.Pump(() => context.Host.Summary().Tooltip is { Length: > 63 } said
            && said.StartsWith("pelneNor.us - 0/2 connected") && context.TrayTextForTest == said[..62] + "…");
    }
}
