/*
 * Acts as the desktop update client's signed channel to the PDS service. It enrolls the device
 * identity once per instance, then uses it to request download tickets, queue and flush audit
 * events, and bind an anonymous user. Each call is a JSON POST resolved against the service root.
 * The identity store signs the method, path and body, and the request carries client-id,
 * timestamp, nonce and signature headers. Enrollment is cached behind a per-instance gate, while
 * audit reporting is serialized process-wide by a static gate. Non-success responses become
 * SoftwareClientRejectedException with the status code and server message.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// 面向 PDS 客户端身份、请求签名、下载票据、审计和匿名用户绑定的客户端。
/// </summary>
public sealed class SoftwareClientTelemetry : ISoftwareClientTelemetry, ISoftwareDownloadTicketProvider
{
    private readonly HttpClient _httpClient;
    private readonly SoftwareClientIdentityStore _identityStore;
    private readonly Uri _serviceRoot;
    private readonly SoftwareClientContext _context;
    /// <summary>
    /// Static, so all instances in the process take turns on the audit folders and never count,
    /// write or delete the same queue files at once.
    /// </summary>
    private static readonly SemaphoreSlim ReportGate = new(1);
    private readonly SemaphoreSlim _enrollmentGate = new(1, 1);
    /// <summary>
    /// Assigned only by the enrollment POST and cleared nowhere in this class, so the status and
    /// channel list it holds apply for the life of the instance.
    /// </summary>
    private SoftwareClientEnrollmentResult? _enrollment;

    public SoftwareClientTelemetry(
        HttpClient httpClient,
        SoftwareClientIdentityStore identityStore,
        Uri serviceRoot,
        SoftwareClientContext context)
    {
        _httpClient = httpClient; _identityStore = identityStore; _serviceRoot = serviceRoot; _context = context;
    }

    /// <summary>
    /// Enrollment comes first, so a disabled device or a channel outside AllowedChannels fails with
    /// 403 before any ticket request is sent.
    /// </summary>
    public async Task<SoftwareDownloadTicket> RequestDownloadTicketAsync(
        string componentId, string sha256, string channel, long releaseSequence, CancellationToken token)
    {
        await EnsureEnrolledAsync(channel, token).ConfigureAwait(false);
        var (ticket, serverDate) =
            await SendSignedJsonWithDateAsync<object, SoftwareDownloadTicket>(
                "api/software/v2/download-ticket",
                new { componentId, sha256, channel, releaseSequence }, null, token)
                .ConfigureAwait(false);
        // Example: a server Date of 12:00:05 received at 12:00:00 gives ClockOffset +5 s; the
        // receive time is read after the body is parsed, so that delay is included.
        return WithClockOffset(ticket, serverDate, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Same flow as the overload above, except downloadSessionId is added to the signed body.
    /// </summary>
    public async Task<SoftwareDownloadTicket> RequestDownloadTicketAsync(
        string componentId, string sha256, string channel,
        long releaseSequence, Guid downloadSessionId, CancellationToken token)
    {
        await EnsureEnrolledAsync(channel, token).ConfigureAwait(false);
        var (ticket, serverDate) =
            await SendSignedJsonWithDateAsync<object, SoftwareDownloadTicket>(
                "api/software/v2/download-ticket",
                new { componentId, sha256, channel, releaseSequence, downloadSessionId },
                null, token).ConfigureAwait(false);
        return WithClockOffset(ticket, serverDate, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// 用响应 Date 头给出的服务端时刻减去收到响应的时刻，作为票据的时钟偏移；
    /// 没有 Date 头时原样返回票据。
    /// </summary>
    internal static SoftwareDownloadTicket WithClockOffset(
        SoftwareDownloadTicket ticket, DateTimeOffset? serverDate, DateTimeOffset receivedAt)
        => serverDate is { } server
            ? ticket with { ClockOffset = server - receivedAt }
            : ticket;

    /// <summary>注册一次或返回内存中的本设备身份（串行防止并发重复注册）。</summary>
    public async Task<SoftwareClientEnrollmentResult> EnsureEnrolledAsync(
        string? channel = null, CancellationToken cancellationToken = default)
    {
        // Fast path that skips the gate; the channel is still checked because callers ask for
        // different channels against the same cached result.
        if (_enrollment is not null)
        {
            EnsureChannelAllowed(_enrollment, channel);
            return _enrollment;
        }

        await _enrollmentGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, so a caller that waited while another enrolled finds
            // the result set and sends no second POST.
            if (_enrollment is null)
            {
                var identity = await _identityStore
                    .GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
                // Each attempt gets a fresh RequestId, while ClientId and the public key come from
                // the stored identity.
                var request = new SoftwareClientEnrollmentRequest(
                    Guid.NewGuid(), identity.ClientId, "brinelor-desktop",
                    "windows", "x64", identity.PublicKeySpkiBase64,
                    Environment.MachineName, RuntimeInformation.OSDescription,
                    _context.ManagerVersion, _context.AppVersion,
                    CultureInfo.CurrentUICulture.Name);
                _enrollment = await SendSignedJsonAsync<
                        SoftwareClientEnrollmentRequest, SoftwareClientEnrollmentResult>(
                        "api/software/v1/clients/enroll", request, null, cancellationToken)
                    .ConfigureAwait(false);
            }
            // Also runs on a fresh result, so a device enrolled as inactive is rejected on its
            // first call.
            EnsureChannelAllowed(_enrollment, channel);
            return _enrollment;
        }
        finally { _enrollmentGate.Release(); }
    }

    private sealed record SoftwareClientEnrollmentRequest(
        Guid RequestId, Guid ClientId, string ProductId, string Platform, string Architecture,
        string PublicKeySpkiBase64, string DeviceName, string OperatingSystem,
        string ManagerVersion, string AppVersion, string Locale);
    private sealed record SoftwareClientEventRequest(
        Guid EventId, string EventType, DateTimeOffset OccurredAtUtc, string? Channel,
        long? ReleaseSequence, string? ComponentId, string? ComponentVersion, string? RequestPath,
        long? BytesTransferred, string? Result, string? ErrorCode, JsonElement? Detail,
        string ManagerVersion, string AppVersion);

    /// <summary>
    /// 持久化后投递审计事件。目录上限为 1000 条；身份注册可达后每次最多补发 50 条，
    /// 跳过超过 16 KiB 的文件，超过 7 天的事件直接删除。
    /// </summary>
    public async Task ReportAsync(
        SoftwareClientEventData data, CancellationToken cancellationToken = default)
    {
        var identity = await _identityStore.GetOrCreateAsync(cancellationToken)
            .ConfigureAwait(false);
        var request = new SoftwareClientEventRequest(
            Guid.NewGuid(), data.EventType, DateTimeOffset.UtcNow, data.Channel,
            data.ReleaseSequence, data.ComponentId, data.ComponentVersion, data.RequestPath,
            data.BytesTransferred, data.Result, data.ErrorCode,
            data.Detail is null
                ? null
                : JsonSerializer.SerializeToElement(data.Detail, UpdateJson.Options),
            _context.ManagerVersion, _context.AppVersion);
        await ReportGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var folder = Path.Combine(_identityStore.AuditDirectory,
                identity.ClientId.ToString("N"));
            Directory.CreateDirectory(folder);
            // Take(1000) stops counting at the cap; at 1000 or more queued files the new event is
            // dropped, but the flush below still runs.
            long pendingCount = Directory.EnumerateFiles(folder, "*.json").Take(1000).Count();
            if (pendingCount < 1000)
            {
                var path = Path.Combine(folder, request.EventId.ToString("N") + ".json");
                // Writing under a .incoming name keeps the *.json enumeration from seeing a
                // half-written event; the Move publishes it only once it is complete.
                await File.WriteAllBytesAsync(path + ".incoming",
                    JsonSerializer.SerializeToUtf8Bytes(request, UpdateJson.Options),
                    cancellationToken);
                File.Move(path + ".incoming", path);
            }

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One 3-second budget covers enrollment and the whole flush; a slow or unreachable
            // service ends the call with an exception while the queued files stay on disk.
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            // 只有身份接口本次可达时才能删除本地副本。
            await EnsureEnrolledAsync(data.Channel, deadline.Token).ConfigureAwait(false);
            // Files over 16 KiB are filtered out and are neither sent nor deleted here. The rest
            // go oldest first, at most 50 per call, so 120 queued events take three reports to
            // drain.
            foreach (var path in Directory.EnumerateFiles(folder, "*.json")
                .Where(p => new FileInfo(p).Length <= 16 * 1024)
                .OrderBy(File.GetCreationTimeUtc).Take(50))
            {
                // The size is checked again just before reading, so a file that grew after
                // ordering is skipped.
                if (new FileInfo(path).Length > 16 * 1024) continue;
                var pending = JsonSerializer.Deserialize<SoftwareClientEventRequest>(
                    await File.ReadAllBytesAsync(path, deadline.Token), UpdateJson.Options);
                if (pending is null) continue;
                // Expired events are deleted unsent: one from eight days ago is older than now
                // minus seven days and is removed without a network call.
                if (pending.OccurredAtUtc < DateTimeOffset.UtcNow.AddDays(-7)) { File.Delete(path); continue; }
                await SendSignedJsonAsync("api/software/v1/clients/events", pending, null, deadline.Token)
                    .ConfigureAwait(false);
                // A file is deleted only after its POST succeeds; a rejected or timed-out send
                // throws out of the loop and leaves this and all later files queued.
                File.Delete(path);
            }
        }
        finally { ReportGate.Release(); }
    }

    /// <summary>只绑定匿名 DOOR UID；绝不提交手机号等可识别账号字段。</summary>
    private sealed record SoftwareClientUserBindingRequest(Guid EventId, string Region);

    public async Task BindDoorUserAsync(
        string region, string accessToken, CancellationToken cancellationToken = default)
    {
        // The token goes out as a Bearer header in addition to the device signature.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        await EnsureEnrolledAsync(null, cancellationToken).ConfigureAwait(false);
        // Invariant lower-casing keeps the region identical under any UI culture; only the event
        // ID and the region go in the body.
        var request = new SoftwareClientUserBindingRequest(Guid.NewGuid(), region.ToLowerInvariant());
        await SendSignedJsonAsync(
            "api/software/v1/clients/bind-user", request, accessToken, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<TResponse> SendSignedJsonAsync<TRequest, TResponse>(
        string relativePath, TRequest body, string? bearerToken,
        CancellationToken cancellationToken)
    {
        var (result, _) = await SendSignedJsonWithDateAsync<TRequest, TResponse>(
            relativePath, body, bearerToken, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// 与 <see cref="SendSignedJsonAsync{TRequest,TResponse}"/> 相同，但连同 Date 响应头一起
    /// 返回，供票据的 ClockOffset 使用。
    /// </summary>
    private async Task<(TResponse Value, DateTimeOffset? ServerDate)>
        SendSignedJsonWithDateAsync<TRequest, TResponse>(
            string relativePath, TRequest body, string? bearerToken,
            CancellationToken cancellationToken)
    {
        // The body is serialized once, and these same bytes are both signed and sent.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, UpdateJson.Options);
        var endpoint = ResolveEndpoint(relativePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new ByteArrayContent(bytes)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (!string.IsNullOrEmpty(bearerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        await AddSignedHeadersAsync(request, bytes, cancellationToken).ConfigureAwait(false);
        // ResponseHeadersRead returns when the headers arrive; the body is read explicitly below.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            throw new SoftwareClientRejectedException((int)response.StatusCode, message);
        }

        var payload = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // A body must be between 1 byte and 64 KiB, checked after it has been read fully into
        // memory.
        if (payload.Length == 0 || payload.Length > 64 * 1024)
            throw new InvalidDataException("PDS 客户端身份响应为空或过大。");
        var value = JsonSerializer.Deserialize<TResponse>(payload, UpdateJson.Options)
                    ?? throw new InvalidDataException("PDS 客户端身份响应为空。");
        return (value, response.Headers.Date);
    }
    /// <summary>
    /// Used where the success body is not needed; only the status code is checked.
    /// </summary>
    private async Task SendSignedJsonAsync<TRequest>(
        string relativePath, TRequest body, string? bearerToken,
        CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, UpdateJson.Options);
        var endpoint = ResolveEndpoint(relativePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new ByteArrayContent(bytes)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (!string.IsNullOrEmpty(bearerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        await AddSignedHeadersAsync(request, bytes, cancellationToken).ConfigureAwait(false);
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            throw new SoftwareClientRejectedException((int)response.StatusCode, message);
        }
    }

    private async Task AddSignedHeadersAsync(HttpRequestMessage request, byte[] body,
        CancellationToken cancellationToken)
    {
        // The signature covers the method, path with query and body bytes; the host is not part of
        // it.
        var signed = await _identityStore.SignAsync(
                request.Method.Method, request.RequestUri!.PathAndQuery, body, cancellationToken)
            .ConfigureAwait(false);
        request.Headers.TryAddWithoutValidation("X-Polo-Client-Id", signed.ClientId.ToString("D"));
        request.Headers.TryAddWithoutValidation("X-Polo-Timestamp",
            signed.Timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-Polo-Nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("X-Polo-Signature", signed.SignatureBase64);
        request.Headers.TryAddWithoutValidation("User-Agent",
            $"Brinelor-UpdateClient/{_context.ManagerVersion} (Windows; x64)");
    }

    private Uri ResolveEndpoint(string relativePath)
    {
        var endpoint = new Uri(_serviceRoot, relativePath);
        // Loopback addresses skip both checks, so local tests may use plain HTTP and any host;
        // anything else must use HTTPS.
        if (endpoint.Scheme != Uri.UriSchemeHttps && !endpoint.IsLoopback)
            throw new InvalidOperationException("客户端身份接口只允许 HTTPS 或本机测试地址。");
        // Only the host is compared, not the port; a relative path cannot change the host, so this
        // trips only on an absolute URI string.
        if (!endpoint.IsLoopback &&
            !string.Equals(endpoint.Host, _serviceRoot.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("客户端身份接口越过更新服务同源边界。");
        return endpoint;
    }

    private static void EnsureChannelAllowed(SoftwareClientEnrollmentResult enrollment, string? channel)
    {
        // Status must be exactly Active with ordinal comparison; any other value rejects every
        // channel, including a null channel.
        if (!string.Equals(enrollment.Status, "Active", StringComparison.Ordinal))
            throw new SoftwareClientRejectedException(403, "安装设备已被禁用。");
        // Channel names compare case-sensitively, so "Beta" is refused if the list holds "beta".
        if (channel is not null && !enrollment.AllowedChannels.Contains(channel, StringComparer.Ordinal))
            throw new SoftwareClientRejectedException(403, $"安装设备不允许访问 {channel} 通道。");
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (bytes.Length == 0 || bytes.Length > 64 * 1024)
            return $"PDS 拒绝客户端请求：HTTP {(int)response.StatusCode}";
        try
        {
            using var document = JsonDocument.Parse(bytes);
            // The server's message is used only when it is a JSON string; a missing field, another
            // value kind or malformed JSON falls through to the generic text.
            if (document.RootElement.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString() ?? $"HTTP {(int)response.StatusCode}";
            }
        }
        catch (JsonException) { }
        return $"PDS 拒绝客户端请求：HTTP {(int)response.StatusCode}";
    }
}
