using System.Collections.Generic;
using System.Windows;

namespace DynamicIsland.Services;

/// <summary>
/// Отпускание острова под чужое окно, когда курсор заезжает на остров поверх этого окна.
/// Вне игры остров отпускается только при быстром заезде; в игре — при любом.
/// Остров возвращается, когда курсор уходит, упирается в верхний край или стоит на месте
/// дольше порога стоянки.
/// </summary>
public sealed class CursorYield
{
    /// <summary>
    /// Entry speed in px/s, measured over at least 60 ms when the trail has that much history.
    /// </summary>
    public const double FastPxPerSec = 1200;
    public const int DwellMs = 350;
    /// <summary>Порог стоянки в игре: там курсор дольше стоит на месте.</summary>
    public const int GameDwellMs = 700;
    public const double StillPx = 5;

    private bool _wasInside;
    private bool _backThisVisit;
    private long _stillSince;
    private Point _stillAt;
    private readonly List<(long ms, Point p)> _trail = new();

    public bool Yielding { get; private set; }

    /// <summary>Что делать с островом в этот такт.</summary>
    public int Step(long ms, Point cursor, bool inside, bool atTopEdge, bool windowUnder, bool game)
    {
        // Returns 1 when the island yields, -1 when it comes back, and 0 otherwise. The trail
        // keeps about the last 120 ms, and never fewer than two samples.
        _trail.Add((ms, cursor));
        while (_trail.Count > 2 && ms - _trail[0].ms > 120) _trail.RemoveAt(0);

        bool entering = inside && !_wasInside;
        _wasInside = inside;
        if (!inside) _backThisVisit = false;

        if (!Yielding)
        {
            // After a return within this visit, the island stays until the cursor leaves.
            if (!inside || !windowUnder || _backThisVisit) return 0;
            // Outside a game, only a fast move on the first inside tick yields.
            if (!game && !(entering && Speed(ms) >= FastPxPerSec)) return 0;
            Yielding = true;
            _stillSince = ms;
            _stillAt = cursor;
            return 1; // отпустили
        }

        // No _backThisVisit here, so re-entering can yield again.
        if (!inside || !windowUnder)
        {
            Yielding = false;
            return -1; // вернули
        }
        if (atTopEdge) return Back();
        // Moving more than StillPx restarts the dwell timer from the new point.
        if ((cursor - _stillAt).Length > StillPx)
        {
            _stillAt = cursor;
            _stillSince = ms;
            return 0;
        }
        int dwell = game ? GameDwellMs : DwellMs;
        if (ms - _stillSince < dwell) return 0;
        return Back();
    }

    private int Back()
    {
        Yielding = false;
        _backThisVisit = true;
        return -1;
    }

    /// <summary>Сброс состояния; true — остров был отпущен.</summary>
    public bool Reset()
    {
        bool was = Yielding;
        Yielding = false;
        _wasInside = false;
        _backThisVisit = false;
        _trail.Clear();
        return was;
    }

    private double Speed(long ms)
    {
        var last = _trail[^1];
        var first = last;
        for (int j = _trail.Count - 2; j >= 0; j--)
        {
            first = _trail[j];
            // For example, 90 px over 75 ms gives 1200 px/s, which reaches FastPxPerSec.
            if (ms - first.ms >= 60) break;
        }

        long dt = last.ms - first.ms;
        // A single sample or no elapsed time gives 0, which never counts as fast.
        return dt <= 0 ? 0 : (last.p - first.p).Length * 1000.0 / dt;
    }
}
