/*
 * Immutable records describe a printer's current runtime state and which control commands it
 * accepts. A snapshot carries required protocol, state and online fields plus optional telemetry,
 * job, fault and error details. The capabilities record holds one flag per command, and its
 * Supports method looks up the flag for a given command.
 */
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Every optional member defaults to null, meaning the value was not reported, unlike a reported
/// zero or false.
/// </summary>
public sealed record PrinterRuntimeSnapshot(
    BelrarenProtocolKind Protocol,
    BelrarenPrinterState State,
    bool IsOnline,
    double? HotendCurrent = null,
    double? HotendTarget = null,
    double? BedCurrent = null,
    double? BedTarget = null,
    double? ProgressPercent = null,
    double? RemainingTimeSeconds = null,
    string? FileName = null,
    WpcpV2FaultSnapshot? Faults = null,
    WpcpV2StorageCheck? StorageCheck = null,
    WpcpV2DownloadResult? Download = null,
    bool? Busy = null,
    string? HomedAxes = null,
    bool? StorageAvailable = null,
    string? PrinterErrorCode = null,
    string? PrinterErrorReason = null,
    string? PrinterErrorMessage = null,
    long? Sequence = null,
    string? PrinterErrorFile = null,
    long? PrinterErrorFilePosition = null)
{
    /// <summary>
    /// Null when HomedAxes is null; otherwise true only if x, y and z each appear anywhere, in any
    /// case or order, so "ZyX" gives true, while "xy" and "" give false.
    /// </summary>
    public bool? AllAxesHomed =>
        HomedAxes is null
            ? null
            : HomedAxes.Contains('x', StringComparison.OrdinalIgnoreCase)
              && HomedAxes.Contains('y', StringComparison.OrdinalIgnoreCase)
              && HomedAxes.Contains('z', StringComparison.OrdinalIgnoreCase);
}

public sealed record PrinterControlCapabilities(
    bool CanPause,
    bool CanResume,
    bool CanCancel,
    bool CanSetHotendTemperature,
    bool CanSetBedTemperature,
    bool CanJog,
    bool CanHome,
    bool CanDisableMotors)
{
    /// <summary>
    /// Shared instance with every flag false, so Supports returns false for every command.
    /// </summary>
    public static PrinterControlCapabilities None { get; } = new(false, false, false, false, false, false, false, false);

    /// <summary>
    /// Any command value not listed, such as an undefined enum number, falls to the discard arm and
    /// returns false instead of throwing.
    /// </summary>
    public bool Supports(PrinterControlCommand command) =>
        command switch
        {
            PrinterControlCommand.Pause => CanPause,
            PrinterControlCommand.Resume => CanResume,
            PrinterControlCommand.Cancel => CanCancel,
            PrinterControlCommand.SetHotendTemperature => CanSetHotendTemperature,
            PrinterControlCommand.SetBedTemperature => CanSetBedTemperature,
            PrinterControlCommand.Jog => CanJog,
            PrinterControlCommand.Home => CanHome,
            PrinterControlCommand.DisableMotors => CanDisableMotors,
            _ => false
        };
}
