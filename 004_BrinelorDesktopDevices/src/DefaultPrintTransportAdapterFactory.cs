/*
 * Builds a print transport adapter for a locked print target, with one private adapter for each
 * wire protocol: WPCP over HTTP, a legacy ESP UDP/TCP client, a legacy HTTP client, RepRap over
 * USB serial, and an account-based cloud gateway. Callers go through Create, which checks the
 * target and picks the adapter by the selected protocol. Create also passes in the shared
 * HttpClient, a serial port from the factory delegate, the optional remote gateway and the
 * optional upload diagnostic sink. Each adapter maps the common operations (state, snapshot,
 * upload, start, control, filament, raw G-code) onto its own client or gateway. An upload returns
 * a receipt, and StartAsync is then called with that receipt. Axis normalization and jog-axis
 * selection are static helpers that several adapters share.
 */
using PriraFen.Core.Printers.Legacy.Belraren;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Holds only the injected dependencies, so one instance can create many adapters. Every adapter
/// except the cloud one builds its own client from the target when it is created.
/// </summary>
public sealed class DefaultPrintTransportAdapterFactory : IPrintTransportAdapterFactory
{
    /// <summary>
    /// Shared by every WPCP and legacy HTTP client this factory creates; nothing here disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Invoked once per USB adapter, so each USB adapter gets its own serial port. When none is
    /// injected, the default builds a SystemSerialPortAdapter.
    /// </summary>
    private readonly Func<IBelrarenUsbSerialPort> _serialPortFactory;
    /// <summary>
    /// Optional and used only by the cloud protocol. When it is absent, creating a cloud adapter
    /// throws, but constructing the factory still succeeds.
    /// </summary>
    private readonly IRemotePrinterTransportGateway? _remoteGateway;
    /// <summary>
    /// Optional and handed to legacy HTTP adapters, which skip timing reports when it is null.
    /// </summary>
    private readonly ILegacyHttpUploadDiagnosticSink? _legacyHttpUploadDiagnosticSink;

    public DefaultPrintTransportAdapterFactory(
        HttpClient httpClient,
        Func<IBelrarenUsbSerialPort>? serialPortFactory = null,
        IRemotePrinterTransportGateway? remoteGateway = null,
        ILegacyHttpUploadDiagnosticSink? legacyHttpUploadDiagnosticSink = null)
    {
        _httpClient = httpClient;
        _serialPortFactory = serialPortFactory ?? (() => new SystemSerialPortAdapter());
        _remoteGateway = remoteGateway;
        _legacyHttpUploadDiagnosticSink = legacyHttpUploadDiagnosticSink;
    }

    /// <summary>
    /// Without an artifact, the adapters fall back to the local G-code file's own name when naming
    /// the upload.
    /// </summary>
    public IPrintTransportAdapter Create(PrintDispatchTarget target) => CreateCore(target, fileName: null);

    public IPrintTransportAdapter Create(PrintDispatchTarget target, PrintArtifactReference artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // A blank model display name gives null, so the adapters use the local file name.
        // Otherwise the name gains a .gcode extension, e.g. "Bracket" becomes "Bracket.gcode".
        string? fileName = string.IsNullOrWhiteSpace(artifact.ModelDisplayName) ? null : artifact.ModelDisplayName + ".gcode";
        return CreateCore(target, fileName);
    }

    private IPrintTransportAdapter CreateCore(PrintDispatchTarget target, string? fileName)
    {
        ArgumentNullException.ThrowIfNull(target);
        // An unlocked selection throws InvalidOperationException before any client or adapter is
        // built.
        if (!target.Selection.IsLocked)
        {
            throw new InvalidOperationException("Print target protocol is not locked.");
        }

        // The endpoint string means something different in each branch: an HTTP base URI for WPCP
        // and legacy HTTP, an IP literal for ESP, the first serial setting for USB, and the cloud
        // device id for the gateway. For WPCP, the manifest's KcSg2002 flag (false when the
        // manifest is null) goes to both the client and the adapter. The cloud branch throws when
        // no gateway was injected. Any protocol not listed throws NotSupportedException.
        return target.Selection.Protocol switch
        {
            BelrarenProtocolKind.WpcpV2 => new WpcpPrintTransportAdapter(
                new WpcpClient(
                    _httpClient,
                    BuildHttpUri(target.Selection.Endpoint),
                    target.AccessCode,
                    target.Manifest?.IsKcSg2002 == true),
                fileName,
                target.Manifest?.IsKcSg2002 == true),
            BelrarenProtocolKind.LegacyEspUdpTcp => new EspPrintTransportAdapter(
                new LegacyEspPrinterClient(
                    ParseIpAddress(target.Selection.Endpoint),
                    target.EspControlPort,
                    target.EspFilePort),
                fileName),
            BelrarenProtocolKind.LegacyOctoLikeHttp => CreateLegacyHttpAdapter(target, fileName),
            BelrarenProtocolKind.LegacyRepRapUsb => new UsbPrintTransportAdapter(
                _serialPortFactory(),
                new BelrarenSerialPortSettings(
                    target.Selection.Endpoint,
                    target.UsbBaudRate,
                    DataBits: 8,
                    Parity: BelrarenSerialParity.None,
                    StopBits: BelrarenSerialStopBits.One,
                    ResetMode: BelrarenSerialResetMode.Disabled),
                target.MachineType,
                target.UsbFirmwareIdentity,
                target.UsbManagementVersion),
            BelrarenProtocolKind.CloudIot => new RemotePrintTransportAdapter(_remoteGateway ?? throw new InvalidOperationException("当前宿主未配置账号远程打印机网关。"), target.Selection.Endpoint),
            var protocol => throw new NotSupportedException($"Unsupported print protocol: {protocol}.")
        };
    }

