/*
 * Lists the starting constructions a B-rep workspace offers, from box and cylinder to lofts,
 * sweeps and shells. Members take implicit values from 0 in declaration order, so inserting or
 * reordering changes any stored numeric value.
 */
namespace Brinelor.Desktop.Cad;

/// <summary>The starting constructions a B-rep workspace can create.</summary>
public enum DesktopCadBrepPrimitiveKind
{
    Box,
    Cylinder,
    GuidedRectangle,
    BezierPlate,
    NurbsPlate,
    BoundaryPatch,
    ArcRectangleSweep,
    VariableArcRectangleSweep,
    SpatialSketchLoft,
    SpatialGuidedSketchLoft,
    PathRectangleSweep,
    ConstrainedSketchExtrusion,
    SketchLoft,
    GuidedSketchLoft,
    IndependentGuidedSketchLoft,
    ProjectedPlate,
    SurfaceWithCutSketch,
    NurbsRuledShell,
    ExtendedSurfaceShell,
    ClosedBoundaryShell,
    QuadraticBoundaryShell,
    TrimmedSurfaceShell,
    IntersectedSurfaceShell,
    FaceRegionShell,
}
