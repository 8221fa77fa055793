/*
 * Debounces pulses: each Pulse moves a deadline 150 ms past the current clock, and a single
 * one-shot timer reschedules itself for whatever time remains rather than being recreated on every
 * pulse. The settled callback runs once the deadline passes with no newer pulse, and Reset cancels
 * without calling it. The clock and scheduler can be replaced through the constructor.
 */
using System.Runtime.CompilerServices;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Tracks whether a pointer interaction is in progress. A trailing callback
/// fires once no pulse has arrived within the settle period.
/// </summary>
internal sealed class SoftwarePreviewInteraction
{
    private const long SettleMilliseconds = 150;

    private readonly Action _settled;
    private readonly Func<long> _milliseconds;
    private readonly Func<Action, TimeSpan, IDisposable> _schedule;
    private IDisposable? _timer;
    private long _deadline;
    /// <summary>
    /// Bumped on Reset and when a new interaction starts, so a callback from an older timer exits
    /// without acting.
    /// </summary>
    private long _generation;

    public SoftwarePreviewInteraction(
        Action settled,
        Func<long>? milliseconds = null,
        Func<Action, TimeSpan, IDisposable>? schedule = null)
    {
        _settled = settled;
        _milliseconds = milliseconds ?? (static () => Environment.TickCount64);
        _schedule = schedule ?? (static (callback, delay) =>
            DispatcherTimer.RunOnce(callback, delay));
    }

    internal bool IsActive { get; private set; }

    internal void Pulse()
    {
        if (!IsActive)
            _generation++;

        IsActive = true;
        _deadline = _milliseconds() + SettleMilliseconds;
        if (_timer is null)
            Schedule(SettleMilliseconds);
    }

    internal void Reset()
    {
        _generation++;
        _timer?.Dispose();
        _timer = null;
        IsActive = false;
    }

    private void Schedule(long remaining)
    {
        var generation = _generation;
        _timer = _schedule(() =>
        {
            if (generation != _generation || !IsActive)
                return;

            _timer = null;
            // Example: pulses at 0 and 100 ms give a deadline of 250; the timer fires at 150,
            // finds 100 left, and waits again.
            var remaining = _deadline - _milliseconds();
            if (remaining > 0)
            {
                Schedule(remaining);
                return;
            }

            IsActive = false;
            _settled();
        }, TimeSpan.FromMilliseconds(remaining));
    }
}
