using System.Text.Json;

namespace Brinelor.Desktop.Content;

/// <summary>
/// Represents one STEM level and the bundled courses assigned to it.
/// </summary>
public sealed record DesktopStemLevel(
    int LevelNumber,
    bool UsesLegacyFallback,
    IReadOnlyList<DesktopAcademyResource> Courses,
    string LanguageCode = "zh-CN")
{
    /// <summary>
    /// Gets the localized level title.
    /// </summary>
    public string Title =>
        new Brinelor.Desktop.Localization.DesktopLocalizationService(LanguageCode)
            .Format("Academy.Level", LevelNumber);

    /// <summary>
    /// Gets a localized count label for the level.
    /// </summary>
    public string CourseCountText =>
        new Brinelor.Desktop.Localization.DesktopLocalizationService(LanguageCode)
            .Format("Academy.CourseCount", Courses.Count);

    /// <summary>
    /// Gets the first course used as the card thumbnail image.
    /// </summary>
    public DesktopAcademyResource? CoverCourse =>
        Courses.Count > 0 ? Courses[0] : null;

    /// <summary>
    /// Gets the stable UI automation identifier for this level.
    /// </summary>
    public string AutomationId =>
        $"AcademyStemLevel_{LevelNumber}";
}
