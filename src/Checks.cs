/*
 * Runs a headless self-test of the clock: it loads the catalogues, then checks locale fallback,
 * the seasonal pattern assets, preference JSON round-trips, font resolution, quote time splitting,
 * bilingual selection and the fuzzy-clock passage layout. It also checks the custom colour
 * controls in the settings window and the photo licence filter. Steps run in a fixed order and
 * share one Preferences instance, so later checks depend on the values set by earlier ones. The
 * first failed assertion throws, so Run returns 0 only when every check passes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LiteratureClock;

/// <summary>Command-line tests for catalogue integrity and presentation settings.</summary>
public static class Checks
{
    /// <summary>
    /// Failure is reported by throwing InvalidDataException with the message, not by a return code,
    /// so the rest of the run is skipped.
    /// </summary>
    private static void Assert(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Walks the logical tree depth-first, yielding the root before its children; OfType drops
    /// non-DependencyObject children such as plain string content.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T wanted) yield return wanted;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var item in Descendants<T>(child)) yield return item;
    }

    /// <summary>Runs a headless test that does not display or write to the user's settings.</summary>
    public static int Run()
    {
        // Creating the Application sets Application.Current for the WPF objects built below;
        // explicit shutdown keeps it alive when the settings window is closed.
        new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var data = new Catalogues();
        new GlassEffect();
        Assert(data.Locales.Length == 16, "Expected all sixteen published native locales");
        Assert(Catalogues.Resolve("en-US", data.Locales) == "en-US", "Exact locale resolution");
        // The catalogue choice falls back by language alone, so "zh-Hant" is expected to land on
        // the only Chinese catalogue, "zh-CN".
        Assert(Catalogues.Resolve("zh-Hant", data.Locales) == "zh-CN", "Language fallback");
        Assert(Catalogues.Resolve("ja", data.Locales) == "ja-JP", "Japanese language fallback");
        Assert(Catalogues.Resolve("ko", data.Locales) == "ko-KR", "Korean language fallback");
        Assert(Catalogues.Resolve("pl", data.Locales) == "pl-PL", "Polish language fallback");
        // "PT_br" is expected to match "pt-BR", so matching must ignore case and accept an
        // underscore separator.
        Assert(Catalogues.Resolve("PT_br", data.Locales) == "pt-BR", "Brazilian Portuguese exact locale");
        Assert(Catalogues.Resolve("pt", data.Locales) == "pt-PT", "Portuguese base locale");
        Assert(Catalogues.Resolve("pt-AO", data.Locales) == "pt-PT", "Portuguese regional fallback");
        Assert(Catalogues.Resolve("en", data.Locales) == "en-GB", "English base locale");
        // A language with no catalogue is expected to fall back to "en-GB".
        Assert(Catalogues.Resolve("nl-NL", data.Locales) == "en-GB", "Unsupported locale fallback");
        // The third argument selects a variant, so two monitors showing the same minute are
        // expected to get different indexes.
        Assert(Catalogues.Index(3, 10, 0) != Catalogues.Index(3, 10, 1), "Distinct monitor variants");
        Assert(GlassEffect.Radius(1, 1920, 1080) == 0 && GlassEffect.Radius(.5, 1920, 1080) == 28, "Glass corner fade");
        var tiles = Catalogues.Read<Dictionary<string, double[]>>("Patterns/tiles.json");
        foreach (var seasonal in new[] { "christmas", "halloween", "valentine" })
        {
            Assert(Appearance.Patterns.Contains(seasonal), "Seasonal pattern selectable: " + seasonal);
            Assert(tiles.ContainsKey(seasonal), "Seasonal tile dimensions: " + seasonal);
            // Decoding with OnLoad reads the whole image before the stream is disposed at the end
            // of each loop pass.
            using var stream = Catalogues.Open("Patterns/" + seasonal + ".png");
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            Assert(frame.PixelWidth > 0 && frame.PixelHeight > 0, "Seasonal PNG decodes: " + seasonal);
        }
        // Safe is on, so the Select call further down must return a quote marked sfw.
        var p = new Preferences { Languages = new[] { "en-GB" }, Safe = true, Move = false };
        Assert(p.QuoteAttribution == "below", "Default quote attribution mode");
        foreach (var wanted in new[] { "below", "bottom-left", "hidden" })
        {
            p.QuoteAttribution = wanted;
            Assert(JsonSerializer.Deserialize<Preferences>(JsonSerializer.Serialize(p))?.QuoteAttribution == wanted,
                "Quote attribution preference roundtrip: " + wanted);
        }
        // A Preferences object that never set Font must keep "default", the theme's own font.
        Assert(p.Font == "default", "Existing settings must retain the theme font");
        foreach (var wanted in new[] { "default", "serif", "sans-serif", "monospace" })
        {
            p.Font = wanted;
            Assert(JsonSerializer.Deserialize<Preferences>(JsonSerializer.Serialize(p))?.Font == wanted,
                "Font preference roundtrip: " + wanted);
            if (wanted != "default")
                foreach (var locale in data.Locales)
                    Assert(Appearance.Font("base", locale, wanted).Source.StartsWith("Global "), "System composite font: " + wanted + "/" + locale);
        }
        // Reset so that later selection and rendering with p use the theme font.
        p.Font = "default";
        foreach (var locale in data.Locales)
        {
            var catalog = data.Get(locale);
            Assert(catalog.Count > 0, "Empty catalogue: " + locale);
            foreach (var g in catalog)
                Assert(g.Value.All(q => q.first != null && q.time.Length > 0 && q.last != null), "Invalid highlights: " + locale);
            foreach (var skin in Appearance.Themes)
            {
                Assert(new Typeface(Appearance.Font(skin, locale, "default"), FontStyles.Normal, FontWeights.Normal,
                    FontStretches.Normal).TryGetGlyphTypeface(out var typeface), "Missing font typeface: " + skin + "/" + locale);
                // The glyph file must lie under the temp "LiteratureClock" folder. A path under
                // the system fonts folder would mean WPF substituted a fallback font for the
                // bundled one.
                Assert(typeface.FontUri.IsFile && typeface.FontUri.LocalPath.StartsWith(
                    Path.Combine(Path.GetTempPath(), "LiteratureClock"), StringComparison.OrdinalIgnoreCase), "System fallback instead of bundled font: " + skin + "/" + locale);
            }
        }
        // Parse takes prefix, time and suffix. For French, the guillemets, the spaces inside them
        // and the trailing punctuation are expected to join the compact Text around the time.
        var guillemets = CompactQuoteTime.Parse("Il a écrit « ", "6 h 55", " » !", "fr-FR");
        Assert(guillemets?.Text == "« 6 h 55 » !", "French guillemets, spaces and punctuation stay with the time");
        var guillemetParts = guillemets.DisplayParts(true);
        // With true, the time's spaces are joined with U+2060 word joiners so the highlighted
        // phrase cannot break across lines.
        Assert(guillemetParts.time.Replace("\u2060", "") == "6 h 55" && guillemetParts.time.Contains('\u2060'), "Only the time is highlighted and its spaces cannot break");
        var guillemetReadingParts = guillemets.DisplayParts(false);
        // With false, the original prefix, time and suffix come back unchanged, so the text can
        // wrap normally.
        Assert(guillemetReadingParts.prefix == "Il a écrit « " && guillemetReadingParts.time == "6 h 55" && guillemetReadingParts.suffix == " » !", "The time can wrap at narrow widths");
        // A time written in words yields null, so it keeps ordinary line breaking.
        Assert(CompactQuoteTime.Parse("At ", "six in the evening", ".", "en-GB") == null, "Time phrases in words keep their normal line breaks");
        var date = new DateTimeOffset(2026, 10, 11, 12, 0, 0, TimeSpan.Zero);
        var q = data.Select(date, p, 0);
        Assert(q.quote.sfw, "Safe filter");
        p.Bilingual = true;
        p.Translation = q.language;
        // Asking for a translation into the quote's own language returns the "bilingual_same"
        // notice instead of a quote.
        Assert(data.Translate(q.quote, q.language, "12:00", p).notice == data.Text("bilingual_same"), "Same-language translation notice");
        p.Translation = "es-ES";
        var translated = data.Translate(q.quote, q.language, "12:00", p);
        // A translation may be missing (null). When present, it must share the source quote's id.
        Assert(translated.quote == null || translated.quote.id == q.quote.id, "Bilingual must use shared ID");
        var fuzzyPreferences = new Preferences { FuzzyClock = true, Bilingual = true, Translation = "es-ES", Safe = false, Progress = "none" };
        var fuzzySurface = new ClockSurface(data, fuzzyPreferences, 0, false);
        // First throws if no 12:00 English quote has a Spanish translation, which also fails the
        // run.
        var bilingualQuote = data.Get("en-GB")["12:00"].First(q => data.Translate(q, "en-GB", "12:00", fuzzyPreferences).quote != null);
        var fuzzyTranslation = data.Translate(bilingualQuote, "en-GB", "12:00", fuzzyPreferences).quote!;
        var fuzzyLines = Descendants<TextBlock>(fuzzySurface.BuildPassage(bilingualQuote, "en-GB", "12:00", 1000, 30, Colors.White, Colors.Red))
            .Select(t => new TextRange(t.ContentStart, t.ContentEnd).Text.Replace("\u2060", "").Trim()).ToArray();
        Assert(fuzzyLines.Length == 2 && fuzzyLines[0] == bilingualQuote.time && fuzzyLines[1] == fuzzyTranslation.time, "Fuzzy bilingual renders both time phrases without headings");
        // The surface reads this same Preferences instance, so changing Theme here affects the
        // next BuildPassage call.
        fuzzyPreferences.Theme = "book";
        var bookHighlights = fuzzySurface.BuildPassage(bilingualQuote, "en-GB", "12:00", 1000, 30, Colors.Black, Colors.Red).Children.OfType<BookText>().Count();
        Assert(bookHighlights == 2, "Book highlight wraps both fuzzy phrases");
        fuzzyPreferences.Translation = "en-GB";
        Assert(Descendants<TextBlock>(fuzzySurface.BuildPassage(bilingualQuote, "en-GB", "12:00", 1000, 30, Colors.Black, Colors.Red)).Any(t => t.Text == data.Text("bilingual_same")), "Fuzzy bilingual displays translation notices");
        var sampleText = new TextBlock { FontSize = 30, FontFamily = new FontFamily("Arial") };
        const string sampleSentence = "It was a quarter past twelve";
        // At 30pt Arial in a 180-unit width, the sentence must break, and only spaces may become
        // newlines.
        var sampleLines = ClockSurface.BalancedLines(sampleSentence, sampleText, 180);
        Assert(sampleLines.Contains('\n') && sampleLines.Replace('\n', ' ') == sampleSentence, "Fuzzy balanced lines preserve words");
        var customSettings = new SettingsWindow(data, new Preferences { Palette = "custom", CustomColor = "#123456" });
        var rgbSliders = Descendants<Slider>(customSettings).ToArray();
        // The hex field is the only TextBox with MaxLength 7, room for "#" plus six digits; Single
        // throws otherwise.
        var hexBox = Descendants<TextBox>(customSettings).Single(t => t.MaxLength == 7);
        // "#123456" splits into 0x12, 0x34, 0x56, which is 18, 52, 86.
        Assert(rgbSliders.Select(s => s.Value).SequenceEqual(new[] { 18d, 52, 86 }), "HEX initializes RGB sliders");
        rgbSliders[0].Value = 200;
        // Setting red to 200 (0xC8) must change only the first byte: "#C83456".
        Assert(hexBox.Text == "#C83456", "RGB slider updates HEX without changing other channels");
        hexBox.Text = "#ABCDEF";
        Assert(rgbSliders.Select(s => s.Value).SequenceEqual(new[] { 171d, 205, 239 }), "HEX updates RGB sliders");
        hexBox.Text = "#12";
        // "#12" is incomplete, so the sliders keep 171 from "#ABCDEF".
        Assert(rgbSliders[0].Value == 171, "Partial HEX input preserves current color");
        customSettings.Close();
        using var sample = JsonDocument.Parse("{\"query\":{\"pages\":[{\"imageinfo\":[{\"mime\":\"image/jpeg\",\"thumburl\":\"https://upload.wikimedia.org/example.jpg\",\"extmetadata\":{\"LicenseShortName\":{\"value\":\"CC BY-SA\"}}}]}]}}");
        // A Commons image whose licence is CC BY-SA must be rejected, leaving an empty result.
        Assert(PhotoBackground.Parse("commons", sample.RootElement).Length == 0, "Reject Commons attribution licences");
        Console.WriteLine("Checked catalogues, fonts, monitor choices, bilingual identity and photo licences.");
        return 0;
    }
}
