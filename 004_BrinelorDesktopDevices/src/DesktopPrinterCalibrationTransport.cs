/*
 * Adapts one printer session to the calibration contract. Every public call first checks that the
 * target still matches the session's endpoint and protocol, then opens its own adapter from the
 * factory where one is needed and disposes it at method exit. Axis moves and offset writes require
 * an online printer in the Idle or Paused state, and otherwise throw. Z offset reads and saves go
 * through the management transport, but only for local connections and the Tina2S and Tina2C
 * models; a save succeeds only after a polled readback matches the requested value. Semantic reads
 * and commands go to the optional gateway, keyed by device id.
 */
using PriraFen.Core.Printers.Calibration;
using System.Globalization;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// 以当前会话的真实连接语义适配校准模型需要的设备contract。
/// </summary>
public sealed class DesktopPrinterCalibrationTransport : ICalibrationTransport
{
    /// <summary>
    /// Speed value passed with each Z jog request from MoveLegacyZAsync.
    /// </summary>
    private const int CalibrationJogSpeed = 500;
    /// <summary>
    /// Number of readbacks SaveLegacyOffsetAsync tries. There are 300 ms between attempts, so a
    /// save that never matches waits through five delays, about 1.5 s, plus the read time.
    /// </summary>
    private const int PersistReadbackAttempts = 6;

    /// <summary>
    /// The session's Target supplies the endpoint and protocol that EnsureTarget compares against.
    /// It is also the address handed to the adapter factory and the management transport.
    /// </summary>
    private readonly PrinterSessionSnapshot _session;
    private readonly IPrintTransportAdapterFactory _adapterFactory;
    private readonly IPrinterDeviceManagementTransport _managementTransport;
    private readonly IPrinterCalibrationGateway _semanticGateway;

