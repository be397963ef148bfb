using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Environment = System.Environment;

namespace pelneNor.App;

/// <summary>
/// The texts of the application, read from the embedded <c>Locale/*.json</c>
/// tables. English ships with the application and is the fallback for any
/// text the chosen language lacks; plural forms follow each language's rule.
/// </summary>
internal static class Locale
{
    /// <summary>
    /// Volatile, because Use may swap the whole table while other threads read it; the table itself
    /// is never changed once published.
    /// </summary>
    private static volatile Table? _table;

    internal static event Action? Changed;

    private static readonly Lazy<(IReadOnlyList<LanguageInfo>, Dictionary<string, Entry>)> Source = new(Read);

    private static LanguageInfo _english = new(Name: "English", Code: "en", Plural: "one", RightToLeft: false, Own: "English");

    /// <summary>Every voice there is, in the order they are called.</summary>
    internal static IReadOnlyList<LanguageInfo> Languages => Source.Value.Item1;

    /// <summary>The voice the speaker is heard in: always one of <see cref="Languages"/>.</summary>
    internal static LanguageInfo Current => _table?.Language ?? English();

    /// <summary>Whether the speaker writes and reads those words backwards.</summary>
    internal static bool RightToLeft => Current.RightToLeft;

    /// <summary>The drawing flags a label or a menu needs to set its words up where they begin: backwards in a voice that reads that way, nothing at all otherwise. <see cref="TextFormatFlags.RightToLeft"/> carries the voice to lines that break between their words, where a label's own setting stops being in charge.</summary>
    internal static TextFormatFlags Flow(TextFormatFlags flags, string? text)
    {
        // The flag is added only where the text really holds a right-to-left letter, so a Latin
        // word such as a host name still reads left to right in a right-to-left voice.
        if (!RightToLeft || text is null || !text.Any(IsRightToLeft))
        {
            return flags;
        }

        return flags | TextFormatFlags.RightToLeft;
    }

    /// <summary>Sets a label's words up where a voice that reads backwards begins them.</summary>
    internal static void Show(Label label, string text, ContentAlignment align = ContentAlignment.MiddleLeft)
    {
        // The same test as Flow: a label showing no right-to-left letter keeps its alignment
        // unmirrored.
        var right = RightToLeft && text.Any(IsRightToLeft);
        label.RightToLeft = right ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
        label.TextAlign = right ? Mirror(align) : align;
        label.Text = text;
    }

    private static ContentAlignment Mirror(ContentAlignment a) => a switch
    {
        ContentAlignment.TopLeft => ContentAlignment.TopRight,
        ContentAlignment.TopRight => ContentAlignment.TopLeft,
        ContentAlignment.MiddleLeft => ContentAlignment.MiddleRight,
        ContentAlignment.MiddleRight => ContentAlignment.MiddleLeft,
        ContentAlignment.BottomLeft => ContentAlignment.BottomRight,
        ContentAlignment.BottomRight => ContentAlignment.BottomLeft,
        _ => a,
    };

    // the right-to-left blocks from Hebrew to Arabic Extended, and the presentation forms.
    private static bool IsRightToLeft(char c) => c >= 0x0590 && c <= 0x08FF || c >= 0xFB1D && c <= 0xFDFF || c >= 0xFE70 && c <= 0xFEFF;

    /// <summary>How a message box is told which way to read.</summary>
    internal static MessageBoxOptions BoxOptions => RightToLeft ? MessageBoxOptions.RtlReading : 0;

    /// <summary>The culture of the current language, or the invariant culture where none is known.</summary>
    internal static System.Globalization.CultureInfo Culture
    {
        get
        {
            // An empty or unknown code falls back to the invariant culture; that also settles how
            // Upper cases text.
            try { return System.Globalization.CultureInfo.GetCultureInfo(Current.Code); }
            catch (System.Globalization.CultureNotFoundException) { return System.Globalization.CultureInfo.InvariantCulture; }
        }
    }

    /// <summary>
    /// Settles which voice the rest of the program is said with: by the voice's
    /// English name, whatever the speaker calls themselves.
    /// </summary>
    internal static void Use(string language)
    {
        var info = Languages.FirstOrDefault(l => string.Equals(l.Name, language?.Trim(), StringComparison.OrdinalIgnoreCase));
        // English is never loaded as a table: _table stays null for it and for an unknown name, so
        // T and N fall through to the English entries.
        var table = info is null || info.Code == "en" ? null : Load(info);
        // Compares the records by value; choosing the language already in use returns without
        // raising Changed, so listeners do not redo their texts.
        if (table?.Language == _table?.Language)
        {
            return;
        }

        _table = table;
        Changed?.Invoke();
    }

    /// <summary>Says <paramref name="key"/> in the speaker's voice, or, where that voice has none, in English.</summary>
    internal static string T(string key, params (string, object?)[] values) => Fill(_table?.Texts.TryGetValue(key, out var inTheVoice) == true ? inTheVoice : EnglishOf(key), values);

