/*
 * Folds a stream of fault events into active faults keyed by event id, a bounded history and a set
 * of acknowledged ids. Apply first records an event in history unless the same id and cursor are
 * already there, then either clears the fault or stores the event as active. Acknowledge takes
 * effect only for an active fault, and clearing a fault also drops its acknowledgment.
 */
namespace PriraFen.Core.Printers.Wpcp;

public sealed class WpcpV2FaultReducer
{
    private readonly int _historyLimit;
    private readonly Dictionary<string, WpcpV2FaultEvent> _active = new(StringComparer.Ordinal);
    private readonly HashSet<string> _acknowledged = new(StringComparer.Ordinal);
    private readonly List<WpcpV2FaultEvent> _history = [];

    public WpcpV2FaultReducer(int historyLimit = 128)
    {
        if (historyLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(historyLimit));
        }

        _historyLimit = historyLimit;
    }

    /// <summary>
    /// ToArray returns a new array, so callers get a snapshot, while History exposes the live list.
    /// </summary>
    public IReadOnlyCollection<WpcpV2FaultEvent> Active => _active.Values.ToArray();
    public IReadOnlyList<WpcpV2FaultEvent> History => _history;

    public void Apply(WpcpV2FaultEvent faultEvent)
    {
        ArgumentNullException.ThrowIfNull(faultEvent);
        // Events with a blank id are dropped entirely, neither recorded nor made active.
        if (string.IsNullOrWhiteSpace(faultEvent.EventId))
        {
            return;
        }

        // A repeat of the same id and cursor is not added again but still replaces the active
        // entry below.
        var existing = _history.LastOrDefault(item =>
            string.Equals(item.EventId, faultEvent.EventId, StringComparison.Ordinal)
            && string.Equals(item.JournalCursor, faultEvent.JournalCursor, StringComparison.Ordinal));
        if (existing is null)
        {
            _history.Add(faultEvent);
            // With a limit of 2, adding a third distinct event removes the oldest, keeping the
            // newest two.
            if (_history.Count > _historyLimit)
            {
                _history.RemoveAt(0);
            }
        }

        // Lifecycle is matched case-insensitively; any other value, including null, makes the
        // event active.
        if (string.Equals(faultEvent.Lifecycle, "cleared", StringComparison.OrdinalIgnoreCase))
        {
            _active.Remove(faultEvent.EventId);
            _acknowledged.Remove(faultEvent.EventId);
            return;
        }

        _active[faultEvent.EventId] = faultEvent;
    }

    public void Acknowledge(string eventId)
    {
        if (_active.ContainsKey(eventId))
        {
            _acknowledged.Add(eventId);
        }
    }

    public bool IsAcknowledged(string eventId) => _acknowledged.Contains(eventId);
}
