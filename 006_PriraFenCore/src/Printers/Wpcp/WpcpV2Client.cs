/*
 * Reads and controls a printer over the WPCP v2 local HTTP API. It fetches the protocol manifest
 * and live state, posts commands, reads Boolean settings, and lists, uploads and downloads files
 * on "tf" storage. Every request is built by Create against the base URI's root, with no-cache
 * headers and, for authenticated calls, the access-code header. Every response first goes through
 * EnsureSuccessAsync, which turns a failure status into WpcpV2HttpException before any body is
 * parsed. Optional fields are read by helpers that return null or empty on a missing or mistyped
 * value, while required fields throw when absent.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace PriraFen.Core.Printers.Wpcp;

/// <summary>Minimal HTTP client for the versioned WPCP v2 local-control protocol.</summary>
public sealed class WpcpV2Client
{
    /// <summary>
    /// Create adds this header only when the call is authenticated and an access code was supplied.
    /// </summary>
    public const string AccessCodeHeaderName = "X-WPCP-Access-Code";

    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly string? _accessCode;

    public WpcpV2Client(HttpClient http, Uri baseUri, string? accessCode = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Rejects relative URIs, schemes other than http or https, an empty host, and any embedded
        // user info. A null baseUri is not checked before this line.
        if (!baseUri.IsAbsoluteUri || baseUri.Scheme is not ("http" or "https") || string.IsNullOrWhiteSpace(baseUri.Host) || !string.IsNullOrEmpty(baseUri.UserInfo))
        {
            throw new ArgumentException("Base URI must be absolute HTTP(S) without user info.", nameof(baseUri));
        }
        _baseUri = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        // A null or whitespace-only code means no header is ever sent. Otherwise the code is
        // trimmed first.
        _accessCode = string.IsNullOrWhiteSpace(accessCode) ? null : accessCode.Trim();
    }

    public async Task<WpcpV2Manifest> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        // The manifest is the only call sent without the access code.
        using var request = Create(HttpMethod.Get, "/api/v2/manifest", authenticated: false);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // protocol, name, major and minor are required, and GetProperty throws if any is missing.
        var protocol = document.RootElement.GetProperty("protocol");
        var name = protocol.GetProperty("name").GetString() ?? string.Empty;
        var major = protocol.GetProperty("major").GetInt32();
        var minor = protocol.GetProperty("minor").GetInt32();
        // Accepts "wpcp" in any case with major exactly 2 and minor at least 1. For example, 2.0
        // and 3.1 are both rejected.
        if (!name.Equals("wpcp", StringComparison.OrdinalIgnoreCase) || major != 2 || minor < 1)
        {
            throw new InvalidDataException($"Unsupported protocol {name} {major}.{minor}.");
        }
        // firmware is optional. If it is absent or not an object, both firmware strings are empty.
        // device.model and auth.local_access_mode are required, while commands and
        // features.settings fall back to empty arrays.
        var hasFirmwareObject = document.RootElement.TryGetProperty("firmware", out var firmware) && firmware.ValueKind == JsonValueKind.Object;
        return new WpcpV2Manifest(
            document.RootElement.GetProperty("device").GetProperty("model").GetString() ?? string.Empty,
            major,
            minor,
            document.RootElement.GetProperty("auth").GetProperty("local_access_mode").GetString() ?? "public",
            hasFirmwareObject
                ? OptionalString(firmware, "wifi") ?? string.Empty
                : string.Empty,
            hasFirmwareObject
                ? OptionalString(firmware, "core") ?? string.Empty
                : string.Empty,
            OptionalStringArray(document.RootElement, "commands"),
            document.RootElement.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Object
                ? OptionalStringArray(features, "settings")
                : Array.Empty<string>());
    }

    public async Task<WpcpV2State> GetStateAsync(CancellationToken cancellationToken = default)
    {
        using var request = Create(HttpMethod.Get, "/api/v2/state", authenticated: true);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        // printer, temperature_c and job must exist. Each temperature, the progress and the file
        // name become null when missing or of the wrong JSON kind.
        var printer = root.GetProperty("printer");
        var temperatures = root.GetProperty("temperature_c");
        var job = root.GetProperty("job");
        // The fault, storage-check and download-result sections are parsed from the same root
        // element.
        var faults = WpcpV2DiagnosticsParser.ParseFaultSnapshot(root);
        return new WpcpV2State(
            root.GetProperty("seq").GetInt64(),
            root.GetProperty("core_online").GetBoolean(),
            printer.GetProperty("state").GetString() ?? "unknown",
            OptionalDouble(temperatures, "hotend_current"),
            OptionalDouble(temperatures, "hotend_target"),
            OptionalDouble(temperatures, "bed_current"),
            OptionalDouble(temperatures, "bed_target"),
            OptionalDouble(job, "progress_pct"),
            OptionalString(job, "file"),
            faults,
            WpcpV2DiagnosticsParser.ParseStorageCheck(root),
            WpcpV2DiagnosticsParser.ParseDownloadResult(root));
    }

    public async Task<string> ExecuteCommandAsync(
        string command,
        object? parameters,
        string? requestId = null,
        CancellationToken cancellationToken = default)
    {
        // Discards the optional result and returns only the status, such as "completed".
        var result = await ExecuteCommandWithResultAsync(command, parameters, requestId, cancellationToken).ConfigureAwait(false);
        return result.Status;
    }

    public async Task<WpcpV2CommandResponse> ExecuteCommandWithResultAsync(
        string command,
        object? parameters,
        string? requestId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        // A generated id is 32 hex digits with no dashes, because of the "N" format.
        var id = requestId ?? Guid.NewGuid().ToString("N");
        using var request = Create(HttpMethod.Post, "/api/v2/command", authenticated: true);
        // The anonymous type serializes to the fields request_id, command, v (always 1) and
        // params. The @ prefix only escapes the keyword.
        request.Content = JsonContent.Create(new { request_id = id, command, v = 1, @params = parameters });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // Clone copies the element out of the document. Without it, the result would refer to
        // memory freed when the document is disposed at the end of this method.
        JsonElement? result = document.RootElement.TryGetProperty("result", out var resultElement)
            ? resultElement.Clone()
            : null;
        return new WpcpV2CommandResponse(
            document.RootElement.GetProperty("status").GetString() ?? "unknown",
            result);
    }

    public async Task<bool> GetBooleanSettingAsync(
        string key,
        string? requestId = null,
        CancellationToken cancellationToken = default)
    {
        // Pre-assigned so that value is definitely assigned even when the short-circuit chain
        // below skips the TryGetProperty call.
        JsonElement value = default;
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var response = await ExecuteCommandWithResultAsync("setting.get", new { key }, requestId, cancellationToken).ConfigureAwait(false);
        // Throws on any status other than exactly "completed" (case-sensitive), on a missing
        // result or value, or on a non-Boolean value. For example, the string "true" or the number
        // 1 is rejected.
        if (!string.Equals(response.Status, "completed", StringComparison.Ordinal)
            || response.Result is not { } settingResult
            || !settingResult.TryGetProperty("value", out value)
            || value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            throw new InvalidDataException($"WPCP setting '{key}' did not return a Boolean value.");
        }
        return value.GetBoolean();
    }

    public async Task<IReadOnlyList<WpcpV2FileEntry>> GetFilesAsync(
        string path = "/",
        int page = 0,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // The path is normalized without the G-code rule and then escaped, so "/models" is sent as
        // path=%2Fmodels. page and pageSize are passed through unchecked.
        var relative = $"/api/v2/files?storage=tf&path={Uri.EscapeDataString(NormalizePath(path, requireGcode: false))}&page={page}&page_size={pageSize}";
        using var request = Create(HttpMethod.Get, relative, authenticated: true);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // entries is required. A size that is missing, not a number, or outside the Int64 range
        // becomes 0.
        return doc.RootElement.GetProperty("entries").EnumerateArray().Select(item =>
            new WpcpV2FileEntry(
                item.GetProperty("name").GetString() ?? string.Empty,
                item.GetProperty("type").GetString() ?? string.Empty,
                item.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var bytes) ? bytes : 0)).ToArray();
    }

    public async Task UploadFileAsync(string path, Stream content, CancellationToken cancellationToken = default)
    {
        // Upload paths must end in .gcode or .gco, case-insensitively.
        var relative = "/api/v2/file?storage=tf&path=" + Uri.EscapeDataString(NormalizePath(path, requireGcode: true));
        using var request = Create(HttpMethod.Put, relative, authenticated: true);
        request.Content = new StreamContent(content);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Returns once headers arrive. The response body is read only if EnsureSuccessAsync has to
        // inspect an error.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadFileAsync(string path, Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        var relative = "/api/v2/file?storage=tf&path=" + Uri.EscapeDataString(NormalizePath(path, requireGcode: true));
        using var request = Create(HttpMethod.Get, relative, authenticated: true);
        // ResponseHeadersRead lets the file body stream into destination instead of being buffered
        // whole in memory first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The destination is written from its current position and is not rewound or flushed here.
        await response.Content.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The code comes either from a string "error" field or from the "code" property of an
        // "error" object.
        string? errorCode = null;
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("error", out var error))
            {
                errorCode = error.ValueKind == JsonValueKind.String ? error.GetString() : OptionalString(error, "code");
            }
        }
        catch (JsonException)
        {
        }

        // Retry-After can be a delta or an absolute date. A date is turned into a delay from now,
        // which is negative if that time has already passed.
        var retryAfter = response.Headers.RetryAfter?.Delta;
        if (retryAfter is null && response.Headers.RetryAfter?.Date is { } retryAt)
        {
            retryAfter = retryAt - DateTimeOffset.UtcNow;
        }
        throw new WpcpV2HttpException(errorCode, errorCode, response.StatusCode, retryAfter);
    }

    private HttpRequestMessage Create(HttpMethod method, string relative, bool authenticated)
    {
        // The leading slash is removed before combining. This keeps the relative path, query
        // included, resolving from the base root set in the constructor.
        var request = new HttpRequestMessage(method, new Uri(_baseUri, relative.TrimStart('/')));
        // Asks for no cached or stored copies, so state and file data always come from the device.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        if (authenticated && _accessCode is not null)
        {
            request.Headers.TryAddWithoutValidation(AccessCodeHeaderName, _accessCode);
        }
        return request;
    }

    private static string NormalizePath(string path, bool requireGcode)
    {
        // Backslashes become forward slashes and surrounding whitespace is trimmed. For example, "
        // \models\cube.GCO " becomes "/models/cube.GCO".
        var normalized = path.Replace('\\', '/').Trim();
        // && binds tighter than ||, so the extension check applies only when requireGcode is true.
        // Any "..", even inside a name like "a..b.gcode", is rejected, as are relative paths and
        // results longer than 255 characters.
        if (!normalized.StartsWith('/') || normalized.Contains("..", StringComparison.Ordinal) || normalized.Length > 255
            || requireGcode && !normalized.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase) && !normalized.EndsWith(".gco", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Invalid WPCP path.", nameof(path));
        }
        return normalized;
    }

    private static double? OptionalDouble(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : null;

    private static string? OptionalString(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string[] OptionalStringArray(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray()
            : Array.Empty<string>();
}

/// <summary>Firmware capabilities and identity from the unauthenticated v2 manifest.</summary>
public sealed record WpcpV2Manifest(
    string Model,
    int Major,
    int Minor,
    string LocalAccessMode,
    string WifiFirmware = "",
    string CoreFirmware = "",
    IReadOnlyList<string>? Commands = null,
    IReadOnlyList<string>? SettingKeys = null);

/// <summary>Fields parsed from a WPCP command envelope.</summary>
/// <param name="Result">Optional command-specific result fields.</param>
public sealed record WpcpV2CommandResponse(string Status, JsonElement? Result);
