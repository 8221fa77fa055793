/*
 * Reads status from and sends commands to a printer over an HTTP JSON API, using one shared
 * HttpClient, a base URI and an optional API key fixed at construction. Most requests come from
 * BelrarenLegacyHttpProtocol builders, but the raw G-code request is built here. Status is read
 * from two endpoints, printer and job, and merged in GetRuntimeSnapshotAsync. Missing or wrongly
 * typed JSON fields turn into nulls through the Optional* helpers rather than errors. Plain
 * commands fail through EnsureSuccessStatusCode, while upload, file-list, delete and start go
 * through EnsureSuccessAsync so the exception carries the reply body.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.Devices;

/// <summary>Belraren 旧版 HTTP API 直连适配器。</summary>
public sealed class LegacyHttpPrinterClient
{
    /// <summary>
    /// Stored but never disposed by this class, so whoever passes it in keeps ownership of its
    /// lifetime.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;
    private readonly string? _apiKey;
    /// <summary>
    /// Used only when building upload requests.
    /// </summary>
    private readonly BelrarenLegacyUploadMode _uploadMode;

    public LegacyHttpPrinterClient(
        HttpClient httpClient,
        Uri baseUri,
        string? apiKey = null,
        BelrarenLegacyUploadMode uploadMode = default)
    {
        _httpClient = httpClient;
        _baseUri = baseUri;
        _apiKey = apiKey;
        _uploadMode = uploadMode;
    }

    /// <summary>
    /// Makes only the printer-state request; the job endpoint is not queried.
    /// </summary>
    public async Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken = default)
        => (await ReadPrinterSnapshotAsync(cancellationToken).ConfigureAwait(false)).State;

    public async Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // The two requests run one after the other; if the printer read throws, the job read never
        // happens.
        var printer = await ReadPrinterSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var job = await ReadJobSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Any state other than Idle or Offline counts as busy, so a paused or erroring printer
        // still reports Busy true.
        var active = printer.State is not (BelrarenPrinterState.Idle or BelrarenPrinterState.Offline);

        // IsOnline is always true here because a failed printer read has already thrown before
        // this point.
        return new PrinterRuntimeSnapshot(
            Protocol: BelrarenProtocolKind.LegacyOctoLikeHttp,
            State: printer.State,
            IsOnline: true,
            Busy: active,
            HotendCurrent: printer.HotendCurrent,
            HotendTarget: printer.HotendTarget,
            BedCurrent: printer.BedCurrent,
            BedTarget: printer.BedTarget,
            ProgressPercent: job.ProgressPercent,
            RemainingTimeSeconds: job.RemainingTimeSeconds,
            FileName: job.FileName,
            Faults: printer.Faults);
    }

    private async Task<LegacyPrinterSnapshot> ReadPrinterSnapshotAsync(CancellationToken cancellationToken)
    {
        using var request = BelrarenLegacyHttpProtocol.CreatePrinterStateRequest(_baseUri, _apiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Throws HttpRequestException on any non-2xx reply, without the body text; invalid JSON
        // below throws JsonException, which is not caught.
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

        var root = document.RootElement;
        // Passes state.text when both levels exist, otherwise null; how a null or unknown string
        // maps is up to ParsePrinterState.
        var state = BelrarenLegacyHttpProtocol.ParsePrinterState(
            root.TryGetProperty("state", out var stateElement)
            && stateElement.TryGetProperty("text", out var text)
                ? text.GetString()
                : null);
        // A missing or non-object "temperature" becomes a default JsonElement whose ValueKind is
        // Undefined, which ReadTemperature turns into two nulls.
        var temperature = root.TryGetProperty("temperature", out var temperatureElement) &&
                          temperatureElement.ValueKind == JsonValueKind.Object
            ? temperatureElement
            : default;
        var (hotendCurrent, hotendTarget) = ReadTemperature(temperature, "tool0");
        var (bedCurrent, bedTarget) = ReadTemperature(temperature, "bed");
        // Faults are parsed from the whole reply root and kept only when the parser reports
        // structured data; otherwise the snapshot carries null.
        var faults = WpcpV2DiagnosticsParser.ParseFaultSnapshot(root);

        return new LegacyPrinterSnapshot(
            state,
            hotendCurrent,
            hotendTarget,
            bedCurrent,
            bedTarget,
            faults.StructuredAvailable ? faults : null);
    }

    private async Task<LegacyJobSnapshot> ReadJobSnapshotAsync(CancellationToken cancellationToken)
    {
        using var request = BelrarenLegacyHttpProtocol.CreateJobStateRequest(_baseUri, _apiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 404 or 405 from the job endpoint is treated as no job data, giving null progress,
        // remaining time and file name instead of an exception.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
            return LegacyJobSnapshot.Empty;
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

        var root = document.RootElement;
        var progress = root.TryGetProperty("progress", out var progressElement) &&
                       progressElement.ValueKind == JsonValueKind.Object
            ? progressElement
            : default;
        var progressPercent = OptionalDouble(progress, "completion");
        var usedSeconds = OptionalDouble(progress, "printTime");
        var remainingSeconds = OptionalDouble(progress, "printTimeLeft");
        // Falls back to elapsed versus remaining time only when "completion" is absent: printTime
        // 600 and printTimeLeft 1800 give 600 * 100 / 2400 = 25 percent. The sum check keeps a
        // zero total from dividing by zero, leaving progress null.
        if (!progressPercent.HasValue &&
            usedSeconds is { } used &&
            remainingSeconds is { } remaining &&
            used + remaining > 0)
        {
            progressPercent = used * 100.0 / (used + remaining);
        }

        string? fileName = null;
        // The file name prefers "display", then "name", then "path"; non-string values are skipped
        // as if absent.
        if (root.TryGetProperty("job", out var jobElement) &&
            jobElement.ValueKind == JsonValueKind.Object &&
            jobElement.TryGetProperty("file", out var fileElement) &&
            fileElement.ValueKind == JsonValueKind.Object)
        {
            fileName = OptionalString(fileElement, "display")
                       ?? OptionalString(fileElement, "name")
                       ?? OptionalString(fileElement, "path");
        }

        // Remaining time is printTimeLeft as sent, and a reported completion is passed through
        // without clamping.
        return new LegacyJobSnapshot(fileName, progressPercent, remainingSeconds);
    }

    /// <summary>
    /// Command methods only check the status code; the reply body is never read.
    /// </summary>
    public Task CancelAsync(CancellationToken cancellationToken = default)
        => SendAsync(BelrarenLegacyHttpProtocol.CreateCancelRequest(_baseUri, _apiKey), cancellationToken);

    public Task PauseAsync(CancellationToken cancellationToken = default)
        => SendAsync(BelrarenLegacyHttpProtocol.CreatePauseRequest(_baseUri, _apiKey), cancellationToken);

    public Task ResumeAsync(CancellationToken cancellationToken = default)
        => SendAsync(BelrarenLegacyHttpProtocol.CreateResumeRequest(_baseUri, _apiKey), cancellationToken);

    public Task SetHotendTemperatureAsync(int targetCelsius, CancellationToken cancellationToken = default)
        => SendAsync(BelrarenLegacyHttpProtocol.CreateHotendTargetRequest(_baseUri, targetCelsius, _apiKey), cancellationToken);

    public Task SetBedTemperatureAsync(int targetCelsius, CancellationToken cancellationToken = default)
        => SendAsync(BelrarenLegacyHttpProtocol.CreateBedTargetRequest(_baseUri, targetCelsius, _apiKey), cancellationToken);

    public Task JogAsync(double x, double y, double z, CancellationToken cancellationToken = default)
        => SendAsync(BelrarenLegacyHttpProtocol.CreateJogRequest(_baseUri, x, y, z, _apiKey), cancellationToken);

    public Task HomeAsync(IEnumerable<string> axes, CancellationToken cancellationToken = default)
        => SendAsync(BelrarenLegacyHttpProtocol.CreateHomeRequest(_baseUri, axes, _apiKey), cancellationToken);

    public Task SendRawGCodeAsync(string gcode, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace text throws first; then text over 128 characters or containing
        // any control character, such as a newline in "G28\nM104", throws
        // ArgumentOutOfRangeException, so only a single line can be sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(gcode);
        if (gcode.Length > 128 || gcode.Any(char.IsControl))
            throw new ArgumentOutOfRangeException(nameof(gcode));

        // Serializing an anonymous object yields {"command":"..."}, with quotes and other special
        // characters escaped by the serializer.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { command = gcode });
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = Encoding.UTF8.WebName };
        content.Headers.ContentLength = bytes.Length;
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "api/printer/command"))
        {
            Content = content
        };
        // The X-Api-Key header is added only for a non-blank key; the request itself is disposed
        // by SendAsync.
        if (!string.IsNullOrWhiteSpace(_apiKey))
            request.Headers.TryAddWithoutValidation("X-Api-Key", _apiKey);
        return SendAsync(request, cancellationToken);
    }

    public async Task<LegacyHttpUploadResult> UploadAsync(
        Stream gcodeStream,
        string remoteFileName,
        bool startAfterUpload,
        CancellationToken cancellationToken = default,
        Action? requestBodySerialized = null)
    {
        using var request = BelrarenLegacyHttpProtocol.CreateUploadRequest(
            _baseUri,
            gcodeStream,
            remoteFileName,
            startAfterUpload,
            _apiKey,
            _uploadMode,
            requestBodySerialized);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Failure throws with the HTTP status and any reply text in the message.
        await EnsureSuccessAsync(response, "上传文件", cancellationToken).ConfigureAwait(false);
        var uploadedFileName = TryReadUploadedFileName(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // A name confirmed by the printer must equal the sent name exactly and case-sensitively,
        // so "Part.gcode" answered with "part.gcode" throws. With no readable name in the reply,
        // the upload still succeeds but the result's second value is false.
        if (!string.IsNullOrWhiteSpace(uploadedFileName) &&
            !string.Equals(uploadedFileName, remoteFileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"打印机确认的文件名为“{uploadedFileName}”，与发送文件“{remoteFileName}”不一致。");
        }
        return new LegacyHttpUploadResult(remoteFileName, !string.IsNullOrWhiteSpace(uploadedFileName));
    }

    public async Task<PrinterFilePage> GetFilesAsync(int pageIndex = 0, CancellationToken cancellationToken = default)
    {
        using var request = BelrarenLegacyHttpProtocol.CreateLocalFileListRequest(_baseUri, pageIndex, _apiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "读取文件列表", cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        // A missing or non-array "files" leaves the list empty rather than failing.
        var files = root.TryGetProperty("files", out var filesElement) &&
                    filesElement.ValueKind == JsonValueKind.Array
            ? filesElement
            : default;
        var entries = new List<PrinterFileEntry>();
        if (files.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in files.EnumerateArray())
            {
                // Entries without a non-blank "name" or "display" string are skipped; path falls
                // back to the name, and a missing size becomes 0 while a negative one is clamped
                // to 0.
                var name = OptionalString(item, "name") ?? OptionalString(item, "display");
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                var path = OptionalString(item, "path") ?? name;
                var size = OptionalInt64(item, "size") ?? 0;
                entries.Add(new PrinterFileEntry(name, path, Math.Max(0, size), false, null));
            }
        }

        // The third argument is just whether this page produced any entry; it is not read from the
        // reply. Free and total space are null when absent or not whole numbers.
        return new PrinterFilePage(
            entries,
            pageIndex,
            entries.Count > 0,
            OptionalInt64(root, "free"),
            OptionalInt64(root, "total"));
    }

    public async Task DeleteLocalFileAsync(string remoteFileName, CancellationToken cancellationToken = default)
    {
        using var request = BelrarenLegacyHttpProtocol.CreateDeleteLocalFileRequest(_baseUri, remoteFileName, _apiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "删除文件", cancellationToken).ConfigureAwait(false);
    }

    public async Task StartLocalFileAsync(string remoteFileName, CancellationToken cancellationToken = default)
    {
        using var request = BelrarenLegacyHttpProtocol.CreateStartLocalFileRequest(_baseUri, remoteFileName, _apiKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "启动打印", cancellationToken).ConfigureAwait(false);
    }

    private async Task SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request is disposed even if sending or the status check throws, so callers must pass
        // a freshly built request and not reuse it.
        using (request)
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string operation,
        CancellationToken cancellationToken)
    {
        // The body is read only on failure, and its trimmed text is appended after the status code
        // when non-empty.
        if (response.IsSuccessStatusCode)
            return;
        var body = response.Content is null
            ? string.Empty
            : (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        // The status code is also set on the exception so callers can branch on it without parsing
        // the message.
        throw new HttpRequestException(
            string.IsNullOrEmpty(body)
                ? $"打印机拒绝{operation}请求（HTTP {(int)response.StatusCode}）。"
                : $"打印机拒绝{operation}请求（HTTP {(int)response.StatusCode}）：{body}",
            null,
            response.StatusCode);
    }

    private static (double? Current, double? Target) ReadTemperature(
        JsonElement parent,
        string name)
    {
        // Returns two nulls when the parent or the named entry is not an object; otherwise
        // "actual" and "target" are read independently, each null if missing or not a number.
        if (parent.ValueKind != JsonValueKind.Object ||
            !parent.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }

        double? current = element.TryGetProperty("actual", out var actual) &&
                          actual.TryGetDouble(out var currentValue)
            ? currentValue
            : null;
        double? target = element.TryGetProperty("target", out var targetElement) &&
                         targetElement.TryGetDouble(out var targetValue)
            ? targetValue
            : null;
        return (current, target);
    }

    /// <summary>
    /// Yields null for a non-object parent, a missing property, a non-numeric value or a non-finite
    /// result.
    /// </summary>
    private static double? OptionalDouble(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object &&
           parent.TryGetProperty(name, out var element) &&
           element.TryGetDouble(out var value) &&
           double.IsFinite(value)
            ? value
            : null;

    /// <summary>
    /// Only JSON strings are returned; a number such as 42 gives null, not "42".
    /// </summary>
    private static string? OptionalString(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object &&
           parent.TryGetProperty(name, out var element) &&
           element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    private static string? TryReadUploadedFileName(string payload)
    {
        // Returns null instead of throwing for a blank payload, malformed JSON or a non-object
        // root.
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // When files.local is an object its name or path wins, and the top-level fields are
            // then not consulted even if both are absent there.
            if (root.TryGetProperty("files", out var files) &&
                files.ValueKind == JsonValueKind.Object &&
                files.TryGetProperty("local", out var local) &&
                local.ValueKind == JsonValueKind.Object)
            {
                return OptionalString(local, "name") ?? OptionalString(local, "path");
            }
            return OptionalString(root, "name") ?? OptionalString(root, "path");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fractional numbers, values beyond the Int64 range and non-numbers all give null.
    /// </summary>
    private static long? OptionalInt64(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object &&
           parent.TryGetProperty(name, out var element) &&
           element.TryGetInt64(out var value)
            ? value
            : null;

    /// <summary>
    /// Carries the parsed printer endpoint fields into GetRuntimeSnapshotAsync and GetStateAsync.
    /// </summary>
    private sealed record LegacyPrinterSnapshot(
        BelrarenPrinterState State,
        double? HotendCurrent,
        double? HotendTarget,
        double? BedCurrent,
        double? BedTarget,
        WpcpV2FaultSnapshot? Faults);

    private sealed record LegacyJobSnapshot(string? FileName, double? ProgressPercent, double? RemainingTimeSeconds)
    {
        /// <summary>
        /// One shared all-null instance returned when the job endpoint is unsupported; being an
        /// immutable record, it can be reused across calls.
        /// </summary>
        internal static LegacyJobSnapshot Empty { get; } = new(null, null, null);
    }
}
