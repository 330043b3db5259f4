using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DynamicIsland.Services;

public static class ClaudeHooks
{
    private static readonly string[] Events = ["PermissionRequest", "Notification", "Stop", "PostToolUse"];
    private const string PlanTools = "TaskCreate|TaskUpdate|TodoWrite";
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
    /// <summary>
    /// The script lives in the same folder as the bridge token.
    /// </summary>
    internal static string ScriptPath => Path.Combine(Path.GetDirectoryName(ClaudeBridge.TokenPath)!, Marker);
    private const string Marker = "claude-hook.ps1";

    // Unpackaged builds running as the app's own exe point the hook at its `--hook` mode.
    // Packaged (MSIX) and dev builds use the copied PowerShell script instead.
    private static bool UseExe => !AppPackage.IsPackaged
        && Environment.ProcessPath is { } p
        && (p.EndsWith("DynamicIsland.exe", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith("Pineapple.exe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// In script mode, HookCommand("Stop", true) ends with `claude-hook.ps1" Stop codex`. In exe
    /// mode it ends with `--hook Stop --src codex`.
    /// </summary>
    internal static string HookCommand(string evt, bool codex = false) => UseExe
        // `--src codex` tells the bridge which agent sent the beat.
        ? $"\"{Environment.ProcessPath}\" --hook {evt}{(codex ? " --src codex" : "")}"
        : $"powershell -NoProfile -ExecutionPolicy Bypass -File \"{ScriptPath}\" {evt}{(codex ? " codex" : "")}";

    /// <summary>True for a hook entry that runs our script or our C# subcommand (`Pineapple.exe --hook <Event>`).</summary>
    internal static bool IsOurs(string? text)
        => text is not null && (text.Contains(Marker, StringComparison.OrdinalIgnoreCase)
                                || ((text.Contains("DynamicIsland.exe", StringComparison.OrdinalIgnoreCase)
                                     || text.Contains("Pineapple.exe", StringComparison.OrdinalIgnoreCase))
                                    && text.Contains("--hook", StringComparison.Ordinal)));

    public static bool IsInstalled
    {
        get
        {
            // This is a substring scan over the whole file, so any text matching IsOurs counts as
            // installed.
            try { return File.Exists(SettingsPath) && IsOurs(File.ReadAllText(SettingsPath)); }
            catch { return false; }
        }
    }

    /// <summary>Keep the copied script aligned with the shipped asset and the hook commands with the running mode.</summary>
    public static void RefreshScript()
    {
        var installed = IsInstalled;
        var codexInstalled = CodexHooks.IsInstalled;
        // If neither agent has our hooks, nothing is copied or rewritten.
        if (!installed && !codexInstalled) return;
        try
        {
            if (!UseExe)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ScriptPath)!);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", Marker), ScriptPath, overwrite: true);
            }
            // The entries are rewritten when the installed Stop command no longer matches this
            // run's mode or path, or when the PostToolUse plan hook is gone.
            if (installed && !(InstalledCommand("Stop") == HookCommand("Stop") && HasPlanHook()))
            {
                Install();  // writes the current command back into settings.json
                Log.Write("claude hooks: now " + HookCommand("<event>"));
            }
            if (codexInstalled && CodexHooks.InstalledCommand() != HookCommand("Stop", true))
            {
                CodexHooks.Install();
                Log.Write("codex hooks: now " + HookCommand("<event>", true));
            }
        }
        catch (Exception ex) { Log.Write("claude hooks: refresh failed: " + ex.Message); }
    }

    public static void Install()
    {
        if (!UseExe)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ScriptPath)!);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", Marker), ScriptPath, overwrite: true);
        }

        var root = Load();

        // A missing or non-object "hooks" value is replaced by an empty object. Non-array event
        // lists are replaced the same way.
        var hooks = root["hooks"] as JsonObject ?? [];
        root["hooks"] = hooks;

        foreach (var evt in Events)
        {
            var list = hooks[evt] as JsonArray ?? [];
            hooks[evt] = list;
            // Our old entries are removed before the new one is appended, so repeated installs
            // never stack duplicates, even across exe and script modes.
            RemoveOurs(list);

            var handler = new JsonObject
            {
                ["type"] = "command",
                ["command"] = HookCommand(evt),
                ["timeout"] = evt == "PermissionRequest" ? 120 : 10,
            };
            // Plan sync is fire-and-forget, so only the PostToolUse hook is async.
            var entry = new JsonObject();
            if (evt == "PostToolUse")
            {
                // The matcher is a pipe-separated alternation of tool names.
                entry["matcher"] = PlanTools;  // plan sync only: every other tool call skips the hook
                handler["async"] = true;
            }
            entry["hooks"] = new JsonArray { handler };
            list.Add(entry);
        }

        Save(root);
    }

    /// <summary>The `command` Claude has installed, whichever wrapper carried it.</summary>
    public static string? InstalledCommand(string evt)
        => OurCommand((Load()["hooks"]?[evt] as JsonArray), "command");

    /// <summary>First hook in an event's matcher list that is ours, by a given key ("command" for reads, "shell" for the Codex writer).</summary>
    internal static string? OurCommand(JsonArray? list, string key)
        => list?.SelectMany(e => e?["hooks"] as JsonArray ?? [])
                .Select(h => h?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                .FirstOrDefault(IsOurs);

    /// <summary>Locate Git for Windows' MINGW64 bash — the same env Claude Code itself shells out with. Deliberately NOT WSL:
    /// `bash.exe` in PATH is often System32\bash.exe, i.e. the WSL stub.</summary>
    internal static string? GitBash()
    {
        var env = Environment.GetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
        // A PATH entry holding git.exe, such as "C:\Program Files\Git\cmd", maps to "C:\Program
        // Files\Git\bin\bash.exe".
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try { if (File.Exists(Path.Combine(dir, "git.exe"))) { var cand = Path.GetFullPath(Path.Combine(dir, "..", "bin", "bash.exe")); if (File.Exists(cand)) return cand; } }
            catch (ArgumentException) { } // a PATH entry with illegal chars (rare, but a hook must not crash the doctor over it)
        }
        foreach (var fixedRoot in (Environment.SpecialFolder[])[Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData])
        {
            // Path.Combine skips the empty segment, giving <ProgramFiles>\Git\bin\bash.exe or
            // <LocalAppData>\Programs\Git\bin\bash.exe.
            var p = Path.Combine(Environment.GetFolderPath(fixedRoot), fixedRoot == Environment.SpecialFolder.LocalApplicationData ? "Programs" : "",
                                 "Git", "bin", "bash.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>Feed the probe JSON on stdin and hand back the exit code and stderr. stdout+stderr are
    /// drained concurrently with the write so the child cannot block on a full pipe.
    /// <paramref name="gitBash"/> runs the command under Git for Windows' bash (see <see cref="GitBash"/>);
    /// the fallback when it is absent is <c>cmd.exe</c>.</summary>
    public static async Task<(int Exit, string Output, string Env)> RunAsync(string command, string input, bool gitBash)
    {
        var bash = gitBash ? GitBash() : null;
        var psi = new ProcessStartInfo
        {
            FileName = bash ?? "cmd.exe", // /d = no autorun, /s = quotes are literal, /c = die with the inner command
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList hands bash the command as one argument. The cmd branch splices it into a
        // raw quoted string instead.
        if (bash is not null) { psi.ArgumentList.Add("-c"); psi.ArgumentList.Add(command); }
        else psi.Arguments = "/d /s /c \"" + command + "\"";

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("no process");
        // Both readers start before stdin is written, so a child that fills a pipe before reading
        // its input cannot deadlock the write.
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEndAsync();
        await p.StandardInput.WriteAsync(input);
        p.StandardInput.Close();
        // The child gets 10 s. On timeout the whole tree is killed and the exit code is -1.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return (-1, "", bash is not null ? "Git Bash" : "cmd");
        }
        // stdout is drained but discarded. The Output field carries stderr.
        await stdout;
        var code = p.ExitCode;
        var err = (await stderr).Trim();
        return (code, err, bash is not null ? "Git Bash" : "cmd");
    }

    private static bool HasPlanHook()
    {
        try
        {
            var cur = (Load()["hooks"] as JsonObject)?["PostToolUse"]?.ToJsonString();
            return cur is not null && IsOurs(cur);
        }
        catch (Exception ex) { Log.Write("claude hooks: read: " + ex.Message); return true; } // don't PERMANENTLY disable refresh on a transient lock
    }

    public static void Uninstall()
    {
        // A missing file or a missing "hooks" object leaves settings untouched. Event lists and a
        // "hooks" object left empty are deleted.
        if (!File.Exists(SettingsPath)) return;
        var root = Load();
        if (root["hooks"] is not JsonObject hooks) return;
        foreach (var evt in Events)
        {
            if (hooks[evt] is not JsonArray list) continue;
            RemoveOurs(list);
            if (list.Count == 0) hooks.Remove(evt);
        }
        if (hooks.Count == 0) root.Remove("hooks");
        Save(root);
    }

    private static void RemoveOurs(JsonArray list)
    {
        // Removes whole entries that contain our hook; other hooks sharing such an entry go with it.
        for (int i = list.Count - 1; i >= 0; i--)
            if (IsOurs(list[i]?.ToJsonString())) list.RemoveAt(i);
    }

    private static JsonObject Load()
    {
        // A missing or blank file reads as an empty object. Comments and trailing commas are
        // accepted, and a non-object root throws.
        if (!File.Exists(SettingsPath)) return [];
        var text = File.ReadAllText(SettingsPath);
        if (string.IsNullOrWhiteSpace(text)) return [];
        var opts = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        return JsonNode.Parse(text, null, opts) as JsonObject
            ?? throw new InvalidDataException(Loc.T("settings.json не является JSON-объектом"));
    }

    private static void Save(JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // The backup is taken only once, before the first write. Later saves never overwrite it.
        var backup = SettingsPath + ".before-dynamic-island";
        if (File.Exists(SettingsPath) && !File.Exists(backup)) File.Copy(SettingsPath, backup);

        // Comments skipped by Load are not written back.
        File.WriteAllText(SettingsPath,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
