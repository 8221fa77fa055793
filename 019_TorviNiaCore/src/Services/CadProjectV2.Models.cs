/*
 * Describes one object in the V2 project: its identity, role, transform, primitive settings,
 * appearance, text, optional mesh data, and visibility and lock flags.
 */
namespace TorviNia.Core.Services;

/// <summary>
/// JSON-Projektvertrag für CAD-Export/Import.
/// Enthält den versionierten DTO-Graphen des V2-Projektformats.
/// </summary>
internal sealed record CadProjectV2Object
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Shape kind is nullable, so an object can have none. Role is a plain int that defaults to 0.
    /// </summary>
    public int? ShapeKind { get; init; }
    public int Role { get; init; }

    /// <summary>
    /// Nested records start as new instances, so they are non-null unless they are set to null.
    /// </summary>
    public CadProjectV2Transform Transform { get; init; } = new();
    public CadProjectV2PrimitiveParameters PrimitiveParameters { get; init; } = new();
    public CadProjectV2Appearance Appearance { get; init; } = new();

    /// <summary>
    /// Text defaults to "LEO", not to an empty string.
    /// </summary>
    public string Text { get; init; } = "LEO";
    public int TextFontFamily { get; init; }
    public CadProjectV2MeshData? MeshData { get; init; }

    public bool IsVisible { get; init; } = true;
    public bool IsLocked { get; init; }
}
