using TorviNia.Core.Exporting;
using TorviNia.Core.Layout;

namespace TorviNia.Core.Models;

/// <summary>
/// Combined and Text stand apart from the solid primitives; the values are positional, so keep new
/// kinds at the end.
/// </summary>
public enum CadShapeKind
{
    Box,
    Cylinder,
    Sphere,
    Cone,
    Frustum,
    TriangularPrism,
    RoundedBox,
    Torus,
    Tube,
    Text,
    Combined,
    Wedge,
    Hemisphere,
    Capsule,
    RoundedCylinder,
    StarPrism,
    Scribble,
    /// <summary>A shape given as a triangle mesh: the combined-mesh kind (no primitive parameters,
    /// shape definition GeneratedMesh); v3 files accept no kind past Scribble.</summary>
    Mesh = Combined,
    // Names part 016 uses.
    Cuboid = Box,
    Star = StarPrism,
    MeshData = Mesh,
    // Names part 023 uses.
    Prism = TriangularPrism,
    Pipe = Tube,
    Composite = Combined,
    TextModel = Text,
    TruncatedCone = Frustum,
    Polyline = Scribble,
    CustomMesh = Mesh,
    ImportedMesh = Mesh,
    Part = Mesh
}
