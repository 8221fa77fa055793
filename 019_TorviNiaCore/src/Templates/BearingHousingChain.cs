/*
 * Immutable record holding one derived bearing-housing dimension set. Every property is init-only,
 * so a producer fills it in a single object initializer and readers never see it change. As a
 * record it gets member-wise value equality, and its double fields compare with double.Equals,
 * which treats NaN as equal to NaN. Two chains with NaN in the same non-applicable places can
 * therefore still compare equal.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// The derived dimension chain of a bearing housing (see BearingHousingMechanics.Derive): the bearing,
/// the seat and shoulder, the structure-specific retainer, split, base and flange values, and the
/// mount holes. Values that do not apply to the structure are NaN (or null for the axial stop).
/// </summary>
public sealed record BearingHousingChain
{
    public BearingHousingStructure Structure { get; init; }
    /// <summary>
    /// Declared required, so an object initializer that builds a chain must set the bearing or the
    /// code will not compile. Every other property falls back to its default (0, false or null)
    /// when left out.
    /// </summary>
    public required BearingHousingBearing Bearing { get; init; }
    /// <summary>
    /// A non-applicable double here is NaN, not null, and NaN spreads through any arithmetic, so a
    /// caller should test double.IsFinite before using one of these values.
    /// </summary>
    public double D { get; init; }
    public double InnerD { get; init; }
    public double B { get; init; }
    public double R { get; init; }
    public double InnerR { get; init; }
    public double DeltaD { get; init; }
    public double Ds { get; init; }
    public double Rs { get; init; }
    public double Cd { get; init; }
    public double Cr { get; init; }
    public double Wall { get; init; }
    public double Rb { get; init; }
    public double L { get; init; }
    public double ShoulderT { get; init; }
    public double ShoulderR { get; init; }
    public double ShoulderChamfer { get; init; }
    public bool RetainerOn { get; init; }
    public bool LipOn { get; init; }
    public double AxisX { get; init; }
    public double AxisZ { get; init; }
    public double Hc { get; init; }
    public double ChamferA { get; init; }
    public double ChamferR { get; init; }
    public double LipH { get; init; }
    public double LipL { get; init; }
    public double FrontShoulderT { get; init; }
    public double FrontShoulderR { get; init; }
    public double FrontShoulderChamfer { get; init; }
    /// <summary>
    /// These three are nullable, unlike the other dimensions: when a value does not apply it is
    /// null rather than NaN, so readers test HasValue instead of double.IsNaN.
    /// </summary>
    public double? Lstop { get; init; }
    public double? GAxial { get; init; }
    public double? Room { get; init; }
    public double Y1 { get; init; }
    public double Y0 { get; init; }
    public double SplitGap { get; init; }
    public double SplitEarH { get; init; }
    public double SplitXo { get; init; }
    public double SplitXh { get; init; }
    public double SplitHoleD { get; init; }
    public double SplitScrewL { get; init; }
    public double RetT { get; init; }
    public double RetR { get; init; }
    public double RetChamfer { get; init; }
    public double RetGFace { get; init; }
    public double RetNose { get; init; }
    public double RetNoseR { get; init; }
    public double RetX { get; init; }
    public double RetEarR { get; init; }
    public double RetHoleD { get; init; }
    public double RetScrewL { get; init; }
    public double RetY0 { get; init; }
    public double RetY1 { get; init; }
    public double RetInsertion { get; init; }
    public double RetPocket { get; init; }
    public double RetPocketClear { get; init; }
    public double BaseT { get; init; }
    public double BaseW { get; init; }
    public double BaseD { get; init; }
    public double BaseYc { get; init; }
    public double BaseWeb { get; init; }
    public double BaseRootFillet { get; init; }
    public double FlangeW { get; init; }
    public double FlangeH { get; init; }
    public double FlangeT { get; init; }
    public double FlangeRc { get; init; }
    public bool FlangeTwoHoles { get; init; }
    public double FlangePx { get; init; }
    public double FlangePz { get; init; }
    public double FlangeY1 { get; init; }
    public bool MountFourHoles { get; init; }
    public double MountPx { get; init; }
    public double MountPy { get; init; }
    public double MountHoleD { get; init; }
    public double MountCbD { get; init; }
    public double MountCbH { get; init; }
    public double MountScrewL { get; init; }
    public int N { get; init; }
    public BearingHousingHardwareSizes Hardware { get; init; }
}
