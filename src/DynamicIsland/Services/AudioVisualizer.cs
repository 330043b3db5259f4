using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DynamicIsland.Services;

/// <summary>
/// Rolling spectrum of what the machine is playing, for the strip's wave.
/// <para>
/// Captures through WASAPI loopback on the default output endpoint — a browser, music, a call,
/// anything audible — so it needs no microphone access and no cooperation from whoever produced
/// the sound. Ring buffer sized fft×2, samples summed to mono, Hann-windowed, log bands over
/// 30–16 kHz, then smoothed.
/// </para>
/// The driver calls <see cref="Frame"/> only while a tile consumes the wave, so it never
/// integrates when no one is looking.
/// </summary>
public sealed class AudioVisualizer : IDisposable
{
    public const int Size = 2048;
    public const int BandCount = 48;

    private readonly object _lock = new();
    /// <summary>
    /// Twice the FFT size. Before it fills, Frame reads zeros for the older part.
    /// </summary>
    private readonly float[] _ring = new float[Size * 2];
    private int _write;
    private int _channels = 2, _rate = 48000;
    private bool _float = true;
    private readonly float[] _window = Spectrum.Hann(Size);
    private readonly float[] _re = new float[Size], _im = new float[Size];
    private readonly float[] _now = new float[BandCount];
    /// <summary>
    /// Assumes 48 kHz until Start recomputes the edges for the real rate.
    /// </summary>
    private int[] _edges = Spectrum.BandEdges(BandCount, 30, 16000, 48000, Size);

    public float[] Bands { get; } = new float[BandCount];
    public bool Running => _rec != null;

    /// <summary>Set when the capture failed in a way a restart will not cure — the driver throttles its retries on it.</summary>
    public DateTime FailedAt { get; private set; }

    private WasapiRecorder? _rec;
    private long _loudAt;

    /// <summary>How long the output has been silent — the consumer should stop the capture then.</summary>
    public TimeSpan SilentFor => TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _loudAt));

    public void Start()
    {
        if (_rec != null) return;
        WasapiRecorder? rec = null;
        try
        {
            rec = new WasapiRecorderBuilder().WithLoopbackCapture().Build();
            var wf = rec.WaveFormat;
            // At least one channel, so OnData never divides by zero.
            _channels = Math.Max(1, wf.Channels);
            _rate = wf.SampleRate;
            // Only 32-bit float or 16-bit PCM is decoded. Anything else is rejected and marked
            // failed.
            _float = wf.Encoding == WaveFormatEncoding.IeeeFloat || (wf is WaveFormatExtensible && wf.BitsPerSample == 32);
            if (!_float && wf.BitsPerSample != 16)
            {
                rec.Dispose();
                Log.Write($"visualiser: unsupported format {wf}");
                FailedAt = DateTime.Now;
                return;
            }
            _edges = Spectrum.BandEdges(BandCount, 30, 16000, _rate, Size);
            rec.DataAvailable += OnData;
            rec.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) { Log.Write("visualiser stopped: " + e.Exception.Message); FailedAt = DateTime.Now; }
            };
            // Restart the silence clock so SilentFor does not report the time since the previous
            // capture.
            Interlocked.Exchange(ref _loudAt, Environment.TickCount64);
            rec.StartRecording();
            _rec = rec;
        }
        catch (Exception ex)
        {
            // No default output device, or another app holds exclusive mode — the strip falls back to a bar.
            Log.Write("visualiser: " + ex.Message);
            FailedAt = DateTime.Now;
            _rec = null;
            // A recorder built before the failure still holds the audio client and the handlers.
            try { rec?.Dispose(); } catch { }
        }
    }

    public void Stop()
    {
        var rec = _rec;
        // Cleared first, so Frame returns early and Running reads false during shutdown.
        _rec = null;
        if (rec == null) return;
        try { rec.StopRecording(); } catch (Exception ex) { Log.Write("visualiser stop: " + ex.Message); }
        try { rec.Dispose(); } catch { }
        // Cleared so the wave drops flat instead of freezing.
        Array.Clear(Bands);
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        var bytesPerSample = _float ? 4 : 2;
        // Trailing bytes of a partial frame are ignored. 3840 bytes of float stereo give 3840 / (4
        // × 2) = 480 frames.
        var frames = buffer.Length / (bytesPerSample * _channels);
        var peak = 0f;
        // OnData runs on the capture thread and Frame on the UI thread. The lock keeps the ring
        // and _write consistent between them.
        lock (_lock)
        {
            for (var f = 0; f < frames; f++)
            {
                float sum = 0;
                for (var c = 0; c < _channels; c++)
                {
                    var p = (f * _channels + c) * bytesPerSample;
                    sum += _float
                        ? BitConverter.ToSingle(buffer.Slice(p, 4))
                        : BitConverter.ToInt16(buffer.Slice(p, 2)) / 32768f;
                }
                var m = sum / _channels;
                if (MathF.Abs(m) > peak) peak = MathF.Abs(m);
                _ring[_write] = m;
                _write = (_write + 1) % _ring.Length;
            }
        }
        // Silence buffers keep coming during gaps in playback; only real signal resets the clock.
        if (peak > 0.004f && (flags & AudioClientBufferFlags.Silent) == 0)
            Interlocked.Exchange(ref _loudAt, Environment.TickCount64);
    }

    /// <summary>Integrates the newest <see cref="Size"/> samples into <see cref="Bands"/>. Call from the UI thread.</summary>
    public void Frame()
    {
        if (_rec == null) return;
        lock (_lock)
        {
            // _write is the next slot: the newest sample sits one behind it, the oldest Size behind that.
            var start = (_write - Size + _ring.Length) % _ring.Length;
            for (var i = 0; i < Size; i++)
            {
                _re[i] = _ring[(start + i) % _ring.Length] * _window[i];
                _im[i] = 0;
            }
        }
        // The FFT runs outside the lock on the copied buffers, so capture is never held up by it.
        Spectrum.Fft(_re, _im);
        Spectrum.Bands(_re, _im, _edges, _now);
        Spectrum.Smooth(Bands, _now, 0.6f, 0.12f);
    }

    public void Dispose() => Stop();
}
