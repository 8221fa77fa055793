/*
 * Runs a one-shot check of the gallery service when the process is started with the diagnostic
 * flag, then writes the result as indented JSON to a path taken from an environment variable. It
 * builds the content and gallery services and fetches categories, two pages of models and two
 * pages of featured themes. It also downloads and decodes the first thumbnail of each, and can
 * download one STL into a separate root. Any failure other than the caller's cancellation becomes
 * a smaller failure payload, so a status file is written in both cases. The boolean result tells
 * the caller whether diagnostic mode was taken.
 */
using System.Text.Json;
using Brinelor.Desktop.Content;
using SkiaSharp;

namespace Brinelor.Desktop.App.Services;

/// <summary>使用真实进程内存中的 Token 验证打印列表 Gallery 的端到端数据路径。</summary>
public static class GalleryRuntimeDiagnostics
{
    private const string DiagnosticArgument = "--gallery-diagnostic";

    public static async Task<bool> TryRunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        // Without the flag the method returns false and does nothing else.
        if (!arguments.Contains(DiagnosticArgument, StringComparer.Ordinal))
        {
            return false;
        }

        string? outputPath = Environment.GetEnvironmentVariable("BRINELOR_DESKTOP_GALLERY_STATUS_FILE");
        // With the flag but no absolute output path, it still returns true to signal diagnostic
        // mode, but does no network work and writes no file.
        if (string.IsNullOrWhiteSpace(outputPath) || !Path.IsPathFullyQualified(outputPath))
        {
            return true;
        }

