// Stand-in for LRCLIB (lrclib.net): /api/get and /api/search over the songs in data/lrclib.json,
// records shaped like LRCLIB's own.
using System.Collections.Specialized;
using System.Text.Json.Nodes;

namespace Stubs;

internal sealed class Lrclib(string file)
{
    private readonly List<JsonObject> _songs = Records.Read(file);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Has(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The one record with this title and artist whose length is within 2 s, and of this album
    /// when one is given; 404 otherwise.
    /// </summary>
    public Reply Get(NameValueCollection query)
    {
        double.TryParse(Records.Arg(query, "duration"), System.Globalization.CultureInfo.InvariantCulture, out var duration);
        var album = Records.Arg(query, "album_name");
        var hit = _songs.FirstOrDefault(song =>
            Same(Records.Text(song, "trackName"), Records.Arg(query, "track_name"))
            && Same(Records.Text(song, "artistName"), Records.Arg(query, "artist_name"))
            && Math.Abs(Records.Number(song, "duration") - duration) <= 2
            && (album.Length == 0 || Same(Records.Text(song, "albumName"), album)));
        return hit is null
            ? Reply.Json(new JsonObject { ["code"] = 404, ["name"] = "TrackNotFound", ["message"] = "Failed to find specified track" }, 404)
            : Reply.Json(hit.DeepClone());
    }

    /// <summary>
    /// Every record whose title and artist hold the given ones, or whose title, artist and album
    /// together hold every word of q.
    /// </summary>
    public Reply Search(NameValueCollection query)
    {
        string q = Records.Arg(query, "q"), track = Records.Arg(query, "track_name"), artist = Records.Arg(query, "artist_name");
        if (q.Length == 0 && track.Length == 0)
            return Reply.Json(new JsonObject { ["code"] = 400, ["name"] = "QueryParamsError", ["message"] = "q or track_name is required" }, 400);
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = _songs.Where(song =>
            words.All(w => Has($"{Records.Text(song, "trackName")} {Records.Text(song, "artistName")} {Records.Text(song, "albumName")}", w))
            && Has(Records.Text(song, "trackName"), track)
            && Has(Records.Text(song, "artistName"), artist));
        return Reply.Json(new JsonArray(hits.Select(song => (JsonNode?)song.DeepClone()).ToArray()));
    }
}
