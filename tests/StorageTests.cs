using System.Text.Json;
using Xunit;

namespace LiteratureClock.Tests;

public class StorageTests
{
    // Preferences.Folder lies under LocalApplicationData, which follows XDG_DATA_HOME here.
    private static void InTemporaryFolder(Action test)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try { test(); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PreferencesSurviveSaveAndLoad() => InTemporaryFolder(() =>
    {
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, Preferences.Folder);
        new Preferences { Theme = "book", Languages = ["de-DE", "eo"], Safe = false, CustomColor = "#123456" }.Save();
        var loaded = Preferences.Load();
        Assert.Equal(("book", false, "#123456"), (loaded.Theme, loaded.Safe, loaded.CustomColor));
        Assert.Equal(["de-DE", "eo"], loaded.Languages);
    });

    [Fact]
    public void ADamagedSettingsFileGivesDefaults() => InTemporaryFolder(() =>
    {
        Directory.CreateDirectory(Preferences.Folder);
        File.WriteAllText(Path.Combine(Preferences.Folder, "settings.json"), "{\"Theme\": \"book\",");
        var loaded = Preferences.Load();
        Assert.Equal(("base", true, "below"), (loaded.Theme, loaded.Safe, loaded.QuoteAttribution));
    });

    private static PhotoBackground.Photo[] Parse(string provider, string json)
    {
        using var document = JsonDocument.Parse(json.Replace('\'', '"'));
        return PhotoBackground.Parse(provider, document.RootElement);
    }

    [Fact]
    public void NasaPhotosFallBackToANasaCreditAndSkipCopyright()
    {
        static string Item(string name, string data) =>
            "{'data':[{" + data + "}],'links':[{'render':'image','href':'https://images-assets.nasa.gov/" + name + "~medium.jpg'}]}";
        var photos = Parse("nasa", "{'collection':{'items':[" + string.Join(",",
            Item("a", "'secondary_creator':'ESA'"), Item("b", "'photographer':'NASA/J. Doe'"), Item("c", "'title':'Moon'"),
            Item("d", "'description':'Copyright Example Ltd.'"),
            "{'data':[{}],'links':[{'render':'image','href':'https://example.com/e~medium.jpg'}]}") + "]}}");
        Assert.Equal(["NASA / ESA", "NASA/J. Doe", "NASA"], photos.Select(x => x.Credit));
        Assert.Equal("https://images-assets.nasa.gov/a~medium.jpg", photos[0].Url);
    }

    [Fact]
    public void CommonsKeepsOnlyCc0FromWikimediaWithThePlainArtist()
    {
        static string Page(string url, string licence, string extra = "") =>
            "{'imageinfo':[{'mime':'image/jpeg','thumburl':'" + url + "','extmetadata':{'LicenseShortName':{'value':'" + licence + "'}" + extra + "}}]}";
        var photos = Parse("commons", "{'query':{'pages':[" + string.Join(",",
            Page("https://upload.wikimedia.org/a.jpg", "CC0", ",'Artist':{'value':'<a href=\\'x\\'>Jane &amp; Co</a>'}"),
            Page("https://upload.wikimedia.org/b.jpg", "CC BY-SA 4.0"),
            Page("https://upload.wikimedia.org/c.jpg", "CC0", ",'AttributionRequired':{'value':'true'}"),
            Page("https://example.org/d.jpg", "CC0")) + "]}}");
        var photo = Assert.Single(photos);
        Assert.Equal(new PhotoBackground.Photo("https://upload.wikimedia.org/a.jpg", "Jane & Co"), photo);
    }
}
