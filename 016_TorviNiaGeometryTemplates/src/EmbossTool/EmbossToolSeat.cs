/*
 * Works out how one fastener end seats on its washer and on the fork arm. `Of` measures how much
 * of the fastener outline lies on the washer ring and on the arm region outside the hole of radius
 * Df/2. It uses Clipper polygon booleans for the arm and closed-form hex or disc areas for the
 * washer. It then combines those areas with the x places of fastener, washer and arm into one seat
 * result. `FaceArea` gives the washer-on-arm area, `Projection` classifies each overlap, and
 * `Text` and `Detail` turn a finished result into phrases.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

public static class EmbossToolSeat
{
    /// <summary>
    /// Returns the area of the ring ri..ro that falls on the arm rectangle outside the hole disc.
    /// When that area is at most 1e-6, the kind is Edge if ro equals Df/2 within 1e-7, and None
    /// otherwise.
    /// </summary>
    public static EmbossToolFaceArea FaceArea(EmbossToolChain chain, double ri, double ro)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Written as a negated comparison so that NaN radii also take the empty result.
        if (!(ro > ri))
        {
            return new EmbossToolFaceArea(0.0, EmbossToolFaceKind.None);
        }
        Paths64 inside = CookieCutterPlanar.Difference(Rect(chain), [Circle(chain.Df / 2.0)]);
        Paths64 raw = [Circle(ro)];
        // An inner radius at or below 1e-9 keeps the full disc, so no degenerate circle is
        // subtracted.
        if (ri > 1e-9)
        {
            raw = CookieCutterPlanar.Difference(raw, [Circle(ri)]);
        }
        double face = CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(raw, inside));
        bool full = Math.Abs(ro - chain.Df / 2.0) <= 1e-7;
        return new EmbossToolFaceArea(face, face > 1e-6 ? EmbossToolFaceKind.Face : full ? EmbossToolFaceKind.Edge : EmbossToolFaceKind.None);
    }

    /// <summary>
    /// Seat of one fastener end (round head or hex nut) on its washer and, through the washer, on the
    /// fork arm. Places are x positions along the bolt: the fastener face, the washer's outer and inner
    /// faces and the arm's outer face. The state reads: Ok a full ring through the washer, Corner only
    /// the corners on the washer, Gap the fastener has not reached a stop yet, None no bearing area at all.
    /// </summary>
    public static EmbossToolSeatResult Of(EmbossToolChain chain, EmbossToolFastener fastener, double ds, double wi, double wd, EmbossToolSeatPlaces places)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // A set Hex wins over Diameter and makes every radius come from nf, and a missing value
        // reads as 0. For example, nf=13 gives rFlat 6.5 and rOut ≈7.51.
        var a = (hex: fastener.Hex is not null, nf: fastener.Hex ?? 0.0, d: fastener.Diameter ?? 0.0);
        double rOut = a.hex ? a.nf / Math.Sqrt(3.0) : a.d / 2.0;
        double rFlat = a.hex ? a.nf / 2.0 : a.d / 2.0;
        double rHole = wi / 2.0;
        // Face of the fastener on the washer ring [wi/2, wd/2].
        double washerArea = Math.Max(0.0, SeatArea(wd / 2.0, ref a) - SeatArea(rHole, ref a));
        // The washer is judged against its own bore wi/2, so a fastener wider than the bore on the
        // flats reads Ring.
        var washerKind = Projection(rFlat, rOut, rHole, washerArea);
        // This is the washer ring on the arm; its area decides whether the arm can hold the washer
        // at all.
        var onArm = FaceArea(chain, rHole, wd / 2.0);
        // What the fastener face would cover on the arm if it reached the arm plane.
        Paths64 shape = a.hex ? [HexPath(a.nf)] : [Circle(Math.Max(a.d / 2.0, 1e-6))];
        Paths64 armRegion = CookieCutterPlanar.Difference(Rect(chain), [Circle(chain.Df / 2.0)]);
        double armArea = CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(shape, armRegion));
        // The arm projection is judged against the arm hole radius Df/2, not the washer bore.
        var armKind = Projection(rFlat, rOut, chain.Df / 2.0, armArea);
        // Gaps are measured toward the arm, so the head (left of its washer) and the nut (right of
        // its washer) both read a positive gap before they reach it.
        double dir = places.Arm >= places.Face ? 1.0 : -1.0;
        double gapWasher = (places.Wash - places.Face) * dir;
        double gapArm = (places.Arm - places.Face) * dir;
        // Contact needs the places to coincide within 1e-7 and a real overlap above 1e-6, so a
        // zero gap over no material does not count.
        bool onWasher = Math.Abs(gapWasher) <= 1e-7 && washerArea > 1e-6;
        // The washer counts as held only if its inner face sits on the arm plane and it actually
        // overlaps the arm.
        bool washerHeld = onArm.Area > 1e-6 && Math.Abs(places.WashIn - places.Arm) <= 1e-7;
        bool contactWasher = onWasher;
        bool armReached = Math.Abs(gapArm) <= 1e-7 && armArea > 1e-6;
        bool reach = (contactWasher && washerHeld) || armReached;
        // The nominal seat ignores positions and only asks whether both the fastener-on-washer and
        // washer-on-arm areas exist.
        var nominal = washerArea > 1e-6 && onArm.Area > 1e-6
            ? (washerKind == EmbossToolProjectionKind.Ring ? EmbossToolNominalSeat.Ring : EmbossToolNominalSeat.Corner)
            : EmbossToolNominalSeat.None;
        // Washer contact takes priority over direct arm contact. Gap means some overlap exists but
        // nothing touches yet.
        var state = contactWasher && washerHeld
                ? (washerKind == EmbossToolProjectionKind.Ring ? EmbossToolSeatState.Ok : EmbossToolSeatState.Corner)
            : armReached ? (armKind == EmbossToolProjectionKind.Ring ? EmbossToolSeatState.Ok : EmbossToolSeatState.Corner)
            : armArea > 1e-6 || (washerArea > 1e-6 && onArm.Area > 1e-6) ? EmbossToolSeatState.Gap
            : EmbossToolSeatState.None;
        return new EmbossToolSeatResult(ds / 2.0, rOut, rHole, washerArea, washerKind, onArm.Area, onArm.Kind,
            armArea, armKind, places.Face, places.Arm, gapWasher, gapArm, onWasher,
            contactWasher ? washerArea : 0.0, contactWasher, reach, nominal, state);
    }

    /// <summary>
    /// How a fastener outline of flat radius rFlat and corner radius rOut lies over a hole of radius
    /// rHole: all round it (Ring), only its corners (Corner), just tangent (Edge) or inside (Clear).
    /// </summary>
    private static EmbossToolProjectionKind Projection(double rFlat, double rOut, double rHole, double area) =>
        area > 1e-6 && rFlat > rHole + 1e-7 ? EmbossToolProjectionKind.Ring
        : area > 1e-6 ? EmbossToolProjectionKind.Corner
        : Math.Abs(rOut - rHole) <= 1e-7 ? EmbossToolProjectionKind.Edge
        : EmbossToolProjectionKind.Clear;

    /// <summary>
    /// This is the area of a regular hexagon with across-flats nf; nf=10 gives ≈86.60.
    /// </summary>
    public static double HexArea(double nf) => Math.Sqrt(3.0) / 2.0 * nf * nf;

    /// <summary>
    /// Returns the hexagon area inside a centred disc of radius r. Up to the flat radius nf/2 this
    /// is the whole disc, and from nf/√3 on it is the whole hexagon. In between it is the disc
    /// minus six circular segments cut off by the flats.
    /// </summary>
    public static double HexDisc(double nf, double r)
    {
        // A negated test, so NaN or a non-positive r returns 0.
        if (!(r > 0.0)) return 0.0;
        double half = nf / 2.0;
        double apothem = nf / Math.Sqrt(3.0);
        if (r <= half) return Math.PI * r * r;
        if (r >= apothem) return HexArea(nf);
        // For nf=10 and r=5.5, the disc is 95.03 and six segments of ≈1.542 are removed, leaving
        // ≈85.78, just under the full 86.60.
        return Math.PI * r * r - 6.0 * (r * r * Math.Acos(half / r) - half * Math.Sqrt(r * r - half * half));
    }

    /// <summary>
    /// Places the six corners at radius nf/√3 at 30°, 90° and so on, so two corners share x = nf/2
    /// and a flat faces +x.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> HexRing(double nf)
    {
        double apothem = nf / Math.Sqrt(3.0);
        (double X, double Y)[] ring = new (double, double)[6];
        for (int i = 0; i < 6; i++)
        {
            double p = 2.0 * Math.PI * (i + 0.5) / 6.0;
            ring[i] = (apothem * Math.Cos(p), apothem * Math.Sin(p));
        }
        return ring;
    }

    /// <summary>
    /// Builds one phrase per state; the default branch covers Ok. A null result gives an empty
    /// string.
    /// </summary>
    public static string Text(EmbossToolSeatResult? sd, string name)
    {
        if (sd is null) return "";
        return sd.State switch
        {
            EmbossToolSeatState.None => EmbossToolParameterResolver.Phrase("seat.none",
                name, sd.WasherKind == EmbossToolProjectionKind.Edge ? EmbossToolParameterResolver.Phrase("seat.none.edge") : ""),
            EmbossToolSeatState.Corner => EmbossToolParameterResolver.Phrase("seat.corner",
                name, EmbossToolParameterResolver.G(sd.WasherArea)),
            EmbossToolSeatState.Gap => EmbossToolParameterResolver.Phrase("seat.gap",
                name, EmbossToolParameterResolver.G(sd.GapArm), EmbossToolParameterResolver.Phrase(sd.OnWasher ? "seat.gap.onWasher" : "seat.gap.noWasher"),
                EmbossToolParameterResolver.G(sd.ArmProjection), sd.ArmProjectionKind == EmbossToolProjectionKind.Corner ? EmbossToolParameterResolver.Phrase("seat.gap.corner") : ""),
            _ => EmbossToolParameterResolver.Phrase("seat.ring", name,
                EmbossToolParameterResolver.G(sd.WasherArea), EmbossToolParameterResolver.G(sd.WasherOnArm)),
        };
    }

    /// <summary>
    /// Lists the face position, both gaps, both areas, the contact, reach and nominal seat in one
    /// resolver phrase.
    /// </summary>
    public static string Detail(EmbossToolSeatResult? sd)
    {
        if (sd is null) return "";
        string nominal = sd.Nominal switch
        {
            EmbossToolNominalSeat.Ring => EmbossToolRelationText.T("rel.seat.ring"),
            EmbossToolNominalSeat.Corner => EmbossToolRelationText.T("rel.seat.corner"),
            _ => EmbossToolRelationText.T("rel.seat.noNominal"),
        };
        return EmbossToolRelationText.T("rel.seat.detail",
            EmbossToolParameterResolver.G(sd.Face), EmbossToolParameterResolver.G(sd.GapWasher), EmbossToolParameterResolver.G(sd.GapArm),
            EmbossToolParameterResolver.G(sd.WasherArea), EmbossToolParameterResolver.G(sd.ArmProjection),
            sd.ContactWasher ? EmbossToolRelationText.T("rel.seat.onWasher", EmbossToolParameterResolver.G(sd.Contact)) : EmbossToolRelationText.T("rel.seat.noContact"),
            EmbossToolRelationText.T(sd.Reach ? "rel.seat.reached" : "rel.seat.notReached"), nominal);
    }

    /// <summary>
    /// The arm rectangle runs in x from −Yf to Yk and in y from −Zh to Zh.
    /// </summary>
    private static Paths64 Rect(EmbossToolChain c) => new()
    {
        new Path64
        {
            new Point64(CookieCutterPlanar.Q(-c.Yf), CookieCutterPlanar.Q(-c.Zh)),
            new Point64(CookieCutterPlanar.Q(c.Yk), CookieCutterPlanar.Q(-c.Zh)),
            new Point64(CookieCutterPlanar.Q(c.Yk), CookieCutterPlanar.Q(c.Zh)),
            new Point64(CookieCutterPlanar.Q(-c.Yf), CookieCutterPlanar.Q(c.Zh)),
        },
    };

    private static Path64 Circle(double r)
    {
        const double chord = 0.005;
        // Picks the segment count so each chord sags at most 0.005 from the arc: cos θ = 1 −
        // 0.005/r and n = π/θ, rounded up to a multiple of 4 and at least 24. For r=10, θ ≈0.0316,
        // so n = 100. A tiny r clamps the cosine at −1 and gives 24.
        int n = Math.Max(24, 4 * (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1.0, 1.0 - chord / r)) / 4.0));
        Path64 path = new(n);
        for (int i = 0; i < n; i++)
        {
            // Vertices sit half a step off the axes, so no vertex lies on x=0 or y=0.
            double angle = (i + 0.5) * 2.0 * Math.PI / n;
            path.Add(new Point64(CookieCutterPlanar.Q(r * Math.Cos(angle)), CookieCutterPlanar.Q(r * Math.Sin(angle))));
        }
        return path;
    }

    private static Path64 HexPath(double nf)
    {
        Path64 path = new(6);
        foreach ((double x, double y) in HexRing(nf))
        {
            path.Add(new Point64(CookieCutterPlanar.Q(x), CookieCutterPlanar.Q(y)));
        }
        return path;
    }

    /// <summary>
    /// A round fastener's share is its disc clipped at r. For d=10 on wi=6 and wd=12, the washer
    /// area is π·25 − π·9 ≈ 50.27.
    /// </summary>
    private static double SeatArea(double r, ref (bool hex, double nf, double d) a) => a.hex ? HexDisc(a.nf, r) : Math.PI * Math.Pow(Math.Min(r, a.d / 2.0), 2.0);
}
