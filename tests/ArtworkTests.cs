using System.Buffers.Binary;
using System.Resources;
using Xunit;

namespace LiteratureClock.Tests;

public class ArtworkTests
{
    private static (int Width, int Height) PngSize(string name)
    {
        using var stream = Catalogues.Open(name);
        var header = new byte[24];
        stream.ReadExactly(header);
        return (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
    }

    [Fact]
    public void TheClockSurfaceFindsItsTilesAndGlassShader()
    {
        var tiles = Catalogues.Read<Dictionary<string, double[]>>("Patterns/tiles.json");
        foreach (var pattern in new[] { "christmas", "halloween", "valentine" })
        {
            var (width, height) = PngSize("Patterns/" + pattern + ".png");
            Assert.Equal(tiles[pattern][0] / tiles[pattern][1], (double)width / height, 3);
        }
        // The paper is tiled at 420×420.
        var paper = PngSize("Backgrounds/book-paper-seamless.png");
        Assert.Equal(paper.Width, paper.Height);
        foreach (var scheme in new[] { "dark", "light" }) Catalogues.Open($"Backgrounds/scanlines-bg-{scheme}.jpg").Dispose();
        using var resources = new ResourceReader(typeof(Catalogues).Assembly.GetManifestResourceStream("Literature Clock.g.resources")!);
        resources.GetResourceData("shaders/opticalglass.ps", out _, out var data);
        // A 4-byte length, then the ps_2_0 version token through the end token.
        Assert.Equal(0xFFFF0200u, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)));
        Assert.Equal(0x0000FFFFu, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(data.Length - 4)));
    }
}
