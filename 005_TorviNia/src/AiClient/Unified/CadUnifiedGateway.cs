/*
 * Wraps a CAD HTTP API under "api/v1/cad/". Public methods build relative paths and go through
 * Send, which decodes JSON, or Request, which returns raw bytes; both end in RequestCore.
 * RequestCore asks ks for a bearer token on each request, adds an Idempotency-Key from any command
 * Guid, reads the body under a size cap and turns non-success statuses into CadUnifiedException.
 * Binary downloads go through DownloadResource, which does either a plain GET or, when kx is set,
 * a ticketed download; the caller then checks the size and hash. ObserveEventsAsync reads a
 * server-sent-event stream and yields sequence notices, ending with a resync notice when the
 * sequence breaks.
 */
using TorviNia.AiServer.Contracts;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.AiClient.Unified;

public sealed class CadUnifiedGateway
{
  /// <summary>
  /// Web defaults give camelCase property names and case-insensitive matching on read; the same
  /// options serialize request bodies and decode responses.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// kr comes from the constructor's http argument; every request, including file transfers, must
  /// resolve against kr's BaseAddress.
  /// </summary>
  private readonly HttpClient kr;
  private readonly Func<CancellationToken, Task<string?>> ks;
  /// <summary>
  /// kt is used only when a call passes fileTransfer true, and kr is used when kt is null;
  /// RequireTransportSecurity rejects kt unless its BaseAddress equals kr's.
  /// </summary>
  private readonly HttpClient? kt;
  /// <summary>
  /// When ku is true, CreateRequestAsync adds four rule headers to every request built through
  /// RequestCore.
  /// </summary>
  private readonly bool ku;
  /// <summary>
  /// kv only widens RequireTransportSecurity to accept plain http on loopback port 5098.
  /// </summary>
  private readonly bool kv;
  /// <summary>
  /// When kw is set, it replaces transport.SendAsync and is given the request factory rather than a
  /// built request, so it decides when to create the request.
  /// </summary>
  private readonly Func<HttpClient, Func<CancellationToken, Task<HttpRequestMessage>>, CancellationToken, Task<HttpResponseMessage>>? kw;
  /// <summary>
  /// When kx is non-null, DownloadResource switches from a direct GET to the service-checked ticket
  /// flow.
  /// </summary>
  private readonly CadOssDownloader? kx;

  /// <summary>
  /// The constructor only stores its arguments; transport and login checks happen on each request,
  /// so a bad configuration fails at the first call, not here.
  /// </summary>
  public CadUnifiedGateway(HttpClient http, Func<CancellationToken, Task<string?>> getToken, HttpClient? fileHttp = null, bool designDefaults = false, bool allowLocalDevelopment = false,
    Func<HttpClient, Func<CancellationToken, Task<HttpRequestMessage>>, CancellationToken, Task<HttpResponseMessage>>? authorizedSend = null, CadOssDownloader? ossDownloads = null)
  {
    kr = http; ks = getToken; kt = fileHttp; ku = designDefaults; kv = allowLocalDevelopment; kw = authorizedSend; kx = ossDownloads;
  }

  public Task<CadDesignRecovery> ActiveDesignAsync(CancellationToken token)
    => Send<CadDesignRecovery>(HttpMethod.Get, "designs/recovery", null, null, token);
  /// <summary>
  /// Mutating calls pass command as the Idempotency-Key header; the same Guid, with the matching
  /// type name, can later be looked up through CommandAsync.
  /// </summary>
  public Task<CadActiveDesign> EndDesignAsync(Guid session, Guid command, CadEndDesignRequest request, CancellationToken token)
    => Send<CadActiveDesign>(HttpMethod.Post, $"designs/{session:D}/end", request, command, token);
  public Task<CadUnifiedQuota> QuotaAsync(CancellationToken token)
    => Send<CadUnifiedQuota>(HttpMethod.Get, "quota", null, null, token);
  public Task<CadExplicitCheck> CheckCurrentAsync(Guid job, Guid command, CadExplicitCheckRequest request, CancellationToken token)
    => Send<CadExplicitCheck>(HttpMethod.Post, $"jobs/{job:D}/check-current", request, command, token);
  public Task<CadExplicitCheck> CurrentCheckAsync(Guid job, CancellationToken token)
    => Send<CadExplicitCheck>(HttpMethod.Get, $"jobs/{job:D}/check-current", null, null, token);
  public Task<CadUnifiedModelQuota> ModelQuotaAsync(Guid job, CancellationToken token)
    => Send<CadUnifiedModelQuota>(HttpMethod.Get, $"jobs/{job:D}/quota", null, null, token);
  /// <summary>
  /// The capability documents are returned as raw JsonElement with no shape check; a JSON null body
  /// still throws RESPONSE_INVALID in Send.
  /// </summary>
  public Task<JsonElement> CapabilitiesAsync(CancellationToken token)
    => Send<JsonElement>(HttpMethod.Get, "capabilities", null, null, token);
  public Task<JsonElement> DrawingCapabilitiesAsync(CancellationToken token)
    => Send<JsonElement>(HttpMethod.Get, "drawings/capabilities", null, null, token);

