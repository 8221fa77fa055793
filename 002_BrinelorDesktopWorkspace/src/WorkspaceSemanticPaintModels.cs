/*
 * Immutable records describe paint data attached to workspace objects, each linked to its object
 * by Guid: seam anchors, surface marks, per-triangle face paint, batched material paint and colour
 * part report rows. Face paint and batches carry an extruder index and an optional part key.
 */
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceSeamAnchor(
    Guid Id,
    Guid ParentObjectId,
    double X,
    double Y,
    double Z);

public sealed record WorkspaceSurfaceMark(
    Guid Id,
    Guid ParentObjectId,
    WorkspaceSurfaceMarkKind Kind,
    WorkspacePoint3 Position,
    double Radius,
    int ExtruderIndex = 0);

/// <summary>
/// Part is left out of JSON when null; IsValidPartKey accepts "main" but rejects "2a" (digit
/// first), "Main" (uppercase), and null or empty keys.
/// </summary>
public sealed record WorkspaceFacePaint(
    Guid Id,
    Guid ParentObjectId,
    WorkspaceFacePaintKind Kind,
    int TriangleIndex,
    int ExtruderIndex = 0,
    string SubdivisionPath = "",
    WorkspacePaintHeightBand? HeightBand = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Part = null)
{
    /// <summary>Valid part key: starts with a-z, then a-z0-9-, 1–32 chars.</summary>
    public static bool IsValidPartKey(string? part) =>
        part is { Length: >= 1 and <= 32 } && char.IsAsciiLetterLower(part[0]) && part.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');

    /// <summary>Canonical main-part value.</summary>
    public const string MainPart = "main";
}

public sealed record WorkspaceMaterialPaintBatch(
    Guid ObjectId,
    IReadOnlyList<int> Triangles,
    int ExtruderIndex,
    IReadOnlyDictionary<string, string>? SlicingOverrides = null,
    string? Part = null)
{
    /// <summary>
    /// The secondary triangles and part are init-only, so they are set in an object initializer
    /// rather than through the positional constructor.
    /// </summary>
    public IReadOnlyCollection<int>? SecondaryTriangles { get; init; }

    public string? SecondaryPart { get; init; }
}

/// <summary>
/// Report entry for one colour part on a paintable object.
/// </summary>
public sealed record WorkspaceColorPart(
    WorkspaceColorPartKind Kind,
    string? Part,
    int ExtruderIndex,
    int TriangleCount);
