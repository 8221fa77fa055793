/*
 * Builds a fixed list of shape entries, each giving an ID, a shape kind, a default size and
 * default primitive parameters, and looks entries up by ID or by shape kind. Lookup by kind first
 * turns the kind into an ID through CadShapeDefinitionIds, then scans the list. Several entries
 * reuse a base kind (cone, cylinder, rounded box) with their own parameters, so one kind can sit
 * behind more than one ID. Only the base ID for a kind is reachable by kind.
 */
namespace TorviNia.Core.Models;

public sealed record CadShapeCatalogEntry(
    string DefinitionId,
    CadShapeKind ShapeKind,
    CadVector3 DefaultSize,
    CadPrimitiveParameters DefaultParameters);

public static class CadShapeCatalog
{
    /// <summary>
    /// Scans Entries in order and compares IDs ordinally, so case must match exactly and the first
    /// match wins; an ID not in the list throws KeyNotFoundException rather than returning null.
    /// </summary>
    public static CadShapeCatalogEntry Get(string definitionId) =>
        Entries.FirstOrDefault(item => string.Equals(item.DefinitionId, definitionId, StringComparison.Ordinal)) ??
        throw new KeyNotFoundException($"未知形状目录 ID：{definitionId}");

    /// <summary>
    /// Combined maps to generated.mesh, which has no entry here, so it throws KeyNotFoundException;
    /// kinds the mapping does not know throw ArgumentOutOfRangeException before any scan.
    /// </summary>
    public static CadShapeCatalogEntry Get(CadShapeKind kind) =>
        Get(CadShapeDefinitionIds.FromLegacyShapeKind(kind));
    /// <summary>
    /// Size always comes from CadObject.GetDefaultSize for the kind; when no parameters are given,
    /// the kind's own defaults from CadPrimitiveParameters.ForShape are used.
    /// </summary>
    private static CadShapeCatalogEntry Entry(
        string id,
        CadShapeKind kind,
        CadPrimitiveParameters? parameters = null) =>
        new(id, kind, CadObject.GetDefaultSize(kind),
            parameters ?? CadPrimitiveParameters.ForShape(kind));

    /// <summary>
    /// Built once by the static initializer; the variant entries keep a base kind but override
    /// parameters, for example the pyramid is a cone with 4 segments, a top radius ratio of 0 and a
    /// 45 degree start angle.
    /// </summary>
    public static IReadOnlyList<CadShapeCatalogEntry> Entries { get; } =
    [
        Entry(CadShapeDefinitionIds.Box, CadShapeKind.Box),
        Entry(CadShapeDefinitionIds.Cylinder, CadShapeKind.Cylinder),
        Entry(CadShapeDefinitionIds.Sphere, CadShapeKind.Sphere),
        Entry(CadShapeDefinitionIds.Cone, CadShapeKind.Cone),
        Entry(CadShapeDefinitionIds.Frustum, CadShapeKind.Frustum),
        Entry(CadShapeDefinitionIds.TriangularPrism, CadShapeKind.TriangularPrism),
        Entry(CadShapeDefinitionIds.RoundedBox, CadShapeKind.RoundedBox),
        Entry(CadShapeDefinitionIds.Torus, CadShapeKind.Torus),
        Entry(CadShapeDefinitionIds.Tube, CadShapeKind.Tube),
        Entry(CadShapeDefinitionIds.Text, CadShapeKind.Text),
        Entry("basic.pyramid", CadShapeKind.Cone,
            new CadPrimitiveParameters { RadialSegments = 4, TopRadiusRatio = 0, StartAngleDegrees = 45 }),
        Entry("basic.polygon-prism", CadShapeKind.Cylinder,
            new CadPrimitiveParameters { RadialSegments = 5 }),
        Entry("basic.hex-prism", CadShapeKind.Cylinder,
            new CadPrimitiveParameters { RadialSegments = 6, StartAngleDegrees = 30 }),
        Entry("basic.chamfered-box", CadShapeKind.RoundedBox,
            new CadPrimitiveParameters { CornerSegments = 1, CornerRadiusRatio = 0.12 }),
        Entry(CadShapeDefinitionIds.Wedge, CadShapeKind.Wedge),
        Entry(CadShapeDefinitionIds.Hemisphere, CadShapeKind.Hemisphere),
        Entry(CadShapeDefinitionIds.Capsule, CadShapeKind.Capsule),
        Entry(CadShapeDefinitionIds.RoundedCylinder, CadShapeKind.RoundedCylinder),
        Entry(CadShapeDefinitionIds.StarPrism, CadShapeKind.StarPrism)
    ];
}
