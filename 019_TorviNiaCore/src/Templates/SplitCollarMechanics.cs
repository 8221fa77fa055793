/*
 * Builds a split collar's dimension chain from its input, then works out the collar's volume and
 * the facet count for its bolt holes. Derive copies the input into a SplitCollarChain and forms
 * the bore diameter Dh from the nominal diameter plus its delta. The record's computed properties
 * derive radii, chord positions and wall thicknesses from those stored fields. VolumeAnalytic and
 * VolumePoly then read the chain, with the S02 structure doubling the slot, ear and hole terms.
 */
namespace TorviNia.Core.Templates;

public sealed record SplitCollarChain
{
    public SplitCollarStructure Structure { get; init; }
    /// <summary>
    /// When true, Sides becomes [1, -1] and the volume formulas count two slot bands, four ears and
    /// two holes instead of one, two and one.
    /// </summary>
    public bool IsS02 => Structure == SplitCollarStructure.S02;
    public double D0 { get; init; }
    public double DeltaD { get; init; }
    public double Dh { get; init; }
    public double BoreRadius => Dh / 2;
    public double D { get; init; }
    public double OuterRadius => D / 2;
    public double W { get; init; }
    public double Gap { get; init; }
    public double HalfGap => Gap / 2;
    public double RootInset { get; init; }
    public double OuterExtension { get; init; }
    public double Q { get; init; }
    public double RadialOffset { get; init; }
    public double HoleDiameter { get; init; }
    public double ShankDiameter { get; init; }
    public double UnderHeadLength { get; init; }
    public double HeadDiameter { get; init; }
    public double HeadHeight { get; init; }
    public double NutAcrossFlats { get; init; }
    public double NutThickness { get; init; }
    /// <summary>
    /// This is the circumradius of a hexagon, which equals across-flats divided by √3; for example,
    /// 10 across flats gives about 5.77.
    /// </summary>
    public double NutCircumRadius => NutAcrossFlats / Math.Sqrt(3);
    public double X0 => OuterRadius - RootInset;
    public double X1 => OuterRadius + OuterExtension;
    public double Xb => OuterRadius + RadialOffset;
    /// <summary>
    /// This is the x where the line y = Q meets the outer circle, for example 16 for OuterRadius 20
    /// and Q 12. It is NaN once Q reaches the radius, which makes TRoot NaN too.
    /// </summary>
    public double SeatChordX => Q < OuterRadius ? Math.Sqrt((OuterRadius * OuterRadius) - (Q * Q)) : double.NaN;
    public double GapChordX => HalfGap < BoreRadius ? Math.Sqrt((BoreRadius * BoreRadius) - (HalfGap * HalfGap)) : double.NaN;
    public double TRing => OuterRadius - BoreRadius;
    public double TRoot => SeatChordX - X0;
    /// <summary>
    /// The hole centre sits at Xb, so this is X1 − Xb − HoleDiameter/2: the wall left between the
    /// hole and the ear's outer end.
    /// </summary>
    public double TEnd => OuterExtension - RadialOffset - (HoleDiameter / 2);
    public double TInner => RootInset + RadialOffset - (HoleDiameter / 2);
    public double TZ => (W / 2) - (HoleDiameter / 2);
    public double TEar => Q - HalfGap;
    public double HoleBridge => RadialOffset - (HoleDiameter / 2);
    public double ClampSpan => 2 * Q;
    /// <summary>
    /// This is what remains of the under-head length after the clamp span 2Q and the nut; a
    /// negative value means the shank ends inside the nut.
    /// </summary>
    public double ShankProtrusion => UnderHeadLength - (2 * Q) - NutThickness;
    /// <summary>
    /// This default applies when Derive does not set a shaft: every flag is false, the dimensions
    /// are NaN and the source is "unrec".
    /// </summary>
    public SplitCollarShaftChain Shaft { get; init; } = new(false, false, false, false, double.NaN, double.NaN, double.NaN, "unrec");
    public double ShaftDiameterClearance => Dh - Shaft.Ds;
    public double ShaftRadialClearance => ShaftDiameterClearance / 2;
    /// <summary>
    /// Clips the shaft interval to [0, W]; for example, W = 10, Z0 = −2 and Z1 = 6 give 6 − 0 = 6.
    /// </summary>
    public double ShaftOverlap => Math.Max(0, Math.Min(W, Shaft.Z1) - Math.Max(0, Shaft.Z0));
    public bool ShaftCoversWidth => Shaft.Z0 <= 1e-6 && Shaft.Z1 >= W - 1e-6;
    public bool InstallTarget { get; init; }
    public bool InstallDirectionMinusZ { get; init; }
    public IReadOnlyList<int> Sides => IsS02 ? [1, -1] : [1];

