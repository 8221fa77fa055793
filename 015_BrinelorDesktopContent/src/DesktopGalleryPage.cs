/*
 * One page of gallery items alongside a separate long total count.
 */
namespace Brinelor.Desktop.Content;

public sealed record DesktopGalleryPage(
    long TotalCount,
    IReadOnlyList<DesktopGalleryItem> Items);
