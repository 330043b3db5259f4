using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DynamicIsland.Services;

namespace Tests.DynamicIsland;

public sealed class ClaudePlanTests
{
    private static JsonObject Beat(string tool, object input, object? response = null) =>
        JsonSerializer.SerializeToNode(new { hook_event_name = "PostToolUse", tool_name = tool, tool_input = input, tool_response = response })!.AsObject();

    private static string[] Lines(ClaudePlan.Snapshot? plan) =>
        plan!.Items.Select(i => $"{i.Status}:{i.Text}").ToArray();

    [Fact]
    public void TodoWriteReplacesTheList()
    {
        var plan = new ClaudePlan();
        var first = plan.Apply(Beat("TodoWrite", new
        {
            todos = new[]
            {
                new { content = "Read the code", status = "completed", activeForm = "Reading the code" },
                new { content = "Fix the bug", status = "in_progress", activeForm = "Fixing the bug" },
            }
        }), "app");
        Assert.Equal("app", first!.Project);
        Assert.Equal(["completed:Read the code", "in_progress:Fix the bug"], Lines(first));
        Assert.Equal("Fixing the bug", first.Items[1].ActiveForm);

        var second = plan.Apply(Beat("TodoWrite", new { todos = new[] { new { content = "Ship", status = "pending", activeForm = "Shipping" } } }), "app");
        Assert.Equal(["pending:Ship"], Lines(second));
    }

    [Fact]
    public void TasksAreCreatedUpdatedAndDeleted()
    {
        var plan = new ClaudePlan();
        Assert.Equal(["pending:Write tests"], Lines(plan.Apply(Beat("TaskCreate", new { subject = "Write tests", description = "" }), "app")));
        // The id the tool answers with wins; without one, ids count in creation order.
        plan.Apply(Beat("TaskCreate", new { subject = "Run them", description = "" }, new { task = new { id = "7" } }), "app");

        Assert.Equal(["in_progress:Write tests", "pending:Run them"],
            Lines(plan.Apply(Beat("TaskUpdate", new { taskId = "1", status = "in_progress" }), "app")));
        Assert.Equal(["in_progress:Write tests", "pending:Run all of them"],
            Lines(plan.Apply(Beat("TaskUpdate", new { taskId = "7", subject = "Run all of them" }), "app")));
        Assert.Equal(["pending:Run all of them"],
            Lines(plan.Apply(Beat("TaskUpdate", new { taskId = "1", status = "deleted" }), "app")));
    }

    [Fact]
    public void ProjectsAreKeptApart()
    {
        var plan = new ClaudePlan();
        plan.Apply(Beat("TaskCreate", new { subject = "In one" }), "one");
        var other = plan.Apply(Beat("TaskCreate", new { subject = "In two" }), "two");
        Assert.Equal(["pending:In two"], Lines(other));
        // Each project counts its own ids, and a change to one leaves the other as it was.
        Assert.Equal(["completed:In two"], Lines(plan.Apply(Beat("TaskUpdate", new { taskId = "1", status = "completed" }), "two")));
        Assert.Equal(["pending:In one", "pending:Second"], Lines(plan.Apply(Beat("TaskCreate", new { subject = "Second" }), "one")));
    }

    [Fact]
    public void BeatThatChangesNothingGivesNull()
    {
        var plan = new ClaudePlan();
        var todos = new { todos = new[] { new { content = "Same", status = "pending", activeForm = "" } } };
        Assert.NotNull(plan.Apply(Beat("TodoWrite", todos), "app"));
        Assert.Null(plan.Apply(Beat("TodoWrite", todos), "app"));                               // the same list again
        Assert.Null(plan.Apply(Beat("Bash", new { command = "ls" }), "app"));                    // another tool
        Assert.Null(plan.Apply(Beat("TaskUpdate", new { taskId = "9", status = "completed" }), "app")); // unknown task
        Assert.Null(plan.Apply(Beat("TodoWrite", new { todos = "not a list" }), "app"));         // malformed
        Assert.Null(plan.Apply(new JsonObject { ["tool_name"] = "TodoWrite" }, "app"));           // no input at all
    }
}

