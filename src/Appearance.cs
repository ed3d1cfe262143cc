using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace LiteratureClock;

// Colours, brushes and fonts of the themes.
public static class Appearance
{
    public static readonly string[] Themes = ["base", "book", "festive", "retro", "terminal", "photo"];
    // ClockSurface draws "random" from the entries with artwork, index 2 on.
    public static readonly string[] Patterns = ["none", "random", "christmas", "halloween", "valentine"];
    // The fixed palette ids; "random" picks one of them.
    public static readonly Dictionary<string, string> Palettes = new()
    {
        ["red"] = "#d24335", ["orange"] = "#e8833a", ["gold"] = "#d9a520", ["green"] = "#3f9b5b",
        ["teal"] = "#1f9e9a", ["blue"] = "#3a7bd5", ["purple"] = "#8a5cc7", ["pink"] = "#d9508a",
    };
    public static readonly Regex Hex = new("^#[0-9a-fA-F]{6}$");
    // Per theme: dark backdrop, text, accent, then light backdrop, text, accent.
    static readonly Dictionary<string, string[]> Colours = new()
    {
        ["base"] = ["#111111", "#eeeeee", "#d24335", "#f4f4f0", "#1d1d1b", "#c0392b"],
        ["book"] = ["#1e1a15", "#e8dcc4", "#8a6d1f", "#f5ecd7", "#2b2118", "#f3d36b"],
        ["festive"] = ["#011b1b", "#f4f1e8", "#e3b341", "#fad0c4", "#3b1f2b", "#b3264b"],
        ["retro"] = ["#1a1033", "#f2e6ff", "#ff71ce", "#f3e9d2", "#2d1b4e", "#d6336c"],
        ["terminal"] = ["#0a0f0a", "#33ff66", "#33ff66", "#e8f5e9", "#0b3d17", "#137333"],
        ["photo"] = ["#101010", "#f5f5f5", "#ffd166", "#efefef", "#1a1a1a", "#b5179e"],
    };
    static readonly Dictionary<string, FontFamily> fonts = [];

    public static Color Color(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static Brush Brush(Color colour, double opacity = 1)
    {
        var brush = new SolidColorBrush(colour) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    public static bool Dark(Preferences p) => p.Scheme != "light";

    static string Shade(string theme, bool dark, int part) => Colours.GetValueOrDefault(theme, Colours["base"])[(dark ? 0 : 3) + part];

    public static Color Accent(Preferences p, bool dark, long revision, int display)
    {
        if (p.Palette == "random") return Color(Palettes.Values.ElementAt(Catalogues.Index(Palettes.Count, revision, display)));
        if (p.Palette == "custom" && Hex.IsMatch(p.CustomColor)) return Color(p.CustomColor);
        return Color(Palettes.GetValueOrDefault(p.Palette) ?? Shade(p.Theme, dark, 2));
    }

    // Terminal text glows in the accent; the other themes keep their own ink.
    public static Color Foreground(string theme, bool dark, Color accent) => theme == "terminal" ? accent : Color(Shade(theme, dark, 1));

    public static string Background(Preferences p) =>
        p.Theme == "photo" ? "photo" : p.Background is "default" or "custom" or "photo" ? p.Background : "default";

    public static Color Backdrop(Preferences p, bool dark, Color accent)
    {
        if (Background(p) != "custom") return Color(Shade(p.Theme, dark, 0));
        // The accent, deepened towards black or paled towards white, keeps the text readable.
        var (ground, share) = dark ? ((byte)0, .2) : ((byte)255, .15);
        byte Mix(byte channel) => (byte)Math.Round(ground + (channel - ground) * share);
        return System.Windows.Media.Color.FromRgb(Mix(accent.R), Mix(accent.G), Mix(accent.B));
    }

    public static FontFamily Font(string theme, string locale, string font)
    {
        if (font is "serif" or "sans-serif" or "monospace")
            return new(font == "serif" ? "Global Serif" : font == "sans-serif" ? "Global Sans Serif" : "Global Monospace");
        var style = theme is "book" ? "serif" : theme is "retro" or "terminal" ? "mono" : "sans";
        var language = locale.Split('-')[0];
        var family = language is "zh" or "ja" or "ko" ? style == "mono" ? "WenQuanYi Micro Hei Mono" : "WenQuanYi Micro Hei"
            : style == "serif" && language != "ar" ? "DejaVu Serif" : style == "mono" ? "DejaVu Sans Mono" : "DejaVu Sans";
        if (fonts.TryGetValue(family, out var cached)) return cached;
        var folder = Path.Combine(Path.GetTempPath(), "LiteratureClock");
        // Every file is written before the first family is made, since WPF may keep its first
        // listing of the folder.
        if (fonts.Count == 0)
            foreach (var file in new[] { "DejaVuSans.ttf", "DejaVuSerif.ttf", "DejaVuSansMono.ttf", "wqy-microhei.ttc" })
            {
                using var stream = Catalogues.Open("Fonts/" + file);
                var path = Path.Combine(folder, file);
                if (File.Exists(path) && new FileInfo(path).Length == stream.Length) continue;
                Directory.CreateDirectory(folder);
                // A private temporary name keeps another process from loading a half-written font.
                var partial = path + "." + Environment.ProcessId + ".tmp";
                using (var output = File.Create(partial)) stream.CopyTo(output);
                File.Move(partial, path, true);
            }
        return fonts[family] = new(new Uri(folder + Path.DirectorySeparatorChar), "./#" + family);
    }
}
