/*
 * Maps a player's app id or window title to a known music service, and opens a search for a query
 * in that service. Find scans Known in order, while Named looks an entry up by its display name.
 * Open fills the service's search pattern through SearchFor and launches it. BrowserTitleWith
 * finds a running browser window whose title contains a given text.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace DynamicIsland.Services;

public static class MusicSources
{
    public sealed record Source(string Name, string Search);

    // Matched against the launching app's id and window title.
    static readonly (string[] MatchedBy, Source Is)[] Known =
    [
        (["spotify"], new("Spotify", "spotify:search:{0}")),
        (["cinhimbnkkghhklpknlkffjgod", "youtube music"],
            new("YouTube Music", "https://music.youtube.com/search?q={0}")),
        (["yandex.desktop.music", "yandex.music", "yandexmusic", "яндекс музыка", "yandex music"],
            new("Яндекс Музыка", "https://music.yandex.ru/search?text={0}")),
        (["applemusic", "apple music"],
            new("Apple Music", "https://music.apple.com/search?term={0}")),
        (["deezer"], new("Deezer", "https://www.deezer.com/search/{0}")),
        (["soundcloud"], new("SoundCloud", "https://soundcloud.com/search?q={0}")),
        (["vk.com", "vk music", "vk музыка", "вконтакте"], new("VK Музыка", "https://vk.com/audio?q={0}")),
        (["youtube"], new("YouTube", "https://www.youtube.com/results?search_query={0}")),
    ];

    /// <summary>
    /// appId is tried before windowTitle, each lowercased, and the first entry with a needle inside
    /// it wins, so order matters: a title containing "youtube music" matches that entry before the
    /// plain "youtube" one. Null or empty keys are skipped, and null means no match.
    /// </summary>
    public static Source? Find(string? appId, string? windowTitle = null)
    {
        foreach (var key in new[] { appId, windowTitle })
        {
            if (string.IsNullOrEmpty(key))
                continue;
            var k = key.ToLowerInvariant();
            foreach (var (needles, source) in Known)
                if (needles.Any(k.Contains))
                    return source;
        }
        return null;
    }

    /// <summary>
    /// Display names are compared exactly and case-sensitively.
    /// </summary>
    public static Source? Named(string name) =>
        Known.Select(k => k.Is).FirstOrDefault(s => s.Name == name);

    // Art-track titles come mashed together: "Улыбка — Король Шут — Loop".
    public static string SearchFor(Source source, string query) =>
        string.Format(source.Search, Uri.EscapeDataString(query.Replace(" — ", " ")));

    /// <summary>
    /// An empty title returns null at once, since any window title would contain it.
    /// </summary>
    public static string? BrowserTitleWith(string title)
    {
        if (title.Length == 0)
            return null;
        foreach (var browser in new[] { "chrome", "msedge", "firefox", "browser", "opera", "brave", "vivaldi" })
        {
            // Every process object is disposed in the finally block, even when a match returns
            // early.
            var procs = Process.GetProcessesByName(browser);
            try
            {
                foreach (var p in procs)
                {
                    string t;
                    // Reading the title throws InvalidOperationException for a process that has
                    // exited; that process is skipped.
                    try { t = p.MainWindowTitle; }
                    catch (InvalidOperationException) { continue; }
                    if (t.Contains(title, StringComparison.OrdinalIgnoreCase))
                        return t;
                }
            }
            finally { foreach (var p in procs) p.Dispose(); }
        }
        return null;
    }

    public static bool Open(Source source, string query)
    {
        var uri = SearchFor(source, query);
        // https links go through SafeShell and always count as success; other patterns, such as an
        // app URI scheme, are started with shell execute.
        if (uri.StartsWith("https://", StringComparison.Ordinal))
        {
            SafeShell.OpenUrl(uri);
            return true;
        }
        try
        {
            // The Process handle is disposed right away; false is returned only when starting
            // throws, and the failure is logged.
            using var p = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            return true;
        }
        catch (Exception e)
        {
            Log.Write($"liked: open in {source.Name}: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }
}
