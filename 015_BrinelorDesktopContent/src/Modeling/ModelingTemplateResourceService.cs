/*
 * Downloads online template images. The URL must parse as absolute and pass the network policy,
 * and a cached copy is returned when one exists. Otherwise the image is fetched with a GET
 * request, its media type and size are checked, the body is streamed in under an 8 MiB cap, and
 * the bytes are saved to the cache before they are returned.
 */
using PriraFen.Modeling.Http;

namespace Brinelor.Desktop.Content.Modeling;

public sealed class ModelingTemplateResourceService
{
    private const int MaximumImageBytes = 8*1024*1024;
    private static readonly HashSet<string> AllowedMediaTypes=new(StringComparer.OrdinalIgnoreCase){"image/png","image/jpeg","image/webp","image/gif","image/svg+xml"};
    private readonly HttpClient _httpClient; private readonly ModelingNetworkPolicy _networkPolicy; private readonly DesktopCloudCacheStore _cacheStore;
    public ModelingTemplateResourceService(HttpClient httpClient,ModelingNetworkPolicy networkPolicy,DesktopCloudCacheStore cacheStore){_httpClient=httpClient??throw new ArgumentNullException(nameof(httpClient));_networkPolicy=networkPolicy??throw new ArgumentNullException(nameof(networkPolicy));_cacheStore=cacheStore??throw new ArgumentNullException(nameof(cacheStore));}
    public async Task<byte[]?> LoadImageAsync(string? imageUrl,CancellationToken cancellationToken=default)
    {
        // A null or non-absolute URL returns null instead of throwing. The policy check runs
        // before the cache lookup, so cached URLs pass through it as well.
        if(!Uri.TryCreate(imageUrl,UriKind.Absolute,out Uri? uri))return null;
        _networkPolicy.Validate(uri,HttpMethod.Get,false);
        var cached=await _cacheStore.LoadImageAsync(uri,cancellationToken).ConfigureAwait(false);if(cached!=null)return cached.Value;
        using var request=new HttpRequestMessage(HttpMethod.Get,uri);
        // ResponseHeadersRead lets the status, media type and declared length be checked before
        // any of the body is read.
        using var response=await _httpClient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();var mediaType=response.Content.Headers.ContentType?.MediaType;if(String.IsNullOrWhiteSpace(mediaType)||!AllowedMediaTypes.Contains(mediaType))throw new InvalidDataException("在线模板资源的媒体类型不受支持。");
        // A declared length of zero or more than 8 MiB is rejected at once. When no length is
        // declared, only ReadBoundedAsync enforces the cap.
        if(response.Content.Headers.ContentLength is { } declaredLength&&(declaredLength<=0||declaredLength>MaximumImageBytes))throw new InvalidDataException("在线模板图片超过 8 MB 安全上限。");
        var payload=await ReadBoundedAsync(response.Content,cancellationToken).ConfigureAwait(false);await _cacheStore.SaveImageAsync(uri,payload,cancellationToken).ConfigureAwait(false);return payload;
    }
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content,CancellationToken cancellationToken)
    {
        await using var source=await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);using var destination=new MemoryStream();var buffer=new byte[80*1024];
        while(true)
        {
            // The check runs before each write. The cap is 8,388,608 bytes, so with 8,380,000
            // bytes already buffered, a full 81,920-byte read would reach 8,461,920 and throws.
            int read=await source.ReadAsync(buffer,cancellationToken).ConfigureAwait(false);if(read==0)break;if(destination.Length+read>MaximumImageBytes)throw new InvalidDataException("在线模板图片超过 8 MB 安全上限。");await destination.WriteAsync(buffer.AsMemory(0,read),cancellationToken).ConfigureAwait(false);
        }
        // An empty body is rejected, which covers responses that declared no length and then sent
        // nothing.
        if(destination.Length==0)throw new InvalidDataException("在线模板图片响应为空。");return destination.ToArray();
    }
}
