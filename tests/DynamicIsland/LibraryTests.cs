using DynamicIsland.Services;

namespace Tests.DynamicIsland;

public sealed class StickyNoteTests
{
    private static readonly DateTime Now = new(2026, 12, 13, 10, 0, 0);

    [Fact]
    public void CommitAddsEditsAndRemoves()
    {
        List<Note> notes = [];
        var first = StickyNote.Commit(notes, null, "Buy milk", Now)!;
        var second = StickyNote.Commit(notes, null, "Call mum", Now.AddMinutes(1))!;
        Assert.Equal([second, first], notes);                     // the newest goes first

        Assert.Same(first, StickyNote.Commit(notes, first, "Buy oat milk", Now.AddMinutes(2)));
        Assert.Equal(("Buy oat milk", Now), (first.Text, first.Created));

        Assert.Null(StickyNote.Commit(notes, first, "  \n ", Now));  // emptied: gone
        Assert.Equal([second], notes);
        Assert.Null(StickyNote.Commit(notes, null, "", Now));        // nothing typed: nothing kept
        Assert.Single(notes);

        // Removed while on screen: saved again as a new note.
        var lost = new Note { Text = "old", Created = Now };
        var saved = StickyNote.Commit(notes, lost, "Still wanted", Now.AddHours(1))!;
        Assert.NotSame(lost, saved);
        Assert.Equal([saved, second], notes);
    }

    [Fact]
    public void CurrentFollowsThePinElseTheNewest()
    {
        Note newest = new() { Text = "a", Created = Now.AddDays(1) }, pinned = new() { Text = "b", Created = Now };
        List<Note> notes = [newest, pinned];
        Assert.Same(pinned, StickyNote.Current(notes, Now));
        Assert.Same(newest, StickyNote.Current(notes, Now.AddYears(-1)));   // a stale pin
        Assert.Same(newest, StickyNote.Current(notes, null));
        Assert.Null(StickyNote.Current([], null));
    }

    [Fact]
    public void TitleIsTheFirstTextLineCut()
    {
        Assert.Equal("Shopping", StickyNote.Title("\r\n   \r\n  Shopping  \r\nmilk"));
        Assert.Equal("abcd…", StickyNote.Title("abcdefgh", 5));
        Assert.Equal("abcde", StickyNote.Title("abcde", 5));
        Assert.Equal("", StickyNote.Title(" \n "));
    }
}

