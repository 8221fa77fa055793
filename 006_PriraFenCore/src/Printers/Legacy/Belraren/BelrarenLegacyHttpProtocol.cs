/*
 * Builds unsent HttpRequestMessage objects for OctoPrint-style REST endpoints, and maps status
 * text to BelrarenPrinterState. Each builder calls CreateRequest, which checks the base URI
 * through BuildEndpoint, asks for no caching and adds the API key header when a key is given.
 * Command bodies are JSON made by JsonContent. Uploads are multipart forms whose file part is
 * LegacyMultipartStreamContent; it either copies the caller's stream in one pass or writes paced 1
 * KiB chunks. When a callback is supplied, ObservedMultipartFormDataContent calls it once after
 * the whole body has been written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Printers.Legacy.Belraren;

/// <summary>
/// Builds the OctoPrint-style HTTP requests for legacy Belraren printers.
/// The API key is sent in a header and never placed in a URL.
/// </summary>
public static class BelrarenLegacyHttpProtocol
{
    public const string ApiKeyHeaderName = "X-Api-Key";

    public static HttpRequestMessage CreatePrinterStateRequest(Uri baseUri, string? apiKey = null) =>
        CreateRequest(HttpMethod.Get, baseUri, "/api/printer", apiKey);

    public static HttpRequestMessage CreateJobStateRequest(Uri baseUri, string? apiKey = null) =>
        CreateRequest(HttpMethod.Get, baseUri, "/api/job", apiKey);

    public static HttpRequestMessage CreateVersionRequest(Uri baseUri, string? apiKey = null) =>
        CreateRequest(HttpMethod.Get, baseUri, "/api/version", apiKey);

    public static HttpRequestMessage CreateLocalFileListRequest(Uri baseUri, int pageIndex = 0, string? apiKey = null)
    {
        if (pageIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        // pageIndex is checked to be non-negative and then written into the query string; 2 gives
        // "/api/files/local?pageIndex=2".
        return CreateRequest(HttpMethod.Get, baseUri, $"/api/files/local?pageIndex={pageIndex}", apiKey);
    }

    public static HttpRequestMessage CreateCancelRequest(Uri baseUri, string? apiKey = null)
    {
        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/job", apiKey);
        request.Content = JsonContent(new Dictionary<string, object?>
        {
            ["command"] = "cancel"
        });
        return request;
    }

    public static HttpRequestMessage CreatePauseRequest(Uri baseUri, string? apiKey = null) =>
        CreatePauseResumeRequest(baseUri, "pause", apiKey);

    public static HttpRequestMessage CreateResumeRequest(Uri baseUri, string? apiKey = null) =>
        CreatePauseResumeRequest(baseUri, "resume", apiKey);

    public static HttpRequestMessage CreateHotendTargetRequest(
        Uri baseUri,
        int targetCelsius,
        string? apiKey = null)
    {
        // Hotend targets must lie between 0 and 250 °C inclusive; the body nests the value under
        // targets.tool0, unlike the flat "target" field of the bed request.
        if (targetCelsius is < 0 or > 250)
            throw new ArgumentOutOfRangeException(nameof(targetCelsius));
        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/printer/tool", apiKey);
        request.Content = JsonContent(new Dictionary<string, object?>
        {
            ["command"] = "target",
            ["targets"] = new Dictionary<string, int> { ["tool0"] = targetCelsius }
        });
        return request;
    }

    public static HttpRequestMessage CreateBedTargetRequest(Uri baseUri, int targetCelsius, string? apiKey = null)
    {
        // Bed targets must lie between 0 and 120 °C inclusive.
        if (targetCelsius is < 0 or > 120)
            throw new ArgumentOutOfRangeException(nameof(targetCelsius));
        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/printer/bed", apiKey);
        request.Content = JsonContent(new Dictionary<string, object?>
        {
            ["command"] = "target",
            ["target"] = targetCelsius
        });
        return request;
    }

    public static HttpRequestMessage CreateJogRequest(
        Uri baseUri,
        double x,
        double y,
        double z,
        string? apiKey = null)
    {
        // NaN and infinite distances are rejected; the exception always names x, even when y or z
        // is the bad value.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            throw new ArgumentOutOfRangeException(nameof(x), "Jog distances must be finite.");
        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/printer/printhead", apiKey);
        request.Content = JsonContent(new Dictionary<string, object?>
        {
            ["command"] = "jog",
            ["x"] = x,
            ["y"] = y,
            ["z"] = z
        });
        return request;
    }

    public static HttpRequestMessage CreateHomeRequest(
        Uri baseUri,
        IEnumerable<string> axes,
        string? apiKey = null)
    {
        ArgumentNullException.ThrowIfNull(axes);
        // Null entries become empty strings, so they fail the check below; " X " becomes "x". A
        // list such as ["x", "X"] is rejected as a duplicate after this step.
        var normalizedAxes = axes.Select(axis => axis?.Trim().ToLowerInvariant() ?? string.Empty).ToArray();
        if (normalizedAxes.Length is < 1 or > 3 ||
            normalizedAxes.Any(axis => axis is not ("x" or "y" or "z")) ||
            normalizedAxes.Distinct(StringComparer.Ordinal).Count() != normalizedAxes.Length)
        {
            throw new ArgumentException(
                "Home axes must contain one to three unique x, y or z values.",
                nameof(axes));
        }
        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/printer/printhead", apiKey);
        request.Content = JsonContent(new Dictionary<string, object?>
        {
            ["command"] = "home",
            ["axes"] = normalizedAxes
        });
        return request;
    }

    public static HttpRequestMessage CreateUploadAndPrintRequest(
        Uri baseUri,
        Stream gcodeStream,
        string fileName,
        string? apiKey = null,
        BelrarenLegacyUploadMode uploadMode = BelrarenLegacyUploadMode.CompatibilityPaced,
        Action? requestBodySerialized = null)
        => CreateUploadRequest(baseUri, gcodeStream, fileName, true, apiKey,
            uploadMode, requestBodySerialized);

    public static HttpRequestMessage CreateUploadRequest(
        Uri baseUri,
        Stream gcodeStream,
        string fileName,
        bool startAfterUpload,
        string? apiKey = null,
        BelrarenLegacyUploadMode uploadMode = BelrarenLegacyUploadMode.CompatibilityPaced,
        Action? requestBodySerialized = null)
    {
        ArgumentNullException.ThrowIfNull(gcodeStream);
        if (!gcodeStream.CanRead)
            throw new ArgumentException("G-code stream must be readable.", nameof(gcodeStream));

        // Path.GetFileName keeps only the last path component, so directory parts never reach the
        // Content-Disposition header; a blank result becomes "print.gcode".
        var safeFileName = Path.GetFileName(fileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(safeFileName))
            safeFileName = "print.gcode";

        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/files/local", apiKey);
        // The observed subclass is used only when a callback is supplied, so requests without one
        // use a plain MultipartFormDataContent.
        var content = requestBodySerialized is null
            ? new MultipartFormDataContent()
            : new ObservedMultipartFormDataContent(requestBodySerialized);
        var fileContent = new LegacyMultipartStreamContent(gcodeStream, uploadMode);
        // The name and file name are wrapped in quotes by hand here.
        fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = "\"" + safeFileName + "\""
        };
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        content.Add(fileContent);
        // The form always carries an empty path field plus select and print fields that both hold
        // the same true/false flag.
        content.Add(new StringContent(string.Empty, Encoding.ASCII), "path");
        var shouldStart = startAfterUpload ? "true" : "false";
        content.Add(new StringContent(shouldStart, Encoding.ASCII), "select");
        content.Add(new StringContent(shouldStart, Encoding.ASCII), "print");
        request.Content = content;
        return request;
    }

    /// <summary>
    /// Multipart body that calls a callback once, after the base class has finished writing the
    /// whole body to the transport stream.
    /// </summary>
    private sealed class ObservedMultipartFormDataContent : MultipartFormDataContent
    {
        private readonly Action serialized;
        /// <summary>
        /// Stays 0 until the first report; Interlocked.Exchange sets it to 1, so the callback runs
        /// at most once, even if the body is written more than once or from two threads.
        /// </summary>
        private int reported;

        public ObservedMultipartFormDataContent(Action serialized) => this.serialized = serialized;

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // The report comes only after base serialization completes; if writing throws, the
            // callback is not called.
            await base.SerializeToStreamAsync(stream, context).ConfigureAwait(false);
            ReportSerialized();
        }

        protected override async Task SerializeToStreamAsync(
            Stream stream,
            TransportContext? context,
            CancellationToken cancellationToken)
        {
            await base.SerializeToStreamAsync(stream, context, cancellationToken).ConfigureAwait(false);
            ReportSerialized();
        }

        private void ReportSerialized()
        {
            if (System.Threading.Interlocked.Exchange(ref reported, 1) != 0) return;
            // Any exception thrown by the callback is caught here, so it cannot fail the upload.
            try { serialized(); }
            catch (Exception) { /* progress observation must never change upload semantics */ }
        }
    }

    public static HttpRequestMessage CreateDeleteLocalFileRequest(Uri baseUri, string fileName, string? apiKey = null)
    {
        var safeFileName = Path.GetFileName(fileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(safeFileName))
            throw new ArgumentException("Remote file name is required.", nameof(fileName));
        // The leaf name is percent-escaped as a single path segment, so "my part.gcode" becomes
        // "/api/files/local/my%20part.gcode".
        return CreateRequest(HttpMethod.Delete, baseUri, "/api/files/local/" + Uri.EscapeDataString(safeFileName), apiKey);
    }

    public static HttpRequestMessage CreateStartLocalFileRequest(Uri baseUri, string fileName, string? apiKey = null)
    {
        var safeFileName = Path.GetFileName(fileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(safeFileName))
            throw new ArgumentException("Remote file name is required.", nameof(fileName));
        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/files/local/" + Uri.EscapeDataString(safeFileName), apiKey);
        // The JSON body {"command":"select","print":true} selects the stored file and starts
        // printing it.
        request.Content = JsonContent(new Dictionary<string, object?>
        {
            ["command"] = "select",
            ["print"] = true
        });
        return request;
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace; null text and any unlisted state map to
    /// Unknown.
    /// </summary>
    public static BelrarenPrinterState ParsePrinterState(string? stateText) => stateText?.Trim().ToUpperInvariant() switch
    {
        "OPERATIONAL" => BelrarenPrinterState.Idle,
        "READY" => BelrarenPrinterState.Idle,
        "PRINTING" => BelrarenPrinterState.Printing,
        "STARTING" => BelrarenPrinterState.Starting,
        "PRINTING FROM SD" => BelrarenPrinterState.Printing,
        "PAUSED" => BelrarenPrinterState.Paused,
        "CANCELLING" => BelrarenPrinterState.Cancelling,
        "CLOSED" => BelrarenPrinterState.Offline,
        "OFFLINE" => BelrarenPrinterState.Offline,
        "ERROR" => BelrarenPrinterState.Error,
        _ => BelrarenPrinterState.Unknown
    };

    private static HttpRequestMessage CreatePauseResumeRequest(Uri baseUri, string action, string? apiKey)
    {
        var request = CreateRequest(HttpMethod.Post, baseUri, "/api/job", apiKey);
        request.Content = JsonContent(new Dictionary<string, object?>
        {
            ["command"] = "pause",
            ["action"] = action
        });
        return request;
    }

    private static HttpRequestMessage CreateRequest(
        HttpMethod method,
        Uri baseUri,
        string relativePath,
        string? apiKey)
    {
        var endpoint = BuildEndpoint(baseUri, relativePath);
        var request = new HttpRequestMessage(method, endpoint);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // A key that is null, empty or whitespace adds no header; otherwise the trimmed key is
        // added without header validation.
        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.TryAddWithoutValidation(ApiKeyHeaderName, apiKey.Trim());
        return request;
    }

    private static Uri BuildEndpoint(Uri baseUri, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        // Relative URIs, schemes other than http and https, an empty host and any embedded user
        // info are all rejected before a request is built.
        if (!baseUri.IsAbsoluteUri ||
            (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(baseUri.Host) || !string.IsNullOrEmpty(baseUri.UserInfo))
        {
            throw new ArgumentException(
                "Base URI must be an absolute HTTP(S) URI without user info.",
                nameof(baseUri));
        }
        // Keep the scheme, host and port; any path or query of the base URI is dropped.
        var root = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        return new Uri(root, relativePath.TrimStart('/'));
    }

    /// <summary>
    /// Payloads are serialized with the web defaults of System.Text.Json and sent as UTF-8
    /// application/json.
    /// </summary>
    private static StringContent JsonContent(IReadOnlyDictionary<string, object?> payload) =>
        new(
            System.Text.Json.JsonSerializer.Serialize(
                payload,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)),
            Encoding.UTF8,
            "application/json");

    /// <summary>
    /// File part of the upload form; it writes the caller's stream from its current position,
    /// either as one buffered copy or in paced 1 KiB chunks.
    /// </summary>
    private sealed class LegacyMultipartStreamContent : HttpContent
    {
        private const int ChunkSize = 1024;
        /// <summary>
        /// In Continuous mode, CopyToAsync uses a 128 KiB buffer.
        /// </summary>
        private const int ContinuousBufferSize = 128 * 1024;
        /// <summary>
        /// In paced mode, this pause follows each read that filled the chunk buffer.
        /// </summary>
        private static readonly TimeSpan InterChunkDelay = TimeSpan.FromMilliseconds(8);

        private readonly Stream source;
        private readonly long? length;
        private readonly BelrarenLegacyUploadMode uploadMode;

        internal LegacyMultipartStreamContent(Stream source, BelrarenLegacyUploadMode uploadMode)
        {
            // Values cast from integers that are not defined members of the enum are rejected here
            // rather than being treated as paced mode.
            if (!Enum.IsDefined(typeof(BelrarenLegacyUploadMode), uploadMode))
                throw new ArgumentOutOfRangeException(nameof(uploadMode), uploadMode, "Unsupported upload mode.");
            this.source = source;
            this.uploadMode = uploadMode;
            // Only a seekable stream gives a length, measured from its current position; for other
            // streams the length stays null and TryComputeLength returns false.
            length = source.CanSeek ? source.Length - source.Position : null;
            if (length is >= 0)
                Headers.ContentLength = length.Value;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            // Continuous mode does no per-chunk flushing and no delays.
            if (uploadMode == BelrarenLegacyUploadMode.Continuous)
            {
                await source.CopyToAsync(stream, ContinuousBufferSize, cancellationToken).ConfigureAwait(false);
                return;
            }

            var buffer = new byte[ChunkSize];
            while (true)
            {
                var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Each chunk is flushed before the next read. A delay follows only a full chunk,
                // so a short final read ends the loop without waiting: a 2500-byte stream read as
                // 1024, 1024 and 452 bytes adds two 8 ms pauses.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                if (read == ChunkSize)
                    await Task.Delay(InterChunkDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        protected override bool TryComputeLength(out long contentLength)
        {
            contentLength = length ?? 0;
            return length is not null;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the content also disposes the caller's stream, so the stream belongs to
            // the request once it is passed in.
            if (disposing)
                source.Dispose();
            base.Dispose(disposing);
        }
    }
}