    /// <summary>
    /// Says <paramref name="key"/> in the speaker's voice, in the plural form
    /// that voice uses for <paramref name="count"/>. <c>{count}</c> is given
    /// the number itself, so a phrase both inflects and counts.
    /// </summary>
    internal static string N(string key, long count, params (string, object?)[] values)
    {
        (string, object?)[] all = values.Append(("count", count)).ToArray();

        // Tries the category for the count, then "other"; for a "polish" or "east-slavic" table
        // that has no "other", a category outside its forms falls to the English forms.
        if (_table is { } table && table.Forms.TryGetValue(key, out var inTheVoice)
            && (inTheVoice.TryGetValue(Category(table.Language.Plural, count), out var form)
                || inTheVoice.TryGetValue("other", out form)))
        {
            return Fill(form, all);
        }

        var english = Source.Value.Item2.TryGetValue(key, out var e) ? e : null;
        // The English forms are picked by the "one" rule whatever the current voice is, since the
        // English table is in English; with no forms the plain text is used.
        return Fill(english?.Forms is { } eforms
            ? eforms.TryGetValue(Category("one", count), out var eform) ? eform : english.Text
            : english?.Text ?? Plain(key), all);
    }

    /// <summary>
    /// A phrase that is said afresh each time it is read, so a name or a
    /// label's <c>Tag</c> set once follows later changes of language.
    /// </summary>
    internal static Phrase Later(Func<string> say) => new(say);

    // The speaker's name for a language given by its English name; a name
    // that matches no language is returned as it came.
    internal static string LanguageName(string englishName)
        => Languages.FirstOrDefault(l =>
                string.Equals(l.Name, englishName.Trim(), StringComparison.OrdinalIgnoreCase)) is { } v
            ? T("language:" + v.Name)
            : englishName;

    /// <summary>
    /// A language's name for a list of languages: in the speaker's voice, and,
    /// where the language's own name for itself differs, that name as well.
    /// </summary>
    internal static string ListedName(string englishName)
    {
        var name = LanguageName(englishName);
        var own = Languages.FirstOrDefault(l => string.Equals(l.Name, englishName.Trim(), StringComparison.OrdinalIgnoreCase))?.Own;
        return own is { Length: > 0 } && !string.Equals(own, name, StringComparison.OrdinalIgnoreCase) ? $"{name} ({own})" : name;
    }

    /// <summary>Upper-cases text by the current language's rules.</summary>
    internal static string Upper(string text) => text.ToUpper(Culture);

    /// <summary>True where English carries the word, for any voice.</summary>
    internal static bool Has(string key) => Source.Value.Item2.ContainsKey(key);

    /// <summary>Every key the English table carries.</summary>
    internal static IEnumerable<string> Keys => Source.Value.Item2.Keys;

    /// <summary>Where a count falls under a tongue's rule for telling its kinds of number apart.</summary>
    internal static string Category(string rule, long count)
    {
        // Negative counts take the form of their magnitude: -1 is "one" under the "one" rule.
        var n = Math.Abs(count);
        return rule switch
        {
            "none" => "other",
            "one" => n == 1 ? "one" : "other",
            "zero-one" => n is 0 or 1 ? "one" : "other",
            "czech" => n == 1 ? "one" : n is >= 2 and <= 4 ? "few" : "other",
            "polish" => n == 1 ? "one" : n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? "few" : "many",
            "east-slavic" => n % 10 == 1 && n % 100 != 11 ? "one" : n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? "few" : "many",
            "romanian" => n == 1 ? "one" : n == 0 || n % 100 is >= 1 and <= 19 ? "few" : "other",
            "hebrew" => n == 1 ? "one" : n == 2 ? "two" : "other",
            "arabic" => n == 0 ? "zero" : n == 1 ? "one" : n == 2 ? "two" : n % 100 is >= 3 and <= 10 ? "few" : n % 100 is >= 11 and <= 99 ? "many" : "other",
            _ => "other",
        };
    }

    // ---- the tongues are read and cached -------------------------------

    private static LanguageInfo English()
    {
        // Forces Read, which may replace _english with the "en" row of the languages table, before
        // the fallback record is returned.
        _ = Source.Value;
        return _english;
    }

    private static string EnglishOf(string key) => Source.Value.Item2.TryGetValue(key, out var e) ? e.Text : Plain(key);

    // A key ending in '|' and digits tells apart rows with the same English
    // text; a key missing from the English table is said as the text before it.
    private static string Plain(string key)
    {
        var cut = key.LastIndexOf('|');
        // "Save|2" becomes "Save"; "a|b" and "|1" are left whole, because the tail must be all
        // digits and the bar must not come first.
        return cut > 0 && key[(cut + 1)..].All(char.IsDigit) ? key[..cut] : key;
    }

