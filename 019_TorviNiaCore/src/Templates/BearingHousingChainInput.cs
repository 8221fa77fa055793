
/*
 * Carries every raw number and flag for one bearing_housing chain as a single immutable value for
 * the builder. Values are set only through object initializers or with-expressions, so a variant
 * is made as a copy with a few fields changed. Each numeric field starts as NaN, so a value the
 * caller leaves out stays recognisably unset rather than reading as zero.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// Raw inputs for a bearing_housing L2 chain. No clamping lives here —
/// the builder is the single source of truth for the template's numeric
/// constraints and the <c>PositiveLeaf</c> / <c>Add</c> / <c>Sub</c>
/// wrappers.
/// </summary>
public sealed record BearingHousingChainInput
{
    /// <summary>
    /// Structure has no initializer and is not required, so it silently takes its type's default
    /// value when omitted.
    /// </summary>
    public BearingHousingStructure Structure { get; init; }
    /// <summary>
    /// Marked required, so any object initializer that leaves Bearing out fails to compile.
    /// </summary>
    public required BearingHousingBearing Bearing { get; init; }

    // Feature flags — tool-keyed uniformly, including ToolKnown.
    public bool RetainerOn { get; init; }
    public bool LipOn { get; init; }
    public bool MountFourHoles { get; init; }
    public bool FlangeTwoHoles { get; init; }
    /// <summary>
    /// ToolKnown is the only flag that defaults to true; RetainerOn, LipOn, MountFourHoles and
    /// FlangeTwoHoles default to false.
    /// </summary>
    public bool ToolKnown { get; init; } = true;

    // Bore-seat fields
    public double FitDeltaD { get; init; } = double.NaN;

    // Seat fields
    public double SeatL { get; init; } = double.NaN;
    /// <summary>
    /// Record equality compares these doubles with Equals, which treats NaN as equal to NaN, so two
    /// inputs leaving the same fields unset still compare equal.
    /// </summary>
    public double SeatWall { get; init; } = double.NaN;
    public double SeatChamferA { get; init; } = double.NaN;
    public double SeatChamferR { get; init; } = double.NaN;

    // Lip fields
    public double LipH { get; init; } = double.NaN;
    /// <summary>
    /// The lip values keep their NaN defaults whatever LipOn says; nothing in this record ties a
    /// field group to its flag.
    /// </summary>
    public double LipL { get; init; } = double.NaN;

    // Shoulder fields
    public double ShoulderT { get; init; } = double.NaN;
    public double ShoulderOpening { get; init; } = double.NaN;
    public double ShoulderChamfer { get; init; } = double.NaN;

    // Front shoulder fields
    public double FrontShoulderT { get; init; } = double.NaN;
    public double FrontShoulderOpening { get; init; } = double.NaN;
    public double FrontShoulderChamfer { get; init; } = double.NaN;

    // Retainer fields
    public double RetT { get; init; } = double.NaN;
    /// <summary>
    /// Retainer values can be set even while RetainerOn is false; the record stores them either
    /// way.
    /// </summary>
    public double RetOpening { get; init; } = double.NaN;
    public double RetChamfer { get; init; } = double.NaN;
    public double RetGFace { get; init; } = double.NaN;
    public double RetNose { get; init; } = double.NaN;
    public double RetNoseD { get; init; } = double.NaN;
    public double RetX { get; init; } = double.NaN;
    public double RetEarR { get; init; } = double.NaN;
    public double RetHoleD { get; init; } = double.NaN;
    public double RetScrewL { get; init; } = double.NaN;
    public double RetPocket { get; init; } = double.NaN;
    public double RetPocketClear { get; init; } = double.NaN;

    // BaseSkirt fields
    public double BaseHc { get; init; } = double.NaN;
    public double BaseW { get; init; } = double.NaN;
    public double BaseD { get; init; } = double.NaN;
    public double BaseT { get; init; } = double.NaN;
    public double BaseYc { get; init; } = double.NaN;
    public double BaseWeb { get; init; } = double.NaN;
    public double BaseRootFillet { get; init; } = double.NaN;

    // Mount strip fields
    public double MountPx { get; init; } = double.NaN;
    /// <summary>
    /// The mount values are stored whether MountFourHoles is true or false.
    /// </summary>
    public double MountPy { get; init; } = double.NaN;

    // Flange fields
    public double FlangeW { get; init; } = double.NaN;
    public double FlangeH { get; init; } = double.NaN;
    public double FlangeT { get; init; } = double.NaN;
    public double FlangeRc { get; init; } = double.NaN;
    public double FlangePx { get; init; } = double.NaN;
    public double FlangePz { get; init; } = double.NaN;

    // Mount hole fields
    public double MountHoleD { get; init; } = double.NaN;
    public double MountCbD { get; init; } = double.NaN;
    public double MountCbH { get; init; } = double.NaN;
    public double MountScrewL { get; init; } = double.NaN;

    // Split shell fields
    public double SplitGap { get; init; } = double.NaN;
    /// <summary>
    /// No flag in this record gates the split-shell fields.
    /// </summary>
    public double SplitEarH { get; init; } = double.NaN;
    public double SplitXo { get; init; } = double.NaN;
    public double SplitXh { get; init; } = double.NaN;
    public double SplitHoleD { get; init; } = double.NaN;
    public double SplitScrewL { get; init; } = double.NaN;
}
