/*
 * Defines two small records, one for a timelapse video listing and one for a camera stream
 * address, plus the contract for managing one printer. Every operation takes a PrintDispatchTarget
 * naming the printer to act on. The operations cover settings, parameter lines, Z offset,
 * endstops, logs, timelapse videos, firmware update status and the camera. Except for the two
 * camera members, each returns a Task and accepts an optional cancellation token.
 */
using PriraFen.Core.Printers.Firmware;
using System.IO;
using PriraFen.Core.Printers.Settings;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// RecordedAtUtc is nullable, so a listed video may have no recording time and consumers must
/// handle that case.
/// </summary>
public sealed record PrinterTimelapseVideo(
    string Name,
    long SizeBytes,
    DateTimeOffset? RecordedAtUtc);

public sealed record PrinterCameraDescriptor(Uri StreamUri);

public interface IPrinterDeviceManagementTransport
{
    Task<PrinterDeviceSettingsSnapshot> ReadSettingsAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ReadParameterLinesAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a bool, so this write path only fits on/off settings; richer values go through
    /// WriteParameterAsync.
    /// </summary>
    Task<DeviceSettingWriteResult> WriteSettingAsync(
        PrintDispatchTarget target,
        DeviceSettingKind setting,
        bool value,
        CancellationToken cancellationToken = default);
    Task<bool> WriteZOffsetAsync(PrintDispatchTarget target, double millimeters, CancellationToken cancellationToken = default);
    Task<PrinterEndstopSnapshot> ReadEndstopsAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrinterDeviceLogEntry>> ReadLogsAsync(
        PrintDispatchTarget target,
        PrinterDeviceLogKind kind,
        CancellationToken cancellationToken = default);
    Task<PrinterDeviceLogSnapshot> ReadLogSnapshotAsync(PrintDispatchTarget target, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WpcpSettingDescriptor>> ReadParametersAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default);
    Task<PrinterParameterWriteResult> WriteParameterAsync(
        PrintDispatchTarget target,
        WpcpSettingValue value,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrinterTimelapseVideo>> ReadTimelapseVideosAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller supplies and keeps ownership of the destination stream; progress reporting is
    /// optional and defaults to null.
    /// </summary>
    Task<long> DownloadTimelapseVideoAsync(
        PrintDispatchTarget target,
        string name,
        Stream destination,
        IProgress<DeviceTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
    Task DeleteTimelapseVideoAsync(PrintDispatchTarget target, string name, CancellationToken cancellationToken = default);
    Task<PrinterFirmwareUpdateSnapshot> ReadFirmwareUpdateStatusAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, unlike the other members, so producing the descriptor must not need a round
    /// trip to the device.
    /// </summary>
    PrinterCameraDescriptor GetCameraDescriptor(PrintDispatchTarget target);
    /// <summary>
    /// Default interface implementation returns null, so implementers without live-camera support
    /// can omit it and callers must handle null.
    /// </summary>
    Camera.LanCameraLiveEndpoint? CreateLiveCameraEndpoint(PrintDispatchTarget target) => null;
}
