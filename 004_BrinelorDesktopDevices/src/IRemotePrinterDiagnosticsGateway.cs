namespace Brinelor.Desktop.Devices;

public interface IRemotePrinterDiagnosticsGateway
{
    Task<IReadOnlyList<PrinterDeviceLogEntry>> ReadLogsAsync(string cloudDeviceId, PrinterDeviceLogKind kind, CancellationToken cancellationToken = default);
    /// <summary>
    /// The limit bounds the number of entries returned.
    /// </summary>
    Task<PrinterDeviceLogSnapshot> ReadLogSnapshotAsync(string cloudDeviceId, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when there is no firmware update status.
    /// </summary>
    Task<PrinterFirmwareUpdateSnapshot?> ReadFirmwareUpdateStatusAsync(string cloudDeviceId, CancellationToken cancellationToken = default);
    /// Queue one explicit camera frame on a connected worker-backed Flash.
    /// Returns false before any worker command when no compatible worker is connected.
    Task<bool> CaptureCameraSnapshotAsync(string cloudDeviceId, CancellationToken cancellationToken = default);
    /// Read only the latest known worker state/error, with no implicit capture.
    Task<string?> ReadCameraSnapshotStatusAsync(string cloudDeviceId, CancellationToken cancellationToken = default);
}
