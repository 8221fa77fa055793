/*
 * Describes linkable academy resources of four kinds, each with an automation id built from kind
 * and id, and an open flag using the same URL approval as covers.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Content;

public enum DesktopAcademyResourceKind
{
    Video,
    Lesson,
    ChallengeLevel,
    ShowcaseVideo,
}

public sealed record DesktopAcademyResource(
    string Id,
    DesktopAcademyResourceKind Kind,
    string Title,
    string Subtitle,
    string Url,
    string ImageUrl,
    string Badge,
    int LessonNumber = 0,
    int LevelNumber = 0)
{
    public string AutomationId => $"AcademyResource_{Kind}_{Id}";

    public bool CanOpen => DesktopAcademyService.TryGetApprovedUri(Url, out _);
}
