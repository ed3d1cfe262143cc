/*
 * Keeps a per-display background photo that changes every minute and cross-fades from the previous
 * one. Photos come from picsum, or from NASA or Wikimedia Commons image searches that are cached
 * per query for an hour. Update must be called repeatedly. It starts or adopts a load task for the
 * current minute and checks it without blocking. When the load succeeds, it swaps the image and
 * writes it to a per-display JSON cache, which the constructor reads back on the next start. From
 * second 45 it preloads the next minute's photo, and Draw stacks the old and new images to fade
 * between them.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LiteratureClock;

public sealed class PhotoBackground : IDisposable
{
    /// <summary>
    /// Display index, used in the cache file name, the picsum seed and the photo choice, so that
    /// displays differ.
    /// </summary>
    readonly int display;
    public string Credit { get; private set; } = "";
    /// <summary>
    /// Incremented each time a loaded image is adopted.
    /// </summary>
    public int Revision { get; private set; }
    public record Photo(string Url, string Credit);
    record Loaded(Photo Photo, byte[] Data, BitmapImage Image);
    record LoadedCache(string Data, string Credit);
    readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(25) };
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Search results keyed "provider/category", each with an expiry one hour after fetching and
    /// sorted by URL so an index keeps naming the same photo.
    /// </summary>
    readonly Dictionary<string, (DateTime Expires, Photo[] Photos)> catalogues = [];
    /// <summary>
    /// Provider, then category, then search query; the category keys also serve as the rotation
    /// list.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, string>> queries = Catalogues.Read<Dictionary<string, Dictionary<string, string>>>("photo-providers.json");
    string configuration = "";
    string requestKey = "";
    /// <summary>
    /// Unix minute whose photo is current or pending; -1 forces a new load on the next Update.
    /// </summary>
    long activeMinute = -1;
    /// <summary>
    /// Minute the preload task targets, or -1 for none.
    /// </summary>
    long preloadMinute = -1;
    Task<Loaded?>? pending, preload;
    BitmapImage? image, previous;
    DateTime transition;
    /// <summary>
    /// True for 0.65 s after a swap, and only while an old image is kept.
    /// </summary>
    public bool Transitioning => previous != null && (DateTime.UtcNow - transition).TotalSeconds < .65;
    string CachePath => Path.Combine(Preferences.Folder, $"photo-{display}.json");

    /// <summary>
    /// Restores the last cached photo so one shows before the first download; the listed read,
    /// parse or decode failures leave image null.
    /// </summary>
    public PhotoBackground(int display)
    {
        this.display = display;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LiteratureClock/0.1 (https://github.com/dorretor/literature-clock)");
        try
        {
            var cached = JsonSerializer.Deserialize<LoadedCache>(File.ReadAllText(CachePath));
            if (cached != null)
            {
                image = Decode(Convert.FromBase64String(cached.Data));
                Credit = cached.Credit;
            }
        }
        catch (Exception error) when (error is IOException or JsonException or FormatException or NotSupportedException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// OnLoad reads the whole stream inside EndInit, and Freeze lets a bitmap decoded after an
    /// await be used by the UI thread; DecodePixelWidth caps the decoded width at 2560.
    /// </summary>
    static BitmapImage Decode(byte[] data)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 2560;
        bitmap.StreamSource = new MemoryStream(data);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    public void Update(DateTimeOffset now, Preferences p, double width, double height)
    {
        // Whole minutes since the Unix epoch, for example 1,700,000,000 s gives 28,333,333.
        var minute = now.ToUnixTimeSeconds() / 60;
        var selection = p.Provider + "/" + p.Category;
        // Changing provider or category clears the preload and resets activeMinute, so the block
        // below starts a fresh load on this same call.
        if (selection != configuration)
        {
            configuration = selection;
            activeMinute = -1;
            preloadMinute = -1;
            preload = null;
            requestKey = "";
        }
        if (activeMinute != minute)
        {
            activeMinute = minute;
            requestKey = selection + "/" + minute;
            // A preload aimed at this minute, possibly already finished, is adopted instead of
            // sending a second request.
            pending = preloadMinute == minute ? preload : Load(p.Provider, p.Category, minute, width, height, lifetime.Token);
            preload = null;
            preloadMinute = -1;
        }
        // Only a finished task is read, so GetResult does not block; a null result keeps the old
        // image and credit.
        if (pending?.IsCompleted == true)
        {
            var loaded = pending.GetAwaiter().GetResult();
            pending = null;
            if (loaded != null)
            {
                previous = image;
                image = loaded.Image;
                Credit = loaded.Photo.Credit;
                transition = DateTime.UtcNow;
                Revision++;
                try
                {
                    // Writing to a .tmp file and moving it over the cache keeps a half-written
                    // file from replacing a good one; write failures are ignored.
                    Directory.CreateDirectory(Preferences.Folder);
                    File.WriteAllText(CachePath + ".tmp", JsonSerializer.Serialize(new LoadedCache(Convert.ToBase64String(loaded.Data), Credit)));
                    File.Move(CachePath + ".tmp", CachePath, true);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
        // From second 45, once an image exists, one preload starts for the next minute; the
        // preloadMinute check stops it restarting on every call.
        if (now.Second >= 45 && image != null && preloadMinute != minute + 1)
        {
            preloadMinute = minute + 1;
            preload = Load(p.Provider, p.Category, minute + 1, width, height, lifetime.Token);
        }
        // The old image is dropped once the fade ends, so Draw stops adding it.
        if (!Transitioning) previous = null;
    }

    async Task<Loaded?> Load(string provider, string category, long minute, double width, double height, CancellationToken token)
    {
        try
        {
            Photo photo;
            if (provider == "picsum")
            {
                // Scales the request down, never up, to fit 2560×1440; for example 3840×2160 gives
                // ratio 0.667 and a 2560×1440 request, with floors of 320×240.
                var ratio = Math.Min(1, Math.Min(2560 / width, 1440 / height));
                string url = $"https://picsum.photos/seed/literature-clock-{minute}-{display}/{Math.Max(320, (int)(width * ratio))}/{Math.Max(240, (int)(height * ratio))}?blur=1";
                photo = new(url, "");
            }
            else
            {
                var choices = queries[provider].Keys.Order().ToArray();
                // A category the provider does not list means rotating: the category itself is
                // picked from the sorted keys by minute.
                bool rotating = !queries[provider].ContainsKey(category);
                var selected = rotating ? choices[Catalogues.Index(choices.Length, minute, 0)] : category;
                string key = provider + "/" + selected;
                if (!catalogues.TryGetValue(key, out var cached) || cached.Expires < DateTime.UtcNow)
                {
                    // An empty search returns null without caching, so the next load searches
                    // again.
                    var photos = await Search(provider, queries[provider][selected], token);
                    if (photos.Length == 0) return null;
                    cached = (DateTime.UtcNow.AddHours(1), photos.OrderBy(x => x.Url, StringComparer.Ordinal).ToArray());
                    catalogues[key] = cached;
                }
                // When rotating, the minute is divided by the category count, for example 100 / 4
                // = 25, before picking the photo.
                photo = cached.Photos[Catalogues.Index(cached.Photos.Length, rotating ? minute / choices.Length : minute, display)];
            }
            // Reading only headers first lets the declared size and content type be rejected
            // before the body downloads.
            using var response = await client.GetAsync(photo.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > 12582912 || response.Content.Headers.ContentType?.MediaType?.StartsWith("image/") != true) return null;
            using var stream = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            // Chunked reading stops once the total would pass the byte cap, which also covers
            // responses without or with a wrong Content-Length.
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                if (buffer.Length + read > 12582912) return null;
                buffer.Write(chunk, 0, read);
            }
            var data = buffer.ToArray();
            return new(photo, data, Decode(data));
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or JsonException or NotSupportedException or ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Any provider other than "nasa" is searched on Commons, and the JSON root goes to Parse.
    /// </summary>
    async Task<Photo[]> Search(string provider, string query, CancellationToken token)
    {
        var escaped = Uri.EscapeDataString(query);
        var url = provider == "nasa"
            ? "https://images-api.nasa.gov/search?q=" + escaped + "&media_type=image&page_size=100"
            : "https://commons.wikimedia.org/w/api.php?action=query&format=json&formatversion=2&generator=search&gsrsearch=" + escaped + "&gsrnamespace=6&gsrlimit=50&prop=imageinfo&iiprop=url%7Cextmetadata%7Cmime&iiurlwidth=1280";
        using var response = await client.GetAsync(url, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        return Parse(provider, document.RootElement);
    }
    /// <summary>
    /// Missing properties give an empty string; other values are returned as their JSON text.
    /// </summary>
    static string String(JsonElement item, string name) => item.TryGetProperty(name, out var value) ? value.ToString() : "";
    /// <summary>
    /// Removes tags, then decodes entities, for example "&lt;b&gt;A&lt;/b&gt; &amp;amp; B" becomes
    /// "A &amp; B".
    /// </summary>
    static string Plain(string text) => WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));

    public static Photo[] Parse(string provider, JsonElement root)
    {
        var photos = new List<Photo>();
        if (provider == "nasa" && root.TryGetProperty("collection", out var collection) && collection.TryGetProperty("items", out var items))
            foreach (var item in items.EnumerateArray())
            {
                if (!item.TryGetProperty("data", out var data) || data.GetArrayLength() == 0 || !item.TryGetProperty("links", out var links)) continue;
                var current = data[0];
                if (String(current, "description").Contains("copyright", StringComparison.OrdinalIgnoreCase)) continue;
                var link = links.EnumerateArray().FirstOrDefault(x => String(x, "render") == "image" && String(x, "href").StartsWith("https://images-assets.nasa.gov/", StringComparison.Ordinal) && (String(x, "href").Contains("~medium.") || String(x, "rel") == "preview"));
                if (link.ValueKind == JsonValueKind.Undefined) continue;
                var creator = String(current, "secondary_creator"); if (creator.Length == 0) creator = String(current, "photographer"); if (creator.Length == 0) creator = "NASA";
                photos.Add(new(String(link, "href"), creator.Contains("NASA") ? creator : "NASA / " + creator));
            }
        if (provider == "commons" && root.TryGetProperty("query", out var query) && query.TryGetProperty("pages", out var pages))
            foreach (var page in pages.EnumerateArray())
            {
                if (!page.TryGetProperty("imageinfo", out var info) || info.GetArrayLength() == 0) continue;
                var image = info[0];
                if (!image.TryGetProperty("extmetadata", out var metadata)) continue;
                string? Meta(string key) => metadata.TryGetProperty(key, out var value) ? String(value, "value") : null;
                if (!new[] { "cc0", "cc0 1.0", "cc0 1.0 universal" }.Contains((Meta("LicenseShortName") ?? "").ToLowerInvariant()) || Meta("AttributionRequired") == "true") continue;
                if (!new[] { "image/jpeg", "image/png" }.Contains(String(image, "mime"))) continue;
                var url = String(image, "thumburl");
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "upload.wikimedia.org" || (Meta("ImageDescription") ?? "").Contains("copyright", StringComparison.OrdinalIgnoreCase)) continue;
                photos.Add(new(url, Plain(Meta("Artist") ?? "")));
            }
        return [.. photos];
    }

    /// <summary>
    /// The old image sits fully opaque underneath while the new one fades in along a smoothstep
    /// curve, for example 0.1625 s gives 0.25 and then 0.15625.
    /// </summary>
    public void Draw(Canvas canvas, double width, double height)
    {
        void Add(BitmapImage source, double opacity)
        {
            canvas.Children.Add(new Image { Source = source, Width = width, Height = height, Stretch = Stretch.UniformToFill, Opacity = opacity });
        }
        if (previous != null) Add(previous, 1);
        var progress = Math.Clamp((DateTime.UtcNow - transition).TotalSeconds / .65, 0, 1);
        progress = progress * progress * (3 - 2 * progress);
        if (image != null) Add(image, previous == null ? 1 : progress);
    }
    /// <summary>
    /// Cancelling first ends in-flight loads before the client is disposed.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        client.Dispose();
        lifetime.Dispose();
    }
}
