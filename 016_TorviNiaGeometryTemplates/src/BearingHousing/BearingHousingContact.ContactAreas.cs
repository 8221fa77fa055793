/*
 * Measures how much of a bearing inner-ring stop face is contacted. Faces builds the rear face
 * and, depending on structure, one front face; Evaluate runs StopZones on each, clipping its
 * radial span to the housing and splitting it into the allowed band and leftovers, each sized by
 * RingArea minus the split-gap strip. When a material section is supplied, often via
 * MaterialFaces, Evaluate also intersects it with polygon annuli from Annulus and Disk for a
 * second area.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using CP = TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 軸承內圈抵接面的接觸帶與面積：解析環帶(扣分離縫)，有材料截面時另算圖遮罩交集面積。
/// </summary>
public static class BearingHousingContact
{
    /// <summary>
    /// Tolerance for treating the axial gap as zero, so that the front face counts as touching.
    /// </summary>
    const double NumEps = 1e-7;

    /// <summary>
    /// Clips ci0…co0 to InnerR…R and the band to that span; for ci=10, co=20, band 12…18, the
    /// outside zones are 10…12 (inner) and 18…20, and with no gap the total is π(400−100)≈942.5.
    /// </summary>
    public static BearingHousingStopZones StopZones(
        BearingHousingChain c, double ci0, double co0, double bandRi, double bandRo, double splitGap)
    {
        ArgumentNullException.ThrowIfNull(c);
        double ci = Math.Max(ci0, c.InnerR);
        double co = Math.Min(co0, c.R);
        // An empty or inverted span leaves ok false, giving no outside zones and zero areas while
        // still reporting the clipped radii.
        bool ok = co > ci + 1e-9;
        double bri = Math.Max(ci, bandRi);
        double bro = Math.Min(co, bandRo);
        double bw = bro - bri;
        double g = splitGap > 0 ? splitGap : 0;

        var segs = new List<(double Ci, double Co)>();
        if (ok)
        {
            if (bandRi > ci + 1e-9) segs.Add((ci, Math.Min(co, bandRi)));
            if (co > bandRo + 1e-9) segs.Add((Math.Max(ci, bandRo), co));
        }

        var outside = new List<BearingHousingRadialZone>();
        double outArea = 0;
        foreach ((double ai, double ao) in segs)
        {
            if (ao <= ai + 1e-9) continue;
            double a = RingArea(ai, ao, g);
            // The flag is true for zones at or below the band's inner radius, separating the inner
            // leftover from the outer one.
            outside.Add(new(ai, ao, a, ao <= bandRi + 1e-9));
            outArea += a;
        }

        double aT = ok ? RingArea(ci, co, g) : 0;
        double aB = ok && bw > 0 ? RingArea(bri, bro, g) : 0;
        return new(ci, co, ok, bri, bro, bw, g, outside, aT, aB, outArea);
    }

    /// <summary>
    /// 圓環面積 π(r2²−r1²)；splitGap&gt;0 時扣掉圓環落在分離縫條帶內的部分(<see cref="Strip"/> 之差)。
    /// </summary>
    public static double RingArea(double r1, double r2, double splitGap)
    {
        if (!(r2 > r1)) return 0;
        double ring = Math.PI * (r2 * r2 - r1 * r1);
        if (!(splitGap > 0)) return ring;
        // Subtracting the strip areas of the two bounding disks leaves the part of the annulus
        // inside 0≤y≤splitGap.
        return ring - (Strip(r2, splitGap) - Strip(r1, splitGap));
    }

    /// <summary>半徑 r 的圓盤與 0≤y≤h 條帶的交集面積：h·√(r²−h²)+r²·asin(h/r)；h≥r 時為半圓。</summary>
    public static double Strip(double r, double h)
    {
        if (h <= 0) return 0;
        // For r=10, h=10 this gives the half disk 50π≈157.1; h=6 gives 6·8+100·asin(0.6)≈112.4.
        if (h >= r) return Math.PI * (r * r) / 2;
        return h * Math.Sqrt(r * r - h * h) + (r * r * Math.Asin(h / r));
    }

    /// <summary>
    /// Returns no faces without a bearing; otherwise the rear face comes first and always touches,
    /// and at most one front face follows.
    /// </summary>
    public static IReadOnlyList<BearingHousingStopFaceSpec> Faces(BearingHousingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (!c.Bearing.Ok) return []; // 沒帶軸承 → 沒有內圈面
        bool standalone = c.Structure == BearingHousingStructure.S03;
        List<BearingHousingStopFaceSpec> fs =
        [
            new(BearingHousingStopFace.Rear,
                BearingHousingGeometryText.T("bhk.side.rear"),
                InnerEdge: c.ShoulderR + c.ShoulderChamfer, OuterEdge: c.Rs, c.Bearing.Rear, Touching: true,
                SplitGap: standalone ? c.SplitGap : 0d, PlaneY: 0d, Gap: null)
        ];
        // Touching needs a known axial gap within NumEps of zero; a null gap means not touching.
        bool frontTouching = c.GAxial is { } ga && Math.Abs(ga) <= NumEps;
        if (standalone)
            fs.Add(new(BearingHousingStopFace.Front,
                BearingHousingGeometryText.T("bhk.side.front"),
                InnerEdge: c.FrontShoulderR + c.FrontShoulderChamfer, OuterEdge: c.Rs, c.Bearing.Front, Touching: frontTouching,
                SplitGap: c.SplitGap, PlaneY: c.L, Gap: c.GAxial));
        else if (c.RetainerOn)
        {
            // Without a nose the chamfer is clamped by retainer thickness, and the 1e9 outer edge
            // lets StopZones cap the span at the housing radius.
            bool ringNose = c.RetNose > 1e-9;
            double chamfer = Math.Min(c.RetChamfer, ringNose ? c.RetNose : c.RetT); // 對齊建模：倒角以 min(倒角參數, 實際可倒厚度)夾住
            fs.Add(new(BearingHousingStopFace.Front,
                BearingHousingGeometryText.T("bhk.side.ret"),
                InnerEdge: c.RetR + chamfer, OuterEdge: ringNose ? c.RetNoseR : 1e9, c.Bearing.Front, Touching: frontTouching,
                SplitGap: 0d, PlaneY: c.Lstop ?? double.NaN, Gap: c.GAxial));
        }
        return fs;
    }

    /// <summary>
    /// One result per face, in the order from Faces; a null provider, or a null section, leaves
    /// only the analytic areas.
    /// </summary>
    public static IReadOnlyList<BearingHousingContactResult> Areas(
        BearingHousingChain c, Func<BearingHousingStopFaceSpec, Paths64?>? materialFace = null)
    {
        ArgumentNullException.ThrowIfNull(c);
        var rs = new List<BearingHousingContactResult>();
        foreach (BearingHousingStopFaceSpec f in Faces(c))
            rs.Add(Evaluate(c, f, materialFace?.Invoke(f)));
        return rs;
    }

    public static IReadOnlyList<BearingHousingContactResult> Areas(
        BearingHousingChain c, IReadOnlyDictionary<string, BearingHousingMemberCells> cells) =>
        Areas(c, MaterialFaces(cells));

    /// <summary>
    /// 圖遮罩交集用的抵接材料截面：後端面或有蓋格時 = 身體格(∪ 蓋格)在抵接平面的截面；
    /// 其餘 = 抵接環軸向首段截面。材料取不到回 null → 呼叫端只用解析面積。
    /// </summary>
    public static Func<BearingHousingStopFaceSpec, Paths64?> MaterialFaces(
        IReadOnlyDictionary<string, BearingHousingMemberCells> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        return f =>
        {
            cells.TryGetValue("body", out BearingHousingMemberCells? body);
            cells.TryGetValue("cap", out BearingHousingMemberCells? cap);
            cells.TryGetValue("ret", out BearingHousingMemberCells? ret);
            // Body and optional cap are sectioned at the face plane with side +1 for the rear face
            // and −1 otherwise; empty sections are dropped before the union, and a missing body
            // gives null.
            if (f.Face == BearingHousingStopFace.Rear || cap != null)
            {
                if (body == null) return null;
                var union = new List<Paths64> { body.FaceAt(f.PlaneY, f.Face == BearingHousingStopFace.Rear ? +1 : -1) };
                if (cap != null) union.Add(cap.FaceAt(f.PlaneY, f.Face == BearingHousingStopFace.Rear ? +1 : -1));
                return CookieCutterPlanar.Union(union.Where(p => p.Count > 0));
            }
            // Without a cap, a front face takes the retainer's section; no retainer or no axial
            // segments gives null.
            if (ret == null || ret.YSegments.Count == 0) return null;
            return ret.YSegments.OrderBy(q => q.A0).First().StartSection; // ring starts at its seat (axial start), not its own midpoint
        };
    }

    public static BearingHousingContactResult Evaluate(
        BearingHousingChain c, BearingHousingStopFaceSpec f, Paths64? material)
    {
        ArgumentNullException.ThrowIfNull(c); ArgumentNullException.ThrowIfNull(f);
        BearingHousingStopZones zz = StopZones(c, f.InnerEdge, f.OuterEdge, f.Band.Ri, f.Band.Ro, f.SplitGap);
        // Face for positive clipped width, Line when the radii coincide within 1e-9, None for a
        // non-touching face or an inverted span.
        BearingHousingContactKind kind = f.Touching
            ? (zz.Co > zz.Ci + 1e-9 ? BearingHousingContactKind.Face
                : Math.Abs(zz.Co - zz.Ci) <= 1e-9 ? BearingHousingContactKind.Line
                : BearingHousingContactKind.None)
            : BearingHousingContactKind.None;
        string formula = BearingHousingGeometryText.T(
            "bhc.formula",
            CP.Fmt(zz.Co, 3),
            CP.Fmt(zz.Ci, 3),
            zz.SplitGap > 0 ? BearingHousingGeometryText.T("bhc.formula.split", CP.Fmt(zz.SplitGap, 3)) : string.Empty);

        double? polyArea = null;
        double? polyAllowed = null;
        if (material != null)
        {
            // 材料截面 ∩ 內外徑環；再與本帶徑向環交集得帶內面積。
            Paths64 mat = CookieCutterPlanar.Intersect(material, Annulus(c, c.InnerR, c.R));
            Paths64 band = Annulus(c, Math.Max(f.Band.Ri, c.InnerR), Math.Min(f.Band.Ro, c.R));
            // A non-touching face gets polygon areas of zero rather than null, so null still means
            // no material was given.
            polyArea = f.Touching ? CookieCutterPlanar.Area(mat) : 0d;
            polyAllowed = f.Touching ? CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(mat, band)) : 0d;
        }
        return new BearingHousingContactResult
        {
            Spec = f, Zones = zz, Kind = kind,
            Area = f.Touching ? zz.AreaTotal : 0,
            Allowed = f.Touching ? zz.AreaAllowed : 0,
            Outside = f.Touching ? zz.AreaOutside : 0,
            OutsideZones = f.Touching ? zz.Outside : [],
            Formula = formula,
            PolyArea = polyArea,
            PolyAllowed = polyAllowed,
            PolyOutside = polyArea is { } pa && polyAllowed is { } pw ? pa - pw : null
        };
    }

    /// <summary>
    /// 以軸心為圓心、半徑 ri…ro 的多邊形環(外圓減內圓)；ro 不大於 ri 時回空。
    /// </summary>
    public static Paths64 Annulus(BearingHousingChain c, double ri, double ro)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (!(ro > ri + 1e-12)) return [];
        // Disk vertices lie on the circle, so each polygon is inscribed; with N=64 it covers about
        // 99.84% of the true area, and the inner radius is floored at 1e-6 to keep the hole from
        // collapsing.
        var outer = new Paths64 { Disk(c.AxisX, c.AxisZ, ro, c.N) };
        var inner = new Paths64 { Disk(c.AxisX, c.AxisZ, Math.Max(ri, 1e-6), c.N) };
        return CookieCutterPlanar.Difference(outer, inner);
    }

    public static Path64 Disk(double cx, double cz, double r, int n)
    {
        var path = new Path64(n);
        for (int i = 0; i < n; i++)
        {
            // Vertices are evenly spaced by increasing angle from the +x direction; n of zero
            // returns an empty path.
            double a = Math.PI * 2.0 * i / n;
            path.Add(new Point64(
                CookieCutterPlanar.Q(cx + (r * Math.Cos(a))),
                CookieCutterPlanar.Q(cz + (r * Math.Sin(a)))));
        }
        return path;
    }

    public static string ZoneText(BearingHousingContactResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        return r.Spec.Name + " "
            + CP.Fmt(r.Zones.Ci, 3) + "…" + CP.Fmt(r.Zones.Co, 3)
            + "（" + CP.Fmt(r.Area, 3) + " mm²）";
    }
}
