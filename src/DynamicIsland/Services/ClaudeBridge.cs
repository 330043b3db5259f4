using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DynamicIsland.Services;

public sealed class ClaudeBridge
{
    public sealed class PermissionRequest
    {
        public required string Tool { get; init; }
        public required string Details { get; init; }
        public required string Project { get; init; }
        /// <summary>"Claude Code" or "Codex" — derived server-side, never trusted from the hook payload.</summary>
        public string Agent { get; init; } = "Claude Code";
        /// <summary>
        /// RunContinuationsAsynchronously keeps the UI thread that calls TrySetResult from running
        /// the waiting handler's continuation inline.
        /// </summary>
        public TaskCompletionSource<string?> Decision { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public sealed record Notice(string Kind, string Title, string Message, string Project, string Agent = "Claude Code");

    public const int Port = 47811;
    private const long MaxBody = 1000000L;
    private const int MaxPending = 4;
    private int _pending; // atomic in-flight /permission count

    /// <summary>Origin/Referer absent + JSON Content-Type + loopback + X-Island-Token = only real hook scripts can reach a PermissionRequest.</summary>
    private static bool IsTrusted(HttpListenerRequest r)
        => IsTrusted(r.HttpMethod, r.Headers["Origin"], r.Headers["Referer"],
            r.ContentType, r.ContentLength64, r.IsLocal, r.Headers["X-Island-Token"], Token.Value);

    internal static bool IsTrusted(string method, string? origin, string? referer, string? contentType,
        long length, bool isLocal, string? token, byte[] expected)
    {
        if (method != "POST") return false;                           // no GET-with-body JSON-typing trick => no preflight needed
        if (origin is not null || referer is not null) return false;  // browsers always say where fetch comes from
        if (!(contentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return false; // "text/plain" is a CORS-simple type that skips preflight
        // MaxBody is 1,000,000 bytes, checked against the declared Content-Length.
        if (length is < 0 or > MaxBody) return false;                 // chunked (the framework hands back -1) or oversized bodies are no hook
        if (!isLocal) return false;                                   // our prefix is "localhost": loopback only
        // Constant-time compare: a hostile local resident must not be able to
        // measure how many token bytes matched.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(token ?? ""), expected);
    }

    /// <summary>Per-install secret shared with the hook commands.</summary>
    public static string TokenPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".atoll", "bridge.token");

    /// <summary>
    /// An existing file is reused only if its trimmed text has at least 32 characters. Anything
    /// shorter is overwritten with a fresh token.
    /// </summary>
    private static readonly Lazy<byte[]> Token = new(() =>
    {
        try
        {
            if (File.Exists(TokenPath))
            {
                var t = File.ReadAllText(TokenPath).Trim();
                if (t.Length >= 32) return Encoding.ASCII.GetBytes(t);
            }
            // Hex, not Base64: hook commands are cmd.exe lines and '+' '/' '=' are metacharacters.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            // 32 random bytes become 64 uppercase hex characters.
            var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(TokenPath, hex);
            return Encoding.ASCII.GetBytes(hex);
        }
        catch { return RandomNumberGenerator.GetBytes(32); } // in-memory: hook auth fails closed for this session, bridge still up
    });

    public event Action<PermissionRequest>? PermissionRequested;
    public event Action<Notice>? Notified;
    public event Action<ClaudePlan.Snapshot>? PlanChanged;

    /// <summary>Any authenticated hook touched the island (either agent).</summary>
    public event Action<string>? EventArrived;
    private readonly ClaudePlan _plan = new();

    /// <summary>Doctor's active round-trip: a token-authed POST the island answers itself (no work, no lock).</summary>
    public event Action<string>? CheckArrived;

    public bool IsRunning => _listener?.IsListening == true;
    private HttpListener? _listener;

    public void Start()
    {
        try
        {
            _ = Token.Value; // create the file before any hook can carry this generation
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
            _ = Task.Run(LoopAsync);
        }
        catch
        {
            // A failed start leaves IsRunning false, and nothing retries.
            _listener = null;
        }
    }

    private async Task LoopAsync()
    {
        while (_listener?.IsListening == true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            // Each request gets its own task so that a permission wait of up to 110 s never stalls
            // the accept loop.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var response = "";
        if (!IsTrusted(ctx.Request))
        {
            // Refused before reading a byte. 403, not close(): curl reports a dropped connection as exit 52.
            try { ctx.Response.StatusCode = 403; ctx.Response.Close(); } catch { }
            return;
        }
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            // A body that parses to an array or a literal becomes an empty object. Invalid JSON
            // throws and ends in an empty 200.
            var body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? [];
            // Trailing separators are stripped first, so "C:\work\app\" gives "app". A missing cwd
            // gives "".
            var project = Path.GetFileName((body["cwd"]?.GetValue<string>() ?? "").TrimEnd('\\', '/'));
            // Agent label comes from the query string the bridge's own hook command sets, never from the hook payload.
            var agent = ctx.Request.QueryString["src"] == "codex" ? "Codex" : "Claude Code";

            // A doctor round-trip is not an agent beat: answer and stop, before EventArrived counts it as traffic.
            if (body["atoll_check"] is JsonValue cv && cv.TryGetValue<string>(out var token))
            {
                CheckArrived?.Invoke(token);
            }
            else
            {
                EventArrived?.Invoke(agent);

                switch (ctx.Request.Url?.AbsolutePath)
                {
                    case "/permission":
                        // Each in-flight request holds a socket for up to 110s; cap them so a local loop can't
                        // park the listener. Past the cap, an empty answer = no opinion: terminal dialog, no hang.
                        if (Interlocked.Increment(ref _pending) > MaxPending)
                        {
                            Interlocked.Decrement(ref _pending);
                            break;
                        }
                        try
                        {
                            var req = new PermissionRequest
                            {
                                Tool = body["tool_name"]?.GetValue<string>() ?? "?",
                                Details = Describe(body["tool_name"]?.GetValue<string>(), body["tool_input"]),
                                Project = project,
                                Agent = agent,
                            };
                            PermissionRequested?.Invoke(req);

                            // The 110-second wait stays under the 120-second timeout that
                            // ClaudeHooks.Install gives the PermissionRequest hook, so the bridge
                            // answers before the hook command is killed.
                            var decision = await Task.WhenAny(req.Decision.Task, Task.Delay(TimeSpan.FromSeconds(110))) == req.Decision.Task
                                ? req.Decision.Task.Result : null;
                            // This does nothing if the user already decided. After a timeout it
                            // completes the task, so a later click cannot change the answer.
                            req.Decision.TrySetResult(null); // on timeout, settle the request; the terminal dialog takes over

                            // A null (timeout or no decision) or any other string leaves the
                            // response empty, so the agent falls back to its own dialog.
                            if (decision is "allow" or "deny")
                            {
                                // hookEventName is mandatory: without it Claude treats the JSON as plain PreToolUse stdout and the click is silently dropped.
                                var inner = new JsonObject { ["behavior"] = decision };
                                if (decision == "deny") inner["message"] = "The user denied this from Atoll.";
                                response = new JsonObject
                                {
                                    ["hookSpecificOutput"] = new JsonObject { ["hookEventName"] = "PermissionRequest", ["decision"] = inner }
                                }.ToJsonString();
                            }
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _pending);
                        }
                        break;

                    case "/notify":
                        var ev = body["hook_event_name"]?.GetValue<string>() ?? "";
                        if (ev == "PostToolUse")
                        {
                            ClaudePlan.Snapshot? planned;
                            // Handlers run on separate thread-pool tasks, so concurrent
                            // PostToolUse beats would otherwise apply to the plan at the same
                            // time.
                            lock (_plan) planned = _plan.Apply(body, project);
                            if (planned is not null) PlanChanged?.Invoke(planned);
                        }
                        else if (ev == "Stop")
                        {
                            var reply = body["last_assistant_message"]?.GetValue<string>() ?? "";
                            Notified?.Invoke(new Notice("stop",
                                agent == "Codex" ? Loc.T("Codex закончил") : Loc.T("Claude Code закончил"),
                                reply, project, agent));
                        }
                        else
                        {
                            // Any other event passes notification_type through as the kind. The
                            // title falls back to the agent label.
                            var kind = body["notification_type"]?.GetValue<string>() ?? "";
                            var msg = body["message"]?.GetValue<string>() ?? "";
                            Notified?.Invoke(new Notice(kind,
                                body["title"]?.GetValue<string>() ?? agent, msg, project, agent));
                        }
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("claude bridge: " + ex.GetType().Name + ": " + ex.Message);
        }

        // Always answer 200; an empty body means no opinion.
        try
        {
            // An empty response still goes out as valid 200 with Content-Length 0.
            var bytes = Encoding.UTF8.GetBytes(response);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
        catch { }
    }

    private static string Describe(string? tool, JsonNode? input)
    {
        if (input is not JsonObject o) return "";
        // This returns null for a missing key or a non-string value, so numbers and objects fall
        // through to the next choice.
        string? s(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

        // PowerShell + Bash: same input.command field, different grammar — label as-is, no translation.
        var primary = tool switch
        {
            "Bash" or "PowerShell" or "apply_patch" or "shell" => s("command"),
            "Edit" or "Read" or "Write" => s("file_path"),
            "NotebookEdit" => s("notebook_path"),
            "WebFetch" => s("url"),
            "WebSearch" => s("query"),
            _ => null
        } ?? o.ToJsonString(new JsonSerializerOptions { WriteIndented = false });

        var desc = s("description");
        // Example: description "List files" with command "ls" gives "List files\nls". A
        // description equal to the primary value is not repeated.
        var text = string.IsNullOrWhiteSpace(desc) || desc == primary ? primary : desc + "\n" + primary;
        // The result is capped at 600 characters plus an ellipsis.
        return text.Length > 600 ? text[..600] + "…" : text;
    }
}