  /// <summary>
  /// Rejects an empty body or one over 10 MiB (10,485,760 bytes) before any network call. The bytes
  /// go out on the file-transfer client, and the reply is capped at 16 KiB.
  /// </summary>
  public async Task<CadDrawingAsset> UploadDrawingAsync(Guid id, byte[] bytes, CancellationToken token)
  {
    if (bytes.Length is < 1 or > 10 * 1024 * 1024) throw new InvalidDataException("DRAWING_FILE_LIMIT");
    using var body = new ByteArrayContent(bytes);
    body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
    return JsonSerializer.Deserialize<CadDrawingAsset>(await Request(HttpMethod.Put, $"drawings/assets/{id:D}/content", body, null, 16 * 1024, token, true).ConfigureAwait(false), Json) ?? throw new InvalidDataException("DRAWING_ASSET_INVALID");
  }

  /// <summary>
  /// Returns null without a request when both ids are null; when both are given, only job is sent.
  /// An empty response body also yields null rather than a decode error.
  /// </summary>
  public async Task<CadDrawingSnapshot?> DrawingAsync(Guid? interaction, Guid? job, CancellationToken token)
  {
    if (job is null && interaction is null) return null;
    var bytes = await Request(HttpMethod.Get, "drawings/basis?" + (job is null ? $"interaction={interaction:D}" : $"job={job:D}"), null, null, 1024 * 1024, token).ConfigureAwait(false);
    if (bytes.Length == 0) return null;
    try { return JsonSerializer.Deserialize<CadDrawingSnapshot>(bytes, Json); } catch (JsonException e) { throw new InvalidDataException("RESPONSE_INVALID", e); }
  }

  public async Task<byte[]> DrawingImageAsync(CadDrawingAsset asset, CancellationToken token)
  {
    // The image size is not known here, so null is passed, and the 6 MiB cap is the only limit;
    // "/content" is appended only on the direct, non-ticket path.
    var bytes = await DownloadResource($"drawings/assets/{asset.Id:D}", "/content", asset.ImageHash, null, 6 * 1024 * 1024, token, true).ConfigureAwait(false);
    if (CadCanonicalJson.ResourceHash(bytes) != asset.ImageHash) throw new InvalidDataException("DRAWING_HASH_MISMATCH");
    return bytes;
  }
  public Task<CadUnifiedSession> CreateSessionAsync(Guid command, CancellationToken token)
    => Send<CadUnifiedSession>(HttpMethod.Post, "sessions", new EmptyRequestBody(), command, token);
  public Task<CadUnifiedSession> SessionAsync(Guid session, CancellationToken token)
    => Send<CadUnifiedSession>(HttpMethod.Get, $"sessions/{session:D}", null, null, token);

