using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Text.Json;

namespace DynamicIsland.Services;

/// <summary>
///   Radio stations from the Radio Browser catalogue, served by several mirrors. A mirror is picked
///   at random and kept for the session; a failed search drops it.
/// </summary>
public static class RadioDirectory
{
    /// <summary>
    /// One client is shared by every search and count.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        // The 12-second limit applies to every request. In a search, a timeout also drops the kept
        // mirror.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        // ToString(3) gives major.minor.build, such as "1.4.0"; an assembly without a version
        // sends "1".
        var version = typeof(RadioDirectory).Assembly.GetName().Version?.ToString(3) ?? "1";
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Atoll/" + version);
        return client;
    }

    static string _host = "";

    static async Task<string> HostAsync()
    {
        if (_host.Length > 0) return _host;
        try
        {
            var ips = await Dns.GetHostAddressesAsync("all.api.radio-browser.info");
            // An empty address list throws here and ends in the fallback. Requests go by host
            // name, so the reverse lookup turns the address back into a mirror name.
            var entry = await Dns.GetHostEntryAsync(ips[Random.Shared.Next(ips.Length)]);
            var name = entry.HostName;
            if (name.EndsWith(".api.radio-browser.info", StringComparison.OrdinalIgnoreCase))
                return _host = name;
        }
        catch (Exception ex) { Log.Write("radio: servers: " + ex.GetType().Name); }
        // The fallback is kept too, so DNS is tried again only after a search fails.
        return _host = "de1.api.radio-browser.info";
    }

    /// <summary>
    /// DYNAMICISLAND_RADIO_URL stands in for https://{mirror} (the stand-in in stubs/), and the
    /// mirror lookup is skipped.
    /// </summary>
    static async Task<string> BaseAsync() =>
        Environment.GetEnvironmentVariable("DYNAMICISLAND_RADIO_URL") is { Length: > 0 } standIn
            ? standIn.TrimEnd('/') : "https://" + await HostAsync();

    public sealed record Station(string Id, string Name, string Url, string Info);

    /// <summary>most played working HTTPS stations whose name matches the query; on failure the kept server is dropped</summary>
    public static async Task<List<Station>> SearchAsync(string query)
    {
        var cleaned = query.Trim();
        // A blank query leaves out the name filter and returns the most played stations overall.
        var name = cleaned.Length > 0 ? "&name=" + Uri.EscapeDataString(cleaned) : "";
        try
        {
            var host = await BaseAsync();
            return Parse(await Http.GetStringAsync(
                $"{host}/json/stations/search?limit=60&hidebroken=true&is_https=true&order=clickcount&reverse=true{name}"));
        }
        catch { _host = ""; throw; }
    }

    /// <summary>stations of the answer: ones without a name or an HTTPS stream address, SomaFM ones and repeated streams do not make the list</summary>
    public static List<Station> Parse(string json)
    {
        // The answer must be a JSON array, or EnumerateArray throws.
        using var doc = JsonDocument.Parse(json);
        var list = new List<Station>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            string Text(string key) =>
                item.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()!.Trim() : "";
            var url = Text("url_resolved");
            var name = Text("name");
            if (name.Length == 0 || !SafeShell.IsWebUrl(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || (name + url + Text("homepage")).Contains("somafm", StringComparison.OrdinalIgnoreCase)
                || name.Contains("soma fm", StringComparison.OrdinalIgnoreCase)) continue;
            // Streams with the same URL are dropped, so the first and most played one stays.
            if (list.Any(x => x.Url == url)) continue;
            var kbps = item.TryGetProperty("bitrate", out var b) && b.ValueKind == JsonValueKind.Number
                       && b.TryGetInt32(out var n) ? n : 0;
            // Empty parts are left out, e.g. "DE · MP3 · 128 kbps", or just "MP3".
            var parts = new[] { Text("countrycode"), Text("codec"), kbps > 0 ? kbps + " kbps" : "" };
            list.Add(new Station(Text("stationuuid"), name, url, string.Join(" · ", parts.Where(x => x.Length > 0))));
        }
        return list;
    }

    /// <summary>tells the server a station was played: ratings follow real ones</summary>
    public static async Task CountAsync(Station s)
    {
        // An id that is not a GUID sends nothing.
        if (!Guid.TryParse(s.Id, out var id)) return;
        try
        {
            var host = await BaseAsync();
            // The answer is ignored. A failure is only logged and keeps the mirror.
            await Http.GetStringAsync($"{host}/json/url/{id}");
        }
        catch (Exception ex) { Log.Write("radio: count: " + ex.GetType().Name); }
    }
}
