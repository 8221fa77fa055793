/*
 * Sends a prepared G-code artifact to a printer, one dispatch at a time per target. The flow runs
 * a protocol and mode support check, then preflight, then an idle check, then either a direct USB
 * print or an upload followed by an optional start command and a state read-back. DispatchAsync
 * holds a per-target semaphore around DispatchCoreAsync, which creates one adapter per call and
 * disposes it on every exit. When an upload fails, TryProbeUploadAsync inspects the remote file to
 * tell a complete upload from a partial or unknown one. Start confirmation either polls the Wpcp
 * state (ConfirmKcSg2002StartAsync) or reads plain state (ReadConfirmationStateAsync), bounded by
 * the configured timeouts and poll interval.
 */
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

public sealed class PrintDispatchService
{
    /// <summary>
    /// Defaults used when the constructor receives null for the matching argument.
    /// </summary>
    private static readonly TimeSpan DefaultWpcpStartConfirmationTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan DefaultWpcpStatePollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DefaultKcSg2002StartConfirmationTimeout = TimeSpan.FromSeconds(20);

    private readonly PrintPreflightService _preflightService;
    private readonly IPrintTransportAdapterFactory _adapterFactory;
    private readonly TimeSpan _wpcpStartConfirmationTimeout;
    private readonly TimeSpan _wpcpStatePollInterval;
    private readonly TimeSpan _kcSg2002StartConfirmationTimeout;
    /// <summary>
    /// Holds one single-slot semaphore per target key, created on first use and not removed by any
    /// code here. Keys compare case-insensitively, so endpoints that differ only in letter case
    /// share one gate.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _targetGates
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null argument takes its default, and a negative value throws. Zero is allowed: a zero
    /// timeout makes the polling loops end after their first read or skip polling entirely, and a
    /// zero poll interval makes them re-read state without pausing.
    /// </summary>
    public PrintDispatchService(
        PrintPreflightService preflightService,
        IPrintTransportAdapterFactory adapterFactory,
        TimeSpan? wpcpStartConfirmationTimeout = null,
        TimeSpan? wpcpStatePollInterval = null,
        TimeSpan? kcSg2002StartConfirmationTimeout = null)
    {
        _preflightService = preflightService;
        _adapterFactory = adapterFactory;
        _wpcpStartConfirmationTimeout = wpcpStartConfirmationTimeout ?? DefaultWpcpStartConfirmationTimeout;
        _wpcpStatePollInterval = wpcpStatePollInterval ?? DefaultWpcpStatePollInterval;
        _kcSg2002StartConfirmationTimeout = kcSg2002StartConfirmationTimeout ?? DefaultKcSg2002StartConfirmationTimeout;
        if (_wpcpStartConfirmationTimeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(wpcpStartConfirmationTimeout));
        if (_kcSg2002StartConfirmationTimeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(kcSg2002StartConfirmationTimeout));
        if (_wpcpStatePollInterval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(wpcpStatePollInterval));
    }

