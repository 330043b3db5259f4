using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace DynamicIsland.Services;

/// <summary>
/// What you picked, saved to %AppData%\DynamicIsland\settings.json.
/// Read once at startup, rewritten whenever something changes. Small enough that loading
/// is immediate and no user notices; if the file is missing or broken you get the defaults.
/// </summary>
public sealed class Settings
{
    /// <summary>True when there was no settings file yet — i.e. the first time the app ran.</summary>
    public static bool FirstRun { get; private set; }

    /// <summary>
    /// Load runs once, on the first read of Current, and every later read gets that same instance.
    /// The default Lazy mode also keeps two threads from both running Load.
    /// </summary>
    static readonly Lazy<Settings> _current = new(Load);
    public static Settings Current => _current.Value;

    /// <summary>
    /// This has to be set before Current is first read, because Load reads the path only once.
    /// Write uses it again on every save, so changing it later moves where saves go.
    /// </summary>
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DynamicIsland", "settings.json");

    static readonly object WriteLock = new();

    /// <summary>
    /// Any file whose Version is below this gets the reset in Load. Raising it to 4 resets
    /// GlassOpacity and LiquidWaves once more for every file saved at 3.
    /// </summary>
    const int CurrentVersion = 3;

    /// <summary>
    /// The timer is created on the first SaveSoon and reused after that. Its callback runs on a
    /// pool thread, not the UI thread.
    /// </summary>
    System.Threading.Timer? _saveSoon;
    /// <summary>
    /// 1 means a debounced save is owed and 0 means nothing is owed. Save, Flush and SaveSoonNow
    /// each clear it with Interlocked.Exchange, so only one of them writes a given batch of
    /// changes.
    /// </summary>
    int _saveSoonPending;

