/*
 * Holds the string IDs used for shapes and maps each legacy shape kind to one of them. Most IDs
 * match an entry in CadShapeCatalog. Not every ID is reachable from a kind, and the variant IDs
 * defined inline in the catalog have no constant here.
 */
namespace TorviNia.Core.Models;

/// <summary>
/// Keep these strings stable, since catalog lookups compare them ordinally and the kind mapping
/// returns them directly.
/// </summary>
public static class CadShapeDefinitionIds
{
    public const string Box = "basic.box";
    public const string Cylinder = "basic.cylinder";
    public const string Sphere = "basic.sphere";
    public const string Cone = "basic.cone";
    public const string Frustum = "basic.frustum";
    public const string TriangularPrism = "basic.triangular-prism";
    public const string RoundedBox = "basic.rounded-box";
    public const string Torus = "basic.torus";
    public const string Tube = "basic.tube";
    public const string Text = "basic.text";
    /// <summary>
    /// Target of the Combined kind, yet CadShapeCatalog has no entry with this ID.
    /// </summary>
    public const string GeneratedMesh = "generated.mesh";
    /// <summary>
    /// No shape kind maps to this ID and the catalog has no entry for it.
    /// </summary>
    public const string Scribble = "custom.scribble";
    public const string Wedge = "basic.wedge";
    public const string Hemisphere = "basic.hemisphere";
    public const string Capsule = "basic.capsule";
    public const string RoundedCylinder = "basic.rounded-cylinder";
    /// <summary>
    /// Uses the creative prefix instead of basic, unlike the other catalog shapes.
    /// </summary>
    public const string StarPrism = "creative.star-prism";

    /// <summary>Transitional bridge while persistence and UI use the durable catalog ID.</summary>
    public static string FromLegacyShapeKind(CadShapeKind shapeKind) => shapeKind switch
    {
        CadShapeKind.Box => Box,
        CadShapeKind.Cylinder => Cylinder,
        CadShapeKind.Sphere => Sphere,
        CadShapeKind.Cone => Cone,
        CadShapeKind.Frustum => Frustum,
        CadShapeKind.TriangularPrism => TriangularPrism,
        CadShapeKind.RoundedBox => RoundedBox,
        CadShapeKind.Torus => Torus,
        CadShapeKind.Tube => Tube,
        CadShapeKind.Text => Text,
        CadShapeKind.Combined => GeneratedMesh,
        CadShapeKind.Wedge => Wedge,
        CadShapeKind.Hemisphere => Hemisphere,
        CadShapeKind.Capsule => Capsule,
        CadShapeKind.RoundedCylinder => RoundedCylinder,
        CadShapeKind.StarPrism => StarPrism,
        _ => throw new ArgumentOutOfRangeException(nameof(shapeKind))
    };
}
