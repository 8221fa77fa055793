/*
 * Wraps an HTTP JSON gallery API for the desktop client: it lists categories, pages of public,
 * collected and owned models and featured themes, reads the signed-in account profile, and
 * downloads thumbnails and STL files into the local library. Every API call goes through
 * GetOptions, which resolves the current configuration and, except for the account profile,
 * requires the gallery to be enabled in this distribution. JSON requests share GetPayloadAsync,
 * which attaches the bearer token only where the options allow it and caps response size. Server
 * DTOs are filtered and mapped into immutable items, keeping only HTTPS image links and
 * well-formed mesh entries. STL downloads stream into a temporary file, are checked against the
 * advertised lengths, and only then are moved into place.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

public sealed partial class DesktopGalleryService : IDesktopGalleryService
{
    /// <summary>
    /// Size cap for any JSON API response (16 MiB), checked against Content-Length before reading
    /// and against the bytes actually read afterwards.
    /// </summary>
    private const long MaximumJsonBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Most owner-capability detail requests that ApplyOwnerDownloadCapabilitiesAsync lets run at
    /// once.
    /// </summary>
    private const int OwnerCapabilityConcurrency = 4;
    /// <summary>
    /// Size cap for one downloaded STL file (256 MiB), applied to the metadata length, the
    /// Content-Length header and the running byte count.
    /// </summary>
    private const long MaximumModelBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Size cap for one thumbnail or avatar image (8 MiB).
    /// </summary>
    private const long MaximumThumbnailBytes = 8L * 1024 * 1024;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Called on every operation, so a provider backed by a resolver picks up region or library
    /// changes on the next call.
    /// </summary>
    private readonly Func<DesktopGalleryOptions> _optionsProvider;
    /// <summary>
    /// Raw token source; GetAccessToken trims and shape-checks each value before use, so a provider
    /// may return null or junk.
    /// </summary>
    private readonly Func<string?> _accessTokenProvider;
    private readonly Func<string?> _userIdProvider;
    /// <summary>
    /// Web defaults plus case-insensitive property matching, used by GetJsonAsync for every DTO.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Fixed-options constructor; the null check on options sits inside the lambda, so a null
    /// options object fails on the first operation rather than here.
    /// </summary>
    public DesktopGalleryService(
        HttpClient httpClient,
        DesktopGalleryOptions options,
        Func<string?>? accessTokenProvider = null,
        Func<string?>? userIdProvider = null)
        : this(
            httpClient,
            () => options ?? throw new ArgumentNullException(nameof(options)),
            accessTokenProvider,
            userIdProvider)
    {
    }

    /// <summary>
    /// All public constructors funnel here; when a token or user-id provider is null, the matching
    /// environment variable is read on each call instead.
    /// </summary>
    private DesktopGalleryService(
        HttpClient httpClient,
        Func<DesktopGalleryOptions> optionsProvider,
        Func<string?>? accessTokenProvider,
        Func<string?>? userIdProvider)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _optionsProvider = optionsProvider ?? throw new ArgumentNullException(nameof(optionsProvider));
        // The environment value still has to pass GetAccessToken's length and control-character
        // checks before it is ever sent.
        _accessTokenProvider = accessTokenProvider
            ?? (() => Environment.GetEnvironmentVariable("BRINELOR_DESKTOP_ACCESS_TOKEN"));
        _userIdProvider = userIdProvider
            ?? (() => Environment.GetEnvironmentVariable("BRINELOR_DESKTOP_USER_ID"));
    }

    /// <summary>
    /// Fixed options with credentials drawn from an account session through
    /// CreateAccessTokenProvider and CreateUserIdProvider.
    /// </summary>
    public DesktopGalleryService(
        HttpClient httpClient,
        DesktopGalleryOptions options,
        IDesktopAccountSession accountSession)
        : this(httpClient, options, CreateAccessTokenProvider(accountSession), CreateUserIdProvider(accountSession))
    {
    }

    /// <summary>
    /// Options are resolved afresh on every call from the current region and the library root; the
    /// resolver and region provider are only null-checked when that lambda first runs.
    /// </summary>
    public DesktopGalleryService(
        HttpClient httpClient,
        IDesktopGalleryOptionsResolver optionsResolver,
        Func<DesktopAccountRegion> regionProvider,
        string libraryRoot,
        IDesktopAccountSession accountSession)
        : this(
            httpClient,
            () => (optionsResolver ?? throw new ArgumentNullException(nameof(optionsResolver))).Resolve(
                (regionProvider ?? throw new ArgumentNullException(nameof(regionProvider))).Invoke(),
                libraryRoot),
            CreateAccessTokenProvider(accountSession),
            CreateUserIdProvider(accountSession))
    {
        // Runs after the chained constructor, so a blank library root is rejected at construction
        // even though options resolution is deferred.
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryRoot);
    }

    /// <summary>
    /// Returns three fixed entries (collection, featured, recommendation) followed by the server's
    /// categories, all with localized names.
    /// </summary>
    public async Task<IReadOnlyList<DesktopGalleryCategory>> GetCategoriesAsync(
        CancellationToken cancellationToken = default,
        string language = "zh-CN")
    {
        // When Normalize yields null, "en-US" is used; the same value feeds both the query string
        // and the localization lookup.
        language = DesktopLanguageCatalog.Normalize(language) ?? "en-US";
        var options = GetOptions();
        var uri = new Uri(options.BaseAddress, $"api/categories?lang={language}");
        var categories = await GetJsonAsync<CategoryDto[]>(options, uri, cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<CategoryDto>();
        var texts = new DesktopLocalizationService(language);
        // The fixed entries come first, so DistinctBy keeps them: a server category with id 99 or
        // 88 is dropped. Server ids outside 0 to 9999 are discarded, and the rest are sorted by
        // their index. Only the collection entry's flag varies, following
        // HasAuthenticatedIdentity.
        return new[]
            {
                new DesktopGalleryCategory(99, texts["Gallery.Collection"], DesktopGalleryCategoryKind.Collection, HasAuthenticatedIdentity(options)),
                new DesktopGalleryCategory(-1, texts["Gallery.Featured"], DesktopGalleryCategoryKind.Featured, true),
                new DesktopGalleryCategory(88, texts["Gallery.Recommendation"], DesktopGalleryCategoryKind.Recommendation, true)
            }
            .Concat(categories
                .Where(category => category.Id is >= 0 and <= 9999)
                .OrderBy(category => category.Index)
                .Select(category => new DesktopGalleryCategory(
                    category.Id,
                    LocalizeCategory(category.Id, category.Text, texts),
                    DesktopGalleryCategoryKind.Server,
                    true)))
            .DistinctBy(category => category.Id)
            .ToArray();
    }

    /// <summary>
    /// Pages through public models, by popularity, either over all public models or by text search.
    /// </summary>
    public async Task<DesktopGalleryPage> BrowseAsync(
        int pageIndex,
        int perPage,
        string? searchText,
        int? categoryId,
        CancellationToken cancellationToken = default,
        string language = "zh-CN")
    {
        language = DesktopLanguageCatalog.Normalize(language) ?? "en-US";
        var options = GetOptions();
        // Accepts pages 0 to 10,000 and 1 to 40 items per page.
        if (pageIndex is < 0 or > 10_000) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        if (perPage is < 1 or > 40) throw new ArgumentOutOfRangeException(nameof(perPage));
        var query = (searchText ?? string.Empty).Trim();
        if (query.Length > 100) throw new ArgumentOutOfRangeException(nameof(searchText), "搜索词不能超过 100 个字符。");
        // A non-blank query switches to the text-search endpoint, with the trimmed query escaped
        // as a single path segment.
        var path = query.Length == 0
            ? $"api/v2/mesh-groups/search/public?pageIndex={pageIndex}&perPage={perPage}&sort=popular&lang={language}&isShortInfo=true"
            : $"api/v2/mesh-groups/search/text/{Uri.EscapeDataString(query)}?pageIndex={pageIndex}&perPage={perPage}&sort=popular&lang={language}&isShortInfo=true";
        // The category filter is appended only to the non-search path; with search text present,
        // categoryId is ignored.
        if (categoryId is not null && query.Length == 0) path += $"&categoryId={categoryId.Value}";
        var page = await GetJsonAsync<GalleryPageDto>(options, new Uri(options.BaseAddress, path), cancellationToken).ConfigureAwait(false);
        var items = MapPageItems(options, page, requirePublic: true);
        // The total comes from the server's count, clamped to zero; items only holds entries that
        // passed MapPageItems filtering, so it may be shorter than perPage.
        return new DesktopGalleryPage(Math.Max(0L, page?.Count ?? items.Length), items);
    }

    /// <summary>
    /// Pages through the signed-in user's collection; it needs both a valid user id and a sendable
    /// token, otherwise UnauthorizedAccessException.
    /// </summary>
    public async Task<DesktopGalleryPage> BrowseCollectionAsync(
        int pageIndex,
        int perPage,
        CancellationToken cancellationToken = default,
        string language = "zh-CN")
    {
        language = DesktopLanguageCatalog.Normalize(language) ?? "en-US";
        var options = GetOptions();
        if (pageIndex is < 0 or > 10_000) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        if (perPage is < 1 or > 40) throw new ArgumentOutOfRangeException(nameof(perPage));
        // The user id is checked first, then the token, and both failures raise the same exception
        // message.
        var userId = GetUserId()
            ?? throw new UnauthorizedAccessException("收藏需要有效的 Desktop 账号会话。");
        // HasAccessToken also needs the options to allow authorization to the API base, not just a
        // token being present.
        if (!HasAccessToken(options)) throw new UnauthorizedAccessException("收藏需要有效的 Desktop 账号会话。");
        var path = $"api/v2/mesh-groups/search/collection/{Uri.EscapeDataString(userId)}?pageIndex={pageIndex}&perPage={perPage}&sort=popular&lang={language}&isShortInfo=true";
        var page = await GetJsonAsync<GalleryPageDto>(options, new Uri(options.BaseAddress, path), cancellationToken).ConfigureAwait(false);
        // requirePublic is false here, so collected items of any accessibility are kept.
        var items = MapPageItems(options, page, requirePublic: false);
        return new DesktopGalleryPage(Math.Max(0L, page?.Count ?? items.Length), items);
    }

    /// <summary>
    /// Pages through the signed-in user's own models, newest update first, and can enrich them with
    /// per-item download capability.
    /// </summary>
    public async Task<DesktopGalleryPage> BrowseOwnerAsync(
        int pageIndex,
        int perPage,
        CancellationToken cancellationToken = default,
        string language = "zh-CN")
    {
        language = DesktopLanguageCatalog.Normalize(language) ?? "en-US";
        var options = GetOptions();
        // ValidatePageArguments allows up to 100 items per page, where the public and collection
        // browsers allow 40.
        ValidatePageArguments(pageIndex, perPage);
        var userId = RequireAuthenticatedUserId(options, "个人模型");
        var path = $"api/v2/mesh-groups/search/owner?userId={Uri.EscapeDataString(userId)}&pageIndex={pageIndex}&perPage={perPage}&sort=updateTimeDes&lang={language}&isShortInfo=true";
        var page = await GetJsonAsync<GalleryPageDto>(options, new Uri(options.BaseAddress, path), cancellationToken).ConfigureAwait(false);
        var items = MapPageItems(options, page, requirePublic: false);
        // Only when UsesHongKongApi is set does each listed item get a detail lookup, which may
        // turn CanDownload on.
        if (options.UsesHongKongApi) items = await ApplyOwnerDownloadCapabilitiesAsync(options, items, language, cancellationToken).ConfigureAwait(false);
        return new DesktopGalleryPage(Math.Max(0L, page?.Count ?? items.Length), items);
    }

    /// <summary>
    /// Returns the items in their original order, since Task.WhenAll keeps input order. Each item's
    /// CanDownload is set to true when its owner detail says so.
    /// </summary>
    private async Task<DesktopGalleryItem[]> ApplyOwnerDownloadCapabilitiesAsync(
        DesktopGalleryOptions options,
        DesktopGalleryItem[] items,
        string language,
        CancellationToken cancellationToken)
    {
        // Disposed only after WhenAll completes, because the await keeps the using scope alive
        // until every lookup has released it.
        using var gate = new SemaphoreSlim(OwnerCapabilityConcurrency);
        return await Task.WhenAll(items.Select(async item =>
        {
            // Items that are already downloadable or have no primary STL are returned at once,
            // without a request or a semaphore slot.
            if (item.CanDownload || item.PrimaryStl is null) return item;
            // Waiting is outside the try, so a cancelled wait never reaches the finally and never
            // releases a slot it does not hold.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var path = $"api/v3/me/mesh-groups/{Uri.EscapeDataString(item.Id)}?lang={language}";
                var detail = await GetJsonAsync<OwnerMeshDetailDto>(
                    options,
                    new Uri(options.BaseAddress, path),
                    cancellationToken).ConfigureAwait(false);
                // Only an explicit true turns the flag on; a missing capabilities object leaves
                // the item unchanged.
                return detail?.Capabilities?.CanDownload == true
                    ? item with { CanDownload = true }
                    : item;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or JsonException or InvalidDataException ||
                (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A failed capability lookup keeps the item as listed instead of failing the whole page.
                return item;
            }
            finally
            {
                // Each slot taken at the WaitAsync call above is returned here, including when the
                // catch filter lets an exception propagate.
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Pages through featured themes, keeping only entries with an id and a title and removing
    /// duplicate ids (the first one wins).
    /// </summary>
    public async Task<DesktopGalleryThemePage> BrowseFeaturedThemesAsync(
        int pageIndex,
        int perPage,
        CancellationToken cancellationToken = default,
        string language = "zh-CN")
    {
        language = DesktopLanguageCatalog.Normalize(language) ?? "en-US";
        var options = GetOptions();
        if (pageIndex is < 0 or > 10_000) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        if (perPage is < 1 or > 40) throw new ArgumentOutOfRangeException(nameof(perPage));

        var uri = new Uri(
            options.BaseAddress,
            $"api/v2/mesh-groups/themes?pageIndex={pageIndex}&perPage={perPage}&onlyShortInfo=true&lang={language}");
        var page = await GetJsonAsync<ThemePageDto>(options, uri, cancellationToken).ConfigureAwait(false);
        // A response without data yields an empty page, not an error.
        var data = page?.Data ?? [];
        var items = data
            .Where(theme => !string.IsNullOrWhiteSpace(theme.Id) && !string.IsNullOrWhiteSpace(theme.Title))
            .Select(theme =>
            {
                var id = theme.Id!;
                var title = theme.Title!.Trim();
                var description = theme.Description?.Trim() ?? string.Empty;
                // The cover link is taken first, then the first image; both must parse as absolute
                // HTTPS or they count as missing.
                var cover = TryAbsoluteUri(theme.CoverUrl) ?? TryAbsoluteUri(theme.Images?.FirstOrDefault()?.Url);
                return new DesktopGalleryTheme(id, title, description, cover);
            })
            .DistinctBy(theme => theme.Id)
            .ToArray();
        // As with model pages, the total is the server's count clamped to zero, independent of how
        // many themes survived filtering.
        return new DesktopGalleryThemePage(Math.Max(0L, page?.Count ?? items.Length), items);
    }

    /// <summary>
    /// Loads one theme with its model groups; the session must be authenticated even though the
    /// user id itself is not sent.
    /// </summary>
    public async Task<DesktopGalleryThemeDetail> GetThemeDetailAsync(
        string themeId,
        CancellationToken cancellationToken = default,
        string language = "zh-CN")
    {
        language = DesktopLanguageCatalog.Normalize(language) ?? "en-US";
        var options = GetOptions();
        var normalizedThemeId = (themeId ?? string.Empty).Trim();
        // The trimmed id must be 1 to 256 characters with no control characters; it is then
        // escaped as one path segment.
        if (normalizedThemeId.Length is < 1 or > 256 || normalizedThemeId.Any(char.IsControl))
        {
            throw new ArgumentOutOfRangeException(nameof(themeId));
        }

        // Used only as a gate: it throws UnauthorizedAccessException when no usable user id or
        // token is available.
        RequireAuthenticatedUserId(options, "主题详情");

        var uri = new Uri(
            options.BaseAddress,
            $"api/v2/mesh-groups/themes/{Uri.EscapeDataString(normalizedThemeId)}?lang={language}");
        // GetJsonAsync already throws on a null result; this line only adds a fallback for the
        // same case.
        var theme = await GetJsonAsync<ThemeDto>(options, uri, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Gallery 主题详情为空。");
        if (string.IsNullOrWhiteSpace(theme.Id) || string.IsNullOrWhiteSpace(theme.Title))
        {
            throw new InvalidDataException("Gallery 主题详情缺少标识或标题。");
        }

        var identity = theme.Id.Trim();
        var name = theme.Title.Trim();
        var summary = theme.Description?.Trim() ?? string.Empty;
        var cover = TryAbsoluteUri(theme.CoverUrl) ?? TryAbsoluteUri(theme.Images?.FirstOrDefault()?.Url);
        // The theme's model groups are wrapped as a page so that MapPageItems can reuse its
        // public-only and completed-upload filters; the count is the raw array length.
        var page = new GalleryPageDto(theme.MeshGroups?.Length ?? 0, theme.MeshGroups);
        return new DesktopGalleryThemeDetail(
            new DesktopGalleryTheme(identity, name, summary, cover),
            MapPageItems(options, page, requirePublic: true));
    }

    /// <summary>
    /// Builds the signed-in user's profile from two requests: public info, then the latest score
    /// record for the balance.
    /// </summary>
    public async Task<DesktopAccountProfile> GetAccountProfileAsync(
        CancellationToken cancellationToken = default)
    {
        // accountProfileOnly skips the gallery-enabled check, so this works in distributions where
        // browsing and downloads throw NotSupportedException.
        var options = GetOptions(accountProfileOnly: true);
        var userId = RequireAuthenticatedUserId(options, "个人主页");
        var uri = new Uri(options.BaseAddress, $"api/v2/users/public-info?userId={Uri.EscapeDataString(userId)}");
        var profile = await GetJsonAsync<PublicUserDto>(options, uri, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Gallery 个人资料为空。");
        // Only the first record is requested (perPage=1); its balance is the figure used here.
        var scoreUri = new Uri(
            options.BaseAddress,
            $"api/v1/user-score-records?pageIndex=0&perPage=1&userId={Uri.EscapeDataString(userId)}");
        var scorePage = await GetJsonAsync<ScorePageDto>(options, scoreUri, cancellationToken).ConfigureAwait(false)
            ?? new ScorePageDto(0, []);
        // With no records the balance is 0, and a negative balance is also clamped to 0.
        var balance = Math.Max(0, scorePage.Data?.FirstOrDefault()?.Balance ?? 0);

        // A blank display name becomes a fixed placeholder, a display id of zero or less becomes
        // null, and the social counts are clamped to zero.
        return new DesktopAccountProfile(
            string.IsNullOrWhiteSpace(profile.DisplayName) ? "Brinelor 用户" : profile.DisplayName.Trim(),
            profile.DisplayId > 0 ? profile.DisplayId : null,
            profile.Description?.Trim() ?? string.Empty,
            TryAbsoluteUri(profile.Avatar),
            Math.Max(0, profile.FollowingCount),
            Math.Max(0, profile.FollowerCount),
            Math.Max(0, profile.ReceivedLikeCount),
            balance);
    }

    /// <summary>
    /// Returns null when the item has no HTTPS thumbnail link; otherwise the image bytes, under the
    /// same checks as every image download.
    /// </summary>
    public async Task<byte[]?> DownloadThumbnailAsync(
        DesktopGalleryItem item,
        CancellationToken cancellationToken = default)
    {
        // Checked before the null check on item, so a disabled gallery reports
        // NotSupportedException even for a null argument.
        EnsureGalleryEnabled();
        ArgumentNullException.ThrowIfNull(item);
        return item.ThumbnailUri is null ? null : await DownloadImageAsync(item.ThumbnailUri, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the other image downloads, this skips EnsureGalleryEnabled, matching the profile path
    /// that works with the gallery off.
    /// </summary>
    public async Task<byte[]?> DownloadAccountAvatarAsync(
        DesktopAccountProfile profile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.AvatarUri is null ? null : await DownloadImageAsync(profile.AvatarUri, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same contract as DownloadThumbnailAsync, but for a theme cover.
    /// </summary>
    public async Task<byte[]?> DownloadThemeThumbnailAsync(
        DesktopGalleryTheme theme,
        CancellationToken cancellationToken = default)
    {
        EnsureGalleryEnabled();
        ArgumentNullException.ThrowIfNull(theme);
        return theme.ThumbnailUri is null ? null : await DownloadImageAsync(theme.ThumbnailUri, cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]?> DownloadImageAsync(Uri uri, CancellationToken cancellationToken)
    {
        ValidateDownloadUri(uri);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var contentType = response.Content.Headers.ContentType?.MediaType;
        // A missing Content-Type is rejected as well, not only a non-image one.
        if (contentType is null || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Gallery 缩略图响应不是图片。");
        }

        var contentLength = response.Content.Headers.ContentLength;
        // A missing Content-Length passes this check; the body length is then enforced after
        // reading instead.
        if (contentLength is <= 0 or > MaximumThumbnailBytes)
        {
            throw new InvalidDataException("Gallery 缩略图为空或超过 8 MB。");
        }

        var payload = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // With Content-Length 5,000 and only 4,900 bytes read, this throws; without a header only
        // the zero and 8 MiB bounds apply.
        if (payload.Length <= 0 || payload.Length > MaximumThumbnailBytes || (contentLength is not null && payload.Length != contentLength.Value))
        {
            throw new InvalidDataException("Gallery 缩略图长度无效。");
        }

        return payload;
    }

    /// <summary>
    /// Downloads an item's primary STL into the library's Models folder under a unique name and
    /// returns the final path, the byte count and the item id.
    /// </summary>
    public async Task<DesktopGalleryDownloadResult> DownloadPrimaryStlAsync(
        DesktopGalleryItem item,
        CancellationToken cancellationToken = default,
        IProgress<DesktopGalleryDownloadProgress>? progress = null)
    {
        var options = GetOptions();
        ArgumentNullException.ThrowIfNull(item);
        // Checks run in order: the item needs a primary STL, then server permission, then a size
        // within the cap.
        var mesh = item.PrimaryStl ?? throw new InvalidOperationException("该模型组没有可下载的 STL。");
        if (!item.CanDownload)
        {
            throw new UnauthorizedAccessException("该模型的服务端许可状态不允许下载。");
        }
        // An ExpectedLength of 0 passes here; the later equality check also skips that case.
        if (mesh.ExpectedLength > MaximumModelBytes)
        {
            throw new InvalidDataException("云端 STL 超过 256 MB 安全上限。");
        }

        var requestUri = mesh.DownloadUri;
        // With UsesHongKongApi set, the mesh URL is replaced by a signed URL fetched from the API
        // with the bearer token; otherwise the listed mesh URL is used directly.
        if (options.UsesHongKongApi)
        {
            progress?.Report(new DesktopGalleryDownloadProgress("Authorizing", 0, null));
            var userId = RequireAuthenticatedUserId(options, "模型下载");
            var path = $"api/v2/mesh-groups/{Uri.EscapeDataString(item.Id)}/meshfiles/{Uri.EscapeDataString(mesh.Id)}/download-url";
            // This goes through GetPayloadAsync, so the 16 MiB response cap and the token rules
            // apply to the signed-URL response as well.
            var payload = await GetPayloadAsync(options, new Uri(options.BaseAddress, path), cancellationToken).ConfigureAwait(false);
            var response = System.Text.Encoding.UTF8.GetString(payload).Trim();
            // The body may be a bare URL or a JSON string literal; a quoted body is unescaped
            // through the JSON deserializer.
            if (response.StartsWith('"')) response = JsonSerializer.Deserialize<string>(response) ?? string.Empty;
            if (response.Length > 8192)
            {
                throw new InvalidDataException("Gallery 文件授权地址超过长度上限。");
            }
            // Only an absolute URL is accepted; scheme and host are checked afterwards.
            if (!Uri.TryCreate(response, UriKind.Absolute, out var signed))
            {
                throw new InvalidDataException("Gallery 未提供有效的文件下载授权地址。");
            }
            // Upgrade only the known object-storage hosts; never downgrade a server-provided HTTPS URL or trust an arbitrary host.
            var upgrade = signed.Scheme == Uri.UriSchemeHttp && signed.Host is
                "model-storage-test.example" or "model-storage-hk.example";
            // Only http on port 80 is rewritten to https on the default port. Any other http URL
            // is left unchanged and then fails ValidateDownloadUri below.
            requestUri = upgrade && signed.Port == 80
                ? new UriBuilder(signed) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri
                : signed;
        }
        // Applies to both paths, so a listed mesh URL must also be non-loopback HTTPS with no user
        // info.
        ValidateDownloadUri(requestUri);
        // The folder is created if absent, which does nothing when it already exists.
        var modelsDirectory = Path.Combine(options.LibraryRoot, "Models");
        Directory.CreateDirectory(modelsDirectory);
        var fileName = BuildFileName(item, mesh);
        // The name is chosen before downloading, so a file created under that name in the meantime
        // makes File.Move fail and triggers cleanup.
        var destination = CreateAvailablePath(modelsDirectory, fileName);
        // A random suffix keeps parallel downloads of the same model from sharing a temporary
        // file.
        var temporaryPath = destination + ".part-" + Guid.NewGuid().ToString("N");
        // Records whether the move has happened, so the catch block knows whether the final file
        // is its own to delete.
        var destinationCommitted = false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            progress?.Report(new DesktopGalleryDownloadProgress("Connecting", 0, null));
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // 401 and 403 on the file request are reported as a friendly InvalidOperationException
            // rather than the generic HTTP error.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                throw new InvalidOperationException("该模型暂时无法下载：服务器未提供有效的文件访问授权。请稍后重试或选择其他模型。");
            }
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;
            // Unlike images, a missing Content-Length is rejected here, because the final check
            // compares against it.
            if (contentLength is not > 0 || contentLength > MaximumModelBytes)
            {
                throw new InvalidDataException("云端 STL 长度缺失、为空或超过 256 MB。");
            }

            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            long copied = 0;
            progress?.Report(new DesktopGalleryDownloadProgress("Receiving", 0, contentLength));
            // Progress is throttled to at most one Receiving report per 200 ms of elapsed time.
            var progressClock = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;
            // CreateNew fails if the temporary path somehow exists, and WriteThrough asks the OS
            // to write through its cache to disk.
            await using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                var buffer = new byte[128 * 1024];
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    copied += read;
                    if (copied > MaximumModelBytes)
                    {
                        throw new InvalidDataException("云端 STL 实际内容超过 256 MB。");
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Example: reads finishing at 150 ms and 260 ms give one report at 260 ms,
                    // because only then has 200 ms passed since the last report at zero.
                    if (progressClock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(200))
                    {
                        progress?.Report(new DesktopGalleryDownloadProgress("Receiving", copied, contentLength));
                        lastReport = progressClock.Elapsed;
                    }
                }
                progress?.Report(new DesktopGalleryDownloadProgress("Verifying", copied, contentLength));
                // Three checks: at least one byte, exactly the Content-Length, and the metadata
                // length when that is positive. For example, 1,048,576 advertised but 1,000,000
                // received throws.
                if (copied <= 0 || copied != contentLength!.Value ||
                    (mesh.ExpectedLength > 0 && copied != mesh.ExpectedLength))
                {
                    throw new InvalidDataException("云端 STL 长度与服务端元数据不一致。");
                }
                // Flushing happens inside the using block, after verification, so the file is
                // complete before the stream closes and the move runs.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // File.Move does not overwrite, so an existing destination throws, and the catch block
            // removes the temporary file.
            File.Move(temporaryPath, destination);
            destinationCommitted = true;
            // The origin record is written after the move; if it fails, destinationCommitted is
            // true and the catch block deletes the moved file as well.
            await DesktopGalleryOriginMetadata.WriteAsync(
                    destination,
                    item.Id,
                    item.Name,
                    DateTimeOffset.UtcNow,
                    cancellationToken)
                .ConfigureAwait(false);
            return new DesktopGalleryDownloadResult(destination, copied, item.Id);
        }
        catch
        {
            // File.Delete does nothing for a missing file, so this is harmless when the temporary
            // file was never created or was already moved.
            File.Delete(temporaryPath);
            DesktopGalleryOriginMetadata.Delete(destination);
            if (destinationCommitted) File.Delete(destination);
            throw;
        }
    }

    /// <summary>
    /// Fetches and deserializes a JSON body; a literal JSON null becomes InvalidDataException, so
    /// callers never get a null result.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(
        DesktopGalleryOptions options,
        Uri uri,
        CancellationToken cancellationToken)
    {
        var payload = await GetPayloadAsync(options, uri, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(payload, _jsonOptions)
            ?? throw new InvalidDataException("Gallery 响应缺少有效 JSON 数据。");
    }

    /// <summary>
    /// Performs an authenticated-if-allowed GET and returns a non-empty body of at most 16 MiB.
    /// Non-success status codes throw through EnsureSuccessStatusCode.
    /// </summary>
    private async Task<byte[]> GetPayloadAsync(
        DesktopGalleryOptions options,
        Uri uri,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        var accessToken = GetAccessToken();
        // The token goes only to URIs that the options accept, which keeps it off hosts they do
        // not cover.
        if (accessToken is not null && options.CanSendAuthorizationTo(uri))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var contentLength = response.Content.Headers.ContentLength;

        // A null Content-Length makes this comparison false, so size is then enforced only after
        // the full read.
        if (contentLength > MaximumJsonBytes)
        {
            throw new InvalidDataException("Gallery 响应超过 16 MB 安全上限。");
        }

        var payload = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // An empty body is treated as an error, so a 204-style empty success never reaches the
        // deserializer.
        if (payload.Length <= 0 || payload.Length > MaximumJsonBytes)
        {
            throw new InvalidDataException("Gallery 响应为空或超过 16 MB 安全上限。");
        }

        return payload;
    }

    /// <summary>
    /// Turns a server item into the client model; callers have already ensured Id and Name are
    /// non-blank, which the null-forgiving uses below rely on.
    /// </summary>
    private static DesktopGalleryItem MapItem(GalleryItemDto item, bool hasAccessToken)
    {
        // Meshes need an id and an absolute URL of any scheme; ValidateDownloadUri later enforces
        // HTTPS on the one that is downloaded.
        var meshes = (item.Meshes ?? [])
            .Where(mesh => !string.IsNullOrWhiteSpace(mesh.Id)
                && !string.IsNullOrWhiteSpace(mesh.MeshUrl)
                && Uri.TryCreate(mesh.MeshUrl, UriKind.Absolute, out _))
            .Select(mesh => new DesktopGalleryMesh(
                mesh.Id!,
                string.IsNullOrWhiteSpace(mesh.Name) ? "model" : mesh.Name.Trim(),
                new Uri(mesh.MeshUrl!, UriKind.Absolute),
                mesh.Format ?? string.Empty,
                Math.Max(0, mesh.Length)))
            .ToArray();
        // Thumbnail choice: the first image whose build type is not "system", then the first
        // image, then the first mesh thumbnail; each must be absolute HTTPS.
        var thumbnail = TryAbsoluteUri(item.Images?.FirstOrDefault(image => !string.Equals(image.BuildType, "system", StringComparison.OrdinalIgnoreCase))?.Url)
            ?? TryAbsoluteUri(item.Images?.FirstOrDefault()?.Url)
            ?? TryAbsoluteUri(item.Meshes?.FirstOrDefault()?.ThumbnailUrl);
        // The creator falls back from display name to name to a placeholder. The download count
        // sums the counts of meshes that survived filtering, each looked up by id. CanDownload
        // also requires a usable token.
        return new DesktopGalleryItem(
            item.Id!,
            item.DisplayId,
            item.Name!.Trim(),
            string.IsNullOrWhiteSpace(item.Creator?.DisplayName) ? item.Creator?.Name?.Trim() ?? "未知作者" : item.Creator.DisplayName.Trim(),
            thumbnail,
            Math.Max(0, meshes.Sum(mesh => item.Meshes?.FirstOrDefault(source => source.Id == mesh.Id)?.DownloadCount ?? 0)),
            Math.Max(0, item.CollectedCount),
            item.CanDownload && hasAccessToken,
            (item.CategoryIds ?? []).Distinct().ToArray(),
            meshes,
            item.Accessibility?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Keeps items with an id and a name, public ones when requirePublic is set, and an upload
    /// status that is blank or "completed" (case-insensitive).
    /// </summary>
    private DesktopGalleryItem[] MapPageItems(
        DesktopGalleryOptions options,
        GalleryPageDto? page,
        bool requirePublic) => (page?.Data ?? [])
        .Where(item => !string.IsNullOrWhiteSpace(item.Id) &&
                       !string.IsNullOrWhiteSpace(item.Name) &&
                       (!requirePublic || string.Equals(item.Accessibility, "public", StringComparison.OrdinalIgnoreCase)) &&
                       (string.IsNullOrWhiteSpace(item.UploadStatus) || string.Equals(item.UploadStatus, "completed", StringComparison.OrdinalIgnoreCase)))
        .Select(item => MapItem(item, HasAccessToken(options)))
        .ToArray();

    /// <summary>
    /// Any value that is not an absolute HTTPS URL, including http links and null, becomes null.
    /// </summary>
    private static Uri? TryAbsoluteUri(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;

    /// <summary>
    /// Resolves the current options, after checking the gallery is enabled unless
    /// accountProfileOnly is set; a provider that returns null is turned into
    /// InvalidOperationException.
    /// </summary>
    private DesktopGalleryOptions GetOptions(bool accountProfileOnly = false)
    {
        // Account identity is intentionally available before the visible model
        // gallery is enabled; every gallery browse/model operation remains gated.
        if (!accountProfileOnly) EnsureGalleryEnabled();
        return _optionsProvider()
            ?? throw new InvalidOperationException("Gallery 配置不可用。");
    }

    /// <summary>
    /// A distribution-wide switch: when off, every browse and model operation throws
    /// NotSupportedException before any request.
    /// </summary>
    private static void EnsureGalleryEnabled()
    {
        if (!DesktopDistributionPolicy.GalleryEnabled)
            throw new NotSupportedException("Online model library is unavailable in this distribution.");
    }

    /// <summary>
    /// Requires both a shape-valid token and permission to send authorization to the API base; the
    /// options decide the latter.
    /// </summary>
    private bool HasAccessToken(DesktopGalleryOptions options) =>
        options.CanSendAuthorizationTo(new Uri(options.BaseAddress, "api/")) && GetAccessToken() is not null;

    /// <summary>
    /// Used only for the collection category's flag; it needs a token and a user id, each passing
    /// its checks.
    /// </summary>
    private bool HasAuthenticatedIdentity(DesktopGalleryOptions options) =>
        HasAccessToken(options) && GetUserId() is not null;

    /// <summary>
    /// Returns the validated user id, or throws UnauthorizedAccessException with the scope text
    /// prepended to a fixed message.
    /// </summary>
    private string RequireAuthenticatedUserId(DesktopGalleryOptions options, string scope) =>
        GetUserId() is { } userId && HasAccessToken(options)
            ? userId
            : throw new UnauthorizedAccessException(scope + "需要有效的 Desktop 账号会话。");

    /// <summary>
    /// Shared bounds for the owner browser: pages 0 to 10,000, 1 to 100 items.
    /// </summary>
    private static void ValidatePageArguments(int pageIndex, int perPage)
    {
        if (pageIndex is < 0 or > 10_000) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        if (perPage is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(perPage));
    }

    /// <summary>
    /// Returns the trimmed token only if it is 16 to 8192 characters with no control characters,
    /// otherwise null, so a bad value is treated as signed out.
    /// </summary>
    private string? GetAccessToken()
    {
        // Require a realistic bearer credential shape before attaching it to HTTPS requests.
        var value = _accessTokenProvider()?.Trim();
        return value is { Length: >= 16 and <= 8192 } && !value.Any(char.IsControl) ? value : null;
    }

    /// <summary>
    /// The trimmed user id must be 1 to 256 characters with no control characters; otherwise
    /// callers treat the user as signed out.
    /// </summary>
    private string? GetUserId()
    {
        var value = _userIdProvider()?.Trim();
        return value is { Length: >= 1 and <= 256 } && !value.Any(char.IsControl) ? value : null;
    }

    /// <summary>
    /// Accepts only absolute HTTPS URIs that are not loopback and carry no user info; anything else
    /// throws InvalidDataException.
    /// </summary>
    private static void ValidateDownloadUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.IsLoopback ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("Gallery STL 必须来自无用户信息的公网 HTTPS 地址。");
        }
    }

    /// <summary>
    /// Builds an .stl name from the item and mesh names, with a fallback built from the display id.
    /// </summary>
    private static string BuildFileName(DesktopGalleryItem item, DesktopGalleryMesh mesh) =>
        Shared.PortableFileName.FileName(item.Name + "-" + mesh.Name, ".stl", $"gallery-{item.DisplayId}");

    /// <summary>
    /// Returns the first free path: the name itself, then "name (2).stl" up to "name (9999).stl";
    /// after that it throws IOException.
    /// </summary>
    private static string CreateAvailablePath(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        if (!File.Exists(path)) return path;
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        // Example: when "Cube-model.stl" and "Cube-model (2).stl" exist, the loop returns
        // "Cube-model (3).stl".
        for (var index = 2; index < 10_000; index++)
        {
            path = Path.Combine(directory, $"{baseName} ({index}).stl");
            if (!File.Exists(path)) return path;
        }
        throw new IOException("本地模型库存在过多同名 Gallery 文件。");
    }

    private static string LocalizeCategory(
        int id,
        string? fallback,
        IDesktopLocalizationService texts)
    {
        // Ids 0 to 9 always use local text; other ids use the trimmed server text, or a formatted
        // unknown label, so id 12 with blank text gets the unknown label for 12.
        return id is >= 0 and <= 9
            ? texts[$"Gallery.Category.{id}"]
            : !string.IsNullOrWhiteSpace(fallback)
                ? fallback.Trim()
                : texts.Format("Gallery.Category.Unknown", id);
    }

    /// <summary>
    /// Category entry as sent by the server; the index orders the list and the text is the fallback
    /// name for ids above 9.
    /// </summary>
    private sealed record CategoryDto(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("index")] int Index,
        [property: JsonPropertyName("text")] string? Text);

    /// <summary>
    /// Paged model response; Count is the server's total across all pages, not the length of Data.
    /// </summary>
    private sealed record GalleryPageDto(
        [property: JsonPropertyName("count")] long Count,
        [property: JsonPropertyName("data")] GalleryItemDto[]? Data);

    private sealed record ThemePageDto(
        [property: JsonPropertyName("count")] long Count,
        [property: JsonPropertyName("data")] ThemeDto[]? Data);

    /// <summary>
    /// Shared by theme listings and theme detail; MeshGroups is present only in detail responses
    /// and defaults to null.
    /// </summary>
    private sealed record ThemeDto(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("description")] string? Description,
        [property: JsonPropertyName("coverUrl")] string? CoverUrl,
        [property: JsonPropertyName("images")] ImageDto[]? Images,
        [property: JsonPropertyName("meshGroups")] GalleryItemDto[]? MeshGroups = null);

    private sealed record PublicUserDto(
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("displayId")] int DisplayId,
        [property: JsonPropertyName("description")] string? Description,
        [property: JsonPropertyName("avatar")] string? Avatar,
        [property: JsonPropertyName("followingCount")] int FollowingCount,
        [property: JsonPropertyName("followerCount")] int FollowerCount,
        [property: JsonPropertyName("receivedLikeCount")] int ReceivedLikeCount);

    private sealed record ScorePageDto(
        [property: JsonPropertyName("count")] long Count,
        [property: JsonPropertyName("data")] ScoreRecordDto[]? Data);

    private sealed record ScoreRecordDto(
        [property: JsonPropertyName("balance")] int Balance);

    /// <summary>
    /// Raw model group; bool and int fields default to false or 0 when absent from the JSON, so a
    /// missing canDownload means not downloadable.
    /// </summary>
    private sealed record GalleryItemDto(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("displayId")] int DisplayId,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("creator")] CreatorDto? Creator,
        [property: JsonPropertyName("images")] ImageDto[]? Images,
        [property: JsonPropertyName("meshes")] MeshDto[]? Meshes,
        [property: JsonPropertyName("collectedCount")] int CollectedCount,
        [property: JsonPropertyName("categoryIds")] int[]? CategoryIds,
        [property: JsonPropertyName("accessibility")] string? Accessibility,
        [property: JsonPropertyName("uploadStatus")] string? UploadStatus,
        [property: JsonPropertyName("canDownload")] bool CanDownload);

    /// <summary>
    /// Owner detail response; only the download capability is read from it.
    /// </summary>
    private sealed record OwnerMeshDetailDto(
        [property: JsonPropertyName("capabilities")] OwnerMeshCapabilitiesDto? Capabilities);

    private sealed record OwnerMeshCapabilitiesDto(
        [property: JsonPropertyName("canDownload")] bool CanDownload);

    private sealed record CreatorDto(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("displayName")] string? DisplayName);

    private sealed record ImageDto(
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("buildType")] string? BuildType);

    /// <summary>
    /// Raw mesh entry; a missing length deserializes as 0, which turns off the metadata length
    /// check during download.
    /// </summary>
    private sealed record MeshDto(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("meshUrl")] string? MeshUrl,
        [property: JsonPropertyName("thumbnailUrl")] string? ThumbnailUrl,
        [property: JsonPropertyName("format")] string? Format,
        [property: JsonPropertyName("length")] long Length,
        [property: JsonPropertyName("downloadCount")] int DownloadCount);
}
