// Stand-in for a Radio Browser mirror (api.radio-browser.info): station search over
// data/stations.json, most clicked first, and the click counter that /json/url/{id} raises.
using System.Collections.Specialized;
using System.Text.Json.Nodes;

namespace Stubs;

internal sealed class RadioBrowser(string file)
{
    private readonly List<JsonObject> _stations = Records.Read(file);
    private readonly object _gate = new();

    /// <summary>Stations whose name holds the text, ordered as asked, at most limit of them.</summary>
    public Reply Search(NameValueCollection query)
    {
        var name = Records.Arg(query, "name");
        var limit = int.TryParse(Records.Arg(query, "limit"), out var n) ? n : int.MaxValue;
        lock (_gate)
        {
            var hits = _stations.Where(s => Records.Text(s, "name").Contains(name, StringComparison.OrdinalIgnoreCase));
            if (Records.Arg(query, "order") == "clickcount")
                hits = Records.Arg(query, "reverse") == "true"
                    ? hits.OrderByDescending(s => Records.Number(s, "clickcount"))
                    : hits.OrderBy(s => Records.Number(s, "clickcount"));
            return Reply.Json(new JsonArray(hits.Take(limit).Select(s => (JsonNode?)s.DeepClone()).ToArray()));
        }
    }

    /// <summary>Counts a play of the station and answers with its stream.</summary>
    public Reply Click(string id)
    {
        lock (_gate)
        {
            var station = _stations.FirstOrDefault(s => string.Equals(Records.Text(s, "stationuuid"), id, StringComparison.OrdinalIgnoreCase));
            if (station is null)
                return Reply.Json(new JsonObject { ["ok"] = false, ["message"] = "did not find station with matching id" }, 404);
            station["clickcount"] = Records.Number(station, "clickcount") + 1;
            return Reply.Json(new JsonObject
            {
                ["ok"] = true,
                ["message"] = "retrieved station url",
                ["stationuuid"] = Records.Text(station, "stationuuid"),
                ["name"] = Records.Text(station, "name"),
                ["url"] = Records.Text(station, "url_resolved"),
            });
        }
    }
}
