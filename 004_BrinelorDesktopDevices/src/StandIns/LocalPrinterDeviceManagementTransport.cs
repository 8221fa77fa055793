// Plain stand-in: the local device-management protocol (settings, parameter lines, Z offset,
// endstops, logs, parameters, timelapse videos, firmware status over the LAN) is in no part of
// the program, and a printer is a device that is not rebuilt. Every read and write reports that
// the protocol is not supported here; PrinterManager passes the NotSupportedException on and the
// app's device-management, log, parameter and timelapse commands show their read/write-failed
// status. No camera descriptor is offered, so the LAN camera capability stays off.
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Settings;

namespace Brinelor.Desktop.Devices;

public sealed class LocalPrinterDeviceManagementTransport : IPrinterDeviceManagementTransport
{
    private const string Unsupported = "此构建不含打印机本地管理协议。";

    public LocalPrinterDeviceManagementTransport(HttpClient httpClient)
    {
    }

    public Task<PrinterDeviceSettingsSnapshot> ReadSettingsAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<IReadOnlyList<string>> ReadParameterLinesAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<DeviceSettingWriteResult> WriteSettingAsync(
        PrintDispatchTarget target,
        DeviceSettingKind setting,
        bool value,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<bool> WriteZOffsetAsync(PrintDispatchTarget target, double millimeters, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<PrinterEndstopSnapshot> ReadEndstopsAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<IReadOnlyList<PrinterDeviceLogEntry>> ReadLogsAsync(
        PrintDispatchTarget target,
        PrinterDeviceLogKind kind,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<PrinterDeviceLogSnapshot> ReadLogSnapshotAsync(PrintDispatchTarget target, int limit, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<IReadOnlyList<WpcpSettingDescriptor>> ReadParametersAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<PrinterParameterWriteResult> WriteParameterAsync(
        PrintDispatchTarget target,
        WpcpSettingValue value,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<IReadOnlyList<PrinterTimelapseVideo>> ReadTimelapseVideosAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<long> DownloadTimelapseVideoAsync(
        PrintDispatchTarget target,
        string name,
        Stream destination,
        IProgress<DeviceTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task DeleteTimelapseVideoAsync(PrintDispatchTarget target, string name, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<PrinterFirmwareUpdateSnapshot> ReadFirmwareUpdateStatusAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    /// <summary>
    /// No LAN camera: PrinterManager reads this while building its capabilities and treats null as
    /// "no camera", so it must not throw.
    /// </summary>
    public PrinterCameraDescriptor GetCameraDescriptor(PrintDispatchTarget target) => null!;
}
