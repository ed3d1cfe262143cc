using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace LiteratureClock;

// A quotation mentioning one minute of the day.
public record Quote(string id, string first, string time, string last, string title, string author, // holds passage values.
    bool sfw) // contains workplace-safety state.
{
    /// <summary>
    /// Names match the JSON keys verbatim; left null when an entry omits them.
    /// </summary>
    public string title_original { get; init; } // holds untranslated source titles.
    public string author_original { get; init; } // holds untranslated source authors.
}

// Encapsulates configurable settings.
public sealed class Preferences
{ // makes properties available in one place.
    public string Font { get; set; } = "default"; // selects typeface.
    public bool FuzzyClock { get; set; } // toggles fuzzy time display.
    public string Theme { get; set; } = "base"; // chooses the visual theme.
    public string Scheme { get; set; } = "dark"; // chooses light or dark surfaces.
    public bool HideTitle { get; set; } // suppresses titles.
    public string[] Languages { get; set; } = []; // supplies selected quote languages.
    public bool Move { get; set; } = true; // toggles movement.
    public bool ShowTime { get; set; } = true; // toggles the displayed time.
    public string QuoteAttribution { get; set; } = "below"; // places passage attribution.
    public bool Safe { get; set; } = true; // restricts quotes to workplace-safe ones.
    public string Translation { get; set; } = ""; // stores selected translation language.
    public bool ShowOriginalAttributions { get; set; } = false; // displays untranslated source values beneath translations.
    public string Progress { get; set; } = "background"; // places countdown state.
    public string Palette { get; set; } = "default"; // stores fixed or custom-seed palette id.
    public string CustomColor { get; set; } = "#d24335"; // stores user-entered hex colour.
    public string Background { get; set; } = "default"; // stores fixed or custom-seed desktop background.
    public string Pattern { get; set; } = "none"; // stores the background pattern.
    public string PatternSize { get; set; } = "1"; // scales pattern artwork units.
    public bool Bilingual { get; set; } // arranges the primary language above its translation.
    public string Effect { get; set; } = "none"; // chooses the background effect.
    public string Provider { get; set; } = "picsum"; // chooses the photo provider.
    public string Category { get; set; } = "all"; // filters photos by category.
    public static string Folder => Path.Combine( // binds settings to a per-user configuration directory.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Literature Clock"); // remains isolated from reinstall locations.
    /// <summary>
    /// Properties missing from the file keep their initializer defaults; a JSON null or a caught
    /// failure yields all defaults, and other exceptions propagate.
    /// </summary>
    public static Preferences Load() // initializes remembered settings.
    { try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText( // reads persisted values.
            Path.Combine(Folder, "settings.json"))) ?? new(); } // prefers persisted state.
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); } } // recovers from missing state.

    public void Save() // persists durable values.
    { Directory.CreateDirectory(Folder); // ensures the configuration directory exists.
        var path = Path.Combine(Folder, "settings.json"); // finds the remembered-settings file.
        // A failed write leaves the previous settings.json intact; a leftover .tmp is overwritten
        // on the next save.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this)); // writes this run's values without opening the live file.
        File.Move(path + ".tmp", path, true); } // atomically supersedes earlier values.
}

