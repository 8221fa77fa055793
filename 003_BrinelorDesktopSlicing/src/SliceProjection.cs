/*
 * Enumerates G-code preview colouring modes, the feature and retraction kinds of G-code moves, and
 * the stages a slice passes through, including its cancelled and failed outcomes.
 */
namespace Brinelor.Desktop.Slicing;

public enum GCodePreviewColorMode
{
    Feature,
    Tool,
    Speed,
    Temperature,
    Fan,
    VolumetricFlow,
    LineWidth,
    LayerHeight,
    LayerTime,
    Acceleration,
    Jerk,
    PressureAdvance
}

public enum GCodeFeatureKind
{
    Travel,
    OuterWall,
    InnerWall,
    Infill,
    SolidInfill,
    Support,
    Adhesion,
    PrimeTower,
    Other
}

public enum GCodeRetractionKind
{
    Retract,
    Unretract
}

public enum SliceStage
{
    Preparing,
    Slicing,
    Validating,
    Completed,
    Cancelled,
    Failed
}