  public Task<CadUnifiedInteraction> MessageAsync(Guid session, Guid command, CadUnifiedMessage message, CancellationToken token)
    => Send<CadUnifiedInteraction>(HttpMethod.Post, $"sessions/{session:D}/messages", message, command, token);
  /// <summary>
  /// The receipt is accepted only if TaskId is non-default, the embedded interaction has that same
  /// id and belongs to the given session, and QueueId is non-blank; otherwise TASK_RECEIPT_INVALID
  /// is thrown.
  /// </summary>
  public async Task<CadUnifiedInteraction> SubmitTaskAsync(Guid session, Guid command, CadUnifiedMessage message, CancellationToken token)
  {
    var receipt = await Send<CadUnifiedTaskReceipt>(HttpMethod.Post, "tasks", new CadUnifiedTaskRequest(session, message), command, token);
    if (receipt.TaskId == default || receipt.Interaction?.Id != receipt.TaskId || receipt.Interaction.SessionId != session || string.IsNullOrWhiteSpace(receipt.QueueId))
      throw new InvalidDataException("TASK_RECEIPT_INVALID");
    return receipt.Interaction;
  }
  public Task<CadUnifiedTask> TaskAsync(Guid task, CancellationToken token) => Send<CadUnifiedTask>(HttpMethod.Get, $"tasks/{task:D}", null, null, token);
  /// <summary>
  /// Listings page backwards: with no before value the query string is omitted, otherwise
  /// "?before=&lt;guid&gt;" is appended.
  /// </summary>
  public Task<CadUnifiedTaskSummary[]> TasksAsync(Guid? before, CancellationToken token)
    => Send<CadUnifiedTaskSummary[]>(HttpMethod.Get, "tasks" + (before is null ? "" : $"?before={before:D}"), null, null, token);
  public Task<CadUnifiedInteraction> InteractionAsync(Guid interaction, CancellationToken token)
    => Send<CadUnifiedInteraction>(HttpMethod.Get, $"interactions/{interaction:D}", null, null, token);
  public Task<CadUnifiedJob> CreateJobAsync(Guid command, CadUnifiedJobRequest request, CancellationToken token)
    => Send<CadUnifiedJob>(HttpMethod.Post, "jobs", request, command, token);
  public Task<CadLegacyAdmission> ResolveLegacyAsync(CadLegacyResolveRequest request, CancellationToken token)
    => Send<CadLegacyAdmission>(HttpMethod.Post, "legacy/admissions/resolve", request, null, token);
  public Task<CadLegacyAdmission> LegacyAdmissionAsync(Guid id, CancellationToken token)
    => Send<CadLegacyAdmission>(HttpMethod.Get, $"legacy/admissions/{id:D}", null, null, token);
  public Task<CadUnifiedJob> CreateLegacyJobAsync(Guid command, CadLegacyJobRequest request, CancellationToken token)
    => Send<CadUnifiedJob>(HttpMethod.Post, "legacy/jobs", request, command, token);
  public Task<CadUnifiedJob> JobAsync(Guid job, CancellationToken token) => Send<CadUnifiedJob>(HttpMethod.Get, $"jobs/{job:D}", null, null, token);
  public Task<CadUnifiedJob> CancelAsync(Guid job, Guid command, CancellationToken token)
    => Send<CadUnifiedJob>(HttpMethod.Post, $"jobs/{job:D}/cancel", new EmptyRequestBody(), command, token);
  public Task<CadClientReceipt> ReceiptAsync(Guid job, Guid command, CadClientReceiptRequest request, CancellationToken token)
    => Send<CadClientReceipt>(HttpMethod.Post, $"jobs/{job:D}/receipts", request, command, token);
  public Task<CadCloudProject> ProjectAsync(Guid project, CancellationToken token)
    => Send<CadCloudProject>(HttpMethod.Get, $"projects/{project:D}", null, null, token);
  public Task<CadCloudProject[]> ProjectsAsync(Guid? before, CancellationToken token)
    => Send<CadCloudProject[]>(HttpMethod.Get, "projects" + (before is null ? "" : $"?before={before:D}"), null, null, token);
  public Task<CadProjectUpload> CreateUploadAsync(Guid command, CadProjectUploadRequest body, CancellationToken token)
    => Send<CadProjectUpload>(HttpMethod.Post, "uploads", body, command, token);
  public Task<CadProjectUpload> RenewUploadAsync(Guid upload, Guid command, CancellationToken token)
    => Send<CadProjectUpload>(HttpMethod.Post, $"uploads/{upload:D}/renew", new EmptyRequestBody(), command, token);
  /// <summary>
  /// Checks run before sending: the declared size must be in (0, 50 MiB], the array length must
  /// equal it, and the content hash must match upload.Sha256; every failure uses the same code. The
  /// reply is capped at 4 KiB and discarded.
  /// </summary>
  public async Task PutUploadAsync(CadProjectUploadRequest upload, byte[] bytes, CancellationToken token)
  {
    if (upload.SizeBytes is <= 0 or > 50L * 1024 * 1024 || bytes.LongLength != upload.SizeBytes || CadCanonicalJson.ResourceHash(bytes) != upload.Sha256)
      throw new InvalidDataException("PROJECT_FILE_HASH_MISMATCH");
    using var body = new ByteArrayContent(bytes);
    body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
    await Request(HttpMethod.Put, $"uploads/{upload.UploadId:D}/content", body, null, 4 * 1024, token, true).ConfigureAwait(false);
  }
  /// <summary>
  /// Completion passes fileTransfer true, so it uses the file client when one is configured.
  /// </summary>
  public Task<CadCloudFile> CompleteUploadAsync(Guid upload, Guid command, CancellationToken token)
    => Send<CadCloudFile>(HttpMethod.Post, $"uploads/{upload:D}/complete", new EmptyRequestBody(), command, token, true);
  public Task<CadCloudFileHead> FileHeadAsync(Guid project, CancellationToken token)
    => Send<CadCloudFileHead>(HttpMethod.Get, $"projects/{project:D}/files/head", null, null, token);
  public Task<CadCloudFileHead> AcceptFileAsync(Guid project, Guid command, CadCloudFileAccept body, CancellationToken token)
    => Send<CadCloudFileHead>(HttpMethod.Post, $"projects/{project:D}/files/head", body, command, token);
  public Task<CadCloudFile> FileAsync(Guid project, Guid file, CancellationToken token)
    => Send<CadCloudFile>(HttpMethod.Get, $"projects/{project:D}/files/{file:D}", null, null, token);
  public Task<CadCloudFile[]> FilesAsync(Guid project, Guid? before, CancellationToken token)
    => Send<CadCloudFile[]>(HttpMethod.Get, $"projects/{project:D}/files" + (before is null ? "" : $"?before={before:D}"), null, null, token);
  /// <summary>
  /// Checks the record before downloading: a size in (0, 50 MiB] makes the int cast below exact.
  /// Since maximum equals the expected size, a longer body fails in Read with RESPONSE_LIMIT, and a
  /// shorter one fails the length check.
  /// </summary>
  public async Task<byte[]> DownloadFileAsync(CadCloudFile file, CancellationToken token)
  {
    if (file.SizeBytes is <= 0 or > 50L * 1024 * 1024 || !CadCanonicalJson.IsHash(file.Sha256)) throw new InvalidDataException("PROJECT_FILE_INVALID");
    var bytes = await DownloadResource($"projects/{file.ProjectId:D}/files/{file.Id:D}", "/content", file.Sha256, file.SizeBytes, (int)file.SizeBytes, token, true).ConfigureAwait(false);
    if (bytes.LongLength != file.SizeBytes || CadCanonicalJson.ResourceHash(bytes) != file.Sha256) throw new InvalidDataException("PROJECT_FILE_HASH_MISMATCH");
    return bytes;
  }
  public Task<CadCloudRevision> CreateRevisionAsync(Guid project, Guid command, CadCloudRevisionRequest request, CancellationToken token)
    => Send<CadCloudRevision>(HttpMethod.Post, $"projects/{project:D}/revisions", request, command, token);
  public Task<CadCloudProject> AcceptHeadAsync(Guid project, Guid command, CadCloudHeadRequest request, CancellationToken token)
    => Send<CadCloudProject>(HttpMethod.Post, $"projects/{project:D}/head", request, command, token);
  /// <summary>
  /// Only these 13 command type names are allowed; the GET fetches the stored outcome of a command
  /// by its idempotency Guid, and any other type throws before a request is made.
  /// </summary>
  public Task<T> CommandAsync<T>(string type, Guid command, CancellationToken token)
    => type is "create_session" or "client_receipt" or "send_message" or "renew_upload" or "create_job" or "cancel_job" or "end_design" or "create_legacy_job" or "create_revision" or "complete_upload" or "accept_head" or "accept_file" or "create_upload"
      ? Send<T>(HttpMethod.Get, $"commands/{type}/{command:D}", null, null, token)
      : throw new ArgumentException("COMMAND_TYPE_INVALID", nameof(type));
  public async Task<byte[]> DownloadAsync(Guid job, JsonElement artifact, CancellationToken token)
  {
    // GetProperty throws if "file", "sha256" or "size_bytes" is missing, and a non-string or
    // non-integer value also throws before validation.
    var name = artifact.GetProperty("file").GetString()!;
    var hash = artifact.GetProperty("sha256").GetString()!;
    var size = artifact.GetProperty("size_bytes").GetInt64();
    // The name is placed in the URL unescaped, so it must start with a lowercase letter and have
    // at most 48 lowercase letters, digits or underscores before ".stl" or ".step": "part_1.step"
    // passes, while "Part.step" and "a/b.stl" fail. The size is limited to 32 MiB.
    if (!Regex.IsMatch(name, @"^[a-z][a-z0-9_]{0,47}\.(stl|step)$") || !CadCanonicalJson.IsHash(hash) || size is <= 0 or > 32 * 1024 * 1024) throw new InvalidDataException("ARTIFACT_INVALID");
    var bytes = await DownloadResource($"jobs/{job:D}/artifacts/{name}", "", hash, size, (int)size, token).ConfigureAwait(false);
    if (bytes.LongLength != size || CadCanonicalJson.ResourceHash(bytes) != hash) throw new InvalidDataException("ARTIFACT_HASH_MISMATCH");
    return bytes;
  }
  /// <summary>
  /// All three query parameters are always sent, with null search or cursor sent as empty; for
  /// example, hidden true and search "gear box" give
  /// "library?hidden=true&amp;search=gear%20box&amp;cursor=".
  /// </summary>
  public Task<CadDesignLibraryPage> LibraryAsync(string? cursor, string? search, bool hidden, CancellationToken token) => Send<CadDesignLibraryPage>(HttpMethod.Get, "library?hidden=" + hidden.ToString().ToLowerInvariant() + "&search=" + Uri.EscapeDataString(search ?? "") + "&cursor=" + Uri.EscapeDataString(cursor ?? ""), null, null, token);
  public Task<CadDesignStorage> StorageAsync(CancellationToken token) => Send<CadDesignStorage>(HttpMethod.Get, "library/storage", null, null, token);
  /// <summary>
  /// Only the ids that are present are joined: both give "project=…&amp;origin=…", one gives just
  /// that pair, and neither leaves "library/resolve?" with an empty query.
  /// </summary>
  public Task<CadDesignLibraryAssociation> ResolveLibraryAsync(Guid? project, Guid? origin, CancellationToken token)
    => Send<CadDesignLibraryAssociation>(HttpMethod.Get, "library/resolve?" + string.Join("&", new[] { project is null ? null : "project=" + project.Value.ToString("D"), origin is null ? null : "origin=" + origin.Value.ToString("D") }.Where(x => x is not null)), null, null, token);
  public Task<CadUnifiedTaskSummary[]> LibraryHistoryAsync(string id, Guid? before, CancellationToken token)
    => Send<CadUnifiedTaskSummary[]>(HttpMethod.Get, "library/" + id + "/history" + (before is null ? "" : $"?before={before:D}"), null, null, token);
  public Task<CadDesignStorage> DeleteLibraryFileAsync(Guid project, Guid file, CancellationToken token)
    => Send<CadDesignStorage>(HttpMethod.Delete, $"library/projects/{project:D}/files/{file:D}", null, null, token);
  public async Task DeleteLibraryDesignAsync(string id, CancellationToken token)
  {
    // \A and \z anchor the whole string, so the id must be exactly "p-" or "s-" followed by 32
    // lowercase hex digits. The reply, capped at 1 KiB, is discarded.
    if (!Regex.IsMatch(id, @"\A[ps]-[a-f0-9]{32}\z")) throw new InvalidDataException("LIBRARY_ID_INVALID");
    await Request(HttpMethod.Delete, "library/" + id, null, null, 1024, token).ConfigureAwait(false);
  }
  public Task<CadDesignLibraryEdit> EditLibraryAsync(string id, CadDesignLibraryEdit edit, CancellationToken token) => Send<CadDesignLibraryEdit>(HttpMethod.Post, "library/" + id, edit, null, token);
  public async Task<byte[]> LibraryThumbnailAsync(Guid job, string hash, CancellationToken token)
  {
    if (!CadCanonicalJson.IsHash(hash)) throw new InvalidDataException("THUMBNAIL_INVALID");
    // The hash is both a path segment and the value the downloaded bytes must hash to; the 64 KiB
    // cap bounds the read because no size is known.
    var bytes = await DownloadResource($"library/thumbnails/{job:D}/{hash}", "", hash, null, 64 * 1024, token).ConfigureAwait(false);
    if (CadCanonicalJson.ResourceHash(bytes) != hash) throw new InvalidDataException("THUMBNAIL_HASH_MISMATCH");
    return bytes;
  }

