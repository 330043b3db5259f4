/*
 * Tracks the system's media sessions through the Windows media transport controls and exposes the
 * followed one as a snapshot plus playback commands. InitAsync must run first: it obtains the
 * session manager and attaches its current session. Attach swaps event subscriptions, clears the
 * cached fields, reads playback and timeline at once, then loads title, artist and artwork
 * asynchronously. Cached fields are guarded by _lock, and every update raises Changed outside that
 * lock. When no session is attached, PollLegacy falls back to a track from LegacyPlayers, and
 * play, skip and pause commands go there instead.
 */
using System.Windows.Media.Imaging;
using Windows.Media;
using Windows.Media.Control;

namespace DynamicIsland.Services;

public sealed class MediaService
{
    /// <summary>
    /// Guards the cached fields, which are written from session event handlers and async
    /// continuations and read by Current.
    /// </summary>
    private readonly object _lock = new();
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;
    /// <summary>
    /// Only consulted while _session is null; PollLegacy clears it as soon as a session is
    /// attached.
    /// </summary>
    private LegacyPlayers.Track? _legacy;
    private string _title = "", _artist = "", _source = "", _appId = "", _album = "";
    private BitmapImage? _art;
    private bool _playing;
    /// <summary>
    /// _position is the playback position measured at _positionAt; while playing, the live position
    /// is _position plus the time since _positionAt.
    /// </summary>
    private TimeSpan _position, _duration;
    private DateTimeOffset _positionAt;
    public event Action? Changed;
    /// <summary>
    /// App id of an explicit pick made through Choose; it stays until that app's session
    /// disappears.
    /// </summary>
    private string _chosen = ""; // empty = automatic selection

