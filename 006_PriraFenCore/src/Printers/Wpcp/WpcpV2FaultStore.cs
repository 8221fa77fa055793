/*
 * Keeps fault state per device: a reducer, the last journal cursor, notified event ids and
 * resolution marks. Any method, including reads, creates a device's empty state on first use, and
 * a blank device id throws.
 */
namespace PriraFen.Core.Printers.Wpcp;

public sealed class WpcpV2FaultStore
{
    private readonly int _historyLimit;
    private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.Ordinal);

    public WpcpV2FaultStore(int historyLimit = 128)
    {
        if (historyLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(historyLimit));
        }

        _historyLimit = historyLimit;
    }

    /// <summary>
    /// A null event throws inside the reducer before the cursor is read; a blank cursor leaves the
    /// previous cursor in place.
    /// </summary>
    public void Apply(string deviceId, WpcpV2FaultEvent faultEvent)
    {
        var state = GetState(deviceId);
        state.Reducer.Apply(faultEvent);
        if (!string.IsNullOrWhiteSpace(faultEvent.JournalCursor))
        {
            state.LastCursor = faultEvent.JournalCursor;
        }
    }

    /// <summary>
    /// The id is always recorded as notified, but the acknowledgment sticks only if the fault is
    /// active in the reducer.
    /// </summary>
    public void MarkNotified(string deviceId, string eventId)
    {
        var state = GetState(deviceId);
        state.Notified.Add(eventId);
        state.Reducer.Acknowledge(eventId);
    }

    public WpcpV2FaultReducer GetReducer(string deviceId) => GetState(deviceId).Reducer;

    public string? GetLastCursor(string deviceId) => GetState(deviceId).LastCursor;

    public bool WasNotified(string deviceId, string eventId) => GetState(deviceId).Notified.Contains(eventId);

    public void MarkResolution(string deviceId, string eventId, PrinterFaultResolutionState resolution)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
        var state = GetState(deviceId);
        // Unacknowledged is the default returned by GetResolution, so it is stored by removal and
        // the dictionary holds only other states.
        if (resolution == PrinterFaultResolutionState.Unacknowledged)
        {
            state.Resolutions.Remove(eventId);
            return;
        }

        state.Resolutions[eventId] = resolution;
    }

    public PrinterFaultResolutionState GetResolution(string deviceId, string eventId) =>
        GetState(deviceId).Resolutions.TryGetValue(eventId, out var resolution)
            ? resolution
            : PrinterFaultResolutionState.Unacknowledged;

    /// <summary>
    /// New devices get a reducer built with this store's history limit.
    /// </summary>
    private DeviceState GetState(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        if (!_devices.TryGetValue(deviceId, out var state))
        {
            state = new DeviceState(new WpcpV2FaultReducer(_historyLimit));
            _devices.Add(deviceId, state);
        }

        return state;
    }

    /// <summary>
    /// Per-device state held in the dictionary keyed by device id.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(WpcpV2FaultReducer reducer)
        {
            Reducer = reducer;
            Notified = new HashSet<string>(StringComparer.Ordinal);
            Resolutions = new Dictionary<string, PrinterFaultResolutionState>(StringComparer.Ordinal);
        }

        internal WpcpV2FaultReducer Reducer { get; }
        internal HashSet<string> Notified { get; }
        internal string? LastCursor { get; set; }
        internal Dictionary<string, PrinterFaultResolutionState> Resolutions { get; }
    }
}