    public string? City { get; set; }
    // Where the island sits. Null = roughly centred on its own width; saved after
    // the user has dragged it somewhere. The island is wider than the pill and grows
    // downwards, so the actual top-left is worked out at place-time — this is centre + top.
    public double? CenterX { get; set; }
    public double? Top { get; set; }
    public bool Hidden { get; set; }         // did they let the island hide itself while idle?
    public bool DarkTheme { get; set; }
    public string IslandColor { get; set; } = "";   // empty = automatic (black in dark mode, white in light)
    public string AccentColor { get; set; } = "";   // empty = the theme's default accent
    public string ThemeId { get; set; } = "";       // empty = the stock theme: an empty finish and empty accent
    public string Scene { get; set; } = "dark";     // "bright" · "dark" · "photo"
    public bool IslandPhoto { get; set; }           // paint the island inside with the photo
    public double GlassOpacity { get; set; } = 1;   // only the frosted look is see-through
    public bool LiquidWaves { get; set; }           // fun mode: the Liquid plate heaves like water
    public int LiquidStrength { get; set; } = 3;    // how high the heave runs, 1 (lazy slosh) … 5 (sloshing over)
    public string Character { get; set; } = "orb";
    public bool Reactive { get; set; }
    public bool MusicWaves { get; set; }            // the character's band beats with the audio the laptop is playing
    public bool ClaudeGlow { get; set; } = true;    // the spark's colour follows Claude's mood while it works
    public bool HandDrawn { get; set; }             // hand-drawn fun mode: the whole island goes ink-and-paper
    public bool Glass { get; set; }                  // material fun mode: see-through dark-or-milky glass
    public bool ShowCapsLock { get; set; } = true;  // show an A pill while Caps Lock is on
    public bool ShowLevels { get; set; }            // draw the volume · brightness · battery bars
    public bool ShowProgress { get; set; } = true;  // thin timeline along the bottom of the island while a song's playing
    public bool FollowMonitor { get; set; } = true; // jump to whichever screen you're looking at
    public int PillExtra { get; set; }              // how wide the resting pill runs, 0 (just the name) … 3 (the phase of the moon along with it)
    public string PillClock { get; set; } = "";     // "" = off · "clock" · "pomodoro" · "timer" · "stopwatch" · "countdown" — a clock on the resting pill, so the time's there without opening anything
    public string PillRight { get; set; } = "";     // what sits on the pill's right: "" = the moon · "pause" · "switch" · "knob"
    public List<string>? TabOrder { get; set; }      // your order for the music · apps · weather · photos (open tabs lead, so a call still opens on the call)
    public List<string>? HiddenTabs { get; set; }    // tabs you've tucked away
    public int Roundness { get; set; } = 100;       // corner roundness, 0 = square … 100 = full capsule
    public int IdleOpacity { get; set; } = 100;     // 20-100: how transparent it is while idle
    public bool ShowShadow { get; set; }            // drop shadow under the pill
    public bool MenuButton { get; set; } = true;   // click-for-a-menu button on the expanded panel
    public string Font { get; set; } = "";           // font family, empty = default
    public bool Clock12 { get; set; }                // 12-hour clock, otherwise 24
    public bool ClockSeconds { get; set; }           // clock on the pill shows seconds too
    public int HoverDelay { get; set; } = 200;       // ms before it opens on hover · 0 off
    public bool ThinLineIdle { get; set; }           // idle pill collapses to a tiny sliver across the top of the screen
    public int ThinLineAfterSec { get; set; }        // seconds idle before the sliver replaces the pill; 0 = immediately
    public bool MagicShake { get; set; }             // shake the mouse to bring the pill back from the thin line (macOS-style locate-the-cursor)
    public bool QuietFeed { get; set; }              // system toasts don't drop their tile in
    public bool Sounds { get; set; } = true;         // the tiny sounds · music play/pause etc.
    public bool Onboarded { get; set; }              // first-run tip shown
    public string? SeenVersion { get; set; }         // the last version whose changelog the user saw — drives the "what's new" tile
    public List<CustomTheme>? CustomThemes { get; set; } // colour themes the user saved
    public bool ChatLarge { get; set; }              // big-chat toggle
    public bool DiscordSidePill { get; set; } = true; // call pill + Discord Call tab
    public bool ShowDiscordCall { get; set; } = false; // Show Discord Call tab when no call is active
    public bool SmartIsland { get; set; }            // Smart Island: always-on-top Control Center shortcuts
    /// <summary>Apps → tabs habit memory: {appIdOrSource → [tabIndex,...] by frequency}.</summary>
    public Dictionary<string, int[]>? TabHabits { get; set; }
    public bool? CaptureHidden { get; set; }          // null = legacy behavior (show during capture); false = hide pill during capture
    public bool ShowKeyboardLayout { get; set; } = true; // quick layout switch in the island while it's open
    public bool LockPosition { get; set; }                 // keep the island where it is
    public int IslandScale { get; set; } = 100;              // whole island at 100/125/150/200 %
    public List<string>? HideInApps { get; set; }            // exe names the island gets out of the way for, fullscreen or not
    public string OpenHotkey { get; set; } = "Ctrl+Alt+L";     // reopen the island after you've closed it
    public string CommandHotkey { get; set; } = "";              // one key combo, anywhere in Windows: "" = nothing
    public bool ScreenshotQuick { get; set; }                    // a right-click on Capture skips straight to a full-screen shot — instead of opening the every-time sheet
    public bool ScreenshotReveal { get; set; } = true;           // … and shows the island in the shot
    public List<string>? LikedTracks { get; set; }
    public Dictionary<string, string>? LikedFrom { get; set; }   // track name → where you liked it from: "radio" or "deezer" (lowercase name)
    public bool? LiteGraphics { get; set; }            // null = follow the machine: on it unless it has graphics to spare
    public int GlassTint { get; set; }                 // 0 thin → 100 frosty
    public int LiquidTint { get; set; }                // 0 nearly see-through → 100 a heavier cast
    public int ClearTint { get; set; }                 // 0 clearer → 100 clouded
    public int MatteTint { get; set; }                 // 0 dimmer → 100 brighter matte
    public bool BottomFade { get; set; } = true;       // fun mode: the island's bottom edge fades to nothing
    public string Aura { get; set; } = "Off";          // the colour band around the island's edge — "Off" or a live theme's name, so an aura picks its own colours
    public bool Bouncy { get; set; } = true;           // spring (overshoot) animations, vs flat-out smooth
    public bool FastAnimations { get; set; } = true;   // transitions at the snappy pace vs. the default pace — "Fast animations" switch (on by default)
    public string TabIcons { get; set; } = "";         // island tab icon/plugin folder · empty = built-in icons
    public int Version { get; set; }                 // bumped when a stored default changes, so old settings.json get it
    public bool GameStats { get; set; } = true;       // K/D/A + live-match pill
    public bool GameStatsOnlyListed { get; set; }     // false = natural tracking + manual pins; true = only GameStatsApps
    /// <summary>The game exes a "Pin this game" line remembers (by file name, e.g. valorant.exe).
    /// In "only my list" mode these are the only games tracked.</summary>
    public List<string>? GameStatsApps { get; set; }
    public bool Karaoke { get; set; }                 // word-by-word sync lane under the big lyrics card
    public bool MirrorNotifications { get; set; } = true; // system toasts appear as notification cards next to the island
    public bool MirrorAllApps { get; set; }                // false: mirror only carefully selected phone + dev apps
    public string? CalendarIcs { get; set; }               // an .ics feed the island tails for meetings
    public List<string>? Shelf { get; set; }               // files/links/snippets stashed for later — survives restarts
    public List<Reminder>? Reminders { get; set; }         // "at 5 pm, render" — fires a card + sound once when the time comes
    public bool PomodoroFocus { get; set; }                // while a focus session runs: whole-screen blackout, opt-in
    public int PomodoroWorkMin { get; set; } = 25;
    public int PomodoroBreakMin { get; set; } = 5;
    public int PomodoroLongMin { get; set; } = 15;
    public DateTime PomodoroCountedOn { get; set; }                // which day the count refers to, so it resets at midnight
    public int PomodoroDone { get; set; }                          // sessions today
    public List<Alarm>? Alarms { get; set; }                       // "weekdays 07:30 · sunrise" — fires once per day per alarm
    public string ClockFace { get; set; } = "circle"; // what the clock tab and the clock-on-the-pill show: "circle" · "digits" · "colon"
    public string ClockTab { get; set; } = "";        // which clock the clock card shows — ""/"default" = the built-in one
    public bool ClockSweep { get; set; } = true;      // circle clock: the thin arc that grows around it as each minute passes
    public bool WidgetsOnTop { get; set; }                 // keep the desktop widgets floating above every app
    public bool WidgetsPaused { get; set; }                // hide them all for now, without forgetting what you pinned (the pill's right-click toggle)
    public bool WeatherAtmosphere { get; set; }            // while weather's on, the whole screen gets a subtle scene — rain, snow, a sunlit wash. Off by default
    public DateTime? StickyNote { get; set; }                // which sticky the desktop pill shows — null means the newest one
    public string PhotoMode { get; set; } = "Off";         // photo background: "Off", "Default" (the bundled wallpaper) or "File"
    public string PhotoFolder { get; set; } = "";          // quick-pick folder — newest file wins
    public string PhotoFile { get; set; } = "";            // your own wallpaper — an image file to stick to
    public int PhotoIntervalMin { get; set; } = 15;        // folder mode: how often to take the newest file
    public bool PhotoShuffle { get; set; } = true;         // on: the island picks the photo for you; off: exactly what's in PhotoFile
    public bool PhotoSubfolders { get; set; }                   // shuffle picks from every folder and subfolder under the one you choose, instead of that one folder's images alone
    public bool PhotoKenBurns { get; set; } = true;        // photo field: the photo drifts and gently zooms
    public Dictionary<string, double[]>? PhotoFocus { get; set; } // per-photo anchor, keyed by path → [x, y] 0–100 · where the crop holds
    public string RestoreToasts { get; set; } = "";          // reminders the island should re-fire on its next run, consumed on the next load
    public bool HideInFullscreen { get; set; } = true;     // hide the island for any fullscreen window — off keeps it visible over games and videos
    public bool Docked { get; set; } = true;               // the island pins to the top of the screen — straight corners, edge to edge (off = the floating, rounded island)
    public bool ExpandOnHover { get; set; }                // the pill grows to the full island when the cursor enters — reverts on leave
    public bool YieldToCursor { get; set; }                // hover away to set your own thing on the idle pill: music yields to a timer, apps settle for the clock
    public bool PlacePerApp { get; set; }                  // the idle pill stays where you left it, one place per app. Off = one place wherever you are
    public Dictionary<string, double[]>? AppPlaces { get; set; } // per-app centre-X per monitor
    public bool HomeActions { get; set; } = true;          // Control Center home cells: Screenshot / Clipboard / Timer / History (or your presets)
    public bool HomeMusic { get; set; } = true;            // Apple-Music-style transport row
    public bool HomeWeather { get; set; } = true;          // read-only temp + chips on home
    public List<string>? Actions { get; set; }             // ordered home-cell blocks (sliders, tile grid, clock, calendar, media, power, lists)
    public string Command { get; set; } = "";              // self-set secret for the phone remote. Empty = /cmd refuses to act
    public string TranslateTo { get; set; } = "";          // target language for highlight→translate · empty = OS display language
    /// <summary>
    /// This is computed and never stored, so the file only holds TranslateTo. An empty or
    /// whitespace value means Loc.Lang decides.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TranslateTarget => string.IsNullOrWhiteSpace(TranslateTo) ? Loc.Lang : TranslateTo;
    public string Language { get; set; } = "";             // forced UI language: "" = follow Windows, else a code like "en" / "pt-BR"
    public bool AutoUpdateCheck { get; set; } = true;      // background "is there a new island?" probe — Changelog tab checks manually too
    public List<string> DockApps { get; set; } = new();     // apps pinned to the launcher tab
    public bool HomeApps { get; set; } = true;              // show the pinned apps under home's weather + actions
    /// <summary>Clean desktop mode.</summary>
    public bool CleanDesktop { get; set; }
    public bool TaskbarWasAutoHide { get; set; }     // CleanDesktop had to switch the taskbar to auto-hide — so leaving clean mode can put it back the way it was
    public bool IconsWereVisible { get; set; }       // …and hid the desktop icons, which Windows keeps in the shell's own preference rather than in the app's
    public bool RecordSystemAudio { get; set; }      // did they want the other side of the conversation on the recording?
    public bool RecordMicrophone { get; set; }       // record the microphone too
    public string MusicSource { get; set; } = "off";           // classic music source: off / radio / deezer / topsongs / spotify / folder / system
    public string? MusicFolder { get; set; }                   // folder music source: where the files are
    public List<RadioDirectory.Station>? RadioLiked { get; set; }   // stations you keep — heart one in the directory and it shows up at the top of the radio list
    public string ChatProvider { get; set; } = "claude";                 // shown in the chat header
    public DateTime? ClaudeLastEvent { get; set; }                       // last tool-hook event from Claude — Settings shows "connected" from this, no process scan needed
    public DateTime? CodexLastEvent { get; set; }                        // last tool-hook event from Codex CLI — same thing
    /// <summary>The Gemini Developer API key for the "hear the reply in a Gemini voice" switch. The setting holds
    /// ciphertext rather than the key itself — Windows' per-user seal, so other accounts on the machine can't read it
    /// and plaintext isn't written to the file at all. Code that needs the key reads this property;
    /// <see cref="GeminiVoiceApiKeySealed"/> is only what the serializer and migration use —
    /// they just move ciphertext around.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string GeminiVoiceApiKey
    {
        get => _geminiKey;
        set
        {
            // A null key is stored as "", which keeps the "" means no key rule true for Seal and
            // for the getter.
            value ??= "";
            // Setting the same key again does nothing. The stored ciphertext is not rebuilt, so a
            // save leaves that field alone.
            if (value == _geminiKey) return;
            _geminiKey = value;
            // The sealed form is what reaches the file. Setting an empty key makes the sealed form
            // "" as well.
            _geminiKeySealed = Seal(value);
            Log.Hide(value);
        }
    }
    string _geminiKey = "";
    string? _geminiKeySealed;

