/*
 * Holds one issue; Dependency defaults to empty, PathKey to null, and Dormant and Fixture to
 * false.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipIssue(
    string Level,
    string Proto,
    string Code,
    string Message,
    string Field,
    string Tab,
    string Group,
    string Dependency = "",
    string? PathKey = null,
    bool Dormant = false,
    bool Fixture = false)
{
    public string Head => PlantClipText.Head(Message);
}
