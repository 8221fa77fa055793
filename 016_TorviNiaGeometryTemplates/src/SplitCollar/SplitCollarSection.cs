/*
 * Builds the closed 2D outline of each printed collar member from a chain's dimensions. Members
 * calls Of once per print role; Of first checks the role and DomainFault, returning an empty
 * section carrying the fault and problem text when either fails. Otherwise it traces the outline
 * points, places the holes and lugs, and marks each horizontal edge that lies at a hole's lower or
 * upper y and spans its centre x. HolesMissingFaces, HoleBreak and HoleFaces read those marks back
 * by index, with Marks[i] describing the edge from Points[i] to the next point, wrapping at the
 * end.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// One clamp lug of a section: the hole it carries, the side it extends to, and its bounding box.
/// </summary>
public sealed record SplitCollarSectionLug(
    int Hole,
    int XSide,
    double X0,
    double X1,
    double Y0,
    double Y1);

/// <summary>
/// The outline of one printed collar member, with its holes, lugs, edge marks facing the holes, notch state
/// and any domain fault. <c>FaceEps</c> is the closeness threshold used to match edges to hole faces;
/// <c>NotchEps</c> is the notch-detection threshold.
/// </summary>
public sealed record SplitCollarSection
{
    /// <summary>
    /// Absolute tolerance on y for deciding that an edge is horizontal and sits on a hole face; it
    /// is far tighter than the 1e-6 domain tolerance, so faces match only where the outline places
    /// points at exactly the hole's y values.
    /// </summary>
    public const double FaceEps = 1e-12;
    /// <summary>
    /// Margin by which the outer circle's height at x0 must fall below q before Of steps the
    /// outline out in a notch.
    /// </summary>
    public const double NotchEps = 1e-12;

    public required string Role { get; init; }

    public required SplitCollarChain Chain { get; init; }

    public required IReadOnlyList<CadVector2> Points { get; init; }

    public required IReadOnlyList<SplitCollarEdgeMark> Marks { get; init; }

    public required IReadOnlyList<SplitCollarSectionHole> Holes { get; init; }

    public required IReadOnlyList<SplitCollarSectionLug> Lugs { get; init; }

    public bool Notch { get; init; }

    public double NotchHeight { get; init; }

    public SplitCollarSectionFault Fault { get; init; }

    /// <summary>
    /// Stays empty for built sections; Empty fills it with the failing check's message.
    /// </summary>
    public string Problem { get; init; } = string.Empty;

    /// <summary>
    /// Only sections returned by Empty carry a fault; every section Of builds past its checks keeps
    /// the default None.
    /// </summary>
    public bool Supported => Fault == SplitCollarSectionFault.None;

    public IReadOnlyList<int> HolesMissingFaces
    {
        get
        {
            // For each hole, every mark is scanned; the hole is listed when no marked edge lies at
            // its Y0 or none lies at its Y1, within FaceEps. An empty section yields an empty
            // list.
            var missing = new List<int>();
            foreach (var hole in Holes)
            {
                var lower = false;
                var upper = false;
                foreach (var mark in Marks)
                {
                    if (mark.Hole == hole.Index)
                    {
                        lower |= Math.Abs(mark.FaceY - hole.Y0) < FaceEps;
                        upper |= Math.Abs(mark.FaceY - hole.Y1) < FaceEps;
                    }
                }

                if (!lower || !upper)
                {
                    missing.Add(hole.Index);
                }
            }

            return missing;
        }
    }

    /// <summary>
    /// Counted only for supported sections, so a faulted section with no faces never reports a hole
    /// break.
    /// </summary>
    public bool HoleBreak => Supported && HolesMissingFaces.Count > 0;

    public double SignedArea
    {
        get
        {
            // Shoelace sum over the closed outline, with the last point joined back to the first;
            // it is positive for counterclockwise order and 0 for an empty section. Example:
            // (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0 = 2, giving 1.
            var sum = 0d;
            for (var i = 0; i < Points.Count; i++)
            {
                var a = Points[i];
                var b = Points[(i + 1) % Points.Count];
                sum += (a.X * b.Y) - (b.X * a.Y);
            }

            return sum / 2d;
        }
    }

    /// <summary>Edges marked for this hole, with their x extent and whether they lie at the height q.</summary>
    public IReadOnlyList<SplitCollarHoleFace> HoleFaces(int hole)
    {
        var faces = new List<SplitCollarHoleFace>();
        // Mark i belongs to the edge Points[i]→Points[i+1]; the last flag is set when the face's
        // absolute y equals Q, so a face at -q on the lower hole also counts.
        for (var i = 0; i < Marks.Count; i++)
        {
            if (Marks[i].Hole == hole)
            {
                var a = Points[i];
                var b = Points[(i + 1) % Points.Count];
                faces.Add(new SplitCollarHoleFace(hole, i, Marks[i].FaceY, Math.Min(a.X, b.X), Math.Max(a.X, b.X), Math.Abs(Math.Abs(Marks[i].FaceY) - Chain.Q) < FaceEps));
            }
        }

        return faces;
    }

    /// <summary>One section per print role of the chain's structure, in role order.</summary>
    public static IReadOnlyList<SplitCollarSection> Members(SplitCollarChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);

        var members = new List<SplitCollarSection>();
        // A role that Of rejects still yields an empty faulted entry, so the list holds one
        // section per role.
        members.AddRange(SplitCollarTemplateDefinition.PrintRoles(chain.Structure).Select(r => Of(chain, r)));
        return [.. members];
    }

    /// <summary>Checks the chain's inputs, then its supported domain, then that the lug is joined to the ring;
    /// the first failing check sets <paramref name="problem"/>.</summary>
    public static SplitCollarSectionFault DomainFault(SplitCollarChain chain, out string problem)
    {
        ArgumentNullException.ThrowIfNull(chain);

        // Supported open domain: r<R, 0<g<Dh, a<q<R, x0>r, positive outer extension.
        // The tolerance stands in for open-interval separation.
        const double eps = 1e-6;
        var bore = chain.BoreRadius;
        var outer = chain.OuterRadius;
        var halfGap = chain.HalfGap;
        var q = chain.Q;

        // Runs first so the comparisons below only see inputs that passed the usable-geometry
        // check.
        if (!chain.GeometryInputsUsable)
        {
            problem = "截面未构造：几何字段不是有限数，或 Dh、W、g 不为正、外径不大于净孔";
            return SplitCollarSectionFault.Domain;
        }

        // Each test is a negated comparison, so a NaN operand fails it as well.
        if (!(outer > bore + eps) ||
            !(chain.Gap < chain.Dh - eps) ||
            !(q > halfGap + eps) ||
            !(q < outer - eps) ||
            !(chain.X0 > bore + eps) ||
            !(chain.OuterExtension > 0d))
        {
            problem = "截面未构造：超出支持域（需要 R＞r、g＜Dh、a＜q＜R、x0＞r、耳外伸为正）";
            return SplitCollarSectionFault.Domain;
        }

        // The outer circle's height at the lug's inner edge x0 must exceed the half gap, otherwise the lug
        // has no positive-height connection to the ring.
        var tangentX = Math.Sqrt(Math.Max(0d, (outer * outer) - (chain.X0 * chain.X0)));
        // The Max(0, …) keeps Sqrt defined when x0 ≥ R, giving 0, which then fails here. Example:
        // R = 10, x0 = 8 gives 6, so a half gap of 2 passes and one of 6 fails.
        if (!(tangentX > halfGap + eps))
        {
            problem = "截面未构造：耳根与圆环没有正体积连接（耳内缘 x0 处外圆高度不大于 a）";
            return SplitCollarSectionFault.LugDetached;
        }

        problem = string.Empty;
        return SplitCollarSectionFault.None;
    }

    /// <summary>One collar member's section (a failure preserves the named member, zero geometry and the
    /// <see cref="Problem"/>).</summary>
    public static SplitCollarSection Of(SplitCollarChain chain, string role)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(role);

        // A role outside the structure's print roles is reported as a Domain fault before any
        // geometry check runs.
        if (!SplitCollarTemplateDefinition.PrintRoles(chain.Structure).Contains(role))
        {
            return Empty(chain, role, SplitCollarSectionFault.Domain, "截面未构造：角色不是当前结构的打印成员");
        }

        var domain = DomainFault(chain, out var problem);
        if (domain != SplitCollarSectionFault.None)
        {
            return Empty(chain, role, domain, problem);
        }

        const double EdgeOutset = 0.005;

        var outRadius = chain.OuterRadius;
        var boreRadius = chain.BoreRadius;
        var halfGap = chain.HalfGap;
        var q = chain.Q;
        var x0 = chain.X0;
        var x1 = chain.X1;
        var xHole = chain.Xb;
        var seatChordX = chain.SeatChordX;
        var gapChordX = chain.GapChordX;
        var ringHalfSpan = chain.W / 2d;
        var holeRadius = chain.HoleDiameter / 2d;

        // hx0 is the outer circle's height at x0, or 0 at or beyond R. With R = 10, x0 = 8 and q =
        // 7, hx0 = 6 is below q, so the outline steps from (8, 6) out to (8, 7); with q = 5 there
        // is no notch and the outline starts at (seatChordX, 5).
        var hx0 = x0 < outRadius ? Math.Sqrt((outRadius * outRadius) - (x0 * x0)) : 0d;
        var notch = hx0 < q - NotchEps;
        // Min(1, …) keeps each Asin argument within its domain so no angle becomes NaN.
        var phiSeat = Math.Asin(Math.Min(1d, q / outRadius));
        var phiGap = Math.Asin(Math.Min(1d, halfGap / boreRadius));
        var phiNotchZero = Math.Asin(Math.Min(1d, hx0 / outRadius));
        // The outer arc starts at whichever point joins the lug: the notch corner at x0, or the
        // seat point at height q.
        var phiZero = notch ? phiNotchZero : phiSeat;
        var zero = notch ? new CadVector2(x0, hx0) : new CadVector2(seatChordX, q);

        var points = new List<CadVector2>();
        List<SplitCollarSectionHole> holes;
        List<SplitCollarSectionLug> lugs;

        // Full member: the outer arc with increasing angle round the far side, the lower lug,
        // across the gap, the bore with decreasing angle, then the upper lug, closing at the start
        // point.
        if (role == "collarBody")
        {
            points.Add(zero);
            points.AddRange(SplitCollarProfile.OuterArc(outRadius, phiZero, (2d * Math.PI) - phiZero, EdgeOutset));
            // The arc's final point is overwritten with the exact mirror of the start point, so
            // the outline meets the lower lug exactly and its face at -q is exactly horizontal, as
            // the FaceEps matching needs.
            points[^1] = new CadVector2(zero.X, -zero.Y);
            if (notch)
            {
                points.Add(new CadVector2(x0, -q));
            }

            points.Add(new CadVector2(x1, -q));
            points.Add(new CadVector2(x1, -halfGap));
            points.Add(new CadVector2(gapChordX, -halfGap));
            points.AddRange(SplitCollarProfile.InnerArc(boreRadius, (2d * Math.PI) - phiGap, phiGap, EdgeOutset));
            // Same snapping on the bore arc, so the edge to (x1, halfGap) lies exactly on the
            // upper hole's lower face.
            points[^1] = new CadVector2(gapChordX, halfGap);
            points.Add(new CadVector2(x1, halfGap));
            points.Add(new CadVector2(x1, q));
            if (notch)
            {
                points.Add(new CadVector2(x0, q));
            }

            // Hole 0 sits in the upper lug between the half gap and q, hole 1 mirrored in the
            // lower lug; both lie on the +x side.
            holes =
            [
                new SplitCollarSectionHole(0, xHole, ringHalfSpan, halfGap, q, holeRadius),
                new SplitCollarSectionHole(1, xHole, ringHalfSpan, -q, -halfGap, holeRadius),
            ];
            lugs =
            [
                new SplitCollarSectionLug(0, 1, x0, x1, halfGap, q),
                new SplitCollarSectionLug(1, 1, x0, x1, -q, -halfGap),
            ];
        }
        else
        {
            // Half member above the gap: from the +x lug over the outer circle to the -x lug, then
            // back along the bore; the closing edge from the snapped bore end to the first point
            // is the +x lug's lower face.
            points.Add(new CadVector2(x1, halfGap));
            points.Add(new CadVector2(x1, q));
            if (notch)
            {
                points.Add(new CadVector2(x0, q));
            }

            points.Add(zero);
            points.AddRange(SplitCollarProfile.OuterArc(outRadius, phiZero, Math.PI - phiZero, EdgeOutset));
            // Snapped to the exact mirror in x of the start point so the -x lug's top face stays
            // at q.
            points[^1] = new CadVector2(-zero.X, zero.Y);
            if (notch)
            {
                points.Add(new CadVector2(-x0, q));
            }

            points.Add(new CadVector2(-x1, q));
            points.Add(new CadVector2(-x1, halfGap));
            points.Add(new CadVector2(-gapChordX, halfGap));
            points.AddRange(SplitCollarProfile.InnerArc(boreRadius, Math.PI - phiGap, phiGap, EdgeOutset));
            points[^1] = new CadVector2(gapChordX, halfGap);

            holes =
            [
                new SplitCollarSectionHole(0, xHole, ringHalfSpan, halfGap, q, holeRadius),
                new SplitCollarSectionHole(1, -xHole, ringHalfSpan, halfGap, q, holeRadius),
            ];
            lugs =
            [
                new SplitCollarSectionLug(0, 1, x0, x1, halfGap, q),
                new SplitCollarSectionLug(1, -1, -x1, -x0, halfGap, q),
            ];

            if (role == "halfNegY")
            {
                // Mirroring in y reverses the outline's turning direction, and reversing the point
                // order restores it, so SignedArea keeps the same sign as the unmirrored half.
                points = points.Select(v => new CadVector2(v.X, -v.Y)).Reverse().ToList();
                // Negate and swap so Y0 stays below Y1: a hole from halfGap to q becomes -q to
                // -halfGap.
                holes = holes.Select(h => h with { Y0 = -h.Y1, Y1 = -h.Y0 }).ToList();
                lugs = lugs.Select(l => l with { Y0 = -l.Y1, Y1 = -l.Y0 }).ToList();
            }
        }

        // Marks are computed after any mirroring, so they index the final point order.
        var marks = new SplitCollarEdgeMark[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            var mark = SplitCollarEdgeMark.None;
            if (Math.Abs(a.Y - b.Y) < FaceEps)
            {
                foreach (var h in holes)
                {
                    // The hole's centre x must lie strictly inside the edge's x range; if several
                    // holes match, the last one in the list wins.
                    if ((Math.Abs(a.Y - h.Y0) < FaceEps || Math.Abs(a.Y - h.Y1) < FaceEps) &&
                        Math.Min(a.X, b.X) < h.Xc && h.Xc < Math.Max(a.X, b.X))
                    {
                        mark = new SplitCollarEdgeMark(h.Index, a.Y);
                    }
                }
            }

            marks[i] = mark;
        }

        // Fault stays None and Problem empty here, so the section counts as Supported.
        return new SplitCollarSection
        {
            Role = role,
            Chain = chain,
            Points = points,
            Marks = marks,
            Holes = holes,
            Lugs = lugs,
            Notch = notch,
            NotchHeight = hx0,
        };
    }

    /// <summary>An empty section: no holes, no lugs and no profile.</summary>
    private static SplitCollarSection Empty(SplitCollarChain chain, string role, SplitCollarSectionFault fault, string problem)
    {
        // Notch keeps its default false and NotchHeight 0, and Marks stays aligned with the empty
        // Points.
        return new SplitCollarSection
        {
            Role = role,
            Chain = chain,
            Points = [],
            Marks = [],
            Holes = [],
            Lugs = [],
            Fault = fault,
            Problem = problem,
        };
    }
}
