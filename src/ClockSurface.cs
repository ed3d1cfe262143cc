/*
 * Draws one full-screen literature-clock page on a Canvas and refreshes it on every WPF render
 * frame through `Frame`, which is hooked to `CompositionTarget.Rendering` while the control is
 * loaded. Each frame reselects the quote when the minute changes and positions the clock, the
 * credits, the passage and the minute progress bar. Costlier work is gated by string keys: the
 * backdrop and pattern layers, the particle effects and the font-size fit of the passage are
 * rebuilt only when their key changes. Unloading empties these keys and layers so the next load
 * rebuilds everything. `BuildPassage` and `BalancedLines` lay out the quote text, and
 * `BuildEffects` creates the animated particles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace LiteratureClock;

public sealed class ClockSurface : Canvas {
    private readonly Catalogues data;
    private readonly Preferences p;
    private readonly int display;
    private readonly bool downloads;
    /// <summary>
    /// Fixed at construction and used only as the origin of `age`, which drives the passage sway.
    /// </summary>
    private readonly DateTimeOffset started = DateTimeOffset.Now;
    private readonly Canvas scene = new();
    private readonly Canvas opticalBackdrop = new(), backdrop = new(), patternLayer = new();
    private readonly StackPanel passage = new();
    private readonly TextBlock clock = new() { FontFamily = new("Segoe UI"), FontWeight = FontWeights.Bold },
        clockHalo = new() { FontFamily = new("Segoe UI"), FontWeight = FontWeights.Bold },
        credit = new() { FontSize = 11 },
        attributionCredit = new() { FontFamily = new("Segoe UI"), FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, Foreground = Appearance.Brush(Colors.White, 0.8) },
        bookCredit = new() { FontFamily = new("Segoe UI"), FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, Foreground = Appearance.Brush(Colors.White, 0.8) };
    private readonly Rectangle progress = new();
    private readonly Canvas effects = new();
    private readonly Random effectRandom = new();
    private PhotoBackground photo;
    private bool unloaded;
    /// <summary>
    /// Composite description of what the particle layer was last built for; an empty string never
    /// matches a real key, so it forces a rebuild.
    /// </summary>
    private string effectKey = "";
    private GlassEffect? glass;
    private string minute = "";
    private Quote? quote;
    /// <summary>
    /// Like `effectKey`, these keys are emptied to force the passage refit and the backdrop rebuild
    /// on the next frame.
    /// </summary>
    private string layoutKey = "", backgroundKey = "", locale = "en-GB";
    /// <summary>
    /// Decoded images keyed by catalogue path; entries are added and never removed, so each file is
    /// decoded at most once per instance.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> images = [];
    /// <summary>
    /// Set in `Frame` before any passage rebuild, because `BuildPassage` reads them to decide
    /// whether text gets a shadow outline.
    /// </summary>
    private bool outlineForPhoto, outlineForPattern;
    private Color outlineColor;

    /// <summary>
    /// Maps a pattern name to its base tile width and height; a pattern without an entry here gets
    /// no pattern layer at all.
    /// </summary>
    private readonly Dictionary<string, double[]> tiles = Catalogues.Read<Dictionary<string, double[]>>("Patterns/tiles.json");

    public ClockSurface(Catalogues data, Preferences p, int display, bool downloads = true) {
        this.data = data;
        this.p = p;
        this.display = display;
        this.downloads = downloads;
        ClipToBounds = true;
        // Children added later draw on top, so the stacking from bottom to top is backdrop,
        // pattern, particles, clock halo, clock, passage and credits, with the progress bar above
        // the whole scene.
        opticalBackdrop.Children.Add(backdrop);
        opticalBackdrop.Children.Add(patternLayer);
        scene.Children.Add(opticalBackdrop);
        scene.Children.Add(effects);
        scene.Children.Add(clockHalo);
        scene.Children.Add(clock);
        scene.Children.Add(passage);
        scene.Children.Add(credit);
        scene.Children.Add(attributionCredit);
        scene.Children.Add(bookCredit);
        Children.Add(scene);
        Children.Add(progress);
        // Only the unload handler releases `photo`, and the load handler makes a new one, so the
        // control can be unloaded and shown again.
        photo = new(display);
        // Unloading clears the layers and releases the photo, so a later load rebuilds them.
        Loaded += (_, _) => { if (unloaded) { photo = new(display); unloaded = false; } CompositionTarget.Rendering += Frame; };
        Unloaded += (_, _) => { CompositionTarget.Rendering -= Frame; effects.Children.Clear(); patternLayer.Children.Clear(); effectKey = backgroundKey = ""; photo.Dispose(); unloaded = true; };
        // The glass bar needs a progress style starting with "glass-", rendering tier 2 (the tier
        // is stored in the upper 16 bits) and pixel shader 3.0. If creating the effect throws an
        // IOException, `glass` stays null and `Frame` draws the plain bar instead.
        if (p.Progress.StartsWith("glass-") && (RenderCapability.Tier >> 16) >= 2 && RenderCapability.IsPixelShaderVersionSupported(3, 0))
            try { glass = new(); progress.Effect = glass; } catch (IOException) { glass = null; }
    }

    /// <summary>
    /// Returns the cached bitmap when there is one. Otherwise it decodes the catalogue file once
    /// and caches the result.
    /// </summary>
    private BitmapImage Image(string file) {
        if (images.TryGetValue(file, out var image)) return image;
        image = new();
        image.BeginInit();
        using (Stream stream = Catalogues.Open(file)) {
            image.StreamSource = stream;
            // OnLoad makes `EndInit` read the whole stream at once, so the stream can be disposed
            // when the using block ends.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
        }
        // Freezing makes the bitmap immutable, so one cached instance can back any number of
        // brushes.
        image.Freeze();
        images[file] = image;
        return image;
    }

    /// <summary>
    /// The viewport is in absolute pixels, so a tile of w by h repeats across the filled area at
    /// that exact size; for example the book paper repeats every 420 by 420 pixels.
    /// </summary>
    private ImageBrush Tile(string file, double w, double h, double opacity = 1) {
        return new ImageBrush(Image(file)) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new(0, 0, w, h), Stretch = Stretch.Fill, Opacity = opacity };
    }

    /// <summary>
    /// Each call adds one more full-size rectangle on top of the earlier ones, so the order of
    /// calls sets the order in which backdrop layers are painted.
    /// </summary>
    private void Fill(Brush brush) => backdrop.Children.Add(new Rectangle { Width = ActualWidth, Height = ActualHeight, Fill = brush });

    /// <summary>
    /// Runs one frame at once, outside the render event, with the same caching keys.
    /// </summary>
    public void Refresh() => Frame(null, EventArgs.Empty);

    private void Frame(object? sender, EventArgs e) {
        // Before the first layout the size is zero; drawing then would store keys for a zero-size
        // surface.
        if (ActualWidth < 1 || ActualHeight < 1) return;
        DateTimeOffset now = DateTimeOffset.Now;
        string current = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Whole minutes since the Unix epoch, for example 1,700,000,040 seconds / 60 = 28,333,334.
        // It steps once a minute, so the accent colour and the random pattern cannot change more
        // often than that.
        long accentRevision = now.ToUnixTimeSeconds() / 60;
        // A new quote is chosen when the HH:mm text changes or when the catalogue reports a retry
        // is due; emptying `layoutKey` then forces the passage to be fitted again.
        if (current != minute || data.RetryDue) {
            (quote, locale) = data.Select(now, p, display);
            minute = current;
            layoutKey = "";
        }
        bool dark = Appearance.Dark(p);
        Color accent = Appearance.Accent(p, dark, accentRevision, display), foreground = Appearance.Foreground(p.Theme, dark, accent);
        string background = Appearance.Background(p);
        outlineForPhoto = background == "photo";
        if (background == "photo" && downloads) photo.Update(now, p, ActualWidth, ActualHeight);
        string pattern = p.Theme is "book" ? "none" : p.Pattern;
        // Indexes only from the third entry of `Appearance.Patterns` onward, and is keyed on the
        // minute revision and the display number.
        if (pattern is "random") pattern = Appearance.Patterns[2 + Catalogues.Index(Appearance.Patterns.Length - 2, accentRevision, display)];
        outlineForPattern = pattern != "none";
        outlineColor = Appearance.Backdrop(p, dark, accent);
        var sizes = new[] { "0.5", "1", "1.5", "2", "3" };
        // Only the five listed strings are parsed; any other value, such as "4" or an empty
        // string, gives a zoom of 1, so `double.Parse` never sees unexpected input.
        double patternZoom = Array.IndexOf(sizes, p.PatternSize) is < 0 ? 1 : double.Parse(p.PatternSize, CultureInfo.InvariantCulture);
        // Lists every input the backdrop depends on, including the photo revision, so a new photo
        // or a resize rebuilds it.
        string currentBackground = $"{ActualWidth}|{ActualHeight}|{dark}|{accent}|{p.Theme}|{background}|{pattern}|{patternZoom}|{photo.Revision}|{p.ShowOriginalAttributions}";
        // While the photo is in a transition the backdrop is redrawn on every frame, whatever the
        // key says.
        if (currentBackground != backgroundKey || photo.Transitioning) {
            backdrop.Children.Clear();
            patternLayer.Children.Clear();
            // Layers are painted from the bottom up: the solid base colour, then the photo, then a
            // veil of alpha 64/255 (about 25%) in black or white.
            Fill(Appearance.Brush(Appearance.Backdrop(p, dark, accent)));
            if (background == "photo") {
                photo.Draw(backdrop, ActualWidth, ActualHeight);
                Fill(Appearance.Brush(Appearance.Color(dark ? "#000000" : "#ffffff"), 64 / 255d));
            }
            if (background is "default" or "photo") {
                if (p.Theme is "festive") Fill(new LinearGradientBrush(Appearance.Color(dark ? "#011b1b" : "#fad0c4"), Appearance.Color(dark ? "#43162c" : "#ffd1ff"), 45) { Opacity = background is "photo" ? 0.4 : 1 });
                if (p.Theme == "book") Fill(Tile("Backgrounds/book-paper-seamless.png", 420, 420, dark ? .22 : .65));
                if (p.Theme == "retro" && background is not "photo") Fill(Tile($"Backgrounds/scanlines-bg-{(dark ? "dark" : "light")}.jpg", 1, 3, 1));
                // `&&` binds tighter than `||`: terminal always gets the drawn scanlines, and
                // retro gets them only over a photo, in place of the tiled image it uses
                // otherwise.
                if (p.Theme == "terminal" || p.Theme == "retro" && background == "photo")
                    for (double y = 0; y < ActualHeight; y += p.Theme is "terminal" ? 4 : 3) {
                        var scanline = new Rectangle { Width = ActualWidth, Height = 1, Fill = Brushes.Black, Opacity = p.Theme is "terminal" ? .13 : .2 };
                        SetTop(scanline, y);
                        backdrop.Children.Add(scanline);
                    }
            }
            // The base tile size is scaled by the zoom; for example a 200 by 100 tile at zoom 1.5
            // is drawn as 300 by 150.
            if (tiles.TryGetValue(pattern, out var pair)) patternLayer.Children.Add(new Rectangle { Width = ActualWidth, Height = ActualHeight, Fill = Tile($"Patterns/{pattern}.png", pair[0] * patternZoom, pair[1] * patternZoom) });
            backgroundKey = currentBackground;
        }
        effects.Width = ActualWidth;
        effects.Height = ActualHeight;
        string currentEffect = $"{ActualWidth}|{ActualHeight}|{p.Theme}|{p.Effect}|{dark}|{accent}|{background}";
        // The particles are rebuilt only when size, theme, effect, darkness, accent or background
        // kind changes, which would otherwise restart all their animations every frame.
        if (effectKey != currentEffect) { BuildEffects(dark, accent); effectKey = currentEffect; }
        scene.Width = opticalBackdrop.Width = backdrop.Width = patternLayer.Width = ActualWidth;
        scene.Height = opticalBackdrop.Height = backdrop.Height = patternLayer.Height = ActualHeight;
        clock.Text = minute;
        // Font size is 1.3% of the width, kept between 10 and 20: 1000 pixels wide gives 13, and
        // 1920 wide gives 24.96, capped to 20.
        clock.FontSize = Math.Max(10, Math.Min(20, ActualWidth * .013));
        clock.Foreground = Appearance.Brush(foreground);
        clock.Effect = null;
        clockHalo.Text = minute;
        clockHalo.FontSize = clock.FontSize;
        clockHalo.Foreground = clock.Foreground;
        // On photo backgrounds the shadow goes on a copy drawn just beneath the clock, not on the
        // clock itself.
        clockHalo.Effect = background == "photo" ? new DropShadowEffect { Color = Appearance.Color(dark ? "#1c1c1c" : "#dfdfdf"), BlurRadius = 12, ShadowDepth = 0, Opacity = 1, RenderingBias = RenderingBias.Performance } : null;
        clock.Visibility = p.ShowTime ? Visibility.Visible : Visibility.Collapsed;
        // Measuring fills `DesiredSize`, which the centring below needs; the halo is measured too
        // because its visibility can differ from the clock's.
        clock.Measure(new(ActualWidth, 100));
        clockHalo.Visibility = p.ShowTime && background == "photo" ? Visibility.Visible : Visibility.Collapsed;
        clockHalo.Measure(new(ActualWidth, 100));
        SetLeft(clock, (ActualWidth - clock.DesiredSize.Width) / 2);
        SetTop(clock, 26);
        SetLeft(clockHalo, (ActualWidth - clockHalo.DesiredSize.Width) / 2);
        SetTop(clockHalo, 26);
        credit.Text = background == "photo" ? photo.Credit : "";
        credit.Foreground = Appearance.Brush(foreground, .75);
        credit.TextAlignment = TextAlignment.Right;
        credit.TextWrapping = TextWrapping.Wrap;
        // The photo credit wraps within 70% of the width, at most 500 pixels, and sits 16 pixels
        // in from the bottom-right corner.
        credit.MaxWidth = Math.Min(500, ActualWidth * .7);
        credit.Measure(new(credit.MaxWidth, double.PositiveInfinity));
        SetLeft(credit, ActualWidth - credit.DesiredSize.Width - 16); SetTop(credit, ActualHeight - credit.DesiredSize.Height - 16);
        bool hideAttribution = p.QuoteAttribution == "hidden";
        string title = quote?.title ?? "", author = quote?.author ?? "";
        // With original attributions on, the original title or author is used when present;
        // otherwise it falls back to the translated field.
        string originalTitle = p.ShowOriginalAttributions ? quote?.title_original ?? title : title;
        string originalAuthor = p.ShowOriginalAttributions ? quote?.author_original ?? author : author;
        string attributionTitle = p.HideTitle ? "" : originalTitle;
        // The bottom-left credit is filled only outside fuzzy mode, when attribution is set to
        // bottom-left and not hidden. Empty parts are dropped so that there is no stray blank
        // line.
        attributionCredit.Text = p.FuzzyClock || p.QuoteAttribution != "bottom-left" || hideAttribution ? "" : string.Join("\n", new[] { attributionTitle, originalAuthor }.WhereNonEmpty());
        attributionCredit.MaxWidth = Math.Min(500, Math.Max(140, ActualWidth * .38));
        attributionCredit.Measure(new(attributionCredit.MaxWidth, double.PositiveInfinity));
        attributionCredit.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 0, Opacity = .65, RenderingBias = RenderingBias.Performance };
        attributionCredit.Visibility = attributionCredit.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SetLeft(attributionCredit, 20); SetTop(attributionCredit, ActualHeight - attributionCredit.DesiredSize.Height - 14);
        // In fuzzy mode, which leaves out the quote's attribution lines, this block shows the
        // title and author instead, whatever position is chosen, unless attribution is hidden.
        bookCredit.Text = hideAttribution || !p.FuzzyClock ? "" : string.Join("\n", new[] { attributionTitle, originalAuthor }.WhereNonEmpty());
        bookCredit.MaxWidth = Math.Min(500, Math.Max(140, ActualWidth * .38));
        bookCredit.Measure(new(bookCredit.MaxWidth, double.PositiveInfinity));
        bookCredit.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 0, Opacity = .65, RenderingBias = RenderingBias.Performance };
        // Parsed as hidden OR (not fuzzy AND not bottom-left) OR empty text; because the text is
        // already empty outside fuzzy mode, the block shows only in fuzzy mode with non-empty
        // text.
        bookCredit.Visibility = hideAttribution || !p.FuzzyClock && p.QuoteAttribution != "bottom-left" || bookCredit.Text.Length <= 0 ? Visibility.Collapsed : Visibility.Visible;
        SetLeft(bookCredit, 20); SetTop(bookCredit, ActualHeight - bookCredit.DesiredSize.Height - 14);
        // Space kept free at the top: the clock's 26-pixel offset, its height and a 16-pixel gap;
        // it is zero when the time is hidden.
        double topReserve = p.ShowTime ? 26 + clock.DesiredSize.Height + 16 : 0;
        // Every input that changes the passage's layout is part of this key, so any change to one
        // of them refits the font size.
        string currentLayout = $"{ActualWidth}|{ActualHeight}|{dark}|{accent}|{minute}|{locale}|{p.Theme}|{background}|{pattern}|{p.FuzzyClock}|{p.HideTitle}|{p.ShowOriginalAttributions}|{p.QuoteAttribution}|{p.Bilingual}|{p.Translation}";
        if (quote is not null && layoutKey != currentLayout) {
            double contentWidth = ActualWidth * .76;
            // The passage may use at most 65% of the height, and never more than the space under
            // `topReserve` less a bottom margin (48 pixels over photos for the credit, else 4);
            // the result is at least 1.
            double maxHeight = Math.Min(ActualHeight * .65, Math.Max(1, ActualHeight - topReserve - (background == "photo" ? 48 : 4)));
            // Bisection over the font size. At 1920 by 1080 the upper bound is min(82.56, 129.6) =
            // 82.56, and 16 halvings narrow the gap to about 81.56 / 65536 ≈ 0.0012 pixels.
            double low = 1, high = Math.Min(ActualWidth * .043, ActualHeight * .12);
            for (int i = 0; i < 16; i++) {
                double candidate = (low + high) / 2;
                BuildPassage(quote, locale, minute, contentWidth, candidate, foreground, accent);
                passage.Measure(new(contentWidth, double.PositiveInfinity));
                // `low` only ever holds a size that fitted, or the starting 1 when nothing fitted.
                if (passage.DesiredSize.Height <= maxHeight) low = candidate; else high = candidate;
            }
            // The last trial may have been a size that did not fit, so the passage is rebuilt once
            // more at `low`.
            BuildPassage(quote, locale, minute, contentWidth, low, foreground, accent);
            passage.Measure(new(contentWidth, double.PositiveInfinity));
            // Caches the passage as a bitmap at the screen's DPI scale, so the sway moves a cached
            // image rather than redrawing the text.
            passage.CacheMode = new BitmapCache { RenderAtScale = VisualTreeHelper.GetDpi(this).DpiScaleX };
            passage.Effect = background == "photo" ? new DropShadowEffect { Color = Appearance.Color(dark ? "#1c1c1c" : "#dfdfdf"), BlurRadius = 12, ShadowDepth = 0, Opacity = 1 } : null;
            layoutKey = currentLayout;
        }
        // Each display's clock runs 12% faster per display number (display 2 runs at 1.24×), so
        // several screens do not sway in step.
        double age = (now - started).TotalSeconds * (1 + display * .12);
        // Centres the passage vertically but never above `topReserve`; the `Math.Max` keeps the
        // upper bound at or above the lower one when the passage is taller than the free space.
        double top = Math.Clamp((ActualHeight - passage.DesiredSize.Height) / 2, topReserve, Math.Max(topReserve, ActualHeight - passage.DesiredSize.Height));
        // Vertical sway is at most 5.5% of the height and no larger than the free space above or
        // below, so the passage cannot move into the clock or off the bottom.
        double drift = Math.Min(ActualHeight * .055, Math.Max(0, Math.Min(top - topReserve, ActualHeight - passage.DesiredSize.Height - top)));
        // Horizontal sway is a sine with a period of 2π·12 ≈ 75 seconds of `age` and an amplitude
        // of 4.5% of the width.
        SetLeft(passage, (ActualWidth - passage.Width) / 2 + (p.Move ? Math.Sin(age / 12) * ActualWidth * .045 : 0));
        SetTop(passage, top + (p.Move ? -Math.Sin(age / 17) * drift : 0));
        // Fraction of the current minute that has passed; 30,000 ms into a minute gives 0.5.
        double progressValue = now.ToUnixTimeMilliseconds() % 60000 / 60000d;
        Color progressColour = p.Theme is "photo" ? Appearance.Color(dark ? "#d7d7d7" : "#282826") : foreground;
        progress.Visibility = p.Progress is "none" ? Visibility.Collapsed : Visibility.Visible;
        if (glass is not null) {
            // The passage is moved from `scene` to this canvas with a Z-index of 2, so it draws
            // above the full-screen glass rectangle. It is never moved back.
            if (p.Progress == "glass-background") {
                if (scene.Children.Contains(passage)) {
                    scene.Children.Remove(passage);
                    Children.Add(passage);
                }
                Panel.SetZIndex(passage, 2);
            }
            progress.Width = ActualWidth;
            progress.Height = ActualHeight;
            SetTop(progress, 0);
            // The glass fills with a live copy of only the backdrop and pattern layers, so
            // particles and text are not part of what it shows.
            progress.Fill = new VisualBrush(opticalBackdrop) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new(0, 0, ActualWidth, ActualHeight) };
            // The shape passed to the effect depends on the size and on the minute fraction.
            glass.Geometry = new(ActualWidth, ActualHeight, progressValue, GlassEffect.Radius(progressValue, ActualWidth, ActualHeight));
            glass.Tint = new(progressColour.R / 255d, progressColour.G / 255d, progressColour.B / 255d, p.Progress == "glass-foreground" ? .025 : .1);
        } else {
            // Without the shader, the glass styles become a flat translucent fill across the whole
            // height that grows from the left.
            bool fullHeight = p.Progress is "background" or "glass-background" or "glass-foreground";
            progress.Width = ActualWidth * progressValue;
            progress.Height = fullHeight ? ActualHeight : 3;
            // The full-height fill is 10% opaque in the progress colour; the thin bar is 3 pixels
            // high and 70% opaque in the accent colour.
            progress.Fill = Appearance.Brush(fullHeight ? progressColour : accent, fullHeight ? .1 : .7);
            SetTop(progress, p.Progress == "top" || fullHeight ? 0 : ActualHeight - 3);
            // As with glass-background, a full-height fill would cover the text, so the passage is
            // moved above it.
            if (fullHeight && scene.Children.Contains(passage)) { scene.Children.Remove(passage); Children.Add(passage); Panel.SetZIndex(passage, 2); }
        }
    }

    /// <summary>
    /// Rebuilds all particles from scratch; the book theme and the "none" effect leave the layer
    /// empty.
    /// </summary>
    private void BuildEffects(bool dark, Color accent) {
        effects.Children.Clear();
        if (p.Theme == "book" || p.Effect == "none") return;
        double divisor = p.Effect is "rain" ? 6800 : p.Effect is "snow" ? 3500 : p.Effect is "dust" ? 6000 : 4500;
        // Density is area divided by a per-effect divisor, kept between 24 and 360: at 1920 by
        // 1080 (2,073,600 pixels) rain gives 304, and snow would give 592 and is capped to 360.
        int count = Math.Min(360, Math.Max(24, (int)(ActualWidth * ActualHeight / divisor)));
        Color particleColour = p.Effect is "snow" or "stars" ? Appearance.Foreground(p.Theme, dark, accent) : Appearance.Color("#ffd391");
        for (int index = 0; index < count; index++) {
            // Squaring or raising the random value to a power makes most dust-v2 and star
            // particles small, with only a few large ones.
            double diameter = p.Effect is "snow" ? 1.1 + effectRandom.NextDouble() * 1.9 : p.Effect is "dust" ? .9 + effectRandom.NextDouble() * 2 : p.Effect is "dust-v2" ? .6 + Math.Pow(effectRandom.NextDouble(), 2) * 7 : p.Effect is "stars" ? .55 + Math.Pow(effectRandom.NextDouble(), 2.5) * 3.8 : .7 + effectRandom.NextDouble() * .8;
            Shape item; double margin, left, top;
            if (p.Effect == "rain") item = new Rectangle { Width = Math.Max(.6, diameter * .65), Height = diameter * 12, Fill = new SolidColorBrush(Color.FromArgb(75, 150, 190, 220)), RadiusX = .4, RadiusY = .4, RenderTransform = new RotateTransform(8) };
            else if (p.Effect == "stars" && diameter > 2.1) {
                var star = new GeometryGroup { Children = { new EllipseGeometry(new Point(diameter, diameter), diameter, diameter), new LineGeometry(new Point(diameter * .1, diameter), new Point(diameter * 1.9, diameter)), new LineGeometry(new Point(diameter, diameter * .1), new Point(diameter, diameter * 1.9)) } };
                item = new System.Windows.Shapes.Path { Data = star, Fill = new SolidColorBrush(particleColour), Stroke = new SolidColorBrush(particleColour), StrokeThickness = Math.Max(.35, diameter * .16), Opacity = .48 + effectRandom.NextDouble() * .48 };
            } else item = new Ellipse { Width = diameter * 2, Height = diameter * 2, Fill = new SolidColorBrush(particleColour), Opacity = p.Effect is "snow" ? .26 : p.Effect is "stars" ? .48 + effectRandom.NextDouble() * .48 : p.Effect is "dust" ? .18 + effectRandom.NextDouble() * .2 : p.Effect is "dust-v2" ? .12 + effectRandom.NextDouble() * .22 : .12 + effectRandom.NextDouble() * .24 };
            if (p.Effect is "dust-v2" or "stars") item.Effect = new DropShadowEffect { Color = particleColour, BlurRadius = p.Effect is "stars" ? diameter * 2.4 : Math.Max(0, diameter - 1.5) * 1.8, ShadowDepth = 0, Opacity = .65, RenderingBias = RenderingBias.Performance };
            // Stars and dust are kept a margin in from the edges so their drift stays on screen;
            // falling particles use the full area.
            margin = p.Effect is "stars" ? Math.Max(12, diameter * 2.5) : p.Effect is "dust" or "dust-v2" ? 30 : 0;
            // `Math.Max` stops the clamp range from inverting when the surface is narrower than
            // two margins.
            left = margin > 0 ? Math.Clamp(effectRandom.NextDouble() * ActualWidth, margin, Math.Max(margin, ActualWidth - margin)) : effectRandom.NextDouble() * ActualWidth;
            top = margin > 0 ? Math.Clamp(effectRandom.NextDouble() * ActualHeight, margin, Math.Max(margin, ActualHeight - margin)) : effectRandom.NextDouble() * ActualHeight;
            SetLeft(item, left); SetTop(item, top);
            effects.Children.Add(item);
            switch (p.Effect) {
                case "dust": case "dust-v2": case "stars":
                    // Stars drift up to ±8 pixels on each axis and dust up to ±30; `Next` excludes
                    // its upper bound, hence the + 1.
                    int drift = p.Effect == "stars" ? 8 : 30;
                    int xDrift = effectRandom.Next(-drift, drift + 1), yDrift = effectRandom.Next(-drift, drift + 1);
                    var transform = new TranslateTransform();
                    item.RenderTransform = transform;
                    Duration duration = TimeSpan.FromSeconds(p.Effect == "stars" ? 12 + effectRandom.NextDouble() * 16 : 4 + effectRandom.NextDouble() * 8);
                    // Auto-reverse makes each particle move from -drift to +drift and back, with
                    // no jump when the animation repeats.
                    transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-xDrift, xDrift, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-yDrift, yDrift, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    if (p.Effect == "stars") item.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.25, .95, new(TimeSpan.FromSeconds(2 + effectRandom.NextDouble() * 4))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    break;
                default:
                    int xMove = p.Effect is "snow" ? effectRandom.Next(-40, 41) : effectRandom.Next(-20, 21);
                    var translate = new TranslateTransform();
                    // Rain keeps its slant by falling inside a group after the rotation.
                    item.RenderTransform = item.RenderTransform is RotateTransform slant ? new TransformGroup { Children = { slant, translate } } : translate;
                    double fallSpeed = 18 + effectRandom.NextDouble() * 38;
                    // Snow takes the distance divided by its speed, at least 8 seconds: a
                    // 1080-pixel surface, diameter 2 and speed 30 give 1088 / 30 ≈ 36 seconds.
                    // Rain crosses the height at 260–620 pixels per second, at least 1.2 seconds.
                    Duration fallDuration = TimeSpan.FromSeconds(p.Effect is "snow" ? Math.Max((ActualHeight + diameter * 4) / fallSpeed, 8) : Math.Max(ActualHeight / (260 + effectRandom.NextDouble() * 360), 1.2));
                    // The offsets are relative to the random `top`, so snow always starts just
                    // above the surface and ends just below it. Rain moves a full height above and
                    // below its start.
                    translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(p.Effect is "snow" ? -top - diameter * 2 : -ActualHeight, p.Effect is "snow" ? ActualHeight - top + diameter * 2 : ActualHeight + 20, fallDuration) { RepeatBehavior = RepeatBehavior.Forever });
                    // Sideways movement goes from +xMove to -xMove over each fall, and then
                    // restarts.
                    translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(xMove, -xMove, fallDuration) { RepeatBehavior = RepeatBehavior.Forever });
                    break;
            }
        }
    }

    /// <summary>
    /// Splits text that does not fit on one line into lines of similar width. It tries two lines,
    /// then three and so on, and returns the first count for which every line fits. Text of fewer
    /// than three words, text that already fits, or a width of zero or less is returned unchanged.
    /// </summary>
    internal static string BalancedLines(string value, TextBlock style, double width) {
        var words = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 2 || width <= 0) return value;
        // Widths are measured with the TextBlock's typeface and size at 1 pixel per DIP, including
        // trailing whitespace.
        static double measure(int start, int end, TextBlock style, string[] words) => new FormattedText(string.Join(" ", words, start, end - start), CultureInfo.CurrentCulture, style.FlowDirection, new Typeface(style.FontFamily, style.FontStyle, style.FontWeight, style.FontStretch), style.FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
        double fullWidth = measure(0, words.Length, style, words);
        if (fullWidth <= width) return value;
        // Memoised search over (first word, lines left). It returns the split with the smallest
        // sum of squared distances from the target width, or null when the words cannot be split
        // into that many lines that fit.
        static (double Cost, string Text)? Best(int start, int remaining, TextBlock style, string[] words, double width, double target, Dictionary<(int, int), (double Cost, string Text)?> memo) {
            // The last line takes all remaining words and must fit on its own.
            if (remaining == 1) {
                double lineWidth = measure(start, words.Length, style, words);
                return lineWidth <= width ? (Math.Pow(lineWidth - target, 2), string.Join(" ", words, start, words.Length - start)) : null;
            }
            if (memo.TryGetValue((start, remaining), out var cached)) return cached;
            (double Cost, string Text)? best = null;
            // Stops early enough to leave at least one word for each later line.
            for (int end = start + 1; end <= words.Length - remaining + 1; end++) {
                double prefix = measure(start, end, style, words);
                // Adding words only makes the line wider, so once a prefix overflows, longer ones
                // overflow too.
                if (prefix > width) break;
                var tail = Best(end, remaining - 1, style, words, width, target, memo);
                if (tail is null) continue;
                double cost = Math.Pow(prefix - target, 2) + tail.Value.Cost;
                if (best is null || cost < best.Value.Cost) best = (cost, string.Join(" ", words, start, end - start) + "\n" + tail.Value.Text);
            }
            // Null results are stored as well, so a state that has no valid split is not searched
            // again.
            memo[(start, remaining)] = best;
            return best;
        }
        for (int lines = 2; lines <= words.Length; lines++) {
            // Each line count aims at an equal share of the width; for example 900 pixels of text
            // in 3 lines aims at 300 pixels per line.
            double target = fullWidth / lines;
            var memo = new Dictionary<(int, int), (double Cost, string Text)?>();
            var arranged = Best(0, lines, style, words, width, target, memo);
            if (arranged is not null) return arranged.Value.Text;
        }
        return value;
    }

    /// <summary>
    /// Empties the shared `passage` panel, refills it at the given width and font size and returns
    /// that same panel. It is called once for each bisection step, so it must not depend on what an
    /// earlier call left in the panel.
    /// </summary>
    internal StackPanel BuildPassage(Quote q, string quoteLocale, string quoteMinute, double width, double size, Color foreground, Color accent) {
        passage.Children.Clear();
        passage.Width = width;
        bool dark = Appearance.Dark(p);
        // Adds one quote block, and in non-fuzzy mode its attribution, in the given language and
        // at the given size; it is used for the main quote and for the translation.
        void Append(Quote item, string language, double fontSize) {
            bool fuzzy = p.FuzzyClock;
            // Only languages whose code starts with "ar" are laid out right to left.
            FlowDirection direction = language.StartsWith("ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            bool outline = outlineForPhoto || outlineForPattern;
            // Line height is the font's own spacing times a theme factor, for example 1.35 for
            // book; the block strategy applies it to every line.
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = fuzzy ? TextAlignment.Center : TextAlignment.Left, FontFamily = Appearance.Font(p.Theme, language, p.Font), FontSize = fontSize, Foreground = Appearance.Brush(foreground, p.Theme is "terminal" ? .8 : 1), FlowDirection = direction, LineHeight = fontSize * Appearance.Font(p.Theme, language, p.Font).LineSpacing * (p.Theme is "book" ? 1.35 : p.Theme is "festive" ? 1.25 : p.Theme is "terminal" ? 1.15 : 1), LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
            if (outline) line.Effect = new DropShadowEffect { Color = Appearance.Color(dark ? "#1c1c1c" : "#dfdfdf"), BlurRadius = 12, ShadowDepth = 0, Opacity = 1, RenderingBias = RenderingBias.Performance };
            // A quote without its own time text shows the current HH:mm.
            string passageTime = string.IsNullOrEmpty(item.time) ? quoteMinute : item.time;
            (string first, string time, string last) content = (fuzzy ? "" : item.first, passageTime, fuzzy ? "" : item.last);
            var compact = CompactQuoteTime.Parse(content.first, content.time, content.last, language);
            if (compact is not null) {
                var layout = new FormattedText(compact.Text, CultureInfo.CurrentCulture, direction, new(line.FontFamily, line.FontStyle, line.FontWeight, line.FontStretch), fontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The parsed parts are displayed according to whether the compact text fits on one
                // line at this width and size.
                content = compact.DisplayParts(layout.WidthIncludingTrailingWhitespace <= width);
            } else if (fuzzy) content.time = BalancedLines(passageTime, line, width);
            if (content.first.Length > 0) line.Inlines.Add(new Run(content.first));
            var timeElement = new Run(content.time);
            // Only the time phrase gets the accent colour; the book theme leaves it plain and
            // hands the accent brush to `BookText` instead.
            if (p.Theme is not "book") timeElement.Foreground = Appearance.Brush(accent);
            line.Inlines.Add(timeElement);
            if (content.last.Length > 0) line.Inlines.Add(new Run(content.last));
            passage.Children.Add(p.Theme == "book" ? new BookText(line, timeElement, Appearance.Brush(accent)) : line);
            if (!fuzzy) {
                string title = p.ShowOriginalAttributions ? item.title_original ?? item.title : item.title;
                string author = p.ShowOriginalAttributions ? item.author_original ?? item.author : item.author;
                // With attribution set to "below", HideTitle shows only the author; otherwise
                // title and author are joined with ", ", skipping empty parts.
                string attribution = p.QuoteAttribution == "below" ? p.HideTitle ? author : string.Join(", ", new[] { title, author }.WhereNonEmpty()) : "";
                // The book theme uses a fixed gap of 16 or 24 pixels depending on the width; other
                // themes use a gap of 35% of the font size.
                if (attribution.Length > 0) passage.Children.Add(new TextBlock { Text = (p.Theme is "terminal" ? "> " : "— ") + attribution, FontFamily = line.FontFamily, FontSize = fontSize * .55, TextWrapping = TextWrapping.Wrap, FlowDirection = direction, Foreground = Appearance.Brush(foreground, .8), Margin = new(0, p.Theme is "book" ? (ActualWidth <= 750 ? 16 : 24) : fontSize * .35, 0, 0), Effect = outline ? new DropShadowEffect { Color = Appearance.Color(dark ? "#1c1c1c" : "#dfdfdf"), BlurRadius = 12, ShadowDepth = 0, Opacity = 1, RenderingBias = RenderingBias.Performance } : null });
            }
        }
        Append(q, quoteLocale, size);
        // Returns either a translated quote to show, or a label to show in its place.
        var (translation, label) = data.Translate(q, quoteLocale, quoteMinute, p);
        if (translation is not null) {
            if (!p.FuzzyClock) {
                // Outside fuzzy mode the translation gets a thin divider and the language's native
                // name above it; in fuzzy mode only an empty spacer separates it.
                passage.Children.Add(new Border { Height = 1, Background = Appearance.Brush(foreground, .25), Margin = new(0, 18, 0, 12) });
                passage.Children.Add(new TextBlock { Text = LanguageName(p.Translation), FontSize = Math.Max(10, size * .35), Foreground = Appearance.Brush(foreground, .75), Margin = new(0, 0, 0, 8), Effect = outlineForPhoto || outlineForPattern ? new DropShadowEffect { Color = Appearance.Color(dark ? "#1c1c1c" : "#dfdfdf"), BlurRadius = 12, ShadowDepth = 0, Opacity = 1, RenderingBias = RenderingBias.Performance } : null });
            } else passage.Children.Add(new Border { Height = size * .6 });
            // The translation is set at 80% of the main quote's size.
            Append(translation, p.Translation, size * .8);
        } else if (label.Length > 0) {
            passage.Children.Add(new TextBlock { Text = label, FontSize = size * .5, TextWrapping = TextWrapping.Wrap, Foreground = Appearance.Brush(foreground, .75), Margin = new(0, 24, 0, 0), Effect = outlineForPhoto || outlineForPattern ? new DropShadowEffect { Color = Appearance.Color(dark ? "#1c1c1c" : "#dfdfdf"), BlurRadius = 12, ShadowDepth = 0, Opacity = 1, RenderingBias = RenderingBias.Performance } : null });
        }
        return passage;
    }

    /// <summary>
    /// Returns the culture's native name, or the code unchanged when .NET does not know it.
    /// </summary>
    public static string LanguageName(string locale) {
        try { return CultureInfo.GetCultureInfo(locale).NativeName; } catch (CultureNotFoundException) { return locale; }
    }

    /// <summary>
    /// Removes any parenthesised part of the display name and adds the code back for regional
    /// locales; with an English UI culture "pt-BR" gives "Portuguese (pt-BR)" and "fr" gives
    /// "French".
    /// </summary>
    public static string LanguageOptionName(string locale) {
        try {
            string displayName = CultureInfo.GetCultureInfo(locale).DisplayName;
            int parenthesis = displayName.IndexOf(" (", StringComparison.Ordinal);
            string name = parenthesis > 0 ? displayName[..parenthesis] : displayName;
            return locale.Contains('-') ? $"{name} ({locale})" : name;
        } catch (CultureNotFoundException) {
            // "eo" falls back to a fixed name; any other unknown code is returned as given.
            return locale == "eo" ? "Esperanto" : locale;
        }
    }
}
