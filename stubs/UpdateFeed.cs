// Stand-in for Pineapple's update feed on the product's site: the feed JSON and the installer it
// names, both from data/pineapple/ (update.json chooses the version, the notes and the file).
using System.Text.Json.Nodes;

namespace Stubs;

internal sealed class UpdateFeed(string folder)
{
    private JsonObject Data => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "update.json")))!.AsObject();

    public Reply Feed(string baseUrl)
    {
        var data = Data;
        return Reply.Json(new JsonObject
        {
            ["version"] = Records.Text(data, "version"),
            ["url"] = $"{baseUrl}/pineapple/{Uri.EscapeDataString(Records.Text(data, "installer"))}",
            ["notes"] = Records.Text(data, "notes"),
        });
    }

    /// <summary>Only the file the feed names is served.</summary>
    public Reply Installer(string name)
    {
        var installer = Records.Text(Data, "installer");
        return Uri.UnescapeDataString(name) == installer
            ? new Reply(200, "application/octet-stream", File.ReadAllBytes(Path.Combine(folder, installer)))
            : Reply.Json(new JsonObject { ["error"] = "not found" }, 404);
    }
}