  /// <summary>
  /// With kx null, this is a plain GET on path plus legacySuffix. Otherwise the "service" document
  /// is fetched on every call and must report objectDownloadsV1 true, the exact transport name, and
  /// a host equal to kx.ExpectedHost; any mismatch throws a 503 CadUnifiedException.
  /// </summary>
  private async Task<byte[]> DownloadResource(string path, string legacySuffix, string hash, long? size, int maximum, CancellationToken token, bool fileTransfer = false)
  {
    if (kx is null) return await Request(HttpMethod.Get, path + legacySuffix, null, null, maximum, token, fileTransfer).ConfigureAwait(false);
    var service = await Send<JsonElement>(HttpMethod.Get, "service", null, null, token).ConfigureAwait(false);
    if (!service.TryGetProperty("objectDownloadsV1", out var capability) || capability.ValueKind != JsonValueKind.True)
      throw new CadUnifiedException("OBJECT_DOWNLOADS_UNAVAILABLE", 503);
    if (!service.TryGetProperty("objectDownloadTransport", out var transport) || transport.ValueKind != JsonValueKind.String || transport.GetString() != "oss-v4-required-headers-v1" ||
      !service.TryGetProperty("objectDownloadHost", out var host) || host.ValueKind != JsonValueKind.String || host.GetString() != kx.ExpectedHost)
      throw new CadUnifiedException("OBJECT_DOWNLOAD_PROTOCOL_UNSUPPORTED", 503);
    // The purpose comes from the path prefix: "projects/" gives file, "drawings/" gives drawing
    // and "jobs/" gives artifact; anything else, such as "library/thumbnails/…", falls through to
    // thumbnail.
    var purpose = path.StartsWith("projects/", StringComparison.Ordinal) ? "file" : path.StartsWith("drawings/", StringComparison.Ordinal) ? "drawing" : path.StartsWith("jobs/", StringComparison.Ordinal) ? "artifact" : "thumbnail";
    // The downloader gets two callbacks. The first POSTs path plus "/download-ticket" through Send
    // on kr. The second only checks that a login token can still be obtained. legacySuffix and
    // fileTransfer play no part on this path.
    return await kx.DownloadAsync(
      cancellation => Send<CadOssTicket>(HttpMethod.Post, path + "/download-ticket", null, null, cancellation),
      async cancellation =>
      {
        cancellation.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(await ks(cancellation).ConfigureAwait(false))) throw new CadUnifiedException("LOGIN_REQUIRED", 401);
      },
      hash, size, maximum, token, purpose).ConfigureAwait(false);
  }

  /// <summary>
  /// Disposes the event response through Task.Run, so the await using in ObserveEventsAsync does
  /// not run Dispose on the iterator's own thread.
  /// </summary>
  private sealed class EventResponseLifetime(HttpResponseMessage response) : IAsyncDisposable
  {
    public ValueTask DisposeAsync() => new(Task.Run(response.Dispose));
  }

  public async Task<CadEventMarker> EventMarkerAsync(string kind, Guid resource, CancellationToken token)
  {
    var marker = await Send<CadEventMarker>(HttpMethod.Get, EventPath(kind, resource) + "?version=2", null, null, token).ConfigureAwait(false);
    // A usable marker has StreamId "kind/guid", a non-negative LatestSequence, NextSequence equal
    // to LatestSequence and no resync flag; its LatestSequence can then serve as the after value
    // for ObserveEventsAsync.
    if (marker.StreamId != $"{kind}/{resource:D}" || marker.LatestSequence < 0 || marker.NextSequence != marker.LatestSequence || marker.ResyncRequired) throw new InvalidDataException("EVENT_MARKER_INVALID");
    return marker;
  }

  /// <summary>
  /// Builds its own request on kr instead of going through Request, so kw, the rule headers and the
  /// Request deadline do not apply. The stream ends after six minutes overall, or after 45 seconds
  /// with no data, either of which surfaces as cancellation.
  /// </summary>
  public async IAsyncEnumerable<CadEventNotice> ObserveEventsAsync(string kind, Guid resource, long after, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(after);
    RequireTransportSecurity(kr);
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
    // The whole subscription is cut after six minutes whether or not events are arriving, so
    // callers must reconnect with the last sequence they saw.
    linked.CancelAfter(TimeSpan.FromMinutes(6));
    using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/cad/" + EventPath(kind, resource));
    var authorization = await ks(linked.Token).ConfigureAwait(false);
    if (string.IsNullOrWhiteSpace(authorization)) throw new CadUnifiedException("LOGIN_REQUIRED", 401);
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization);
    request.Headers.Accept.ParseAdd("text/event-stream");
    var streamId = $"{kind}/{resource:D}/";
    // The resume cursor has the same shape the server's ids must have, for example "job/<guid>/42"
    // when after is 42.
    request.Headers.Add("Last-Event-ID", streamId + after.ToString(System.Globalization.CultureInfo.InvariantCulture));
    // ResponseHeadersRead returns once headers arrive, so the body is read incrementally as a
    // stream.
    var response = await kr.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
    await using var responseLifetime = new EventResponseLifetime(response);
    if (!response.IsSuccessStatusCode) throw new CadUnifiedException(response.StatusCode == HttpStatusCode.Unauthorized ? "LOGIN_REQUIRED" : "EVENT_STREAM_UNAVAILABLE", (int)response.StatusCode);
    if (response.Content.Headers.ContentType?.MediaType != "text/event-stream") throw new InvalidDataException("EVENT_CONTENT_TYPE_INVALID");
    var responseStream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
    // The UTF8Encoding(false, true) decoder throws on invalid byte sequences instead of
    // substituting; leaveOpen is set because the response lifetime owns the stream.
    using var reader = new StreamReader(responseStream, new System.Text.UTF8Encoding(false, true), true, leaveOpen: true);
    var buffer = new char[2048];
    var line = new System.Text.StringBuilder();
    var data = new System.Text.StringBuilder();
    string? lastId = null; string? eventName = null;
    long lastSequence = after;
    var lineBytes = 0;
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
    while (true)
    {
      // CancelAfter on the same source re-arms the timer before every read, so the 45 seconds
      // measure idle time between chunks, not total time.
      timeout.CancelAfter(TimeSpan.FromSeconds(45));
      var count = await reader.ReadAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false);
      // A server close ends enumeration quietly, with no resync notice, so the caller decides
      // whether to reconnect.
      if (count == 0) yield break;
      for (var index = 0; index < count; index++)
      {
        var value = buffer[index];
        // lineBytes counts characters and resets only on a blank line, so the limit of 262,144
        // applies to a whole event frame, not to one line.
        if (++lineBytes > 262144) throw new InvalidDataException("EVENT_FRAME_LIMIT");
        if (value != '\n') { line.Append(value); continue; }
        // Trailing '\r' is stripped so CRLF and LF line endings parse the same.
        var text = line.ToString().TrimEnd('\r');
        line.Clear();
        // A blank line ends a frame; only "change" and "resync_required" frames are checked, and
        // all others (such as heartbeats) are discarded with their fields.
        if (text.Length == 0)
        {
          lineBytes = 0;
          if (eventName is "change" or "resync_required")
          {
            // The id must be this stream's prefix followed by digits only; NumberStyles.None
            // rejects signs and spaces, so "job/<guid>/43" yields 43 and "job/<guid>/-1" throws.
            if (lastId is null || !lastId.StartsWith(streamId, StringComparison.Ordinal) ||
              !long.TryParse(lastId.AsSpan(streamId.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var sequence))
              throw new InvalidDataException("EVENT_CURSOR_INVALID");
            using var document = JsonDocument.Parse(data.ToString());
            var fieldName = eventName == "change" ? "sequence" : "nextSequence";
            // The JSON payload must repeat the cursor number in "sequence" for change events or in
            // "nextSequence" for resync events.
            if (!document.RootElement.TryGetProperty(fieldName, out var property) || !property.TryGetInt64(out var semanticSequence) || semanticSequence != sequence) throw new InvalidDataException("EVENT_SEQUENCE_INVALID");
            // With lastSequence 42: a sequence of 43 yields a normal notice and advances to 43; 42
            // again is dropped as a duplicate; 41 or 45, or any resync event, yields a resync
            // notice and ends the stream.
            if (eventName == "resync_required" || sequence < lastSequence || sequence > lastSequence + 1)
            {
              yield return new CadEventNotice(sequence, true);
              yield break;
            }
            if (sequence > lastSequence)
            {
              lastSequence = sequence;
              yield return new CadEventNotice(sequence, false);
            }
          }
          // Per-frame state is reset after every blank line, so an id or event from one frame
          // never carries over to the next.
          lastId = null;
          eventName = null;
          data.Clear();
          continue;
        }
        // Lines starting with ':' are SSE comments, often used as keep-alives; they still reset
        // nothing but do count toward the frame limit.
        if (text.StartsWith(':')) continue;
        var separator = text.IndexOf(':');
        var field = separator < 0 ? text : text[..separator];
        var rest = separator < 0 ? "" : text[(separator + 1)..];
        // As in the SSE format, only a single space after the colon is removed; fields other than
        // id, event and data, such as retry, are ignored.
        if (rest.StartsWith(' ')) rest = rest[1..];
        if (field == "id") lastId = rest;
        else if (field == "event") eventName = rest;
        else if (field == "data")
        {
          // Multiple data lines in one frame are joined with '\n' before the JSON is parsed.
          if (data.Length > 0) data.Append('\n');
          data.Append(rest);
        }
      }
    }
  }

  /// <summary>
  /// Only "session", "job" and "project" map to event paths; any other kind throws
  /// ArgumentException before a request is made.
  /// </summary>
  private static string EventPath(string kind, Guid resource) => kind switch
  {
    "session" => $"sessions/{resource:D}/events",
    "job" => $"jobs/{resource:D}/events",
    "project" => $"projects/{resource:D}/events",
    _ => throw new ArgumentException("EVENT_STREAM_INVALID", nameof(kind))
  };

  /// <summary>
  /// Responses decoded here are capped at 1 MiB; a JSON null literal and malformed JSON both become
  /// RESPONSE_INVALID.
  /// </summary>
  private async Task<T> Send<T>(HttpMethod method, string path, object? body, Guid? command, CancellationToken token, bool fileTransfer = false)
  {
    var bytes = await Request(method, path, body, command, 1024 * 1024, token, fileTransfer).ConfigureAwait(false);
    try { return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("RESPONSE_INVALID"); }
    catch (JsonException e) { throw new InvalidDataException("RESPONSE_INVALID", e); }
  }

  /// <summary>
  /// The deadline is the transport's Timeout, or three minutes if that is infinite. If the deadline
  /// fires while the caller's token is still live, the cancellation is rethrown as
  /// CAD_RESPONSE_TIMEOUT with an inner TimeoutException; if the caller cancelled, the original
  /// exception propagates.
  /// </summary>
  private async Task<byte[]> Request(HttpMethod method, string path, object? body, Guid? command, int maximum, CancellationToken token, bool fileTransfer = false)
  {
    var transport = fileTransfer ? kt ?? kr : kr;
    RequireTransportSecurity(transport);
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
    deadline.CancelAfter(transport.Timeout == Timeout.InfiniteTimeSpan ? TimeSpan.FromMinutes(3) : transport.Timeout);
    try { return await RequestCore(transport, method, path, body, command, maximum, deadline.Token).ConfigureAwait(false); }
    catch (OperationCanceledException e) when (!token.IsCancellationRequested && deadline.IsCancellationRequested) { throw new TaskCanceledException("CAD_RESPONSE_TIMEOUT", new TimeoutException("CAD_RESPONSE_TIMEOUT", e), token); }
  }

  private async Task<byte[]> RequestCore(HttpClient transport, HttpMethod method, string path, object? body, Guid? command, int maximum, CancellationToken token)
  {
    // Without kw, the request is built once and sent; with kw, the factory is handed over so kw
    // controls when, and how often, requests are created.
    async Task<HttpResponseMessage> send(CancellationToken cancellation) => kw is null
      ? await transport.SendAsync(await CreateRequestAsync(cancellation).ConfigureAwait(false), cancellation).ConfigureAwait(false)
      : await kw(transport, CreateRequestAsync, cancellation).ConfigureAwait(false);
    async Task<HttpRequestMessage> CreateRequestAsync(CancellationToken cancellation)
    {
      // The token is fetched on each request build, and a blank token throws LOGIN_REQUIRED 401
      // before anything is sent.
      var authorization = await ks(cancellation).ConfigureAwait(false);
      if (string.IsNullOrWhiteSpace(authorization)) throw new CadUnifiedException("LOGIN_REQUIRED", 401);
      var request = new HttpRequestMessage(method, "api/v1/cad/" + path);
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization);
      if (ku) request.Headers.Add("X-Cad-Intent-Rules", "design-defaults-v1");
      if (ku) request.Headers.Add("X-Cad-Draft-Rules", "draft-first-v4.1");
      if (ku) request.Headers.Add("X-Cad-Feature-Plan", "feature-plan-v1");
      if (ku) request.Headers.Add("X-Cad-Python-Source", "cadquery_python_v1");
      if (command is { } value) request.Headers.Add("Idempotency-Key", value.ToString("D"));
      // Raw HttpContent, as used for uploads, is attached as is; any other non-null body is
      // serialized as JSON with the shared options.
      if (body is HttpContent content) request.Content = content;
      else if (body is not null) request.Content = JsonContent.Create(body, options: Json);
      return request;
    }
    using var response = await send(token).ConfigureAwait(false);
    // The body is read before the status is checked, so error payloads reach GatewayError; an
    // error body larger than maximum throws RESPONSE_LIMIT instead of CadUnifiedException.
    var content = await Read(response.Content, maximum, token).ConfigureAwait(false);
    var status = response.StatusCode;
    if (!response.IsSuccessStatusCode)
    {
      // 402 Payment Required uses the single-argument parse; every other failure passes whether
      // the status was 409 Conflict.
      var error = status == HttpStatusCode.PaymentRequired ? GatewayError.Unified(content) : GatewayError.Unified(content, status == HttpStatusCode.Conflict);
      throw new CadUnifiedException(error.Code, (int)status, error.RetryAfter, error.Retryable, error.Uncertain, error.Billed,
        error.ExpectedCeilingVersion, error.ResponseCeilingVersion, error.CatalogVersion, error.ModelQuota);
    }
    return content;
  }

  private void RequireTransportSecurity(HttpClient transport)
  {
    var local = kv && kr.BaseAddress is { } address && address.IsLoopback && address.Port == 5098 && address.Scheme == Uri.UriSchemeHttp;
    // Throws HTTPS_REQUIRED when kr has no BaseAddress, when its scheme is not https outside the
    // local case, or when the chosen transport's BaseAddress differs from kr's.
    if (kr.BaseAddress is null || (!local && kr.BaseAddress.Scheme != Uri.UriSchemeHttps) || transport.BaseAddress != kr.BaseAddress)
      throw new InvalidOperationException("HTTPS_REQUIRED");
  }

  private static async Task<byte[]> Read(HttpContent content, int maximum, CancellationToken token)
  {
    // A declared Content-Length over maximum fails before reading; when the header is absent the
    // lifted comparison is false and only the streaming check applies.
    var declared = content.Headers.ContentLength;
    if (declared > maximum) throw new InvalidDataException("RESPONSE_LIMIT");
    await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
    using var result = new MemoryStream();
    var buffer = new byte[8192];
    int count;
    while ((count = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
    {
      // Counting while streaming also covers chunked or mis-declared bodies: with maximum 4,096,
      // the read that would push the total past 4,096 bytes throws before it is written.
      if (result.Length + count > maximum) throw new InvalidDataException("RESPONSE_LIMIT");
      await result.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
    }
    return result.ToArray();
  }
}
