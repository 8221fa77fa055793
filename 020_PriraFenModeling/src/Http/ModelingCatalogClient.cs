/*
 * Fetches a template catalog over HTTP while enforcing a host and scheme policy and size caps.
 * GetCatalogAsync builds the request URI from the policy base and checks it with Validate before
 * sending. It adds conditional headers from a previous result, and on 304 it returns a marker
 * without reading a body. Otherwise the body passes through ReadBoundedAsync, is deserialized, is
 * checked against category and template counts, and is hashed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using PriraFen.Modeling.Contracts;

namespace PriraFen.Modeling.Http;

public sealed record ModelingNetworkPolicy(
    Uri BaseUri,
    IReadOnlySet<string> AllowedHosts,
    bool AllowPublicHttpCatalog = false,
    int MaximumJsonBytes = 4 * 1024 * 1024,
    long MaximumUploadBytes = 20L * 1024 * 1024,
    int MaximumUploadFiles = 2)
{
    /// <summary>
    /// The host must be in AllowedHosts. Plain HTTP passes only when AllowPublicHttpCatalog is set,
    /// the request is a GET whose path ends with the templates route, and no user content is sent.
    /// AbsolutePath excludes the query, so a lang parameter does not affect the match.
    /// </summary>
    public void Validate(Uri uri, HttpMethod method, bool containsUserContent)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!AllowedHosts.Contains(uri.Host)) throw new InvalidOperationException("建模主机未获准：" + uri.Host + "。");
        var catalog = method == HttpMethod.Get && uri.AbsolutePath.EndsWith("/api/v2/modeling/templates", StringComparison.Ordinal);
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && (!AllowPublicHttpCatalog || !catalog || containsUserContent))
            throw new InvalidOperationException("建模提交、轮询和下载必须使用 HTTPS。");
    }
}

public sealed record ModelingCatalogResponse(
    IReadOnlyList<ModelingCategoryContract> Categories,
    string? ETag,
    DateTimeOffset? LastModified,
    string ResponseSha256,
    bool NotModified);

public sealed class ModelingCatalogClient
{
    private readonly HttpClient _httpClient;
    private readonly ModelingNetworkPolicy _policy;
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    public ModelingCatalogClient(HttpClient httpClient, ModelingNetworkPolicy policy)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public async Task<ModelingCatalogResponse> GetCatalogAsync(
        string language, string? etag = null, DateTimeOffset? lastModified = null,
        CancellationToken cancellationToken = default)
    {
        // A blank language falls back to en-US, and escaping keeps the value inside the single
        // query parameter.
        var lang = Uri.EscapeDataString(string.IsNullOrWhiteSpace(language) ? "en-US" : language.Trim());
        // Resolved relative to BaseUri, so the base's last path segment is kept only when it ends
        // with a slash.
        var uri = new Uri(_policy.BaseUri, "api/v2/modeling/templates?lang=" + lang);
        _policy.Validate(uri, HttpMethod.Get, false);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrWhiteSpace(etag))
            request.Headers.TryAddWithoutValidation("If-None-Match", etag);
        if (lastModified is { } previous)
            request.Headers.IfModifiedSince = previous;

        // Completing on headers leaves the body unbuffered, so the bounded reader can stop early.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // On 304 the caller's own validators come back, with an empty list and an empty digest.
        if (response.StatusCode == HttpStatusCode.NotModified)
            return new ModelingCatalogResponse([], etag, lastModified, string.Empty, true);
        response.EnsureSuccessStatusCode();
        var bytes = await ReadBoundedAsync(response.Content, _policy.MaximumJsonBytes, cancellationToken).ConfigureAwait(false);
        var catalog = System.Text.Json.JsonSerializer.Deserialize<List<ModelingCategoryContract>>(bytes, _jsonOptions)
            ?? throw new InvalidDataException("建模目录响应为空。");
        // The limits are 64 categories and 500 templates summed across all categories.
        if (catalog.Count > 64 || catalog.Sum(item => item.Templates.Count) > 500)
            throw new InvalidDataException("建模目录超过分类或模板数量安全上限。");
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new ModelingCatalogResponse(catalog, response.Headers.ETag?.ToString(), response.Content.Headers.LastModified, digest, false);
    }

    internal static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximumBytes,
        CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength is { } declared && declared > maximumBytes)
            throw new InvalidDataException($"响应超过 {maximumBytes} 字节安全上限。");
        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var destination = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // Checked before writing: with a limit of 100, 90 bytes held and 20 more read, it
            // throws instead of keeping 110. A missing or understated Content-Length is caught
            // here.
            if (destination.Length + read > maximumBytes)
                throw new InvalidDataException($"响应超过 {maximumBytes} 字节安全上限。");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        return destination.ToArray();
    }
}
