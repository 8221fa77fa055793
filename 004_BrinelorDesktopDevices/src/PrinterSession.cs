/*
 * Holds the data shapes for a printer session: a record of feature flags for a protocol, a
 * snapshot stamped with a generation number, target and lock time, and an exception for when the
 * target changes mid-operation.
 */
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// The first seven values must be given; every later flag defaults to false, so a caller that
/// leaves one out reports that feature as unsupported.
/// </summary>
public sealed record PrinterManagerCapabilities(
    BelrarenProtocolKind Protocol,
    bool CanReadStatus,
    bool CanListFiles,
    bool CanUploadFiles,
    bool CanDeleteFiles,
    bool CanStartStoredFile,
    PrinterControlCapabilities Control,
    bool CanReadDeviceSettings = false,
    bool CanWriteDeviceSettings = false,
    bool CanReadEndstops = false,
    bool CanReadDeviceLogs = false,
    bool CanReadFirmwareUpdateStatus = false,
    bool CanViewCamera = false,
    bool CanManageFilament = false,
    bool CanCaptureCamera = false,
    bool CanCheckFirmwareUpdates = false,
    bool CanCalibrate = false,
    bool CanManageWorkLight = false,
    bool CanManageQuietPrinting = false,
    bool CanManageRunoutDetection = false,
    bool CanManageZOffset = false,
    bool CanEditPrinterParameters = false,
    bool CanManageTimelapseVideos = false,
    bool CanViewLiveCamera = false);

/// <summary>
/// Runtime and LastError default to null, so a snapshot needs only a generation, target and lock
/// time.
/// </summary>
public sealed record PrinterSessionSnapshot(
    long Generation,
    PrintDispatchTarget Target,
    DateTimeOffset LockedAtUtc,
    PrinterRuntimeSnapshot? Runtime = null,
    string? LastError = null);

public sealed class PrinterSessionChangedException : InvalidOperationException
{
    /// <summary>
    /// The fixed Chinese message says the printer target changed during the operation and the old
    /// device results were discarded.
    /// </summary>
    public PrinterSessionChangedException()
        : base("操作期间打印机目标已经切换，旧设备结果已丢弃。")
    {
    }
}