/// <summary>The bridge on its fixed port, as the island's start runs it.</summary>
[Collection("Shared state")]
public sealed class ClaudeBridgeTests
{
    private static readonly ClaudeBridge Bridge = StartBridge();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static ClaudeBridge StartBridge()
    {
        var bridge = new ClaudeBridge();
        bridge.Start();
        Assert.True(bridge.IsRunning);
        return bridge;
    }

    private static Task<HttpResponseMessage> Post(string path, object body, bool withToken = true)
    {
        _ = Bridge;
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{ClaudeBridge.Port}{path}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        if (withToken) request.Headers.Add("X-Island-Token", File.ReadAllText(ClaudeBridge.TokenPath).Trim());
        return Http.SendAsync(request);
    }

    private static async Task<T> Raised<T>(Action<Action<T>> subscribe, Action<Action<T>> unsubscribe, Func<Task> act)
    {
        var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<T> handler = value => raised.TrySetResult(value);
        subscribe(handler);
        try
        {
            await act();
            return await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { unsubscribe(handler); }
    }

    [Fact]
    public async Task PostWithoutTheTokenIsRefused()
    {
        using var response = await Post("/notify", new { hook_event_name = "Stop" }, withToken: false);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task StopBeatNotifiesWithTheAgentsTitle()
    {
        Settings.Current.Language = "ru";
        var notice = await Raised<ClaudeBridge.Notice>(h => Bridge.Notified += h, h => Bridge.Notified -= h,
            () => Post("/notify", new { hook_event_name = "Stop", last_assistant_message = "All done.", cwd = "/home/me/work/app/" }));
        Assert.Equal(new ClaudeBridge.Notice("stop", "Claude Code закончил", "All done.", "app", "Claude Code"), notice);

        var codex = await Raised<ClaudeBridge.Notice>(h => Bridge.Notified += h, h => Bridge.Notified -= h,
            () => Post("/notify?src=codex", new { hook_event_name = "Stop", last_assistant_message = "Ok" }));
        Assert.Equal("Codex закончил", codex.Title);
    }

    [Theory]
    [InlineData("allow", "Bash", """{"command":"ls -la","description":"List files"}""", "List files\nls -la")]
    [InlineData("deny", "Bash", """{"command":"ls -la","description":"List files"}""", "List files\nls -la")]
    [InlineData("allow", "NotebookEdit", """{"notebook_path":"/home/me/app/a.ipynb","new_source":"x = 1"}""", "/home/me/app/a.ipynb")]
    public async Task PermissionAnswerCarriesTheDecision(string decision, string tool, string input, string details)
    {
        ClaudeBridge.PermissionRequest? asked = null;
        Action<ClaudeBridge.PermissionRequest> decide = r => { asked = r; r.Decision.TrySetResult(decision); };
        Bridge.PermissionRequested += decide;
        try
        {
            using var response = await Post("/permission", new
            {
                hook_event_name = "PermissionRequest", tool_name = tool, cwd = "/home/me/app",
                tool_input = JsonNode.Parse(input),
            });
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!["hookSpecificOutput"]!;
            Assert.Equal("PermissionRequest", (string?)answer["hookEventName"]);
            Assert.Equal(decision, (string?)answer["decision"]!["behavior"]);
            Assert.Equal(decision == "deny", answer["decision"]!["message"] is not null);
            Assert.Equal((tool, details, "app"), (asked!.Tool, asked.Details, asked.Project));
        }
        finally { Bridge.PermissionRequested -= decide; }
    }

    [Fact]
    public async Task TodoWriteRaisesPlanChanged()
    {
        var plan = await Raised<ClaudePlan.Snapshot>(h => Bridge.PlanChanged += h, h => Bridge.PlanChanged -= h,
            () => Post("/notify", new
            {
                hook_event_name = "PostToolUse", tool_name = "TodoWrite", cwd = "/home/me/bridge-plan",
                tool_input = new { todos = new[] { new { content = "Build", status = "in_progress", activeForm = "Building" } } },
            }));
        Assert.Equal("bridge-plan", plan.Project);
        Assert.Equal(new ClaudePlan.Item("Build", "in_progress", "Building"), Assert.Single(plan.Items));
    }
}
