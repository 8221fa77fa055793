/*
 * Talks to a printer's JSON HTTP API under /api/v2: it reads the manifest and live state, runs
 * commands, manages settings, lists, uploads, finds and deletes files, transfers timelapse videos
 * and drives a camera session. Every call builds its request through CreateRequest, which resolves
 * the path against the validated base URI, disables caching and adds the access-code header when
 * asked. The shared HttpClient sends it, and the response goes through EnsureSuccessAsync, which
 * turns a non-success status into a WpcpRequestException carrying parsed error details. JSON
 * bodies are read with the Required* helpers, which throw InvalidDataException when a mandatory
 * member is missing, and the Optional* helpers, which return null. File deletes and the settings
 * calls are built on ExecuteCommandAsync. The camera calls share the session id that
 * CreateCameraSessionAsync returns.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.Devices;

public sealed class WpcpClient
{
    /// <summary>
    /// CreateRequest adds this header only when the caller passes includeAccessCode and an access
    /// code was configured; the manifest request is sent without it.
    /// </summary>
    public const string AccessCodeHeaderName = "X-WPCP-Access-Code";
    /// <summary>
    /// GetTimelapseVideosAsync requests 20 entries per page, so this cap means at most 200 entries
    /// are examined before it returns what it has collected.
    /// </summary>
    public const int MaximumTimelapsePages = 10;
    public static readonly DateTimeOffset MinimumTrustedTimelapseTime = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// No byte-order mark, and throwOnInvalidBytes set to true, so GetByteCount throws
    /// EncoderFallbackException on a lone surrogate; IsValidStoragePath relies on that throw to
    /// reject such paths.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Used both as the storage query value for timelapse file requests and as the manifest feature
    /// name that reports timelapse support.
    /// </summary>
    private const string TimelapseStorage = "timelapse";
    /// <summary>
    /// IsValidStoragePath measures storage paths against this limit in UTF-8 bytes;
    /// IsSafeTimelapseName compares a name's character count against it.
    /// </summary>
    private const int MaximumRemotePathBytes = 255;
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;
    /// <summary>
    /// Null when no usable code was given, which tells CreateRequest to leave the header out.
    /// </summary>
    private readonly string? _accessCode;
    /// <summary>
    /// Set once by the constructor; when true, uploads ask the server for a 100-continue reply
    /// before the body is sent.
    /// </summary>
    private readonly bool _expectContinueOnUpload;

    /// <summary>
    /// The limit is counted in UTF-8 bytes and applies both to the offer the printer returns and to
    /// the answer the caller submits.
    /// </summary>
    public const int MaximumCameraSdpBytes = 16 * 1024;

    /// <summary>
    /// The base URI is reduced to scheme, host and port here, so every later request path resolves
    /// from the server root.
    /// </summary>
    public WpcpClient(HttpClient httpClient, Uri baseUri, string? accessCode = null, bool expectContinueOnUpload = false)
    {
        _httpClient = httpClient;
        _baseUri = ValidateBaseUri(baseUri);
        // A whitespace-only code counts as no code, so no header is sent; any other code is
        // trimmed before it is stored.
        _accessCode = string.IsNullOrWhiteSpace(accessCode) ? null : accessCode.Trim();
        _expectContinueOnUpload = expectContinueOnUpload;
    }

    /// <summary>
    /// Parses the manifest into a WpcpManifest; the protocol, device, auth and features objects and
    /// the commands array are mandatory, and all other members fall back to defaults or null.
    /// </summary>
    public async Task<WpcpManifest> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        // The manifest is requested without the access code, so it can be read before any
        // credentials are known.
        using var request = CreateRequest(HttpMethod.Get, "/api/v2/manifest", includeAccessCode: false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        var protocol = RequiredObject(root, "protocol");
        var protocolName = RequiredString(protocol, "name");
        var protocolMajor = RequiredInt32(protocol, "major");
        var protocolMinor = RequiredInt32(protocol, "minor");
        // The name is compared case-insensitively, the major version must be exactly 2 and the
        // minor at least 1: 2.1 and 2.7 pass, while 2.0 and 3.1 throw.
        if (!string.Equals(protocolName, "wpcp", StringComparison.OrdinalIgnoreCase) ||
            protocolMajor != 2 || protocolMinor < 1)
        {
            throw new InvalidDataException($"Unsupported protocol {protocolName} {protocolMajor}.{protocolMinor}.");
        }
        var device = RequiredObject(root, "device");
        var model = RequiredString(device, "model");
        var auth = RequiredObject(root, "auth");
        var localAccessMode = RequiredString(auth, "local_access_mode");
        // GetProperty throws KeyNotFoundException when commands is absent and EnumerateArray
        // throws when it is not an array; empty strings are dropped and duplicates collapse into
        // the ordinal set.
        var commands = root.GetProperty("commands")
            .EnumerateArray()
            .Select(static item => item.GetString() ?? string.Empty)
            .Where(static item => item.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var features = RequiredObject(root, "features");
        // A feature flag is set only by a literal JSON true; a string "true" or the number 1 reads
        // as false.
        var filesCapability = features.TryGetProperty("files", out var filesValue) &&
            filesValue.ValueKind == JsonValueKind.True;
        var features2 = RequiredObject(root, "features");
        // An absent or non-array settings member yields an empty set; non-string and empty items
        // are skipped.
        var trustedSettings = features2.TryGetProperty("settings", out var settingsValue) &&
            settingsValue.ValueKind == JsonValueKind.Array
                ? settingsValue.EnumerateArray()
                    .Where(static item => item.ValueKind == JsonValueKind.String)
                    .Select(static item => item.GetString() ?? string.Empty)
                    .Where(static item => item.Length > 0)
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        var heatedBed = features2.TryGetProperty("heated_bed", out var heatedBedValue) &&
            heatedBedValue.ValueKind == JsonValueKind.True;
        // A missing or non-object limits member becomes a default JsonElement, whose ValueKind is
        // Undefined, so the Optional* helpers below return null for it instead of throwing.
        var limits = root.TryGetProperty("limits", out var limitsValue) &&
            limitsValue.ValueKind == JsonValueKind.Object
                ? limitsValue
                : default;
        var maximumBed = OptionalInt32(limits, "bed_target_max_c");
        var defaultBed = OptionalInt32(limits, "bed_default_c");
        // A manifest without a revision, or with a non-integer one, is treated as revision 0.
        var manifestRevision = OptionalInt32(root, "manifest_revision") ?? 0;
        var timelapse = features2.TryGetProperty(TimelapseStorage, out var timelapseValue) &&
            timelapseValue.ValueKind == JsonValueKind.True;
        var firmwareFamily = OptionalString(device, "firmware_family") ?? string.Empty;
        // Left nullable, so an absent flag stays distinct from an explicit false; the camera and
        // motor flags below collapse a missing value to false.
        var firmwareUpdate = OptionalBoolean(features2, "firmware_update");
        var firmware = root.TryGetProperty("firmware", out var firmwareValue) &&
            firmwareValue.ValueKind == JsonValueKind.Object
                ? firmwareValue
                : default;
        // Without a firmware object both version strings become empty rather than null.
        var wifiFirmwareVersion = OptionalString(firmware, "wifi") ?? string.Empty;
        var coreFirmwareVersion = OptionalString(firmware, "core") ?? string.Empty;
        var privateSupported = OptionalBoolean(auth, "private_supported");
        var cameraLive = OptionalBoolean(features2, "camera_live") ?? false;
        var motorControl = OptionalBoolean(features2, "file_m569_control") ?? false;
        // The arguments are positional, so their order must match the WpcpManifest constructor
        // exactly.
        return new WpcpManifest(protocolMajor, protocolMinor, model, localAccessMode, commands, filesCapability,
            wifiFirmwareVersion, coreFirmwareVersion, trustedSettings, heatedBed, maximumBed, defaultBed,
            manifestRevision,
            timelapse, firmwareFamily, firmwareUpdate, privateSupported, cameraLive, motorControl);
    }

    /// <summary>
    /// Opens a camera session and returns the printer's SDP offer, the session id and the keepalive
    /// interval the caller should use.
    /// </summary>
    public async Task<WpcpCameraSession> CreateCameraSessionAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "/api/v2/camera/session", includeAccessCode: true);
        // The body is an empty JSON object, {}, because the endpoint takes no parameters.
        request.Content = CreateJsonContent(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        var sessionId = RequiredString(root, "session_id");
        var sdp = RequiredString(root, "sdp");
        // The session id must be 1 to 64 characters. The SDP is measured in UTF-8 bytes, so 10,000
        // two-byte characters come to 20,000 bytes and are rejected even though the string holds
        // fewer than 16,384 characters.
        if (sessionId.Length is 0 or > 64 ||
            Encoding.UTF8.GetByteCount(sdp) > MaximumCameraSdpBytes)
            throw new InvalidDataException("WPCP camera session response is invalid.");
        var keepAlive = OptionalInt32(root, "keepalive_s");
        // A keepalive missing or outside 1 to 60 seconds falls back to 5: 30 stays 30, while 0 or
        // 120 both become 5.
        var keepAliveSeconds = keepAlive is >= 1 and <= 60 ? keepAlive.Value : 5;
        return new WpcpCameraSession(sessionId, sdp, TimeSpan.FromSeconds(keepAliveSeconds));
    }

    /// <summary>
    /// Sends the caller's SDP answer for a session opened by CreateCameraSessionAsync.
    /// </summary>
    public async Task SubmitCameraAnswerAsync(
        string sessionId,
        string answerSdp,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(answerSdp);
        // The size is checked before the request is built, so an oversized answer is never sent.
        if (Encoding.UTF8.GetByteCount(answerSdp) > MaximumCameraSdpBytes)
            throw new ArgumentException("Camera answer SDP is too large.", nameof(answerSdp));
        using var request = CreateRequest(HttpMethod.Post, "/api/v2/camera/answer", includeAccessCode: true);
        request.Content = CreateJsonContent(new { session_id = sessionId, sdp = answerSdp });
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the session id so the printer keeps the session open; the interval to call it at comes
    /// from the KeepAlive value of WpcpCameraSession.
    /// </summary>
    public async Task KeepCameraSessionAliveAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        using var request = CreateRequest(
            HttpMethod.Post, "/api/v2/camera/keepalive", includeAccessCode: true);
        request.Content = CreateJsonContent(new { session_id = sessionId });
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes a camera session; a session the printer no longer knows is treated as already closed.
    /// </summary>
    public async Task CloseCameraSessionAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        using var request = CreateRequest(HttpMethod.Post, "/api/v2/camera/close", includeAccessCode: true);
        request.Content = CreateJsonContent(new { session_id = sessionId });
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 404 returns quietly, so closing twice or after the session expired does not throw; any
        // other failure status still goes through EnsureSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes with the default System.Text.Json options, so anonymous-type property names such
    /// as session_id go out exactly as written; the explicit ContentLength makes the request send a
    /// fixed length.
    /// </summary>
    private static ByteArrayContent CreateJsonContent(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        return new ByteArrayContent(bytes)
        {
            Headers =
            {
                ContentType = new MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8"
                },
                ContentLength = bytes.Length
            }
        };
    }

    /// <summary>
    /// Parses the live state; the printer, temperature_c and job objects are mandatory, and the
    /// other sections fall back to null or false.
    /// </summary>
    public async Task<WpcpState> GetStateAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "/api/v2/state", includeAccessCode: true);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The raw text is kept so WpcpState can carry the full original body alongside the parsed
        // fields.
        var rawJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(rawJson);
        var root = document.RootElement;
        var printer = RequiredObject(root, "printer");
        var temperature = RequiredObject(root, "temperature_c");
        var job = RequiredObject(root, "job");
        var state = RequiredString(printer, "state");
        var progress = OptionalDouble(job, "progress_pct");
        var elapsed = OptionalDouble(job, "elapsed_s");
        var remaining = OptionalDouble(job, "remain_s");
        // Progress is derived only when progress_pct is absent and both times are present with a
        // positive sum. For example, elapsed 300 and remain 900 give 300 × 100 / 1200 = 25
        // percent; the positive-sum guard avoids dividing by zero.
        if (progress is null && elapsed is not null && remaining is not null && elapsed.Value + remaining.Value > 0)
        {
            progress = elapsed.Value * 100.0 / (elapsed.Value + remaining.Value);
        }
        // Missing or non-object sections become default elements, so the Optional* helpers and
        // ParseActivity read them as absent.
        var storage = root.TryGetProperty("storage", out var storageValue) &&
            storageValue.ValueKind == JsonValueKind.Object
                ? storageValue
                : default;
        var activities = root.TryGetProperty("activities", out var activitiesValue) &&
            activitiesValue.ValueKind == JsonValueKind.Object
            ? activitiesValue
            : default;
        var error = root.TryGetProperty("error", out var errorValue) &&
            errorValue.ValueKind == JsonValueKind.Object
            ? errorValue
            : default;
        // Unlike the other fields, seq and core_online use GetProperty directly, so a missing
        // member throws KeyNotFoundException and a wrong JSON kind throws
        // InvalidOperationException.
        return new WpcpState(
            root.GetProperty("seq").GetInt64(),
            root.GetProperty("core_online").GetBoolean(),
            ParseWpcpState(state),
            OptionalDouble(temperature, "hotend_current"),
            OptionalDouble(temperature, "hotend_target"),
            OptionalDouble(temperature, "bed_current"),
            OptionalDouble(temperature, "bed_target"),
            progress,
            remaining,
            OptionalString(job, "file"),
            rawJson,
            state,
            OptionalBoolean(printer, "busy") ?? false,
            OptionalBoolean(printer, "planner_busy") ?? false,
            (byte)Math.Clamp(OptionalInt32(printer, "endstop_mask") ?? 0, 0, 255),
            OptionalBoolean(storage, "present") ?? false,
            OptionalBoolean(storage, "mounted") ?? false,
            ParseFilamentActivity(activities),
            ParseActivity(activities, "file_download"),
            ParseActivity(activities, "firmware_update"),
            ParseFaults(root, error),
            WpcpV2DiagnosticsParser.ParseStorageCheck(root),
            WpcpV2DiagnosticsParser.ParseDownloadResult(root),
            OptionalString(printer, "homed_axes"),
            OptionalString(error, "code"),
            OptionalString(error, "reason"),
            OptionalString(error, "message"),
            OptionalString(error, "file"),
            OptionalInt64(error, "file_position"));
    }

    /// <summary>
    /// Chooses between full structured fault parsing of the whole state root and a minimal snapshot
    /// that records only the root error code.
    /// </summary>
    private static WpcpV2FaultSnapshot ParseFaults(JsonElement root, JsonElement error)
    {
        // Core emits an explicit empty diagnostics object in error-free states.
        // Only command-error diagnostics matter here; an empty object must not
        // suppress the legacy WPCP v2 root error mirror consumed by older cores.
        bool hasDiagnosticProperty;
        // Only the presence of primary, active, count or legacy counts here; their values are not
        // inspected.
        if (error is { ValueKind: JsonValueKind.Object } diagnostics)
        {
            hasDiagnosticProperty = diagnostics.TryGetProperty("primary", out _)
                || diagnostics.TryGetProperty("active", out _)
                || diagnostics.TryGetProperty("count", out _)
                || diagnostics.TryGetProperty("legacy", out _);
        }
        else
        {
            hasDiagnosticProperty = false;
        }

        // The structured parser runs when error is absent or non-object, or when it carries one of
        // the four diagnostic keys. Only an object without any of them, such as {} or
        // {"code":"E1"}, falls through to the legacy snapshot, whose LegacyCode is null for {}.
        if (error.ValueKind != JsonValueKind.Object || hasDiagnosticProperty)
            return WpcpV2DiagnosticsParser.ParseFaultSnapshot(root);

        // Core 4.5.3 mirrors command errors at the state root, but this coarse
        // state condition has no primary/active/legacy/detail diagnostics yet.
        return new WpcpV2FaultSnapshot(
            StructuredAvailable: false,
            Active: false,
            Count: 0,
            Primary: null,
            JournalCursor: null,
            PendingUploadCount: 0,
            HealthStatus: "unknown",
            Legacy: true,
            LegacyCode: OptionalString(error, "code"));
    }

    /// <summary>
    /// Posts a command envelope and returns the status together with the raw JSON so callers can
    /// read result; a 2xx reply with any status string is returned as-is, and each caller decides
    /// which statuses count as success.
    /// </summary>
    public async Task<WpcpCommandResult> ExecuteCommandAsync(
        string requestId,
        string command,
        object parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        ArgumentNullException.ThrowIfNull(parameters);
        using var request = CreateRequest(HttpMethod.Post, "/api/v2/command", includeAccessCode: true);
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new { request_id = requestId, command, @params = parameters });
        request.Content = new ByteArrayContent(payload);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
        {
            CharSet = "utf-8"
        };
        // An explicit length makes the request send a fixed Content-Length instead of being
        // chunked, matching CreateJsonContent.
        request.Content.Headers.ContentLength = payload.Length;
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        // A 2xx body without a string status still throws InvalidDataException.
        var status = RequiredString(document.RootElement, "status");
        return new WpcpCommandResult(requestId, status, json);
    }

    /// <summary>
    /// Streams a G-code file to the tf storage at the given path, reporting progress as chunks are
    /// written.
    /// </summary>
    public async Task UploadFileAsync(
        string remotePath,
        Stream content,
        long contentLength,
        IProgress<DeviceTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remotePath);
        ArgumentNullException.ThrowIfNull(content);
        // contentLength becomes the Content-Length header, so it must be positive; the stream is
        // not checked to actually hold that many bytes.
        if (!content.CanRead || contentLength <= 0)
        {
            throw new ArgumentException("Upload stream must be readable with a positive length.",
                nameof(content));
        }
        // Only .gcode or .gco paths pass. Escaping turns slashes into %2F, so the whole path stays
        // one query value.
        var escaped = Uri.EscapeDataString(NormalizeRemotePath(remotePath));
        using var request = CreateRequest(
            HttpMethod.Put, $"/api/v2/file?storage=tf&path={escaped}", includeAccessCode: true);
        // With 100-continue the server can refuse the request, for example over the access code,
        // before any of the body is sent.
        if (_expectContinueOnUpload)
            request.Headers.ExpectContinue = true;
        request.Content = new ProgressStreamContent(content, contentLength, progress);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // ResponseHeadersRead returns as soon as the headers arrive; only the status and any error
        // body are needed from the response.
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pages through the file's directory listing for an exact match on name and type and returns
    /// its size, or null once the listing ends without a match.
    /// </summary>
    public async Task<WpcpFileEntry?> FindFileAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeRemotePath(remotePath);
        // Path.GetDirectoryName works with platform separators, so slashes are swapped in and then
        // back. For example, "/jobs/part.gcode" gives "/jobs", and "/part.gcode" gives the root; a
        // null result also becomes "/".
        var directory = Path.GetDirectoryName(normalized.Replace('/', Path.DirectorySeparatorChar))?
            .Replace(Path.DirectorySeparatorChar, '/') ?? "/";
        // Guards against a directory result without a leading slash, since the server path is
        // absolute.
        if (!directory.StartsWith('/')) directory = "/" + directory;
        var fileName = Path.GetFileName(normalized);

        // The listing is read 20 entries per page, so this bound examines at most 2,000 entries
        // before giving up.
        const int maximumPages = 100;
        for (int page = 0; page < maximumPages; page++)
        {
            var target = $"/api/v2/files?storage=tf&path={Uri.EscapeDataString(directory)}&page={page}&page_size=20";
            using var request = CreateRequest(HttpMethod.Get, target, includeAccessCode: true);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var root = document.RootElement;
            if (!root.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("WPCP file list is missing entries.");
            foreach (var entry in entries.EnumerateArray())
            {
                // A match needs an ordinal name equal to the file name, type "file" and a
                // non-negative integer size, so a directory with the same name is ignored.
                if (entry.TryGetProperty("name", out var name) &&
                    entry.TryGetProperty("type", out var type) &&
                    entry.TryGetProperty("size", out var sizeValue) &&
                    string.Equals(name.GetString(), fileName, StringComparison.Ordinal) &&
                    string.Equals(type.GetString(), "file", StringComparison.Ordinal) &&
                    sizeValue.TryGetInt64(out var size) && size >= 0)
                {
                    return new WpcpFileEntry(fileName, size);
                }
            }
            // A missing or non-true has_more ends the search with null; only exhausting the page
            // cap throws.
            if (!root.TryGetProperty("has_more", out var hasMore) || hasMore.ValueKind != JsonValueKind.True)
                return null;
        }
        throw new InvalidDataException("WPCP file list exceeded the maximum supported page count.");
    }

    /// <summary>
    /// Lists one page of the tf storage root; the page index is passed straight through to the
    /// server.
    /// </summary>
    public async Task<PrinterFilePage> GetFilesAsync(
        int pageIndex = 0,
        CancellationToken cancellationToken = default)
    {
        if (pageIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        const int pageSize = 20;
        var target = $"/api/v2/files?storage=tf&path=%2F&page={pageIndex}&page_size={pageSize}";
        using var request = CreateRequest(HttpMethod.Get, target, includeAccessCode: true);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        if (!root.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("WPCP file list is missing entries.");

        var items = new List<PrinterFileEntry>();
        foreach (var entry in entries.EnumerateArray())
        {
            // Preserve the WPCP v2 contract verbatim.
            var name = RequiredString(entry, "name");
            var type = RequiredString(entry, "type");
            // A missing or non-integer size reads as 0, and a negative size is clamped to 0.
            var entrySize = entry.TryGetProperty("size", out var szValue) && szValue.TryGetInt64(out var sz)
                ? Math.Max(0L, sz)
                : 0L;
            // "directory" and "folder" both count as directories, compared case-insensitively; any
            // other type is treated as a file.
            var isDirectory = string.Equals(type, "directory", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "folder", StringComparison.OrdinalIgnoreCase);
            items.Add(new PrinterFileEntry(
                Name: name,
                Path: "/" + name,
                SizeBytes: entrySize,
                IsDirectory: isDirectory,
                ModifiedAtUtc: null));
        }

        var hasMore = root.TryGetProperty("has_more", out var hasMoreValue) &&
            hasMoreValue.ValueKind == JsonValueKind.True;
        return new PrinterFilePage(
            Entries: items,
            PageIndex: pageIndex,
            HasMore: hasMore,
            FreeBytes: null,
            TotalBytes: null);
    }

    /// <summary>
    /// Deletes any absolute storage path on tf through the command endpoint; unlike upload, no file
    /// extension is required.
    /// </summary>
    public async Task DeleteFileAsync(string requestId, string remotePath, CancellationToken cancellationToken = default)
    {
        var path = NormalizeStoragePath(remotePath);
        var result = await ExecuteCommandAsync(
            requestId, "file.delete", new { storage = "tf", path }, cancellationToken).ConfigureAwait(false);
        // Only accepted or completed counts as success; any other status throws with the status in
        // the message.
        if (result.Status is not ("accepted" or "completed"))
            throw new InvalidDataException("WPCP file.delete returned unsupported status '" + result.Status + "'.");
    }

    /// <summary>
    /// Collects the valid .mp4 entries from the timelapse storage root across pages, skipping
    /// entries that do not fit instead of failing.
    /// </summary>
    public async Task<IReadOnlyList<PrinterTimelapseVideo>> GetTimelapseVideosAsync(
        CancellationToken cancellationToken = default)
    {
        var videos = new List<PrinterTimelapseVideo>();
        // Names are de-duplicated across pages; the first valid entry with a given name wins.
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < MaximumTimelapsePages; page++)
        {
            var target = $"/api/v2/files?storage={TimelapseStorage}&path=%2F&page={page}&page_size=20";
            using var request = CreateRequest(HttpMethod.Get, target, includeAccessCode: true);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var root = document.RootElement;
            // A malformed page fails the whole call, while malformed individual entries are only
            // skipped below.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("WPCP timelapse list is missing entries.");
            foreach (var entry in entries.EnumerateArray())
            {
                // Non-object entries and anything whose type is not exactly "file" are skipped.
                if (entry.ValueKind != JsonValueKind.Object ||
                    !string.Equals(OptionalString(entry, "type"), "file", StringComparison.Ordinal))
                    continue;
                var name = OptionalString(entry, "name");
                if (name is null || !IsSafeTimelapseName(name))
                    continue;
                var size = OptionalInt64(entry, "size");
                // Because of short-circuiting, a name is recorded only after its size proves
                // valid, so an invalid entry does not block a later valid one with the same name.
                if (size is null || size.Value < 0 || !names.Add(name))
                    continue;
                // Ignore out-of-contract mtime values rather than rejecting an
                // otherwise valid MP4; the Core fallback file sink has no clock.
                var modifiedSeconds = OptionalInt64(entry, "mtime");
                // The range is half-open: a value in range becomes a UTC DateTimeOffset, while 0,
                // negatives or very large values leave the time null and keep the video.
                var modified = modifiedSeconds is >= 1_704_067_200 and < 253_402_300_800
                    ? DateTimeOffset.FromUnixTimeSeconds(modifiedSeconds.Value)
                    : (DateTimeOffset?)null;
                videos.Add(new PrinterTimelapseVideo(name, size.Value, modified));
            }
            // A missing has_more ends the listing; reaching MaximumTimelapsePages returns the
            // collected list without an error, unlike FindFileAsync.
            if (!OptionalBoolean(root, "has_more").GetValueOrDefault())
                break;
        }
        return videos;
    }

    /// <summary>
    /// Copies one timelapse video into the caller's stream and returns the number of bytes
    /// received; the destination is written to but not disposed here.
    /// </summary>
    public async Task<long> DownloadTimelapseVideoAsync(
        string name,
        Stream destination,
        IProgress<DeviceTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
            throw new ArgumentException("Download destination must be writable.", nameof(destination));
        // Validates the name and turns it into a root path, so separators or a leading dot are
        // rejected before any request is made.
        var path = TimelapsePath(name);
        var target = "/api/v2/file?storage=" + TimelapseStorage + "&path=" + Uri.EscapeDataString(path);
        using var request = CreateRequest(HttpMethod.Get, target, includeAccessCode: true);
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Content-Length may be absent, for example with a chunked response; progress then reports
        // a total of 0, and the final length check is skipped.
        var expected = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[81920];
        long received = 0;
        // A zero report goes out before the first byte so observers can start their progress
        // display.
        progress?.Report(new DeviceTransferProgress(0, expected ?? 0));
        int count;
        while ((count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
            received += count;
            progress?.Report(new DeviceTransferProgress(received, expected ?? 0));
        }
        // The destination is flushed before the length check, so it already holds everything that
        // arrived if the check then throws.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A short or overlong body throws: a header of 1,000,000 with a stream ending at 600,000
        // raises IOException. The partial data stays in the destination for the caller to handle.
        if (expected is { } byteCount && byteCount != received)
            throw new IOException($"WPCP timelapse download ended after {received} of {byteCount} bytes.");
        return received;
    }

    /// <summary>
    /// Deletes a timelapse video through file.delete on the timelapse storage, using the same
    /// validated root path and status rule as DeleteFileAsync.
    /// </summary>
    public async Task DeleteTimelapseVideoAsync(
        string requestId, string name, CancellationToken cancellationToken = default)
    {
        var path = TimelapsePath(name);
        var result = await ExecuteCommandAsync(
            requestId, "file.delete", new { storage = TimelapseStorage, path }, cancellationToken).ConfigureAwait(false);
        if (result.Status is not ("accepted" or "completed"))
            throw new InvalidDataException("WPCP file.delete returned unsupported status '" + result.Status + "'.");
    }

    /// <summary>
    /// Reads one setting using a fresh 32-hex-character request id; the status is not checked here,
    /// and the result object itself must be present.
    /// </summary>
    public async Task<WpcpSettingValue> GetSettingAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var command = await ExecuteCommandAsync(
            Guid.NewGuid().ToString("N"),
            "setting.get",
            new { key },
            cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(command.RawJson);
        var result = RequiredObject(document.RootElement, "result");
        // The echoed key must match exactly (ordinal), so a reply for another key is rejected.
        if (!string.Equals(RequiredString(result, "key"), key, StringComparison.Ordinal))
            throw new InvalidDataException("WPCP setting.get returned a different key.");
        if (!result.TryGetProperty("value", out var value))
            throw new InvalidDataException("WPCP setting.get is missing result.value.");
        // The JSON kind decides which of the three value slots is filled; null, arrays, objects
        // and numbers that do not parse to a finite double all throw.
        return value.ValueKind switch
        {
            JsonValueKind.True => new WpcpSettingValue(key, true, null, null),
            JsonValueKind.False => new WpcpSettingValue(key, false, null, null),
            JsonValueKind.Number when value.TryGetDouble(out var number) && double.IsFinite(number)
                => new WpcpSettingValue(key, null, number, null),
            JsonValueKind.String => new WpcpSettingValue(key, null, null, value.GetString()),
            _ => throw new InvalidDataException("WPCP setting.get returned an unsupported value type.")
        };
    }

    /// <summary>
    /// Lists setting descriptors, keeping only the types ParseSettingDescriptor knows and rejecting
    /// the whole list on a duplicate key.
    /// </summary>
    public async Task<IReadOnlyList<WpcpSettingDescriptor>> GetSettingsListAsync(
        CancellationToken cancellationToken = default)
    {
        var command = await ExecuteCommandAsync(
            Guid.NewGuid().ToString("N"),
            "setting.list",
            new Dictionary<string, object>(),
            cancellationToken).ConfigureAwait(false);
        // Only completed is accepted here; even accepted throws, because the settings must already
        // be in the reply.
        if (!string.Equals(command.Status, "completed", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"WPCP setting.list returned unsupported status '{command.Status}'.");
        }
        using var document = JsonDocument.Parse(command.RawJson);
        var result = RequiredObject(document.RootElement, "result");
        if (!result.TryGetProperty("settings", out var settings) ||
            settings.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("WPCP setting.list is missing result.settings.");
        }
        var values = new List<WpcpSettingDescriptor>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in settings.EnumerateArray())
        {
            // Entries of unknown types come back null and are skipped, while malformed entries of
            // known types throw.
            var value = ParseSettingDescriptor(item);
            if (value is null)
                continue;
            // The duplicate check covers only the entries that were kept, and one duplicate fails
            // the whole call.
            if (!keys.Add(value.Key))
            {
                throw new InvalidDataException(
                    $"WPCP setting.list contains duplicate key '{value.Key}'.");
            }
            values.Add(value);
        }
        return values;
    }

    /// <summary>
    /// Writes one setting and reports success as a bool: accepted or completed return true, any
    /// other status returns false, and HTTP failures still throw.
    /// </summary>
    public async Task<bool> SetSettingAsync(
        string key,
        object value,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);
        var requestId = Guid.NewGuid();
        var command = await ExecuteCommandAsync(
            requestId.ToString("N"),
            "setting.set",
            new { key, value },
            cancellationToken).ConfigureAwait(false);
        return command.Status is "accepted" or "completed";
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string relativePath, bool includeAccessCode)
    {
        var request = new HttpRequestMessage(method, new Uri(_baseUri, relativePath.TrimStart('/')));
        // no-cache and no-store keep any cache between client and printer from serving stale state
        // or file listings.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        if (includeAccessCode && _accessCode is not null)
            request.Headers.TryAddWithoutValidation(AccessCodeHeaderName, _accessCode);
        return request;
    }

    /// <summary>
    /// Returns on a 2xx status; otherwise it builds a message such as "WPCP request failed with
    /// HTTP 403 Forbidden. code=denied" and throws with the code, field and message kept as
    /// separate values.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var errorDetails = await ReadErrorDetailsAsync(response, cancellationToken).ConfigureAwait(false);
        var error = $"WPCP request failed with HTTP {(int)response.StatusCode} {response.ReasonPhrase}.";
        if (errorDetails.Summary.Length > 0) error += " " + errorDetails.Summary;
        throw new WpcpRequestException(
            error,
            response.StatusCode,
            errorDetails.Code,
            errorDetails.Field,
            errorDetails.Message);
    }

    private sealed record WpcpErrorDetails(
        string Summary,
        string? Code,
        string? Field,
        string? Message);

    /// <summary>
    /// Reads at most 4,096 bytes of the error body; the loop is needed because a single ReadAsync
    /// may return fewer bytes than requested.
    /// </summary>
    private static async Task<WpcpErrorDetails> ReadErrorDetailsAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[4096];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0) break;
            total += read;
        }
        // An empty body yields an empty summary, so EnsureSuccessAsync adds nothing to its
        // message.
        if (total == 0) return new WpcpErrorDetails(string.Empty, null, null, null);
        // Encoding.UTF8 replaces invalid bytes instead of throwing, so a multi-byte character cut
        // at the 4,096-byte limit does not fail here; truncated JSON then fails to parse and falls
        // back to the raw text.
        var rawBody = Encoding.UTF8.GetString(buffer, 0, total);
        try
        {
            using var document = JsonDocument.Parse(rawBody);
            // Only the shape {"error":{...}} is parsed: {"error":{"code":"busy","message":"wait"}}
            // gives "code=busy, message=wait", with the missing field left out.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object)
            {
                var code = OptionalString(error, "code");
                var field = OptionalString(error, "field");
                var message = OptionalString(error, "message");
                var parts = new[]
                {
                    code is null ? string.Empty : "code=" + code,
                    field is null ? string.Empty : "field=" + field,
                    message is null ? string.Empty : "message=" + message
                };
                var summary = string.Join(", ", parts.Where(static part => part.Length > 0));
                // An error object with none of the three strings falls through to the raw body,
                // just like non-JSON text.
                if (summary.Length > 0)
                    return new WpcpErrorDetails(summary, code, field, message);
            }
        }
        catch (JsonException)
        {
        }
        // Line breaks become spaces so the summary stays on one line inside the exception message.
        return new WpcpErrorDetails(
            rawBody.Replace('\r', ' ').Replace('\n', ' ').Trim(), null, null, null);
    }

    /// <summary>
    /// Requires an absolute http or https URI with a host and no user info, then keeps only scheme,
    /// host and port.
    /// </summary>
    private static Uri ValidateBaseUri(Uri baseUri)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (!baseUri.IsAbsoluteUri || baseUri.Scheme is not ("http" or "https") ||
            string.IsNullOrWhiteSpace(baseUri.Host) || !string.IsNullOrEmpty(baseUri.UserInfo))
        {
            throw new ArgumentException("Base URI must be absolute HTTP(S) without user info.", nameof(baseUri));
        }
        return new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
    }

    /// <summary>
    /// Applies the storage-path rules and also requires a .gcode or .gco extension, compared
    /// case-insensitively.
    /// </summary>
    private static string NormalizeRemotePath(string remotePath)
    {
        // Backslashes become slashes and surrounding whitespace is trimmed before validation, so
        // "\jobs\a.gcode" is accepted as "/jobs/a.gcode".
        var normalized = remotePath.Replace('\\', '/').Trim();
        if (!IsValidStoragePath(normalized) ||
            (!normalized.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase) &&
             !normalized.EndsWith(".gco", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Remote path must be an absolute safe .gcode/.gco path.", nameof(remotePath));
        }
        return normalized;
    }

    /// <summary>
    /// Same normalization as NormalizeRemotePath, but with no extension requirement, so delete can
    /// reach any file.
    /// </summary>
    private static string NormalizeStoragePath(string remotePath)
    {
        ArgumentNullException.ThrowIfNull(remotePath);
        var normalized = remotePath.Replace('\\', '/').Trim();
        if (!IsValidStoragePath(normalized))
            throw new ArgumentException("Remote path must be an absolute safe storage path.", nameof(remotePath));
        return normalized;
    }

    /// <summary>
    /// True when the path is absolute, at most 255 UTF-8 bytes, free of backslashes and control
    /// characters, and every segment is a real name.
    /// </summary>
    private static bool IsValidStoragePath(string path)
    {
        // The path needs at least "/x" and no trailing slash, so "/" and "/dir/" are both
        // rejected.
        if (path.Length < 2 || path[0] != '/' || path[^1] == '/') return false;
        int byteLength;
        // The strict encoder throws on a lone surrogate, which is treated as an invalid path.
        try { byteLength = StrictUtf8.GetByteCount(path); }
        catch (EncoderFallbackException) { return false; }
        if (byteLength > MaximumRemotePathBytes || path.Any(static character =>
            character == '\\' || char.IsControl(character))) return false;
        // Splitting after the leading slash catches empty segments from "//", the segments "." and
        // "..", and any segment starting with ".kcupload-".
        var parts = path[1..].Split('/');
        return !parts.Any(static part => part.Length == 0 || part is "." or ".." ||
            part.StartsWith(".kcupload-", StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts a bare file name of more than four characters ending in .mp4 (case-insensitive),
    /// with no leading dot, no slash or backslash and no control characters, so "a.mp4" passes
    /// while ".mp4" and "x/a.mp4" fail.
    /// </summary>
    private static bool IsSafeTimelapseName(string name)
    {
        var byteLength = name.Length;
        if (byteLength <= 4 || byteLength > MaximumRemotePathBytes || name[0] == '.' ||
            !name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return !name.Any(static character => character is '/' or '\\' || char.IsControl(character));
    }

    /// <summary>
    /// Validates the name and returns it as a root path, throwing ArgumentException for names
    /// IsSafeTimelapseName rejects.
    /// </summary>
    private static string TimelapsePath(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!IsSafeTimelapseName(name))
            throw new ArgumentException("Timelapse name must be a safe .mp4 file name.", nameof(name));
        return "/" + name;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "IDLE" or any unlisted value maps to Unknown.
    /// </summary>
    private static PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState ParseWpcpState(string value) =>
        value switch
        {
            "idle" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Idle,
            // Core 4.6 completes heating commands as success while the printer
            // is still heating toward a nonzero target: v2 exposes the same
            // physical operation as "starting", not as a faulting "checking".
            "starting" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Starting,
            "printing" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Printing,
            "paused" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Paused,
            "cancelling" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Cancelling,
            "finished" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Finished,
            "offline" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Offline,
            "error" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Error,
            "filament" or
            "z_offset" or
            "wizard" or
            "tf_menu" or
            "downloading" => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Starting,
            _ => PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Unknown
        };

    /// <summary>
    /// Returns null when activities or the named entry is missing or not an object; a missing state
    /// defaults to "idle".
    /// </summary>
    private static WpcpActivity? ParseActivity(JsonElement activities, string name)
    {
        if (activities is not { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new WpcpActivity(
            OptionalString(element, "state") ?? "idle",
            OptionalDouble(element, "progress_pct"),
            OptionalString(element, "error_code"));
    }

    /// <summary>
    /// session_id is clamped into the uint range before the cast, so -5 becomes 0 and 5,000,000,000
    /// becomes 4,294,967,295.
    /// </summary>
    private static WpcpFilamentActivity? ParseFilamentActivity(JsonElement activities)
    {
        if (activities is not { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty("filament", out var element) ||
            element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new WpcpFilamentActivity(
            OptionalString(element, "state") ?? "idle",
            OptionalString(element, "phase") ?? "idle",
            OptionalString(element, "action") ?? string.Empty,
            (uint)Math.Clamp(OptionalInt64(element, "session_id") ?? 0L, 0L, uint.MaxValue),
            OptionalBoolean(element, "active") ?? false,
            OptionalBoolean(element, "can_cancel") ?? false,
            OptionalBoolean(element, "can_confirm") ?? false,
            OptionalBoolean(element, "can_purge_more") ?? false,
            OptionalBoolean(element, "can_resume") ?? false,
            OptionalDouble(element, "nozzle_current"),
            OptionalDouble(element, "nozzle_target"),
            OptionalString(element, "error_code"));
    }

    /// <summary>
    /// Returns null for an unknown type so the caller can skip it; a known type with a bad key,
    /// options, range or value throws. Keys must be 1 to 128 characters.
    /// </summary>
    private static WpcpSettingDescriptor? ParseSettingDescriptor(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("WPCP setting.list entry must be an object.");
        var key = RequiredString(item, "key");
        if (key.Length == 0 || key.Length > 128)
            throw new InvalidDataException("WPCP setting.list entry has an invalid key.");
        var type = RequiredString(item, "type") switch
        {
            "number" => WpcpSettingType.Number,
            "enum" => WpcpSettingType.Enum,
            _ => (WpcpSettingType?)null
        };
        if (type is null)
            return null;
        var labelValue = OptionalString(item, "label");
        // The labels fall back in a chain: label falls back to the key, and label_en falls back to
        // label, and so to the key.
        var label = labelValue is { Length: > 0 } ? labelValue : key;
        var labelEnValue = OptionalString(item, "label_en");
        var labelEn = labelEnValue is { Length: > 0 } ? labelEnValue : label;
        var group = OptionalString(item, "group") ?? string.Empty;
        var groupEn = OptionalString(item, "group_en") ?? string.Empty;
        // A missing apply mode defaults to "immediate", and a missing while_printing flag to
        // false.
        var apply = OptionalString(item, "apply") ?? "immediate";
        var whilePrinting = OptionalBoolean(item, "while_printing") ?? false;
        if (type == WpcpSettingType.Enum)
        {
            if (!item.TryGetProperty("options", out var optionsValue) ||
                optionsValue.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException($"WPCP enum setting '{key}' is missing options.");
            }
            var options = new List<string>();
            // Each option must be a non-empty string not already listed; a non-string element
            // becomes an empty string and therefore throws.
            foreach (var optionValue in optionsValue.EnumerateArray())
            {
                var option = optionValue.ValueKind == JsonValueKind.String
                    ? optionValue.GetString() ?? string.Empty
                    : string.Empty;
                if (option.Length == 0 ||
                    options.Contains(option, StringComparer.Ordinal))
                    throw new InvalidDataException($"WPCP enum setting '{key}' has an invalid option.");
                options.Add(option);
            }
            // The selected value must be a string, but it is not checked against the options list.
            var selected = OptionalString(item, "value");
            if (options.Count == 0 || selected is null)
                throw new InvalidDataException($"WPCP enum setting '{key}' has no options or value.");
            return new WpcpSettingDescriptor(key, label, labelEn, group, type.Value, string.Empty,
                0d, 0d, 0d, options, null, selected, apply, whilePrinting,
                OptionalOptionLabels(item, "option_labels", options.Count),
                OptionalOptionLabels(item, "option_labels_en", options.Count), groupEn);
        }
        // A missing bound or step becomes NaN and fails the finiteness check, so min, max and step
        // are all required. For example, 0..300 with step 5 passes, while step 0 or min 10 with
        // max 5 throws; value is required but not range-checked.
        var minimum = OptionalDouble(item, "min") ?? double.NaN;
        var maximum = OptionalDouble(item, "max") ?? double.NaN;
        var step = OptionalDouble(item, "step") ?? double.NaN;
        var value = OptionalDouble(item, "value");
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || !double.IsFinite(step) ||
            step <= 0 || minimum > maximum || value is null)
        {
            throw new InvalidDataException(
                $"WPCP number setting '{key}' has an invalid range, step or value.");
        }
        return new WpcpSettingDescriptor(key, label, labelEn, group, type.Value,
            OptionalString(item, "unit") ?? string.Empty, minimum, maximum, step,
            Array.Empty<string>(), value, null, apply, whilePrinting, null, null, groupEn);
    }

    /// <summary>
    /// Returns labels only when the member is an array with exactly one non-empty string per
    /// option; any mismatch discards the whole list rather than failing the descriptor.
    /// </summary>
    private static IReadOnlyList<string>? OptionalOptionLabels(
        JsonElement item, string name, int count)
    {
        if (!item.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() != count)
        {
            return null;
        }
        var result = new List<string>(count);
        foreach (var element in value.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String ||
                element.GetString() is not { Length: > 0 } label)
            {
                return null;
            }
            result.Add(label);
        }
        return result;
    }

    /// <summary>
    /// Returns the named child only when it is a JSON object; a missing member or any other kind
    /// throws InvalidDataException naming the member.
    /// </summary>
    private static JsonElement RequiredObject(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"WPCP response is missing object '{name}'.");
        return value;
    }

    /// <summary>
    /// GetString returns non-null for a string-kind element, so the null-forgiving operator holds.
    /// </summary>
    private static string RequiredString(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"WPCP response is missing string '{name}'.");
        return value.GetString()!;
    }

    /// <summary>
    /// TryGetInt32 throws InvalidOperationException for a non-number value such as "2", so only a
    /// missing member or a fractional or out-of-range number reaches the InvalidDataException.
    /// </summary>
    private static int RequiredInt32(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value) || !value.TryGetInt32(out var number))
            throw new InvalidDataException($"WPCP response is missing integer '{name}'.");
        return number;
    }

    /// <summary>
    /// Checking the parent's kind first lets default elements from absent sections pass through as
    /// null; checking the value's kind first keeps TryGetDouble from throwing on strings.
    /// </summary>
    private static double? OptionalDouble(JsonElement parent, string name)
    {
        return parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetDouble(out var number)
            ? number : null;
    }

    /// <summary>
    /// A member that is present but not a boolean, such as "true" or 1, reads as null, just like an
    /// absent one.
    /// </summary>
    private static bool? OptionalBoolean(JsonElement parent, string name)
    {
        return parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var value)
            ? value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;
    }

    /// <summary>
    /// Fractional or out-of-range numbers give null, for example 2.5 or 3,000,000,000.
    /// </summary>
    private static int? OptionalInt32(JsonElement parent, string name)
    {
        return parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var number)
            ? number : null;
    }

    /// <summary>
    /// Like OptionalInt32 but with a 64-bit range; fractional values still give null.
    /// </summary>
    private static long? OptionalInt64(JsonElement parent, string name)
    {
        return parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var number)
            ? number : null;
    }

    /// <summary>
    /// A JSON null or any non-string kind gives null.
    /// </summary>
    private static string? OptionalString(JsonElement parent, string name)
    {
        return parent.ValueKind == JsonValueKind.Object &&
            parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    }

    /// <summary>
    /// Streams the upload body in chunks, reporting cumulative bytes after each chunk; it does not
    /// dispose the source stream, so the caller keeps ownership of it.
    /// </summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private readonly Stream _source;
        private readonly long _length;
        private readonly IProgress<DeviceTransferProgress>? _progress;

        internal ProgressStreamContent(Stream source, long length, IProgress<DeviceTransferProgress>? progress)
        {
            _source = source;
            _length = length;
            _progress = progress;
            // The caller's length is set as Content-Length and also returned by TryComputeLength,
            // so the request is sent with a fixed length rather than chunked.
            Headers.ContentLength = length;
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }

        /// <summary>
        /// The overload without a token delegates with CancellationToken.None, so both code paths
        /// share one copy loop.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);
        }

        protected override async Task SerializeToStreamAsync(
            Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            // Reads 64 KiB at a time until the source ends, not until _length is reached, and
            // reports only after each chunk is written.
            var buffer = new byte[64 * 1024];
            long sent = 0;
            int count;
            while ((count = await _source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                sent += count;
                _progress?.Report(new DeviceTransferProgress(sent, _length));
            }
        }
    }
}