    /// <summary>
    /// Dh is not checked with IsFinite, but a NaN Dh fails both comparisons, because comparisons
    /// with NaN are false.
    /// </summary>
    public bool GeometryInputsUsable =>
        double.IsFinite(D0) && double.IsFinite(DeltaD) && double.IsFinite(D) && double.IsFinite(W) &&
        double.IsFinite(Gap) && double.IsFinite(RootInset) && double.IsFinite(OuterExtension) &&
        double.IsFinite(Q) && double.IsFinite(RadialOffset) && double.IsFinite(HoleDiameter) &&
        Dh > 0 && OuterRadius > BoreRadius && W > 0 && Gap > 0;
}

public static class SplitCollarMechanics
{
    public const int HoleSidesMin = 16;
    public const int HoleSidesMultiple = 8;
    /// <summary>
    /// This is the allowed radial deviation in millimetres that HoleSides uses to size the polygon.
    /// </summary>
    private const double RasterPlaneMarginMm = 0.005;

    public static SplitCollarChain Derive(SplitCollarChainInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var d0 = input.NominalDiameter;
        var delta = input.DiameterDelta;
        // No field is range-checked here, so callers should test GeometryInputsUsable before using
        // the derived geometry.
        var chain = new SplitCollarChain
        {
            Structure = input.Structure,
            D0 = d0,
            DeltaD = delta,
            Dh = d0 + delta,
            D = input.OuterDiameter,
            W = input.Width,
            Gap = input.FreeGap,
            RootInset = input.RootInset,
            OuterExtension = input.OuterExtension,
            Q = input.SeatHalfSpan,
            RadialOffset = input.RadialOffset,
            HoleDiameter = input.ClearanceDiameter,
            ShankDiameter = input.ShankDiameter,
            UnderHeadLength = input.UnderHeadLength,
            HeadDiameter = input.HeadDiameter,
            HeadHeight = input.HeadHeight,
            NutAcrossFlats = input.NutAcrossFlats,
            NutThickness = input.NutThickness,
            Shaft = new SplitCollarShaftChain(
                input.ShaftEnabled ?? false,
                input.ShaftInProduct ?? false,
                input.ShaftEnabled.HasValue,
                input.ShaftInProduct.HasValue,
                input.ShaftDiameter,
                input.ShaftLength,
                input.ShaftStartZ,
                string.IsNullOrEmpty(input.ShaftSource) ? "unrec" : input.ShaftSource),
            InstallTarget = input.InstallTarget,
            InstallDirectionMinusZ = input.InstallDirectionMinusZ,
        };
        return chain;
    }

    /// <summary>
    /// Returns twice the antiderivative of √(ρ² − y²), so F(b) − F(a) is the disc area between y =
    /// a and y = b. Clamping makes F level off at ±πρ²/2 for |y| ≥ ρ, so F(ρ) − F(−ρ) = πρ².
    /// </summary>
    public static double Frho(double y, double rho)
    {
        return (y * Math.Sqrt(Math.Max(0, (rho * rho) - (y * y)))) + (rho * rho * Math.Asin(Math.Max(-1, Math.Min(1, y / rho))));
    }

