/*
 * Defines the four path role strings, solid, hole, stroke and off, and exposes them together in
 * All.
 */
namespace TorviNia.Core.Templates;

public static class DoorSignPathRoles
{
    public const string Solid = "solid";
    public const string Hole = "hole";
    public const string Stroke = "stroke";
    public const string Off = "off";
    public static IReadOnlyList<string> All { get; } =
    [
        Solid,
        Hole,
        Stroke,
        Off
    ];
}
