// Plain stand-in: the local device-management protocol (settings, parameter lines, Z offset,
// endstops, logs, parameters, firmware status over the LAN) is in no part of the program, and a
// printer is a device that is not rebuilt. Every such read and write reports that the protocol is
// not supported here; PrinterManager passes the NotSupportedException on and the app's
// device-management, log and parameter commands show their read/write-failed status. No camera
// descriptor is offered, so the legacy LAN camera capability stays off. A WPCP printer's timelapse
// videos and live-camera signalling go through the WPCP client, which holds those calls. An ESP
// printer's parameter lines are its firmware's M503 report, read through the ESP client's G-code
// exchange (the calibration reads its Z offset from them).
using System.Net;
using Brinelor.Desktop.Devices.Camera;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Settings;

namespace Brinelor.Desktop.Devices;

public sealed class LocalPrinterDeviceManagementTransport : IPrinterDeviceManagementTransport
{
    private const string Unsupported = "此构建不含打印机本地管理协议。";

    private readonly HttpClient _httpClient;

    public LocalPrinterDeviceManagementTransport(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<PrinterDeviceSettingsSnapshot> ReadSettingsAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public async Task<IReadOnlyList<string>> ReadParameterLinesAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
    {
        if (target.Selection.Protocol != BelrarenProtocolKind.LegacyEspUdpTcp || !IPAddress.TryParse(target.Selection.Endpoint, out var address))
            throw new NotSupportedException(Unsupported);
        var report = await new LegacyEspPrinterClient(address, target.EspControlPort, target.EspFilePort)
            .SendGCodeAsync("M503", cancellationToken).ConfigureAwait(false);
        return report.RawText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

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
        => Wpcp(target).GetTimelapseVideosAsync(cancellationToken);

    public Task<long> DownloadTimelapseVideoAsync(
        PrintDispatchTarget target,
        string name,
        Stream destination,
        IProgress<DeviceTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Wpcp(target).DownloadTimelapseVideoAsync(name, destination, progress, cancellationToken);

    public Task DeleteTimelapseVideoAsync(PrintDispatchTarget target, string name, CancellationToken cancellationToken = default)
        => Wpcp(target).DeleteTimelapseVideoAsync(Guid.NewGuid().ToString("N"), name, cancellationToken);

    public Task<PrinterFirmwareUpdateSnapshot> ReadFirmwareUpdateStatusAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    /// <summary>
    /// No LAN camera: PrinterManager reads this while building its capabilities and treats null as
    /// "no camera", so it must not throw.
    /// </summary>
    public PrinterCameraDescriptor GetCameraDescriptor(PrintDispatchTarget target) => null!;

    public LanCameraLiveEndpoint? CreateLiveCameraEndpoint(PrintDispatchTarget target)
        => target.Selection.Protocol == BelrarenProtocolKind.WpcpV2 && IPAddress.TryParse(target.Selection.Endpoint, out var address)
            ? new LanCameraLiveEndpoint(new WpcpLanCameraSignaling(Wpcp(target)), address)
            : null;

    /// <summary>The WPCP client of a WPCP printer, as DefaultPrintTransportAdapterFactory reaches it.</summary>
    private WpcpClient Wpcp(PrintDispatchTarget target) => target.Selection.Protocol == BelrarenProtocolKind.WpcpV2
        ? new WpcpClient(
            _httpClient,
            Uri.TryCreate(target.Selection.Endpoint, UriKind.Absolute, out var uri) ? uri : new Uri($"http://{target.Selection.Endpoint}/"),
            target.AccessCode)
        : throw new NotSupportedException(Unsupported);
}
