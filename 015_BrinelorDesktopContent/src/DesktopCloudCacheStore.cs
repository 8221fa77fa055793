/*
 * Keeps cloud content on disk as files named by the SHA-256 of a composite key. SaveAsync and
 * LoadAsync store typed values as JSON together with their UTC store time. Images are stored as
 * raw .bin bytes, and the file's last write time serves as their store time. Every write goes
 * through WriteAtomicAsync, so the target is only ever replaced by a fully written file. Loads
 * return null for missing or unreadable entries; otherwise they report freshness against the
 * window set in the constructor, 30 minutes by default.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

/// <summary>
/// Offline copy of cloud content (account profile, gallery, theme, owned and collected pages,
/// categories and images) under the user data root. Entries are keyed by region, user, page and
/// language; a value older than the freshness window is still returned, marked not fresh.
/// </summary>
public sealed class DesktopCloudCacheStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    private readonly TimeSpan _freshFor;

    public DesktopCloudCacheStore(string? rootDirectory = null, TimeSpan? freshFor = null)
    {
        // The root is made absolute once, so every file path built later is absolute.
        _root = Path.GetFullPath(rootDirectory ?? Path.Combine(DesktopUserDataPaths.Root, "cloud-cache"));
        _freshFor = freshFor ?? TimeSpan.FromMinutes(30);
    }

    public Task SaveAccountProfileAsync(DesktopAccountRegion region, string userId, DesktopAccountProfile profile, CancellationToken cancellationToken = default) =>
        SaveAsync(Key("profile", region, userId), profile, cancellationToken);

    public Task<DesktopCloudCacheValue<DesktopAccountProfile>?> LoadAccountProfileAsync(DesktopAccountRegion region, string userId, CancellationToken cancellationToken = default) =>
        LoadAsync<DesktopAccountProfile>(Key("profile", region, userId), cancellationToken);

    /// <summary>
    /// The language, page index and page size are all part of the key, so each combination is a
    /// separate entry. Saves and loads that both omit the language use zh-CN and find each other.
    /// </summary>
    public Task SaveOwnerPageAsync(DesktopAccountRegion region, string userId, int pageIndex, int pageSize, DesktopGalleryPage page, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        SaveAsync(Key("owner", region, userId, pageIndex, pageSize, language), page, cancellationToken);

    public Task<DesktopCloudCacheValue<DesktopGalleryPage>?> LoadOwnerPageAsync(DesktopAccountRegion region, string userId, int pageIndex, int pageSize, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        LoadAsync<DesktopGalleryPage>(Key("owner", region, userId, pageIndex, pageSize, language), cancellationToken);

    public Task SaveCollectionPageAsync(DesktopAccountRegion region, string userId, int pageIndex, int pageSize, DesktopGalleryPage page, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        SaveAsync(Key("collection", region, userId, pageIndex, pageSize, language), page, cancellationToken);

    public Task<DesktopCloudCacheValue<DesktopGalleryPage>?> LoadCollectionPageAsync(DesktopAccountRegion region, string userId, int pageIndex, int pageSize, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        LoadAsync<DesktopGalleryPage>(Key("collection", region, userId, pageIndex, pageSize, language), cancellationToken);

    /// <summary>
    /// A null userId becomes an empty key part, so anonymous categories share one entry per region
    /// and language.
    /// </summary>
    public Task SaveCategoriesAsync(DesktopAccountRegion region, string? userId, IReadOnlyList<DesktopGalleryCategory> categories, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        SaveAsync(Key("categories", region, userId, language), categories, cancellationToken);

    public Task<DesktopCloudCacheValue<IReadOnlyList<DesktopGalleryCategory>>?> LoadCategoriesAsync(DesktopAccountRegion region, string? userId, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        LoadAsync<IReadOnlyList<DesktopGalleryCategory>>(Key("categories", region, userId, language), cancellationToken);

    public Task SaveThemePageAsync(DesktopAccountRegion region, string? userId, int pageIndex, int pageSize, DesktopGalleryThemePage page, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        SaveAsync(Key("themes", region, userId, pageIndex, pageSize, language), page, cancellationToken);

    public Task<DesktopCloudCacheValue<DesktopGalleryThemePage>?> LoadThemePageAsync(DesktopAccountRegion region, string? userId, int pageIndex, int pageSize, CancellationToken cancellationToken = default, string language = "zh-CN") =>
        LoadAsync<DesktopGalleryThemePage>(Key("themes", region, userId, pageIndex, pageSize, language), cancellationToken);

    public Task SaveGalleryPageAsync(DesktopGalleryCacheQuery query, DesktopGalleryPage page, CancellationToken cancellationToken = default) =>
        SaveAsync(GalleryKey(query), page, cancellationToken);

    public Task<DesktopCloudCacheValue<DesktopGalleryPage>?> LoadGalleryPageAsync(DesktopGalleryCacheQuery query, CancellationToken cancellationToken = default) =>
        LoadAsync<DesktopGalleryPage>(GalleryKey(query), cancellationToken);

    /// <summary>Images are kept as raw bytes; an empty payload is not stored.</summary>
    public async Task SaveImageAsync(Uri uri, byte[] payload, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentNullException.ThrowIfNull(payload);
        // An empty image is refused here, matching LoadImageAsync, which treats an empty file as
        // absent.
        if (payload.Length == 0) throw new InvalidDataException("缓存图片为空。");
        await WriteAtomicAsync(PathOf("image|" + uri.AbsoluteUri, ".bin"), payload, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DesktopCloudCacheValue<byte[]>?> LoadImageAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var path = PathOf("image|" + uri.AbsoluteUri, ".bin");
        if (!File.Exists(path)) return null;
        var payload = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        if (payload.Length == 0) return null;
        // The file's UTC write time serves as the store time, so copying or touching the file
        // changes its freshness.
        var storedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
        return new DesktopCloudCacheValue<byte[]>(payload, storedAt, IsFresh(storedAt));
    }

    private async Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The store time is stamped at save and travels inside the JSON, unlike images.
        var entry = new CacheEntry<T>(DateTimeOffset.UtcNow, value);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(entry, JsonOptions);
        await WriteAtomicAsync(PathOf(key, ".json"), bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A missing or unreadable entry reads as no entry.</summary>
    private async Task<DesktopCloudCacheValue<T>?> LoadAsync<T>(string key, CancellationToken cancellationToken)
    {
        var path = PathOf(key, ".json");
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            // Only JsonException is caught; I/O errors and cancellation reach the caller.
            var entry = await JsonSerializer.DeserializeAsync<CacheEntry<T>>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            // Both a null entry and an entry whose value is null read as absent.
            return entry is null || entry.Value is null ? null : new DesktopCloudCacheValue<T>(entry.Value, entry.StoredAtUtc, IsFresh(entry.StoredAtUtc));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The boundary is inclusive: with the 30-minute default, an entry stored exactly 30 minutes
    /// ago is still fresh and one stored 31 minutes ago is not.
    /// </summary>
    private bool IsFresh(DateTimeOffset storedAtUtc) => DateTimeOffset.UtcNow - storedAtUtc <= _freshFor;

    /// <summary>
    /// Parts are joined with '|': kind "owner", user "u1", page 0, size 20 and language "zh-CN"
    /// give "owner|&lt;region name&gt;|u1|0|20|zh-CN", with a null user as an empty part.
    /// </summary>
    private static string Key(string kind, DesktopAccountRegion region, string? userId, params object[] parts) =>
        string.Join('|', new object[] { kind, region, userId ?? string.Empty }.Concat(parts));

    /// <summary>
    /// A null CategoryId becomes an empty part, so the remaining fields keep their positions in the
    /// key.
    /// </summary>
    private static string GalleryKey(DesktopGalleryCacheQuery query) =>
        Key("gallery", query.Region, query.UserId, query.CategoryKind, query.CategoryId?.ToString() ?? string.Empty,
            query.SearchText, query.PageIndex, query.PageSize, query.LanguageCode);

    /// <summary>
    /// The lower-case hex SHA-256 of the UTF-8 key gives a 64-character file name plus the
    /// extension. All entries sit flat in the root.
    /// </summary>
    private string PathOf(string key, string extension) =>
        Path.Combine(_root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant() + extension);

    private static async Task WriteAtomicAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each write gets its own temporary name, so concurrent writers to one key never share a
        // temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            // The target is only replaced after the temporary file is completely written.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file left by a failed or cancelled write; after a successful
            // move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// The JSON shape of a stored entry: store time first, then the value.
    /// </summary>
    private sealed record CacheEntry<T>(DateTimeOffset StoredAtUtc, T Value);
}
