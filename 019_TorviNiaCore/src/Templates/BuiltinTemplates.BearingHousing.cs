/*
 * Derives a bearing housing's dimensions in one fixed-order pass, then places its mount holes and
 * picks default hardware sizes from the result. Derive adds the fit allowance to the bearing's
 * outer diameter to get the seat and applies the structure rules. S03 drops the seat chamfer,
 * retainer and lip, and S02 fills the flange fields in place of the base fields. Values that do
 * not apply are set to NaN. MountPoints reads only a chain that Derive produced, and both hardware
 * size sets are shared static instances.
 */
#pragma warning disable S4001, S1871, S3776, S2972, S1905, S6662, CA1801

using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>
/// V is the second hole coordinate: Z for S02 flange holes and Y for base holes, while Key names
/// the hole by the signs of its offsets.
/// </summary>
public readonly record struct BearingHousingMountPoint(double X, double V, string Key);

public sealed record BearingHousingFlatImport(
    Dictionary<string, TemplateParameterValue> Values,
    Dictionary<string, string> Raw,
    IReadOnlyList<string> Dropped);

/// <summary>
/// Pure derivation of the bearing-housing dimension chain, mount points and
/// default hardware sizes.
/// </summary>
public static class BearingHousingMechanics
{
    public const double ArcTol = 0.01;
    /// <summary>
    /// Fallback chord tolerance that CircleSegments uses when the caller passes a tolerance of zero
    /// or less.
    /// </summary>
    public const double SegTol = 0.005;

    // Circle straight-segment count by chord error: error = R·(1−cos(π/n)).
    // Solving error≤ε gives n≥π/acos(1−ε/R); rounded up to a multiple of 4
    // with a floor of 32.
    public static int CircleSegments(double radius, double tolerance = 0.005)
    {
        // Flooring the radius keeps tol / r finite and positive for zero or negative radii.
        var r = Math.Max(radius, 0.001);
        // A non-positive tolerance falls back to SegTol.
        var tol = tolerance > 0 ? tolerance : SegTol;
        // Clamping to -1 keeps Acos in its domain when the tolerance exceeds twice the radius;
        // then exactN is 1 and the floor returns 32.
        var cos = Math.Max(-1, 1 - tol / r);
        var exactN = Math.PI / Math.Acos(cos);
        // For example, radius 10 and tolerance 0.005 give cos 0.9995, acos about 0.03162 and
        // exactN about 99.35; rounding up to a multiple of 4 gives 100, which is above the floor
        // of 32.
        var n = 4 * Math.Ceiling(exactN / 4);
        return (int)Math.Max(32, n);
    }

