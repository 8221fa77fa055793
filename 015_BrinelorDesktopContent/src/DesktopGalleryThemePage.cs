/*
 * Records for a counted page of gallery themes and for one theme with its models.
 */
namespace Brinelor.Desktop.Content;

public sealed record DesktopGalleryThemePage(
    long TotalCount,
    IReadOnlyList<DesktopGalleryTheme> Items);

public sealed record DesktopGalleryThemeDetail(
    DesktopGalleryTheme Theme,
    IReadOnlyList<DesktopGalleryItem> Models);
