namespace TorviNia.Core.Templates;

/// <summary>
/// Built-in fixed cookie-cutter stencils for 3D stamping. These ids are the stable
/// values of the Pattern parameter's Enum options. Split into a room group (indoor,
/// child-friendly subjects) and a general group.
/// </summary>
public static class TemplatePatternCatalog
{
    /// <summary>The room theme group (indoor, child-friendly subjects).</summary>
    public static IReadOnlyList<string> RoomIds { get; } =
    [
        "house", "book", "bed", "bathtub", "hanger", "blocks", "folder", "tools",
    ];

    /// <summary>The general cartoon subject group.</summary>
    public static IReadOnlyList<string> GeneralIds { get; } =
    [
        "paw", "cat", "dog", "rabbit", "bear", "fish", "butterfly", "bird",
        "heart", "star", "moon", "sun", "flower", "leaf", "crown", "note",
    ];

    /// <summary>Every selectable stencil id, room group first.</summary>
    public static IReadOnlyList<string> Ids { get; } = [.. RoomIds, .. GeneralIds];
}