    // {name} replaced with the value spoken its way, given in pairs.
    private static string Fill(string text, (string, object?)[] values)
    {
        // With no values, or no brace, the text is returned as it is, so a literal "{" in it is
        // never touched.
        if (values.Length == 0 || text.IndexOf('{') < 0)
        {
            return text;
        }

        var builder = new System.Text.StringBuilder(text);
        foreach (var (name, value) in values)
        {
            // Values are put in one after another into the growing text, so a value holding
            // "{name}" of a later pair is replaced as well.
            builder.Replace("{" + name + "}", value switch
            {
                null => "",
                string s => s,
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.CurrentCulture),
                _ => value.ToString()!,
            });
        }

        return builder.ToString();
    }

    private static (IReadOnlyList<LanguageInfo>, Dictionary<string, Entry>) Read()
    {
        var voices = new List<LanguageInfo>();
        // A missing or broken languages resource leaves the list empty; Current then falls back to
        // the built-in English record.
        if (Json("languages") is JsonObject doc && doc["languages"] is JsonArray list)
        {
            foreach (var voice in list.OfType<JsonObject>())
            {
                voices.Add(new LanguageInfo(
                    Name: (string?)voice["name"] ?? "",
                    Code: (string?)voice["code"] ?? "",
                    Plural: (string?)voice["plural"] ?? "none",
                    RightToLeft: (bool?)voice["rtl"] == true,
                    Own: (string?)voice["own"] ?? ""));
            }
        }

        if (voices.FirstOrDefault(x => x.Code == "en") is { } en)
        {
            _english = en;
        }

        // English is a table, like any other voice: read first, so a word
        // every other voice lacks resolves here.
        Dictionary<string, Entry> english = new(StringComparer.Ordinal);
        if (Json("strings") is JsonObject enDoc && enDoc["strings"] is JsonArray enList)
        {
            foreach (var item in enList.OfType<JsonObject>())
            {
                var text = (string?)item["text"] ?? "";
                // A row without a key is keyed by its English text; a later row with the same key
                // replaces an earlier one.
                var key = (string?)item["key"] ?? text;
                var forms = item["plural"] is JsonObject p ? p.ToDictionary(f => f.Key, f => (string?)f.Value ?? "") : null;
                english[key] = new Entry(text, forms);
            }
        }

        return (voices, english);
    }

    private static Dictionary<string, Table?> Loaded { get; } = [];

    private static Table? Load(LanguageInfo language)
    {
        // The lock keeps two threads from reading the same table at once; the finished Table is
        // never changed afterwards.
        lock (Loaded)
        {
            if (Loaded.TryGetValue(language.Code, out var done))
            {
                return done;
            }

            Table? table = null;
            if (Json(language.Code) is JsonObject doc && doc["strings"] is JsonObject strings)
            {
                table = new Table(language);
                // A node that is not an object, or a text that is empty, adds nothing, so the key
                // falls back to English.
                foreach (var (key, node) in strings)
                {
                    if (node is JsonObject w)
                    {
                        if ((string?)w["text"] is { Length: > 0 } text)
                        {
                            table.Texts[key] = text;
                        }

                        if (w["forms"] is JsonObject forms)
                        {
                            Dictionary<string, string> bits = forms.ToDictionary(f => f.Key, f => (string?)f.Value ?? "");
                            table.Forms[key] = bits;
                            // A plural key with no text of its own gets one from "other" or else "many", so
                            // T on a key that only has forms still finds a word in this voice.
                            if (!table.Texts.ContainsKey(key) && (bits.TryGetValue("other", out var other) || bits.TryGetValue("many", out other)))
                            {
                                table.Texts[key] = other;
                            }
                        }
                    }
                }
            }

            // A missing or unreadable table is cached as null too, so a failed language is not
            // read again and falls back to English from then on.
            Loaded[language.Code] = table;
            return table;
        }
    }

    private static JsonNode? Json(string name)
    {
        // The resource name must match the folder and file, e.g. code "de" is read from
        // "pelneNor.Locale.de.json".
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("pelneNor.Locale." + name + ".json");
        if (stream is null)
        {
            return null;
        }

        try
        {
            // Malformed JSON is treated like a missing table instead of throwing during the first
            // lookup.
            return JsonNode.Parse(stream);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    internal sealed record LanguageInfo(string Name, string Code, string Plural, bool RightToLeft, string Own = "");

    private sealed record Entry(string Text, IReadOnlyDictionary<string, string>? Forms);

    private sealed class Table(LanguageInfo language)
    {
        internal readonly LanguageInfo Language = language;
        internal readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, Dictionary<string, string>> Forms = new(StringComparer.Ordinal);
    }
}

/// <summary>
/// Words that have no voice yet. Put wherever a name is kept, and everything
/// that reads the name -- menus, labels, instructions being said -- gets them
/// each time it asks: that is what lets one window be named once, when it is
/// first built, and have its words change with the language like the rest.
/// </summary>
internal sealed class Phrase(Func<string> say)
{
    // A phrase that always says the same, already-said words.
    internal static Phrase As(string said) => new(() => said);

    /// <summary>
    /// The delegate runs on every call, so the words follow the language in use at that moment.
    /// </summary>
    public override string ToString() => say();

    public static implicit operator string(Phrase phrase) => phrase.ToString();
}
