using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace DynamicIsland.Services;

/// <summary>
/// Wraps the default output device, the default microphone and their sessions. Public members catch
/// their own failures and return a neutral value (0, false, -1 or null) instead of throwing.
/// </summary>
public sealed class AudioService
{
    private readonly MMDeviceEnumerator _enumerator = new();

    // Cached while polling: the level meter is read many times a second and the
    // device enumeration behind each read is the expensive part.
    private MMDevice? _device;
    private DateTime _deviceAt = DateTime.MinValue;

    // MMDevice itself is a small COM wrapper — the costly object is the meter interface
    // _device.AudioMeterInformation activates, so that one is cached with its owner.
    private AudioMeterInformation? _meter;
    private MMDevice? _meterDevice;
    private float _peak;
    private long _peakAt;

    // The last session picked for an app id, reused for two seconds because the per-tick
    // callers reach FindSession several times a second.
    private AudioSessionControl? _found;
    private long _foundAt;
    private string _foundFor = "";

    /// <summary>The default output device, re-resolved periodically so plugging headphones in is noticed.</summary>
    private MMDevice? Device
    {
        get
        {
            // A null device is re-resolved on every read. A live one is checked again once five
            // seconds have passed.
            if (_device == null || (DateTime.Now - _deviceAt).TotalSeconds > 5)
            {
                _deviceAt = DateTime.Now;
                try
                {
                    var fresh = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    // Same endpoint: keep the existing wrapper so the cached meter and session,
                    // and the reference comparison in Peak, stay valid. Dispose the duplicate.
                    if (_device != null && fresh.ID == _device.ID)
                    {
                        fresh.Dispose();
                    }
                    else
                    {
                        // A different endpoint means the meter and session cached for the old one
                        // no longer apply, so they are dropped before the swap.
                        Forget();
                        _device = fresh;
                    }
                }
                catch
                {
                    Forget();
                }
            }
            return _device;
        }
    }

    // Disposing the device releases its COM reference; the cached meter and session
    // belong to it and are dropped with it.
    private void Forget()
    {
        _meter = null;
        _meterDevice = null;
        _found = null;
        _foundFor = "";
        var was = _device;
        _device = null;
        try { was?.Dispose(); } catch (Exception e) { Log.Error("audio: release device", e); }
    }

    /// <summary>Master output peak (0..1) of the default device; 0 when there is no endpoint. Reads are
    /// coalesced to one per 15 ms.</summary>
    public float Peak
    {
        get
        {
            var now = Environment.TickCount64;
            // Reads within 15 ms of the last one return the stored value. TickCount64 is
            // monotonic, so clock changes do not affect this.
            if (now - _peakAt < 15) return _peak;
            _peakAt = now;
            try
            {
                var d = Device;
                if (d == null) return _peak = 0;
                // Compared by reference. This works because Device keeps the same wrapper while
                // the endpoint ID is unchanged.
                if (d != _meterDevice || _meter == null) { _meter = d.AudioMeterInformation; _meterDevice = d; }
                return _peak = _meter.MasterPeakValue;
            }
            catch
            {
                // Any failure drops the device, so the next read starts from a fresh enumeration.
                Forget();
                return _peak = 0;
            }
        }
    }

    private AudioSessionControl? FindSession(string appId)
    {
        var device = Device;
        // A blank id returns null without touching the cache.
        if (device == null || string.IsNullOrWhiteSpace(appId)) return null;
        var now = Environment.TickCount64;
        // A miss is cached too. An app that starts playing may go unfound for up to two seconds.
        if (appId == _foundFor && now - _foundAt < 2000) return _found;

        // Rank every live session on how well its process matches the identifier;
        // the system-sounds session is never picked.
        AudioSessionControl? best = null;
        var bestScore = 0;
        var bestPeak = -1f;
        try
        {
            var manager = device.AudioSessionManager;
            manager.RefreshSessions();
            var sessions = manager.Sessions;

            // Several sessions of the same process can coexist (a browser's audio
            // service and its tab renderer), and the endpoint enumerates them in
            // registration order — not by who made sound last. Comparing only the
            // score ties first-wins, so an older session holding the process name
            // would mask the one making the sound. Prefer the louder of equals.
            for (var i = 0; i < sessions.Count; i++)
            {
                var s = sessions[i];
                if (s.IsSystemSoundsSession) continue;
                var pid = (int)s.GetProcessID;
                string name;
                try { using var p = Process.GetProcessById(pid); name = p.ProcessName; }
                catch { continue; }   // process gone or not accessible — can't match it anyway
                var sc = AudioMatch.Score(appId, name, Native.PackageFamilyOf(pid));
                // A score of 0 means no match. A lower score cannot win. An equal score goes on to
                // the loudness comparison.
                if (sc == 0 || sc < bestScore) continue;
                var peak = 0f;
                try { peak = s.AudioMeterInformation.MasterPeakValue; } catch { }
                if (s.State == AudioSessionState.AudioSessionStateActive)
                    peak += 0.001f; // an active session breaks a tie between silent ones
                // bestPeak starts at -1, so the first match always wins, even when silent. A
                // higher score replaces regardless of loudness. An equal score needs a strictly
                // louder peak: two sessions scoring 3 with peaks 0 and 0.2 leave the second one
                // picked.
                if (sc > bestScore || peak > bestPeak)
                {
                    best = s;
                    bestScore = sc;
                    bestPeak = peak;
                }
            }
        }
        catch (Exception ex) { Log.Write("audio sessions: " + ex.Message); }

        // Written even when enumeration threw, so a failed lookup is also remembered for two
        // seconds.
        _foundFor = appId;
        _found = best;
        _foundAt = now;
        return best;
    }

