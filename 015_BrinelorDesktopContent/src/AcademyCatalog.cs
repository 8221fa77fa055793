/*
 * Turns a flat list of academy articles into localized sections for display. BuildSections filters
 * by an optional search term, groups the articles by normalized category id and orders the groups
 * by a fixed category order. It emits one AcademySection per group, with a preview of articles
 * sorted by title. Normalize folds any unrecognized id into the common-issues bucket, and a fixed
 * switch supplies each category's icon, accent colour and badge key.
 */
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

public sealed record AcademySection(
    string Category,
    string Icon,
    string Accent,
    string Badge,
    int TotalCount,
    IReadOnlyList<AcademyArticle> PreviewArticles,
    string CategoryId = AcademyCategoryCatalog.CommonIssues,
    string LanguageCode = "zh-CN")
{
    public string AutomationId => $"AcademySection_{CategoryId}";

    /// <summary>
    /// Builds a new localization service on each read, so the text follows LanguageCode. TotalCount
    /// counts every matching article in the category, not just the previews.
    /// </summary>
    public string CountText =>
        new DesktopLocalizationService(LanguageCode).Format("Academy.ArticleCount", TotalCount);
}

public sealed class AcademyCatalogService
{
    private static readonly string[] CategoryOrder =
    [
        AcademyCategoryCatalog.DeviceNetworkSetup,
        AcademyCategoryCatalog.PrintQuality,
        AcademyCategoryCatalog.HardwareMaintenance,
        AcademyCategoryCatalog.SoftwareAccount,
        AcademyCategoryCatalog.CommonIssues,
    ];

    public IReadOnlyList<AcademySection> BuildSections(
        IReadOnlyList<AcademyArticle> articles,
        string? search = null,
        int previewCount = 3,
        string language = "zh-CN")
    {
        ArgumentNullException.ThrowIfNull(articles);
        // previewCount must lie in 1 to 20; a value of 0 or 21 throws before any article is
        // examined.
        if (previewCount is < 1 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(previewCount));
        }

        var texts = new DesktopLocalizationService(language);
        // A null, empty or whitespace-only search keeps every article, and a padded term such as "
        // nozzle " matches as "nozzle".
        var normalizedSearch = search?.Trim() ?? string.Empty;
        // A category with no matching articles produces no section, so a narrow search can return
        // fewer sections or an empty array.
        return articles
            .Where(article => normalizedSearch.Length == 0 || Matches(article, normalizedSearch))
            .GroupBy(article => AcademyCategoryCatalog.Normalize(article.CategoryId), StringComparer.Ordinal)
            .OrderBy(group => CategoryIndex(group.Key))
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group =>
            {
                // Ordinal title order keeps the preview stable. With previewCount 3 and five
                // matching articles, TotalCount is 5 and the preview holds the first three titles.
                var contents = group.OrderBy(article => article.Title, StringComparer.Ordinal).ToArray();
                var (icon, accent, badgeKey) = Presentation(group.Key);
                return new AcademySection(
                    texts[$"Academy.Category.{group.Key}"],
                    icon,
                    accent,
                    texts[$"Academy.Badge.{badgeKey}"],
                    contents.Length,
                    contents.Take(previewCount).ToArray(),
                    group.Key,
                    texts.LanguageCode);
            })
            .ToArray();
    }

    /// <summary>
    /// Case-insensitive substring match on title, summary, product, category name and each step;
    /// one hit is enough to include the article.
    /// </summary>
    private static bool Matches(AcademyArticle article, string search) =>
        article.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
        || article.Summary.Contains(search, StringComparison.OrdinalIgnoreCase)
        || article.Product.Contains(search, StringComparison.OrdinalIgnoreCase)
        || article.Category.Contains(search, StringComparison.OrdinalIgnoreCase)
        || article.Steps.Any(step => step.Contains(search, StringComparison.OrdinalIgnoreCase));

    private static int CategoryIndex(string category)
    {
        var index = Array.IndexOf(CategoryOrder, category);
        return index >= 0 ? index : CategoryOrder.Length;
    }

    private static (string Icon, string Accent, string BadgeKey) Presentation(string category) =>
        category switch
        {
            AcademyCategoryCatalog.DeviceNetworkSetup => ("⌁", "#2F7CF6", "Connection"),
            AcademyCategoryCatalog.PrintQuality => ("◇", "#F2A126", "Quality"),
            AcademyCategoryCatalog.HardwareMaintenance => ("⚙", "#20A76A", "Maintenance"),
            AcademyCategoryCatalog.SoftwareAccount => ("▣", "#9B61D1", "Software"),
            _ => ("?", "#E95B8B", "Troubleshooting"),
        };
}

public static class AcademyCategoryCatalog
{
    internal const string DeviceNetworkSetup = "device_network_setup";
    internal const string PrintQuality = "print_quality";
    internal const string HardwareMaintenance = "hardware_maintenance";
    internal const string SoftwareAccount = "software_account";
    internal const string CommonIssues = "common_issues";

    /// <summary>
    /// Only the four specific ids pass through unchanged; every other value, common_issues
    /// included, maps to common_issues.
    /// </summary>
    public static string Normalize(string categoryId) =>
        categoryId is DeviceNetworkSetup or PrintQuality or HardwareMaintenance or SoftwareAccount
            ? categoryId
            : CommonIssues;
}
