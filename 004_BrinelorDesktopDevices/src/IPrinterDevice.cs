using PriraFen.Core.Printers.Settings;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// ZOffsetMillimeters is nullable, so an absent nozzle height offset stays distinct from zero.
/// </summary>
public sealed record PrinterDeviceSettingsSnapshot(
    DeviceSettingsState Settings,
    double? ZOffsetMillimeters)
{
    /// <summary>
    /// Set by a combined write: the printer accepted a setting that did not read back applied yet,
    /// so it takes effect only after the printer restarts.
    /// </summary>
    public bool ConfigurationRestartRequired { get; init; }
}

/// <summary>
/// The device settings to write in one go; a null field is left as it is on the printer.
/// </summary>
public sealed record PrinterDeviceSettingsWriteRequest
{
    public bool? WorkLightOn { get; init; }
    public bool? QuietPrintingEnabled { get; init; }
    public bool? RunoutDetectionEnabled { get; init; }
    public double? ZOffsetMillimeters { get; init; }
    public string OperationId { get; init; } = string.Empty;
}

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
