// Stand-in server, not the real services: one HttpListener on 127.0.0.1 that answers in place of
// Pineapple's update feed, LRCLIB, Radio Browser and the translation endpoint, each over small data
// files of its own (data/). The programs are pointed at it by environment variables (README).
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Stubs;

public sealed class StandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly UpdateFeed _updateFeed;
    private readonly Lrclib _lrclib;
    private readonly RadioBrowser _radioBrowser;
    private readonly Translator _translator;
    private int _requests;

    private StandIn(int port, string data)
    {
        Port = port;
        _updateFeed = new UpdateFeed(Path.Combine(data, "pineapple"));
        _lrclib = new Lrclib(Path.Combine(data, "lrclib.json"));
        _radioBrowser = new RadioBrowser(Path.Combine(data, "stations.json"));
        _translator = new Translator(Path.Combine(data, "dictionary.json"));
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>Requests answered so far.</summary>
    public int Requests => Volatile.Read(ref _requests);

    /// <param name="data">The data folder; by default the one shipped beside this program.</param>
    public static StandIn Start(int port, string? data = null)
    {
        var standIn = new StandIn(port, data ?? Path.Combine(AppContext.BaseDirectory, "data"));
        standIn._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        standIn._listener.Start();
        _ = Task.Run(standIn.LoopAsync);
        return standIn;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        Interlocked.Increment(ref _requests);
        var path = context.Request.Url!.AbsolutePath;
        // Parsed here rather than through Request.QueryString, so escaped UTF-8 comes back whole.
        var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
        Reply reply;
        try
        {
            reply = path switch
            {
                "/pineapple/update.json" => _updateFeed.Feed(BaseUrl),
                _ when path.StartsWith("/pineapple/") => _updateFeed.Installer(path["/pineapple/".Length..]),
                "/api/get" => _lrclib.Get(query),
                "/api/search" => _lrclib.Search(query),
                "/json/stations/search" => _radioBrowser.Search(query),
                _ when path.StartsWith("/json/url/") => _radioBrowser.Click(path["/json/url/".Length..]),
                "/translate_a/single" => _translator.Translate(query),
                _ => Reply.Json(new JsonObject { ["error"] = "not found" }, 404),
            };
        }
        catch (Exception ex)
        {
            reply = Reply.Json(new JsonObject { ["error"] = ex.Message }, 500);
        }

        try
        {
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body);
            context.Response.Close();
        }
        catch
        {
            // The client went away.
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed record Reply(int Status, string ContentType, byte[] Body)
{
    public static Reply Json(JsonNode? node, int status = 200) =>
        new(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(node?.ToJsonString() ?? "null"));
}

internal static class Records
{
    public static List<JsonObject> Read(string file) =>
        JsonNode.Parse(File.ReadAllText(file))!.AsArray().OfType<JsonObject>().ToList();

    public static string Text(JsonObject record, string key) =>
        record[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    public static double Number(JsonObject record, string key) =>
        record[key] is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0;

    public static string Arg(NameValueCollection query, string key) => query[key]?.Trim() ?? "";
}