    private static List<string> Tokens(string appId) => appId.ToLowerInvariant()
        .Replace(".exe", "").Split(['.', '_', '!', ' ', '-', '\\', '/'], StringSplitOptions.RemoveEmptyEntries)
        .Where(t => t.Length >= 4 && t != "microsoft" && t != "app" && !t.All(Uri.IsHexDigit)).ToList();

    /// <summary>Volume for an app's own session; falls back to the device master when the app is not
    /// playing. The bool is true only when we are showing that app's real volume — otherwise the device
    /// master is shown instead and must not pretend otherwise.</summary>
    public (float Value, bool Exact) GetVolume(string appId)
    {
        try
        {
            var s = FindSession(appId);
            if (s != null) return (s.SimpleAudioVolume.Volume, true);
            // Device master with Exact false. With no device this is 0.
            return (Device?.AudioEndpointVolume.MasterVolumeLevelScalar ?? 0, false);
        }
        catch { return (0, false); }
    }

    /// <summary>Whether an app has an audio session at all and whether it is muted — so a tile can show
    /// its own mute glyph instead of borrowing the master-volume one. The peak is the session's own meter.</summary>
    public (bool Playing, bool Muted, float Peak) AppState(string app)
    {
        try
        {
            var s = FindSession(app);
            return s == null ? (false, false, 0) : (true, s.SimpleAudioVolume.Mute, s.AudioMeterInformation.MasterPeakValue);
        }
        catch { return (false, false, 0); }
    }

    /// <summary>Toggles an app's own session mute and returns the new state. False — and a no-op — when the
    /// app has no session, because muting the shared device on its behalf is not what the tile promised.</summary>
    public bool ToggleAppMute(string app)
    {
        try
        {
            var s = FindSession(app);
            if (s == null) return false;
            // The read-back value is returned rather than the value just written.
            s.SimpleAudioVolume.Mute = !s.SimpleAudioVolume.Mute;
            return s.SimpleAudioVolume.Mute;
        }
        catch { return false; }
    }

    // ---- microphone (the default recording endpoint), read at the same pace as the output ----
    private MMDevice? _mic;
    private DateTime _micAt;

    private MMDevice? Mic
    {
        get
        {
            // Unlike Device, this uses the Communications role. After a failure _mic is null, so
            // the next read retries at once.
            if (_mic != null && (DateTime.Now - _micAt).TotalSeconds <= 5) return _mic;
            _micAt = DateTime.Now;
            try
            {
                var fresh = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                if (_mic != null && fresh.ID == _mic.ID) { fresh.Dispose(); return _mic; }
                _mic?.Dispose();
                return _mic = fresh;
            }
            catch { _mic?.Dispose(); return _mic = null; }
        }
    }

