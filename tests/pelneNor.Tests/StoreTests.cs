/*
 * Checks two Store rules. A saved private key must not appear in the file as PEM text. A file that
 * cannot be parsed must make TrayContext.Open return null, report the store's path through the
 * callback, and leave the file's contents unchanged.
 */
using pelneNor.App;
using pelneNor.Storage;

namespace pelneNor.Tests;

public class StoreTests
{
    [Fact]
    public void ASavedKeyIsStoredProtected()
    {
        var store = new Store(Path.Combine(Sandbox.Folder, "protected.json"));
        var saved = new Saved([StartTests.Forward()], AutoEnable: false);

        store.Save(saved);

        string file = File.ReadAllText(store.Path);
        Assert.DoesNotContain("PRIVATE KEY", file);
        // The key's second line is the start of its base64 body, so its absence shows that the key
        // body is not written out as it is.
        Assert.DoesNotContain(saved.Entries[0].PrivateKey.Split('\n')[1], file);
    }

    [Fact]
    public void AFileThatCannotBeReadIsSaidAndLeftAsItIs()
    {
        var store = new Store(Path.Combine(Sandbox.Folder, "broken.json"));
        File.WriteAllText(store.Path, "{ not json");
        string? said = null;

        Assert.Null(TrayContext.Open(store, text => said = text));

        Assert.Contains(store.Path, said);
        Assert.Equal("{ not json", File.ReadAllText(store.Path));
    }
}