    // Reads every active SMTC session with pretty names — for the per-app picker.
    public IReadOnlyList<(string Id, string Name, bool Playing)> Sessions()
    {
        // Before InitAsync has completed there is no manager, so the picker gets an empty list.
        if (_manager == null) return [];
        try
        {
            return _manager.GetSessions()
                .Select(s =>
                {
                    // Sessions without an id become "", which PrettyAppName turns into an empty
                    // name.
                    var id = s.SourceAppUserModelId ?? "";
                    return (id, PrettyAppName(id), s.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
                })
                .ToList();
        }
        catch (Exception ex) { Log.Write("media sessions: " + ex.Message); return []; }
    }

    public void Choose(string appId)
    {
        // An id with no matching session is ignored and leaves any earlier pick in place.
        var s = _manager?.GetSessions().FirstOrDefault(x => x.SourceAppUserModelId == appId);
        if (s == null) return;
        _chosen = appId;
        Attach(s);
    }

    public void ChooseNext()
    {
        var all = Sessions();
        if (all.Count < 2) return;
        // FindIndex gives -1 when the current app is not listed, so (i + 1) selects the first
        // entry; with three sessions and the current one at index 2, (2 + 1) % 3 wraps to 0.
        var i = all.ToList().FindIndex(x => x.Id == _appId);
        Choose(all[(i + 1) % all.Count].Id);
    }

    public MediaSnapshot? Current
    {
        get
        {
            lock (_lock)
            {
                if (_session == null)
                {
                    var l = _legacy;
                    // The legacy snapshot carries no artwork and zero position and duration, and
                    // its source is the app string passed through Loc.T.
                    return l == null ? null
                        : new MediaSnapshot(l.Title, l.Artist, Loc.T(l.App), l.App, null,
                            l.Playing, TimeSpan.Zero, default, TimeSpan.Zero);
                }
                return new MediaSnapshot(_title, _artist, _source, _appId, _art, _playing,
                    _position, _positionAt, _duration) { Album = _album };
            }
        }
    }

    // Polled instead of trusting SMTC events for legacy apps
    public void PollLegacy()
    {
        // If the chosen session went away, fall back to automatic selection
        if (_chosen.Length > 0 && _manager != null)
        {
            try
            {
                var gone = !_manager.GetSessions().Any(x => x.SourceAppUserModelId == _chosen);
                if (gone) _chosen = "";
            }
            catch { _chosen = ""; }
        }
        // Re-attach whenever another session starts playing, even if an SMTC session already exists
        if (_manager != null && !_playing && _chosen.Length == 0)
        {
            try
            {
                // Runs only when nothing is playing and no pick is active, so a playing source is
                // never replaced here.
                var playing = _manager.GetSessions().FirstOrDefault(s =>
                    s.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
                if (playing != null && playing != _session) Attach(playing);
            }
            catch (Exception ex) { Log.Error("media: sessions", ex); }
        }

        // While a session is attached the legacy track is dropped without raising Changed.
        if (_session != null) { _legacy = null; return; }
        var t = LegacyPlayers.Detect();
        // Changed fires only when Detect returns a value different from the stored one, not on
        // every poll.
        if (t != _legacy) { _legacy = t; Changed?.Invoke(); }
    }

    public bool Ready => _manager != null;

    public async Task InitAsync()
    {
        _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        // The handler either ignores the new current session or attaches it, following the two
        // rules below in order.
        _manager.CurrentSessionChanged += (m, _) =>
        {
            var s = m.GetCurrentSession();
            // An explicit pick is sticky: ignore automatic switches to another app
            if (_chosen.Length > 0 && _session != null)
            {
                // A null current session is also ignored while a pick is active.
                if (s?.SourceAppUserModelId != _chosen) return;
            }
            // Don't switch away from an active source to a stopped one
            if (_playing && _session != null && s != null && s != _session
                    && s.GetPlaybackInfo().PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                return;
            // s may be null, which clears all cached state and lets PollLegacy take over with a
            // legacy player.
            Attach(s);
        };
        Attach(_manager.GetCurrentSession());
    }

    /// <summary>
    /// Fields are reset before reading the new session so the previous app's title and art never
    /// mix with it; the first Changed therefore carries an empty title until ReadPropertiesAsync
    /// completes.
    /// </summary>
    private void Attach(GlobalSystemMediaTransportControlsSession? session)
    {
        lock (_lock)
        {
            if (_session != null)
            {
                // Unsubscribing stops the detached session's events from touching shared state.
                _session.MediaPropertiesChanged -= OnPropertiesChanged;
                _session.PlaybackInfoChanged -= OnPlaybackChanged;
                _session.TimelinePropertiesChanged -= OnTimelineChanged;
            }
            _session = session;
            // Reset the previous session's state
            _title = _artist = _source = _appId = _album = "";
            _art = null; _playing = false;
            _position = _duration = TimeSpan.Zero; _positionAt = default;

            if (session != null)
            {
                session.MediaPropertiesChanged += OnPropertiesChanged;
                session.PlaybackInfoChanged += OnPlaybackChanged;
                session.TimelinePropertiesChanged += OnTimelineChanged;
                _appId = session.SourceAppUserModelId ?? "";
                _source = PrettyAppName(_appId);
                ReadPlayback(session);
                ReadTimeline(session);
            }
        }
        Changed?.Invoke();
        if (session != null) _ = ReadPropertiesAsync(session);
    }

    private void OnPropertiesChanged(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs e)
        => _ = ReadPropertiesAsync(s);

    private void OnPlaybackChanged(GlobalSystemMediaTransportControlsSession s, PlaybackInfoChangedEventArgs e)
    {
        // The equality check drops events still arriving from a session that has since been
        // detached.
        lock (_lock) { if (s == _session) ReadPlayback(s); }
        Changed?.Invoke();
    }

    private void OnTimelineChanged(GlobalSystemMediaTransportControlsSession s, TimelinePropertiesChangedEventArgs e)
    {
        lock (_lock) { if (s == _session) ReadTimeline(s); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Builds a one-line text dump of the raw timeline values, returning the error message instead
    /// if reading fails.
    /// </summary>
    public string RawTimeline()
    {
        var s = _session;
        if (s == null) return "no session";
        try
        {
            var t = s.GetTimelineProperties();
            return $"app={s.SourceAppUserModelId} pos={t.Position.TotalSeconds:0.000} " +
                   $"start={t.StartTime.TotalSeconds:0.0} updated={(DateTimeOffset.Now - t.LastUpdatedTime).TotalSeconds:0.000}s ago";
        }
        catch (Exception ex) { return ex.Message; }
    }

    public MediaPlaybackAutoRepeatMode? Repeat
    {
        // Reports null without a session even if a stale mode is still stored.
        get { lock (_lock) return _session == null ? null : _repeat; }
    }
    private MediaPlaybackAutoRepeatMode? _repeat;
    private bool _canRepeat;
    public bool CanRepeat { get { lock (_lock) return _session != null && _canRepeat; } }

    public async Task CycleRepeat()
    {
        try
        {
            var s = _session; if (s == null) return;
            // Cycles None to List to Track to None; a null mode also moves to List.
            var next = _repeat switch
            {
                MediaPlaybackAutoRepeatMode.Track => MediaPlaybackAutoRepeatMode.None,
                MediaPlaybackAutoRepeatMode.List => MediaPlaybackAutoRepeatMode.Track,
                _ => MediaPlaybackAutoRepeatMode.List,
            };
            if (await s.TryChangeAutoRepeatModeAsync(next))
            {
                // The stored mode changes only when the app accepts the request.
                lock (_lock) _repeat = next;
                Changed?.Invoke();
            }
        }
        catch (Exception ex) { Log.Write("media: repeat: " + ex.GetType().Name + ": " + ex.Message); }
    }

    private void ReadPlayback(GlobalSystemMediaTransportControlsSession s)
    {
        try
        {
            var wasPlaying = _playing;
            var info = s.GetPlaybackInfo();
            _repeat = info.AutoRepeatMode;
            _canRepeat = info.Controls.IsRepeatEnabled;
            _playing = info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            // On pause the elapsed time is folded in: 30 s stamped at 10:00:00 and paused at
            // 10:00:05 becomes 35 s stamped at 10:00:05.
            if (wasPlaying && !_playing && _positionAt != default)
            {
                var elapsed = DateTimeOffset.Now - _positionAt;
                _position += elapsed;
                _positionAt = DateTimeOffset.Now;
            }
            else if (!wasPlaying && _playing)
            {
                // On resume the clock restarts from the stored position.
                _positionAt = DateTimeOffset.Now;
            }
        }
        catch { }
    }

    private void ReadTimeline(GlobalSystemMediaTransportControlsSession s)
    {
        try
        {
            var t = s.GetTimelineProperties();
            _position = t.Position;
            // Duration is measured from StartTime, not from zero.
            _duration = t.EndTime - t.StartTime;
            // The app's own update time is used, so extrapolation starts from when the app
            // reported the position.
            _positionAt = t.LastUpdatedTime;
        }
        catch { }
    }

    private async Task ReadPropertiesAsync(GlobalSystemMediaTransportControlsSession s)
    {
        try
        {
            var props = await s.TryGetMediaPropertiesAsync();
            if (props == null) return;
            // Artwork is decoded before taking the lock so the lock is never held across an await.
            BitmapImage? art = props.Thumbnail != null
                ? await LoadArtAsync(props.Thumbnail) : null;
            lock (_lock)
            {
                // Discards results that arrived after another session was attached during the
                // awaits.
                if (s != _session) return;
                _title = props.Title ?? "";
                _artist = props.Artist ?? "";
                _album = props.AlbumTitle ?? "";
                _art = art;
            }
            Changed?.Invoke();
        }
        catch { }
    }

    private static async Task<BitmapImage?> LoadArtAsync(Windows.Storage.Streams.IRandomAccessStreamReference reference)
    {
        try
        {
            using var stream = await reference.OpenReadAsync();
            using var net = stream.AsStreamForRead();
            // Copying into memory lets the image be decoded after the source streams are disposed
            // at the end of this method.
            var ms = new MemoryStream();
            await net.CopyToAsync(ms);
            ms.Position = 0;

            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream is no longer read
            // afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;

            // Cap the decoded size so artwork stays sharp but cheap to decode.
            img.DecodePixelWidth = 400;

            img.StreamSource = ms;
            img.EndInit();
            // Freezing makes the image usable from threads other than the one that created it.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    public async Task TogglePlayPause()
    {
        try
        {
            // The bool returned by the Try call is not checked; the app's own events report the
            // new state.
            if (_session != null) await _session.TryTogglePlayPauseAsync();
            else if (_legacy != null) LegacyPlayers.PlayPause(_legacy);
        }
        catch (Exception ex) { Log.Write("media: play/pause: " + ex.GetType().Name + ": " + ex.Message); }
    }

    public async Task Next()
    {
        try
        {
            if (_session != null) await _session.TrySkipNextAsync();
            else if (_legacy != null) LegacyPlayers.Next(_legacy);
        }
        catch (Exception ex) { Log.Write("media: next: " + ex.GetType().Name + ": " + ex.Message); }
    }

    public async Task Previous()
    {
        try
        {
            if (_session != null) await _session.TrySkipPreviousAsync();
            else if (_legacy != null) LegacyPlayers.Previous(_legacy);
        }
        catch (Exception ex) { Log.Write("media: previous: " + ex.GetType().Name + ": " + ex.Message); }
    }

    // Seeks the app's own player; returns true when it handled the new position
    public Func<TimeSpan, bool>? OwnSeek { get; set; }

    public async Task Seek(TimeSpan position)
    {
        try
        {
            // The app's own session is seeked through OwnSeek; it returns even when OwnSeek
            // declines, with no fallback to the system request.
            if (_session != null && IsOwn(_appId))
            {
                if (OwnSeek?.Invoke(position) == true)
                {
                    // The cached position is set directly because no timeline event is awaited for
                    // this path.
                    lock (_lock) { _position = position; _positionAt = DateTimeOffset.Now; }
                    Changed?.Invoke();
                }
                return;
            }
            // The system API takes the position in ticks.
            if (_session != null) await _session.TryChangePlaybackPositionAsync(position.Ticks);
        }
        catch (Exception ex) { Log.Write($"media: seek: {ex.GetType().Name}: {ex.Message}"); }
    }

    public async Task Pause(string appId)
    {
        try
        {
            // Pauses every session with that id; without a manager nothing happens.
            foreach (var s in _manager?.GetSessions() ?? [])
            {
                if (s.SourceAppUserModelId == appId)
                    await s.TryPauseAsync();
            }
        }
        catch (Exception ex) { Log.Write("media: pause: " + ex.GetType().Name + ": " + ex.Message); }
    }

    public static string WebPlayerName { get; set; } = "";

    /// <summary>
    /// Case-insensitive substring match on the app id.
    /// </summary>
    public static bool IsOwn(string aumid) =>
        aumid.Contains("DynamicIsland", StringComparison.OrdinalIgnoreCase) ||
        aumid.Contains("Pineapple", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns an app id into a display name, checking special ids first and then stripping package
    /// and extension parts.
    /// </summary>
    public static string PrettyAppName(string aumid)
    {
        if (string.IsNullOrEmpty(aumid)) return "";

        // A WebView2 media session is reported under the web player's name when one is set.
        if (aumid.StartsWith("msedgewebview2", StringComparison.OrdinalIgnoreCase) && WebPlayerName.Length > 0)
            return WebPlayerName;
        if (IsOwn(aumid)) return "Pineapple";
        if (aumid.Contains("yandex", StringComparison.OrdinalIgnoreCase) &&
            aumid.Contains("music", StringComparison.OrdinalIgnoreCase))
            return Loc.T("Яндекс Музыка");

        // Installed web apps get a generated id
        var crx = aumid.IndexOf("._crx_", StringComparison.OrdinalIgnoreCase);
        // Requires a non-empty prefix before the marker; that prefix is shown as the browser name
        // with a localized suffix.
        if (crx > 0)
        {
            var browser = aumid[..crx];
            return (browser.Equals("MSEdge", StringComparison.OrdinalIgnoreCase) ? "Edge" : browser) + Loc.T(" · веб-приложение");
        }

        // PackageFamilyName!AppId and trailing GUIDs carry no name at all
        var name = aumid;
        int bang = name.LastIndexOf('!');
        // Keeps the part after the last '!', so "Pkg_abc!Player" becomes "Player".
        if (bang >= 0) name = name[(bang + 1)..];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // Removes every case-sensitive "App", so "MyAppHost" becomes "MyHost" and a bare "App"
        // becomes empty.
        name = name.Replace("App", "", StringComparison.Ordinal).Trim();
        if (name.Length == 0) return "";
        // Twelve or more hex digits are treated as a generated id and shown under a generic
        // localized label.
        if (name.Length >= 12 && name.All(Uri.IsHexDigit)) return Loc.T("Браузер");
        // Only the first character is capitalized: "player.exe" becomes "Player".
        return char.ToUpper(name[0]) + name[1..];
    }
}