    /// <summary>Names of the processes with an active session on any active recording device.</summary>
    public HashSet<string> AppsRecording()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Every active capture endpoint is scanned, not only the default. Each wrapper is
            // disposed after use. The case-insensitive set collapses duplicate process names.
            foreach (var endpoint in _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (endpoint)
                {
                    try
                    {
                        var manager = endpoint.AudioSessionManager;
                        manager.RefreshSessions();
                        var sessions = manager.Sessions;
                        for (var i = 0; i < sessions.Count; i++)
                        {
                            var s = sessions[i];
                            // Only active sessions count. Idle capture sessions are ignored.
                            if (s.State != AudioSessionState.AudioSessionStateActive) continue;
                            try
                            {
                                using var proc = Process.GetProcessById((int)s.GetProcessID);
                                names.Add(proc.ProcessName);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex) { Log.Error("audio: recording apps", ex); }
        return names;
    }

    /// <summary>Mute state of the default input device — null when there is no microphone.</summary>
    public bool? MicMuted
    {
        get
        {
            try { return Mic?.AudioEndpointVolume.Mute; }
            catch { return null; }
        }
        set
        {
            // Assigning null does nothing.
            try { var m = Mic; if (m != null && value.HasValue) m.AudioEndpointVolume.Mute = value.Value; }
            catch (Exception ex) { Log.Write("audio: mic mute: " + ex.GetType().Name + ": " + ex.Message); }
        }
    }

    /// <summary>Input peak 0..1 for a live level meter.</summary>
    public float MicPeak
    {
        get
        {
            try { return Mic?.AudioMeterInformation.MasterPeakValue ?? 0; }
            catch { return 0; }
        }
    }

    /// <summary>Render sessions of the default output with a live process other than our own, paired with
    /// the exe name. System-sounds and expired sessions are skipped.</summary>
    private IEnumerable<(string Name, AudioSessionControl Session)> LiveSessions()
    {
        // Iterator: the device is resolved on the first MoveNext, not when the method is called.
        var device = Device;
        if (device == null) yield break;
        SessionCollection? sessions = null;
        try
        {
            var manager = device.AudioSessionManager;
            manager.RefreshSessions();
            sessions = manager.Sessions;
        }
        catch { }
        if (sessions == null) yield break;

        var self = Environment.ProcessId;
        for (var i = 0; i < sessions.Count; i++)
        {
            AudioSessionControl s;
            string name;
            try
            {
                s = sessions[i];
                if (s.IsSystemSoundsSession || s.State == AudioSessionState.AudioSessionStateExpired) continue;
                var pid = (int)s.GetProcessID;
                // Pid 0 and our own process are left out, so the app's own sound never shows as a
                // row.
                if (pid == 0 || pid == self) continue;
                using var p = Process.GetProcessById(pid);
                name = p.ProcessName;
            }
            catch { continue; }
            // Yielded outside the try because C# forbids yield return inside a try block that has
            // a catch.
            yield return (name, s);
        }
    }

    /// <summary>Every render session with a live process, deduplicated by exe name — what the
    /// Sound tab's per-app faders are built from. System-sounds and expired sessions are skipped.</summary>
    public List<AppSound> AppSounds()
    {
        var list = new List<AppSound>();
        try
        {
            foreach (var (name, c) in LiveSessions())
            {
                // The first session of a name wins, so the row shows that session's volume and
                // mute.
                if (list.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                list.Add(new AppSound(name, c.SimpleAudioVolume.Volume, c.SimpleAudioVolume.Mute));
                // At most eight rows.
                if (list.Count >= 8) break;
            }
        }
        catch (Exception ex) { Log.Error("audio: app sounds", ex); }
        return list;
    }

    /// <summary>Sets the volume of one app's own sessions (the Sound tab's per-app faders).</summary>
    public void SetAppVolume(string name, float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        try
        {
            foreach (var (n, c) in LiveSessions())
                if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) c.SimpleAudioVolume.Volume = value;
        }
        catch (Exception ex) { Log.Write("audio: app volume: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>Toggles a name-keyed session's mute — the sessions are keyed by exe name alone.</summary>
    public void ToggleAppSoundMute(string name)
    {
        try
        {
            bool? to = null;
            foreach (var (n, c) in LiveSessions())
            {
                if (!n.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                // The target comes from the first matching session and is applied to all of them.
                // If the first is muted and the second is not, both end up unmuted.
                to ??= !c.SimpleAudioVolume.Mute;
                c.SimpleAudioVolume.Mute = to.Value;
            }
        }
        catch (Exception ex) { Log.Write("audio: app mute: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>The default output's master level 0..1 (-1 without a device) — the Sound tab's master fader.</summary>
    public float Master
    {
        // -1 tells "no device" apart from a real level of 0.
        get { try { return Device?.AudioEndpointVolume.MasterVolumeLevelScalar ?? -1; } catch { return -1; } }
        set { try { if (Device != null) Device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(value, 0f, 1f); } catch (Exception ex) { Log.Write("audio: master volume: " + ex.GetType().Name + ": " + ex.Message); } }
    }

    /// <summary>The default output's master mute — the Sound tab's master mute button.</summary>
    public bool MasterMuted
    {
        get { try { return Device?.AudioEndpointVolume.Mute ?? false; } catch { return false; } }
        set { try { if (Device != null) Device.AudioEndpointVolume.Mute = value; } catch (Exception ex) { Log.Write("audio: master mute: " + ex.GetType().Name + ": " + ex.Message); } }
    }

    /// <summary>
    /// Sets the per-session volume of the app that owns <paramref name="appId"/>; if that app is not
    /// currently playing, falls back to the device master so the slider still does something.
    /// </summary>
    public void SetVolume(string appId, float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        try
        {
            var session = FindSession(appId);
            // With no session, the master is moved instead.
            if (session != null) session.SimpleAudioVolume.Volume = value;
            else if (Device != null) Device.AudioEndpointVolume.MasterVolumeLevelScalar = value;
        }
        catch (Exception ex) { Log.Write("audio: set volume: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>One app's row on the Sound tab.</summary>
    public sealed record AppSound(string Name, float Volume, bool Muted);
}