// Loads bundled locales, interface copy and quote catalogues.
public sealed class Catalogues
{
    static readonly Assembly Assembly = typeof(Catalogues).Assembly; // locates embedded application resources.
    // Finds the manifest name of the bundled locale list.
    static readonly string ResourcePrefix = Assembly.GetManifestResourceNames()
        .First(x => x.EndsWith(".Resources.locales.json", StringComparison.Ordinal)); // makes manifest names independent of the project's root namespace.
    /// <summary>
    /// Reuses the prefix up to "locales.json", so "Quotes/fr-FR.json" becomes that prefix plus
    /// "Quotes.fr-FR.json".
    /// </summary>
    public static Stream Open(string name) => Assembly
        .GetManifestResourceStream(String.Concat(ResourcePrefix[..^"locales.json".Length],
            name.Replace('/', '.').Replace('\\', '.'))) // maps the path onto a manifest resource name.
        ?? throw new InvalidDataException(name); // reports an absent bundled catalogue.
    /// <summary>
    /// A JSON null also throws, so callers never receive a null catalogue.
    /// </summary>
    public static T Read<T>(string name) { using var stream = Open(name); return JsonSerializer.Deserialize<T>(stream) // hydrates bundled resources.
        ?? throw new InvalidDataException(name); } // treats corpus as unavailable.
    public readonly string[] Locales = Read<string[]>("locales.json"); // loads supported locales.
    public string SystemLocale => Resolve(CultureInfo.CurrentUICulture.Name, Locales); // chooses the closest bundled locale.
    // Maps a culture name to a bundled locale.
    public static string Resolve(string name, string[] supported) // chooses regional catalogue.
    {
        name = name.Replace('_', '-');
        // Order: exact case-insensitive match, then en-GB or pt-PT for any English or Portuguese
        // tag, then the first bundled locale sharing the language subtag, then en-GB even if
        // unbundled. "de_AT" tries "de-AT", then the first "de-" entry.
        return supported.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)) // retains exact regional catalogues.
            ?? (name.Split('-')[0].ToLowerInvariant() switch { "en" => "en-GB", "pt" => "pt-PT", _ => null }
                is string dominant && supported.FirstOrDefault(x => x == dominant) is string match ? match
                : supported.FirstOrDefault(x => x.Split('-')[0].Equals(name.Split('-')[0], StringComparison.OrdinalIgnoreCase))
                ?? "en-GB"); // falls back to a regional language availability and English.
    }
    readonly Dictionary<string, Dictionary<string, string>> labels = Read<Dictionary<string, Dictionary<string, string>>>("settings.json"); // loads interface copy.
    readonly Dictionary<string, Dictionary<string, Quote[]>> cache = []; // avoids repeated corpus parsing.
    readonly Dictionary<string, DateTime> retry = []; // defers damaged translation corpora.
    /// <summary>
    /// Falls back from the system locale to en-GB, then to the key itself; settings.json must
    /// contain en-GB.
    /// </summary>
    public string Text(string key) // resolves localized settings labels.
        => labels.GetValueOrDefault(SystemLocale)?.GetValueOrDefault(key)
            ?? labels["en-GB"].GetValueOrDefault(key) ?? key; // preserves unmigrated text.
    public Dictionary<string, Quote[]> Get(string locale) // returns localized minute pools.
    {
        if (cache.TryGetValue(locale, out var result)) return result; // keeps loaded corpora warm.
        // A failed locale returns a fresh, uncached empty pool for five seconds, and an empty
        // corpus counts as failure; a success stays cached.
        if (retry.TryGetValue(locale, out var due) && due > DateTime.UtcNow) // suppresses rapid damaged-asset retries.
            return new();
        try { result = Read<Dictionary<string, Quote[]>>("Quotes/" + locale + ".json");
            if (result.Count == 0) throw new InvalidDataException(locale); // treats an empty corpus as damaged.
            cache[locale] = result; retry.Remove(locale); return result; } // remembers corpus state.
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { retry[locale] = DateTime.UtcNow.AddSeconds(5); return new(); } } // defers recovery without corrupting display.
    /// <summary>
    /// Entries stay until a load succeeds, so this turns true once a delay expires and stays so
    /// until the locale is retried.
    /// </summary>
    public bool RetryDue => retry.Values.Any(x => x <= DateTime.UtcNow); // lets the app retry a damaged translation asset when delayed.
    // Wraps an offset minute into the range of a pool's quotes.
    public static int Index(int count, long minute, int display) => (int)(
        ((minute + Math.Max(0, display)) % Math.Max(1, count) + Math.Max(1, count)) % Math.Max(1, count)); // maps offset time to a loop.
    public (Quote? quote, string language) Select(DateTimeOffset now, Preferences p, int display) // picks one display's quote for the minute.
    { var languages = p.Languages.Where(Locales.Contains).ToArray(); // ignores locales without a catalogue.
        if (languages.Length == 0) languages = [SystemLocale]; // follows the interface language.
        // The key uses the wall time in now's own offset, while rotation below uses UTC-based Unix
        // minutes.
        var minute = now.ToString("HH:mm", CultureInfo.InvariantCulture); // keeps the offset that now carries.
        var pool = languages.SelectMany(l => (Get(l).GetValueOrDefault(minute) ?? []).Where(q => !p.Safe || q.sfw)
            .Select(q => (q, l))).ToArray(); // pools every chosen language.
        // The placeholder has a null id, so Translate never finds a match for it.
        if (pool.Length == 0) return (new Quote(null!, "", "", "", "", "", true), languages[0]); // lets the passage show the minute itself.
        // Each minute and each display offset advance one entry: count 5, minute 1000, display 2
        // gives 1002 % 5 = 2.
        return pool[Index(pool.Length, now.ToUnixTimeSeconds() / 60, display)]; } // gives each monitor another quote.
    /// <summary>
    /// Checks run in order: bilingual off gives no notice, an unbundled translation, including the
    /// empty default, prompts, then the same language reports so.
    /// </summary>
    public (Quote? quote, string notice) Translate(Quote q, string locale, string minute, Preferences p) // resolves bilingual display state or its localized readiness message.
    { if (!p.Bilingual) return (null, "");
        if (!Locales.Contains(p.Translation))
            return (null, Text("bilingual_select_prompt"));
        if (locale == p.Translation) return (null, Text("bilingual_same"));
        // Matches by id within the same minute slot, honouring the safe filter; a failed corpus
        // load ends in the unavailable notice.
        var match = Get(p.Translation).GetValueOrDefault(minute)?.FirstOrDefault(x =>
            q.id is not null && x.id == q.id && (!p.Safe || x.sfw));
        return (match, match is null ? Text("bilingual_unavailable") : ""); }
}
