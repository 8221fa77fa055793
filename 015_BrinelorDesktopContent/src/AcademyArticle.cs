/*
 * Holds a help article and derives display text, building a new localization service on every
 * read.
 */
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Content;

public sealed record AcademyArticle(
    string Id,
    string Title,
    string Category,
    string Summary,
    string Product,
    IReadOnlyList<string> Steps,
    string CategoryId = "common_issues",
    string LanguageCode = "zh-CN")
{
    public string AutomationId => $"AcademyArticle_{Id}";
    public string ProductText => new DesktopLocalizationService(LanguageCode)
        .Format("Academy.Product", Product);

    /// <summary>
    /// Steps are numbered from one and joined with newlines, so two steps give "1. a" then "2. b";
    /// an empty list gives the localized no-steps text.
    /// </summary>
    public string StepsText => Steps.Count == 0
        ? new DesktopLocalizationService(LanguageCode)["Academy.NoSteps"]
        : string.Join(Environment.NewLine, Steps
            .Select((step, index) => $"{index + 1}. {step}"));
}
