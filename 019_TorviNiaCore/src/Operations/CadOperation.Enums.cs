/*
 * Defines the enums that operations use for parameters and kinds: comparisons, extrude direction,
 * path and sweep options, advanced geometry kinds and their numeric parameters, shell openings,
 * edge selections, arithmetic, command draft states, and the full list of operation kinds. None of
 * the members sets an explicit value, so each takes the number of its position. Inserting or
 * reordering members therefore changes the numbers of every later member for any code that stores
 * or compares them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;

namespace TorviNia.Core.Operations;

/// <summary>
/// Six comparisons, LessThan at 0 to NotEqual at 5; GreaterThanOrEqual and GreaterThan at 3 and 4
/// mirror the first two.
/// </summary>
public enum CadComparisonOperator
{
    LessThan,
    LessThanOrEqual,
    Equal,
    GreaterThanOrEqual,
    GreaterThan,
    NotEqual
}

/// <summary>
/// Positive and Negative extrude one way; Symmetric is the third choice, at 2.
/// </summary>
public enum CadExtrudeDirection
{
    Positive,
    Negative,
    Symmetric
}

public enum CadPathKind
{
    Polyline,
    Arc,
    Helix
}

public enum CadSweepOrientation
{
    ParallelTransport,
    FixedDirection
}

/// <summary>
/// Twenty-six kinds, Revolve at 0 through ModelerCsg at 25; adding a kind at the end keeps every
/// existing number.
/// </summary>
public enum CadAdvancedGeometryKind
{
    Revolve,
    Sweep,
    Loft,
    Chamfer,
    Fillet,
    Shell,
    Subdivide,
    Bend,
    Twist,
    Taper,
    Extrude,
    AppearanceMesh,
    Bridge,
    TaperedCapsule,
    RoundedCube,
    CappedCone,
    Wedge,
    PolygonPrism,
    ExactFillet,
    QuadSweep,
    PathSweep,
    MultiSectionLoft,
    Mesh,
    Polyline,
    CatenaryLine,
    ModelerCsg
}

public enum CadShellOpening
{
    None,
    Top,
    Bottom,
    Both
}

public enum CadFeatureEdgeSelection
{
    All,
    Top,
    Bottom,
    Vertical
}

public enum CadTopologyElementKind
{
    Edge,
    Face
}

/// <summary>
/// Parameter keys grouped by position: general values 0 to 5, path values 6 to 9, section sizes and
/// loft spacing 10 to 18, and mesh values from 19 on.
/// </summary>
public enum CadAdvancedParameter
{
    AngleDegrees,
    TwistDegrees,
    Distance,
    EndScale,
    Segments,
    Levels,
    PathRadius,
    PathPitch,
    PathTurns,
    PathAngleDegrees,
    FirstSectionWidth,
    FirstSectionHeight,
    SecondSectionWidth,
    SecondSectionHeight,
    LoftSpacing,
    FirstSectionHoleWidth,
    FirstSectionHoleHeight,
    SecondSectionHoleWidth,
    SecondSectionHoleHeight,
    MeshWidth,
    MeshDepth,
    MeshRiseX,
    MeshRiseY,
    MeshLayerDistance,
    MeshUSegments,
    MeshVSegments,
    MeshLobe1CenterX,
    MeshLobe1CenterY,
    MeshLobe1RadiusX,
    MeshLobe1RadiusY,
    MeshLobe1RotationDegrees,
    MeshLobe1Amplitude,
    MeshLobe1SkewX,
    MeshLobe1SkewY,
    /// <summary>
    /// Lobe 2 repeats lobe 1's eight members in the same order, so each is eight higher:
    /// MeshLobe1CenterX is 26 and MeshLobe2CenterX is 34, up to MeshLobe2SkewY at 41.
    /// </summary>
    MeshLobe2CenterX,
    MeshLobe2CenterY,
    MeshLobe2RadiusX,
    MeshLobe2RadiusY,
    MeshLobe2RotationDegrees,
    MeshLobe2Amplitude,
    MeshLobe2SkewX,
    MeshLobe2SkewY
}

public enum CadNumericOperator
{
    Add,
    Subtract,
    Multiply,
    Divide
}

public enum CadNumericFunction
{
    Sin,
    Cos
}

/// <summary>
/// Seven draft states from InputRequired at 0 to Conflict at 6; the enum alone sets no order of
/// transitions.
/// </summary>
public enum CadCommandDraftState
{
    InputRequired,
    Editing,
    Computing,
    Ready,
    Applied,
    Cancelled,
    Conflict
}

/// <summary>
/// The first block runs from AddShape at 0 to SetGeneratedPath at 41; the two commented blocks
/// below continue the count.
/// </summary>
public enum CadOperationKind
{
    AddShape,
    SetTransform,
    SetRole,
    Duplicate,
    Align,
    Mirror,
    MoveToPlate,
    SnapBelow,
    Boolean,
    Group,
    Ungroup,
    SetPrimitiveParameters,
    SetAppearance,
    CreateLinearArray,
    CreateCircularArray,
    CreateGridArray,
    SetText,
    Rename,
    Delete,
    ExtrudeProfile,
    SetWorkplane,
    ResetWorkplane,
    AdvancedGeometry,
    DuplicateSelection,
    RenameGroup,
    CenterSelection,
    ApplyTransformDelta,
    SetTransforms,
    SetGroupBooleanEnabled,
    DetachGroupInput,
    Boundary,
    Move,
    Rotate,
    Offset,
    Shell,
    Fillet,
    Chamfer,
    CreateProcedural,
    MergeObjects,
    SetAdvancedParameters,
    SetAdvancedFeatureParameters,
    SetGeneratedPath,
    // Kinds part 023 names: simple-mode blocks, item/view commands and rebuild steps.
    Assemble,
    /// <summary>
    /// BottomHoles is 43, after Assemble at 42; these names sit in alphabetical order but get their
    /// numbers by position, so a name inserted among them shifts all later ones.
    /// </summary>
    BottomHoles,
    BottomMount,
    Box,
    BuildBooleanGroup,
    ClearWorkplane,
    Cylinder,
    Distribute,
    FreeArray,
    HalfPipeArcCylinderSegment,
    HalfPipeCylinderSegment,
    Hide,
    Isolate,
    ItemPose,
    ItemReset,
    Keycap,
    KeycapSoleLipSubtractor,
    Lock,
    Material,
    NegativeBox,
    NegativeCylinder,
    NegativeSphere,
    PlatformPlacement,
    Print,
    RebuildBooleanGroup,
    RebuildGeneratedComponents,
    RenderGroup,
    RenderUngroup,
    RepeatDuplicateTransform,
    RepeatTransform,
    Scale,
    Select,
    SetItemSetTransform,
    SetItemSetView,
    SetMirrorScale,
    SetPresentation,
    SetReliefRole,
    SetSelectionTransform,
    SetVisibility,
    ShowAll,
    SideHoles,
    Sphere,
    SwitchCavity,
    SwitchMount,
    TopHoles,
    UnitChange,
    Unlock,
    WholeGeometry,
    // Kinds part 011's feature tree names: a printer-marker placement (a toolpath receipt, kept out
    // of the tree) and a read of one scene object.
    PlacePrintFeature,
    /// <summary>
    /// ReadScene is the last kind, at 91, right after PlacePrintFeature at 90.
    /// </summary>
    ReadScene
}