    public string? GeminiVoiceApiKeySealed
    {
        get => _geminiKeySealed;
        set
        {
            // The deserializer and migration write here. A null value becomes "" so that Unseal
            // always gets a string.
            _geminiKeySealed = value ?? "";
            // If the ciphertext can't be opened, the key reads as "" while _geminiKeySealed keeps
            // the ciphertext unchanged. The next save then writes the same sealed text back
            // instead of dropping it.
            _geminiKey = Unseal(_geminiKeySealed);
            Log.Hide(_geminiKey);
        }
    }
    // "" stays ""; anything else goes through the user's own seal. If the seal can't be opened
    // (machine changed under the file, the file was moved between accounts) the key is simply
    // gone and the feature degrades with its existing "no key" message instead of the app
    // failing to start.
    static string Seal(string text) => text.Length == 0 ? ""
        : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(text), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    /// <summary>
    /// Both bad base64 and a failed unprotect land in the catch. Only the exception type is logged,
    /// never any of the text.
    /// </summary>
    static string Unseal(string sealedText)
    {
        if (sealedText.Length == 0) return "";
        try { return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(sealedText), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
        catch (Exception ex) { Log.Write("settings: the Gemini key can't be decrypted (" + ex.GetType().Name + ")"); return ""; }
    }

    public List<string>? DesktopWidgets { get; set; }     // which desktop widgets are pinned: "clock" · "photo" · "weather" · "todo" · "sticky" · "water" · "countdown" · world-clock city names
    public Dictionary<string, double[]>? WidgetPlaces { get; set; } // per-widget [relative x, y] — remembered from your last drag, so pinning is always "back where you left it"
    public string? WidgetTheme { get; set; }              // frosted glass (default) or one of the available widget theme ids
    public Dictionary<string, string>? WidgetThemeOf { get; set; } // per-widget theme id (clock · weather · todo · sticky · water · countdown); missing = WidgetTheme
    public bool WidgetLiveGlass { get; set; } = true;     // desktop widgets blur what's behind them, like the island
    public bool WidgetsHidden { get; set; }                // hide the desktop widgets
    public List<WidgetTodo>? WidgetTodos { get; set; }    // the desktop to-do list
    public string? WaterDay { get; set; }                 // which day WaterCount refers to — changes at midnight, so each day starts again
    public int WaterCount { get; set; }
    public int WaterGoal { get; set; } = 8;               // glasses a day — yours
    public string CountdownTitle { get; set; } = "";    // the countdown widget
    public DateTime? CountdownDate { get; set; }
    public Dictionary<string, string>? WidgetSizeOf { get; set; }  // per chip: compact / full
    public Dictionary<string, string>? WidgetAccentOf { get; set; } // per chip: nine semantic colours — see WidgetAccents.cs
    public Dictionary<string, double>? WidgetGlassOf { get; set; }  // per chip: clear ↔ bold — empty = the global bold dial
    public bool WidgetTipShown { get; set; }              // the one-time "right-click the desktop" nudge
    public double GlassRefraction { get; set; }           // Widget/island material: 0 = flat blur · 1 = full curving bend at the edge
    public double GlassBlur { get; set; }                 // Widget/island material: 0 = clear · 1 = heavy blur
    public string? WidgetGrid { get; set; }               // corner-snap grid size
    public string? MusicViz { get; set; }                 // the music visualizer style
    public int LyricsOffsetMs { get; set; }               // synced lyrics feel early (+) or late (−) vs the real clock by this many milliseconds
    public double[]? EqGains { get; set; }                // custom EQ slider gains in dB, one per band — used when EqPreset is "Custom"
    public bool EqBypass { get; set; } = true;            // the experimental parametric EQ + normalizer chain is off by default: stock islands don't touch the signal
    public string EqPreset { get; set; } = "Flat";        // last applied preset name — the EQ pill shows it
    public Dictionary<string, double[]>? EqCustom { get; set; } // named user curves, one gain per band
    public int WidgetGridVersion { get; set; }            // which "Reset widget layout" last ran — bumping it re-runs the reset for anyone who pressed it before a widget existed
    public Dictionary<string, Dictionary<string, double[]>>? WidgetLayouts { get; set; } // work / home / custom positions, keyed by widget id — see Widget.LayoutContext
    public List<string>? WorldCities { get; set; }        // every town and city the world clock tab holds — the first is where you live
    public string GeminiVoice { get; set; } = "Kore";       // Gemini Live voice, used by the "hear the reply in a Gemini voice" switch
    public int GeminiVoiceVolume { get; set; }

    /// <summary>
    /// This is static and only ever switched on, by EnterSafeMode. Nothing here sets it back during
    /// the run.
    /// </summary>
    public static bool Safe { get; private set; }
    /// <summary>
    /// This is filled only by EnterSafeMode, and Snapshot reads it on every save. Keys are JSON
    /// property names and values are node copies, not live objects.
    /// </summary>
    Dictionary<string, (JsonNode? mine, JsonNode? fresh)>? _safeSwaps;   // what safe mode switched off this run: the file's value and the safe one

    public void EnterSafeMode()
    {
        Safe = true;
        // The "before" picture has to be taken ahead of any of the changes below, or the diff
        // finds nothing to put back.
        var mine = JsonSerializer.SerializeToNode(this) as JsonObject;
        ShowLevels = false; ShowProgress = false; FollowMonitor = false; Karaoke = false;
        PillExtra = 0; Roundness = 100; IdleOpacity = 100; Font = "";
        // This clears GeminiVoiceApiKeySealed to "" too. The diff then records the file's
        // ciphertext as "mine", and Snapshot writes it back on save as long as the key hasn't been
        // set again this run.
        GeminiVoiceApiKey = "";   // this run only — the file keeps its sealed copy
        Onboarded = true;         // no first-run tip while safe mode is up
        // Marking the running version as seen keeps the "what's new" tile from appearing during a
        // safe start.
        SeenVersion = Updater.Current.ToString(3);
        var fresh = JsonSerializer.SerializeToNode(this) as JsonObject;
        _safeSwaps = new();
        // If either side didn't serialize as an object, the swap list stays empty, so saves write
        // the in-memory values as they are.
        if (mine is null || fresh is null) return;
        foreach (var (key, node) in fresh)
            if (!JsonNode.DeepEquals(mine[key], node)) _safeSwaps[key] = (mine[key]?.DeepClone(), node?.DeepClone());
        Log.Write(_safeSwaps.Count == 0 ? "safe mode: nothing to switch off" : "safe mode: off for this run: " + string.Join(", ", _safeSwaps.Keys));
    }

    /// <summary>While set, Save goes nowhere.</summary>
    public static bool ReadOnly { get; set; }

    public void Save()
    {
        // A due SaveSoon gets merged into this one rather than left to write the same file again later.
        Interlocked.Exchange(ref _saveSoonPending, 0);
        // Stopping the timer means a due SaveSoon won't fire a second write after this one.
        _saveSoon?.Change(Timeout.Infinite, Timeout.Infinite);
        if (ReadOnly) return;
        // Snapshot reads the live object, so Save is meant to be called from the UI thread, which
        // owns the object.
        Write(Snapshot());
    }

    /// <summary>A save asked for during drags and slider moves: writes once, 500 ms after the
    /// last of them. Must be on the UI thread — it pokes <see cref="_saveSoon"/> directly, and
    /// every caller already is.</summary>
    public void SaveSoon()
    {
        if (ReadOnly) return;
        Interlocked.Exchange(ref _saveSoonPending, 1);
        // The timer is built with no due time, so it only fires once Change arms it.
        _saveSoon ??= new System.Threading.Timer(_ => SaveSoonNow());
        // Each call pushes the deadline back. Calls at 0, 200 and 400 ms produce one write at
        // about 900 ms.
        _saveSoon.Change(500, Timeout.Infinite);
    }

    /// <summary>Writes a pending save right now, so nothing changed in the last half-second is lost.</summary>
    public void Flush()
    {
        // This writes only if a SaveSoon is still owed. A Save that already ran leaves the flag at
        // 0, so Flush does nothing.
        if (Interlocked.Exchange(ref _saveSoonPending, 0) == 1) Save();
    }

    void SaveSoonNow()
    {
        // This runs on the Timer's pool thread. A 0 here means Save or Flush already took this
        // batch.
        if (Interlocked.Exchange(ref _saveSoonPending, 0) == 0) return;   // a Save beat us to it
        // The settings object has one owner — the UI thread — and the autosave comes off the
        // Timer's pool thread, so the snapshot is taken on the UI thread to keep from walking
        // the collections while the UI is still writing to them.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        string? json = null;
        // With no WPF Application, for example when Settings is used on its own, the snapshot is
        // taken right here. Invoke blocks this pool thread until the UI thread has built the JSON.
        try { json = dispatcher is null || dispatcher.CheckAccess() ? Snapshot() : dispatcher.Invoke(Snapshot); }
        catch (Exception ex) { Log.Write("settings: save soon: " + ex.GetType().Name); }
        // If the snapshot failed, the pending batch is gone, because the flag was cleared above.
        // The file keeps its previous contents.
        if (json is not null) Write(json);
    }

    internal static Settings Load()
    {
        Settings data;
        // First-run status depends only on whether the file exists. A file that exists but can't
        // be read still counts as not first run.
        var fileExisted = File.Exists(FilePath);
        FirstRun = !fileExisted;
        string? legacyGeminiVoiceKey = null;
        try
        {
            if (fileExisted)
            {
                var text = File.ReadAllText(FilePath);
                // A file that contains only JSON null gives defaults, the same as an unreadable
                // one.
                data = JsonSerializer.Deserialize<Settings>(text) ?? new();
                // GeminiVoiceApiKey is JsonIgnore, so the deserializer skips a plain key left in
                // an old file. It is read from the raw tree instead. A value that isn't a string
                // throws here, and the catch below replaces all of data with defaults.
                legacyGeminiVoiceKey = (JsonNode.Parse(text) as JsonObject)?["GeminiVoiceApiKey"]?.GetValue<string>();
            }
            else data = new();
        }
        catch (Exception ex)
        {
            Log.Write("settings: unreadable, starting fresh (" + ex.GetType().Name + ")");
            data = new();
        }

        // An older file with the key in plain text: the seal takes it over, and saving
        // straight away leaves the plain copy out of settings.json.
        if (!string.IsNullOrEmpty(legacyGeminiVoiceKey))
        {
            // When the file already holds a sealed key, that one wins and the plain copy is only
            // dropped.
            if (data.GeminiVoiceApiKey.Length == 0) data.GeminiVoiceApiKey = legacyGeminiVoiceKey;
            // The plain key goes because the serializer never writes the JsonIgnore property. This
            // save runs before the Onboarded and Version changes below, so those reach the file
            // only on a later save.
            data.Save();
        }

        // An existing file means the user has been greeted already.
        if (fileExisted) data.Onboarded = true;
        // Older files: the glass opacity and waves go back to the current defaults.
        if (data.Version < CurrentVersion)
        {
            // A missing Version deserializes as 0, which puts every file written before the field
            // existed through this reset.
            data.GlassOpacity = 1;
            data.LiquidWaves = false;
            data.Version = CurrentVersion;
        }
        return data;
    }

    /// <summary>The settings as JSON, with whatever safe mode switched off and is still untouched
    /// put back to the file's own value.</summary>
    string Snapshot()
    {
        // This serializes the live object, so it must run on the thread that owns it. SaveSoonNow
        // makes sure of that.
        var node = JsonSerializer.SerializeToNode(this) as JsonObject ?? new JsonObject();
        foreach (var swap in _safeSwaps ?? new())
            if (JsonNode.DeepEquals(node[swap.Key], swap.Value.fresh))
                // Untouched this run — keep the file's own answer.
                node[swap.Key] = swap.Value.mine?.DeepClone();
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    static void Write(string json)
    {
        // Save on the UI thread and SaveSoonNow on a pool thread can both get here. The lock keeps
        // them from sharing the one .tmp file.
        lock (WriteLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The temp file sits next to the target, so the move is a rename on the same
                // volume. A crash while writing leaves the old settings.json whole.
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                // A failed write only logs. The in-memory settings stay as they are, and the next
                // save tries again.
                Log.Write("settings: not saved (" + ex.GetType().Name + ")");
            }
        }
    }
}
