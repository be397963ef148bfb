/*
 * Checks the translation layer. Switching language at run time must re-say the editor's message,
 * the footer and the tray text, and must keep the choice in the store. Counted texts must take the
 * plural form of each rule. Placeholders must be filled, and the German and Hebrew tables must
 * hold exactly the English keys. Every test changes the language through the static Locale.Use, so
 * each one puts English back when it ends.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using pelneNor.App;
using pelneNor.Storage;
using pelneNor.Ui;

namespace pelneNor.Tests;

public class LocaleTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test starts
    /// from English, whatever language the one before it left behind.
    /// </summary>
    public void Dispose() => Locale.Use("English");

    [Fact]
    public void ChoosingALanguageReSaysTheEditorTheFooterAndTheTrayAndIsKeptForTheNextStart()
    {
        // The store is opened at the program's own store path because the chosen language is read
        // back from this store at the end.
        var store = new Store(AppInfo.StorePath);
        store.Save(new Saved([StartTests.Forward("first.invalid")], AutoEnable: false));
        // Open returns null when the store cannot be read (see StoreTests); the ! says this store
        // is expected to open.
        using var context = TrayContext.Open(store)!;
        var editor = context.Window.Controls.OfType<EntryEditor>().Single();
        // Some fields are left empty, so saving yields the message for an incomplete entry, and
        // that message is later checked in German.
        editor.TypeForTest("first.invalid", "", "tester", "18080", "", Tunnels.Direction.Forward);
        // SaveForTest is asynchronous; blocking on it keeps the whole test on this one thread.
        editor.SaveForTest().GetAwaiter().GetResult();
        Assert.Equal("Saved. It connects once it has a server and both ports.", editor.MessageForTest);

        // The language changes after the message is already showing, so this checks that text
        // already on screen is said again, not only text made later.
        context.SetLanguage("German");

        Assert.Equal("Gespeichert. Die Verbindung wird hergestellt, sobald ein Server und beide Ports angegeben sind.", editor.MessageForTest);
        // The footer's three texts; the language picker shows the language by its own name.
        Assert.Equal(("Automatisch aktivieren", "Deutsch", "Alle verbinden"), context.Window.FooterForTest);
        Assert.Equal("pelneNor.us - 0/0 verbunden", context.TrayTextForTest);
        // What Program reads before anything is said.
        Assert.Equal("German", store.Language());

        // A voice that reads right to left sets the window's words up from the right.
        context.SetLanguage("Hebrew");
        // The footer count label of the window is checked for right-to-left reading and right
        // alignment.
        var count = WindowTests.FooterCount(context.Window);
        Assert.Equal((RightToLeft.Yes, ContentAlignment.MiddleRight), (count.RightToLeft, count.TextAlign));
    }

    [Fact]
    public void CountedTextsTakeTheLanguagesPluralForm()
    {
        Locale.Use("Hebrew");
        // Hebrew's table gives a different form for a count of 1 than for a count of 5.
        Assert.Equal(("1 פתוח", "5 פתוחים"), (Locale.N("{count} open", 1), Locale.N("{count} open", 5)));

        // No table for it: the English forms, by English's rule.
        Locale.Use("Klingon");
        Assert.Equal(("1 drop today", "2 drops today"), (Locale.N("{count} drops today", 1), Locale.N("{count} drops today", 2)));
    }

    /// <summary>
    /// Each row gives a plural rule, a count and the category Category must return. The rows sit on
    /// boundaries: Polish 12 is many but 22 is few; east-slavic 21 is one but 11 is many; Romanian
    /// turns from few to other at 120; Arabic 103 is few, 111 is many and 100 is other. A negative
    /// count, -1, still takes one, and an unknown rule such as klingon falls to other.
    /// </summary>
    [Theory]
    [InlineData("none", 1, "other")]
    [InlineData("one", -1, "one")]
    [InlineData("zero-one", 0, "one")]
    [InlineData("czech", 3, "few")]
    [InlineData("polish", 12, "many")]
    [InlineData("polish", 22, "few")]
    [InlineData("east-slavic", 21, "one")]
    [InlineData("east-slavic", 11, "many")]
    [InlineData("romanian", 119, "few")]
    [InlineData("romanian", 120, "other")]
    [InlineData("hebrew", 2, "two")]
    [InlineData("arabic", 0, "zero")]
    [InlineData("arabic", 103, "few")]
    [InlineData("arabic", 111, "many")]
    [InlineData("arabic", 100, "other")]
    [InlineData("klingon", 1, "other")]
    public void CategoryFollowsEachRule(string rule, long count, string category) =>
        Assert.Equal(category, Locale.Category(rule, count));

    [Fact]
    public void FillPutsEachValueInEveryPlaceAndPlainSaysAnUnknownKeyAsItsText()
    {
        // Both places named a take its value, and b, which has no value, stays written as it is.
        Assert.Equal("1 and 1, {b}", Locale.T("{a} and {a}, {b}", ("a", 1)));
        // A value that holds a later name is filled in too.
        Assert.Equal("x-2", Locale.T("{a}", ("a", "x-{b}"), ("b", 2)));
        // With no values at all, a placeholder stays as written.
        Assert.Equal("{a}", Locale.T("{a}"));
        // A bar and a number after some text are dropped, so Save|2 gives Save. A bar followed by
        // letters, or a bar with nothing before it, stays as typed.
        Assert.Equal(("Save", "a|b", "|1"), (Locale.T("Save|2"), Locale.T("a|b"), Locale.T("|1")));
    }

    /// <summary>
    /// Each table is read straight from the assembly's embedded resource
    /// pelneNor.Locale.{code}.json, under its strings object.
    /// </summary>
    [Theory]
    [InlineData("de")]
    [InlineData("he")]
    public void EveryKeyOfATableStandsInEnglishAndEveryEnglishKeyIsTranslated(string code)
    {
        using var stream = typeof(Locale).Assembly.GetManifestResourceStream($"pelneNor.Locale.{code}.json")!;
        var keys = ((JsonObject)JsonNode.Parse(stream)!["strings"]!).Select(p => p.Key).ToList();

        Assert.All(keys, key => Assert.True(Locale.Has(key), key));
        // Except leaves the English keys that the table lacks, so an empty result means the table
        // covers every one.
        Assert.Empty(Locale.Keys.Except(keys));
    }
}
