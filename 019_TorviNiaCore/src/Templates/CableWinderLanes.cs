/*
 * Turns a winding style and shape into a lane layout: a band of N lanes at pitch d + g between Lo
 * and Hi, a layer count J, and issues for anything that does not fit. Create picks one of four
 * branches by style: S01 along x, S02 along y, S03 a cross of ramped blocks, and any other style a
 * spool along z. Setup must run before the placement methods, because they read the Geo, Tot and
 * step fractions it sets; it also fixes the first slot and the slot count. Lane, Z0, Place and
 * HubRaise then map a lane, a loop coordinate and an offset to 3D points, while ZEnd memoises line
 * ends.
 */
namespace TorviNia.Core.Templates;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Models;

public sealed class CableWinderLanes
{
    /// <summary>
    /// Half-width, half-height (T/2) and corner radius of the loop section, plus the spool drum
    /// radius; Create sets them per style, and Perimeter, Off and Setup read them.
    /// </summary>
    private double _secA, _secBh, _secR, _drumR;
    /// <summary>
    /// _lr is the S03 ramp length fed to HubRaise; _shapeT is stored by Setup and lifts every x, y
    /// and cross point by half the section.
    /// </summary>
    private double _lr, _shapeT;
    /// <summary>
    /// "YX" reverses GroupOf and makes Setup set Swap.
    /// </summary>
    private string _order = "XY";
    /// <summary>
    /// Line end coordinates, filled in index order by ZEnd.
    /// </summary>
    private readonly List<double> _ends = new();
    /// <summary>
    /// Straight loop pieces as (start, end) loop coordinates, each long enough for a whole step;
    /// the list is empty for S04, which makes Fit return its input.
    /// </summary>
    private List<(double A, double B)> _straights = new();
    internal readonly Dictionary<string, double[]> TableCache = new(System.StringComparer.Ordinal);
    internal readonly Dictionary<string, CableWinderSwitchShape> SwitchCache =
        new(System.StringComparer.Ordinal);

    public bool Ready { get; private set; }
    public double Rq { get; private set; }           // bend requirement, mm
    public List<CableWinderLaneIssue> Issues { get; } = new();

    public CableWinderLanes() { }
    public double Pitch { get; private init; }
    public double D { get; private init; }
    public string Axis { get; private init; } = "x";
    public double Lo { get; private init; }
    public double Hi { get; private init; }
    public double U { get; private init; }
    public int N { get; private init; }
    /// <summary>
    /// S04 may lower J to what fits beside clip B.
    /// </summary>
    public int J { get; private set; }
    /// <summary>
    /// Set only for S03, at two blocks per layer, and possibly cut by the ramp check in Setup.
    /// </summary>
    public int Blocks { get; private set; }
    public double Usable { get; private init; }
    public string LimitLayer { get; private set; } = "";
    public string LimitTurns { get; private init; } = "";
    public double MinR { get; private init; }
    public string MinWhere { get; private init; } = "";
    /// <summary>
    /// LimitByB, LimitByRamp and RampMin record that a clip or a ramp clearance, not the shape,
    /// limits the layers.
    /// </summary>
    public bool LimitByB { get; private set; }
    public bool LimitByRamp { get; private set; }
    public double RampMin { get; private set; }
    public double SIn { get; private init; }
    public double SOut { get; private init; }
    public double SMax { get; private init; }
    /// <summary>
    /// Sign per axis used by MirrorPoint; −1 reflects that axis.
    /// </summary>
    public (int X, int Y) Mirror { get; private set; } = (1, 1);

    // ---- plan geometry -------------------------------------------

    /// <summary>Loop perimeter of layer j.</summary>
    public double Perimeter(int j) => Axis switch
    {
        "z" => 2 * System.Math.PI * Radius(j),
        "cross" => LoopPerimeter(2 * _secA, 2 * _secBh, _secR, D / 2 + JOf(j) * D)
            + (Dh(j) > 0 ? 4 * CableWinderMath.SRamp(_lr, Dh(j)).Item4 : 0),
        _ => LoopPerimeter(2 * _secA, 2 * _secBh, _secR, D / 2 + j * D),
    };

    /// <summary>layerR(j) = drumR + D/2 + j·D.</summary>
    public double Radius(int j) => _drumR + D / 2 + j * D;