    /// <summary>
    /// Looks up the upload mode for the machine type once and hands the same value to both the
    /// client and the adapter, so uploads and diagnostic reports use one mode.
    /// </summary>
    private HttpPrintTransportAdapter CreateLegacyHttpAdapter(PrintDispatchTarget target, string? fileName)
    {
        var mode = BelrarenPrinterRegistry.GetLegacyHttpUploadMode(target.MachineType);
        return new HttpPrintTransportAdapter(new LegacyHttpPrinterClient(
            _httpClient,
            BuildHttpUri(target.Selection.Endpoint),
            target.LegacyApiKey,
            mode), target.MachineType, mode, _legacyHttpUploadDiagnosticSink, fileName);
    }

    private static Uri BuildHttpUri(string endpoint)
    {
        return Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
            ? uri
            : new Uri($"http://{endpoint}/");
    }

    /// <summary>
    /// The ESP client needs an IP address literal. Host names are not resolved and throw
    /// ArgumentException.
    /// </summary>
    private static IPAddress ParseIpAddress(string endpoint)
    {
        return IPAddress.TryParse(endpoint, out IPAddress? address)
            ? address
            : throw new ArgumentException("ESP endpoint must be an IP address.", nameof(endpoint));
    }

    /// <summary>
    /// Null gives an empty array. Entries are trimmed, lower-cased, de-duplicated and filtered to
    /// x, y and z, e.g. [" X", "x", "e", "Y "] becomes ["x", "y"].
    /// </summary>
    private static string[] NormalizeHomeAxes(IReadOnlyList<string>? axes)
    {
        return axes?
            .Where(axis => !string.IsNullOrWhiteSpace(axis))
            .Select(axis => axis.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .Where(axis => axis is "x" or "y" or "z")
            .ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Only one axis is jogged. X wins if its magnitude exceeds 1e-6 mm, then Y; otherwise Z is
    /// returned, even when it is zero. For X=0, Y=5, Z=2 the result is ('Y', 5), and the Z move is
    /// dropped.
    /// </summary>
    private static (char, double) GetSingleJogAxis(PrinterControlRequest request)
    {
        if (Math.Abs(request.XMillimeters) > 1e-6)
        {
            return ('X', request.XMillimeters);
        }
        if (Math.Abs(request.YMillimeters) > 1e-6)
        {
            return ('Y', request.YMillimeters);
        }
        return ('Z', request.ZMillimeters);
    }

    /// <summary>
    /// Forwards each call to the remote gateway, keyed by the cloud device id. It holds no
    /// connection of its own, so disposal does nothing.
    /// </summary>
    private sealed class RemotePrintTransportAdapter : IPrintTransportAdapter
    {
        private readonly IRemotePrinterTransportGateway _gateway;
        private readonly string _cloudDeviceId;
        internal RemotePrintTransportAdapter(IRemotePrinterTransportGateway gateway, string cloudDeviceId) { _gateway = gateway; _cloudDeviceId = cloudDeviceId; }
        /// <summary>
        /// State is taken from a full runtime snapshot request.
        /// </summary>
        public async Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken) => (await GetRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false)).State;
        public Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(CancellationToken cancellationToken) => _gateway.GetRuntimeSnapshotAsync(_cloudDeviceId, cancellationToken);
        /// <summary>
        /// Always throws NotSupportedException regardless of arguments, so only files already
        /// stored on the printer can be started through this adapter.
        /// </summary>
        public Task<PrintUploadReceipt> UploadAsync(string gcodePath, PrintSubmissionMode mode, IProgress<DeviceTransferProgress>? progress, CancellationToken cancellationToken) => throw new NotSupportedException("V3 账号远程协议不支持把电脑本地 G-code 直接上传到打印机；请使用局域网或 USB。相册云文件下载属于独立流程。 ");
        /// <summary>
        /// Only the receipt's RemoteName is used; the job id is ignored. A false reply from the
        /// gateway becomes InvalidOperationException.
        /// </summary>
        public async Task StartAsync(string jobId, PrintUploadReceipt receipt, CancellationToken cancellationToken) { if (!await _gateway.StartFileAsync(_cloudDeviceId, receipt.RemoteName, cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException("打印机未接受启动已存储文件的请求。"); }
        public Task<PrinterFilePage> ListFilesAsync(int pageIndex, CancellationToken cancellationToken) => _gateway.ListFilesAsync(_cloudDeviceId, pageIndex, cancellationToken);
        /// <summary>
        /// A false reply becomes InvalidOperationException here as well.
        /// </summary>
        public async Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken) { if (!await _gateway.DeleteFileAsync(_cloudDeviceId, remotePath, cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException("打印机未接受删除文件请求。"); }
        public Task<PrinterControlReceipt> ExecuteControlAsync(PrinterControlRequest request, CancellationToken cancellationToken) => _gateway.ExecuteControlAsync(_cloudDeviceId, request, cancellationToken);
        /// <summary>
        /// Filament, stop-filament and G-code calls return the gateway's bool unchanged instead of
        /// throwing on false.
        /// </summary>
        public Task<bool> ExecuteFilamentOperationAsync(PriraFen.Core.Printers.Filament.FilamentOperationKind operation, int targetTemperatureCelsius, CancellationToken cancellationToken) => _gateway.ExecuteFilamentOperationAsync(_cloudDeviceId, operation, targetTemperatureCelsius, cancellationToken);
        public Task<bool> StopFilamentOperationAsync(CancellationToken cancellationToken) => _gateway.StopFilamentOperationAsync(_cloudDeviceId, cancellationToken);
        public Task<bool> SendRawGCodeAsync(string gcode, CancellationToken cancellationToken) => _gateway.SendGCodeAsync(_cloudDeviceId, gcode, cancellationToken);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Talks to WPCP printers through WpcpClient, with extra handling for KcSg2002 machines. That
    /// handling covers upload names built from the adapter's creation time, renaming on duplicates,
    /// busy and storage flags in snapshots, and per-instance request ids for job start.
    /// </summary>
    private sealed class WpcpPrintTransportAdapter : IPrintTransportAdapter
    {
        /// <summary>
        /// Counts retries after the first FILE_EXISTS, so a KcSg2002 upload makes at most three
        /// attempts, with duplicate indexes 0, 1 and 2.
        /// </summary>
        private const int MaximumKcSg2002DuplicateRetries = 2;
        private readonly WpcpClient _client;
        private readonly string? _fileName;
        private readonly bool _isKcSg2002;
        /// <summary>
        /// Cached remote name. The first resolve sets it, and a duplicate rename replaces it, so a
        /// later probe looks for the name the upload actually used.
        /// </summary>
        private string? _remoteName;
        /// <summary>
        /// Captured once per adapter, so every KcSg2002 name built by this instance uses the same
        /// time value in any order of retries and probes.
        /// </summary>
        private readonly DateTime _createdLocalTime = DateTime.Now;
        /// <summary>
        /// The first 8 hex digits of a new GUID, fixed for the adapter's lifetime. It suffixes
        /// KcSg2002 start request ids, so repeated starts from one adapter share an id while a new
        /// adapter gets a new one.
        /// </summary>
        private readonly string _attemptNonce = Guid.NewGuid().ToString("N")[..8];

        internal WpcpPrintTransportAdapter(WpcpClient client, string? fileName, bool isKcSg2002)
        {
            _client = client;
            _fileName = fileName;
            _isKcSg2002 = isKcSg2002;
        }

        private string ResolveRemoteName(string gcodePath)
        {
            // Uses duplicate index 0 only when nothing is cached. After a rename, the cached
            // duplicate name wins.
            return _remoteName ??= CreateRemoteName(gcodePath, duplicateIndex: 0);
        }

        private string CreateRemoteName(string gcodePath, int duplicateIndex)
        {
            // The artifact-derived name takes priority over the local file name, and the result
            // always begins with a slash. For non-KcSg2002 printers the duplicate index and
            // creation time are not passed on, so every index gives the same name.
            string displayName = _fileName ?? Path.GetFileName(gcodePath);
            return "/" + (_isKcSg2002
                ? LegacyHttpRemoteFileName.CreateForKcSg2002(displayName, _createdLocalTime, duplicateIndex)
                : LegacyHttpRemoteFileName.CreateForWpcp(displayName));
        }

        public async Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken)
            => (await _client.GetStateAsync(cancellationToken).ConfigureAwait(false)).State;

        public async Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(CancellationToken cancellationToken)
        {
            // Online requires both the core-online flag and a state other than Offline. Busy and
            // the combined present-and-mounted storage flag are reported only for KcSg2002 and are
            // null for other WPCP printers.
            var state = await _client.GetStateAsync(cancellationToken).ConfigureAwait(false);
            return new PrinterRuntimeSnapshot(
                BelrarenProtocolKind.WpcpV2,
                state.State,
                state.CoreOnline && state.State is not BelrarenPrinterState.Offline,
                state.HotendCurrent,
                state.HotendTarget,
                state.BedCurrent,
                state.BedTarget,
                state.ProgressPercent,
                state.RemainingTimeSeconds,
                state.FileName,
                state.Faults,
                state.StorageCheck,
                state.Download,
                _isKcSg2002 ? state.Busy : null,
                state.HomedAxes,
                _isKcSg2002 ? state.StoragePresent && state.StorageMounted : null,
                state.ErrorCode,
                state.ErrorReason,
                state.ErrorMessage,
                state.Sequence,
                state.ErrorFile,
                state.ErrorFilePosition);
        }

        /// <summary>
        /// Returns the client's full WPCP state without mapping it into a runtime snapshot.
        /// </summary>
        public async Task<WpcpState> GetWpcpStateAsync(CancellationToken cancellationToken)
            => await _client.GetStateAsync(cancellationToken).ConfigureAwait(false);

        public async Task<PrintUploadReceipt> UploadAsync(
            string gcodePath,
            PrintSubmissionMode mode,
            IProgress<DeviceTransferProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Starts from the cached name, so a repeated upload on the same adapter reuses any
            // name chosen by an earlier duplicate rename.
            string remoteName = ResolveRemoteName(gcodePath);
            int duplicateIndex = 0;
            long length;
            // Trace for KcSg2002: attempt 1 with index 0 hits FILE_EXISTS, the name is rebuilt
            // with index 1, and duplicateIndex becomes 1. Attempt 2 hits it again, giving index 2
            // and duplicateIndex 2. A third FILE_EXISTS fails the filter (2 < 2 is false) and
            // propagates. Any other error, or any error on a non-KcSg2002 printer, propagates on
            // the first attempt.
            while (true)
            {
                // Reopened on every attempt, so each try starts from byte 0 with a fresh stream.
                // Each stream is disposed at the end of its iteration.
                await using var stream = new FileStream(
                    gcodePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                // Kept outside the loop for the size check that follows the upload.
                length = stream.Length;
                try
                {
                    await _client.UploadFileAsync(remoteName, stream, length, progress, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }
                catch (WpcpRequestException exception) when (
                    _isKcSg2002
                    && string.Equals(exception.ErrorCode, "FILE_EXISTS", StringComparison.Ordinal)
                    && duplicateIndex < MaximumKcSg2002DuplicateRetries)
                {
                    // Updates both the local name and the cache, so the receipt and later probes
                    // use the renamed file.
                    remoteName = _remoteName = CreateRemoteName(gcodePath, duplicateIndex + 1);
                }
                // Reached only after a caught FILE_EXISTS, because success breaks out of the loop
                // before this line.
                duplicateIndex++;
            }

            // Success requires the printer to list the file with exactly the local byte count. A
            // missing file (null) also fails the comparison and throws IOException.
            var remoteFile = await _client.FindFileAsync(remoteName, cancellationToken).ConfigureAwait(false);
            if (remoteFile?.Size != length)
            {
                throw new IOException("WPCP upload completed but remote file size verification failed.");
            }

            // StartedDuringUpload is false, so StartAsync must still be called to print.
            return new PrintUploadReceipt(remoteName, PrintUploadConfirmationKind.RemoteFileVerified, StartedDuringUpload: false);
        }

        /// <summary>
        /// No entry means Missing, an equal size means Complete, and any other size means Partial.
        /// It uses the same cached name as UploadAsync, so renamed KcSg2002 files are found only on
        /// the adapter that uploaded them. The three trailing flags are fixed here, whereas the
        /// legacy HTTP probe derives two of them from the mode.
        /// </summary>
        public async Task<PrintUploadRecoveryProbe> ProbeUploadAsync(string gcodePath, PrintSubmissionMode mode, CancellationToken cancellationToken)
        {
            long expectedBytes = new FileInfo(gcodePath).Length;
            string remoteName = ResolveRemoteName(gcodePath);
            var file = await _client.FindFileAsync(remoteName, cancellationToken).ConfigureAwait(false);
            return file is null
                ? new PrintUploadRecoveryProbe(PrintUploadRecoveryState.Missing, remoteName, expectedBytes, null, true, true, false)
                : new PrintUploadRecoveryProbe(
                    file.Size == expectedBytes ? PrintUploadRecoveryState.Complete : PrintUploadRecoveryState.Partial,
                    remoteName,
                    expectedBytes,
                    file.Size,
                    true,
                    true,
                    false);
        }

        public async Task StartAsync(string jobId, PrintUploadReceipt receipt, CancellationToken cancellationToken)
        {
            // KcSg2002 printers get the truncated job id plus this adapter's nonce as the request
            // id; other WPCP printers get the job id unchanged. The file is always started from
            // "tf" storage at the receipt's remote path.
            var result = await _client.ExecuteCommandAsync(_isKcSg2002 ? CreateAttemptRequestId(jobId) : jobId, "job.start", new Dictionary<string, object?>
            {
                ["storage"] = "tf",
                ["path"] = receipt.RemoteName
            }, cancellationToken).ConfigureAwait(false);
            // Only accepted or completed count as success; any other status, including null,
            // throws.
            if (result.Status is not ("accepted" or "completed"))
            {
                throw new InvalidDataException($"WPCP job.start returned unsupported status '{result.Status}'.");
            }
        }

        /// <summary>
        /// Caps the job-id part at 55 characters, so the result is at most 64: a 60-character id
        /// keeps its first 55, then a hyphen and 8 nonce digits make 64.
        /// </summary>
        private string CreateAttemptRequestId(string jobId)
            => $"{(jobId.Length > 55 ? jobId[..55] : jobId)}-{_attemptNonce}";

        public Task<PrinterFilePage> ListFilesAsync(int pageIndex, CancellationToken cancellationToken)
            => _client.GetFilesAsync(pageIndex, cancellationToken);

        public Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken)
            => _client.DeleteFileAsync(Guid.NewGuid().ToString("N"), remotePath, cancellationToken);

        public async Task<PrinterControlReceipt> ExecuteControlAsync(PrinterControlRequest request, CancellationToken cancellationToken)
        {
            // This switch and the next must list the same commands. The first picks the WPCP
            // command name, the second its parameters, and any other command throws
            // NotSupportedException here before parameters are built.
            string command = request.Command switch
            {
                PrinterControlCommand.Pause => "job.pause",
                PrinterControlCommand.Resume => "job.resume",
                PrinterControlCommand.Cancel => "job.cancel",
                PrinterControlCommand.SetHotendTemperature => "thermal.set_hotend",
                PrinterControlCommand.SetBedTemperature => "thermal.set_bed",
                PrinterControlCommand.Jog => "motion.jog",
                PrinterControlCommand.Home => "motion.home",
                PrinterControlCommand.DisableMotors => "motion.motors.disable",
                var unsupported => throw new NotSupportedException(unsupported.ToString())
            };
            // Pause, resume, cancel and disable-motors send an empty dictionary. Temperature
            // commands need TargetTemperatureCelsius and throw InvalidOperationException from
            // Value when it is null. Jog sends all three distances and the feedrate, and home
            // sends the normalized axis list.
            object? parameters = request.Command switch
            {
                PrinterControlCommand.Pause or PrinterControlCommand.Resume or PrinterControlCommand.Cancel
                    or PrinterControlCommand.DisableMotors => new Dictionary<string, object?>(),
                PrinterControlCommand.SetHotendTemperature => new { toolId = 0, target = request.TargetTemperatureCelsius!.Value },
                PrinterControlCommand.SetBedTemperature => new { target = request.TargetTemperatureCelsius!.Value },
                PrinterControlCommand.Jog => new
                {
                    xMillimeters = request.XMillimeters,
                    yMillimeters = request.YMillimeters,
                    zMillimeters = request.ZMillimeters,
                    feedrateMillimetersPerMinute = request.FeedrateMillimetersPerMinute
                },
                PrinterControlCommand.Home => new { axes = NormalizeHomeAxes(request.HomeAxes) },
                var unsupported => throw new NotSupportedException(unsupported.ToString())
            };
            // The caller's request id is passed through so the receipt can be matched to the
            // request.
            var result = await _client.ExecuteCommandAsync(request.RequestId, command, parameters, cancellationToken)
                .ConfigureAwait(false);
            // Success is true only for accepted or completed. Other statuses come back in the
            // receipt rather than as exceptions.
            return new PrinterControlReceipt(
                request.RequestId,
                result.Status,
                result.Status is "accepted" or "completed");
        }

        public async Task<bool> ExecuteFilamentOperationAsync(
            PriraFen.Core.Printers.Filament.FilamentOperationKind operation,
            int targetTemperatureCelsius,
            CancellationToken cancellationToken)
        {
            // Unknown operations throw ArgumentOutOfRangeException before anything is sent.
            string command = operation switch
            {
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Load => "filament.load",
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Unload => "filament.unload",
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Change => "filament.change",
                var unsupported => throw new ArgumentOutOfRangeException(nameof(operation), unsupported, null)
            };
            // Each call gets a new GUID request id and always targets tool 0 at the given
            // temperature. The bool is true when the printer accepted or completed the command.
            var result = await _client.ExecuteCommandAsync(
                Guid.NewGuid().ToString("N"),
                command,
                new { toolId = 0, target = targetTemperatureCelsius },
                cancellationToken).ConfigureAwait(false);
            return result.Status is "accepted" or "completed";
        }

        public async Task<bool> StopFilamentOperationAsync(CancellationToken cancellationToken)
        {
            // Cancels the filament operation on tool 0 with a fresh request id of its own.
            var result = await _client.ExecuteCommandAsync(
                Guid.NewGuid().ToString("N"),
                "filament.cancel",
                new { toolId = 0 },
                cancellationToken).ConfigureAwait(false);
            return result.Status is "accepted" or "completed";
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Drives legacy ESP printers mostly with G-code strings sent through the client, plus its
    /// dedicated upload, cancel, jog and temperature calls.
    /// </summary>
    private sealed class EspPrintTransportAdapter : IPrintTransportAdapter
    {
        private readonly LegacyEspPrinterClient _client;
        private readonly string? _fileName;

        internal EspPrintTransportAdapter(LegacyEspPrinterClient client, string? fileName)
        {
            _client = client;
            _fileName = fileName;
        }

        public Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken)
            => _client.GetStateAsync(cancellationToken);

        public async Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(CancellationToken cancellationToken)
        {
            // The state read must succeed; only the temperature read below is allowed to fail.
            var state = await _client.GetStateAsync(cancellationToken).ConfigureAwait(false);
            BelrarenTemperatureSnapshot temperatures;
            try
            {
                temperatures = await _client.GetTemperaturesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is TimeoutException or InvalidDataException or SocketException)
            {
                // Keep the printer-reported state and leave unknown telemetry unknown.
                temperatures = BelrarenTemperatureSnapshot.Empty;
            }
            // Unknown counts as offline here, alongside Offline.
            bool isOnline = state is not (BelrarenPrinterState.Unknown or BelrarenPrinterState.Offline);
            // Hotend temperature uses the general tool reading and falls back to tool 0. Targets,
            // progress and all other fields stay null, since this adapter reads only state and
            // temperatures.
            return new PrinterRuntimeSnapshot(
                BelrarenProtocolKind.LegacyEspUdpTcp,
                state,
                isOnline,
                temperatures.Tool ?? temperatures.Tool0,
                null,
                temperatures.Bed,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null);
        }

        public async Task<PrintUploadReceipt> UploadAsync(
            string gcodePath,
            PrintSubmissionMode mode,
            IProgress<DeviceTransferProgress>? progress,
            CancellationToken cancellationToken)
        {
            // File.ReadLines enumerates the file lazily while the client sends it. The artifact
            // name takes priority over the local file name.
            var result = await _client.UploadAsync(
                _fileName ?? Path.GetFileName(gcodePath),
                File.ReadLines(gcodePath),
                progress,
                cancellationToken).ConfigureAwait(false);
            // The receipt carries the short file name the client reports, which StartAsync then
            // selects. Confirmation is only the protocol's completion acknowledgement, not a
            // remote size check.
            return new PrintUploadReceipt(result.ShortFileName, PrintUploadConfirmationKind.ProtocolCompletionAcknowledged, StartedDuringUpload: false);
        }

        public async Task StartAsync(string jobId, PrintUploadReceipt receipt, CancellationToken cancellationToken)
        {
            // M23 selects the stored file and M24 starts it. The order matters because M24 starts
            // or resumes whichever file is currently selected.
            await _client.SendGCodeAsync($"M23 {receipt.RemoteName}", cancellationToken).ConfigureAwait(false);
            await _client.SendGCodeAsync("M24", cancellationToken).ConfigureAwait(false);
        }

        public async Task<PrinterControlReceipt> ExecuteControlAsync(PrinterControlRequest request, CancellationToken cancellationToken)
        {
            // Success for every supported command means the send or client call returned without
            // throwing. Unknown commands return an unsupported receipt instead of throwing.
            switch (request.Command)
            {
                case PrinterControlCommand.Pause:
                    await _client.SendGCodeAsync("M25", cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Resume:
                    await _client.SendGCodeAsync("M24", cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Cancel:
                    await _client.CancelAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.SetHotendTemperature:
                    // M104 sets the hotend target. A null TargetTemperatureCelsius throws
                    // InvalidOperationException before anything is sent.
                    await _client.SendGCodeAsync($"M104 S{request.TargetTemperatureCelsius!.Value}", cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.SetBedTemperature:
                    // M140 sets the bed target, with the same rule for a null temperature.
                    await _client.SendGCodeAsync($"M140 S{request.TargetTemperatureCelsius!.Value}", cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Jog:
                    // Only one axis is moved, chosen by GetSingleJogAxis.
                    var (axis, distance) = GetSingleJogAxis(request);
                    await _client.JogAsync(axis, distance, cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Home:
                    // Trace: axes ["y", "x"] give "YX" and "G28 Y0 X0". Only the exact order x, y,
                    // z yields "XYZ" and a plain G28 that homes all axes, so ["z", "y", "x"] still
                    // sends "G28 Z0 Y0 X0".
                    string axes = string.Concat(NormalizeHomeAxes(request.HomeAxes)).ToUpperInvariant();
                    string gcode = axes == "XYZ"
                        ? "G28"
                        : "G28 " + string.Join(' ', axes.Select(axis => $"{axis}0"));
                    await _client.SendGCodeAsync(gcode, cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.DisableMotors:
                    // M18 disables the stepper motors.
                    await _client.SendGCodeAsync("M18", cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    return new PrinterControlReceipt(request.RequestId, "unsupported", false);
            }
            return new PrinterControlReceipt(request.RequestId, "accepted", true);
        }

        public async Task<bool> ExecuteFilamentOperationAsync(
            PriraFen.Core.Printers.Filament.FilamentOperationKind operation,
            int targetTemperatureCelsius,
            CancellationToken cancellationToken)
        {
            // M701 loads and M702 unloads filament on tool 0, and M600 starts a filament change.
            // Unknown operations throw before anything is sent.
            string action = operation switch
            {
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Load => "M701 T0",
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Unload => "M702 T0",
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Change => "M600 B0 T0",
                var unsupported => throw new ArgumentOutOfRangeException(nameof(operation), unsupported, null)
            };
            // M104 T0 sets the tool 0 target before the action is sent.
            await _client.SendGCodeAsync($"M104 T0 S{targetTemperatureCelsius}", cancellationToken).ConfigureAwait(false);
            try
            {
                await _client.SendGCodeAsync(action, cancellationToken).ConfigureAwait(false);
                // True means the action was sent without error. Exceptions still propagate after
                // the finally block runs.
                return true;
            }
            finally
            {
                // A timed-out operation may still finish later; always release/stop the heater.
                await _client.SendGCodeAsync("M104 S0", CancellationToken.None).ConfigureAwait(false);
            }
        }

        public async Task<bool> StopFilamentOperationAsync(CancellationToken cancellationToken)
        {
            // M410 is a quick stop of motion. The heater-off after it ignores the caller's token,
            // so a cancelled token does not skip it once M410 has been sent.
            await _client.SendGCodeAsync("M410", cancellationToken).ConfigureAwait(false);
            await _client.SendGCodeAsync("M104 S0", CancellationToken.None).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Always true once the send returns; failures surface as exceptions, never as false.
        /// </summary>
        public async Task<bool> SendRawGCodeAsync(string gcode, CancellationToken cancellationToken)
        {
            await _client.SendGCodeAsync(gcode, cancellationToken).ConfigureAwait(false);
            return true;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Uploads to legacy HTTP printers with progress and timing diagnostics, probes the printer's
    /// file list for an earlier upload, and maps control commands onto the client's named calls.
    /// </summary>
    private sealed class HttpPrintTransportAdapter : IPrintTransportAdapter
    {
        private readonly LegacyHttpPrinterClient _client;
        private readonly string? _fileName;
        private readonly string _machineType;
        private readonly BelrarenLegacyUploadMode _uploadMode;
        private readonly ILegacyHttpUploadDiagnosticSink? _diagnosticSink;

        internal HttpPrintTransportAdapter(
            LegacyHttpPrinterClient client,
            string machineType,
            BelrarenLegacyUploadMode uploadMode,
            ILegacyHttpUploadDiagnosticSink? diagnosticSink,
            string? fileName)
        {
            _client = client;
            _machineType = machineType;
            _uploadMode = uploadMode;
            _diagnosticSink = diagnosticSink;
            _fileName = fileName;
        }

        public Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken)
            => _client.GetStateAsync(cancellationToken);

        public Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(CancellationToken cancellationToken)
            => _client.GetRuntimeSnapshotAsync(cancellationToken);

        public async Task<PrintUploadReceipt> UploadAsync(
            string gcodePath,
            PrintSubmissionMode mode,
            IProgress<DeviceTransferProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Read before the stream opens and used for progress totals and the diagnostic report.
            long contentLength = new FileInfo(gcodePath).Length;
            // ProbeUploadAsync builds the same name from the same inputs, so it can find this
            // upload later.
            string remoteName = LegacyHttpRemoteFileName.Create(_fileName ?? Path.GetFileName(gcodePath));
            await using var stream = new FileStream(
                gcodePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Progress starts at 0 of the full length before any bytes are read, and reaches full
            // only after the client returns.
            progress?.Report(new DeviceTransferProgress(0, contentLength));
            // Wraps the file stream so progress follows the bytes the client reads.
            await using var progressStream = new ProgressReportingReadStream(stream, contentLength, progress, true);
            // In upload-and-start mode the client is asked to start the file, and the receipt
            // records that the print already started.
            bool startAfterUpload = mode == PrintSubmissionMode.UploadAndStart;
            long startedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // Stays 0 until the client's callback fires. A value of 0 makes the report leave the
            // body and response times null.
            long requestBodyCompletedTimestamp = 0;
            Exception? failure = null;
            try
            {
                // The callback may run on another thread. CompareExchange against 0 keeps only the
                // first timestamp, and Volatile.Read in the finally block reads the stored value.
                var result = await _client.UploadAsync(
                    progressStream,
                    remoteName,
                    startAfterUpload,
                    cancellationToken,
                    requestBodySerialized: () => Interlocked.CompareExchange(
                        ref requestBodyCompletedTimestamp,
                        System.Diagnostics.Stopwatch.GetTimestamp(),
                        0)).ConfigureAwait(false);
                progress?.Report(new DeviceTransferProgress(contentLength, contentLength));
                // Confirmation is RemoteFileVerified only when the client confirmed the remote
                // name; otherwise it is None.
                return new PrintUploadReceipt(
                    result.RemoteName,
                    result.RemoteNameConfirmed
                        ? PrintUploadConfirmationKind.RemoteFileVerified
                        : PrintUploadConfirmationKind.None,
                    startAfterUpload);
            }
            catch (Exception exception)
            {
                // Recorded only so the finally block can report the failure type; the exception is
                // rethrown unchanged.
                failure = exception;
                throw;
            }
            finally
            {
                // Runs on success, failure and cancellation alike, after the upload call returns
                // or throws.
                ReportUploadDiagnostic(
                    contentLength,
                    startedTimestamp,
                    Volatile.Read(ref requestBodyCompletedTimestamp),
                    System.Diagnostics.Stopwatch.GetTimestamp(),
                    failure);
            }
        }

        private void ReportUploadDiagnostic(
            long contentLength,
            long startedTimestamp,
            long requestBodyCompletedTimestamp,
            long completedTimestamp,
            Exception? failure)
        {
            // With no sink there is nothing to compute or report.
            if (_diagnosticSink is null)
            {
                return;
            }
            // Example: a total of 10 s with the body finished at 7 s gives body 7 s and response 3
            // s, the time after the body was sent.
            TimeSpan total = System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp, completedTimestamp);
            TimeSpan? body = requestBodyCompletedTimestamp <= 0
                ? null
                : System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp, requestBodyCompletedTimestamp);
            TimeSpan? response = body is null ? null : total - body.Value;
            try
            {
                // Only the exception's type name is reported, not its message.
                _diagnosticSink.Report(new LegacyHttpUploadDiagnostic(
                    _machineType,
                    _uploadMode,
                    contentLength,
                    body,
                    response,
                    total,
                    Succeeded: failure is null,
                    failure?.GetType().Name));
            }
            catch (Exception)
            {
                // Diagnostics must not change upload success/failure semantics.
            }
        }

        /// <summary>
        /// Scans at most 100 pages and stops early when a page says there is no more. It looks for
        /// a non-directory entry whose name, or the last segment of its path with backslashes
        /// turned into slashes, matches the expected remote name ignoring case. A hit returns the
        /// printer's own path, marked Complete or Partial by size. No hit returns Missing with the
        /// computed name.
        /// </summary>
        public async Task<PrintUploadRecoveryProbe> ProbeUploadAsync(string gcodePath, PrintSubmissionMode mode, CancellationToken cancellationToken)
        {
            long expectedBytes = new FileInfo(gcodePath).Length;
            string remoteName = LegacyHttpRemoteFileName.Create(_fileName ?? Path.GetFileName(gcodePath));
            for (int pageIndex = 0; pageIndex < 100; pageIndex++)
            {
                var page = await _client.GetFilesAsync(pageIndex, cancellationToken).ConfigureAwait(false);
                var file = page.Entries.FirstOrDefault(item => !item.IsDirectory && (
                    string.Equals(item.Name, remoteName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        Path.GetFileName(item.Path.Replace('\\', '/')),
                        remoteName,
                        StringComparison.OrdinalIgnoreCase)));
                if (file is not null)
                {
                    // The last two flags follow the submission mode: upload-only sets the first,
                    // and upload-and-start sets the second.
                    return new PrintUploadRecoveryProbe(
                        file.SizeBytes == expectedBytes ? PrintUploadRecoveryState.Complete : PrintUploadRecoveryState.Partial,
                        file.Path,
                        expectedBytes,
                        file.SizeBytes,
                        true,
                        mode == PrintSubmissionMode.UploadOnly,
                        mode == PrintSubmissionMode.UploadAndStart);
                }
                if (!page.HasMore)
                {
                    break;
                }
            }
            return new PrintUploadRecoveryProbe(PrintUploadRecoveryState.Missing, remoteName, expectedBytes, null, true, mode == PrintSubmissionMode.UploadOnly, mode == PrintSubmissionMode.UploadAndStart);
        }

        /// <summary>
        /// Starts the file by the receipt's remote name; the job id is not used.
        /// </summary>
        public Task StartAsync(string jobId, PrintUploadReceipt receipt, CancellationToken cancellationToken)
            => _client.StartLocalFileAsync(receipt.RemoteName, cancellationToken);

        public Task<PrinterFilePage> ListFilesAsync(int pageIndex, CancellationToken cancellationToken)
            => _client.GetFilesAsync(pageIndex, cancellationToken);

        public Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken)
            => _client.DeleteLocalFileAsync(remotePath, cancellationToken);

        /// <summary>
        /// Control commands map onto the client's named calls, with DisableMotors sent as raw M18.
        /// Success means the call returned without throwing, and other commands give an unsupported
        /// receipt.
        /// </summary>
        public async Task<PrinterControlReceipt> ExecuteControlAsync(PrinterControlRequest request, CancellationToken cancellationToken)
        {
            switch (request.Command)
            {
                case PrinterControlCommand.Pause:
                    await _client.PauseAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Resume:
                    await _client.ResumeAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Cancel:
                    await _client.CancelAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.SetHotendTemperature:
                    // Temperature commands need TargetTemperatureCelsius; a null value throws
                    // InvalidOperationException before sending.
                    await _client.SetHotendTemperatureAsync(request.TargetTemperatureCelsius!.Value, cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.SetBedTemperature:
                    await _client.SetBedTemperatureAsync(request.TargetTemperatureCelsius!.Value, cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Jog:
                    // Unlike the ESP adapter, all three jog distances are passed through.
                    await _client.JogAsync(request.XMillimeters, request.YMillimeters, request.ZMillimeters, cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.Home:
                    await _client.HomeAsync(NormalizeHomeAxes(request.HomeAxes), cancellationToken).ConfigureAwait(false);
                    break;
                case PrinterControlCommand.DisableMotors:
                    await _client.SendRawGCodeAsync("M18", cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    return new PrinterControlReceipt(request.RequestId, "unsupported", false);
            }
            return new PrinterControlReceipt(request.RequestId, "accepted", true);
        }

        public async Task<bool> ExecuteFilamentOperationAsync(
            PriraFen.Core.Printers.Filament.FilamentOperationKind operation,
            int targetTemperatureCelsius,
            CancellationToken cancellationToken)
        {
            // Same sequence as the ESP adapter, sent as raw G-code: set the tool 0 target, run the
            // action, then send M104 S0.
            string action = operation switch
            {
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Load => "M701 T0",
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Unload => "M702 T0",
                PriraFen.Core.Printers.Filament.FilamentOperationKind.Change => "M600 B0 T0",
                var unsupported => throw new ArgumentOutOfRangeException(nameof(operation), unsupported, null)
            };
            await _client.SendRawGCodeAsync($"M104 T0 S{targetTemperatureCelsius}", cancellationToken).ConfigureAwait(false);
            try
            {
                await _client.SendRawGCodeAsync(action, cancellationToken).ConfigureAwait(false);
                return true;
            }
            finally
            {
                // A timed-out operation may still finish later; always release/stop the heater.
                await _client.SendRawGCodeAsync("M104 S0", CancellationToken.None).ConfigureAwait(false);
            }
        }

        public async Task<bool> StopFilamentOperationAsync(CancellationToken cancellationToken)
        {
            // Quick stop with M410, then heater off with CancellationToken.None, so a cancelled
            // token does not skip it once M410 has been sent.
            await _client.SendRawGCodeAsync("M410", cancellationToken).ConfigureAwait(false);
            await _client.SendRawGCodeAsync("M104 S0", CancellationToken.None).ConfigureAwait(false);
            return true;
        }

        public async Task<bool> SendRawGCodeAsync(string gcode, CancellationToken cancellationToken)
        {
            // Always true once the send returns; failures surface as exceptions.
            await _client.SendRawGCodeAsync(gcode, cancellationToken).ConfigureAwait(false);
            return true;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Runs RepRap printers over serial: snapshots read temperatures, uploads stream the file as a
    /// live print, and management control requires a confirmed management version. It owns its
    /// client, and it is the only adapter here whose disposal does real work.
    /// </summary>
    private sealed class UsbPrintTransportAdapter : IPrintTransportAdapter, IAsyncDisposable, IUsbPrintTransportAdapter
    {
        private readonly RepRapUsbPrintClient _client;
        private readonly BelrarenSerialPortSettings _settings;
        private readonly string? _expectedMachineType;
        private readonly string? _expectedIdentity;
        private readonly int _managementVersion;

        /// <summary>
        /// The client wraps the serial port passed in, and the port is used only through that
        /// client afterwards.
        /// </summary>
        internal UsbPrintTransportAdapter(IBelrarenUsbSerialPort serialPort, BelrarenSerialPortSettings settings, string? expectedMachineType, string? expectedIdentity, int managementVersion)
        {
            _client = new RepRapUsbPrintClient(serialPort);
            _settings = settings;
            _expectedMachineType = expectedMachineType;
            _expectedIdentity = expectedIdentity;
            _managementVersion = managementVersion;
        }

        /// <summary>
        /// Always Unknown, without touching the port; live data comes from GetRuntimeSnapshotAsync.
        /// </summary>
        public Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken)
            => Task.FromResult(BelrarenPrinterState.Unknown);

        /// <summary>
        /// Each snapshot reads temperatures through the client, passing the expected machine type
        /// and identity.
        /// </summary>
        public Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(CancellationToken cancellationToken)
            => _client.ReadTemperatureAsync(_settings, _expectedMachineType, _expectedIdentity, cancellationToken, true);

        public async Task<PrinterControlReceipt> ExecuteControlAsync(PrinterControlRequest request, CancellationToken cancellationToken)
        {
            // Both the configured version and the version in the client's last identity must equal
            // 1; otherwise the command is never sent.
            if (_managementVersion != 1 || _client.LastIdentity.UsbManagementVersion != 1) throw new NotSupportedException("USB management capability was not confirmed.");
            string command = UsbManagementProtocol.Encode(request);
            var lines = await _client.SendManagementCommandAsync(command, cancellationToken).ConfigureAwait(false);
            // Accepted means exactly one USBCTRL:DONE line, and rejected means any line starting
            // with USBCTRL:REJECT. For ["ok", "USBCTRL:DONE"] the result is completed. Two DONE
            // lines make accepted false, and with no reject line that counts as unknown.
            bool accepted = lines.Count(line => line == "USBCTRL:DONE") == 1, rejected = lines.Any(line => line.StartsWith("USBCTRL:REJECT", StringComparison.Ordinal));
            // Neither outcome, or both, throws IOException instead of producing a receipt.
            if ((!accepted && !rejected) || (accepted && rejected)) throw new IOException("USB control outcome is unknown; do not retry automatically.");
            return new PrinterControlReceipt(request.RequestId, accepted ? "completed" : "rejected", accepted && !rejected);
        }

        public async Task<PrintUploadReceipt> UploadAsync(
            string gcodePath,
            PrintSubmissionMode mode,
            IProgress<DeviceTransferProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Connects with zero reconnect attempts, then checks the reported machine type before
            // any G-code is sent.
            UsbPrinterIdentity identity = await _client.ConnectAsync(
                _settings,
                maximumReconnectAttempts: 0,
                cancellationToken).ConfigureAwait(false);
            if (!UsbPrinterIdentityMatcher.IsMatch(identity, _expectedMachineType))
            {
                throw new InvalidDataException(
                    $"USB M115 机型不匹配：期望 {_expectedMachineType}，实际 {identity.MachineType ?? "未报告"}。");
            }
            // Sending the lines runs the print, so the receipt marks the job as started during
            // upload and StartAsync does nothing.
            await _client.SendFileAsync(File.ReadLines(gcodePath), progress, cancellationToken)
                .ConfigureAwait(false);
            // The receipt name is just the local file name, with no remote confirmation.
            return new PrintUploadReceipt(Path.GetFileName(gcodePath), PrintUploadConfirmationKind.None, StartedDuringUpload: true);
        }

        public Task StartAsync(string jobId, PrintUploadReceipt receipt, CancellationToken cancellationToken)
            => Task.CompletedTask;

        public ValueTask DisposeAsync() => _client.DisposeAsync();

        /// <summary>
        /// Hashes the file with SHA-256 and compares it to the expected hex digest ignoring case,
        /// so any change since preflight blocks printing before the port is connected. The text
        /// then loses a leading BOM and is split on newlines into commands. After that the printer
        /// is connected and its identity checked, and the client runs the print with the given
        /// control and progress.
        /// </summary>
        public async Task<bool> PrintAsync(string path, string expectedSha256, UsbPrintControl control, IProgress<UsbPrintProgress>? progress, CancellationToken cancellationToken)
        {
            byte[] bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("G-code changed after preflight; USB printing is blocked.");
            // Decoded from the same buffer that was hashed, so the commands match the checked
            // content exactly.
            var commands = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Split('\n');
            progress?.Report(new UsbPrintProgress("Connecting", 0));
            UsbPrinterIdentity identity = await _client.ConnectAsync(_settings, 0, cancellationToken).ConfigureAwait(false);
            if (!UsbPrinterIdentityMatcher.IsMatch(identity, _expectedMachineType))
                throw new InvalidDataException("USB M115 machine identity does not match the locked target.");
            return await _client.PrintAsync(commands, control, progress, cancellationToken).ConfigureAwait(false);
        }
    }
}
