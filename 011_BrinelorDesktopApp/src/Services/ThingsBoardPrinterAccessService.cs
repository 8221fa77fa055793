/*
 * Talks to a ThingsBoard server over REST for the signed-in desktop account, covering printer
 * listing, renaming, registration, unbinding, runtime state, local files, motion and heater
 * control, filament and calibration sessions, logs, firmware updates, camera snapshots and
 * local-access mode. Each request resolves its base address from the current region and carries
 * the session's bearer token, and most paths go through CreateRequest, BuildEndpoint and
 * SendJsonAsync, which caps responses at 1 MB before parsing JSON. Printer commands travel as
 * two-way RPCs whose parameters are serialized into a string, while printer state is read back
 * from server attributes or timeseries looked up by key. The only mutable shared state is a
 * customer-id cache guarded by a single-slot semaphore. Changes the cloud may apply late (rename,
 * privacy mode, registration, unbind) are read back before success is reported.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers;
using PriraFen.Core.Printers.Calibration;
using PriraFen.Core.Printers.Filament;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;
namespace Brinelor.Desktop.App.Services;
/// <summary>
/// Reads and changes account-owned printer state and lifecycle-owned access attributes
/// using the account's existing ThingsBoard session.
/// </summary>
public sealed class ThingsBoardPrinterAccessService :
    Brinelor.Desktop.Devices.IPrinterCloudDeviceGateway,
    IRemotePrinterTransportGateway,
    IRemotePrinterDiagnosticsGateway,
    IRemotePrinterFirmwareGateway,
    Brinelor.Desktop.Devices.IPrinterLocalAccessGateway,
    Brinelor.Desktop.Devices.IPrinterCalibrationGateway,
    PriraFen.Core.Printers.Filament.IFilamentOperationTransport
{
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes. SendJsonAsync applies it twice: once to the declared
    /// Content-Length and again to the bytes actually read, because a response may omit the length
    /// header.
    /// </summary>
    private const long MaximumResponseBytes = 1024L * 1024;
    private readonly HttpClient _httpClient;
    private readonly IDesktopAccountSession _accountSession;
    /// <summary>
    /// Invoked on every call rather than once at construction, so a region switch takes effect on
    /// the next request; EnsureUnbindSession also calls it again to detect a switch in the middle
    /// of an unbind.
    /// </summary>
    private readonly Func<DesktopAccountRegion> _regionProvider;
    /// <summary>
    /// Optional sink used only by RecordUnbindAsync; when null, unbind stages are simply not
    /// logged.
    /// </summary>
    private readonly DesktopApplicationLogService? _applicationLog;
    /// <summary>
    /// Initial and maximum count of 1 make this an awaitable mutex around the three cache fields
    /// below, so concurrent listings never interleave a cache check with a refresh.
    /// </summary>
    private readonly SemaphoreSlim _customerIdGate = new(1, 1);
    /// <summary>
    /// Key, value and expiry are written together and read only while the gate is held. The key
    /// pairs the base address with a SHA-256 hex digest of the token, so a token change or region
    /// change misses the cache.
    /// </summary>
    private string? _cachedCustomerKey;
    private string? _cachedCustomerId;
    /// <summary>
    /// Default value is the minimum date, so the first lookup always misses even before a key is
    /// stored.
    /// </summary>
    private DateTimeOffset _customerIdExpiresAtUtc;
    public ThingsBoardPrinterAccessService(
        HttpClient httpClient,
        IDesktopAccountSession accountSession,
        Func<DesktopAccountRegion> regionProvider,
        DesktopApplicationLogService? applicationLog = null)
    {
        // Null dependencies fail here rather than on first use; only the log service may be
        // absent.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _accountSession = accountSession ?? throw new ArgumentNullException(nameof(accountSession));
        _regionProvider = regionProvider ?? throw new ArgumentNullException(nameof(regionProvider));
        _applicationLog = applicationLog;
    }
    /// <summary>
    /// Reads only devices assigned to the already-authenticated account. The caller
    /// never supplies a ThingsBoard customer id or credential.
    /// </summary>
    public async Task<IReadOnlyList<CloudPrinterDevice>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        // A missing token produces an empty list instead of an exception, unlike
        // RequireAuthenticatedContext, so a signed-out caller simply sees no printers.
        var token = _accountSession.GetAccessToken() ?? string.Empty;
        if (token.Length == 0) return [];
        // Base address is resolved per call from the current region, so a region change applies
        // immediately.
        var baseAddress = ResolveBaseAddress(_regionProvider());
        return await ReadDevicesAsync(baseAddress, token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the account customer's device directory with cursor paging, 50 devices per page and at
    /// most 100 pages (5,000 devices), and builds CloudPrinterDevice rows without repeating a cloud
    /// id. With requireCompleteIdentity set, as RemoveDeviceAsync uses it, a row missing an id or
    /// name aborts the whole read instead of being skipped, so an incomplete directory is never
    /// treated as proof of ownership or removal.
    /// </summary>
    private async Task<IReadOnlyList<CloudPrinterDevice>> ReadDevicesAsync(
        Uri baseAddress,
        string token,
        CancellationToken cancellationToken,
        bool requireCompleteIdentity = false)
    {
        // Customer id comes from the ten-minute cache, so repeated listings pay for the directory
        // pages but not for a fresh user lookup each time.
        var customerId = await GetCachedCustomerIdAsync(baseAddress, token, cancellationToken)
            .ConfigureAwait(false);
        var devices = new List<CloudPrinterDevice>();
        // Drops a cloud id already added from an earlier row or page, comparing without regard to
        // case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty offset requests the first page; later pages pass the idOffset read from the
        // previous response's nextPageLink.
        var idOffset = string.Empty;
        for (var page = 0; page < 100; page++)
        {
            // Checked once per page, so a cancelled listing stops between page requests.
            cancellationToken.ThrowIfCancellationRequested();
            var relative =
                "api/customer/" + Uri.EscapeDataString(customerId) +
                "/devicesWithMore?limit=50";
            if (idOffset.Length > 0)
                relative += "&idOffset=" + Uri.EscapeDataString(idOffset);
            using var request = CreateRequest(HttpMethod.Get, BuildEndpoint(baseAddress, relative), token);
            using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
            // A body without a data array throws rather than returning an empty list, which
            // callers could otherwise read as an account with no printers.
            if (!TryGetProperty(document.RootElement, "data", out var dataElement) ||
                dataElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("ThingsBoard 设备列表响应无效。");
            foreach (var item in dataElement.EnumerateArray())
            {
                // ReadEntityId accepts either an object of the form {"id": ...} or a bare value,
                // and returns null for blank text.
                var cloudId = ReadEntityId(item, "id");
                var serial = ReadString(item, "name") ?? string.Empty;
                // Strict mode used by unbinding: one incomplete row makes the result unusable,
                // because a skipped row could be the very device being checked.
                if (requireCompleteIdentity &&
                    (string.IsNullOrWhiteSpace(cloudId) || string.IsNullOrWhiteSpace(serial)))
                    throw new InvalidDataException("解绑确认目录中存在身份不完整的设备。");
                // In normal listing, incomplete rows and repeated ids are silently skipped.
                if (string.IsNullOrWhiteSpace(cloudId) || string.IsNullOrWhiteSpace(serial) ||
                    !seen.Add(cloudId)) continue;
                // Label falls back to the serial, and model tries hardwareType, then type, then
                // the label, taking the first non-blank value trimmed.
                var label = ReadString(item, "label") ?? serial;
                var model = FirstNotEmpty(ReadString(item, "hardwareType"),
                    ReadString(item, "type"), label);
                // Online reads active, then isActive, accepting JSON booleans or "true"/"false"
                // strings; anything else, including absence, means offline.
                var online = ReadBoolean(item, "active")
                    ?? ReadBoolean(item, "isActive")
                    ?? false;
                // Timestamps are Unix milliseconds from lastActivityTime, falling back to
                // lastConnectTime; zero, negative or unreadable values produce a null last-seen
                // time.
                var lastSeenAtUtc = ReadInt64(item, "lastActivityTime")
                    ?? ReadInt64(item, "lastConnectTime");
                devices.Add(new CloudPrinterDevice(
                    cloudId,
                    serial,
                    label,
                    model,
                    online,
                    lastSeenAtUtc is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(lastSeenAtUtc.Value) : null));
            }
            // Only a literal JSON true continues paging; a missing or false hasNext ends the walk
            // with what has been collected.
            var hasNext = TryGetProperty(document.RootElement, "hasNext", out var nextElement) &&
                nextElement.ValueKind == JsonValueKind.True;
            // The next cursor is the idOffset inside nextPageLink, or empty when that object is
            // absent.
            var nextOffset = TryGetProperty(document.RootElement, "nextPageLink", out var nextLink)
                ? ReadString(nextLink, "idOffset") ?? string.Empty
                : string.Empty;
            if (!hasNext) return devices;
            // A missing cursor, or one equal to the cursor just used (ignoring case), throws
            // instead of refetching the same page in an endless loop.
            if (string.IsNullOrWhiteSpace(nextOffset) ||
                string.Equals(nextOffset, idOffset, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ThingsBoard 设备列表分页游标缺失或重复。");
            idOffset = nextOffset;
        }
        // Reaching the 100-page limit while hasNext is still true throws, so callers never receive
        // a silently truncated directory.
        throw new InvalidDataException("ThingsBoard 设备列表超过分页上限，目录尚不完整。");
    }

    public async Task<bool> RenameDeviceAsync(
        string cloudDeviceId,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDeviceId);
        // Names are trimmed and must be 1 to 32 characters: "  Lab A  " becomes "Lab A" (5
        // characters) and is sent, while a blank or 33-character name returns false without any
        // request.
        var normalized = displayName?.Trim() ?? string.Empty;
        if (normalized.Length is 0 or > 32) return false;
        var token = _accountSession.GetAccessToken() ?? string.Empty;
        if (token.Length == 0) return false;
        var baseAddress = ResolveBaseAddress(_regionProvider());
        // The full device object is fetched and re-posted with only label replaced, so every other
        // field goes back with the values the server just returned.
        var device = await ReadDeviceObjectAsync(baseAddress, token, cloudDeviceId, cancellationToken)
            .ConfigureAwait(false);
        device["label"] = normalized;
        using (var request = CreateRequest(HttpMethod.Post, BuildEndpoint(baseAddress, "api/device"), token))
        {
            request.Content = JsonContent.Create(device);
            // Response body is discarded; SendJsonAsync is used so non-success status codes and
            // oversized bodies still throw.
            using var _ = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        }
        // ThingsBoard acceptance is not enough for user-facing rename consistency. Bounded confirmation prevents optimistic UI drift.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Waits grow with the attempt number: none before attempt 0, 500 ms before attempt 1
            // and 1,000 ms before attempt 2, about 1.5 s of waiting across three reads.
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), cancellationToken).ConfigureAwait(false);
            var confirmed = await ReadDeviceObjectAsync(baseAddress, token, cloudDeviceId, cancellationToken)
                .ConfigureAwait(false);
            // Trimmed server label must match the normalized name ordinally, so a label differing
            // only in letter case does not count as confirmed.
            if (string.Equals(confirmed["label"]?.GetValue<string>()?.Trim(), normalized, StringComparison.Ordinal))
                return true;
        }
        // False here means the update request succeeded but the new label was not read back within
        // three attempts.
        return false;
    }

    /// <summary>
    /// Reads the firmware-owned runtime state through the account-authorized cloud contract.
    /// </summary>
    public async Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDeviceId);
        cancellationToken.ThrowIfCancellationRequested();
        // Throws when signed out, unlike GetDevicesAsync, which returns an empty list in that
        // case.
        var (baseAddress, token) = RequireAuthenticatedContext();
        // Joined into the query without escaping; every key is letters, digits and underscores
        // separated by commas, so no escaping is needed.
        const string attributes =
            "state_text,state_temp0_act,state_temp0_target,state_bed_act,state_bed_target," +
            "job_info,lastActivityTime,fault_contract_available,active_fault_count," +
            "active_fault_primary_event_id,active_fault_primary_code,active_fault_primary_severity," +
            "active_fault_primary_recoverability,active_fault_primary_help_id," +
            "active_fault_primary_presentation,fault_journal_cursor,fault_pending_upload_count,health_status";
        using var request = CreateRequest(
            HttpMethod.Get,
            BuildEndpoint(baseAddress,
                "api/plugins/telemetry/DEVICE/" + Uri.EscapeDataString(cloudDeviceId.Trim()) +
                "/values/attributes?keys=" + attributes),
            token);
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // Attribute reads return an array of key/value objects; any other shape is treated as a
        // broken response.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("ThingsBoard 打印机状态响应无效。");
        var rawState = string.Empty;
        var rawJob = string.Empty;
        double? nozzle = null;
        double? nozzleTarget = null;
        double? bed = null;
        double? bedTarget = null;
        long? lastActivityMs = null;
        // Fault attributes are kept raw for BuildRemoteFaultSnapshot; the lookup dictionary
        // ignores case, though the switch below matches keys exactly.
        var attributesByKey = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var key = ReadString(item, "key") ?? string.Empty;
            // Entries without a value are skipped, leaving the corresponding field at its empty or
            // null default.
            if (!TryGetProperty(item, "value", out var value)) continue;
            switch (key)
            {
                case "state_text": rawState = ReadElementString(value); break;
                case "job_info": rawJob = ReadElementString(value); break;
                case "state_temp0_act": nozzle = ReadElementDouble(value); break;
                case "state_temp0_target": nozzleTarget = ReadElementDouble(value); break;
                case "state_bed_act": bed = ReadElementDouble(value); break;
                case "state_bed_target": bedTarget = ReadElementDouble(value); break;
                case "lastActivityTime": lastActivityMs = ReadElementInt64(value); break;
                case "fault_contract_available":
                case "active_fault_count":
                case "active_fault_primary_event_id":
                case "active_fault_primary_code":
                case "active_fault_primary_severity":
                case "active_fault_primary_recoverability":
                case "active_fault_primary_help_id":
                case "active_fault_primary_presentation":
                case "fault_journal_cursor":
                case "fault_pending_upload_count":
                case "health_status":
                    // Clone detaches the element from the response document, which is disposed
                    // when this method returns.
                    attributesByKey[key] = value.Clone();
                    break;
            }
        }
        // With a positive lastActivityTime the printer counts as online only if that time is under
        // one minute old (45 s ago is online, 90 s ago is offline); without one, any non-blank
        // state text counts as online.
        var online = lastActivityMs is > 0
            ? DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(lastActivityMs.Value) < TimeSpan.FromMinutes(1)
            : !string.IsNullOrWhiteSpace(rawState);
        // job_info is itself a JSON string; ParseJobInfo returns nulls for blank, oversized or
        // malformed text.
        var (completion, remaining, fileName, stateName) = ParseJobInfo(rawJob);
        // Protocol is fixed to WpcpV2. When online, the state embedded in job_info wins over
        // state_text; when offline, the state is Offline whatever either says.
        return new PrinterRuntimeSnapshot(
            BelrarenProtocolKind.WpcpV2,
            online ? ParsePrinterState(stateName ?? rawState) : BelrarenPrinterState.Offline,
            online,
            NormalizeTemperature(nozzle),
            NormalizeTemperature(nozzleTarget),
            NormalizeTemperature(bed),
            NormalizeTemperature(bedTarget),
            completion,
            remaining,
            fileName,
            BuildRemoteFaultSnapshot(attributesByKey));
    }

    /// <summary>
    /// Reads the firmware-owned local file index through the ThingsBoard RPC path.
    /// The request is page-bounded and the returned rows are treated as untrusted display data.
    /// </summary>
    public async Task<PrinterFilePage> ListFilesAsync(
        string cloudDeviceId,
        int pageIndex,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDeviceId);
        if (pageIndex < 0) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        // Page index travels as the id field of a file/read RPC to the printer's local storage.
        using var response = await SendRpcAsync(
            cloudDeviceId,
            new { api = "file", command = "read", loc = "local", id = pageIndex },
            cancellationToken).ConfigureAwait(false);
        // Only an explicit result of true, or the string "true", counts; any other reply throws
        // instead of returning an empty page.
        if (ReadBoolean(response.RootElement, "result") != true)
            throw new InvalidOperationException("打印机未返回可用的文件列表。");
        // Checked casts throw OverflowException for page numbers outside int range rather than
        // wrapping. Current defaults to the requested index and total to 0.
        var current = checked((int)(ReadInt64(response.RootElement, "current_page") ?? pageIndex));
        var total = checked((int)(ReadInt64(response.RootElement, "total_page") ?? 0));
        var entries = new List<PrinterFileEntry>();
        if (TryGetProperty(response.RootElement, "files", out var files) && files.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in files.EnumerateArray())
            {
                var name = ReadString(item, "name") ?? string.Empty;
                var remotePath = ReadString(item, "path") ?? name;
                // Rows without a name are skipped; path falls back to the name when absent.
                if (name.Length == 0 || remotePath.Length == 0) continue;
                // Negative sizes clamp to 0. File dates are Unix seconds, unlike the millisecond
                // timestamps elsewhere, and non-positive dates become null.
                var size = Math.Max(0L, ReadInt64(item, "size") ?? 0L);
                var date = ReadInt64(item, "date");
                entries.Add(new PrinterFileEntry(
                    name,
                    remotePath,
                    size,
                    false,
                    date is > 0 ? DateTimeOffset.FromUnixTimeSeconds(date.Value) : null));
            }
        }
        // The more-pages flag treats current as zero-based: current 0 with total 3 gives true,
        // current 2 with total 3 gives false, and a missing total of 0 always gives false.
        return new PrinterFilePage(entries, current, total > current + 1);
    }

    /// <summary>Deletes one firmware-authorized local file and returns only command acceptance.</summary>
    public async Task<bool> DeleteFileAsync(string cloudDeviceId, string remotePath, CancellationToken cancellationToken = default)
    {
        // Throws on a blank device id or an invalid path before any network call; the printer
        // receives the trimmed path.
        ValidateRemoteFile(cloudDeviceId, remotePath);
        using var response = await SendRpcAsync(cloudDeviceId,
            new { api = "file", command = "delete", path = remotePath.Trim(), loc = "local" },
            cancellationToken).ConfigureAwait(false);
        // Reports only that the printer accepted the command; the file list is not re-read to
        // prove deletion.
        return IsRpcAccepted(response.RootElement);
    }

    /// <summary>Starts printing one firmware-authorized local file.</summary>
    public async Task<bool> StartFileAsync(string cloudDeviceId, string remotePath, CancellationToken cancellationToken = default)
    {
        // Same validation and trimming as deletion; a true result means the print command was
        // accepted, not that printing has begun.
        ValidateRemoteFile(cloudDeviceId, remotePath);
        using var response = await SendRpcAsync(cloudDeviceId,
            new { api = "file", command = "print", path = remotePath.Trim(), loc = "local" },
            cancellationToken).ConfigureAwait(false);
        return IsRpcAccepted(response.RootElement);
    }

    /// <summary>Executes a bounded cloud control command through the account-authorized WPCP RPC endpoint.</summary>
    public async Task<PrinterControlReceipt> ExecuteControlAsync(
        string cloudDeviceId,
        PrinterControlRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDeviceId);
        ArgumentNullException.ThrowIfNull(request);
        // Each command maps to a fixed payload, and unknown commands throw NotSupportedException
        // before any request. Home defaults to x, y and z when HomeAxes is null, and DisableMotors
        // sends a fixed G-code line.
        object parameters = request.Command switch
        {
            PrinterControlCommand.Pause => new { api = "job", command = "pause" },
            PrinterControlCommand.Resume => new { api = "job", command = "resume" },
            PrinterControlCommand.Cancel => new { api = "job", command = "cancel" },
            PrinterControlCommand.SetHotendTemperature => new { api = "printer", command = "heat", heater = "tool0", target = request.TargetTemperatureCelsius },
            PrinterControlCommand.SetBedTemperature => new { api = "printer", command = "heat", heater = "bed", target = request.TargetTemperatureCelsius },
            PrinterControlCommand.Jog => BuildRemoteJogPayload(request),
            PrinterControlCommand.Home => new { api = "printer", command = "home", axes = request.HomeAxes ?? ["x", "y", "z"] },
            PrinterControlCommand.DisableMotors => new { api = "printer", command = "gcode", gcode = "M18" },
            _ => throw new NotSupportedException(request.Command.ToString())
        };
        // Throws when signed out or on HTTP failure; a rejected command comes back as a receipt
        // rather than an exception.
        using var response = await SendRpcAsync(cloudDeviceId, parameters, cancellationToken).ConfigureAwait(false);
        var accepted = IsRpcAccepted(response.RootElement);
        // The receipt echoes the caller's request id with status text "accepted" or "rejected"
        // matching the boolean.
        return new PrinterControlReceipt(request.RequestId, accepted ? "accepted" : "rejected", accepted);
    }

    /// <summary>
    /// Sends one bounded WPCP diagnostic/control statement through the account-authorized
    /// ThingsBoard RPC path.
    /// </summary>
    public async Task<bool> SendGCodeAsync(
        string deviceId, string gcode, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // Null input is treated as empty, so it is rejected by the check below rather than
        // throwing.
        var normalized = gcode?.Trim() ?? string.Empty;
        // Blank lines, lines over 256 characters after trimming, and any CR, LF or NUL are refused
        // with false and no request, so one call carries exactly one line.
        if (normalized is { Length: 0 or > 256 } ||
            normalized.IndexOfAny(['\r', '\n', '\0']) >= 0)
            return false;
        using var response = await SendRpcAsync(
            deviceId,
            new { api = "printer", command = "gcode", gcode = normalized },
            cancellationToken).ConfigureAwait(false);
        return IsRpcAccepted(response.RootElement);
    }

    public async Task<bool> ExecuteFilamentOperationAsync(
        string cloudDeviceId,
        FilamentOperationKind operation,
        int targetTemperatureCelsius,
        CancellationToken cancellationToken = default)
    {
        // Temperatures outside 120–300 °C return false before anything is sent: 110 is refused,
        // 210 proceeds.
        if (targetTemperatureCelsius is < 120 or > 300)
            return false;

        // An unknown operation throws here, before the heater command, so nothing is left heating.
        var extrusionCommand = operation switch
        {
            FilamentOperationKind.Load => "M701 T0",
            FilamentOperationKind.Unload => "M702 T0",
            FilamentOperationKind.Change => "M600 B0 T0",
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null)
        };

        // Heating goes first; if it is rejected nothing else is sent, and no cool-down follows
        // because the heater was never set.
        if (!await SendGCodeAsync(
                cloudDeviceId,
                $"M104 T0 S{targetTemperatureCelsius}",
                cancellationToken).ConfigureAwait(false))
            return false;

        // try/finally makes sure the cool-down is attempted once heating was accepted, even if the
        // operation command is rejected, throws or is cancelled.
        try
        {
            return await SendGCodeAsync(
                    cloudDeviceId, extrusionCommand, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // CancellationToken.None lets the cool-down go out even after the caller cancelled.
            // Its result is discarded, so the return value reflects only the operation command.
            _ = await SendGCodeAsync(
                    cloudDeviceId, "M104 S0", CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a quick stop first, then clears nozzle heat.
    /// </summary>
    public async Task<bool> StopFilamentOperationAsync(
        string cloudDeviceId, CancellationToken cancellationToken = default)
    {
        // The stop command honours cancellation; if it throws, the cool-down below is not reached.
        var stopped = await SendGCodeAsync(
                cloudDeviceId, "M410", cancellationToken)
            .ConfigureAwait(false);
        // Cool-down is sent even when the stop was rejected, and ignores cancellation; true only
        // when both commands were accepted.
        var cooled = await SendGCodeAsync(
                cloudDeviceId, "M104 S0", CancellationToken.None)
            .ConfigureAwait(false);
        return stopped && cooled;
    }

    public async Task<CalibrationFirmwareCapability?> ReadCapabilityAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Throws when signed out; missing attributes simply leave their keys out of the
        // dictionary.
        var attributes = await ReadAttributesAsync(
            cloudDeviceId,
            ["calibration_protocol_version", "calibration_manual_z_offset"],
            cancellationToken).ConfigureAwait(false);
        // A missing, non-integer or out-of-int-range protocol version reads as 0, and anything
        // below 1 returns null, meaning no calibration support.
        var protocol = ReadAttributeInt32(attributes, "calibration_protocol_version") ?? 0;
        if (protocol < 1)
            return null;
        // The manual Z-offset flag also decides persistence and step sizes: without it the
        // capability lists no adjustment steps. Inspection, the ±20 range and cancel-before-home
        // are fixed here, not read from the printer.
        var canAdjust = ReadAttributeBoolean(attributes, "calibration_manual_z_offset");
        return new CalibrationFirmwareCapability(
            ProtocolVersion: protocol,
            SupportsInspection: true,
            SupportsManualZOffset: canAdjust,
            CanReadCurrentOffset: true,
            CanPersistOffset: canAdjust,
            AdjustmentSteps: canAdjust ? [0.05m, 0.10m] : [],
            MinOffset: -20m,
            MaxOffset: 20m,
            RequiresCancelBeforeHome: true);
    }

    public async Task<SemanticCalibrationSnapshot?> ReadStateAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default)
    {
        var attributes = await ReadAttributesAsync(
            cloudDeviceId,
            ["calibration_protocol_version", "calibration_request_id", "calibration_phase",
                "calibration_status", "calibration_z_offset", "calibration_active",
                "calibration_updated_ms"],
            cancellationToken).ConfigureAwait(false);
        // Same gate as ReadCapabilityAsync: without protocol version 1 or higher there is no
        // snapshot.
        if ((ReadAttributeInt32(attributes, "calibration_protocol_version") ?? 0) < 1)
            return null;
        // Request id is clamped into the uint range, so -5 becomes 0 and 5,000,000,000 becomes
        // 4,294,967,295.
        var request = (uint)Math.Clamp(
            ReadAttributeInt64(attributes, "calibration_request_id") ?? 0L, 0L, uint.MaxValue);
        // Offset is parsed as an invariant-culture decimal from either string or number text,
        // defaulting to 0 when absent or unparseable.
        var offset = attributes.TryGetValue("calibration_z_offset", out var offsetValue) &&
            decimal.TryParse(ReadElementString(offsetValue),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsedOffset)
            ? parsedOffset
            : 0m;
        // A missing or zero update time is replaced by the current time in the snapshot.
        var updated = ReadAttributeInt64(attributes, "calibration_updated_ms") ?? 0L;
        return new SemanticCalibrationSnapshot(
            request,
            ParseCalibrationPhase(ReadAttributeText(attributes, "calibration_phase")),
            ParseCalibrationStatus(ReadAttributeText(attributes, "calibration_status")),
            offset,
            ReadAttributeBoolean(attributes, "calibration_active"),
            updated > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(updated) : DateTimeOffset.UtcNow);
    }

    public async Task<bool> SubmitAsync(
        string cloudDeviceId,
        SemanticCalibrationCommand command,
        CancellationToken cancellationToken = default)
    {
        // Unknown actions throw before any request is built.
        var action = command.Action switch
        {
            SemanticCalibrationAction.Prepare => "prepare",
            SemanticCalibrationAction.Move => "move",
            SemanticCalibrationAction.Confirm => "confirm",
            SemanticCalibrationAction.Cancel => "cancel",
            _ => throw new ArgumentOutOfRangeException(nameof(command), command.Action, null)
        };
        // A dictionary keeps optional keys absent instead of null: delta_mm is added only for
        // Move, and final_offset only for Confirm with a value.
        var arguments = new Dictionary<string, object?>
        {
            ["request_id"] = command.RequestId,
            ["action"] = action
        };
        if (command.Action == SemanticCalibrationAction.Move)
            arguments["delta_mm"] = command.DeltaMm;
        if (command.Action == SemanticCalibrationAction.Confirm &&
            command.FinalOffset is { } finalOffset)
            arguments["final_offset"] = finalOffset;
        // Uses a named rpcCalibration method rather than the generic rpcCommand envelope; the
        // serialized arguments string becomes params.
        using var response = await SendNamedRpcAsync(
            cloudDeviceId,
            "rpcCalibration",
            JsonSerializer.Serialize(arguments),
            cancellationToken).ConfigureAwait(false);
        return IsRpcAccepted(response.RootElement);
    }

    /// <summary>
    /// Starts a semantic filament operation on the selected cloud device.
    /// </summary>
    public async Task<bool> StartSemanticOperationAsync(
        SemanticFilamentStart request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Operation id 0 is refused, and the temperature range is the same 120–300 °C as the
        // G-code path; both return false without a request.
        if (request.OperationId == 0 || request.Temperature is < 120 or > 300)
            return false;
        // Unknown operation kinds throw rather than returning false.
        var operation = request.Operation switch
        {
            FilamentOperationKind.Load => "load",
            FilamentOperationKind.Unload => "unload",
            FilamentOperationKind.Change => "change",
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Operation, null)
        };

        using var response = await SendRpcAsync(request.DeviceId, new
        {
            api = "printer",
            command = "filament",
            op = operation,
            material = request.Material.ToString().ToUpperInvariant(),
            temp = request.Temperature,
            operation_id = request.OperationId
        }, cancellationToken).ConfigureAwait(false);
        return IsRpcAccepted(response.RootElement);
    }

    /// <summary>Forwards only the fixed semantic durable-event controls.</summary>
    public async Task<bool> ControlSemanticOperationAsync(
        SemanticFilamentControl request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Operation id 0 is refused without a request, matching the start path.
        if (request.OperationId == 0)
            return false;
        // Unknown controls throw before any request.
        var control = request.Control switch
        {
            FilamentSessionControl.Confirm => "confirm",
            FilamentSessionControl.PurgeMore => "purge_more",
            FilamentSessionControl.Resume => "resume",
            FilamentSessionControl.Sync => "sync",
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Control, null)
        };
        using var response = await SendRpcAsync(request.DeviceId, new
        {
            api = "printer",
            command = "filament",
            op = control,
            operation_id = request.OperationId
        }, cancellationToken).ConfigureAwait(false);
        return IsRpcAccepted(response.RootElement);
    }

    /// <summary>
    /// Reads the newest semantic operation state.
    /// </summary>
    public async Task<FilamentOperationSnapshot?> ReadSemanticStateAsync(
        string deviceId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        var attributes = await ReadAttributesAsync(
            deviceId,
            ["state_filament_protocol", "state_filament_operation_id", "state_filament_phase",
                "state_filament_active", "state_filament_can_confirm",
                "state_filament_can_purge_more", "state_filament_can_resume",
                "state_filament_error"],
            cancellationToken).ConfigureAwait(false);
        // Returns null unless the protocol attribute is present and reads as an integer of at
        // least 1; a missing or lower value means no semantic filament state.
        if (!attributes.TryGetValue("state_filament_protocol", out var protocol) ||
            ReadElementInt64(protocol) is not >= 1)
            return null;

        // Operation id is clamped to 0 through uint.MaxValue; a missing attribute gives 0.
        var id = attributes.TryGetValue("state_filament_operation_id", out var idValue)
            ? (int)Math.Clamp(ReadElementInt64(idValue) ?? 0L, 0L, uint.MaxValue)
            : 0;
        // A missing phase reads as idle. ParseFilamentPhase matches exact lowercase strings and
        // maps anything unrecognised to Idle.
        var phase = attributes.TryGetValue("state_filament_phase", out var phaseValue)
            ? ReadElementString(phaseValue)
            : "idle";
        return new FilamentOperationSnapshot(
            OperationId: (uint)id,
            Phase: ParseFilamentPhase(phase),
            IsActive: ReadAttributeBoolean(attributes, "state_filament_active"),
            CanConfirm: ReadAttributeBoolean(attributes, "state_filament_can_confirm"),
            CanPurgeMore: ReadAttributeBoolean(attributes, "state_filament_can_purge_more"),
            CanResume: ReadAttributeBoolean(attributes, "state_filament_can_resume"),
            Error: attributes.TryGetValue("state_filament_error", out var errorValue)
                ? ReadElementString(errorValue) : string.Empty);
    }

    public async Task<IReadOnlyList<PrinterDeviceLogEntry>> ReadLogsAsync(
        string cloudDeviceId,
        PrinterDeviceLogKind kind,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDeviceId);
        // Each log kind maps to one timeseries key; unknown kinds throw before any request.
        var key = kind switch
        {
            PrinterDeviceLogKind.Boot => "BootEvent",
            PrinterDeviceLogKind.Print => "PrintingRecord",
            PrinterDeviceLogKind.Error => "ErrorRecord",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
        var (baseAddress, token) = RequireAuthenticatedContext();
        // Asks for the whole history from time 0 to now, at most 100 raw points with no
        // aggregation.
        var endTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var relative = $"api/plugins/telemetry/DEVICE/{Uri.EscapeDataString(cloudDeviceId.Trim())}/values/timeseries" +
            $"?limit=100&agg=NONE&keys={key}&startTs=0&endTs={endTs}";
        using var request = CreateRequest(HttpMethod.Get, BuildEndpoint(baseAddress, relative), token);
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // A response without the series array means no records and returns an empty list.
        if (!TryGetProperty(document.RootElement, key, out var series) ||
            series.ValueKind != JsonValueKind.Array)
            return [];
        var result = new List<PrinterDeviceLogEntry>();
        var ordinal = 0;
        // Take(100) bounds the loop even if the server returns more than requested.
        foreach (var item in series.EnumerateArray().Take(100))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var value = ReadString(item, "value") ?? string.Empty;
            // Only Error records are parsed as fault history; a parsed fault that is not
            // user-visible drops the row.
            WpcpV2FaultEvent? parsedFault =
                kind == PrinterDeviceLogKind.Error &&
                WpcpV2DiagnosticsParser.TryParseFaultHistoryRecord(value, out var fault)
                    ? fault
                    : null;
            if (parsedFault is not null && !PrinterFaultPresentation.IsUserVisibleFault(parsedFault))
                continue;
            var classificationText = BuildLegacyErrorRecordClassificationText(value);
            // Unparsed records of any kind judged internal diagnostics are skipped.
            if (parsedFault is null &&
                PrinterLegacyErrorRecordPolicy.IsInternalDiagnosticRecord(
                    classificationText,
                    normalizedFault: null))
                continue;
            // Error records are classified again with the parsed fault, if any, and dropped when
            // the policy says Suppress.
            if (kind == PrinterDeviceLogKind.Error &&
                PrinterLegacyErrorRecordPolicy.Classify(classificationText, parsedFault) ==
                    PrinterLegacyErrorRecordDisposition.Suppress)
                continue;
            // Parsed faults are summarised by their code; other rows by the first 160 characters
            // of the raw payload.
            var summary = parsedFault is null
                ? BuildRemoteLogSummary(value)
                : parsedFault.Code;
            // ts is read as Unix milliseconds; a missing or non-integer ts leaves the time null.
            DateTimeOffset? occurredAt = TryGetProperty(item, "ts", out var timestamp)
                ? ReadElementInt64(timestamp) is { } milliseconds
                    ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
                    : null
                : null;
            // Ordinal numbers only the kept rows, in response order starting at 0; skipped rows do
            // not consume a number.
            result.Add(new PrinterDeviceLogEntry(
                kind, ordinal++, summary, value, occurredAt, "Cloud", parsedFault));
        }
        return result;
    }
    public async Task<PrinterDeviceLogSnapshot> ReadLogSnapshotAsync(
        string cloudDeviceId, int limit, CancellationToken cancellationToken = default)
    {
        // Limit must be 1 to 500, otherwise the call throws before any request.
        if (limit is < 1 or > 500) throw new ArgumentOutOfRangeException(nameof(limit));
        // The three log reads start immediately and run while the summary attributes are fetched;
        // Task.WhenAll below awaits them, so a failure in any read surfaces there.
        var reads = new[]
        {
            ReadLogsAsync(cloudDeviceId, PrinterDeviceLogKind.Boot, cancellationToken),
            ReadLogsAsync(cloudDeviceId, PrinterDeviceLogKind.Print, cancellationToken),
            ReadLogsAsync(cloudDeviceId, PrinterDeviceLogKind.Error, cancellationToken)
        };
        var attributes = await ReadAttributesAsync(cloudDeviceId, [
            "log_summary_printbegincount", "log_summary_printendcount",
            "log_summary_printcancelcount", "log_summary_errorcount", "log_summary_totaltime",
            "log_summary_totalfilament", "log_summary_lastfile", "log_summary_lasttime",
            "log_summary_lastfilament", "log_summary_lasterrors", "log_summary_lastboot"],
            cancellationToken).ConfigureAwait(false);
        // TodayCompletedPrints is always null here; every other total comes from a log_summary
        // attribute and is null when missing or unreadable.
        var summary = new PrinterDeviceLogSummary(
            TodayCompletedPrints: null,
            TotalStartedPrints: ReadAttributeInt32(attributes, "log_summary_printbegincount"),
            TotalCompletedPrints: ReadAttributeInt32(attributes, "log_summary_printendcount"),
            TotalCancelledPrints: ReadAttributeInt32(attributes, "log_summary_printcancelcount"),
            ErrorCount: ReadAttributeInt32(attributes, "log_summary_errorcount"),
            TotalPrintSeconds: ReadAttributeInt64(attributes, "log_summary_totaltime"),
            TotalFilamentMillimeters: ReadAttributeInt64(attributes, "log_summary_totalfilament"),
            LastPrintFile: ReadAttributeText(attributes, "log_summary_lastfile"),
            LastPrintSeconds: ReadAttributeInt64(attributes, "log_summary_lasttime"),
            LastPrintFilamentMillimeters: ReadAttributeInt64(attributes, "log_summary_lastfilament"),
            LastError: ReadAttributeText(attributes, "log_summary_lasterrors"),
            LastBootAt: ReadAttributeDateTimeOffset(attributes, "log_summary_lastboot"),
            Source: "RemoteIot");
        // Rows from all three kinds are merged, sorted newest first with undated rows last, ties
        // broken by kind, then cut to the limit.
        var rows = (await Task.WhenAll(reads).ConfigureAwait(false))
            .SelectMany(items => items)
            .OrderByDescending(item => item.OccurredAtUtc)
            .ThenBy(item => item.Kind)
            .Take(limit)
            .ToArray();
        // The third and fourth snapshot arguments are fixed to false and an empty collection on
        // this path.
        return new PrinterDeviceLogSnapshot(summary, rows, false, []);
    }
    public async Task<PrinterFirmwareUpdateSnapshot?> ReadFirmwareUpdateStatusAsync(
        string cloudDeviceId, CancellationToken cancellationToken = default)
    {
        var attributes = await ReadAttributesAsync(
            cloudDeviceId,
            ["fw_update_state", "fw_update_stage", "fw_update_progress", "fw_update_error",
                "fw_update_target_version", "fw_update_updated_at"],
            cancellationToken).ConfigureAwait(false);
        // Each text is trimmed; missing keys give empty strings.
        var state = ReadAttributeText(attributes, "fw_update_state");
        var stage = ReadAttributeText(attributes, "fw_update_stage");
        var error = ReadAttributeText(attributes, "fw_update_error");
        var progress = attributes.TryGetValue("fw_update_progress", out var progressValue)
            ? ReadElementDouble(progressValue)
            : null;
        // Combines state and stage: both set gives "state · stage", one set gives that one alone,
        // and neither gives "unknown".
        var displayState = string.IsNullOrWhiteSpace(stage)
            ? string.IsNullOrWhiteSpace(state) ? "unknown" : state
            : string.IsNullOrWhiteSpace(state) ? stage : state + " · " + stage;
        // Metadata is every returned attribute as trimmed text, serialized as a JSON object;
        // values that are neither strings nor numbers become empty strings.
        var metadata = System.Text.Json.JsonSerializer.Serialize(
            attributes.ToDictionary(pair => pair.Key, pair => ReadElementString(pair.Value)));
        return new PrinterFirmwareUpdateSnapshot(
            displayState, progress, string.IsNullOrWhiteSpace(error) ? null : error, metadata);
    }

    public async Task<FirmwareInventory?> ReadInventoryAsync(
        string cloudDeviceId,
        string fallbackDeviceName,
        CancellationToken cancellationToken = default)
    {
        var attributes = await ReadAttributesAsync(
            cloudDeviceId,
            ["firmware_family", "printerinfo_name", "deviceinfo_name",
                "printerinfo_hardware", "printerinfo_firmware",
                "wifiinfo_hardware", "deviceinfo_firmware", "fw_update_protocol",
                "lastActivityTime"],
            cancellationToken).ConfigureAwait(false);
        // No attributes at all means the printer has reported nothing, and null is returned.
        if (attributes.Count == 0) return null;

        var reportedAt = attributes.TryGetValue("lastActivityTime", out var reported)
            ? ReadElementInt64(reported) : null;
        var family = ReadAttributeText(attributes, "firmware_family");
        // Name prefers printerinfo_name, then deviceinfo_name, then the caller's fallback, taking
        // the first non-blank value trimmed.
        var name = FirstNotEmpty([
            ReadAttributeText(attributes, "printerinfo_name"),
            ReadAttributeText(attributes, "deviceinfo_name"),
            fallbackDeviceName]);
        var motorHardware = ReadAttributeText(attributes, "printerinfo_hardware");
        var motorFirmware = ReadAttributeText(attributes, "printerinfo_firmware");
        var wifiHardware = ReadAttributeText(attributes, "wifiinfo_hardware");
        var wifiFirmware = ReadAttributeText(attributes, "deviceinfo_firmware");
        // Checked cast throws OverflowException for a protocol value outside int range; missing or
        // unreadable values give 0.
        var protocol = attributes.TryGetValue("fw_update_protocol", out var protocolValue)
            ? checked((int)(ReadElementInt64(protocolValue) ?? 0))
            : 0;
        return new FirmwareInventory(
            family,
            name,
            motorHardware,
            motorFirmware,
            wifiHardware,
            wifiFirmware,
            protocol,
            reportedAt is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(reportedAt.Value) : null);
    }

    public async Task<FirmwareStatusBaseline> ReadStatusBaselineAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default)
    {
        var attributes = await ReadAttributesAsync(
            cloudDeviceId,
            ["fw_update_updated_at", "httpdownload_updated_at"],
            cancellationToken).ConfigureAwait(false);
        // Both update timestamps are captured before submission, with missing values as 0, so
        // ReadStatusAsync can ignore status written before this request.
        return new FirmwareStatusBaseline(
            attributes.TryGetValue("fw_update_updated_at", out var updated)
                ? ReadElementInt64(updated) ?? 0L : 0L,
            attributes.TryGetValue("httpdownload_updated_at", out var downloadUpdated)
                ? ReadElementInt64(downloadUpdated) ?? 0L : 0L);
    }

    public async Task<FirmwareCommandResult> SubmitAsync(
        string cloudDeviceId, FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // LocalRest asks the printer itself to download the file by URL. Only an absolute URL
        // whose file name is flash.wfx or wifi.efx (any case) is sent; a name such as flash.bin
        // returns invalid_firmware_filename without a request.
        if (request.Transport == FirmwareUpdateTransport.LocalRest)
        {
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) ||
                Path.GetFileName(uri.AbsolutePath) is not { } firmwareFileName ||
                !(firmwareFileName.Equals("flash.wfx", StringComparison.OrdinalIgnoreCase) ||
                  firmwareFileName.Equals("wifi.efx", StringComparison.OrdinalIgnoreCase)))
                return new FirmwareCommandResult(false, request.RequestId,
                    FirmwareUpdateState.Failed, "invalid_firmware_filename", string.Empty);
            using var fileResponse = await SendRpcAsync(cloudDeviceId, new
            {
                api = "file",
                command = "download",
                url = request.Url
            }, cancellationToken).ConfigureAwait(false);
            // The result reflects only acceptance of the download command; progress is read later
            // from httpdownload attributes.
            var fileAccepted = IsRpcAccepted(fileResponse.RootElement);
            return new FirmwareCommandResult(
                fileAccepted, request.RequestId,
                fileAccepted ? FirmwareUpdateState.Accepted : FirmwareUpdateState.Failed,
                fileAccepted ? string.Empty : "download_rejected", string.Empty);
        }
        // Transports other than LocalRest and CloudFirmwareRpc fail locally with
        // unsupported_transport.
        if (request.Transport != FirmwareUpdateTransport.CloudFirmwareRpc)
            return new FirmwareCommandResult(false, request.RequestId,
                FirmwareUpdateState.Failed, "unsupported_transport", string.Empty);

        // The full release description, including expected SHA-256, goes to the printer in one
        // firmware/update RPC.
        using var response = await SendRpcAsync(cloudDeviceId, new
        {
            api = "firmware",
            command = "update",
            id = request.RequestId,
            channel = request.Channel == FirmwareChannel.Motor ? "motor" : "wifi",
            releaseId = request.ReleaseId,
            url = request.Url,
            target = request.TargetVersion,
            hardware = request.TargetHardware,
            sha256 = request.Sha256
        }, cancellationToken).ConfigureAwait(false);
        // Acceptance reads accepted first, then result, defaulting to false; request id, error and
        // state from the reply fill the result, with the local request id as fallback.
        var accepted = ReadBoolean(response.RootElement, "accepted")
            ?? ReadBoolean(response.RootElement, "result") ?? false;
        return new FirmwareCommandResult(
            accepted,
            ReadString(response.RootElement, "request_id") ?? request.RequestId,
            accepted ? FirmwareUpdateState.Accepted : FirmwareUpdateState.Failed,
            ReadString(response.RootElement, "error") ?? string.Empty,
            ReadString(response.RootElement, "state") ?? string.Empty);
    }

    public async Task<FirmwareUpdateSnapshot?> ReadStatusAsync(
        string cloudDeviceId, FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Transport == FirmwareUpdateTransport.LocalRest)
        {
            var downloadAttributes = await ReadAttributesAsync(
                cloudDeviceId, ["httpdownload_state", "httpdownload_updated_at"], cancellationToken)
                .ConfigureAwait(false);
            var downloadUpdatedAt = downloadAttributes.TryGetValue("httpdownload_updated_at", out var downloadTimestamp)
                ? ReadElementInt64(downloadTimestamp) ?? 0L : 0L;
            // Until httpdownload_updated_at moves past the baseline captured before submission,
            // any stored download state belongs to an earlier transfer and the download is
            // reported as still Downloading.
            if (downloadUpdatedAt <= request.BaselineDownloadUpdatedAt)
                return new FirmwareUpdateSnapshot(
                    request.RequestId, request.Channel, FirmwareUpdateState.Downloading,
                    "waiting_for_new_download_state", 0, string.Empty, request.TargetVersion);
            var legacyState = ReadAttributeText(downloadAttributes, "httpdownload_state");
            // Legacy text is matched case-insensitively after trimming; unknown or empty text
            // counts as still downloading.
            var downloadState = legacyState.Trim().ToUpperInvariant() switch
            {
                "FINISH" or "FINISHED" or "DONE" => FirmwareUpdateState.Completed,
                "ERROR" or "FAILED" => FirmwareUpdateState.Failed,
                _ => FirmwareUpdateState.Downloading
            };
            // Progress is only 0 or 100 on this path, and the raw legacy text is reported as the
            // error only when the download failed.
            return new FirmwareUpdateSnapshot(
                request.RequestId, request.Channel, downloadState, "tf_card_download",
                downloadState == FirmwareUpdateState.Completed ? 100 : 0,
                downloadState == FirmwareUpdateState.Failed ? legacyState : string.Empty,
                request.TargetVersion);
        }

        var attributes = await ReadAttributesAsync(
            cloudDeviceId,
            ["fw_update_request_id", "fw_update_channel", "fw_update_state", "fw_update_stage",
                "fw_update_progress", "fw_update_error", "fw_update_target_version",
                "fw_update_updated_at"],
            cancellationToken).ConfigureAwait(false);
        // The request id the printer last reported; FirmwareStatusFreshnessPolicy compares it and
        // the update time with the current request.
        var reported = ReadAttributeText(attributes, "fw_update_request_id");
        var updatedAt = attributes.TryGetValue("fw_update_updated_at", out var updated)
            ? ReadElementInt64(updated) ?? 0L
            : 0L;
        // A retained attribute from a previous transfer must not make the
        // current transaction appear busy or completed. Accept only status
        // that belongs to this request id, or a timestamp newer than the
        // route-specific baseline captured immediately before submission.
        if (!FirmwareStatusFreshnessPolicy.IsCurrent(
                request.RequestId,
                reported,
                updatedAt,
                request.BaselineFirmwareUpdatedAt))
            return null;
        var stateResult = FirmwareStateParser.Parse(
            ReadAttributeText(attributes, "fw_update_state"), string.Empty);
        // NoState means nothing usable to report yet, so null is returned like a stale status.
        if (stateResult.Kind == FirmwareStateParseKind.NoState) return null;
        var channel = ReadAttributeText(attributes, "fw_update_channel");
        // A blank reported id falls back to the local request id.
        var cloudRequestId = string.IsNullOrWhiteSpace(reported) ? request.RequestId : reported;
        // Channel text maps wifi to Wifi, motor or core to Motor, ignoring case; anything else
        // keeps the requested channel.
        var releaseChannel = channel.Equals("wifi", StringComparison.OrdinalIgnoreCase)
            ? FirmwareChannel.Wifi
            : channel.Equals("motor", StringComparison.OrdinalIgnoreCase) ||
              channel.Equals("core", StringComparison.OrdinalIgnoreCase)
                ? FirmwareChannel.Motor
                : request.Channel;
        var state = stateResult.State;
        var stage = ReadAttributeText(attributes, "fw_update_stage");
        // Checked cast throws for values outside int range; the result is then clamped to 0–100,
        // so 140 becomes 100 and -3 becomes 0.
        var progress = attributes.TryGetValue("fw_update_progress", out var progressValue)
            ? checked((int)(ReadElementInt64(progressValue) ?? 0))
            : 0;
        return new FirmwareUpdateSnapshot(
            cloudRequestId,
            releaseChannel,
            state,
            stage,
            Math.Clamp(progress, 0, 100),
            stateResult.Kind == FirmwareStateParseKind.Invalid
                ? stateResult.ErrorCode
                : ReadAttributeText(attributes, "fw_update_error"),
            FirstNotEmpty([ReadAttributeText(attributes, "fw_update_target_version"),
                request.TargetVersion]));
    }

    public async Task<bool> CaptureCameraSnapshotAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendRpcAsync(
            cloudDeviceId,
            new { api = "camera", command = "snap" },
            cancellationToken).ConfigureAwait(false);
        // True means the snapshot command was accepted; the upload result is read separately.
        return IsRpcAccepted(response.RootElement);
    }

    public async Task<string?> ReadCameraSnapshotStatusAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default)
    {
        var attributes = await ReadAttributesAsync(
            cloudDeviceId, ["upload_snap_state"], cancellationToken).ConfigureAwait(false);
        var state = ReadAttributeText(attributes, "upload_snap_state");
        // A blank status becomes null, so callers can tell no report from an empty one.
        return string.IsNullOrWhiteSpace(state) ? null : state;
    }

    public async Task<PrinterLocalAccessState?> GetAsync(
        string deviceWtid,
        CancellationToken cancellationToken = default)
    {
        // A null or blank id returns null rather than throwing, as does a missing token below.
        var normalizedWtid = (deviceWtid ?? string.Empty).Trim();
        if (normalizedWtid.Length == 0) return null;

        var token = _accountSession.GetAccessToken() ?? string.Empty;
        if (token.Length == 0) return null;

        var baseAddress = ResolveBaseAddress(_regionProvider());
        // Uses the uncached customer lookup, so each call costs a user request plus the directory
        // pages searched.
        var customerId = await GetCustomerIdAsync(baseAddress, token, cancellationToken)
            .ConfigureAwait(false);
        // Matches the identifier against device names; null means no device of that name within
        // the searched pages.
        var deviceId = await FindDeviceIdAsync(
            baseAddress, token, customerId, normalizedWtid, cancellationToken).ConfigureAwait(false);
        if (deviceId is null) return null;
        return await ReadStateAsync(baseAddress, token, deviceId, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<PrinterLocalAccessState?> SetPrivateAsync(
        string deviceWtid,
        bool isPrivate,
        CancellationToken cancellationToken = default)
    {
        // Resolves the device first; an unknown device, or one whose mode attribute is not public
        // or private, yields null before any RPC.
        var device = await GetAsync(deviceWtid, cancellationToken).ConfigureAwait(false);
        if (device is null) return null;
        var token = _accountSession.GetAccessToken() ?? string.Empty;
        if (token.Length == 0) return null;
        var baseAddress = ResolveBaseAddress(_regionProvider());
        // The command is serialized to a string and wrapped as params of rpcCommand, the same
        // envelope SendRpcAsync builds, with a fresh id per call.
        var parameters = JsonSerializer.Serialize(new
        {
            id = Guid.NewGuid().ToString("N"),
            method = "security.local_access.set",
            version = 1,
            @params = new { mode = isPrivate ? "private" : "public" }
        });
        using var request = CreateRequest(
            HttpMethod.Post,
            BuildEndpoint(baseAddress, "api/plugins/rpc/twoway/" + Uri.EscapeDataString(device.ThingsBoardDeviceId)),
            token);
        request.Content = JsonContent.Create(new { method = "rpcCommand", @params = parameters });
        using var rpcDocument = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // Only the reply's status field is checked here, unlike IsRpcAccepted, which also accepts
        // result or accepted flags.
        var status = ReadString(rpcDocument.RootElement, "status") ?? string.Empty;
        // Any status other than accepted or completed returns null without reading back.
        if (status is not ("accepted" or "completed")) return null;
        // Printer acknowledgement can precede the cloud shadow update, so a bounded read-back confirms the change.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // Up to five reads 250 ms apart, about one second of waiting in total.
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            var confirmed = await ReadStateAsync(
                    baseAddress, token, device.ThingsBoardDeviceId, cancellationToken)
                .ConfigureAwait(false);
            // Returns the first read whose mode matches the request; a read with no valid mode
            // counts as unconfirmed.
            if (confirmed is not null && confirmed.IsPrivate == isPrivate)
                return confirmed;
        }
        // Null here means the command was accepted but the new mode was not seen within five
        // reads.
        return null;
    }

    public async Task<ThingsBoardDeviceRegistrationResult> RegisterTina2cAsync(
        string serialOrQrCode,
        CancellationToken cancellationToken = default)
    {
        var account = _accountSession.Snapshot;
        var token = _accountSession.GetAccessToken() ?? string.Empty;
        // Both an authenticated snapshot and a token are required; otherwise a failure result is
        // returned rather than thrown.
        if (!account.IsAuthenticated || token.Length == 0)
            return new ThingsBoardDeviceRegistrationResult(
                false, false, "请先登录后再注册打印机", null);
        // The input must parse as a serial or QR code, and the serial must start with WJ in any
        // case.
        if (!PrinterSerialQrCodeParser.TryParse(serialOrQrCode, out var scanned) ||
            !scanned.Serial.StartsWith("WJ", StringComparison.OrdinalIgnoreCase))
            return new ThingsBoardDeviceRegistrationResult(
                false, false, "TINA2C 序列号无效；必须是 WJ 开头的 14 位设备序列号", null);

        var baseAddress = ResolveBaseAddress(_regionProvider());
        // Unlike the cached customer lookup, this reads both tenant and customer ids, which the
        // creation request below needs.
        var user = await GetUserContextAsync(baseAddress, token, cancellationToken)
            .ConfigureAwait(false);
        var existingId = await FindDeviceIdAsync(
            baseAddress, token, user.CustomerId, scanned.Serial, cancellationToken).ConfigureAwait(false);
        // A serial already in the account returns success with the existing id and sends no
        // creation request.
        if (existingId is not null)
            return new ThingsBoardDeviceRegistrationResult(
                true, true, "打印机已在当前登录账号中", existingId);
        // Re-check after the read-only directory lookup. An App-scoped session can
        // be retired while network I/O is in flight; never turn that stale response
        // into an account-scoped mutation.
        if (!_accountSession.Snapshot.IsAuthenticated ||
            !string.Equals(_accountSession.GetAccessToken(), token, StringComparison.Ordinal))
            return new ThingsBoardDeviceRegistrationResult(
                false, false, "登录会话已变化，已取消云注册", null);

        // The serial is sent both as the accessToken query value and, below, as the device name.
        var endpoint = BuildEndpoint(
            baseAddress, "api/device?accessToken=" + Uri.EscapeDataString(scanned.Serial));
        using var request = CreateRequest(HttpMethod.Post, endpoint, token);
        // The signed-in account's tenant/customer ids are the only owner context
        // sent with this request.
        request.Content = JsonContent.Create(new
        {
            id = (object?)null,
            createdTime = 0L,
            name = scanned.Serial,
            customerId = new { id = user.CustomerId, entityType = "CUSTOMER" },
            tenantId = new { id = user.TenantId, entityType = "TENANT" },
            label = (string?)null,
            type = "TINA2C",
            hardwareType = scanned.Hardware
        });
        // The creation response is not inspected beyond SendJsonAsync's status and size checks;
        // the read-back below decides the result.
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // ThingsBoard can acknowledge POST /api/device before the account
        // customer's paginated device directory is visible. Registration must
        // therefore remain pending until this account actually confirms the
        // device, preventing a bound printer from being hidden after a refresh.
        var confirmedId = await FindDeviceIdAsync(
            baseAddress, token, user.CustomerId, scanned.Serial, cancellationToken).ConfigureAwait(false);
        // A not-yet-visible device gives a failure result with the pending message rather than an
        // exception.
        if (confirmedId is null)
            return new ThingsBoardDeviceRegistrationResult(
                false,
                false,
                "云端已接受请求，但当前账号设备列表尚未回读到打印机", null);
        return new ThingsBoardDeviceRegistrationResult(
            true, false, "TINA2C 已注册到当前登录账号并完成回读确认", confirmedId);
    }

    private async Task<string> GetCustomerIdAsync(
        Uri baseAddress, string token, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, BuildEndpoint(baseAddress, "api/auth/user"), token);
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        if (!TryGetProperty(document.RootElement, "customerId", out var customer))
            throw new InvalidDataException("ThingsBoard 用户响应缺少 customerId。");
        // Accepts customerId as an object with an id field or as a bare value; blank results
        // throw.
        var customerId = customer.ValueKind == JsonValueKind.Object
            ? ReadString(customer, "id")
            : customer.ToString();
        return string.IsNullOrWhiteSpace(customerId)
            ? throw new InvalidDataException("ThingsBoard customerId 无效。")
            : customerId;
    }

    /// <summary>Caches the account's customer id for ten minutes per address and token.</summary>
    private async Task<string> GetCachedCustomerIdAsync(Uri baseAddress, string token, CancellationToken cancellationToken)
    {
        // With the base address plus "|" plus a 64-character hex digest, a new token or a new
        // region never reuses an old customer id.
        var key = baseAddress.AbsoluteUri + "|" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        // Cancellation while waiting throws before the gate is taken, so the release below is
        // never reached without a successful wait.
        await _customerIdGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (string.Equals(key, _cachedCustomerKey, StringComparison.Ordinal) &&
                _cachedCustomerId is not null && DateTimeOffset.UtcNow < _customerIdExpiresAtUtc)
                return _cachedCustomerId;
            // The lookup runs while the gate is held, so concurrent callers wait and then reuse
            // the fresh value; a failing lookup throws and leaves the previous cache entry as it
            // was.
            var customerId = await GetCustomerIdAsync(baseAddress, token, cancellationToken).ConfigureAwait(false);
            _cachedCustomerKey = key;
            _cachedCustomerId = customerId;
            // Expiry is counted from when the lookup finished.
            _customerIdExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(10);
            return customerId;
        }
        finally { _customerIdGate.Release(); }
    }

    private async Task<ThingsBoardUserContext> GetUserContextAsync(
        Uri baseAddress, string token, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, BuildEndpoint(baseAddress, "api/auth/user"), token);
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // Both ids must be present and non-blank, otherwise the call throws instead of registering
        // under a partial owner context.
        var customerId = ReadEntityId(document.RootElement, "customerId")
            ?? throw new InvalidDataException("ThingsBoard 用户响应缺少 customerId。");
        var tenantId = ReadEntityId(document.RootElement, "tenantId")
            ?? throw new InvalidDataException("ThingsBoard 用户响应缺少 tenantId。");
        return new ThingsBoardUserContext(tenantId, customerId);
    }

    private async Task<string?> FindDeviceIdAsync(
        Uri baseAddress,
        string token,
        string customerId,
        string deviceWtid,
        CancellationToken cancellationToken)
    {
        // The device identifier is matched against the cloud device name.
        var idOffset = string.Empty;
        // At most 20 pages of 50 devices (1,000); running out of pages returns null, meaning not
        // found rather than an error.
        for (var page = 0; page < 20; page++)
        {
            var relative = "api/customer/" + Uri.EscapeDataString(customerId) +
                "/devicesWithMore?limit=50";
            if (idOffset.Length > 0)
                relative += "&idOffset=" + Uri.EscapeDataString(idOffset);
            using var request = CreateRequest(HttpMethod.Get, BuildEndpoint(baseAddress, relative), token);
            using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
            if (!TryGetProperty(document.RootElement, "data", out var data) ||
                data.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("ThingsBoard 设备列表响应无效。");
            foreach (var item in data.EnumerateArray())
            {
                // The first device whose name equals the identifier, ignoring case, wins; a
                // matching row without an id field is skipped.
                if (!string.Equals(ReadString(item, "name"), deviceWtid, StringComparison.OrdinalIgnoreCase) ||
                    !TryGetProperty(item, "id", out var id))
                    continue;
                // Id may be an object with its own id field or a bare value, as elsewhere in this
                // class.
                return id.ValueKind == JsonValueKind.Object ? ReadString(id, "id") : id.ToString();
            }
            // ThingsBoard paginates device queries. Without following the cursor,
            // a printer on a later page is incorrectly treated as new.
            if (!TryGetProperty(document.RootElement, "hasNext", out var hasNext) ||
                hasNext.ValueKind != JsonValueKind.True ||
                !TryGetProperty(document.RootElement, "nextPageLink", out var next))
                return null;
            // A blank next cursor ends the search as not found.
            var nextOffset = ReadString(next, "idOffset") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(nextOffset)) return null;
            idOffset = nextOffset;
        }
        return null;
    }

    private async Task<PrinterLocalAccessState?> ReadStateAsync(
        Uri baseAddress,
        string token,
        string deviceId,
        CancellationToken cancellationToken)
    {
        // Only the mode and access-code attributes are requested for the local-access state.
        var keys = "wpcp_local_access_mode,wpcp_access_code";
        using var request = CreateRequest(
            HttpMethod.Get,
            BuildEndpoint(
                baseAddress,
                $"api/plugins/telemetry/DEVICE/{Uri.EscapeDataString(deviceId)}/values/attributes?keys={keys}"),
            token);
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("ThingsBoard WPCP 属性响应无效。");
        var mode = string.Empty;
        string? code = null;
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var key = ReadString(item, "key") ?? string.Empty;
            // ReadString accepts numbers as text, so a numeric access code is still checked.
            var value = ReadString(item, "value") ?? string.Empty;
            // The access code is kept only when it is exactly 16 hex digits; otherwise it is null
            // while the mode is still reported.
            if (key == "wpcp_local_access_mode") mode = value;
            else if (key == "wpcp_access_code" && IsValidAccessCode(value)) code = value;
        }
        // Only the exact lowercase values public and private produce a state; anything else,
        // including absence, returns null.
        return mode is "public" or "private"
            ? new PrinterLocalAccessState(deviceId, mode == "private", code)
            : null;
    }

    private (Uri BaseAddress, string Token) RequireAuthenticatedContext()
    {
        var token = _accountSession.GetAccessToken() ?? string.Empty;
        // Throws so every RPC and attribute read fails when signed out, instead of sending an
        // unauthenticated request.
        if (token.Length == 0)
            throw new InvalidOperationException("请先登录设备所属账号。");
        return (ResolveBaseAddress(_regionProvider()), token);
    }

    private async Task<JsonDocument> SendRpcAsync(
        string cloudDeviceId,
        object parameters,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (baseAddress, token) = RequireAuthenticatedContext();
        using var request = CreateRequest(
            HttpMethod.Post,
            BuildEndpoint(baseAddress, "api/plugins/rpc/twoway/" + Uri.EscapeDataString(cloudDeviceId.Trim())),
            token);
        // ThingsBoard two-way RPC with the fixed rpcCommand method; the payload is serialized to a
        // JSON string so params is a string, not an object. Callers own and dispose the returned
        // document.
        request.Content = JsonContent.Create(new
        {
            method = "rpcCommand",
            @params = JsonSerializer.Serialize(parameters)
        });
        return await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonDocument> SendNamedRpcAsync(
        string cloudDeviceId,
        string method,
        string parameters,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (baseAddress, token) = RequireAuthenticatedContext();
        using var request = CreateRequest(
            HttpMethod.Post,
            BuildEndpoint(baseAddress, "api/plugins/rpc/twoway/" + Uri.EscapeDataString(cloudDeviceId.Trim())),
            token);
        // Same envelope as SendRpcAsync but with a caller-chosen method name and pre-serialized
        // parameters.
        request.Content = JsonContent.Create(new { method, @params = parameters });
        return await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static Dictionary<string, object> BuildRemoteJogPayload(PrinterControlRequest request)
    {
        // Speed is always present; axes with a zero distance are left out.
        var payload = new Dictionary<string, object>
        {
            ["api"] = "printer",
            ["command"] = "jog",
            ["speed"] = request.FeedrateMillimetersPerMinute
        };
        if (request.XMillimeters != 0)
            payload["x"] = request.XMillimeters;
        if (request.YMillimeters != 0)
            payload["y"] = request.YMillimeters;
        if (request.ZMillimeters != 0)
        {
            // Z jogs also carry an x key: a pure Z jog of 1 sends x=0 and z=1, while an X move
            // already present keeps its value because TryAdd does not overwrite.
            payload.TryAdd("x", 0d);
            payload["z"] = request.ZMillimeters;
        }
        return payload;
    }

    private static void ValidateRemoteFile(string cloudDeviceId, string remotePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(remotePath);
        // Paths over 512 characters or containing CR, LF or NUL throw ArgumentException before any
        // request.
        if (remotePath.Length > 512 || remotePath.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("打印机文件路径无效。", nameof(remotePath));
    }

    private static bool IsRpcAccepted(JsonElement root)
    {
        // Accepts a true result or accepted flag, or a status of accepted or completed; anything
        // else, including an empty object, is a rejection.
        if (ReadBoolean(root, "result") == true || ReadBoolean(root, "accepted") == true) return true;
        var status = ReadString(root, "status") ?? string.Empty;
        return status is "accepted" or "completed";
    }

    private static (double? Completion, double? Remaining, string? FileName, string? State) ParseJobInfo(string raw)
    {
        // job_info over 1 MB of characters, blank text or malformed JSON yields all nulls instead
        // of an exception.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 1024 * 1024) return (null, null, null, null);
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            var state = ReadString(root, "state");
            double? completion = null, remaining = null;
            // Progress fields read as numbers or numeric strings; missing values stay null.
            if (TryGetProperty(root, "progress", out var progress))
            {
                completion = ReadElementPropertyDouble(progress, "completion");
                remaining = ReadElementPropertyDouble(progress, "printTimeLeft");
            }
            string? fileName = null;
            // The file name needs both a job object and a nested file object.
            if (TryGetProperty(root, "job", out var job) && TryGetProperty(job, "file", out var file))
                fileName = ReadString(file, "name");
            return (completion, remaining, fileName, state);
        }
        catch (JsonException) { return (null, null, null, null); }
    }

    private static BelrarenPrinterState ParsePrinterState(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Substring tests run in a fixed order, so "printing paused" is Paused and "print
        // cancelled" is Printing, not Cancelling; reordering these checks changes results.
        if (normalized.Contains("pause", StringComparison.Ordinal) ||
            normalized.Contains("暂停", StringComparison.Ordinal))
            return BelrarenPrinterState.Paused;
        if (normalized.Contains("print", StringComparison.Ordinal) ||
            normalized.Contains("打印", StringComparison.Ordinal))
            return BelrarenPrinterState.Printing;
        if (normalized.Contains("cancel", StringComparison.Ordinal) ||
            normalized.Contains("取消", StringComparison.Ordinal))
            return BelrarenPrinterState.Cancelling;
        if (normalized.Contains("finish", StringComparison.Ordinal) ||
            normalized.Contains("complete", StringComparison.Ordinal) ||
            normalized.Contains("完成", StringComparison.Ordinal))
            return BelrarenPrinterState.Finished;
        if (normalized.Contains("error", StringComparison.Ordinal) ||
            normalized.Contains("fault", StringComparison.Ordinal) ||
            normalized.Contains("错误", StringComparison.Ordinal))
            return BelrarenPrinterState.Error;
        if (normalized.Contains("offline", StringComparison.Ordinal) ||
            normalized.Contains("离线", StringComparison.Ordinal))
            return BelrarenPrinterState.Offline;
        // Checked after the states above, so text containing start but also, for example, error
        // maps to Error.
        if (normalized.Contains("start", StringComparison.Ordinal)) return BelrarenPrinterState.Starting;
        if (normalized.Contains("idle", StringComparison.Ordinal) ||
            normalized.Contains("operational", StringComparison.Ordinal) ||
            normalized.Contains("ready", StringComparison.Ordinal) ||
            normalized.Contains("空闲", StringComparison.Ordinal))
            return BelrarenPrinterState.Idle;
        // Empty or unrecognised text, including a null input, maps to Unknown.
        return BelrarenPrinterState.Unknown;
    }

    /// <summary>
    /// Readings outside 0–500 become null; null input stays null.
    /// </summary>
    private static double? NormalizeTemperature(double? value) =>
        value is >= 0 and <= 500 ? value : null;

    /// <summary>
    /// Strings and numbers become trimmed text; booleans, objects, arrays and null become empty.
    /// </summary>
    private static string ReadElementString(JsonElement value) => value.ValueKind is
        JsonValueKind.String or JsonValueKind.Number
        ? value.ToString().Trim()
        : string.Empty;

    private static double? ReadElementDouble(JsonElement value)
    {
        // Numbers and invariant-culture numeric strings both parse; other kinds give null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            return number;
        return value.ValueKind == JsonValueKind.String &&
               double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            ? number
            : null;
    }

    private static long? ReadElementInt64(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        // Numeric strings parse as whole integers, so a fractional value such as 12.5 gives null
        // rather than being truncated.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number)
            ? number : null;
    }

    private async Task<IReadOnlyDictionary<string, JsonElement>> ReadAttributesAsync(
        string cloudDeviceId,
        IReadOnlyList<string> keys,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (baseAddress, token) = RequireAuthenticatedContext();
        // Each key is escaped separately so the joining commas stay literal.
        var keySegment = string.Join(',', keys.Select(Uri.EscapeDataString));
        using var request = CreateRequest(
            HttpMethod.Get,
            BuildEndpoint(baseAddress,
                "api/plugins/telemetry/DEVICE/" + Uri.EscapeDataString(cloudDeviceId.Trim()) +
                "/values/attributes?keys=" + keySegment),
            token);
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("ThingsBoard 设备属性响应无效。");
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var key = ReadString(item, "key") ?? string.Empty;
            // Entries with blank keys or no value are skipped; a repeated key keeps the last
            // value, matched without regard to case.
            if (key.Length > 0 && TryGetProperty(item, "value", out var value))
                result[key] = value.Clone();
        }
        return result;
    }

    /// <summary>
    /// Accepts JSON booleans, integers (non-zero is true) and "true"/"false" strings; anything
    /// else, including a missing key, is false.
    /// </summary>
    private static bool ReadAttributeBoolean(
        IReadOnlyDictionary<string, JsonElement> attributes, string key) =>
        attributes.TryGetValue(key, out var value) && value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when value.TryGetInt32(out var number) => number != 0,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => false
        };

    private static string ReadAttributeText(
        IReadOnlyDictionary<string, JsonElement> attributes, string key) =>
        attributes.TryGetValue(key, out var value) ? ReadElementString(value) : string.Empty;

    private static int? ReadAttributeInt32(
        IReadOnlyDictionary<string, JsonElement> attributes, string key)
    {
        var value = attributes.TryGetValue(key, out var element)
            ? ReadElementInt64(element)
            : null;
        // Values outside int range give null rather than a wrapped number.
        return value is >= int.MinValue and <= int.MaxValue ? (int)value.Value : null;
    }

    private static long? ReadAttributeInt64(
        IReadOnlyDictionary<string, JsonElement> attributes, string key) =>
        attributes.TryGetValue(key, out var value)
            ? ReadElementInt64(value)
            : null;

    /// <summary>
    /// Parses the attribute's text; a missing or unparseable value gives null.
    /// </summary>
    private static DateTimeOffset? ReadAttributeDateTimeOffset(
        IReadOnlyDictionary<string, JsonElement> attributes, string key) =>
        DateTimeOffset.TryParse(ReadAttributeText(attributes, key), out var value)
            ? value : null;

    /// <summary>
    /// Payloads over 160 characters are cut to the first 160 with an ellipsis appended.
    /// </summary>
    private static string BuildRemoteLogSummary(string payload) =>
        string.IsNullOrWhiteSpace(payload)
            ? "设备未提供日志内容"
            : payload.Length <= 160 ? payload : payload[..160] + "…";

    /// <summary>
    /// Supplies a bounded diagnostic field set for legacy classification.
    /// Unknown firmware shapes fall back to the raw payload.
    /// </summary>
    private static string BuildLegacyErrorRecordClassificationText(string payload)
    {
        // Blank input is returned unchanged.
        if (string.IsNullOrWhiteSpace(payload)) return payload;
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return payload;
            // For an object payload, joins the non-blank error, message, printer_state, state and
            // status values with spaces, so {"error":"E1","state":"idle"} gives "E1 idle"; arrays,
            // scalars and objects without these fields return the raw payload.
            var fields = new[] { "error", "message", "printer_state", "state", "status" }
                .Select(key => TryGetProperty(document.RootElement, key, out var value)
                    ? ReadElementString(value)
                    : string.Empty)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray();
            return fields.Length == 0 ? payload : string.Join(' ', fields);
        }
        catch (JsonException)
        {
            return payload;
        }
    }

    private static WpcpV2FaultSnapshot? BuildRemoteFaultSnapshot(
        IReadOnlyDictionary<string, JsonElement> attributes)
    {
        // Older firmware have no semantic fault contract. Absence is not success.
        if (!ReadAttributeBoolean(attributes, "fault_contract_available")) return null;
        // Fault count is clamped to 0 through int.MaxValue; missing or unreadable values give 0.
        var count = (int)Math.Clamp(
            ReadAttributeInt64(attributes, "active_fault_count") ?? 0L,
            0,
            int.MaxValue);
        WpcpV2FaultEvent? primary = null;
        var eventId = ReadAttributeText(attributes, "active_fault_primary_event_id");
        // A primary fault is built only when faults are active and an event id is present;
        // otherwise the snapshot carries a count without a primary event.
        if (count > 0 && !string.IsNullOrWhiteSpace(eventId))
        {
            // The empty details object is cloned below, so disposing this document does not
            // invalidate the fault event.
            using var emptyDetails = JsonDocument.Parse("{}");
            primary = new WpcpV2FaultEvent(
                eventId,
                ReadAttributeText(attributes, "fault_journal_cursor"),
                "raised",
                DefaultText(ReadAttributeText(attributes, "active_fault_primary_severity"), "error"),
                DefaultText(ReadAttributeText(attributes, "active_fault_primary_code"), "UNKNOWN"),
                "unknown",
                "unknown",
                DefaultText(ReadAttributeText(attributes, "active_fault_primary_recoverability"), "service_required"),
                DefaultText(ReadAttributeText(attributes, "active_fault_primary_help_id"), "HELP.UNKNOWN"),
                "unknown",
                0,
                0,
                emptyDetails.RootElement.Clone(),
                DefaultText(ReadAttributeText(attributes, "active_fault_primary_presentation"), "status_bar"));
        }
        // Reached only when the contract flag is set, so the first argument is always true; the
        // active flag follows from a positive count.
        return new WpcpV2FaultSnapshot(
            true,
            count > 0,
            count,
            primary,
            ReadAttributeText(attributes, "fault_journal_cursor"),
            (int)Math.Clamp(ReadAttributeInt64(attributes, "fault_pending_upload_count") ?? 0L, 0, int.MaxValue),
            DefaultText(ReadAttributeText(attributes, "health_status"), "unknown"),
            false,
            null);
    }

    private static string DefaultText(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Matches exact lowercase strings only; any other value, including different case, maps to
    /// Idle.
    /// </summary>
    private static FilamentOperationPhase ParseFilamentPhase(string value) => value switch
    {
        "accepted" => FilamentOperationPhase.Accepted,
        "heating" => FilamentOperationPhase.Heating,
        "unloading" => FilamentOperationPhase.Unloading,
        "waiting_insert" => FilamentOperationPhase.WaitingInsert,
        "loading" => FilamentOperationPhase.Loading,
        "purging" => FilamentOperationPhase.Purging,
        "waiting_confirm" => FilamentOperationPhase.WaitingConfirm,
        "resuming" => FilamentOperationPhase.Resuming,
        "cooling" => FilamentOperationPhase.Cooling,
        "completed" => FilamentOperationPhase.Completed,
        "failed" => FilamentOperationPhase.Failed,
        _ => FilamentOperationPhase.Idle
    };

    /// <summary>
    /// Input is trimmed and lower-cased first; null or unknown text maps to Idle.
    /// </summary>
    private static SemanticCalibrationPhase ParseCalibrationPhase(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "homing" => SemanticCalibrationPhase.Homing,
            "heating" => SemanticCalibrationPhase.Heating,
            "cleaning" => SemanticCalibrationPhase.Cleaning,
            "leveling" => SemanticCalibrationPhase.Leveling,
            "moving" => SemanticCalibrationPhase.Moving,
            "adjusting" => SemanticCalibrationPhase.Adjusting,
            "verifying" => SemanticCalibrationPhase.Verifying,
            "done" => SemanticCalibrationPhase.Done,
            _ => SemanticCalibrationPhase.Idle
        };

    /// <summary>
    /// Null or unknown text maps to Progress, so an unreadable status looks like work still
    /// running.
    /// </summary>
    private static SemanticCalibrationStatus ParseCalibrationStatus(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "success" => SemanticCalibrationStatus.Success,
            "failed" => SemanticCalibrationStatus.Failed,
            "cancelled" => SemanticCalibrationStatus.Cancelled,
            _ => SemanticCalibrationStatus.Progress
        };

    private static double? ReadElementPropertyDouble(JsonElement element, string name) =>
        TryGetProperty(element, name, out var value) ? ReadElementDouble(value) : null;

    private async Task<JsonDocument> SendJsonAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Reading headers first lets the Content-Length check run before the body is buffered.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Non-success status codes throw HttpRequestException, which RemoveDeviceAsync inspects
        // for the status code.
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
            throw new InvalidDataException("ThingsBoard 响应超过 1 MB。");
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // Checks the actual byte count as well, covering responses without a length header; empty
        // bodies are rejected too.
        if (bytes.LongLength is <= 0 or > MaximumResponseBytes)
            throw new InvalidDataException("ThingsBoard 响应为空或超过 1 MB。");
        return JsonDocument.Parse(bytes);
    }

    private async Task<JsonObject> ReadDeviceObjectAsync(
        Uri baseAddress,
        string token,
        string deviceId,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            BuildEndpoint(baseAddress, "api/device/" + Uri.EscapeDataString(deviceId.Trim())),
            token);
        using var document = await SendJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // Re-parses the raw JSON into a mutable JsonObject so the caller can change fields after
        // the document is disposed; a non-object body throws.
        return JsonNode.Parse(document.RootElement.GetRawText()) as JsonObject
            ?? throw new InvalidDataException("ThingsBoard 设备详情响应无效。");
    }

    /// <summary>
    /// Every request carries the bearer token and asks that the response not be cached or stored.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, Uri uri, string token) =>
        new(method, uri)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", token),
                CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true }
            }
        };
    private static Uri ResolveBaseAddress(DesktopAccountRegion region)
    {
        // The China region's built-in default is a plain HTTP address; ResolveBaseAddress lets
        // only that one host and path bypass the HTTPS rule.
        const string legacySignIn = "https://203.0.113.10/iot-service/";
        var variable = region == DesktopAccountRegion.China
            ? "BRINELOR_DESKTOP_CN_IOT_BASE_URL"
            : "BRINELOR_DESKTOP_GLOBAL_IOT_BASE_URL";
        // A per-region environment variable overrides the built-in default when set, even when set
        // to an empty string.
        var value = Environment.GetEnvironmentVariable(variable)?.Trim()
            ?? region switch
            {
                DesktopAccountRegion.China => legacySignIn,
                _ => "https://iot.printer-cloud.example/hk/iot-service/"
            };
        // Rejects user info, query and fragment parts; HTTPS is required except for one fixed HTTP
        // host with the /iot-service path, which is allowed only for the China region.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            ((uri.Scheme != Uri.UriSchemeHttps) &&
             (region != DesktopAccountRegion.China || uri.Scheme != Uri.UriSchemeHttp ||
              uri.Host != "203.0.113.10" || uri.AbsolutePath.TrimEnd('/') != "/iot-service")))
            throw new InvalidOperationException("ThingsBoard 地址不受允许。");
        // Leaves exactly one trailing slash so relative endpoints append to the base path instead
        // of replacing its last segment: a base ending in /iot-service plus api/device gives
        // /iot-service/api/device.
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }
    private static Uri BuildEndpoint(Uri baseAddress, string relative) =>
        new(baseAddress, relative.TrimStart('/'));
    private static bool IsValidAccessCode(string value) =>
        value.Length == 16 && value.All(static character => character is
            >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
    private static string? ReadString(JsonElement element, string name)
    {
        // Strings and numbers are returned as trimmed text; booleans, objects, arrays and a
        // missing property give null.
        if (!TryGetProperty(element, name, out var value) ||
            value.ValueKind is not JsonValueKind.String and not JsonValueKind.Number)
            return null;
        return value.ToString().Trim();
    }
    private static string? ReadEntityId(JsonElement element, string name)
    {
        if (!TryGetProperty(element, name, out var value)) return null;
        // Object ids read their inner id field; other values use their text; blank results become
        // null.
        var parsed = value.ValueKind == JsonValueKind.Object
            ? ReadString(value, "id")
            : value.ToString().Trim();
        return string.IsNullOrWhiteSpace(parsed) ? null : parsed;
    }
    private static bool? ReadBoolean(JsonElement element, string name)
    {
        if (!TryGetProperty(element, name, out var value)) return null;
        // Accepts JSON booleans and "true"/"false" strings only; numbers give null, unlike
        // ReadAttributeBoolean, which treats non-zero as true.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }
    private static long? ReadInt64(JsonElement element, string name)
    {
        if (!TryGetProperty(element, name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        // Numbers or numeric strings that fit a long; fractional or oversized values give null.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number)
            ? number
            : null;
    }
    private static string FirstNotEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        // Property names match without regard to case by a linear scan, first match winning;
        // non-object elements never have properties.
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private sealed record ThingsBoardUserContext(string TenantId, string CustomerId);
    /// <summary>
    /// Removes the printer from the signed-in cloud account and proves that the exact
    /// ThingsBoard device is absent from the authenticated account directory. Local
    /// session removal must happen only after this operation succeeds.
    /// </summary>
    public async Task<bool> RemoveDeviceAsync(
        string cloudDeviceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDeviceId);
        cancellationToken.ThrowIfCancellationRequested();
        var token = _accountSession.GetAccessToken() ?? string.Empty;
        if (token.Length == 0) return false;
        // Trimmed id is compared without regard to case against directory rows, both before and
        // after the claim is deleted.
        var targetId = cloudDeviceId.Trim();
        // Account snapshot, region and token are captured once; EnsureUnbindSession compares the
        // live session with these before and after each network step.
        var account = _accountSession.Snapshot;
        var region = _regionProvider();
        var baseAddress = ResolveBaseAddress(region);
        // Stage names the step in progress and is written to the unbind log, including from the
        // catch block.
        var stage = "ResolveIdentity";
        // Set once the DELETE succeeds; from then on, most caught failures are reported as an
        // unconfirmed removal rather than a plain error.
        var accepted = false;
        try
        {
            EnsureUnbindSession(account, region, token);
            // Strict directory read: any incomplete row throws, so ownership is judged only
            // against a complete list.
            var owned = await ReadDevicesAsync(
                    baseAddress, token, cancellationToken, requireCompleteIdentity: true)
                .ConfigureAwait(false);
            EnsureUnbindSession(account, region, token);
            // The directory read never repeats a cloud id, so at most one device can match here.
            var target = owned.SingleOrDefault(device =>
                string.Equals(device.CloudDeviceId, targetId, StringComparison.OrdinalIgnoreCase));
            // Not owning the device returns false after logging, without sending the delete.
            if (target is null)
            {
                await RecordUnbindAsync(stage, "NotOwned").ConfigureAwait(false);
                return false;
            }

            stage = "Reclaim";
            cancellationToken.ThrowIfCancellationRequested();
            // The claim is removed by the device's serial number, not by its cloud id.
            var relative = "api/customer/device/" +
                Uri.EscapeDataString(target.SerialNumber) + "/claim";
            using var request = CreateRequest(
                HttpMethod.Delete, BuildEndpoint(baseAddress, relative), token);
            // Sent directly instead of through SendJsonAsync, so only the status code matters and
            // the body is never read.
            using (var response = await _httpClient.SendAsync(
                       request,
                       HttpCompletionOption.ResponseHeadersRead,
                       cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                accepted = true;
                await RecordUnbindAsync(stage, "Accepted", (int)response.StatusCode)
                    .ConfigureAwait(false);
            }

            stage = "VerifyDirectory";
            EnsureUnbindSession(account, region, token);
            var remaining = await ReadDevicesAsync(
                    baseAddress, token, cancellationToken, requireCompleteIdentity: true)
                .ConfigureAwait(false);
            EnsureUnbindSession(account, region, token);
            // Removal counts as confirmed only if neither the cloud id nor the exact serial still
            // appears in the refreshed directory.
            var removed = remaining.All(device =>
                !string.Equals(device.CloudDeviceId, targetId, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(device.SerialNumber, target.SerialNumber, StringComparison.Ordinal));
            await RecordUnbindAsync(stage, removed ? "Confirmed" : "StillPresent")
                .ConfigureAwait(false);
            // A device still listed throws, so a false return is never used to mean removal was
            // accepted but not confirmed.
            if (!removed)
                throw new PrinterRemovalUnconfirmedException();
            return removed;
        }
        catch (Exception error) when (
            error is HttpRequestException or IOException or InvalidDataException
                or InvalidOperationException or JsonException or OperationCanceledException)
        {
            // Outcome is Unconfirmed after an accepted delete, Cancelled for cancellation before
            // it, and Failed otherwise.
            var outcome = accepted
                ? "Unconfirmed"
                : error is OperationCanceledException ? "Cancelled" : "Failed";
            // The HTTP status code is logged only when the error carries one.
            var status = (error as HttpRequestException)?.StatusCode is { } code
                ? (int)code
                : (int?)null;
            await RecordUnbindAsync(stage, outcome, status).ConfigureAwait(false);
            // After an accepted delete, other caught errors are rethrown wrapped in
            // PrinterRemovalUnconfirmedException, so callers can tell an applied but unverified
            // unbind from one that never reached the server.
            if (accepted && error is not PrinterRemovalUnconfirmedException)
                throw new PrinterRemovalUnconfirmedException(error);
            throw;
        }
    }
    private void EnsureUnbindSession(
        DesktopAccountSnapshot account,
        DesktopAccountRegion region,
        string token)
    {
        // A lifecycle transition can retire or replace the App session while an HTTP
        // request is in flight. Unbinding must deterministically stop at that point.
        if (account.IsAuthenticated &&
            (account.Region is null || account.Region == region) &&
            _accountSession.Snapshot == account &&
            _regionProvider() == region &&
            string.Equals(_accountSession.GetAccessToken(), token, StringComparison.Ordinal))
            return;
        // Any change in authentication, region, snapshot or token stops the unbind with an
        // exception, which the caller's catch logs and classifies.
        throw new InvalidOperationException("解绑会话已变化，不能继续提交或确认结果。");
    }

    private async Task RecordUnbindAsync(
        string stage,
        string outcome,
        int? httpStatus = null)
    {
        // Without a log service nothing is written.
        if (_applicationLog is null) return;
        try
        {
            // Only the Failed outcome is logged as a warning; every other stage is informational.
            await _applicationLog.WriteAsync(
                    outcome == "Failed" ? "Warning" : "Information",
                    "PrinterAccountUnbind",
                    $"stage={stage};outcome={outcome};" +
                        $"httpStatus={httpStatus?.ToString() ?? "none"}")
                .ConfigureAwait(false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