    /// L = 2(w − 2r) + 2(h − 2r) + 2π(r + o).
    public static double LoopPerimeter(double w, double h, double r, double o) =>
        2 * (w - 2 * r) + 2 * (h - 2 * r) + 2 * System.Math.PI * (r + o);

    /// <summary>
    /// (N − 1)·pitch covered by the lane centres, and the band width U minus that; both are set by
    /// Setup.
    /// </summary>
    public double LanesUsedSpan { get; private set; }
    public double Remainder { get; private set; }

    /// <summary>Group of block b: X and Y alternate, reversed for the YX order.</summary>
    public string GroupOf(int b) =>
        (_order == "YX" ? new[] { "Y", "X" } : new[] { "X", "Y" })[b % 2];

    /// <summary>Layer index of block b.</summary>
    public static int JOf(int b) => b / 2;

    /// <summary>Ramp height of block b.</summary>
    public double Dh(int b) => (b - b / 2) * D;

    /// <summary>Builds the lane allocation for a winding style and records
    /// every layout issue found.</summary>
    public static CableWinderLanes Create(
        string style,
        CableWinderShape shape,
        double d,
        double g,
        double me,
        double mx,
        CableWinderClip clipB,
        System.Func<string, string> posKey)
    {
        static string R2(double v) => CableWinderParameterResolver.R(v, 2);
        System.ArgumentNullException.ThrowIfNull(shape);
        System.ArgumentNullException.ThrowIfNull(posKey);
        // Lanes sit one pitch, cable diameter plus gap g, apart.
        double p = d + g;
        string key = CableWinderTemplateDefinition.StyleKey(style);

        if (style == "S01")
        {
            // The band is the straight between the corner rounds, inset by half a cable and the
            // margin me at each end; Usable adds one d back for the full cable width.
            double lo = -shape.Xi + shape.Rr + d / 2 + me;
            double hi = shape.Xi - shape.Rr - d / 2 - me;
            double u = hi - lo;
            // J counts whole layers in the depth E2 − W2 after margin mx; the 1e-9 keeps an exact
            // fit such as 3.0/1.0 from flooring to 2.
            var lanes = new CableWinderLanes
            {
                Pitch = p, D = d, Axis = "x", Lo = lo, Hi = hi, U = u, N = LaneCount(u, p),
                J = (int)System.Math.Floor((shape.E2 - mx - shape.W2) / d + 1e-9),
                Usable = hi - lo + d,
                LimitLayer = CableWinderParameterResolver.Phrase("lim.s1.layer", R2(shape.E2 - shape.W2), Fmt(mx)),
                LimitTurns = CableWinderParameterResolver.Phrase("lim.s1.turns", Fmt(shape.Rr), Fmt(me)),
                MinR = shape.Rw + d / 2, MinWhere = "w.s1",
                _secA = shape.W2, _secBh = shape.T / 2, _secR = shape.Rw,
            };
            // LaneCount gives floor(u/p + 1e-9) + 1, so u = 10, p = 2.5 gives 5 and a zero-width
            // band still gives 1; N < 1 only when u < −0.0005.
            if (lanes.N < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-TURNS", key + ".Le",
                    CableWinderParameterResolver.Phrase("C-WIND-TURNS", R2(u + d), Fmt(d)),
                    [key + ".L"]));
            if (lanes.J < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-LAYERS", key + ".We",
                    CableWinderParameterResolver.Phrase("C-WIND-LAYERS", R2(shape.E2 - shape.W2), Fmt(mx), Fmt(d)),
                    [key + ".Ww", "mx"]));
            return lanes;
        }

        if (style == "S02")
        {
            // The band spans the height 2·Nh across y, inset as in S01.
            double lo = -shape.Nh + d / 2 + me;
            double hi = shape.Nh - d / 2 - me;
            double u = hi - lo;
            var lanes = new CableWinderLanes
            {
                Pitch = p, D = d, Axis = "y", Lo = lo, Hi = hi, U = u, N = LaneCount(u, p),
                J = (int)System.Math.Floor((shape.Nd - mx) / d + 1e-9),
                Usable = hi - lo + d,
                LimitLayer = CableWinderParameterResolver.Phrase("lim.s2.layer", Fmt(shape.Nd), Fmt(mx)),
                LimitTurns = CableWinderParameterResolver.Phrase("lim.s2.turns", Fmt(2 * shape.Nh), Fmt(me)),
                MinR = shape.Rf + d / 2, MinWhere = "w.s2",
                _secA = shape.Lb / 2, _secBh = shape.T / 2, _secR = shape.Rf,
            };
            if (lanes.N < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-TURNS", key + ".nw",
                    CableWinderParameterResolver.Phrases["C-WIND-TURNS.2"], null));
            if (lanes.J < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-LAYERS", key + ".nd",
                    CableWinderParameterResolver.Phrase("C-WIND-LAYERS.2", Fmt(shape.Nd), Fmt(mx), Fmt(d)),
                    ["mx"]));
            return lanes;
        }

        if (style == "S03")
        {
            double lo = -shape.Nh + d / 2 + me;
            double hi = shape.Nh - d / 2 - me;
            double u = hi - lo;
            int layers = (int)System.Math.Floor((shape.Nd - mx) / d + 1e-9);
            // sIn is half a cable past Nh, where the ramp leaves the hub; sOut adds the ramp
            // length Lr; sMax is the straight's end before the corner radius Rt. A ramp ending
            // past sMax raises C-WIND-S3-RAMP.
            double sIn = shape.Nh + d / 2;
            double sOut = sIn + shape.Lr;
            double sMax = shape.Ls / 2 - shape.Rt;
            // Each layer is wound as two blocks, which GroupOf alternates between X and Y and JOf
            // maps back to the layer.
            var lanes = new CableWinderLanes
            {
                Pitch = p, D = d, Axis = "cross", Lo = lo, Hi = hi, U = u, N = LaneCount(u, p),
                J = layers, Blocks = 2 * layers, SIn = sIn, SOut = sOut, SMax = sMax,
                Usable = hi - lo + d,
                LimitLayer = CableWinderParameterResolver.Phrase("lim.s3.layer", Fmt(shape.Nd), Fmt(mx)),
                LimitTurns = CableWinderParameterResolver.Phrase("lim.s3.turns", Fmt(2 * shape.Nh), Fmt(me)),
                MinR = shape.Rt + d / 2, MinWhere = "w.s3",
                _secA = shape.Ls / 2, _secBh = shape.T / 2, _secR = shape.Rt,
                _lr = shape.Lr, _order = shape.Order,
            };
            if (lanes.N < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-TURNS", key + ".nw",
                    CableWinderParameterResolver.Phrases["C-WIND-TURNS.3"], null));
            if (layers < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-LAYERS", key + ".nd",
                    CableWinderParameterResolver.Phrase("C-WIND-LAYERS.3", Fmt(shape.Nd)),
                    ["mx"]));
            if (sOut > sMax + 1e-9)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-S3-RAMP", key + ".lr",
                    CableWinderParameterResolver.Phrase("C-WIND-S3-RAMP", R2(sIn), Fmt(shape.Lr), R2(sOut), R2(sMax)),
                    [key + ".nd", key + ".L"]));
            return lanes;
        }

        {
            // The spool band runs axially between flanges of thickness Tf, with margin me and half
            // a cable at each end; Usable is the window less both margins.
            double lo = shape.Tf + me + d / 2;
            double hi = shape.Tf + shape.Win - me - d / 2;
            double u = hi - lo;
            // Layers fill the radial depth between the drum and the flange radius less mx.
            int layers = (int)System.Math.Floor((shape.FlangeR - mx - shape.DrumR) / d + 1e-9);
            var lanes = new CableWinderLanes
            {
                Pitch = p, D = d, Axis = "z", Lo = lo, Hi = hi, U = u, N = LaneCount(u, p),
                J = layers,
                Usable = shape.Win - 2 * me,
                LimitLayer = CableWinderParameterResolver.Phrase("lim.s4.layer",
                    Fmt(2 * shape.FlangeR), Fmt(2 * shape.DrumR), Fmt(mx)),
                LimitTurns = CableWinderParameterResolver.Phrase("lim.s4.turns", Fmt(shape.Win), Fmt(me)),
                MinR = shape.DrumR + d / 2, MinWhere = "w.s4",
                _drumR = shape.DrumR,
            };
            if (clipB != null && layers >= 1)
            {
                double rb = clipB.Rce + d / 2;
                // fit counts the layers whose outer radius keeps rb clear inside clip B's cavity,
                // e.g. cavity 20, rb 3, drum 10, d 1: floor(6.5) + 1 = 7. The message still
                // reports the unreduced count.
                int fit = (int)System.Math.Floor((clipB.CavityRadius - rb - shape.DrumR - d / 2) / d + 1e-9) + 1;
                if (fit < lanes.J)
                {
                    lanes.J = System.Math.Max(0, fit);
                    lanes.LimitByB = true;
                    lanes.LimitLayer = CableWinderParameterResolver.Phrase("lim.s4.layerB",
                        R2(clipB.CavityRadius), R2(rb), layers.ToString(CultureInfo.InvariantCulture));
                }
                // The clip-B issue tests the reduced J, while the plain layer issue below tests
                // the shape's own count.
                if (lanes.J < 1)
                    lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-LAYERS-CLIP-B", posKey("pB.c"),
                        CableWinderParameterResolver.Phrase("C-WIND-LAYERS-CLIP-B", R2(clipB.CavityRadius)),
                        [key + ".Df"]));
            }
            if (lanes.N < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-TURNS", key + ".Win",
                    CableWinderParameterResolver.Phrase("C-WIND-TURNS.4", Fmt(shape.Win), Fmt(d)), null));
            if (layers < 1)
                lanes.Issues.Add(new CableWinderLaneIssue("C-WIND-LAYERS", key + ".Df",
                    CableWinderParameterResolver.Phrase("C-WIND-LAYERS.4", Fmt(mx)),
                    [key + ".Dd", "mx"]));
            return lanes;
        }
    }

    internal static string Fmt(double v) => CableWinderParameterResolver.F(v);

    /// <summary>Number of lanes of pitch <paramref name="p"/> in a band of width <paramref name="u"/>.</summary>
    internal static int LaneCount(double u, double p) =>
        u >= -0.0005 ? (int)System.Math.Floor(u / p + 1e-9) + 1 : 0;

    // ---- entry/exit ---------------------------------------------

    /// <summary>Clear segment length L₁ = 2.5D + ½.</summary>
    public double ClrLen { get; private set; }
    /// <summary>
    /// StepLen and ClimbLen are the lane-change and layer-climb lengths in mm; Setup also turns
    /// them into the loop fractions DzS and DzC.
    /// </summary>
    public double StepLen { get; private set; }
    public double ClimbLen { get; private set; }
    public bool StartHi { get; private set; }

    public CableWinderLoopGeometry Geo { get; private set; }   // S1/S2/S3
    public double Tot { get; private set; }                    // total traversal
    public double Th0 { get; private set; }                     // S4 entry angle
    public double US { get; private set; }                     // S3 ramp-off
    public bool Swap { get; private set; }                      // S3 YX method switch
    public double DzS { get; private set; }                    // rung step (longitudinal)
    public double DzC { get; private set; }                    // ascent step (circumferential)
    public double Lc { get; private set; }                     // end reservation as a fraction of traversal
    public double ZA { get; private set; }                     // first slot
    /// <summary>
    /// Slot count; zero for S03 when any issue is recorded.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>Band position of line index <paramref name="k"/>.</summary>
    public double Lane(int k) =>
        Axis != "cross" ? (StartHi ? Hi - k * Pitch : Lo + k * Pitch) : Lo + k * Pitch;

    /// <summary>Radial offset of loop j from the core axis.</summary>
    public double Off(int j) => Axis == "z" ? _drumR + D / 2 + j * D : D / 2 + j * D;

    /// <summary>Effective group of block <paramref name="b"/>.</summary>
    public string GroupOfB(int b) => (b % 2 == 0) == Swap ? "Y" : "X";

    /// <summary>
    /// Derives all traversal data from the lane layout. It sets transition lengths, the loop
    /// geometry, the S03 mirror and ramp limit, the step fractions, the first slot and the count.
    /// crossAxis, when given, replaces the clip A centre for the mirror.
    /// </summary>
    public void Setup(
        CableWinderShape shape,
        CableWinderClip clipA,
        bool startHi,
        double bendRequirement,
        (double X, double Y)? crossAxis)
    {
        System.ArgumentNullException.ThrowIfNull(shape);
        double D = this.D, p = Pitch;
        Ready = true;
        ClrLen = 2.5 * D + 0.5;                 // clear segment L₁
        Rq = bendRequirement;
        StartHi = startHi;
        _shapeT = shape.T;

        // --- transition lengths --------------------------------
        double gS = 3 * D;                      // longitudinal corner step, fixed
        // E.g. D = 1, p = 1.25, Rq = 10: 3D = 3, 1.55·1.25/0.75 ≈ 2.58, 1.1·√75 ≈ 9.53, so StepLen
        // ≈ 9.53. The 1e-9 clamp keeps the root real; as the gap goes to zero that term grows
        // large.
        double gStep = System.Math.Max(
            System.Math.Max(gS, 1.55 * p * D / System.Math.Sqrt(System.Math.Max(1e-9, p * p - D * D))),
            1.1 * System.Math.Sqrt(6 * p * Rq));
        // A layer climb uses D in place of pitch, so ClimbLen is also at least 3D.
        double gC = System.Math.Max(3 * D, 1.1 * System.Math.Sqrt(6 * D * Rq));
        StepLen = gStep;
        ClimbLen = gC;

        LanesUsedSpan = (N - 1) * p;
        Remainder = U - (N - 1) * p;

        if (Axis is "x" or "y")                 // S1/S2 — one wrap
        {
            double halfShortC = _secA - _secR;
            double cy0 = clipA == null ? 0 : (Axis == "x" ? clipA.Center.Y : clipA.Center.X);
            // The entry centre sits 1.5·D past the clip, clamped to ±0.75 of the straight
            // half-length; e.g. secA 20, secR 4 gives ±12, so cy0 = 15, D = 2 clamps to 12.
            double cy = System.Math.Max(-halfShortC + 0.25 * halfShortC,
                                        System.Math.Min(halfShortC - 0.25 * halfShortC, cy0 + 1.5 * D));
            Geo = new CableWinderLoopGeometry(_secA, _secBh, _secR, D / 2, cy);
            Tot = Geo.Total;
        }
        else if (Axis == "z")                   // S4
        {
            Tot = 2 * System.Math.PI * Off(0);
            // Th0 is offset by (Rce + D/2)/Off(0), the same angle that the spool lead-in's quarter
            // arc advances.
            Th0 = clipA == null ? 0 : clipA.Angle + (clipA.Rce + D / 2) / Off(0);
        }
        else                                    // cross — one block has A→B→C→D
        {
            // US sits midway between sOut and sMax, e.g. 10 and 20 give 15; the outer Max wins
            // when the gap is under 1, so 10 and 10.6 give 10.5.
            US = System.Math.Max(SOut + 0.5, System.Math.Min(SMax - 0.5, (SOut + SMax) / 2));
            Geo = new CableWinderLoopGeometry(_secA, _secBh, _secR, D / 2, US);
            Tot = Geo.Total;

            // The mirror follows the entry's position.
            (double X, double Y) h = crossAxis ?? (clipA == null ? (1, 1) : (clipA.Center.X, clipA.Center.Y));
            // Each axis is reflected when the entry lies on its negative side.
            Mirror = (h.X < 0 ? -1 : 1, h.Y < 0 ? -1 : 1);   // negative ⇒ reflect
            Swap = _order == "YX";
            if (N < 2)
                Issues.Add(new CableWinderLaneIssue("C-WIND-S3-LANES",
                    "s3.nw", CableWinderParameterResolver.Phrases["C-WIND-S3-LANES"], null));

            // First block whose ramp profile comes closer than D to the
            // profile of block b−2.
            int jb = Blocks;
            const int samples = 160;
            // For each block b from 2 on, the profile of block b − 2 is sampled as a polyline and
            // compared against block b's profile, raised one D for the layer above.
            for (int b = 2; b < Blocks; b++)
            {
                // Dh gives ceil(b/2)·D, so blocks 0 to 3 rise 0, D, D, 2D.
                double yA = Dh(b - 2), yC = Dh(b);
                double dmin = double.PositiveInfinity;
                // Samples span the ramp region with a 2 mm margin on each side; the test takes 161
                // × 160 segment distances per block.
                double x0 = SIn - 2, x1 = SOut + 2;
                var coreS = new CadVector2[samples + 1];
                for (int i = 0; i <= samples; i++)
                {
                    double x = x0 + (x1 - x0) * i / samples;
                    coreS[i] = new CadVector2(x, HubRaise(yA, x, SIn, _lr));
                }
                for (int i = 0; i <= samples; i++)
                {
                    double x = x0 + (x1 - x0) * i / samples;
                    double zA = D + HubRaise(yC, x, SIn, _lr);
                    for (int s = 0; s < samples; s++)
                        dmin = System.Math.Min(dmin,
                            CableWinderMath.SegmentDistance(new CadVector2(x, zA), coreS[s], coreS[s + 1]));
                }

                // The first block closer than D (within 1e-3) ends the search, and Blocks is cut
                // so only earlier blocks are wound.
                if (dmin < D - 1e-3) { jb = b; RampMin = dmin; break; }
            }

            if (jb < Blocks)
            {
                Blocks = jb;
                LimitByRamp = true;
                LimitLayer = CableWinderParameterResolver.Phrase("lim.s3.ramp",
                    CableWinderParameterResolver.F(_lr), (jb + 1).ToString(CultureInfo.InvariantCulture),
                    CableWinderParameterResolver.R(RampMin, 2), jb.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Lengths become fractions of one traversal Tot, with τ = 1 being a full loop; the steps
        // are capped at 0.45 and 0.2 of a loop, e.g. StepLen 9.5 on Tot 100 gives DzS 0.095.
        DzS = System.Math.Min(0.45, StepLen / Tot);
        DzC = System.Math.Min(0.2, ClimbLen / Tot);
        Lc = ClrLen / Tot;
        if (Axis == "cross")                    // the first slot
        {
            CableWinderLoopGeometry.Piece band = Geo.Pieces[4];
            // The first S03 slot is centred on Geo piece 4, shifted back by half a rung step.
            ZA = band.T0 + band.Dt / 2 - DzS / 2;
            // Each block holds N + 1 slots, one fewer overall.
            Count = Issues.Count > 0 ? 0 : Blocks * (N + 1) - 1;
        }
        else
        {
            double seg = DzS + DzC;
            // Only straights longer than a step plus a climb are kept; S04 has no Geo and gets an
            // empty list.
            _straights = Geo == null ? new List<(double, double)>()
                : [.. Geo.Pieces
                    .Where(q => !q.IsArc && q.Dt > seg + 1e-9)
                    .Select(q => (q.T0, q.T0 + q.Dt))];
            ZA = Z0(0);
            // One line per lane per layer.
            Count = N * J;
        }
        Count = System.Math.Max(0, Count);
    }

    /// <summary>Moves a loop coordinate back until a whole step fits inside
    /// one straight, trying at most four times.</summary>
    private double Fit(double e)
    {
        // With no straights, as for S04, the coordinate is returned unchanged.
        if (_straights.Count == 0) return e;
        double seg = DzS + DzC;
        for (int pass = 0; pass < 4; pass++)
        {
            // The integer part counts loops and the fraction is the position within a loop.
            double whole = System.Math.Floor(e);
            double frac = e - whole;
            double best = double.NegativeInfinity;
            // Keeps the latest end at or before frac that leaves a whole step inside its straight;
            // e.g. straights (0.1, 0.4), (0.6, 0.9), seg 0.1, e 2.65: the first gives 0.4, the
            // second fails (0.55 < 0.6), so 2.4 is returned.
            foreach (var (a, b) in _straights)
            {
                double end = System.Math.Min(b, frac);
                if (end - seg >= a - 1e-12) best = System.Math.Max(best, end);
            }
            if (best > double.NegativeInfinity) return whole + best;

            double back = double.NegativeInfinity;
            foreach (var (_, b) in _straights)
            {
                if (b <= frac + 1e-12) back = System.Math.Max(back, b);
            }
            // Otherwise e moves to the latest straight end at or before frac, or to the previous
            // loop's last straight end (e.g. 2.05 goes to 1.9), and the search repeats; after four
            // passes the last candidate is returned whether or not a step fits.
            e = back > double.NegativeInfinity ? whole + back : whole - 1 + _straights.Max(s => s.B);
        }
        return e;
    }

    /// <summary>Loop coordinate where line <paramref name="j"/> ends: the first
    /// line ends before the reserved clear segment, each later line one step
    /// before the previous one, each fitted into a straight. Memoised.</summary>
    private double ZEnd(int j)
    {
        double seg = DzS + DzC;
        while (_ends.Count <= j)
        {
            int k = _ends.Count;
            // The first line ends Lc before a full loop, so the clear segment stays free; each
            // later end is one step plus climb earlier, then fitted.
            _ends.Add(Fit(k == 0 ? 1 - Lc : _ends[k - 1] - seg));
        }
        return _ends[j];
    }

    /// <summary>Pass start for line <c>j</c>: one rung step before its end;
    /// the cross traversal starts at the first slot.</summary>
    public double Z0(int j) => Axis == "cross" ? ZA : ZEnd(j) - DzS;

    // ---- the cross traversal --------------------------------

    /// <summary>Face of the loop at <paramref name="tau"/>; 0 without geometry or for S4.</summary>
    public int FaceAt(double tau) => Geo == null || Axis == "z" ? 0 : Geo.At(tau, D / 2).Face;

    /// <summary>Applies the entry mirror, with the axes exchanged when swapped.</summary>
    public CadVector2 MirrorPoint(CadVector2 q) =>
        Swap ? new CadVector2(-Mirror.X * q.Y, Mirror.Y * q.X)
             : new CadVector2(Mirror.X * q.X, -Mirror.Y * q.Y);
    /// <summary>
    /// Turns q a quarter turn counter-clockwise b mod 4 times, e.g. (1, 0) becomes (0, 1) at b = 1
    /// and (−1, 0) at b = 2; a negative b gives a negative remainder and no turn.
    /// </summary>
    public static CadVector2 Rotate(CadVector2 q, int b)
    {
        double x = q.X, y = q.Y;
        for (int i = 0; i < b % 4; i++) { double tx = x; x = -y; y = tx; }
        return new CadVector2(x, y);
    }

    /// <summary>Place a ribbon point from (τ, band coordinate c, offset o).</summary>
    public CadVector3 Place(CableWinderSlot slot, double tau, double c, double o)
    {
        if (Axis == "z")
        {
            // τ counts turns from Th0 at radius o, with c as the axial height.
            double th = Th0 + 2 * System.Math.PI * tau;
            return new CadVector3(o * System.Math.Cos(th), o * System.Math.Sin(th), c);
        }
        // For the loop styles, o is the offset from the core passed to Geo, and c is the band
        // coordinate.
        CableWinderLoopPoint p = Geo.At(tau, o);
        if (Axis == "x")
            return new CadVector3(c, p.U, _shapeT / 2 + p.V);
        if (Axis == "y")
            return new CadVector3(p.U, c, _shapeT / 2 + p.V);
        double v = p.V;
        // On a face, the cross style adds the block's ramp height at distance |U| from the centre,
        // signed by the face.
        if (p.Face != 0) v += p.Face * HubRaise(Dh(slot.B), System.Math.Abs(p.U), SIn, _lr);
        // Each block is rotated a quarter turn further before the entry mirror is applied.
        CadVector2 q0 = MirrorPoint(Rotate(new CadVector2(p.U, c), slot.B));
        return new CadVector3(q0.X, q0.Y, _shapeT / 2 + v);
    }

    /// <summary>Ramp height at position s: h up to sIn, descending in two arcs
    /// to 0 by sIn + lr, 0 after. Never below 0.</summary>
    public static double HubRaise(double h, double s, double sIn, double lr)
    {
        // Blocks of zero or negative height get no ramp.
        if (h <= 0) return 0;
        if (s <= sIn) return h;
        if (s >= sIn + lr) return 0;
        // Between sIn and sIn + lr the height follows two arcs of radius gz from SRamp: the first
        // drops from h over the first half, the second meets 0 at u = lr; Max(0, …) keeps the
        // roots real.
        double u = s - sIn;
        double gz = CableWinderMath.SRamp(lr, h).Item1;
        return u <= lr / 2
            ? h - (gz - System.Math.Sqrt(System.Math.Max(0.0, gz * gz - u * u)))
            : gz - System.Math.Sqrt(System.Math.Max(0.0, gz * gz - (lr - u) * (lr - u)));
    }

    /// <summary>Perimeter of the first hoop.</summary>
    public double FirstTurn => Perimeter(0);

    /// <summary>Section thickness of the shape.</summary>
    internal double SectionThickness => _shapeT;
}
