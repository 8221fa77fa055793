/*
 * Creates and fetches remote modeling tasks over HTTP under limits from a ModelingNetworkPolicy.
 * CreateAsync checks upload count, total size and digests, validates the target URI, and posts a
 * multipart form holding the serialized settings as "jsonString" plus one "files" part per upload.
 * GetAsync fetches a single task by GUID. Both methods attach an optional bearer token, throw on a
 * non-success status, read the body through ModelingCatalogClient.ReadBoundedAsync capped at the
 * policy's JSON byte limit, and deserialize it.
 */
using PriraFen.Modeling.Contracts;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PriraFen.Modeling.Http;

public sealed class ModelingTaskClient
{
    private readonly HttpClient _httpClient;
    private readonly ModelingNetworkPolicy _policy;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, and the same options serve
    /// both the outgoing settings and the parsed responses.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public ModelingTaskClient(HttpClient httpClient, ModelingNetworkPolicy policy)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public async Task<ModelingTaskCreated> CreateAsync(
        object settings,
        IReadOnlyList<ModelingUploadPart> uploads,
        string? bearerToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(uploads);
        // Both limits are checked before any stream is opened, so an oversized request fails
        // without touching the upload sources.
        if (uploads.Count > _policy.MaximumUploadFiles ||
            uploads.Sum(item => item.Length) > _policy.MaximumUploadBytes)
            throw new InvalidDataException("建模上传文件数量或总大小超过安全上限。");
        // Each upload must declare a non-negative length and a non-blank SHA-256 value; this
        // method only checks that the digest is present.
        if (uploads.Any(item => item.Length < 0 || string.IsNullOrWhiteSpace(item.Sha256)))
            throw new InvalidDataException("建模上传必须包含长度和 SHA-256 摘要。");

        var uri = new Uri(_policy.BaseUri, "api/v2/modeling/tasks");
        _policy.Validate(uri, HttpMethod.Post, true);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        // A null or blank token sends the request with no Authorization header.
        if (!string.IsNullOrWhiteSpace(bearerToken))
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        using var multipart = new MultipartFormDataContent();
        multipart.Add(new StringContent(JsonSerializer.Serialize(settings, _jsonOptions), Encoding.UTF8),
            "jsonString");
        // Opened streams are tracked so the finally block disposes every one, even if a later
        // OpenReadAsync, the send or parsing throws.
        var openedStreams = new List<Stream>();
        try
        {
            foreach (var upload in uploads)
            {
                var stream = await upload.OpenReadAsync(cancellationToken).ConfigureAwait(false);
                openedStreams.Add(stream);
                var content = new StreamContent(stream);
                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(upload.MediaType);
                // The declared Length becomes the part's Content-Length; the stream itself is not
                // measured.
                content.Headers.ContentLength = upload.Length;
                // Path.GetFileName drops any directory portion, so only the bare file name goes
                // into the part's disposition.
                multipart.Add(content, "files", Path.GetFileName(upload.FileName));
            }
            // Content is attached only after every part is added; the multipart is also disposed
            // by its own using declaration.
            request.Content = multipart;
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var bytes = await ModelingCatalogClient.ReadBoundedAsync(
                    response.Content,
                    _policy.MaximumJsonBytes,
                    cancellationToken)
                .ConfigureAwait(false);
            var created = JsonSerializer.Deserialize<ModelingTaskCreated>(bytes, _jsonOptions)
                          ?? throw new InvalidDataException("建模任务创建响应为空。");
            // A response whose Id is not a GUID is rejected, which keeps created ids usable with
            // GetAsync, since GetAsync accepts only GUIDs.
            if (!Guid.TryParse(created.Id, out _))
                throw new InvalidDataException("建模任务创建响应缺少有效 taskId。");
            return created;
        }
        finally
        {
            foreach (var stream in openedStreams)
                await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task<ModelingTaskContract> GetAsync(
        string taskId,
        string? bearerToken,
        CancellationToken cancellationToken = default)
    {
        // Rejecting non-GUID ids before building the URI means only a GUID string is ever appended
        // to the task path.
        if (!Guid.TryParse(taskId, out _))
            throw new ArgumentException("建模任务 ID 必须是 GUID。", nameof(taskId));
        var uri = new Uri(_policy.BaseUri, "api/v2/modeling/tasks/" + Uri.EscapeDataString(taskId));
        _policy.Validate(uri, HttpMethod.Get, true);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrWhiteSpace(bearerToken))
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await ModelingCatalogClient.ReadBoundedAsync(
                response.Content,
                _policy.MaximumJsonBytes,
                cancellationToken)
            .ConfigureAwait(false);
        // A body that is the JSON literal null deserializes to null and is turned into an
        // InvalidDataException.
        return JsonSerializer.Deserialize<ModelingTaskContract>(bytes, _jsonOptions)
               ?? throw new InvalidDataException("建模任务响应为空。");
    }
}