    public static SplitCollarAnalyticVolume VolumeAnalytic(SplitCollarChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var ro = chain.OuterRadius;
        var rho = chain.BoreRadius;
        var gap = chain.HalfGap;
        var q = chain.Q;
        var x1 = chain.X1;
        var h = chain.HoleDiameter;
        var depth = chain.W;
        var gapFull = chain.Gap;
        var outerArc = Math.PI * ((ro * ro) - (rho * rho));
        // This is the annulus area inside the band 0 ≤ y ≤ HalfGap: the outer disc band minus the
        // bore disc band.
        var slotHalf = Frho(gap, ro) - Frho(gap, rho);
        // This is the rectangle [0, X1] × [HalfGap, Q] minus the x ≥ 0 half of the outer disc band
        // between those heights, which leaves the ear area outside the circle.
        var earArea = (x1 * (q - gap)) - ((Frho(q, ro) - Frho(gap, ro)) / 2);
        // Each hole is a cylinder running along the clamp span 2Q, less the full gap it crosses.
        var holeVolume = Math.PI * (h / 2) * (h / 2) * ((2 * q) - gapFull);
        var sectionArea = chain.IsS02 ? outerArc - (2 * slotHalf) + (4 * earArea) : outerArc - slotHalf + (2 * earArea);
        var volume = (sectionArea * depth) - ((chain.IsS02 ? 2 : 1) * holeVolume);
        // For S02 each piece gets half the volume; otherwise Each equals the whole volume.
        return new SplitCollarAnalyticVolume(outerArc, slotHalf, earArea, holeVolume, sectionArea, volume, chain.IsS02 ? volume / 2 : volume);
    }

    /// <summary>孔面片数 = ceil(180 / acos(1/(1+δ/ρ)))，δ=5 μm，向上取 8 的倍数、下限 16。</summary>
    public static int HoleSides(double rho)
    {
        if (!double.IsFinite(rho) || rho <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rho), "孔半径必须是有限正数。");
        }

        // For example, ρ = 3 gives acos(1/1.001667) ≈ 0.0577 rad, π/0.0577 ≈ 54.5, so raw is 55.
        // That rounds up to 56, which is above the minimum of 16.
        var raw = (int)Math.Ceiling((Math.PI / Math.Acos(1.0 / (1.0 + (RasterPlaneMarginMm / rho)))));
        return Math.Max(HoleSidesMin, (int)Math.Ceiling(raw / (double)HoleSidesMultiple) * HoleSidesMultiple);
    }

    /// <summary>孔顶点半径 rho/cos(180/N)，保证面中点刚好落在精确孔边界上。</summary>
    public static double HoleVertexRadius(double rho, int sides)
    {
        // For example, ρ = 3 and 56 sides give a vertex radius of about 3.005.
        return rho / Math.Cos(Math.PI / sides);
    }

    /// <summary>多边孔可达体积（innerKind=poly 路径）：截面积 × W − N孔×N×(vertexRadius²/2)×sin(2π/N)×(q−hg)。</summary>
    public static double VolumePoly(double sectionArea, int sides, double vertexRadius, int holeCount, SplitCollarChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // This is the regular polygon area (N/2)·r²·sin(2π/N); for example, N = 4 and r = 1 give
        // 2.
        var holeArea = (sides / 2.0) * vertexRadius * vertexRadius * Math.Sin((2 * Math.PI) / sides);
        return (sectionArea * chain.W) - (holeCount * holeArea * (chain.Q - chain.HalfGap));
    }
}

/// <summary>
/// These fields carry each intermediate term of VolumeAnalytic, and Annulus holds the full π(ro² −
/// ρ²) ring area.
/// </summary>
public sealed record SplitCollarAnalyticVolume(
    double Annulus,
    double SlotHalf,
    double EarArea,
    double HoleVolume,
    double SectionArea,
    double Volume,
    double Each);
