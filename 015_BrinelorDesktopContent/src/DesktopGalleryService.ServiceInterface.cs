/*
 * Declares the gallery contract used by the desktop client. It lists categories, and pages models
 * by search, category, collection or owner. It also pages featured themes and reads their details,
 * reads the account profile, and downloads avatars, thumbnails and a primary STL file. Paged calls
 * take a page index and page size, and every method is asynchronous and takes a CancellationToken.
 */
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

public interface IDesktopGalleryService
{
    /// <summary>
    /// The language parameter defaults to zh-CN and comes after the token, so a caller that sets
    /// only the language must pass it by name.
    /// </summary>
    Task<IReadOnlyList<DesktopGalleryCategory>> GetCategoriesAsync(
        CancellationToken cancellationToken = default,
        string language = "zh-CN");

    /// <summary>
    /// searchText and categoryId are nullable, which lets a caller browse without a text filter or
    /// a category.
    /// </summary>
    Task<DesktopGalleryPage> BrowseAsync(
        int pageIndex,
        int perPage,
        string? searchText,
        int? categoryId,
        CancellationToken cancellationToken = default,
        string language = "zh-CN");

    Task<DesktopGalleryPage> BrowseCollectionAsync(
        int pageIndex,
        int perPage,
        CancellationToken cancellationToken = default,
        string language = "zh-CN");

    Task<DesktopGalleryPage> BrowseOwnerAsync(
        int pageIndex,
        int perPage,
        CancellationToken cancellationToken = default,
        string language = "zh-CN");

    Task<DesktopGalleryThemePage> BrowseFeaturedThemesAsync(
        int pageIndex,
        int perPage,
        CancellationToken cancellationToken = default,
        string language = "zh-CN");

    Task<DesktopGalleryThemeDetail> GetThemeDetailAsync(
        string themeId,
        CancellationToken cancellationToken = default,
        string language = "zh-CN");

    Task<DesktopAccountProfile> GetAccountProfileAsync(
        CancellationToken cancellationToken = default);

    Task<byte[]> DownloadAccountAvatarAsync(
        DesktopAccountProfile profile,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Image downloads return raw bytes, so decoding the image is left to the caller.
    /// </summary>
    Task<byte[]> DownloadThumbnailAsync(
        DesktopGalleryItem item,
        CancellationToken cancellationToken = default);

    Task<byte[]> DownloadThemeThumbnailAsync(
        DesktopGalleryTheme theme,
        CancellationToken cancellationToken = default);

    Task<DesktopGalleryDownloadResult> DownloadPrimaryStlAsync(
        DesktopGalleryItem item,
        CancellationToken cancellationToken = default,
        IProgress<DesktopGalleryDownloadProgress>? progress = null);
}

public enum DesktopGalleryCategoryKind
{
    Collection,
    Featured,
    Recommendation,
    Server
}