public sealed class AudioMatchTests
{
    [Theory]
    [InlineData("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "Music.UI.exe", "microsoft.zunemusic_8wekyb3d8bbwe", 100)]
    [InlineData(@"C:\Program Files\Google\Chrome\chrome.exe", "chrome.exe", null, 90)]
    [InlineData("chrome", "Chrome", null, 90)]
    [InlineData("308046B0AF4A39CB", "firefox.exe", null, 40)]
    [InlineData("308046B0AF4A39CB", "chrome.exe", null, 0)]
    [InlineData("Yandex.Music!App", "Яндекс Музыка", null, 80)]
    [InlineData("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Spotify.exe", null, 60)]
    [InlineData("Microsoft.Media.Player!App", "vlc.exe", null, 0)]
    [InlineData(null, "chrome.exe", null, 0)]
    [InlineData("chrome", "  ", null, 0)]
    public void ScoreTiers(string? aumid, string? process, string? family, int score) =>
        Assert.Equal(score, AudioMatch.Score(aumid, process, family));
}

public sealed class SpectrumTests
{
    private const int Rate = 48000, Size = 2048;

    [Fact]
    public void SineIsLoudestInTheBandThatHoldsIt()
    {
        var window = Spectrum.Hann(Size);
        float[] re = new float[Size], im = new float[Size];
        for (int i = 0; i < Size; i++) re[i] = (float)Math.Sin(2 * Math.PI * 440 * i / Rate) * window[i];
        var edges = Spectrum.BandEdges(48, 30, 16000, Rate, Size);
        var bands = new float[48];

        Spectrum.Fft(re, im);
        Spectrum.Bands(re, im, edges, bands);

        int loudest = Array.IndexOf(bands, bands.Max());
        int bin = (int)Math.Round(440.0 / Rate * Size);
        Assert.InRange(bin, edges[loudest], Math.Max(edges[loudest] + 1, edges[loudest + 1]) - 1);
        // A full-scale tone reads near the top of the scale; far bands stay near the floor.
        Assert.True(bands[loudest] > 0.9 && bands[^1] < 0.3);
    }

    [Fact]
    public void BandEdgesAreDistinctAndInRange()
    {
        var edges = Spectrum.BandEdges(48, 30, 16000, Rate, Size);
        Assert.Equal(49, edges.Length);
        Assert.All(edges, e => Assert.InRange(e, 1, Size / 2 - 1));
        Assert.All(edges.Zip(edges.Skip(1)), pair => Assert.True(pair.Second > pair.First));
    }

    [Fact]
    public void SmoothRisesFasterThanItFalls()
    {
        float[] up = [0], down = [1];
        Spectrum.Smooth(up, [1]);
        Spectrum.Smooth(down, [0]);
        Assert.Equal(0.6f, up[0], 5);
        Assert.Equal(0.88f, down[0], 5);
    }
}

public sealed class MusicTests
{
    [Fact]
    public void FindFilesAndFolders()
    {
        string root = Directory.CreateTempSubdirectory("music-").FullName;
        foreach (string file in new[] { "Rock/Band - Song.mp3", "Rock/cover.jpg", "Jazz/Band - Tune.FLAC", "Jazz/Live/Set.ogg", "notes.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), "");
        }

        Assert.Equal(["Band - Tune.FLAC", "Set.ogg", "Band - Song.mp3"],
            MusicPlayers.FindFiles(root, "").Select(Path.GetFileName));
        // Every word, any case, anywhere in the path below the folder.
        Assert.Equal(["Band - Song.mp3"], MusicPlayers.FindFiles(root, "rock BAND").Select(Path.GetFileName));
        Assert.Empty(MusicPlayers.FindFiles(root, "band polka"));
        Assert.Empty(MusicPlayers.FindFiles(Path.Combine(root, "missing"), ""));

        Assert.Equal([Path.Combine(root, "Jazz"), Path.Combine(root, "Jazz", "Live"), Path.Combine(root, "Rock")],
            MusicPlayers.FindFolders(root + "/"));
    }

    [Fact]
    public void SitesAndAddresses()
    {
        Assert.Equal("https://open.spotify.com/search/daft%20punk", MusicPlayers.AddressFor(MusicPlayers.ById("spotify"), "  daft punk "));
        Assert.Equal("https://soundcloud.com/", MusicPlayers.AddressFor(MusicPlayers.ById("soundcloud"), " "));
        Assert.Equal("yandex", MusicPlayers.ById("no such site").Id);
        Assert.False(MusicPlayers.ById("files").IsSite);
    }

    [Fact]
    public void SourcesByAppIdBeforeTitle()
    {
        Assert.Equal("Spotify", MusicSources.Find("Spotify.exe", "Song - YouTube")!.Name);
        Assert.Equal("YouTube Music", MusicSources.Find(null, "Song - YouTube Music - Chrome")!.Name);
        Assert.Equal("Яндекс Музыка", MusicSources.Find("", "Яндекс Музыка — Улыбка")!.Name);
        Assert.Null(MusicSources.Find("notepad.exe", null));

        Assert.Null(MusicSources.Named("spotify"));
        Assert.Equal("https://www.deezer.com/search/" + Uri.EscapeDataString("Улыбка Король Шут"),
            MusicSources.SearchFor(MusicSources.Named("Deezer")!, "Улыбка — Король Шут"));
    }
}

public sealed class SpringTests
{
    [Fact]
    public void SettlesOnItsTarget()
    {
        var spring = new Spring(0) { Target = 100 };
        double peak = 0;
        for (int frame = 0; frame < 300 && !spring.IsSettled; frame++)
        {
            spring.Step(1 / 60.0);
            peak = Math.Max(peak, spring.Value);
        }
        Assert.True(spring.IsSettled);
        Assert.Equal((100.0, 0.0), (spring.Value, spring.Velocity));
        Assert.InRange(peak, 100, 110);   // a slight overshoot, no more
    }

    [Fact]
    public void KeepsItsVelocityWhenTheTargetMoves()
    {
        var spring = new Spring(0) { Target = 100 };
        spring.Step(0.05);
        double value = spring.Value, velocity = spring.Velocity;
        Assert.True(velocity > 0);

        spring.Target = -100;
        spring.Step(0.004);
        // Still carried forward by what it had, only now slowing.
        Assert.True(spring.Value > value);
        Assert.InRange(spring.Velocity, 0, velocity);
    }
}
