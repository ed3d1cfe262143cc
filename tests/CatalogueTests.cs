using System.Globalization;
using Xunit;

namespace LiteratureClock.Tests;

public class CatalogueTests
{
    private readonly Catalogues data = new();

    private static DateTimeOffset At(int hour, int minute, double offset = 0) =>
        new(2026, 10, 11, hour, minute, 0, TimeSpan.FromHours(offset));

    [Fact]
    public void EveryBundledCatalogueLoadsWithHighlightsAndSharesTheNoonId()
    {
        Assert.Equal(16, data.Locales.Length);
        var noon = data.Get("en-GB")["12:00"].Select(q => q.id).ToHashSet();
        foreach (var locale in data.Locales)
        {
            var catalogue = data.Get(locale);
            Assert.NotEmpty(catalogue);
            Assert.All(catalogue.Values.SelectMany(x => x), q => Assert.True(q.first != null && q.time.Length > 0 && q.last != null, locale));
            Assert.Contains(catalogue["12:00"], q => q.sfw && noon.Contains(q.id));
        }
        // A locale with no bundled catalogue gives an empty pool and waits before it is tried again.
        Assert.Empty(data.Get("xx-XX"));
        Assert.False(data.RetryDue);
    }

    [Fact]
    public void ResolveMatchesExactThenDominantThenLanguageThenEnglish()
    {
        Assert.Equal("pt-BR", Catalogues.Resolve("PT_br", data.Locales));
        Assert.Equal("en-GB", Catalogues.Resolve("en", data.Locales));
        Assert.Equal("pt-PT", Catalogues.Resolve("pt-AO", data.Locales));
        Assert.Equal("zh-CN", Catalogues.Resolve("zh-Hant", data.Locales));
        Assert.Equal("en-GB", Catalogues.Resolve("nl-NL", data.Locales));
    }

    [Fact]
    public void SelectKeepsSafeQuotesAndGivesEachMonitorAnotherPick()
    {
        var p = new Preferences { Languages = ["en-GB"], Safe = true };
        // 21:30 at +02:00 is 19:30 UTC, which has no quotes: the pool follows the offset given.
        var now = At(21, 30, 2);
        Assert.All(new[] { 0, 1 }, display => Assert.Equal("lamps-2130", data.Select(now, p, display).quote?.id));
        p.Safe = false;
        var picks = new[] { 0, 1 }.Select(display => data.Select(now, p, display).quote?.id).ToArray();
        Assert.Equal(["cellar-2130", "lamps-2130"], picks.Order());
    }

    [Fact]
    public void SelectTakesLanguagesFromSettingsElseFromTheInterfaceCulture()
    {
        var p = new Preferences { Languages = ["xx-XX", "de-DE"] };
        Assert.Equal("de-DE", data.Select(At(12, 0), p, 0).language);
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("fr-CA");
            p.Languages = ["xx-XX"];
            var (quote, language) = data.Select(At(12, 0), p, 0);
            Assert.Equal("fr-FR", language);
            Assert.Equal("midi", quote?.time);
        }
        finally { CultureInfo.CurrentUICulture = culture; }
    }

    [Fact]
    public void SelectGivesAnEmptyQuoteForAMinuteWithoutQuotes()
    {
        var (quote, language) = data.Select(At(3, 17), new Preferences { Languages = ["ja-JP", "de-DE"] }, 0);
        Assert.Equal("ja-JP", language);
        Assert.NotNull(quote);
        Assert.Null(quote.id);
        Assert.Equal("", quote.first + quote.time + quote.last + quote.title + quote.author);
    }

    [Fact]
    public void TranslateCoversEveryBranch()
    {
        var bells = data.Get("en-GB")["12:00"][0];
        var p = new Preferences();
        Assert.Equal((null, ""), data.Translate(bells, "en-GB", "12:00", p));
        p.Bilingual = true;
        Assert.Equal((null, data.Text("bilingual_select_prompt")), data.Translate(bells, "en-GB", "12:00", p));
        p.Translation = "en-GB";
        Assert.Equal((null, data.Text("bilingual_same")), data.Translate(bells, "en-GB", "12:00", p));
        p.Translation = "es-ES";
        var (quote, notice) = data.Translate(bells, "en-GB", "12:00", p);
        Assert.Equal((bells.id, "mediodía", ""), (quote?.id, quote?.time, notice));
        var cellar = data.Get("en-GB")["21:30"].Single(q => !q.sfw);
        Assert.Equal((null, data.Text("bilingual_unavailable")), data.Translate(cellar, "en-GB", "21:30", p));
        var empty = data.Select(At(3, 17), new Preferences { Languages = ["en-GB"] }, 0).quote!;
        Assert.Equal((null, data.Text("bilingual_unavailable")), data.Translate(empty, "en-GB", "03:17", p));
    }

    [Fact]
    public void CompactTimeKeepsFrenchGuillemetsWithTheTime()
    {
        var compact = CompactQuoteTime.Parse("Il a écrit « ", "6 h 55", " » !", "fr-FR");
        Assert.Equal("« 6 h 55 » !", compact?.Text);
        var joined = compact!.DisplayParts(true);
        Assert.Equal("6 h 55", joined.time.Replace("\u2060", ""));
        Assert.Contains('\u2060', joined.time);
        Assert.Equal(("Il a écrit « ", "6 h 55", " » !"), compact.DisplayParts(false));
        Assert.Null(CompactQuoteTime.Parse("At ", "six in the evening", ".", "en-GB"));
    }
}