    /// <summary>
    /// Serializes dispatches to the same printer. Example: protocol WpcpV2, endpoint E and no
    /// device id give the key "WpcpV2|E|", so every request with that selection waits on the same
    /// gate.
    /// </summary>
    public async Task<PrintDispatchResult> DispatchAsync(
        PrintDispatchRequest request,
        IProgress<PrintDispatchProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.JobId);
        var targetKey = string.Join(
            "|",
            request.Target.Selection.Protocol,
            request.Target.Selection.Endpoint,
            request.Target.Selection.DeviceId ?? string.Empty);
        var targetGate = _targetGates.GetOrAdd(targetKey, static _ => new SemaphoreSlim(1, 1));
        // The wait is cancellable. If it is cancelled, the gate was never acquired, and the
        // try/finally that releases it is not entered.
        await targetGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await DispatchCoreAsync(request, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally keeps a throw or cancellation inside the dispatch from leaving
            // the target locked for later requests.
            targetGate.Release();
        }
    }

    /// <summary>
    /// Ordinary refusals come back as a failed PrintDispatchResult: unsupported mode, blocking
    /// preflight, device not idle, storage unavailable, device busy. Upload recovery problems and
    /// an upload-only request that started printing surface as exceptions instead.
    /// </summary>
    private async Task<PrintDispatchResult> DispatchCoreAsync(
        PrintDispatchRequest request,
        IProgress<PrintDispatchProgress>? progress,
        System.Threading.CancellationToken cancellationToken)
    {
        // An unsupported protocol and mode pair returns before preflight or adapter creation.
        // LegacyRepRapUsb gets its own message.
        if (!PrintSubmissionModePolicy.Supports(request.Target.Selection.Protocol, request.Mode))
        {
            return new PrintDispatchResult(
                request.JobId,
                false,
                request.Target.Selection.Protocol,
                null,
                BelrarenPrinterState.Unknown,
                request.Target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb
                    ? "当前 USB 串口协议会直接执行 G-code，不能只保存文件到打印机。"
                    : "当前连接协议不支持所选发送方式。");
        }

        progress?.Report(new PrintDispatchProgress(PrintDispatchStage.Preflight, 2, "正在执行发送前检查"));
        var preflight = await _preflightService.CheckAsync(
                request.Artifact,
                request.Target,
                cancellationToken,
                request.PreflightPolicy)
            .ConfigureAwait(false);
        // Only failed checks with Blocking severity go into the message, joined with a full-width
        // semicolon. A failed "gcode.travel" check also sets the out-of-travel reason code.
        if (!preflight.CanStart)
        {
            var blockingChecks = preflight.Checks
                .Where(check => !check.Passed && check.Severity == PrintPreflightSeverity.Blocking)
                .ToArray();
            var message = string.Join(
                "；",
                blockingChecks.Select(check => check.Message));
            return new PrintDispatchResult(
                request.JobId,
                false,
                request.Target.Selection.Protocol,
                null,
                BelrarenPrinterState.Unknown,
                message,
                blockingChecks.Any(check => check.Id == "gcode.travel")
                    ? "dispatch.out_of_travel"
                    : null);
        }

        // await using disposes the adapter on every return and every throw below.
        await using var adapter = _adapterFactory.Create(request.Target, request.Artifact);
        progress?.Report(new PrintDispatchProgress(PrintDispatchStage.CheckingDevice, 8, "正在确认设备空闲状态"));

        // KcSg2002 targets read the Wpcp state once up front. Its State stands in for
        // GetStateAsync, and its storage and busy flags are checked further down. If that read
        // returns null, the plain state read is used instead.
        var kcSg2002 = IsKcSg2002(request);
        var initialWpcpState = kcSg2002
            ? await adapter.GetWpcpStateAsync(cancellationToken).ConfigureAwait(false)
            : null;
        var transportState = initialWpcpState?.State ?? await adapter.GetStateAsync(cancellationToken).ConfigureAwait(false);
        // Idle and Finished pass. LegacyRepRapUsb reporting Unknown also passes. Every other state
        // stops here: for example, WpcpV2 reporting Printing returns a failure that names the
        // state through DescribeState.
        if (!(request.Target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb
              && transportState == BelrarenPrinterState.Unknown)
            && transportState is not
                (BelrarenPrinterState.Idle or BelrarenPrinterState.Finished))
        {
            // Error always gets its own message. KcSg2002 targets that are not Offline get the
            // wait-until-finished wording. Only KcSg2002 results carry a reason code, from
            // ClassifyBlockedState.
            var text = transportState switch
            {
                BelrarenPrinterState.Error => "打印机当前处于错误状态；请先在设备端处理错误并重新读取状态。",
                _ when kcSg2002 && transportState != BelrarenPrinterState.Offline
                    => "设备当前状态为 " + DescribeState(transportState) + "，请在打印结束后再发送。",
                _ => "设备当前状态为 " + DescribeState(transportState) + "，暂时不能开始新任务。"
            };
            return new PrintDispatchResult(
                request.JobId,
                false,
                request.Target.Selection.Protocol,
                null,
                transportState,
                text,
                kcSg2002 ? ClassifyBlockedState(transportState) : null);
        }

        // On the USB path the adapter runs the whole file itself, so the upload, start and
        // confirmation steps below are skipped. Success is reported as Finished and failure as
        // Idle with "usb.stopped". A USB target whose adapter lacks IUsbPrintTransportAdapter
        // falls through to the upload path instead.
        if (request.Target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb
            && adapter is IUsbPrintTransportAdapter usbAdapter)
        {
            // A missing UsbControl is replaced by a default-constructed one.
            var usbSucceeded = await usbAdapter.PrintAsync(
                    request.Artifact.GCodePath,
                    request.Artifact.GCodeSha256,
                    request.UsbControl ?? new UsbPrintControl(),
                    request.UsbProgress,
                    cancellationToken)
                .ConfigureAwait(false);
            return new PrintDispatchResult(
                request.JobId,
                usbSucceeded,
                request.Target.Selection.Protocol,
                null,
                usbSucceeded ? BelrarenPrinterState.Finished : BelrarenPrinterState.Idle,
                usbSucceeded
                    ? "USB commands acknowledged and motion queue drained."
                    : "USB stopped; motion drained and heater targets confirmed off.",
                usbSucceeded ? null : "usb.stopped");
        }

        // Only the KcSg2002 pre-read can fail here, because a null initialWpcpState matches
        // neither pattern. Either storage flag being false blocks the dispatch.
        if (initialWpcpState is
            { StoragePresent: false } or
            { StorageMounted: false })
        {
            return new PrintDispatchResult(
                request.JobId,
                false,
                request.Target.Selection.Protocol,
                null,
                transportState,
                "打印机存储卡不可用，请检查 TF 卡后重试。",
                "dispatch.storage_unavailable");
        }

        // The null-conditional comparison treats a missing Wpcp state as not busy.
        if (initialWpcpState?.Busy == true)
        {
            return new PrintDispatchResult(
                request.JobId,
                false,
                request.Target.Selection.Protocol,
                null,
                transportState,
                "打印机正在执行其他操作（如回零、停靠或接收文件），请稍后再发送。",
                "dispatch.device_busy");
        }

        // Maps transfer progress onto the 12–80 band of overall progress. For example, 50% becomes
        // 12 + 50 × 0.68 = 46. The throttle limits how often this callback runs.
        var transferProgress = new ThrottledTransferProgress(value =>
        {
            var percent = 12 + Math.Clamp(value.Percent, 0, 100) * 0.68;
            progress?.Report(new PrintDispatchProgress(
                PrintDispatchStage.Uploading,
                percent,
                $"正在发送 G-code · {value.Percent:0}%"));
        });
        progress?.Report(new PrintDispatchProgress(PrintDispatchStage.Uploading, 12, "正在上传或串流 G-code"));
        PrintUploadReceipt receipt;
        // Cancellation passes through unchanged. Any other upload failure is followed by a probe
        // of the remote file before deciding what to do.
        try
        {
            receipt = await adapter.UploadAsync(
                    request.Artifact.GCodePath,
                    request.Mode,
                    transferProgress,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception uploadException) when (uploadException is not OperationCanceledException)
        {
            var probe = await TryProbeUploadAsync(
                    adapter,
                    request.Artifact.GCodePath,
                    request.Mode,
                    cancellationToken)
                .ConfigureAwait(false);
            // The file is complete and the upload cannot have started a print, so the failure is
            // treated as a delivered upload with RemoteFileVerified, and StartedDuringUpload is
            // false.
            if (probe.State == PrintUploadRecoveryState.Complete && !probe.UploadMayStartPrint)
            {
                progress?.Report(new PrintDispatchProgress(
                    PrintDispatchStage.Verifying,
                    84,
                    "连接中断后已确认设备侧文件完整"));
                receipt = new PrintUploadReceipt(
                    probe.RemoteName,
                    PrintUploadConfirmationKind.RemoteFileVerified,
                    false);
            }
            else if (probe.State == PrintUploadRecoveryState.Partial)
            {
                // A partial remote file becomes a residual-file exception, keeping the upload
                // error as the inner exception.
                throw CreateResidualFileException(probe, uploadException);
            }
            else if (probe.State == PrintUploadRecoveryState.Complete && probe.UploadMayStartPrint)
            {
                // The file is complete but the upload may have started a print, so dispatch stops
                // here instead of retrying or sending a start command.
                throw new PrintUploadRecoveryException(
                    "打印机已保存完整文件，但旧协议无法确认上传请求是否同时启动了打印。请先查看打印机状态；软件不会自动重试。",
                    probe,
                    uploadException);
            }
            else
            {
                // Any other probe state rethrows the original upload exception with its stack
                // intact.
                throw;
            }
        }
        // Upload-only must not start printing. If the protocol started a print during upload, this
        // throws rather than returning a result.
        if (request.Mode == PrintSubmissionMode.UploadOnly
            && receipt.StartedDuringUpload)
        {
            throw new InvalidOperationException(
                "所选协议在上传阶段已经启动打印，无法满足仅发送要求。");
        }
        // An unconfirmed upload-only delivery gets a second probe. Complete updates the receipt's
        // name and confirmation through a with-copy, Partial throws, and any other state leaves
        // the receipt as it was.
        if (request.Mode == PrintSubmissionMode.UploadOnly
            && !receipt.IsDeliveryConfirmed)
        {
            var recoveryProbe = await TryProbeUploadAsync(
                    adapter,
                    request.Artifact.GCodePath,
                    request.Mode,
                    cancellationToken)
                .ConfigureAwait(false);
            if (recoveryProbe.State == PrintUploadRecoveryState.Complete)
            {
                receipt = receipt with
                {
                    RemoteName = recoveryProbe.RemoteName,
                    Confirmation = PrintUploadConfirmationKind.RemoteFileVerified
                };
            }
            else if (recoveryProbe.State == PrintUploadRecoveryState.Partial)
            {
                throw CreateResidualFileException(recoveryProbe, null);
            }
        }
        progress?.Report(new PrintDispatchProgress(
            PrintDispatchStage.Verifying,
            84,
            receipt.Confirmation switch
            {
                PrintUploadConfirmationKind.ProtocolCompletionAcknowledged
                    => "旧协议已确认文件完整传输",
                PrintUploadConfirmationKind.RemoteFileVerified
                    => "设备已确认远端文件",
                _ => "当前协议未确认文件完整交付"
            }));
        // The start command is sent only when the upload has not already started the print.
        if (request.Mode == PrintSubmissionMode.UploadAndStart
            && !receipt.StartedDuringUpload)
        {
            progress?.Report(new PrintDispatchProgress(PrintDispatchStage.Starting, 90, "正在发送开始打印命令"));
            await adapter.StartAsync(request.JobId, receipt, cancellationToken).ConfigureAwait(false);
        }

        progress?.Report(new PrintDispatchProgress(
            PrintDispatchStage.Confirming,
            96,
            request.Mode == PrintSubmissionMode.UploadOnly ? "正在确认文件发送结果" : "正在回读设备状态"));

        // The KcSg2002 start confirmation replaces the generic read-back only when this service
        // sent the start command itself.
        if (kcSg2002 && request.Mode == PrintSubmissionMode.UploadAndStart && !receipt.StartedDuringUpload)
        {
            return await ConfirmKcSg2002StartAsync(adapter, request, receipt, progress, cancellationToken)
                .ConfigureAwait(false);
        }

        var state = await ReadConfirmationStateAsync(adapter, request, cancellationToken)
            .ConfigureAwait(false);
        // The acceptance rule depends on mode and protocol. Upload-only needs a confirmed delivery
        // and a state other than Offline or Error. LegacyRepRapUsb, which reaches this point only
        // without the USB adapter, needs Unknown. WpcpV2 needs Starting or Printing. Any other
        // protocol needs one of the five listed states.
        var acceptedState = request.Mode == PrintSubmissionMode.UploadOnly
            ? receipt.IsDeliveryConfirmed
                && state is not (BelrarenPrinterState.Offline or BelrarenPrinterState.Error)
            : request.Target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb
                ? state == BelrarenPrinterState.Unknown
            : request.Target.Selection.Protocol == BelrarenProtocolKind.WpcpV2
                ? state is BelrarenPrinterState.Starting or BelrarenPrinterState.Printing
            : state is
                BelrarenPrinterState.Unknown or
                BelrarenPrinterState.Idle or
                BelrarenPrinterState.Starting or
                BelrarenPrinterState.Printing or
                BelrarenPrinterState.Finished;
        progress?.Report(new PrintDispatchProgress(
            acceptedState ? PrintDispatchStage.Completed : PrintDispatchStage.Failed,
            100,
            acceptedState
                ? request.Mode == PrintSubmissionMode.UploadOnly ? "文件已发送到打印机，未启动打印" : "任务已提交到设备"
                : "设备未确认任务状态"));

        // The message branches follow the same mode and protocol split as acceptedState. A failed
        // upload-only result with unconfirmed delivery gets the storage-check wording.
        return new PrintDispatchResult(
            request.JobId,
            acceptedState,
            request.Target.Selection.Protocol,
            receipt.RemoteName,
            state,
            acceptedState
                ? request.Mode == PrintSubmissionMode.UploadOnly ? "文件已发送到打印机：" + receipt.RemoteName : request.Target.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb ? "所有 G-code 行已获 USB 协议确认；打印完成状态未验证"
                    : "任务已按锁定协议提交"
                : request.Mode == PrintSubmissionMode.UploadOnly && !receipt.IsDeliveryConfirmed
                    ? "文件传输结束，但当前协议没有确认文件完整交付。请检查打印机存储后再操作。"
                : request.Target.Selection.Protocol == BelrarenProtocolKind.WpcpV2
                    ? "文件已上传，但打印机未确认开始打印（设备状态：" + state + "）。"
                : "设备回读状态为 " + state);
    }

    /// <summary>
    /// True only for WpcpV2 targets whose manifest flags KcSg2002. A missing manifest counts as
    /// false.
    /// </summary>
    private static bool IsKcSg2002(PrintDispatchRequest request)
    {
        return request.Target.Selection.Protocol == BelrarenProtocolKind.WpcpV2
            && (request.Target.Manifest?.IsKcSg2002 ?? false);
    }

    /// <summary>
    /// Offline and Unknown map to device_offline, Error maps to printer_error, and every other
    /// state maps to device_not_idle.
    /// </summary>
    private static string ClassifyBlockedState(BelrarenPrinterState state)
    {
        return state switch
        {
            BelrarenPrinterState.Offline or BelrarenPrinterState.Unknown
                => "dispatch.device_offline",
            _ when state == BelrarenPrinterState.Error => "dispatch.printer_error",
            _ => "dispatch.device_not_idle"
        };
    }

    /// <summary>
    /// Polls the Wpcp state until the start is confirmed, fails, or times out. Printing or Paused
    /// counts as started, and so does Finished once Starting has been seen. Offline, Error, Idle or
    /// Finished after Starting, or Idle with an error code all end polling early. Example: the
    /// reads Starting, Starting, Idle set sawStart and then stop with start_failed. Finished
    /// without an earlier Starting keeps polling.
    /// </summary>
    private async Task<PrintDispatchResult> ConfirmKcSg2002StartAsync(
        IPrintTransportAdapter adapter,
        PrintDispatchRequest request,
        PrintUploadReceipt receipt,
        IProgress<PrintDispatchProgress>? progress,
        System.Threading.CancellationToken cancellationToken)
    {
        var startedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        var sawStart = false;
        WpcpState? state;
        BelrarenPrinterState finalState;
        while (true)
        {
            state = await adapter.GetWpcpStateAsync(cancellationToken).ConfigureAwait(false);
            finalState = state?.State ?? BelrarenPrinterState.Unknown;
            if (finalState is BelrarenPrinterState.Printing or BelrarenPrinterState.Paused
                || (finalState == BelrarenPrinterState.Finished && sawStart))
                break;
            // sawStart is set after the started check, so a first read of Finished is not yet
            // treated as a completed start.
            sawStart |= finalState == BelrarenPrinterState.Starting;
            var liveIdleAfterStart = sawStart
                && finalState is BelrarenPrinterState.Idle or BelrarenPrinterState.Finished;
            if (finalState is BelrarenPrinterState.Offline or BelrarenPrinterState.Error
                || liveIdleAfterStart
                || (finalState == BelrarenPrinterState.Idle && state?.ErrorCode is not null)) break;
            // The timeout is checked after each read, so at least one read always happens. The
            // last delay is trimmed to the time remaining.
            if (System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp) >= _kcSg2002StartConfirmationTimeout) break;
            var remainingTime = _kcSg2002StartConfirmationTimeout - System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp);
            var delay = _wpcpStatePollInterval <= remainingTime ? _wpcpStatePollInterval : remainingTime;
            if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        // A null state counts as Unknown, and therefore as device_offline. Example: a timeout
        // while still Starting falls to start_unconfirmed.
        finalState = state?.State ?? BelrarenPrinterState.Unknown;
        var started = finalState is BelrarenPrinterState.Printing or BelrarenPrinterState.Paused
            || (finalState == BelrarenPrinterState.Finished && sawStart);
        var failureReason = started ? null : finalState switch
        {
            BelrarenPrinterState.Error => "dispatch.printer_error",
            BelrarenPrinterState.Offline or BelrarenPrinterState.Unknown => "dispatch.device_offline",
            BelrarenPrinterState.Idle or BelrarenPrinterState.Finished => "dispatch.start_failed",
            _ => "dispatch.start_unconfirmed"
        };
        // Only start_failed adds the device's error code and error message, when present, to the
        // text.
        var text = started
            ? "任务已按锁定协议提交"
            : failureReason == "dispatch.start_failed"
                ? $"文件已上传，但打印机开始打印失败（设备状态：{finalState}" +
                  (state?.ErrorCode is { } errorCode ? "，错误：" + errorCode : string.Empty) +
                  (state?.ErrorMessage is { } errorMessage ? "，原因：" + errorMessage : string.Empty) + "）。"
                : $"文件已上传，但打印机未确认开始打印（设备状态：{finalState}）。";
        progress?.Report(new PrintDispatchProgress(
            started ? PrintDispatchStage.Completed : PrintDispatchStage.Failed,
            100,
            started ? "任务已提交到设备" : "设备未确认任务状态"));
        return new PrintDispatchResult(
            request.JobId,
            started,
            request.Target.Selection.Protocol,
            receipt.RemoteName,
            finalState,
            text,
            failureReason);
    }

    /// <summary>
    /// Makes one read, and polls further only for UploadAndStart on WpcpV2 while the state is
    /// Unknown or Idle. Polling stops on any other state or at the timeout, and the last read is
    /// returned even if it is still Idle, which DispatchCoreAsync then rejects.
    /// </summary>
    private async Task<BelrarenPrinterState> ReadConfirmationStateAsync(
        IPrintTransportAdapter adapter,
        PrintDispatchRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        var state = await adapter.GetStateAsync(cancellationToken).ConfigureAwait(false);
        if (request.Mode != PrintSubmissionMode.UploadAndStart
            || request.Target.Selection.Protocol != BelrarenProtocolKind.WpcpV2
            || state is not (BelrarenPrinterState.Unknown or BelrarenPrinterState.Idle))
        {
            return state;
        }

        var startedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        while (System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp)
               < _wpcpStartConfirmationTimeout)
        {
            var remainingTime = _wpcpStartConfirmationTimeout
                - System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp);
            // Each delay is capped at the time remaining, so polling does not overshoot the
            // timeout.
            var delay = _wpcpStatePollInterval <= remainingTime ? _wpcpStatePollInterval : remainingTime;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            state = await adapter.GetStateAsync(cancellationToken).ConfigureAwait(false);
            if (state is not (BelrarenPrinterState.Unknown or BelrarenPrinterState.Idle))
                break;
        }

        return state;
    }

    /// <summary>
    /// Idle, Finished, Unknown and any unlisted state share the default text.
    /// </summary>
    private static string DescribeState(BelrarenPrinterState state) => state switch
    {
        BelrarenPrinterState.Starting => "正在启动打印",
        BelrarenPrinterState.Printing => "正在打印",
        BelrarenPrinterState.Paused => "已暂停",
        BelrarenPrinterState.Cancelling => "正在取消任务",
        BelrarenPrinterState.Offline => "离线",
        BelrarenPrinterState.Error => "错误",
        _ => "不可用"
    };

    /// <summary>
    /// A missing RemoteBytes is shown as 0 in the byte count.
    /// </summary>
    private static PrintUploadRecoveryException CreateResidualFileException(
        PrintUploadRecoveryProbe probe,
        Exception? innerException)
    {
        return new PrintUploadRecoveryException(
            $"打印机中存在未完整保存的同名文件（{probe.RemoteBytes.GetValueOrDefault():N0}/{probe.ExpectedBytes:N0} 字节）。请删除残留文件后重新发送。",
            probe,
            innerException);
    }

    /// <summary>
    /// Cancellation propagates. Any other probe failure returns the Unsupported probe instead of
    /// throwing, so the caller's decision tree still runs.
    /// </summary>
    private static async Task<PrintUploadRecoveryProbe> TryProbeUploadAsync(
        IPrintTransportAdapter adapter,
        string gcodePath,
        PrintSubmissionMode mode,
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            return await adapter.ProbeUploadAsync(gcodePath, mode, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return PrintUploadRecoveryProbe.Unsupported(gcodePath);
        }
    }

    /// <summary>
    /// Forwards a value on the first report, at 100%, after a rise of at least one point, or after
    /// at least 100 ms since the last forwarded value. Example: last forwarded 40.0; 40.5 after 50
    /// ms is dropped, and 41.0 is forwarded.
    /// </summary>
    private sealed class ThrottledTransferProgress(Action<DeviceTransferProgress> report)
        : IProgress<DeviceTransferProgress>
    {
        private const double MinimumPercentDelta = 1;
        /// <summary>
        /// Stopwatch.Frequency ticks make one second, so dividing by ten gives 100 ms.
        /// </summary>
        private static readonly long MinimumTickDelta = System.Diagnostics.Stopwatch.Frequency / 10;

        private readonly object _sync = new();
        /// <summary>
        /// -1 means nothing has been forwarded yet, so the first value always passes.
        /// </summary>
        private double _lastPercent = -1;
        private long _lastTimestamp;

        public void Report(DeviceTransferProgress value)
        {
            bool shouldReport;
            // The lock makes the decision and its bookkeeping atomic across threads. The callback
            // itself runs outside the lock.
            lock (_sync)
            {
                var percent = Math.Clamp(value.Percent, 0, 100);
                var now = System.Diagnostics.Stopwatch.GetTimestamp();
                shouldReport = _lastPercent < 0
                    || percent >= 100
                    || percent - _lastPercent >= MinimumPercentDelta
                    || now - _lastTimestamp >= MinimumTickDelta;
                if (shouldReport)
                {
                    _lastPercent = percent;
                    _lastTimestamp = now;
                }
            }

            if (shouldReport)
                report(value);
        }
    }
}
