using System.Text.Json;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Immutable WPCP printer state.
/// </summary>
public sealed record WpcpState(
    long Sequence,
    bool CoreOnline,
    BelrarenPrinterState State,
    double? HotendCurrent,
    double? HotendTarget,
    double? BedCurrent,
    double? BedTarget,
    double? ProgressPercent,
    double? RemainingTimeSeconds,
    string? FileName,
    string? RawJson,
    string RawState = "unknown",
    bool Busy = false,
    bool PlannerBusy = false,
    byte EndstopMask = 0,
    bool StoragePresent = false,
    bool StorageMounted = false,
    WpcpFilamentActivity? Filament = null,
    WpcpActivity? FileDownload = null,
    WpcpActivity? FirmwareUpdate = null,
    WpcpV2FaultSnapshot? Faults = null,
    WpcpV2StorageCheck? StorageCheck = null,
    WpcpV2DownloadResult? Download = null,
    string? HomedAxes = null,
    string? ErrorCode = null,
    string? ErrorReason = null,
    string? ErrorMessage = null,
    string? ErrorFile = null,
    long? ErrorFilePosition = null);

/// <summary>
/// Result from WPCP acknowledge/completion wait.
/// </summary>
public sealed record WpcpCommandResult(string RequestId, string Status, string RawJson);