        object payload;
        try
        {
            var contentService = new LocalDesktopContentService();
            var options = DesktopGalleryOptions.CreateDefault(contentService.LibraryRoot);
            // The 20-second timeout applies per request. A timeout surfaces as an
            // OperationCanceledException, which the catch filter records as a failure because the
            // caller's token was not cancelled.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
            var gallery = new DesktopGalleryService(http, options);
            IReadOnlyList<DesktopGalleryCategory> categories = await gallery.GetCategoriesAsync(cancellationToken);
            DesktopGalleryPage page = await gallery.BrowseAsync(pageIndex: 0, perPage: 12, searchText: null, categoryId: null, cancellationToken: cancellationToken);
            // The second page lets the distinct-ID count show whether paging returns new items:
            // two pages of 12 that share 2 IDs give 22.
            DesktopGalleryPage secondPage = await gallery.BrowseAsync(pageIndex: 1, perPage: 12, searchText: null, categoryId: null, cancellationToken: cancellationToken);
            DesktopGalleryThemePage themePage = await gallery.BrowseFeaturedThemesAsync(pageIndex: 0, perPage: 12, cancellationToken: cancellationToken);
            DesktopGalleryThemePage secondThemePage = await gallery.BrowseFeaturedThemesAsync(pageIndex: 1, perPage: 12, cancellationToken: cancellationToken);
            byte[]? thumbnail = page.Items.Count > 0
                ? await gallery.DownloadThumbnailAsync(page.Items[0], cancellationToken)
                : null;
            int thumbnailWidth = 0;
            int thumbnailHeight = 0;
            // Decoding checks that the bytes form an image. An undecodable thumbnail throws, and
            // the whole run becomes the failure payload.
            if (thumbnail is { Length: > 0 })
            {
                using var stream = new MemoryStream(thumbnail, writable: false);
                using var decoded = SKBitmap.Decode(stream)
                    ?? throw new InvalidDataException("首张 Gallery 缩略图无法解码。");
                thumbnailWidth = decoded.Width;
                thumbnailHeight = decoded.Height;
            }
            byte[]? themeThumbnail = themePage.Items.Count > 0
                ? await gallery.DownloadThemeThumbnailAsync(themePage.Items[0], cancellationToken)
                : null;
            int themeThumbnailWidth = 0;
            int themeThumbnailHeight = 0;
            if (themeThumbnail is { Length: > 0 })
            {
                using var stream = new MemoryStream(themeThumbnail, writable: false);
                using var decoded = SKBitmap.Decode(stream)
                    ?? throw new InvalidDataException("首张 Gallery 主题封面无法解码。");
                themeThumbnailWidth = decoded.Width;
                themeThumbnailHeight = decoded.Height;
            }

            // The download fields start as not validated with zero bytes, and are overwritten only
            // if a download runs below.
            var summary = new Dictionary<string, object?>
            {
                ["IsAvailable"] = true,
                ["EndpointScheme"] = options.BaseAddress.Scheme,
                ["CategoryCount"] = categories.Count,
                ["TotalCount"] = page.TotalCount,
                ["PageItemCount"] = page.Items.Count,
                ["SecondPageItemCount"] = secondPage.Items.Count,
                ["CombinedDistinctItemCount"] = page.Items
                    .Concat(secondPage.Items)
                    .Select(item => item.Id)
                    .Distinct(StringComparer.Ordinal)
                    .Count(),
                ["ThemeTotalCount"] = themePage.TotalCount,
                ["ThemePageItemCount"] = themePage.Items.Count,
                ["SecondThemePageItemCount"] = secondThemePage.Items.Count,
                ["CombinedDistinctThemeCount"] = themePage.Items
                    .Concat(secondThemePage.Items)
                    .Select(theme => theme.Id)
                    .Distinct(StringComparer.Ordinal)
                    .Count(),
                ["CollectionCategoryEnabled"] = categories.FirstOrDefault(category => category.Kind == DesktopGalleryCategoryKind.Collection)?.IsEnabled == true,
                ["DownloadableStlCount"] = page.Items.Count(item => item.CanDownloadPrimaryStl),
                ["FirstThumbnailBytes"] = thumbnail?.Length ?? 0,
                ["FirstThumbnailWidth"] = thumbnailWidth,
                ["FirstThumbnailHeight"] = thumbnailHeight,
                ["FirstThemeThumbnailBytes"] = themeThumbnail?.Length ?? 0,
                ["FirstThemeThumbnailWidth"] = themeThumbnailWidth,
                ["FirstThemeThumbnailHeight"] = themeThumbnailHeight,
                ["DownloadValidated"] = false,
                ["DownloadedBytes"] = 0,
                ["Message"] = "公开 Gallery 分类、精选主题与推荐模型映射成功；未执行登录、收藏或打印。",
            };

            string? downloadRoot = Environment.GetEnvironmentVariable("BRINELOR_DESKTOP_GALLERY_DOWNLOAD_ROOT");
            // The STL download runs only when a second, absolute directory is configured.
            if (!string.IsNullOrWhiteSpace(downloadRoot) && Path.IsPathFullyQualified(downloadRoot))
            {
                // Among items with a downloadable STL of known positive length, picks the one with
                // the smallest expected length.
                DesktopGalleryItem? downloadable = page.Items
                    .Where(item => item.CanDownloadPrimaryStl && item.PrimaryStl.ExpectedLength > 0)
                    .OrderBy(item => item.PrimaryStl.ExpectedLength)
                    .FirstOrDefault();
                if (downloadable is null)
                {
                    summary["DownloadBlockedReason"] = "当前进程没有 Desktop Access Token，或首屏没有获授权 STL。";
                }
                else
                {
                    // The with-expression copies the options with a different library root, so the
                    // file lands under the configured directory while the same HttpClient is
                    // shared.
                    var downloadGallery = new DesktopGalleryService(http, options with { LibraryRoot = Path.GetFullPath(downloadRoot) });
                    DesktopGalleryDownloadResult result = await downloadGallery.DownloadPrimaryStlAsync(downloadable, cancellationToken);
                    summary["DownloadValidated"] = true;
                    summary["DownloadedBytes"] = result.SizeBytes;
                    summary["DownloadedFileName"] = Path.GetFileName(result.Path);
                }
            }

            payload = summary;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The failure payload is an anonymous object with fewer fields than the success
            // dictionary, and it records only the exception's type name.
            payload = new
            {
                IsAvailable = false,
                EndpointScheme = string.Empty,
                CategoryCount = 0,
                TotalCount = 0,
                PageItemCount = 0,
                SecondPageItemCount = 0,
                CombinedDistinctItemCount = 0,
                ThemeTotalCount = 0,
                Message = "Gallery 诊断失败：" + exception.GetType().Name,
            };
        }

        // Creates the parent directory first. A path with no directory name throws here, outside
        // the try, so that error reaches the caller instead of the status file.
        string fullPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("Gallery 诊断路径缺少目录。"));
        // The write itself observes the token, so a cancellation at this point throws instead of
        // writing.
        await File.WriteAllTextAsync(
            fullPath,
            JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }),
            cancellationToken);
        return true;
    }
}
