/*
 * Defines the contract that device code uses to read printer state, upload and start G-code jobs,
 * and send control, filament and raw G-code commands, along with the records that control calls
 * carry. An implementation must supply state reading, upload, start and the target-only factory
 * method. Every other member has a default that reports the feature as unavailable. Those defaults
 * signal this differently: some return null, false or an "unsupported" receipt, while file listing
 * and deletion throw NotSupportedException, so callers must handle both.
 */
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Filament;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Only the id and command are required; a request that gives nothing else gets coordinates of 0, a
/// feedrate of 900 and no home axes.
/// </summary>
public sealed record PrinterControlRequest(
    string RequestId,
    PrinterControlCommand Command,
    int? TargetTemperatureCelsius = null,
    double XMillimeters = 0,
    double YMillimeters = 0,
    double ZMillimeters = 0,
    int FeedrateMillimetersPerMinute = 900,
    IReadOnlyList<string>? HomeAxes = null);

public sealed record PrinterControlReceipt(
    string RequestId,
    string Status,
    bool Accepted);

public sealed record PrinterControlResult(
    string RequestId,
    PrinterControlCommand Command,
    bool Accepted,
    bool Confirmed,
    string Message,
    PrinterRuntimeSnapshot? Snapshot = null);

public interface IPrintTransportAdapter : IAsyncDisposable
{
    Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Adapters that don't override this wrap the legacy state in a legacy-protocol snapshot. The
    /// third argument is true unless the state is Printing or Paused, so a Paused printer gives
    /// false.
    /// </summary>
    async Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(CancellationToken cancellationToken)
    {
        var legacyState = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        return new PrinterRuntimeSnapshot(
            Protocol: BelrarenProtocolKind.LegacyEspUdpTcp,
            State: legacyState,
            legacyState is not (BelrarenPrinterState.Printing or BelrarenPrinterState.Paused));
    }

    Task<WpcpState?> GetWpcpStateAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<WpcpState?>(null);
    }

    Task<PrintUploadReceipt> UploadAsync(
        string gcodePath,
        PrintSubmissionMode mode,
        IProgress<DeviceTransferProgress> progress,
        CancellationToken cancellationToken);

    Task<PrintUploadRecoveryProbe?> ProbeUploadAsync(
        string gcodePath,
        PrintSubmissionMode mode,
        CancellationToken cancellationToken)
    {
        return Task.FromResult<PrintUploadRecoveryProbe?>(PrintUploadRecoveryProbe.Unsupported(gcodePath));
    }

    Task<PrinterFilePage> ListFilesAsync(int pageIndex, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("当前打印机协议不支持文件列表。");
    }

    Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("当前打印机协议不支持删除文件。");
    }

    Task<PrinterControlReceipt> ExecuteControlAsync(
        PrinterControlRequest request,
        CancellationToken cancellationToken)
    {
        // The refusal echoes the request id so that the caller can match it to its request.
        return Task.FromResult(new PrinterControlReceipt(request.RequestId, "unsupported", false));
    }

    Task StartAsync(
        string jobId,
        PrintUploadReceipt receipt,
        CancellationToken cancellationToken);

    Task<bool> ExecuteFilamentOperationAsync(
        FilamentOperationKind operation,
        int targetTemperatureCelsius,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }

    Task<bool> StopFilamentOperationAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }

    Task<bool> SendRawGCodeAsync(string gcode, CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }
}

public interface IPrintTransportAdapterFactory
{
    IPrintTransportAdapter Create(PrintDispatchTarget target);

    /// <summary>
    /// Factories that don't override this ignore the artifact and use the target-only overload.
    /// </summary>
    IPrintTransportAdapter Create(PrintDispatchTarget target, PrintArtifactReference artifact)
    {
        return Create(target);
    }
}
