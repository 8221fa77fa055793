/*
 * Named option sets for a model workspace: cut modes, face painting and selection, gizmo tools,
 * mesh optimization blocks and stages, mesh roles, mirroring, selection modes and transform axes;
 * the file holds no logic.
 */
namespace Brinelor.Desktop.Workspace;

/// <summary>
/// No explicit values, so default(WorkspaceCutMode) is Planar (0).
/// </summary>
public enum WorkspaceCutMode
{
    Planar,
    Dovetail,
}

/// <summary>
/// The first three members have the same names and numeric values (0 to 2) as
/// WorkspaceSurfaceMarkKind, which has no Seam.
/// </summary>
public enum WorkspaceFacePaintKind
{
    SupportEnforcer,
    SupportBlocker,
    MaterialExtruder,
    Seam,
}

public enum WorkspaceFaceSelectionMode
{
    Brush,
    SingleTriangle,
    Sphere,
    HeightRange,
    FillByAngle,
    FillConnected,
}

public enum WorkspaceGizmoMode
{
    Select,
    Move,
    Rotate,
    Scale,
    SupportEnforcerPaint,
    SupportBlockerPaint,
    MaterialPaint,
    SeamPaint,
    ErasePaint,
    Measure,
    LayOnFace,
    Workplane,
}

public enum WorkspaceMeshOptimizationBlockReason
{
    SelectOneObject,
    TriangleCountTooLow,
    FaceMarksPresent
}

/// <summary>
/// The stages take implicit values 0 to 5 in declaration order, so reordering or inserting members
/// changes their numbers.
/// </summary>
public enum WorkspaceMeshOptimizationStage
{
    ReadingSource,
    MergingVertices,
    CalculatingRepresentatives,
    RemovingTriangles,
    CompactingVertices,
    CandidateReady,
}

public enum WorkspaceMeshRole
{
    Model,
    ParameterModifier,
    SupportEnforcer,
    SupportBlocker,
}

public enum WorkspaceMirrorAxis
{
    X,
    Y,
    Z
}

public enum WorkspaceSelectionMode
{
    Replace,
    Add,
    Toggle
}

public enum WorkspaceSurfaceMarkKind
{
    SupportEnforcer,
    SupportBlocker,
    MaterialExtruder,
}

public enum WorkspaceTransformAxis
{
    X,
    Y,
    Z,
    XY,
    XZ,
    YZ,
    Uniform,
}
