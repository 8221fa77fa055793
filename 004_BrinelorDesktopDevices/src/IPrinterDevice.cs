using PriraFen.Core.Printers.Settings;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// ZOffsetMillimeters is nullable, so an absent nozzle height offset stays distinct from zero.
/// </summary>
public sealed record PrinterDeviceSettingsSnapshot(
    DeviceSettingsState Settings,
    double? ZOffsetMillimeters);

public sealed record PrinterEndstopSnapshot(
    bool XMinimum,
    bool XMaximum,
    bool YMinimum,
    bool YMaximum,
    bool ZMinimum,
    bool ZMaximum,
    bool Runout0,
    bool Runout1,
    DateTimeOffset ObservedAt);

public sealed record PrinterDeviceLogEntry(
    PrinterDeviceLogKind Kind,
    int Sequence,
    string Summary,
    string PayloadJson,
    DateTimeOffset? OccurredAtUtc = null,
    string Source = "Local",
    WpcpV2FaultEvent? FaultEvent = null)
{
    /// <summary>
    /// Shows the fault's lifecycle, code and help id when a fault event is attached; otherwise
    /// falls back to the raw payload JSON, so the detail text is never the summary.
    /// </summary>
    public string DisplayDetail => FaultEvent is null
        ? PayloadJson
        : $"{FaultEvent.Lifecycle} · {FaultEvent.Code} · {FaultEvent.HelpId}";
}
