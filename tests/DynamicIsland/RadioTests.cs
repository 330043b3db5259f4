using DynamicIsland.Services;

namespace Tests.DynamicIsland;

/// <summary>RadioDirectory against the stand-in Radio Browser.</summary>
[Collection("Shared state")]
public sealed class RadioTests
{
    [Fact]
    public async Task SearchKeepsTheServersOrderAndDropsWhatParseDrops()
    {
        var stations = await RadioDirectory.SearchAsync("  jazz ");
        // Served most clicked first: SomaFM, the plain-http stream and the repeated stream drop out.
        Assert.Equal(
        [
            new RadioDirectory.Station("a1b2c3d4-0000-4000-8000-000000000002", "Smooth Jazz Daily", "https://smoothjazz.example/stream", "US · AAC"),
            new RadioDirectory.Station("9617a958-0601-11e8-ae97-52543be04c81", "Jazz Corner", "https://stream.jazzcorner.example/live.mp3", "DE · MP3 · 128 kbps"),
        ], stations);
    }

    [Fact]
    public async Task CountRaisesTheStationsClicks()
    {
        var before = await RadioDirectory.SearchAsync("Rock Tie");
        Assert.Equal(["Rock Tie One", "Rock Tie Two"], before.Select(s => s.Name));

        await RadioDirectory.CountAsync(before[1]);

        Assert.Equal(["Rock Tie Two", "Rock Tie One"], (await RadioDirectory.SearchAsync("Rock Tie")).Select(s => s.Name));
    }

    [Fact]
    public void ParseDropsUnnamedUnsafeAndSomaStations()
    {
        var stations = RadioDirectory.Parse("""
            [
              { "stationuuid": "1", "name": "  ", "url_resolved": "https://a.example/s" },
              { "stationuuid": "2", "name": "Script", "url_resolved": "javascript:alert(1)" },
              { "stationuuid": "3", "name": "Soma FM Groove", "url_resolved": "https://b.example/s" },
              { "stationuuid": "4", "name": "Groove", "url_resolved": "https://c.example/s", "homepage": "https://somafm.com" },
              { "stationuuid": "5", "name": " Kept ", "url_resolved": " https://d.example/s ", "bitrate": "128", "codec": "MP3" }
            ]
            """);
        Assert.Equal(new RadioDirectory.Station("5", "Kept", "https://d.example/s", "MP3"), Assert.Single(stations));
    }
}
