using System.Runtime.CompilerServices;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices.Firmware;

/// <summary>
/// Checks, submits and follows printer firmware updates for a locked session, locally or through
/// the account's cloud gateway. Submitted requests are kept in the session store until they end,
/// so an interrupted update is found again and other device writes wait for it.
/// </summary>
public sealed class PrinterFirmwareUpdateCoordinator(
    IPrinterFirmwareCatalog catalog,
    ILocalPrinterFirmwareTransport localTransport,
    IRemotePrinterFirmwareGateway remoteGateway,
    Func<string?> accountProvider,
    PrinterFirmwareSessionStore sessionStore)
{
    public async Task<PrinterFirmwareCheckContext> CheckAsync(PrinterSessionSnapshot session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var target = session.Target;
        var mode = ModeOf(target);
        var deviceId = DeviceIdOf(target);
        var inventory = mode == FirmwareConnectionMode.Remote
            ? await remoteGateway.ReadInventoryAsync(deviceId, target.DisplayName, cancellationToken).ConfigureAwait(false)
            : await localTransport.ReadInventoryAsync(target, cancellationToken).ConfigureAwait(false);
        if (inventory is null)
        {
            return new PrinterFirmwareCheckContext(
                session.Generation, deviceId, mode, null, FirmwareFamily.Unknown, FirmwareCatalogStatus.Error, null,
                FirmwareCapabilityCatalog.GetProfile(FirmwareFamily.Unknown, mode, 0, false), "inventory_unavailable");
        }

        // A request that waits for its version (FirmwareMonitorPolicy.RequiresVersionConfirmation)
        // ends once the printer reports the version it installed.
        foreach (var channel in new[] { FirmwareChannel.Motor, FirmwareChannel.Wifi })
        {
            if (await sessionStore.GetAsync(deviceId, channel, cancellationToken).ConfigureAwait(false) is { } active
                && string.Equals(active.TargetVersion, channel == FirmwareChannel.Motor ? inventory.MotorVersion : inventory.WifiVersion, StringComparison.Ordinal))
                await sessionStore.RemoveAsync(active, CancellationToken.None).ConfigureAwait(false);
        }

        var family = FirmwareFamilyResolver.Resolve(inventory);
        var result = await catalog.CheckAsync(inventory, family, deviceId, accountProvider() ?? string.Empty, cancellationToken).ConfigureAwait(false);
        var capability = FirmwareCapabilityCatalog.GetProfile(family, mode, inventory.UpdateProtocol, result.Release?.AllowTina2CWifiLocal ?? false);
        return new PrinterFirmwareCheckContext(
            session.Generation, deviceId, mode, inventory, family, result.Status, result.Release, capability, result.ErrorCode);
    }

    public async Task<(FirmwareUpdateRequest Request, FirmwareCommandResult Result)> SubmitAsync(
        PrinterSessionSnapshot session,
        PrinterFirmwareCheckContext context,
        FirmwareChannel channel,
        Func<CancellationToken, Task<PrinterRuntimeSnapshot>> readRuntime,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(readRuntime);
        // A check made for an earlier binding of the printer is never submitted.
        if (context.SessionGeneration != session.Generation || !string.Equals(context.DeviceId, DeviceIdOf(session.Target), StringComparison.Ordinal))
            throw new InvalidOperationException("固件检查结果已过期，请重新检查。");
        var release = context.GetRelease(channel);
        var capability = context.GetCapability(channel);
        if (context.Release is null || context.Inventory is null || release is null || !release.UpdateAvailable)
            throw new InvalidOperationException("没有可安装的固件版本。");
        if (!capability.Supported)
            throw new NotSupportedException("当前连接方式不支持该固件通道的更新。");

        var active = await sessionStore.GetAnyAsync(context.DeviceId, cancellationToken).ConfigureAwait(false);
        switch (FirmwareSubmissionPolicy.Decide(active, context.DeviceId, channel))
        {
            case FirmwareSubmissionDecision.ResumeActive:
                return (active!, new FirmwareCommandResult(true, active!.RequestId, FirmwareUpdateState.Accepted, string.Empty, "resumed"));
            case FirmwareSubmissionDecision.BlockedByOtherChannel:
                throw new InvalidOperationException("另一个固件通道正在更新，完成前不能开始新的更新。");
        }

        // Firmware is never sent while the printer is busy with a job.
        var runtime = await readRuntime(cancellationToken).ConfigureAwait(false);
        if (!runtime.IsOnline || runtime.State is not (BelrarenPrinterState.Idle or BelrarenPrinterState.Finished) || runtime.Busy == true)
            throw new InvalidOperationException("打印机不空闲，打印或其它操作结束后才能更新固件。");

        var remote = context.ConnectionMode == FirmwareConnectionMode.Remote;
        var baseline = remote
            ? await remoteGateway.ReadStatusBaselineAsync(context.DeviceId, cancellationToken).ConfigureAwait(false)
            : await localTransport.ReadStatusBaselineAsync(session.Target, cancellationToken).ConfigureAwait(false);
        var request = new FirmwareUpdateRequest(
            Guid.NewGuid().ToString("N"),
            context.DeviceId,
            context.Release.ReleaseId,
            context.Family,
            channel,
            context.Inventory.UpdateProtocol,
            capability.Transport,
            capability.TriggerMode,
            release.DownloadUrl,
            release.LatestVersion,
            release.Hardware,
            release.Sha256,
            DateTimeOffset.UtcNow,
            baseline.FirmwareUpdatedAt,
            baseline.DownloadUpdatedAt);
        await sessionStore.SaveAsync(request, cancellationToken).ConfigureAwait(false);
        FirmwareCommandResult? result;
        try
        {
            result = remote
                ? await remoteGateway.SubmitAsync(context.DeviceId, request, cancellationToken).ConfigureAwait(false)
                : await localTransport.SubmitAsync(session.Target, request, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await sessionStore.RemoveAsync(request, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        result ??= new FirmwareCommandResult(false, request.RequestId, FirmwareUpdateState.Failed, "no_response", "打印机没有应答固件更新请求。");
        if (!result.Accepted)
            await sessionStore.RemoveAsync(request, CancellationToken.None).ConfigureAwait(false);
        return (request, result);
    }

    /// <summary>
    /// Polls the update until it ends; a missing answer counts as the printer reconnecting, and
    /// the delays follow <see cref="FirmwareMonitorPolicy"/>.
    /// </summary>
    public async IAsyncEnumerable<FirmwareUpdateSnapshot> MonitorAsync(
        PrinterSessionSnapshot session,
        FirmwareUpdateRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        var remote = ModeOf(session.Target) == FirmwareConnectionMode.Remote;
        var reconnects = 0;
        while (true)
        {
            FirmwareUpdateSnapshot? snapshot;
            try
            {
                snapshot = remote
                    ? await remoteGateway.ReadStatusAsync(request.DeviceId, request, cancellationToken).ConfigureAwait(false)
                    : await localTransport.ReadStatusAsync(session.Target, request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or TimeoutException)
            {
                snapshot = null;
            }
            snapshot ??= new FirmwareUpdateSnapshot(request.RequestId, request.Channel, FirmwareUpdateState.AwaitingReconnect, "reconnecting", 0, string.Empty, request.TargetVersion);
            reconnects = snapshot.State == FirmwareUpdateState.AwaitingReconnect ? reconnects + 1 : 0;
            yield return snapshot;
            if (FirmwareMonitorPolicy.ShouldRemoveSession(snapshot.State))
            {
                await sessionStore.RemoveAsync(request, CancellationToken.None).ConfigureAwait(false);
                yield break;
            }
            await Task.Delay(FirmwareMonitorPolicy.NextDelay(snapshot.State, reconnects - 1), cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<FirmwareUpdateRequest?> GetActiveRequestAsync(PrinterFirmwareCheckContext context, FirmwareChannel channel, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        return sessionStore.GetAsync(context.DeviceId, channel, cancellationToken);
    }

    public Task<FirmwareUpdateRequest?> GetAnyActiveRequestAsync(PrinterSessionSnapshot session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A USB target carries no device id (BelrarenProtocolResolver.ResolveUsb): no update is ever submitted for it.
        var deviceId = DeviceIdOf(session.Target);
        return string.IsNullOrWhiteSpace(deviceId) ? Task.FromResult<FirmwareUpdateRequest?>(null) : sessionStore.GetAnyAsync(deviceId, cancellationToken);
    }

    private static FirmwareConnectionMode ModeOf(PrintDispatchTarget target)
        => target.Selection.Protocol == BelrarenProtocolKind.CloudIot ? FirmwareConnectionMode.Remote : FirmwareConnectionMode.Local;

    /// <summary>Cloud sessions carry the cloud device id as their endpoint.</summary>
    private static string DeviceIdOf(PrintDispatchTarget target)
        => target.Selection.Protocol == BelrarenProtocolKind.CloudIot ? target.Selection.Endpoint : target.Selection.DeviceId;
}