    /// <summary>Fixed-order derivation of the chain from the bearing, seat,
    /// shoulder and the structure-specific options.</summary>
    public static BearingHousingChain Derive(BearingHousingChainInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var s = input.Structure;
        var b = input.Bearing;
        var s03 = s == BearingHousingStructure.S03;
        var flange = s == BearingHousingStructure.S02;
        // For S03, retainer and lip are forced off whatever the input says, so every retainer and
        // lip field below becomes NaN or 0.
        var retainer = !s03 && input.RetainerOn;
        var lip = !s03 && input.LipOn;
        var delta = input.FitDeltaD;
        // For example, D 22 with FitDeltaD 0.02 gives Ds 22.02 and Rs 11.01, and a wall of 4 makes
        // Rb 15.01.
        var ds = b.D + delta;
        var rs = ds / 2;
        var wall = input.SeatWall;
        var rb = rs + wall;
        var l = input.SeatL;
        var shoulderT = input.ShoulderT;
        // The seat chamfer applies only outside S03.
        var chA = s03 ? 0.0 : input.SeatChamferA;
        var chR = s03 ? 0.0 : input.SeatChamferR;

        // Outer radius: at least the body radius, the retainer radii + 1 and
        // the seat radius + chamfer, plus 2.
        var rn = retainer ? input.RetNoseD / 2 : double.NaN;
        var ro = retainer ? input.RetOpening / 2 : double.NaN;
        var rMin = retainer
            ? Math.Max(Nz(rn), Nz(ro)) + 1
            : 0;
        // Continuing the example with no retainer and ChamferR 0.5: the largest of 15.01, 0 and
        // 11.51 is 15.01, and adding 2 gives rFull 17.01, which only sizes N.
        var rFull = Math.Max(rb, Math.Max(rMin, rs + Nz(chR))) + 2;

        var retGFace = retainer ? input.RetGFace : double.NaN;
        var retNose = retainer ? input.RetNose : double.NaN;
        var retY0 = retainer ? l + retGFace : double.NaN;
        var shY0 = s03 ? input.FrontShoulderT : double.NaN;
        // The axial stop exists only for S03 or with a retainer; Room only without either.
        var lstop = s03 ? l : (retainer ? l + retGFace - retNose : (double?)null);
        // When Lstop is null, the lifted subtraction leaves GAxial null as well.
        var gAxial = lstop - b.B;
        // Room is the free axial length L − B, set only when neither S03 nor a retainer provides a
        // stop.
        var room = s03 || retainer ? (double?)null : l - b.B;

        // Fields for options that are off are set to NaN rather than 0, and Nz is what lets rFull
        // ignore them.
        return new BearingHousingChain
        {
            Structure = s,
            Bearing = b,
            D = b.D,
            InnerD = b.InnerD,
            B = b.B,
            R = b.D / 2,
            InnerR = b.InnerD / 2,
            DeltaD = delta,
            Ds = ds,
            Rs = rs,
            Cd = delta,
            Cr = delta / 2,
            Wall = wall,
            Rb = rb,
            L = l,
            ShoulderT = shoulderT,
            ShoulderR = input.ShoulderOpening / 2,
            ShoulderChamfer = input.ShoulderChamfer,
            RetainerOn = retainer,
            LipOn = lip,
            AxisX = 0,
            AxisZ = flange ? 0 : input.BaseHc,
            Hc = flange ? 0 : input.BaseHc,
            ChamferA = chA,
            ChamferR = chR,
            LipH = lip ? input.LipH : 0,
            LipL = lip ? input.LipL : 0,
            FrontShoulderT = shY0,
            FrontShoulderR = s03 ? input.FrontShoulderOpening / 2 : double.NaN,
            FrontShoulderChamfer = s03 ? input.FrontShoulderChamfer : double.NaN,
            Lstop = lstop,
            GAxial = gAxial,
            Room = room,
            Y1 = s03 ? l + shY0 : l,
            Y0 = -shoulderT,
            SplitGap = s03 ? input.SplitGap : double.NaN,
            SplitEarH = s03 ? input.SplitEarH : double.NaN,
            SplitXo = s03 ? input.SplitXo : double.NaN,
            SplitXh = s03 ? input.SplitXh : double.NaN,
            SplitHoleD = s03 ? input.SplitHoleD : double.NaN,
            SplitScrewL = s03 ? input.SplitScrewL : double.NaN,
            RetT = retainer ? input.RetT : double.NaN,
            RetR = ro,
            RetChamfer = retainer ? input.RetChamfer : double.NaN,
            RetGFace = retGFace,
            RetNose = retNose,
            RetNoseR = rn,
            RetX = retainer ? input.RetX : double.NaN,
            RetEarR = retainer ? input.RetEarR : double.NaN,
            RetHoleD = retainer ? input.RetHoleD : double.NaN,
            RetScrewL = retainer ? input.RetScrewL : double.NaN,
            RetY0 = retY0,
            RetY1 = retainer ? retY0 + input.RetT : double.NaN,
            RetInsertion = retainer ? Math.Max(0, retNose - retGFace) : double.NaN,
            RetPocket = retainer ? input.RetPocket : double.NaN,
            RetPocketClear = retainer ? input.RetPocketClear : double.NaN,
            BaseT = flange ? double.NaN : input.BaseT,
            BaseW = flange ? double.NaN : input.BaseW,
            BaseD = flange ? double.NaN : input.BaseD,
            BaseYc = flange ? double.NaN : input.BaseYc,
            BaseWeb = flange ? double.NaN : input.BaseWeb,
            BaseRootFillet = flange ? double.NaN : input.BaseRootFillet,
            FlangeW = flange ? input.FlangeW : double.NaN,
            FlangeH = flange ? input.FlangeH : double.NaN,
            FlangeT = flange ? input.FlangeT : double.NaN,
            FlangeRc = flange ? input.FlangeRc : double.NaN,
            FlangeTwoHoles = flange && input.FlangeTwoHoles,
            FlangePx = flange ? input.FlangePx : double.NaN,
            FlangePz = flange ? input.FlangePz : double.NaN,
            FlangeY1 = flange ? -shoulderT + input.FlangeT : double.NaN,
            MountFourHoles = input.MountFourHoles,
            MountPx = input.MountPx,
            MountPy = input.MountPy,
            MountHoleD = input.MountHoleD,
            MountCbD = input.MountCbD,
            MountCbH = input.MountCbH,
            MountScrewL = input.MountScrewL,
            N = CircleSegments(double.IsFinite(rFull) ? rFull : .001),
            Hardware = input.ToolKnown ? BearingHousingMechanics.DemoHardware : BearingHousingMechanics.DemoHardwareToolUnknown,
        };
    }

    /// <summary>Mount hole positions: for S02 the flange holes (two or four),
    /// otherwise the base holes around BaseYc (two or four).</summary>
    public static IReadOnlyList<BearingHousingMountPoint> MountPoints(BearingHousingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Only S02 uses the flange holes, and for S02 Derive has left the base fields NaN.
        if (c.Structure == BearingHousingStructure.S02)
        {
            return c.FlangeTwoHoles
            ? [
                new(c.FlangePx, 0, "+x"),
                new(-c.FlangePx, 0, "-x"),
            ]
            : [
                new(c.FlangePx, c.FlangePz, "+x+z"),
                new(-c.FlangePx, c.FlangePz, "-x+z"),
                new(c.FlangePx, -c.FlangePz, "+x-z"),
                new(-c.FlangePx, -c.FlangePz, "-x-z"),
            ];
        }
        // With two base holes, both sit at BaseYc + MountPy; with four, the second pair is
        // mirrored to BaseYc − MountPy.
        var v = c.BaseYc + c.MountPy;
        return !c.MountFourHoles
            ? [new(c.MountPx, v, "+x"), new(-c.MountPx, v, "-x")]
            : [
                new(c.MountPx, v, "+x+y"),
                new(-c.MountPx, v, "-x+y"),
                new(c.MountPx, c.BaseYc - c.MountPy, "+x-y"),
                new(-c.MountPx, c.BaseYc - c.MountPy, "-x-y"),
            ];
    }

    // Unresolved (non-finite) values count as 0.
    private static double Nz(double v) => double.IsFinite(v) ? v : 0;

    /// <summary>
    /// This instance is created once and returned to every caller whose chain has ToolKnown set.
    /// </summary>
    public static BearingHousingHardwareSizes DemoHardware { get; } = new(
        3, 5.5, 3, 5.5, 2.4, 7, 40);

    public static BearingHousingHardwareSizes DemoHardwareToolUnknown { get; } = new(3, 5.5, 3, 5.5, 2.4, double.NaN, double.NaN);
}
