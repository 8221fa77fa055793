/*
 * Sends authenticated HTTP requests to the modeling service for three route families: v1
 * conversation, quota and native-turn calls; v2 assisted jobs; and v2.1 design sessions and
 * enhanced jobs. Each family builds its request, attaches identity headers and a Bearer or Device
 * credential, and sends through a named factory client whose base address must equal the endpoint
 * fixed by the constructor. Device credentials are renewed under one gate so that concurrent
 * callers reuse a single registration. Capability reads are serialized so the cached response and
 * its ETag stay paired. Request and response bodies are size-capped, responses are read in bounded
 * chunks, and failed statuses become AiGatewayException, with codes taken from the body when it is
 * JSON.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

/// <summary>
/// 使用强类型 Contracts 与 AOT 安全的源生成 JSON，访问 TorviNia 建模服务。
/// 建模/连接/限额类错误向应用层明确抛出；手工几何路径不会调用本类。
/// </summary>
public sealed class HttpAiModelingGateway : IAiModelingGateway, IAiAssistedJobGateway, IDisposable, ICadDesignGateway, ICadEnhancedGateway
{
    /// <summary>
    /// Name of the factory client that every send path uses. Its BaseAddress is read in the
    /// constructor and compared again before each send.
    /// </summary>
    public const string HttpClientName = "TorviNia.AiModeling";
    /// <summary>
    /// 256 KiB (262144 bytes). Caps v1 response and error bodies, and is also the request-body cap
    /// for v1 JSON calls other than native turns.
    /// </summary>
    private const int MaximumResponseBytes = 256 * 1024;
    private readonly IHttpClientFactory _clientFactory;
    private readonly IAiClientIdentityProvider _identityProvider;
    /// <summary>
    /// Serializes GetCapabilitiesAsync so the cached capabilities and the ETag sent with the next
    /// If-None-Match are updated as a pair.
    /// </summary>
    private readonly SemaphoreSlim _capabilitiesGate = new(1, 1);
    /// <summary>
    /// Serializes device-credential registration in EnsureDeviceCredentialAsync. Waiters re-read
    /// the identity after entering, so they reuse a credential that another caller has just saved.
    /// </summary>
    private readonly SemaphoreSlim _deviceCredentialGate = new(1, 1);
    /// <summary>
    /// Last successful capabilities body, returned on a 304 reply. It is null until the first
    /// success.
    /// </summary>
    private AiCapabilitiesResponse? _cachedCapabilities;
    /// <summary>
    /// ETag text of the response that produced _cachedCapabilities. It is null if that response had
    /// none, and then the next request sends no If-None-Match.
    /// </summary>
    private string? _capabilitiesEtag;
    /// <summary>
    /// Base address accepted by the constructor. Each send compares the factory client's current
    /// BaseAddress with it and refuses to send if they differ.
    /// </summary>
    private readonly Uri _endpoint;

    public HttpAiModelingGateway(
        IHttpClientFactory clientFactory,
        IAiClientIdentityProvider identityProvider,
        bool allowLocalDevelopment = false)
    {
        _clientFactory = clientFactory;
        _identityProvider = identityProvider;
        // A client is created only to read its BaseAddress and is disposed at once. Requests later
        // use fresh clients.
        using var client = _clientFactory.CreateClient(HttpClientName);
        var endpoint = client.BaseAddress;
        // 令牌绝不允许经过明文；仅受控开发可显式退回 loopback 或模拟器宿主的 HTTP。
        if (endpoint is null ||
            (endpoint.Scheme != Uri.UriSchemeHttps &&
             !(allowLocalDevelopment &&
               endpoint.Scheme == Uri.UriSchemeHttp &&
               (endpoint.IsLoopback || endpoint.Host == "10.0.2.2"))))
        {
            // Reached when the base address is null, when the scheme is not HTTPS in normal use,
            // or, with allowLocalDevelopment, when it is HTTP to a host that is neither loopback
            // nor 10.0.2.2.
            throw new InvalidOperationException("AI 网关只允许 HTTPS Base URL。");
        }

        _endpoint = endpoint;
    }

    /// <summary>
    /// Conditional GET for capabilities, held under _capabilitiesGate. The stored ETag goes out as
    /// If-None-Match. A 304 returns the cached object, and any other success replaces both the
    /// cache and the ETag.
    /// </summary>
    public async Task<AiCapabilitiesResponse> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        await _capabilitiesGate.WaitAsync(cancellationToken);
        try
        {
            using var response = await SendRequestAsync(HttpMethod.Get, "v1/ai/capabilities", null, null, cancellationToken, _capabilitiesEtag);
            // A 304 does not count as success. If it arrives while nothing is cached, it falls
            // through and CreateExceptionAsync turns it into an exception.
            if (response.StatusCode == HttpStatusCode.NotModified && _cachedCapabilities is not null)
            {
                return _cachedCapabilities;
            }
            if (!response.IsSuccessStatusCode)
            {
                throw await CreateExceptionAsync(response, cancellationToken);
            }
            var capabilities = await DeserializeAsync(
                response,
                AiContractsJsonContext.Default.AiCapabilitiesResponse,
                cancellationToken);
            _cachedCapabilities = capabilities;
            // Stored as header text. SendRequestAsync parses it back with
            // EntityTagHeaderValue.TryParse, and text that fails to parse is simply not sent.
            _capabilitiesEtag = response.Headers.ETag?.ToString();
            return capabilities;
        }
        finally
        {
            // Released in finally so a failed or cancelled request does not leave later capability
            // reads blocked.
            _capabilitiesGate.Release();
        }
    }

    /// <summary>
    /// The three GET calls that follow carry no idempotency key or body. They share SendAsync's
    /// status check and its 262144-byte response cap.
    /// </summary>
    public Task<AiAccessResponse> GetAccessAsync(CancellationToken cancellationToken) => SendAsync(
        HttpMethod.Get,
        "v1/ai/access",
        null,
        null,
        AiContractsJsonContext.Default.AiAccessResponse,
        cancellationToken);

    public Task<AiQuotaResponse> GetQuotaAsync(CancellationToken cancellationToken) => SendAsync(
        HttpMethod.Get,
        "v1/ai/quota",
        null,
        null,
        AiContractsJsonContext.Default.AiQuotaResponse,
        cancellationToken);

    public Task<CadNativeInferenceServiceInfo> GetNativeServiceAsync(CancellationToken cancellationToken) => SendAsync(
        HttpMethod.Get,
        "v1/ai/native/service",
        null,
        null,
        AiContractsJsonContext.Default.CadNativeInferenceServiceInfo,
        cancellationToken);

    /// <summary>
    /// Posts one native model turn with requestId as its Idempotency-Key, then checks that the
    /// reply belongs to this turn before returning it.
    /// </summary>
    public async Task<CadNativeInferenceResponse> CompleteNativeTurnAsync(
        Guid conversationId,
        Guid requestId,
        CadNativeInferenceRequest request,
        CancellationToken cancellationToken)
    {
        // Checked before the identity provider is called, so an invalid turn costs no network
        // request and no credential renewal.
        if (conversationId == Guid.Empty || requestId == Guid.Empty)
        {
            throw new AiGatewayException("AI_REQUEST_INVALID", "原生轮次身份不能为空。");
        }
        // The body is a CadNativeInferenceRequest, so SendRequestAsync allows it up to 2 MiB, and
        // DeserializeAsync allows a 2 MiB reply for this response type.
        var response = await SendAsync(
            HttpMethod.Post,
            $"v1/ai/conversations/{conversationId:D}/native-turns",
            requestId,
            request,
            AiContractsJsonContext.Default.CadNativeInferenceResponse,
            cancellationToken);
        // The reply must echo both ids and the request's ModelSnapshot, and it must carry Quota.
        // Reply, Calls and non-negative token counts are demanded only when ErrorCode is null, so
        // an error reply without a Reply still passes.
        if (response.RequestId != requestId ||
            response.ConversationId != conversationId ||
            response.ModelSnapshot != request.ModelSnapshot ||
            response.Quota is null ||
            (response.ErrorCode is null &&
             (response.Reply is null ||
              response.Reply.Calls is null ||
              response.Reply.InputTokens is < 0 ||
              response.Reply.OutputTokens is < 0)))
        {
            throw new AiGatewayException("AI_RESPONSE_INVALID", "原生轮次回执身份或用量无效。");
        }
        return response;
    }

    /// <summary>
    /// Creation, message submission and deletion each send the caller's Guid as the Idempotency-Key
    /// header. The conversation id goes into the route in the hyphenated D format.
    /// </summary>
    public Task<CreateConversationResponse> CreateConversationAsync(
        Guid idempotencyKey,
        CreateConversationRequest request,
        CancellationToken cancellationToken) => SendAsync(
        HttpMethod.Post,
        "v1/ai/conversations",
        idempotencyKey,
        request,
        AiContractsJsonContext.Default.CreateConversationResponse,
        cancellationToken);

    public Task<SubmitModelingMessageResponse> SubmitMessageAsync(
        Guid conversationId,
        Guid requestId,
        SubmitModelingMessageRequest request,
        CancellationToken cancellationToken) => SendAsync(
        HttpMethod.Post,
        $"v1/ai/conversations/{conversationId:D}/messages",
        requestId,
        request,
        AiContractsJsonContext.Default.SubmitModelingMessageResponse,
        cancellationToken);

    public Task<ConversationDeletionResponse> DeleteConversationAsync(
        Guid conversationId,
        Guid idempotencyKey,
        CancellationToken cancellationToken) => SendAsync(
        HttpMethod.Delete,
        $"v1/ai/conversations/{conversationId:D}",
        idempotencyKey,
        null,
        AiContractsJsonContext.Default.ConversationDeletionResponse,
        cancellationToken);

    /// <summary>
    /// Uses the event's own EventId as the Idempotency-Key. Only the status is checked: a success
    /// body is neither read nor validated before the response is disposed.
    /// </summary>
    public async Task RecordEventAsync(Guid planId, PlanEventRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendRequestAsync(
            HttpMethod.Post,
            $"v1/ai/plans/{planId:D}/events",
            request.EventId,
            request,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// Shared path for typed v1 calls. It sends, turns any non-2xx status into an exception, and
    /// otherwise deserializes inside the response's using scope, because the body is streamed after
    /// the headers arrive.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        Guid? idempotencyKey,
        object? body,
        JsonTypeInfo<T> responseType,
        CancellationToken cancellationToken)
    {
        using var response = await SendRequestAsync(method, path, idempotencyKey, body, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }
        return await DeserializeAsync(response, responseType, cancellationToken);
    }

    /// <summary>
    /// Builds and sends one request for the v1 and v2 routes. It renews the device credential when
    /// needed, adds identity and version headers, picks the Authorization scheme, attaches the body
    /// and sends with headers-first completion. The caller owns the returned response and must
    /// dispose it.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestAsync(
        HttpMethod method,
        string path,
        Guid? idempotencyKey,
        object? body,
        CancellationToken cancellationToken,
        string? ifNoneMatch = null)
    {
        using var request = new HttpRequestMessage(method, path);
        var identity = await _identityProvider.GetIdentityAsync(cancellationToken);
        // Renewal is tried only when there is no bearer token, the identity uses device
        // credentials, and the stored credential is absent, has no expiry, or expires within one
        // hour. For example, a credential expiring 30 minutes from now is renewed first.
        if (string.IsNullOrWhiteSpace(identity.BearerToken) &&
            identity.UsesDeviceCredential &&
            (string.IsNullOrWhiteSpace(identity.DeviceCredential) ||
             identity.DeviceCredentialExpiresAtUtc is null ||
             identity.DeviceCredentialExpiresAtUtc <= DateTimeOffset.UtcNow.AddHours(1)))
        {
            identity = await EnsureDeviceCredentialAsync(identity, cancellationToken);
        }

        request.Headers.TryAddWithoutValidation("X-TorviNia-Client", identity.ClientId);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Installation-Id", identity.InstallationId);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Platform", identity.Platform);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Manufacturer", identity.Manufacturer);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Device-Model", identity.DeviceModel);
        // Only mutating calls pass a key, and it is sent in the hyphenated D format.
        if (idempotencyKey is not null)
        {
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey.Value.ToString("D"));
        }
        request.Headers.TryAddWithoutValidation("X-Client-Version", identity.AppVersion);
        request.Headers.TryAddWithoutValidation("X-Capability-Version", "torvinia-ai-v3");
        // A bearer token takes precedence over a device credential. With neither, the request goes
        // out without an Authorization header.
        if (!string.IsNullOrWhiteSpace(identity.BearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", identity.BearerToken);
        }
        else if (!string.IsNullOrWhiteSpace(identity.DeviceCredential))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Device", identity.DeviceCredential);
        }
        // Only GetCapabilitiesAsync passes a value here. An ETag that fails to parse is dropped
        // rather than failing the request.
        if (!string.IsNullOrWhiteSpace(ifNoneMatch) &&
            EntityTagHeaderValue.TryParse(ifNoneMatch, out var matched))
        {
            request.Headers.IfNoneMatch.Add(matched);
        }
        // Image uploads skip JSON serialization and the body limits that follow.
        // UploadJobImageAsync checks its own 1 MiB cap before reaching here. The binding headers
        // use Add, which validates header values, unlike the identity headers.
        if (body is AssistedUpload upload)
        {
            request.Content = new ByteArrayContent(upload.Content);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            request.Headers.Add("X-Cad-Workspace", upload.Binding.LocalWorkspaceId);
            request.Headers.Add("X-Cad-Session", upload.Binding.ExecutionSessionId);
            request.Headers.Add("X-Cad-Lease-Epoch", upload.Binding.LeaseEpoch.ToString(CultureInfo.InvariantCulture));
        }
        else if (body is not null)
        {
            // 传输 UTF-8 字节而不是 JsonContent 字符串，正文上限按字节长度检查。
            var bytes = path.StartsWith("v2/cad-ai/", StringComparison.Ordinal)
                ? CadCanonicalJson.Write(body)
                : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), AiContractsJsonContext.Default);
            // 原生模型轮次与 v2 请求允许 2 MiB 正文；其它非上传请求维持较小上限。
            var bodyLimit = body is CadNativeInferenceRequest || path.StartsWith("v2/cad-ai/", StringComparison.Ordinal)
                ? 2 * 1024 * 1024 : MaximumResponseBytes;
            // Bodies on v2/cad-ai/ paths are written with CadCanonicalJson, and other bodies are
            // serialized by their runtime type through the source-generated context. The limit is
            // 2 MiB for native turns and any v2 path, and 262144 bytes otherwise, so a 300 KiB v1
            // message body is rejected before sending.
            if (bytes.Length > bodyLimit)
            {
                throw new AiGatewayException("AI_REQUEST_TOO_LARGE", "AI 请求超过当前接口的正文上限。");
            }
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        try
        {
            // A new client is created per send. Its BaseAddress is compared with the fixed
            // endpoint, so a changed configuration stops authenticated requests instead of
            // redirecting them. This InvalidOperationException is not caught below and reaches the
            // caller as thrown.
            var client = _clientFactory.CreateClient(HttpClientName);
            if (client.BaseAddress != _endpoint)
            {
                // 安全端点在构造期冻结；若配置刷新改变传输端点，拒绝继续发送认证请求。
                throw new InvalidOperationException("AI 端点在请求期间发生变化，请重新建立网关。");
            }
            // ResponseHeadersRead returns as soon as the headers arrive, leaving the body to be
            // streamed by the readers, which apply their size caps.
            return await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation the caller did not request, such as the HttpClient timeout, is reported
            // as AI_MODEL_UNAVAILABLE. Cancellation by the caller propagates unchanged.
            throw new AiGatewayException("AI_MODEL_UNAVAILABLE", "AI 服务请求超时。");
        }
        catch (HttpRequestException exception)
        {
            // Connection-level failures become AI_OFFLINE, with the original exception kept as the
            // inner exception.
            throw new AiGatewayException("AI_OFFLINE", "无法连接 AI 服务，手工建模仍可继续使用。", exception: exception);
        }
    }

    /// <summary>
    /// Returns an identity with a usable credential, registering a device credential when needed.
    /// SendRequestAsync checks expiry before calling and SendEnhancedAsync does not, so the checks
    /// here repeat that test under the gate.
    /// </summary>
    private async Task<AiClientIdentity> EnsureDeviceCredentialAsync(
        AiClientIdentity identity,
        CancellationToken cancellationToken)
    {
        // 注册串行进行；并发请求必须复用最新设备凭证，避免互相覆盖安全存储。
        await _deviceCredentialGate.WaitAsync(cancellationToken);
        try
        {
            // Re-read after entering the gate. A caller that waited here sees a credential saved
            // by the previous holder and returns without registering again.
            identity = await _identityProvider.GetIdentityAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(identity.BearerToken))
            {
                return identity;
            }
            // Uses the same one-hour margin as SendRequestAsync: a credential with more than an
            // hour left is kept.
            if (!string.IsNullOrWhiteSpace(identity.DeviceCredential) &&
                identity.DeviceCredentialExpiresAtUtc is not null &&
                identity.DeviceCredentialExpiresAtUtc > DateTimeOffset.UtcNow.AddHours(1))
            {
                return identity;
            }
            // With no bearer token and no device-credential mode there is nothing to register, so
            // the user has to sign in.
            if (!identity.UsesDeviceCredential)
            {
                throw new AiGatewayException("AI_AUTH_REQUIRED", "请先登录账号后再使用 AI 建模。");
            }

            // The registration request has no body. Identity headers describe the installation,
            // and any existing credential, even an expired one, is sent as Device authorization.
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/ai/device-credentials");
            AddIdentityHeaders(request, identity);
            if (!string.IsNullOrWhiteSpace(identity.DeviceCredential))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Device", identity.DeviceCredential);
            }
            // Sent directly rather than through SendRequestAsync, which under the same conditions
            // would call back into this method while the gate is held. The same endpoint check
            // applies.
            var registrationClient = _clientFactory.CreateClient(HttpClientName);
            if (registrationClient.BaseAddress != _endpoint)
            {
                throw new InvalidOperationException("AI 端点在请求期间发生变化，请重新建立网关。");
            }
            using var response = await registrationClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw await CreateExceptionAsync(response, cancellationToken);
            }
            var issued = await DeserializeAsync(
                response,
                AiContractsJsonContext.Default.AiDeviceCredentialResponse,
                cancellationToken);
            // Persisted through the identity provider before the gate is released. The returned
            // copy carries the new credential for this request without needing another read.
            await _identityProvider.SaveDeviceCredentialAsync(
                issued.Credential,
                issued.ExpiresAtUtc,
                cancellationToken);
            return identity with
            {
                DeviceCredential = issued.Credential,
                DeviceCredentialExpiresAtUtc = issued.ExpiresAtUtc
            };
        }
        finally
        {
            _deviceCredentialGate.Release();
        }
    }

    /// <summary>
    /// Adds the same identity and version headers as SendRequestAsync, minus Idempotency-Key. Used
    /// by registration and by the v2.1 enhanced routes.
    /// </summary>
    private static void AddIdentityHeaders(HttpRequestMessage request, AiClientIdentity identity)
    {
        request.Headers.TryAddWithoutValidation("X-TorviNia-Client", identity.ClientId);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Installation-Id", identity.InstallationId);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Platform", identity.Platform);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Manufacturer", identity.Manufacturer);
        request.Headers.TryAddWithoutValidation("X-TorviNia-Device-Model", identity.DeviceModel);
        request.Headers.TryAddWithoutValidation("X-Client-Version", identity.AppVersion);
        request.Headers.TryAddWithoutValidation("X-Capability-Version", "torvinia-ai-v3");
    }

    /// <summary>
    /// Typed v1 reader. It checks the media type, reads at most 2 MiB for
    /// CadNativeInferenceResponse or 262144 bytes for other types, and deserializes with the
    /// source-generated metadata.
    /// </summary>
    private static async Task<T> DeserializeAsync<T>(
        HttpResponseMessage response,
        JsonTypeInfo<T> responseType,
        CancellationToken cancellationToken)
    {
        EnsureJson(response);
        const int enhancedLimit = 2 * 1024 * 1024;
        var bytes = await ReadBoundedAsync(
            response,
            cancellationToken,
            typeof(T) == typeof(CadNativeInferenceResponse) ? enhancedLimit : MaximumResponseBytes);
        try
        {
            // 直接从 UTF-8 字节反序列化，不把响应复制进托管 string。
            var decoded = JsonSerializer.Deserialize(bytes, responseType);
            // A literal JSON null decodes to null and is rejected here. This AiGatewayException
            // does not match the catch filter below and passes through unchanged.
            return decoded ?? throw new AiGatewayException("AI_RESPONSE_INVALID", "AI 服务返回了空响应。");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // Malformed JSON, or a shape the metadata cannot handle, is reported with the HTTP
            // status attached.
            throw new AiGatewayException(
                "AI_RESPONSE_INVALID",
                "AI 服务返回的 JSON 契约无效。",
                response.StatusCode,
                exception: exception);
        }
    }

    /// <summary>
    /// Compares only the media type, so parameters such as charset do not matter. A missing
    /// Content-Type yields null and is rejected.
    /// </summary>
    private static void EnsureJson(HttpResponseMessage response)
    {
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        if (!string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(mediaType, "application/problem+json", StringComparison.OrdinalIgnoreCase))
        {
            throw new AiGatewayException("AI_RESPONSE_INVALID", "AI 服务返回了未知内容类型。");
        }
    }

    /// <summary>
    /// Reads the body into memory in 8 KiB chunks, rejecting it when the declared Content-Length or
    /// the running total exceeds maximumBytes.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken,
        int maximumBytes = MaximumResponseBytes)
    {
        // Early rejection based on the declared length. A missing header compares as false, and
        // the loop still enforces the cap.
        if (response.Content.Headers.ContentLength > maximumBytes)
        {
            throw new AiGatewayException("AI_RESPONSE_TOO_LARGE", "AI 响应超过当前接口的正文上限。");
        }

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }
            // Checked before writing, so a body of exactly maximumBytes is accepted. With the
            // 262144 cap, 258048 bytes held plus an 8192-byte read gives 266240, which throws.
            if (target.Length + read > maximumBytes)
            {
                throw new AiGatewayException("AI_RESPONSE_TOO_LARGE", "AI 响应超过当前接口的正文上限。");
            }
            target.Write(buffer, 0, read);
        }
        return target.ToArray();
    }

    /// <summary>
    /// Builds the exception for a non-2xx response. It starts from a code derived from the status
    /// and a message containing the numeric status, overrides them with errorCode and detail from a
    /// JSON body when present, and attaches Retry-After.
    /// </summary>
    private static async Task<AiGatewayException> CreateExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // For example, 429 maps to AI_GATEWAY_RATE_LIMITED, while 500 or 404 map to
        // AI_GATEWAY_ERROR unless the body supplies its own errorCode.
        var errorCode = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "AI_AUTH_REQUIRED",
            HttpStatusCode.Forbidden => "AI_ACCESS_DENIED",
            HttpStatusCode.TooManyRequests => "AI_GATEWAY_RATE_LIMITED",
            _ => "AI_GATEWAY_ERROR"
        };
        var message = $"AI 服务返回 {(int)response.StatusCode}。";
        try
        {
            EnsureJson(response);
            // Error bodies use the default 262144-byte cap, whichever route failed.
            using var document = JsonDocument.Parse(await ReadBoundedAsync(response, cancellationToken));
            if (document.RootElement.TryGetProperty("errorCode", out var code))
            {
                errorCode = code.GetString() ?? errorCode;
            }
            if (document.RootElement.TryGetProperty("detail", out var detail))
            {
                message = detail.GetString() ?? message;
            }
        }
        catch (Exception exception) when (exception is JsonException or AiGatewayException)
        {
            // 非协议错误响应保持状态码默认语义。
        }
        // If the body was not JSON, was too large, or was malformed, the status-derived defaults
        // remain.
        return new AiGatewayException(errorCode, message, response.StatusCode, GetRetryAfter(response));
    }

    /// <summary>
    /// Converts Retry-After into a wait. A delta is used directly, a date becomes the time left
    /// from now, and both are clamped at zero. An absent header gives null.
    /// </summary>
    private static TimeSpan? GetRetryAfter(HttpResponseMessage response)
    {
        var retry = response.Headers.RetryAfter;
        if (retry?.Delta is { } delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }
        if (retry?.Date is { } date)
        {
            var remaining = date - DateTimeOffset.UtcNow;
            // A date already in the past, for example one minute ago, gives zero rather than a
            // negative wait.
            return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }
        return null;
    }
    /// <summary>
    /// Disposes both gates. A later capabilities read, or a credential renewal, throws
    /// ObjectDisposedException when it waits on a disposed gate.
    /// </summary>
    public void Dispose()
    {
        _capabilitiesGate.Dispose();
        _deviceCredentialGate.Dispose();
        GC.SuppressFinalize(this);
    }

    // ===== v2 辅助任务端点适配器：签名只依赖 Contracts DTO。 =====
    public async Task<CadAssistedServiceInfo> GetAssistedServiceAsync(CancellationToken cancellationToken = default)
    {
        // v2 service discovery through SendRequestAsync. ReadAssistedAsync maps error statuses and
        // caps the body at 2 MiB before CadCanonicalJson parses it.
        using var response = await SendRequestAsync(HttpMethod.Get, "v2/cad-ai/service", null, null, cancellationToken).ConfigureAwait(false);
        var info = CadCanonicalJson.Read<CadAssistedServiceInfo>(await ReadAssistedAsync(response, cancellationToken).ConfigureAwait(false), 16 * 1024 * 1024);
        CadAssistedOutputValidator.Id(info.ExecutionDeviceId);
        // Accepts only protocol 2.0 with a Modes list holding exactly one element,
        // assisted_output. An extra or different mode fails with OPERATION_UNSUPPORTED.
        if (info.ProtocolVersion != "2.0" || info.Modes is not ["assisted_output"])
            throw new InvalidDataException("OPERATION_UNSUPPORTED");
        return info;
    }
    /// <summary>
    /// Each v2 job call validates its DTO locally before sending and returns the snapshot that
    /// JobAsync has checked. Prepare passes no job id because there is none to compare yet.
    /// </summary>
    public Task<CadJobSnapshot> PrepareJobAsync(CadJobPrepare request, CancellationToken cancellationToken = default)
    { CadAssistedOutputValidator.Validate(request); return JobAsync(HttpMethod.Post, "v2/cad-ai/jobs", request, null, cancellationToken); }
    public Task<CadJobSnapshot> ReadJobAsync(string jobId, CancellationToken cancellationToken = default) => JobAsync(HttpMethod.Get, JobPath(jobId), null, jobId, cancellationToken);
    public async Task<CadJobArtifact> UploadJobImageAsync(string jobId, string localInputId, byte[] png, CadExecutionBinding binding, CancellationToken cancellationToken = default)
    {
        CadAssistedOutputValidator.Id(localInputId); CadAssistedOutputValidator.Binding(binding);
        // 1 MiB (1048576 byte) cap on the PNG, checked after the id and binding validation and
        // before any identity lookup or send.
        if (png.Length > 1024 * 1024) throw new InvalidDataException("RESOURCE_LIMIT");
        using var response = await SendRequestAsync(HttpMethod.Post, JobPath(jobId) + "/artifacts/" + Uri.EscapeDataString(localInputId), null, new AssistedUpload(png, binding), cancellationToken).ConfigureAwait(false);
        var artifact = CadCanonicalJson.Read<CadJobArtifact>(await ReadAssistedAsync(response, cancellationToken).ConfigureAwait(false), 16 * 1024 * 1024);
        // The returned artifact must echo the local input id, the PNG's hash from
        // CadCanonicalJson.ResourceHash, its exact length and the image/png type. Any difference
        // throws EVIDENCE_MISMATCH.
        if (artifact.LocalInputId != localInputId || artifact.ContentHash != CadCanonicalJson.ResourceHash(png) || artifact.Bytes != png.Length || artifact.MediaType != "image/png") throw new InvalidDataException("EVIDENCE_MISMATCH");
        return artifact;
    }
    public Task<CadJobSnapshot> SetJobContextAsync(string jobId, CadJobContext context, CancellationToken cancellationToken = default)
    { CadAssistedOutputValidator.Validate(context); return JobAsync(HttpMethod.Put, JobPath(jobId) + "/context", context, jobId, cancellationToken); }
    public Task<CadJobSnapshot> StartJobAsync(string jobId, CadJobStart request, CancellationToken cancellationToken = default)
    { CadAssistedOutputValidator.Validate(request); return JobAsync(HttpMethod.Post, JobPath(jobId) + "/start", request, jobId, cancellationToken); }
    /// <summary>
    /// Receipts, delivery results, cancel and resume all post to sub-paths of the route built by
    /// JobPath, so each validates and escapes the job id the same way.
    /// </summary>
    public Task<CadJobSnapshot> SubmitBuildReceiptAsync(string jobId, CadBuildReceipt receipt, CancellationToken cancellationToken = default)
    { CadAssistedOutputValidator.Validate(receipt); return JobAsync(HttpMethod.Post, JobPath(jobId) + "/receipts", receipt, jobId, cancellationToken); }
    public Task<CadJobSnapshot> SubmitDeliveryReceiptAsync(string jobId, CadDeliveryReceipt receipt, CancellationToken cancellationToken = default)
    { CadAssistedOutputValidator.Validate(receipt); return JobAsync(HttpMethod.Post, JobPath(jobId) + "/delivery-results", receipt, jobId, cancellationToken); }
    public Task<CadJobSnapshot> CancelJobAsync(string jobId, CadCancelRequest request, CancellationToken cancellationToken = default)
    { CadAssistedOutputValidator.Validate(request); return JobAsync(HttpMethod.Post, JobPath(jobId) + "/cancel", request, jobId, cancellationToken); }
    public Task<CadJobSnapshot> ResumeJobAsync(string jobId, CadResumeRequest request, CancellationToken cancellationToken = default)
    { CadAssistedOutputValidator.Validate(request); return JobAsync(HttpMethod.Post, JobPath(jobId) + "/resume", request, jobId, cancellationToken); }
    /// <summary>
    /// Common v2 job exchange, sent with no idempotency key. The response is validated as a
    /// snapshot, and for an existing job its JobId must equal the requested one.
    /// </summary>
    private async Task<CadJobSnapshot> JobAsync(HttpMethod method, string path, object? body, string? jobId, CancellationToken cancellationToken)
    {
        using var response = await SendRequestAsync(method, path, null, body, cancellationToken).ConfigureAwait(false);
        var snapshot = CadCanonicalJson.Read<CadJobSnapshot>(await ReadAssistedAsync(response, cancellationToken).ConfigureAwait(false), 16 * 1024 * 1024);
        CadAssistedOutputValidator.Validate(snapshot);
        if (jobId is not null && snapshot.JobId != jobId) throw new InvalidDataException("JOB_ID_MISMATCH");
        return snapshot;
    }
    /// <summary>
    /// Works like ReadBoundedAsync, but with a fixed 2 MiB cap, no Content-Type check, and limit
    /// breaches reported as InvalidDataException RESOURCE_LIMIT instead of AiGatewayException.
    /// </summary>
    private static async Task<byte[]> ReadAssistedAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Error statuses are converted first, so the body is read here only for a success.
        if (!response.IsSuccessStatusCode) throw await CreateExceptionAsync(response, token).ConfigureAwait(false);
        const int limit = 2 * 1024 * 1024;
        if (response.Content.Headers.ContentLength is > limit) throw new InvalidDataException("RESOURCE_LIMIT");
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var output = new MemoryStream(); var buffer = new byte[8192]; int n;
        while ((n = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        { if (output.Length + n > limit) throw new InvalidDataException("RESOURCE_LIMIT"); output.Write(buffer, 0, n); }
        return output.ToArray();
    }
    /// <summary>
    /// The id is validated and then percent-escaped, so it forms a single path segment under
    /// v2/cad-ai/jobs/.
    /// </summary>
    private static string JobPath(string jobId) { CadAssistedOutputValidator.Id(jobId); return "v2/cad-ai/jobs/" + Uri.EscapeDataString(jobId); }
    /// <summary>
    /// Marker body type that SendRequestAsync recognises, so it sends raw PNG bytes with the
    /// binding headers instead of JSON.
    /// </summary>
    private sealed record AssistedUpload(byte[] Content, CadExecutionBinding Binding);

    /// <summary>
    /// A 404 from the design-service route is reported as false. Other failures propagate, and a
    /// success body is parsed as a JSON boolean.
    /// </summary>
    public async Task<bool> SupportsDesignAsync(CancellationToken token)
    {
        try { return await EnhancedJsonAsync<bool>(HttpMethod.Get, "v2.1/cad-ai/design-service", null, token); }
        catch (AiGatewayException failure) when (failure.StatusCode == HttpStatusCode.NotFound) { return false; }
    }
    public Task<CadDesignSession> CreateDesignAsync(CadDesignCreate request, CancellationToken token)
        => EnhancedJsonAsync<CadDesignSession>(HttpMethod.Post, "v2.1/cad-ai/design-sessions", request, token);
    public Task<CadDesignSession> ReadDesignAsync(Guid id, CancellationToken token)
        => EnhancedJsonAsync<CadDesignSession>(HttpMethod.Get, DesignRoute(id), null, token);
    public Task<CadDesignSession[]> ListDesignsAsync(CancellationToken token)
        => EnhancedJsonAsync<CadDesignSession[]>(HttpMethod.Get, "v2.1/cad-ai/design-sessions", null, token);
    /// <summary>
    /// Flattens the capabilities array into text. Each entry becomes its tasks, a newline, then
    /// inputs and limits joined by a full-width semicolon, and entries are separated by a blank
    /// line. Two entries give T1, I1；L1, a blank line, then T2, I2；L2. A missing property throws
    /// KeyNotFoundException.
    /// </summary>
    public async Task<string> ReadDesignCapabilitiesAsync(CancellationToken token)
    { var document = await EnhancedJsonAsync<System.Text.Json.JsonElement>(HttpMethod.Get, "v2.1/cad-ai/design-capabilities", null, token); return string.Join("\n\n", document.GetProperty("capabilities").EnumerateArray().Select(c => $"{c.GetProperty("tasks").GetString()}\n{c.GetProperty("inputs").GetString()}；{c.GetProperty("limits").GetString()}")); }
    public Task<CadDesignSession> AdaptDesignAsync(Guid id, CadDesignConfirm request, CancellationToken token)
        => EnhancedJsonAsync<CadDesignSession>(HttpMethod.Post, DesignRoute(id) + "/adapt", request, token);
    public Task<CadDesignSession> SendDesignMessageAsync(Guid id, CadDesignMessageRequest request, CancellationToken token)
        => EnhancedJsonAsync<CadDesignSession>(HttpMethod.Post, DesignRoute(id) + "/messages", request, token);
    public Task<CadDesignSession> ConfirmDesignAsync(Guid id, CadDesignConfirm request, CancellationToken token)
        => EnhancedJsonAsync<CadDesignSession>(HttpMethod.Post, DesignRoute(id) + "/confirm", request, token);
    public Task<CadDesignSession> RecordDesignEventAsync(Guid id, CadDesignEvent request, CancellationToken token)
        => EnhancedJsonAsync<CadDesignSession>(HttpMethod.Post, DesignRoute(id) + "/events", request, token);
    /// <summary>
    /// Design sessions use the 32-character N format without hyphens, unlike the D format in v1
    /// conversation routes.
    /// </summary>
    private static string DesignRoute(Guid id) => "v2.1/cad-ai/design-sessions/" + id.ToString("N");

    public async Task<CadEnhancedService> GetEnhancedServiceAsync(CancellationToken token)
    {
        return await EnhancedJsonAsync<CadEnhancedService>(HttpMethod.Get, "v2.1/cad-ai/service", null, token);
    }
    public Task<CadEnhancedJob> PrepareEnhancedAsync(CadEnhancedPrepare request, CancellationToken token)
        => EnhancedJsonAsync<CadEnhancedJob>(HttpMethod.Post, "v2.1/cad-ai/jobs", request, token);
    public Task<CadEnhancedJob> ContextEnhancedAsync(string jobId, CadEnhancedContext context, CancellationToken token)
        => EnhancedJsonAsync<CadEnhancedJob>(HttpMethod.Put, Route(jobId, "context"), context, token);
    public Task<CadEnhancedJob> StartEnhancedAsync(string jobId, CadEnhancedCommand command, CancellationToken token)
        => EnhancedJsonAsync<CadEnhancedJob>(HttpMethod.Post, Route(jobId, "start"), command, token);
    public Task<CadEnhancedJob> ReadEnhancedAsync(string jobId, CancellationToken token)
        => EnhancedJsonAsync<CadEnhancedJob>(HttpMethod.Get, Route(jobId), null, token);
    public Task<CadEnhancedJob> ReceiptEnhancedAsync(string jobId, CadEnhancedReceipt receipt, CancellationToken token)
        => EnhancedJsonAsync<CadEnhancedJob>(HttpMethod.Post, Route(jobId, "receipts"), receipt, token);
    public Task<CadEnhancedJob> CancelEnhancedAsync(string jobId, CadEnhancedCommand command, CancellationToken token)
        => EnhancedJsonAsync<CadEnhancedJob>(HttpMethod.Post, Route(jobId, "cancel"), command, token);
    public Task<CadEnhancedJob> ResumeEnhancedAsync(string jobId, CadEnhancedResume request, CancellationToken token)
        => EnhancedJsonAsync<CadEnhancedJob>(HttpMethod.Post, Route(jobId, "resume"), request, token);
    /// <summary>
    /// Uploads the job's source model: up to 16 MiB (16777216 bytes) of raw bytes, an
    /// X-Content-Sha256 header computed by CadEnhancedProtocol.Hash, and the binding's workspace,
    /// session and lease-epoch headers. The artifact reply is capped at 2 MiB.
    /// </summary>
    public async Task<CadEnhancedArtifact> UploadEnhancedSourceAsync(string jobId, byte[] bytes, CadEnhancedBinding binding, CancellationToken token)
    {
        if (bytes.Length > 16 * 1024 * 1024)
            throw new AiGatewayException("RESOURCE_LIMIT", "模型数据超出当前资源上限。");
        using var request = new HttpRequestMessage(HttpMethod.Put, Route(jobId, "source"));
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.brinelor.cad-source+json");
        request.Headers.TryAddWithoutValidation("X-Content-Sha256", CadEnhancedProtocol.Hash(bytes));
        request.Headers.TryAddWithoutValidation("X-Cad-Workspace", binding.WorkspaceId);
        request.Headers.TryAddWithoutValidation("X-Cad-Session", binding.SessionId);
        // Epoch is formatted with the invariant culture, so the header digits do not depend on the
        // device locale.
        request.Headers.TryAddWithoutValidation("X-Cad-Lease-Epoch", binding.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var response = await SendEnhancedAsync(request, token);
        return CadEnhancedProtocol.Read<CadEnhancedArtifact>(await EnhancedBytesAsync(response, 2 * 1024 * 1024, token));
    }
    /// <summary>
    /// Checks the artifact's declared hash format and its size (1 byte to 16 MiB) before
    /// requesting. It then reads with the same 16 MiB cap and requires the bytes to match both the
    /// length and the hash.
    /// </summary>
    public async Task<byte[]> DownloadEnhancedAsync(string jobId, CadEnhancedArtifact artifact, CancellationToken token)
    {
        if (!CadEnhancedProtocol.IsHash(artifact.ContentHash) || artifact.SizeBytes is <= 0 or > 16 * 1024 * 1024)
            throw new AiGatewayException("ARTIFACT_INVALID", "结果模型资源声明无效。");
        using var request = new HttpRequestMessage(HttpMethod.Get, Route(jobId, "artifacts/" + Uri.EscapeDataString(artifact.ArtifactId)));
        using var response = await SendEnhancedAsync(request, token);
        var bytes = await EnhancedBytesAsync(response, 16 * 1024 * 1024, token);
        // The length is compared first. For example, a declared SizeBytes of 1000 with 999 bytes
        // received throws ARTIFACT_HASH_MISMATCH without any hashing.
        if (bytes.Length != artifact.SizeBytes || CadEnhancedProtocol.Hash(bytes) != artifact.ContentHash)
            throw new AiGatewayException("ARTIFACT_HASH_MISMATCH", "结果模型完整性校验失败。");
        return bytes;
    }
    /// <summary>
    /// JSON exchange for the v2.1 routes. Bodies are serialized with CadEnhancedProtocol.Json,
    /// requests and responses are each capped at 2 MiB, and replies are parsed by
    /// CadEnhancedProtocol.Read; unlike the v1 reader, no Content-Type check is made.
    /// </summary>
    private async Task<T> EnhancedJsonAsync<T>(HttpMethod method, string route, object? body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, route);
        if (body is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, CadEnhancedProtocol.Json);
            if (bytes.Length > 2 * 1024 * 1024)
                throw new AiGatewayException("RESOURCE_LIMIT", "任务数据超出当前上限。");
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // SendEnhancedAsync has already rejected error statuses, so only success bodies reach the
        // reader. The response is disposed after its bytes are copied.
        using var response = await SendEnhancedAsync(request, token);
        return CadEnhancedProtocol.Read<T>(await EnhancedBytesAsync(response, 2 * 1024 * 1024, token));
    }
    /// <summary>
    /// Authenticates and sends a prepared v2.1 request, returning only successful responses, which
    /// the caller then disposes.
    /// </summary>
    private async Task<HttpResponseMessage> SendEnhancedAsync(HttpRequestMessage request, CancellationToken token)
    {
        var identity = await _identityProvider.GetIdentityAsync(token);
        // Unlike SendRequestAsync, every request without a bearer token in device-credential mode
        // enters EnsureDeviceCredentialAsync, which decides under the gate whether renewal is
        // needed.
        if (string.IsNullOrWhiteSpace(identity.BearerToken) && identity.UsesDeviceCredential)
            identity = await EnsureDeviceCredentialAsync(identity, token);
        AddIdentityHeaders(request, identity);
        // Bearer requests also need an execution proof, which exists only when the identity
        // provider implements ICadEnhancedExecutionProofProvider and returns non-null; otherwise
        // EXECUTION_CREDENTIAL_REQUIRED is thrown. With neither credential the request is refused
        // before sending, whereas the v1 path would send it unauthenticated.
        if (identity.BearerToken is { Length: > 0 } bearer)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            var proof = _identityProvider is ICadEnhancedExecutionProofProvider provider
                ? await provider.GetExecutionProofAsync(token)
                : null;
            if (proof is null)
                throw new AiGatewayException("EXECUTION_CREDENTIAL_REQUIRED", "当前设备尚未登记增强建模执行凭证。");
            request.Headers.TryAddWithoutValidation("X-Cad-Execution-Client", proof.ClientId);
            request.Headers.TryAddWithoutValidation("X-Cad-Execution-Credential", proof.Credential);
        }
        else if (identity.DeviceCredential is { Length: > 0 } device)
            request.Headers.Authorization = new AuthenticationHeaderValue("Device", device);
        else throw new AiGatewayException("AI_AUTH_REQUIRED", "请先登录账号后再使用 AI 建模。");
        // Transport failures here are not translated into AI_OFFLINE or a timeout code, so
        // HttpClient's own exceptions reach the caller.
        var client = _clientFactory.CreateClient(HttpClientName);
        if (client.BaseAddress != _endpoint)
            throw new InvalidOperationException("AI 端点在请求期间发生变化，请重新建立网关。");
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // The error body is read for its code before the response is disposed. The finally block
        // runs after CreateExceptionAsync completes and before the exception leaves the method.
        if (!response.IsSuccessStatusCode)
            try { throw await CreateExceptionAsync(response, token); } finally { response.Dispose(); }
        return response;
    }
    private static string Route(string jobId, string? action = null)
    {
        // Job ids must be exactly 32 ASCII hex characters, so no escaping is needed. A hyphenated
        // 36-character GUID string is rejected with ArgumentException, not AiGatewayException.
        if (jobId.Length != 32 || !jobId.All(char.IsAsciiHexDigit)) throw new ArgumentException("任务身份无效。", nameof(jobId));
        return "v2.1/cad-ai/jobs/" + jobId + (action is null ? "" : "/" + action);
    }
    /// <summary>
    /// Bounded reader for v2.1 responses with a cap chosen by the caller. It uses the same chunked
    /// check as ReadBoundedAsync, but with RESOURCE_LIMIT codes and no Content-Type check.
    /// </summary>
    private static async Task<byte[]> EnhancedBytesAsync(HttpResponseMessage response, int maximum, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength > maximum)
            throw new AiGatewayException("RESOURCE_LIMIT", "服务器结果超出资源上限。");
        await using var source = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[8192]; int count;
        while ((count = await source.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            if (output.Length + count > maximum)
                throw new AiGatewayException("RESOURCE_LIMIT", "服务器结果超出资源上限。");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
}
