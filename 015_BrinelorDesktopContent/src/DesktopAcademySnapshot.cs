namespace Brinelor.Desktop.Content;

/// <summary>
/// Stores the complete online-course snapshot rendered by the Academy page.
/// </summary>
public sealed record DesktopAcademySnapshot(
    IReadOnlyList<DesktopAcademyResource> BeginnerCourses,
    IReadOnlyList<DesktopAcademyResource> DeviceVideos,
    IReadOnlyList<DesktopAcademyResource> Manuals,
    IReadOnlyList<DesktopStemLevel> StemLevels,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Gets the number of online courses shown across the page sections.
    /// </summary>
    public int OnlineCourseCount =>
        BeginnerCourses.Count + DeviceVideos.Count + StemLevels.Sum(level => level.Courses.Count);
}
