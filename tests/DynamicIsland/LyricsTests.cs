using DynamicIsland.Services;

namespace Tests.DynamicIsland;

/// <summary>LyricsService against the stand-in LRCLIB, its cache under the test's own profile.</summary>
[Collection("Shared state")]
public sealed class LyricsTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public async Task FindsTheSyncedSongInTimeOrderWithItsOffset()
    {
        var lyrics = await new LyricsService().GetAsync("Aurora Band", "Northern Lights", S(200));
        Assert.True(lyrics!.Synced);
        // [offset:+500] shows every line half a second earlier; the twice-tagged line comes twice.
        Assert.Equal([S(10), S(14.5), S(19.5), S(29.5)], lyrics.Lines.Select(l => l.Time));
        Assert.Equal("Lights over the water", lyrics.Lines[1].Text);
    }

    [Fact]
    public async Task FallsBackToSearchWhenGetMisses()
    {
        // /api/get knows no "Aurora Band feat. Guest"; the search by the main artist finds the song.
        var lyrics = await new LyricsService().GetAsync("Aurora Band feat. Guest", "Northern Lights (Official Video)", S(201));
        Assert.Equal("We sing until morning", lyrics!.Lines[2].Text);
        // Of two versions of one title, the length picks the right one.
        var live = await new LyricsService().GetAsync("Twin Rivers", "Echoes", S(311));
        Assert.Equal("Long echoes, live", Assert.Single(live!.Lines).Text);
    }

    [Fact]
    public async Task PlainAndInstrumentalSongs()
    {
        var plain = await new LyricsService().GetAsync("Plain Folks", "Quiet Song", S(180));
        Assert.False(plain!.Synced);
        Assert.Equal(["Nobody times this song", "It is sung as it comes"], plain.Lines.Select(l => l.Text));
        var instrumental = await new LyricsService().GetAsync("Soundscapes", "Interlude", S(95));
        Assert.True(instrumental!.Instrumental);
        Assert.Empty(instrumental.Lines);
    }

    [Fact]
    public async Task UnknownSongIsNullAndTheSecondAskComesFromTheCache()
    {
        Assert.Null(await new LyricsService().GetAsync("Nobody", "No Such Song", S(100)));

        var first = await new LyricsService().GetAsync("Twin Rivers", "Echoes", S(150));
        int asked = TestEnvironment.Stub.Requests;
        // A new service has an empty memory: only the disk cache can answer without a request.
        var again = await new LyricsService().GetAsync("Twin Rivers", "Echoes", S(150));
        var miss = await new LyricsService().GetAsync("Nobody", "No Such Song", S(100));
        Assert.Equal(asked, TestEnvironment.Stub.Requests);
        Assert.Equal(first!.Lines, again!.Lines);
        Assert.Null(miss);
    }

    [Fact]
    public void ParseLrcReadsEveryTagForm()
    {
        var lines = LyricsService.ParseLrc("[ti:Title]\n[00:05.50]b\n[01:02:30]c\n[00:01]a\n[00:03.00][00:07.00]twice\nno tag\r\n[OFFSET:-1000]");
        // A negative offset shows lines later; [mm:ss:xx] reads like [mm:ss.xx].
        Assert.Equal([(S(2), "a"), (S(4), "twice"), (S(6.5), "b"), (S(8), "twice"), (S(63.3), "c")],
            lines.Select(l => (l.Time, l.Text)));
        Assert.Empty(LyricsService.ParseLrc("just words\nno tags at all"));
    }

    [Fact]
    public void LineAtFindsTheLastLineNotLaterThanTheTime()
    {
        LyricLine[] lines = [new(S(1), "a"), new(S(5), "b"), new(S(9), "c")];
        Assert.Equal(-1, LyricsService.LineAt(lines, S(0.5)));
        Assert.Equal(0, LyricsService.LineAt(lines, S(1)));
        Assert.Equal(1, LyricsService.LineAt(lines, S(8.9)));
        Assert.Equal(2, LyricsService.LineAt(lines, S(60)));
        Assert.Equal(-1, LyricsService.LineAt([], S(3)));
    }

    [Fact]
    public void PickBestPrefersSyncedWithinTwoSeconds()
    {
        LyricsCandidate[] items =
        [
            new(300, true, true, false, "Band"),    // synced, but another length
            new(181, false, true, false, "Band"),   // plain
            new(179, true, true, false, "Cover"),   // synced, another artist
            new(180, false, false, true, "Band"),   // instrumental
        ];
        Assert.Equal(2, LyricsService.PickBest(items, 180));
        Assert.Equal(1, LyricsService.PickBest(items, 180, "Band"));
        Assert.Equal(0, LyricsService.PickBest(items, 0));   // no length to go by: the first synced
        Assert.Equal(-1, LyricsService.PickBest([new(180, false, false, false, "Band")], 180));
        Assert.Equal(0, LyricsService.PickBest([new(180, false, false, true, "Band")], 180)); // instrumental beats nothing
    }

    [Fact]
    public void CleanStripsClutterAndSplitsArtistFromTitle()
    {
        Assert.Equal(("Artist", "Song"), LyricsService.Clean("Channel", "Artist - Song (Official Video) | Live at Venue"));
        Assert.Equal(("Band", "Song"), LyricsService.Clean("Band - Topic", "Song - 2011 Remaster"));
        Assert.Equal(("Artist", "Deliver Me"), LyricsService.Clean("Channel", "Artist - Deliver Me"));
        Assert.Equal(("Band", "Song"), LyricsService.Clean("Band", "Song (feat. Guest) [prod. by Someone]"));
        Assert.Equal(("Band", "Song"), LyricsService.Clean("Band 🎵", "Song  ✨"));
    }

    [Fact]
    public void SameArtistAcrossSuffixesAndScripts()
    {
        Assert.True(LyricsService.SameArtist("Placebo", "Placebo (Remastered)"));
        Assert.True(LyricsService.SameArtist("Абьюз", "Abyuz"));
        Assert.True(LyricsService.SameArtist("Кино", "KINO"));
        Assert.False(LyricsService.SameArtist("Placebo", "Muse"));
        Assert.False(LyricsService.SameArtist("", "Muse"));
    }
}
