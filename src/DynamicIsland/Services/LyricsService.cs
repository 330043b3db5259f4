using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DynamicIsland.Services;

/// <summary>
/// Lyrics from LRCLIB (free, no account).
/// </summary>
public sealed partial class LyricsService
{
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All });
        c.Timeout = TimeSpan.FromSeconds(20);
        var v = typeof(LyricsService).Assembly.GetName().Version?.ToString(3) ?? "1";
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Atoll/" + v + " (+https://atoll-app.example)");
        return c;
    }

    public async Task<Lyrics?> GetAsync(string artist, string title, TimeSpan duration, string album = "")
    {
        (artist, title) = Clean(artist, title);
        // An empty title after cleaning is neither looked up nor cached.
        if (title.Length == 0) return null;
        // Halving then rounding lets nearby durations share one key: 180 s gives 90 and 181 s
        // gives 90.5, which rounds to even 90. Keys are hashed into file names, so changing this
        // format or the "v2|" prefix leaves old disk entries unreachable.
        var key = $"v2|{artist}\n{title}\n{Math.Round(duration.TotalSeconds / 2)}".ToLowerInvariant();
        if (_cache.TryGetValue(key, out var hit)) return hit;
        // Item1 may be null: a remembered "not found" is served from memory and disk like a hit.
        if (FromDisk(key) is { } cached) { _cache[key] = cached.Item1; return cached.Item1; }

        // LRCLIB is asking to halt requests for a while
        if (DateTime.Now < _pauseUntil) return null;
        try
        {
            Lyrics? result = null;
            var secs = Math.Round(duration.TotalSeconds);
            // 1) an exact match by all three fields, not the first cover version
            if (artist.Length > 0 && duration > TimeSpan.Zero)
            {
                // the album (when the player provides one) is what tells a cover version from the original - LRCLIB trusts it
                var path = $"/api/get?track_name={E(title)}&artist_name={E(artist)}&duration={secs}" + (album.Length > 0 ? "&album_name=" + E(album) : "");
                using var doc = await TryGetJsonAsync(path);
                if (doc != null) result = FromRecord(doc.RootElement);
            }
            // 2) search - by the main artist, then as free text, then by the title alone
            if (result == null)
            {
                // "A feat. B, C" gives "A".
                var main = MainArtist(artist);
                string?[] urls =
                {
                    main.Length > 0 ? $"/api/search?track_name={E(title)}&artist_name={E(main)}" : null,
                    $"/api/search?q={E((main + " " + title).Trim())}",
                    main.Length > 0 && duration > TimeSpan.Zero ? $"/api/search?track_name={E(title)}" : null,
                };
                foreach (var url in urls)
                {
                    if (url == null || result != null) continue;
                    using var doc = await TryGetJsonAsync(url);
                    if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                    var items = doc.RootElement.EnumerateArray().ToList();
                    // in the search by title alone the artist of the line must match as well
                    bool titleSearch = !url.Contains("artist_name=") && !url.Contains("?q=");
                    // The title-only URL is built only when main is non-empty, so the artist
                    // filter here is never empty.
                    var best = PickBest(items.Select(ToCandidate).ToList(), duration.TotalSeconds, titleSearch ? main : null);
                    if (best >= 0) result = FromRecord(items[best]);
                }
            }
            // Only a finished lookup is stored; the paused return and the catch return null
            // without caching.
            _cache[key] = result;
            ToDisk(key, result);
            return result;
        }
        catch (Exception ex) { Log.Write("lyrics: " + ex.Message); return null; }
    }

    /// <summary>
    /// Looks the song up - if the place answers with a 5xx the search goes to the next one, and the address suiting is remembered.
    /// Some other HTTP answer (404, "not found") is the answer itself, not a reason to ask further.
    /// </summary>
    private async Task<JsonDocument?> TryGetJsonAsync(string path)
    {
        Exception? last = null;
        for (int k = 0; k < Hosts.Length; k++)
        {
            int i = (_host + k) % Hosts.Length;
            try
            {
                var doc = await TryGetJsonAsync(Hosts[i].Url + path, Hosts[i].Wait);
                // The host is remembered even when the answer is null (a 404), because that is a
                // real answer; the next request starts from this host.
                _host = i; return doc;
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null or >= System.Net.HttpStatusCode.InternalServerError) { last = ex; }
            catch (TaskCanceledException ex) { last = new TimeoutException($"{new Uri(Hosts[i].Url).Host}: no answer in {Hosts[i].Wait.TotalSeconds:0} s", ex); }
        }
        // last is null only when Hosts is empty.
        throw last ?? new HttpRequestException("lyrics: no host");
    }

    private async Task<JsonDocument?> TryGetJsonAsync(string url, TimeSpan wait)
    {
        using var cts = new CancellationTokenSource(wait);
        // a hung-up connection is cut by the wait of this host, not by a wait of twenty seconds - the shortest is given first
        using var response = await Http.GetAsync(url, cts.Token);
        if (response.StatusCode >= System.Net.HttpStatusCode.InternalServerError)
            throw new HttpRequestException($"{response.StatusCode}", null, response.StatusCode);
        // LRCLIB asks not to be clogged - the wait is the RetryAfter plus up to 30% so different copies of the application do not come back on the very tick
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            var after = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
            // With Retry-After of 60 s the pause ends 60 to 78 s from now. A Retry-After given as
            // a date has no Delta and falls back to 60 s.
            _pauseUntil = DateTime.Now + after + TimeSpan.FromSeconds(Random.Shared.NextDouble() * after.TotalSeconds * 0.3);
            // A 429 is below 500, so the host loop does not catch it and the mirror is not tried;
            // GetAsync's catch returns null and caches nothing, so the song is asked again after
            // the pause.
            throw new HttpRequestException($"LRCLIB asks to wait {after.TotalSeconds:0} s", null, System.Net.HttpStatusCode.TooManyRequests);
        }
        if (!response.IsSuccessStatusCode) return null;     // 404 - "not found", the answer itself, an empty match can be remembered
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
    }

    private static LyricsCandidate ToCandidate(JsonElement e) => new(
        e.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0,
        HasText(e, "syncedLyrics"), HasText(e, "plainLyrics"),
        e.TryGetProperty("instrumental", out var i) && i.ValueKind == JsonValueKind.True,
        e.TryGetProperty("artistName", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString()! : "");

    /// <summary>LRCLIB returns cover versions: narrow by length and prefer the synchronized lyric.</summary>
    public static int PickBest(IReadOnlyList<LyricsCandidate> items, double duration, string? artist = null)
    {
        int best = -1, bestScore = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var x = items[i];
            // A candidate with no duration (0) passes, and a duration of 0 turns the 2 s filter
            // off.
            if (duration > 0 && x.Duration > 0 && Math.Abs(x.Duration - duration) > 2) continue;
            if (artist != null && !SameArtist(x.Artist, artist)) continue;
            int score = x.Synced ? 3 : x.Plain ? 2 : x.Instrumental == true ? 1 : 0;
            // Strict comparison keeps the first of equal scores, and a score of 0 (no text, not
            // instrumental) is never chosen.
            if (score > bestScore) { best = i; bestScore = score; }
        }
        return best;
    }

    private static bool HasText(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0;

    private static Lyrics? FromRecord(JsonElement e)
    {
        if (HasText(e, "syncedLyrics"))
        {
            var lines = ParseLrc(e.GetProperty("syncedLyrics").GetString()!);
            // Synced text without a single valid tag falls through to the plain lyrics.
            if (lines.Count > 0) return new Lyrics(lines, true, false);
        }
        if (HasText(e, "plainLyrics"))
        {
            var texts = e.GetProperty("plainLyrics").GetString()!.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
                .Select(l => new LyricLine(TimeSpan.Zero, l)).ToList();
            if (texts.Count > 0) return new Lyrics(texts, false, false);
        }
        if (e.TryGetProperty("instrumental", out var i) && i.ValueKind == JsonValueKind.True)
            return new Lyrics(Array.Empty<LyricLine>(), false, true);
        return null;
    }

    // "[mm:ss.xx]" / "[mm:ss]" / "[mm:ss:xx]" - lines can have a few time tags
    // an author's global shift ("[offset:-500]" - lines appear 0.5 s later); does not depend on the case
    public static List<LyricLine> ParseLrc(string lrc)
    {
        var result = new List<LyricLine>();
        double offsetMs = 0;
        foreach (var raw in lrc.Split('\n'))
        {
            var om = OffsetTag().Match(raw);
            // The last offset tag wins and applies to every line, including lines before it.
            if (om.Success) { offsetMs = double.Parse(om.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); continue; }
            var tags = TimeTag().Matches(raw);
            if (tags.Count == 0) continue;
            var text = TimeTag().Replace(raw, "").Trim();
            foreach (Match m in tags)
            {
                int min = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                // "[01:05:30]" is read as 65.30 s: the third part is taken as a fraction, like
                // "[01:05.30]".
                double sec = double.Parse(m.Groups[2].Value.Replace(':', '.'), System.Globalization.CultureInfo.InvariantCulture);
                // A line with several tags is added once per tag with the same text.
                result.Add(new LyricLine(TimeSpan.FromSeconds(min * 60 + sec), text));
            }
        }
        if (offsetMs != 0)
            for (int i = 0; i < result.Count; i++)
                result[i] = result[i] with { Time = TimeSpan.FromMilliseconds(Math.Max(0, result[i].Time.TotalMilliseconds - offsetMs)) };
        // LineAt needs ascending times; List.Sort is unstable, so lines with equal times may
        // change order.
        result.Sort((a, b) => a.Time.CompareTo(b.Time));
        return result;
    }

    /// <summary>Binary search for the last line with a time less than or equal to the given one. -1 - before the first line.</summary>
    public static int LineAt(IReadOnlyList<LyricLine> lines, TimeSpan t)
    {
        int lo = 0, hi = lines.Count - 1, ans = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (lines[mid].Time <= t) { ans = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return ans;
    }

    // the cache is shared by all windows of one build: a 404 or a found lyric is fetched once, whoever first
    private static readonly string Folder = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DynamicIsland", "lyrics");

    private static string FileFor(string key)
    {
        var b = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        // The first 20 hex digits (80 bits of SHA-1) name the file.
        return Path.Combine(Folder, Convert.ToHexString(b)[..20] + ".json");
    }

    private sealed record Stored(bool Found, bool Synced, bool Instrumental,
        List<double> Times, List<string> Texts, DateTime At);

    private static (Lyrics?, bool)? FromDisk(string key)
    {
        try
        {
            var f = FileFor(key);
            if (!System.IO.File.Exists(f)) return null;
            var s = JsonSerializer.Deserialize<Stored>(System.IO.File.ReadAllText(f));
            if (s == null) return null;
            // Remembered misses expire after 3 days so new uploads are found; found lyrics never
            // expire.
            if (!s.Found) return DateTime.Now - s.At < TimeSpan.FromDays(3) ? (null, true) : null;
            // Zip stops at the shorter list if Times and Texts differ in length.
            var lines = s.Times.Zip(s.Texts, (t, x) => new LyricLine(TimeSpan.FromMilliseconds(t), x)).ToList();
            return (new Lyrics(lines, s.Synced, s.Instrumental), true);
        }
        catch (Exception ex) { Log.Write("lyrics cache read: " + ex.Message); return null; }
    }

    private static void ToDisk(string key, Lyrics? l)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            var s = new Stored(l != null, l?.Synced == true, l?.Instrumental == true,
                l?.Lines.Select(x => x.Time.TotalMilliseconds).ToList() ?? new(),
                l?.Lines.Select(x => x.Text).ToList() ?? new(), DateTime.Now);
            var f = FileFor(key);
            // Writing to a temp file and then moving it over the target means a reader never sees
            // a half-written file.
            System.IO.File.WriteAllText(f + ".tmp", JsonSerializer.Serialize(s));
            System.IO.File.Move(f + ".tmp", f, true);
        }
        catch (Exception ex) { Log.Write("lyrics cache write: " + ex.Message); }
    }

    // by artist: "Placebo" and "Placebo (Remastered)" are one and the same; different artists with one title are not
    public static bool SameArtist(string a, string b)
    {
        // Only letters and digits are kept: "Placebo (Remastered)" becomes "placeboremastered",
        // which contains "placebo".
        static string N(string s) => new(s.ToLowerInvariant().Replace('ё', 'е').Where(char.IsLetterOrDigit).ToArray());
        // Containment either way counts as a match; an empty side never matches.
        static bool In(string x, string y) => x.Length > 0 && y.Length > 0 && (x.Contains(y) || y.Contains(x));
        // a Russian title and its true spelling: the latin one may or may not be the same word, so both are weighed
        var x = N(a);
        var y = N(b);
        return In(x, y) || In(Latin(x), Latin(y));
    }

    /// <summary>Cyrillic to Latin roughly as the GOST does. "Aбян" and "Abyan" are one artist - a local player writes tags in its own script.</summary>
    private static string Latin(string s)
    {
        var o = new System.Text.StringBuilder(s.Length + 8);
        foreach (var c in s)
            o.Append(c switch
            {
                'а' => "a", 'б' => "b", 'в' => "v", 'г' or 'ґ' => "g", 'д' => "d", 'е' => "e", 'є' => "ye",
                'ж' => "zh", 'з' => "z", 'и' or 'і' => "i", 'ї' => "yi", 'й' => "y", 'к' => "k", 'л' => "l",
                'м' => "m", 'н' => "n", 'о' => "o", 'п' => "p", 'р' => "r", 'с' => "s", 'т' => "t",
                'у' => "u", 'ф' => "f", 'х' => "h", 'ц' => "ts", 'ч' => "ch", 'ш' => "sh", 'щ' => "sch",
                'ъ' or 'ь' => "", 'ы' => "y", 'э' => "e", 'ю' => "yu", 'я' => "ya",
                _ => c.ToString()
            });
        // "kh" becomes "h": a name is spelled out in Latin by its ear, not letter by letter
        return o.Replace("kh", "h").Replace('j', 'y').Replace("x", "ks").ToString();
    }

    public static (string Artist, string Title) Clean(string artist, string title)
    {
        title = NoEmoji(title);
        artist = NoEmoji(artist);
        // a title of a video: "Artist - Song | Live at Venue" - all after the bar is clutter
        int bar = title.IndexOf(" | ", StringComparison.Ordinal);
        // bar > 0 keeps a title that begins with the bar.
        if (bar > 0) title = title[..bar];
        title = Junk().Replace(title, "").Trim();
        title = Extra().Replace(title, "").Trim();
        title = Featuring().Replace(title, "").Trim();
        // The version suffix is cut before the dash split below; otherwise "Song - 2011 Remaster"
        // would be split into artist "Song" and title "2011 Remaster".
        title = VersionSuffix().Replace(title, "").Trim();
        artist = artist.Replace(" - Topic", "", StringComparison.OrdinalIgnoreCase).Trim();
        // "Artist - Song" in the title: as is often written in the videos themselves. If the Artist field is empty, this saves lyrics
        var m = TitleDash().Match(title);
        if (m.Success)
        {
            var a = title[..m.Index].Trim();
            var t = title[(m.Index + m.Length)..].Trim();
            // A split title replaces the artist field even when the player gave one.
            if (a.Length > 0 && t.Length > 0) { artist = a; title = t; }
        }
        return (Spaces().Replace(artist, " ").Trim(), Spaces().Replace(title, " ").Trim());
    }

    private static string NoEmoji(string s) =>
        new(s.Where(c => !char.IsSurrogate(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.OtherSymbol && c != '\uFE0F').ToArray());

    private static string MainArtist(string artist)
    {
        var parts = MainArtistSplit().Split(artist);
        return parts.Length == 0 ? artist : parts[0].Trim();
    }

    /// <summary>
    /// Tried in this order on first use; each host has its own wait, shorter than the client's 20 s
    /// timeout. DYNAMICISLAND_LRCLIB_URL, when set, is the only host (the stand-in in stubs/).
    /// </summary>
    private static readonly (string Url, TimeSpan Wait)[] Hosts =
        Environment.GetEnvironmentVariable("DYNAMICISLAND_LRCLIB_URL") is { Length: > 0 } standIn
            ? [(standIn.TrimEnd('/'), TimeSpan.FromSeconds(6))] : new[]
    {
        ("https://lyrics-mirror.example/lrclib", TimeSpan.FromSeconds(6)),
        ("https://lrclib.net", TimeSpan.FromSeconds(12)),
    };

    private readonly Dictionary<string, Lyrics?> _cache = new();
    private DateTime _pauseUntil;
    private int _host;
    private static string E(string s) => Uri.EscapeDataString(s);

    [GeneratedRegex(@"\[(\d+):(\d+(?:[.:]\d+)?)\]")]
    private static partial Regex TimeTag();

    [GeneratedRegex(@"^\s*\[offset:\s*([+-]?\d+)\s*\]", RegexOptions.IgnoreCase)]
    private static partial Regex OffsetTag();

    [GeneratedRegex(@"\s*[\(\[][^\)\]]*(official|video|audio|lyric|clip|клип|visuali[sz]er|remaster|\bmv\b|\bhd\b|4k)[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Junk();

    // "(Prod. by", "(Explicit", "(OST", "(from film" - not part of the song's title
    // the words are recognised only as whole words, so the beginning of a longer word is not taken away
    [GeneratedRegex(@"\s*[\(\[](?:prod\.?|produced|explicit|ost|саундтрек|из (?:к/ф|фильма|сериала))(?![a-zа-я])[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Extra();

    [GeneratedRegex(@"\s+[-–—]\s+")]
    private static partial Regex TitleDash();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\s*[\(\[](?:feat\.?|ft\.?|featuring|при уч\.)\s[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Featuring();

    // a suffix after a dash that is a release version marker, as a word of its own ("Remix",
    // "Remastered" and "Edition" count; "Deliver" holds no "live")
    [GeneratedRegex(@"\s+-\s+[^-]*\b(?:re)?(remaster|live|version|edit|mix|mono|stereo|acoustic|demo)(?:ed|ion)?\b[^-]*$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionSuffix();

    // "feat.", "ft.", "featuring", "x", "&" - the stated artist goes through different separators
    [GeneratedRegex(@"\s+(?:feat\.?|ft\.?|featuring|x|&)\s+|,\s*", RegexOptions.IgnoreCase)]
    private static partial Regex MainArtistSplit();
}
