// The local firmware route of a WPCP printer: its inventory is read from its manifest (the
// firmware family, model and the core (motor) and wifi versions it reports), an update is the
// WPCP command firmware.update {channel: core or wifi, url, sha256, version}, and its progress is
// the state's activities.firmware_update, read by part 006's FirmwareStateParser. No part holds
// this command, so its name and parameters are the ones the printer stand-in serves. The WPCP state
// reports the running update itself, with no timestamps to compare, so the baseline is zero.
// Plain stand-in for every other local protocol (not in any part, and a printer is a device that is
// not rebuilt): the inventory read gets no answer (null), which
// PrinterFirmwareUpdateCoordinator.CheckAsync turns into an Error context with
// "inventory_unavailable", so no release is offered and nothing is submitted.
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

public sealed class LocalPrinterFirmwareTransport : ILocalPrinterFirmwareTransport
{
    private const string Unsupported = "此构建不含打印机本地固件协议。";

    private readonly HttpClient _httpClient;

    public LocalPrinterFirmwareTransport(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<FirmwareInventory> ReadInventoryAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
    {
        if (target.Selection.Protocol != BelrarenProtocolKind.WpcpV2)
            return null!;
        var manifest = await Wpcp(target).GetManifestAsync(cancellationToken).ConfigureAwait(false);
        return new FirmwareInventory(
            manifest.FirmwareFamily,
            manifest.Model,
            null,
            manifest.CoreFirmware,
            null,
            manifest.WifiFirmware,
            0,
            DateTimeOffset.UtcNow);
    }

    public async Task<FirmwareCommandResult> SubmitAsync(
        PrintDispatchTarget target,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        var result = await Wpcp(target).ExecuteCommandAsync(
            request.RequestId,
            "firmware.update",
            new
            {
                channel = request.Channel == FirmwareChannel.Motor ? "core" : "wifi",
                url = request.Url,
                sha256 = request.Sha256,
                version = request.TargetVersion
            },
            cancellationToken).ConfigureAwait(false);
        var accepted = result.Status is "accepted" or "completed";
        return new FirmwareCommandResult(
            accepted,
            request.RequestId,
            accepted ? FirmwareUpdateState.Accepted : FirmwareUpdateState.Failed,
            accepted ? string.Empty : result.Status,
            result.RawJson);
    }

    /// <summary>
    /// No update activity (or an idle one) means the printer is not reporting it, as while it
    /// restarts: null, which the coordinator takes as awaiting reconnection.
    /// </summary>
    public async Task<FirmwareUpdateSnapshot> ReadStatusAsync(
        PrintDispatchTarget target,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        var activity = (await Wpcp(target).GetStateAsync(cancellationToken).ConfigureAwait(false)).FirmwareUpdate;
        var parsed = FirmwareStateParser.Parse(activity?.State, null);
        return parsed.Kind == FirmwareStateParseKind.NoState
            ? null!
            : new FirmwareUpdateSnapshot(
                request.RequestId,
                request.Channel,
                parsed.State,
                activity!.State ?? string.Empty,
                (int)Math.Round(activity.ProgressPercent ?? 0),
                string.IsNullOrEmpty(activity.ErrorCode) ? parsed.ErrorCode : activity.ErrorCode,
                request.TargetVersion);
    }

    public Task<FirmwareStatusBaseline> ReadStatusBaselineAsync(
        PrintDispatchTarget target,
        CancellationToken cancellationToken = default)
        => target.Selection.Protocol == BelrarenProtocolKind.WpcpV2
            ? Task.FromResult(new FirmwareStatusBaseline(0, 0))
            : throw new NotSupportedException(Unsupported);

    /// <summary>The WPCP client of a WPCP printer, as DefaultPrintTransportAdapterFactory reaches it.</summary>
    private WpcpClient Wpcp(PrintDispatchTarget target) => target.Selection.Protocol == BelrarenProtocolKind.WpcpV2
        ? new WpcpClient(
            _httpClient,
            Uri.TryCreate(target.Selection.Endpoint, UriKind.Absolute, out var uri) ? uri : new Uri($"http://{target.Selection.Endpoint}/"),
            target.AccessCode)
        : throw new NotSupportedException(Unsupported);
}