    /// <summary>
    /// 绑定同一打印机与同一连接语义推导的校准目标。
    /// </summary>
    public DesktopPrinterCalibrationTransport(
        PrinterSessionSnapshot session,
        IPrintTransportAdapterFactory adapterFactory,
        IPrinterDeviceManagementTransport managementTransport,
        IPrinterCalibrationGateway? semanticGateway)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _adapterFactory = adapterFactory ?? throw new ArgumentNullException(nameof(adapterFactory));
        // Stored without a null check; the offset methods return null or false when it is null.
        _managementTransport = managementTransport;
        // May be null; the semantic methods then return null or false instead of calling it.
        _semanticGateway = semanticGateway!;
    }

    /// <summary>
    /// 按当前会话目标原样发送旧 G-code；写入前确认打印机处于可校准状态。
    /// </summary>
    public async Task<bool> SendLegacyGCodeAsync(
        CalibrationDeviceTarget target,
        string gcode,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        // Each call creates its own adapter and disposes it when the method exits.
        await using var adapter = _adapterFactory.Create(_session.Target);
        // Throws InvalidOperationException before sending if the printer is offline or not Idle or
        // Paused; the G-code string is sent unchanged.
        await EnsureReadyForCalibrationWriteAsync(adapter, cancellationToken).ConfigureAwait(false);
        return await adapter.SendRawGCodeAsync(gcode, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>为校准协议读取当前目标的连接、状态和忙碌信号。</summary>
    public async Task<CalibrationDeviceObservation> ReadDeviceObservationAsync(
        CalibrationDeviceTarget target,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        await using var adapter = _adapterFactory.Create(_session.Target);
        var runtime = await adapter.GetRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Paused counts as busy here, so ready is true only when the printer is online and neither
        // Printing nor Paused. An offline printer reports busy false and ready false.
        var busy = runtime.IsOnline && runtime.State is
            PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Printing or
            PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Paused;
        return new CalibrationDeviceObservation(
            target.DeviceId,
            DateTimeOffset.UtcNow,
            busy,
            runtime.IsOnline && !busy);
    }

    /// <summary>只读当前传输支持的 Z offset；不可用时返回 null，不能伪造成功或跳过验收。</summary>
    public async Task<decimal?> ReadLegacyOffsetAsync(
        CalibrationDeviceTarget target,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        // Remote (CloudIot) targets and a missing management transport have no readable offset, so
        // the method returns null.
        if (target.Connection != CalibrationConnectionKind.Local ||
            _managementTransport == null)
            return null;
        if (target.Model == CalibrationPrinterModel.Tina2S)
        {
            // Tina2S reads the structured settings; a missing ZOffsetMillimeters value also yields
            // null.
            var settings = await _managementTransport
                .ReadSettingsAsync(_session.Target, cancellationToken)
                .ConfigureAwait(false);
            return settings.ZOffsetMillimeters is { } marlinOffset ? (decimal)marlinOffset : null;
        }
        // Any model other than Tina2S and Tina2C yields null.
        if (target.Model != CalibrationPrinterModel.Tina2C) return null;
        var lines = await _managementTransport
            .ReadParameterLinesAsync(_session.Target, cancellationToken)
            .ConfigureAwait(false);
        // Tina2C parses the offset from parameter lines, with bounds of -20 to 20 passed to the
        // parser; a failed parse yields null.
        return ZOffsetParameterParser.TryParse(
            lines,
            -20m,
            20m,
            out var repetierOffset) ? repetierOffset : null;
    }

    /// <summary>按校准点动速度沿 Z 轴点动指定毫米数；写入前确认打印机处于可校准状态。</summary>
    public async Task<bool> MoveLegacyZAsync(
        CalibrationDeviceTarget target,
        decimal deltaMm,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        await using var adapter = _adapterFactory.Create(_session.Target);
        await EnsureReadyForCalibrationWriteAsync(adapter, cancellationToken).ConfigureAwait(false);
        // The request id is a fresh 32-hex-digit GUID. The Z delta is passed with zero for the two
        // numeric values before it and CalibrationJogSpeed as its speed.
        var receipt = await adapter.ExecuteControlAsync(new PrinterControlRequest(
            Guid.NewGuid().ToString("N"),
            PrinterControlCommand.Jog,
            null,
            0d,
            0d,
            (double)deltaMm,
            CalibrationJogSpeed,
            null), cancellationToken)
            .ConfigureAwait(false);
        // The result is the receipt's Accepted flag.
        return receipt.Accepted;
    }

    /// <summary>
    /// 按 Marlin/Repetier 语义设置 Z offset 并保存。除了写入和落盘 acknowledgement，还
    /// 重新读取当前传输的实际 offset；只有实际值匹配，才允许安全校准进入首层验收。
    /// </summary>
    public async Task<bool> SaveLegacyOffsetAsync(
        CalibrationDeviceTarget target,
        decimal finalOffset,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        bool written;
        // Remote targets and a missing management transport fail immediately, without any write.
        if (target.Connection != CalibrationConnectionKind.Local ||
            _managementTransport == null)
            return false;
        if (target.Model == CalibrationPrinterModel.Tina2S)
        {
            // 写入结束后先释放当前短连接，再读回实际 offset。
            await using (var adapter = _adapterFactory.Create(_session.Target))
            {
                // The readiness check runs on this adapter, but the offset itself is written
                // through the management transport.
                await EnsureReadyForCalibrationWriteAsync(adapter, cancellationToken).ConfigureAwait(false);
                written = await _managementTransport!.WriteZOffsetAsync(
                    _session.Target,
                    (double)finalOffset,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        else if (target.Model == CalibrationPrinterModel.Tina2C)
        {
            // 保留现有固件持久化 acknowledgement；下面的实际读回继续用于所有协议。
            written = await SendLegacyGCodeAsync(
                target,
                "M851 Z" + finalOffset.ToString("0.000", CultureInfo.InvariantCulture),
                cancellationToken).ConfigureAwait(false) &&
                await SendLegacyGCodeAsync(target, "M500", cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Models without a write path fail without writing.
            return false;
        }
        if (!written) return false;
        // Polls the offset up to PersistReadbackAttempts times; a null read or a mismatch waits
        // 300 ms and retries, except after the last attempt.
        for (var attempt = 0; attempt < PersistReadbackAttempts; attempt++)
        {
            var actual = await ReadLegacyOffsetAsync(target, cancellationToken).ConfigureAwait(false);
            // The tolerance is half of the third decimal place. Saving -1.250 and reading back
            // -1.2504 differs by 0.0004 and succeeds; reading back -1.251 differs by 0.001 and
            // retries.
            if (actual != null &&
                Math.Abs(actual.Value - finalOffset) < 0.0005m)
                return true;
            if (attempt + 1 < PersistReadbackAttempts)
                await Task.Delay(TimeSpan.FromMilliseconds(300), cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>读取当前 semantic 校准状态；未连接语义网关时返回 null。</summary>
    public Task<SemanticCalibrationSnapshot?> ReadSemanticStateAsync(
        CalibrationDeviceTarget target,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        return _semanticGateway == null
            ? Task.FromResult<SemanticCalibrationSnapshot?>(null)
            : _semanticGateway.ReadStateAsync(target.DeviceId, cancellationToken);
    }

    /// <summary>提交已通过 semantic 校准核心解释的状态变更命令；未连接语义网关时返回 false。</summary>
    public Task<bool> SubmitSemanticCommandAsync(
        CalibrationDeviceTarget target,
        SemanticCalibrationCommand command,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        return _semanticGateway == null
            ? Task.FromResult(false)
            : _semanticGateway.SubmitAsync(target.DeviceId, command, cancellationToken);
    }

    /// <summary>
    /// 由统一打印控制模型执行绝对回零；不构造平台 G-code，保证串口/TCP 的协议与权限判断一致。
    /// </summary>
    public async Task<bool> HomeAsync(
        CalibrationDeviceTarget target,
        CancellationToken cancellationToken)
    {
        EnsureTarget(target);
        await using var adapter = _adapterFactory.Create(_session.Target);
        await EnsureReadyForCalibrationWriteAsync(adapter, cancellationToken).ConfigureAwait(false);
        // Homes x, y and z together at 900 mm/min under a fresh request id; the result is the
        // receipt's Accepted flag.
        var receipt = await adapter.ExecuteControlAsync(new PrinterControlRequest(
            Guid.NewGuid().ToString("N"),
            PrinterControlCommand.Home,
            HomeAxes: new[] { "x", "y", "z" },
            FeedrateMillimetersPerMinute: 900), cancellationToken)
            .ConfigureAwait(false);
        return receipt.Accepted;
    }

    /// <summary>
    /// 任何会改写偏移或移动轴的动作仅接受在线且处于可校准状态的目标，否则拒绝写入。
    /// </summary>
    private static async Task EnsureReadyForCalibrationWriteAsync(
        IPrintTransportAdapter adapter,
        CancellationToken cancellationToken)
    {
        var runtime = await adapter.GetRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Paused is accepted here as well as Idle, while ReadDeviceObservationAsync reports Paused
        // as busy.
        var safeToAdjust = runtime.IsOnline && runtime.State is
            PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Idle or
            PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Paused;
        if (!safeToAdjust)
            throw new InvalidOperationException(
                "打印机当前不是可安全校准的空闲状态。请刷新设备状态，停止打印任务后再继续校准。");
    }

    private void EnsureTarget(CalibrationDeviceTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Compares the device id with the session endpoint using ordinal comparison, and the
        // connection kind with the one derived from the session protocol; either mismatch throws
        // PrinterSessionChangedException.
        if (!string.Equals(target.DeviceId, _session.Target.Selection.Endpoint, StringComparison.Ordinal) ||
            target.Connection != ResolveConnection(_session.Target.Selection.Protocol))
            throw new PrinterSessionChangedException();
    }

    /// <summary>
    /// CloudIot maps to Remote; every other protocol value maps to Local.
    /// </summary>
    private static CalibrationConnectionKind ResolveConnection(
        PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind protocol) => protocol switch
    {
        PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.CloudIot => CalibrationConnectionKind.Remote,
        _ => CalibrationConnectionKind.Local,
    };
}
