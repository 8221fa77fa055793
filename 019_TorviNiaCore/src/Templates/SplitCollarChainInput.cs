/*
 * Holds one immutable set of collar, fastener and shaft measurements, set through init accessors
 * and changed only by building a new record, for example with a with-expression.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// Input of <see cref="SplitCollarMechanics.Derive"/>: the resolved dimensions of bore, body, lug,
/// fastener and reference shaft. A dimension not given stays NaN; the shaft flags stay null when
/// unrecorded.
/// </summary>
public sealed record SplitCollarChainInput
{
    public SplitCollarStructure Structure { get; init; }
    /// <summary>
    /// Absence is marked by NaN, and NaN == NaN is false, so a missing value must be tested with
    /// double.IsNaN.
    /// </summary>
    public double NominalDiameter { get; init; } = double.NaN;
    public double DiameterDelta { get; init; } = double.NaN;
    public double OuterDiameter { get; init; } = double.NaN;
    public double Width { get; init; } = double.NaN;
    public double FreeGap { get; init; } = double.NaN;
    public double RootInset { get; init; } = double.NaN;
    public double OuterExtension { get; init; } = double.NaN;
    public double SeatHalfSpan { get; init; } = double.NaN;
    public double RadialOffset { get; init; } = double.NaN;
    public double ClearanceDiameter { get; init; } = double.NaN;
    public double ShankDiameter { get; init; } = double.NaN;
    public double UnderHeadLength { get; init; } = double.NaN;
    public double HeadDiameter { get; init; } = double.NaN;
    public double HeadHeight { get; init; } = double.NaN;
    public double NutAcrossFlats { get; init; } = double.NaN;
    public double NutThickness { get; init; } = double.NaN;
    /// <summary>
    /// A nullable flag keeps "not recorded" (null) apart from an explicit false.
    /// </summary>
    public bool? ShaftEnabled { get; init; }
    public bool? ShaftInProduct { get; init; }
    public double ShaftDiameter { get; init; } = double.NaN;
    public double ShaftLength { get; init; } = double.NaN;
    public double ShaftStartZ { get; init; } = double.NaN;
    public string? ShaftSource { get; init; }
    /// <summary>
    /// Unlike the shaft flags, the install flags default to false and cannot be left unrecorded.
    /// </summary>
    public bool InstallTarget { get; init; }
    public bool InstallDirectionMinusZ { get; init; }
}
