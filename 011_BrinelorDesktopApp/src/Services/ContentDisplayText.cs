/*
 * Turns gallery, library, recent-model and recent-project objects into short display strings. The
 * format is chosen by pairing the object's runtime type with a kind key such as "GalleryDetail" or
 * "RecentMetadata". Parts are joined with " · ". The private helpers supply the localized
 * file-kind label, a local "MM-dd HH:mm" timestamp and a B/KB/MB size. Library search matches
 * against that same localized kind label, so it agrees with what the user sees.
 */
using System;
using System.Globalization;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Services;

internal static class ContentDisplayText
{
    /// <summary>
    /// Arms are tried top to bottom, so for a recent item the first non-null of CadProject,
    /// SlicingProject, RecentModel and LibraryItem decides the metadata. A card is unwrapped to its
    /// Item and formatted again. RecentAccessibleName puts the name in front of the RecentMetadata
    /// text. Any pairing not listed, including an unknown kind, gives an empty string.
    /// </summary>
    internal static string Format(object value, string kind, IDesktopLocalizationService texts) =>
        value switch
        {
            DesktopGalleryCardViewModel card when kind == "GalleryDetail" => Format(card.Item, kind, texts),
            DesktopGalleryItem item when kind == "GalleryDetail" => texts.Format("Gallery.ModelDetail", item.CreatorName, item.DownloadCount, item.CollectedCount),
            DesktopLibraryItem item when kind == "LibraryDetail" => $"{LibraryKind(item, texts)} · {Size(item.SizeBytes)} · {Date(item.ModifiedAt)}",
            HomeRecentModelViewModel recent when kind == "RecentAccessibleName" => recent.Name + " · " + Format(recent, "RecentMetadata", texts),
            HomeRecentModelViewModel { CadProject: { } cad } when kind == "RecentMetadata" => Date(cad.LastOpenedUtc) + " · " + texts["Content.FileKind.Cad"],
            HomeRecentModelViewModel { SlicingProject: { } project } when kind == "RecentMetadata" => Date(project.LastOpenedUtc) + " · " + texts["Content.FileKind.Project"],
            HomeRecentModelViewModel { RecentModel: { } model } when kind == "RecentMetadata" => $"{Date(model.LastOpenedUtc)} · {texts["Content.FileKind.Stl"]} · {Size(model.FileSizeBytes)}",
            HomeRecentModelViewModel { LibraryItem: { } library } when kind == "RecentMetadata" => Date(library.ModifiedAt) + " · " + LibraryKind(library, texts),
            RecentCadDesignProject project when kind == "ProjectSummary" => ProjectSummary(project.LastOpenedUtc, project.ObjectCount, project.FileSizeBytes, texts),
            RecentSlicingProject project when kind == "ProjectSummary" => ProjectSummary(project.LastOpenedUtc, project.ObjectCount, project.FileSizeBytes, texts),
            _ => string.Empty
        };

    /// <summary>
    /// Matches if the search text appears, ignoring case, in the name, in the enum name of the
    /// kind, or in the localized kind label. The label is compared using the culture of the current
    /// language code, so case folding follows that language. An empty search matches every item
    /// through the first test.
    /// </summary>
    internal static bool MatchesLibrarySearch(
        DesktopLibraryItem item,
        string search,
        IDesktopLocalizationService texts) =>
        item.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || item.Kind.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)
            || CultureInfo.GetCultureInfo(texts.LanguageCode).CompareInfo.IndexOf(
                LibraryKind(item, texts),
                search,
                CompareOptions.IgnoreCase) >= 0;

    /// <summary>
    /// Cloud items get the cloud label whatever their kind is; kinds not listed fall back to the
    /// generic file label.
    /// </summary>
    private static string LibraryKind(
        DesktopLibraryItem item,
        IDesktopLocalizationService texts) =>
        texts[
            item.IsCloud ? "Content.FileKind.Cloud" :
            item.Kind switch
            {
                DesktopLibraryItemKind.Project => "Content.FileKind.Project",
                DesktopLibraryItemKind.Model => "Content.FileKind.Model",
                DesktopLibraryItemKind.GeneratedModel => "Content.FileKind.GeneratedModel",
                DesktopLibraryItemKind.GCode => "Content.FileKind.GCode",
                _ => "Content.FileKind.File"
            }];

    private static string ProjectSummary(
        DateTimeOffset date,
        int count,
        long bytes,
        IDesktopLocalizationService texts) =>
        Date(date) + " · " + texts.Format("Design.Recent.Summary", count, Size(bytes));

    /// <summary>
    /// Converts to the machine's local time zone before formatting, and the year is not shown.
    /// </summary>
    private static string Date(DateTimeOffset date) =>
        date.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// Under 1024 bytes shows whole bytes, under 1 MiB shows KB with one decimal, and otherwise MB.
    /// For example, 1536 gives "1.5 KB" and 3145728 gives "3.0 MB" in a culture that uses a dot as
    /// the decimal separator.
    /// </summary>
    private static string Size(long bytes) =>
        bytes < 1024 * 1024
            ? bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024d:0.0} KB"
            : $"{bytes / 1024d / 1024:0.0} MB";
}
