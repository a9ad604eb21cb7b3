/*
 * Keeps each side's stored balance plus a monotonic start timestamp for whichever side is running.
 * Press charges the mover, adds the increment and starts the opponent. Remaining and CheckFlag
 * read the live value, and Stop and Restore fold it in or reset it.
 */
using System.Globalization;
using BriviNo.Core.Rules;

namespace BriviNo.Core.Time;

/// <summary>
/// Chess clock measured by monotonic time.
/// </summary>
public sealed class ChessClock
{
    private readonly TimeSpan[] _remaining = new TimeSpan[2]; // white, black
    private readonly TimeProvider _time;
    /// <summary>
    /// Timestamp at which the Running side's turn began; it is meaningless while nothing runs.
    /// </summary>
    private long _turnStarted;

    public TimeControl Control { get; }
    public PieceColor? Running { get; private set; }
    public bool Flagged { get; private set; }

    public ChessClock(TimeControl control, TimeProvider? time = null)
    {
        Control = control;
        _time = time ?? TimeProvider.System;
        _remaining[0] = _remaining[1] = TimeSpan.FromSeconds(control.BaseSeconds);
    }

    public void Start(PieceColor side)
    {
        Running = side;
        _turnStarted = _time.GetTimestamp();
    }

    /// <summary>Remaining time of one side right now (deducts elapsed only while running).</summary>
    public TimeSpan Remaining(PieceColor side)
    {
        var t = _remaining[(int)side];
        // Only the running side loses live elapsed time, and the stored balance is not changed
        // here.
        if (Running == side) t -= _time.GetElapsedTime(_turnStarted);
        return t < TimeSpan.Zero ? TimeSpan.Zero : t;
    }

    /// <summary>Called when a move is accepted: charge the mover, add increment, switch clocks.</summary>
    public void Press(PieceColor mover)
    {
        // If the mover's clock was not running, as before the first move, nothing is charged and
        // the opponent simply starts.
        if (Running == mover)
        {
            _remaining[(int)mover] -= _time.GetElapsedTime(_turnStarted);
            if (_remaining[(int)mover] <= TimeSpan.Zero)
            {
                _remaining[(int)mover] = TimeSpan.Zero;
                Flagged = true;
                Running = null;
                return;
            }
            // The increment comes after the flag check, so it cannot rescue a flagged side. With
            // 300 s left, 12 s used and +2, the balance becomes 290 s.
            _remaining[(int)mover] += TimeSpan.FromSeconds(Control.IncrementSeconds);
        }
        Start(mover.Opponent());
    }

    /// <summary>Returns the color that flagged, if one has since the clock was (re)started.</summary>
    public PieceColor? CheckFlag()
    {
        if (Running is { } side && Remaining(side) <= TimeSpan.Zero)
        {
            Flagged = true;
            Running = null;
            _remaining[(int)side] = TimeSpan.Zero;
            return side;
        }
        return null;
    }

    /// <summary>Restore clock state.</summary>
    public void Restore(TimeSpan white, TimeSpan black, PieceColor? running)
    {
        _remaining[0] = white;
        _remaining[1] = black;
        Flagged = false;
        Running = null;
        // Starting afresh measures the turn from the moment of restoring.
        if (running is { } side) Start(side);
    }

    public void Stop()
    {
        if (Running is { } side) _remaining[(int)side] = Remaining(side);
        Running = null;
    }

    public static string Format(TimeSpan t)
    {
        // Below 20 s the clock shows tenths, such as 12.3. Otherwise minutes are not capped at 60,
        // so 90 minutes prints as 90:00.
        if (t.TotalSeconds < 20)
            return t.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        int m = (int)t.TotalMinutes;
        return $"{m}:{t.Seconds:00}";
    }
}
