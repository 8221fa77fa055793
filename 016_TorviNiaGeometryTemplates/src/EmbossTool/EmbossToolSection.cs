/*
 * Builds the section views of an evaluated emboss tool for preview. PlaneIds lists the cuts a
 * result offers. Plane turns an offered id into a plane placed on the artwork's first piece or on
 * the part's center. Cells or Cross then slice the model on that plane. Plate cuts run a straight
 * line through each layer region and return interval cells between the layer heights. Roller cuts
 * return either axial cells for base, relief and yoke, or one cross-section ring, and both roller
 * paths share Cut, an even-odd scanline over the relief paths.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using GeometryStencilSection = TorviNia.Geometry.Templates.Stencil.StencilSection;
using CoreCookieCutterPoint = TorviNia.Core.Templates.CookieCutterPoint;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Section selection, 2D cut rings and roller cross sections for preview.
/// </summary>
public static class EmbossToolSection
{
    /// <summary>
    /// Uniform samples around the circumference in Cross; 720 over a full turn is one every half
    /// degree.
    /// </summary>
    private const int CrossSamples = 720;
    private static readonly string[] PlateIds = ["yTex", "xMid", "yMid"];
    private static readonly string[] RollerIds = ["axial", "axialT", "cross"];
    /// <summary>Available cuts: yTex/xMid/yMid on a plate; axial/axialT/cross on a roller; none when nothing is drawable.</summary>
    public static IReadOnlyList<string> PlaneIds(EmbossToolEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return !result.Drawable || result.Model == null
            ? Array.Empty<string>()
            : result.Spec.IsRoller ? RollerIds : PlateIds;
    }

    /// <summary>Resolve a cut by id; null for an id that is not offered.</summary>
    public static EmbossToolSectionPlane? Plane(EmbossToolEvaluation result, string id)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Rejecting ids that are not offered also guarantees a non-null Model below.
        if (!PlaneIds(result).Contains(id)) return null;
        var m = result.Model!;
        if (m.IsRoller)
        {
            var chain = m.Chain;
            var point = FirstAt(m.Texture) ?? new CoreCookieCutterPoint(0, chain.C0 / 4);
            if (id == "axial")
                return new EmbossToolSectionPlane(id, EmbossToolParameterResolver.Phrase("sec.axial")) { Axial = true, Theta = Math.PI / 2 };
            if (id == "axialT")
            {
                // Texture Y is arc length around the roller, so dividing by R0 gives the angle;
                // the label also names the opposite side, for example 300 and (300 + 180) % 360 =
                // 120.
                var theta = point.Y / chain.R0;
                var deg = theta * 180 / Math.PI;
                return new EmbossToolSectionPlane(id, EmbossToolParameterResolver.Phrase(
                    "sec.axialT", EmbossToolParameterResolver.R(deg, 2), EmbossToolParameterResolver.R((deg + 180) % 360, 2)))
                { Axial = true, RollerOnly = true, Theta = theta };
            }
            // The cross cut sits at the artwork's axial X, or at 0 when there is no texture.
            var x = m.Texture.Count > 0 ? point.X : 0;
            return new EmbossToolSectionPlane(id, EmbossToolParameterResolver.Phrase("sec.cross", EmbossToolParameterResolver.R(x, 2))) { X = x };
        }
        // Plate cuts center on the midpoint of the outer bounds.
        var b = m.OuterBounds!.Value;
        var cx = (b.X0 + b.X1) / 2;
        var cy = (b.Y0 + b.Y1) / 2;
        if (id == "yTex")
        {
            // For a negative stamp, the shape imprinted into the constant block is
            // represented on the recessed top face, not by the positive free stamp.
            var reference = FirstAt(m.Spec.Neg ? EmbossToolPlateSolid.Mirror(m.ArtClipped) : m.TopRegion) ?? new CoreCookieCutterPoint(cx, cy);
            return new EmbossToolSectionPlane(id, EmbossToolParameterResolver.Phrase(
                "sec.yTex", EmbossToolParameterResolver.R(reference.Y, 3), EmbossToolParameterResolver.R(reference.X - 14, 1), EmbossToolParameterResolver.R(reference.X + 14, 1)))
            { Center = new CoreCookieCutterPoint(cx, reference.Y), Ux = 1, Uy = 0, Window = (reference.X - 14, reference.X + 14) };
        }
        // yMid runs along X (Ux 1), and any other offered id here is xMid, which runs along Y (Uy
        // 1).
        return id == "yMid"
            ? new EmbossToolSectionPlane(id, EmbossToolParameterResolver.Phrase("sec.yMid", EmbossToolParameterResolver.R(cy, 3))) { Center = new CoreCookieCutterPoint(cx, cy), Ux = 1, Uy = 0 }
            : new EmbossToolSectionPlane(id, EmbossToolParameterResolver.Phrase("sec.xMid", EmbossToolParameterResolver.R(cx, 3))) { Center = new CoreCookieCutterPoint(cx, cy), Ux = 0, Uy = 1 };
    }

    /// <summary>Solid cells on a cut: the plate layers, or the roller's axial cut.</summary>
    public static IReadOnlyList<EmbossToolSectionCell> Cells(EmbossToolEvaluation result, EmbossToolSectionPlane plane)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(plane);
        var m = result.Model;
        if (m == null || !m.HasMaterial) return Array.Empty<EmbossToolSectionCell>();
        var list = new List<EmbossToolSectionCell>();
        if (m.IsRoller)
        {
            // On a roller only axial planes yield cells; a cross plane returns an empty list and
            // is drawn through Cross instead.
            if (plane.Axial) Axial(m, plane, list);
            return list;
        }
        foreach (var layer in m.Layers)
            foreach (var (interval0, interval1) in GeometryStencilSection.LineCut(layer.Region, plane.Center, plane.Ux, plane.Uy))
            {
                var a = interval0;
                var b = interval1;
                // Window holds absolute X, and yTex runs along X, so subtracting Center.X converts
                // it to offsets: Center.X 50 with window (6, 34) clips to [-44, -16].
                if (plane.Window is (var lo, var hi)) { a = Math.Max(a, lo - plane.Center.X); b = Math.Min(b, hi - plane.Center.X); }
                // Intervals lying wholly outside the window collapse to b <= a and are dropped.
                if (b > a) list.Add(new EmbossToolSectionCell("plate", layer.Name, a, b, layer.Z0, layer.Z1));
            }
        return list;
    }

    /// <summary>Roller cross ring at X, with the body parametrically split at the relief.</summary>
    public static EmbossToolSectionRing? Cross(EmbossToolEvaluation result, EmbossToolSectionPlane plane)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(plane);
        var m = result.Model;
        if (m == null || !m.HasMaterial || !m.IsRoller || plane.X is not double x) return null;
        var chain = m.Chain;
        var body = new EmbossToolRollerBody(chain, m.Relief);
        // Relief extent on this X plane only; other angles keep the base radius.
        var hits = Cut(m.Relief, true, x);
        var angles = new List<double>(CrossSamples + hits.Count * 4);
        for (var k = 0; k < CrossSamples; k++) angles.Add(chain.C0 * k / CrossSamples);
        foreach (var (a0, a1) in hits)
        {
            // Extra samples 1e-6 either side of each relief edge make the outline step sharply
            // between Rc and Rt instead of slanting across a sample gap.
            angles.Add(a0 - 1e-6);
            angles.Add(a0 + 1e-6);
            angles.Add(a1 - 1e-6);
            angles.Add(a1 + 1e-6);
        }
        // Edge samples pushed outside [0, C0) are discarded before sorting into angle order.
        var rings = angles.Where(u => u >= 0 && u < chain.C0).Order().Select(u =>
        {
            var theta = u / chain.R0;
            var radial = hits.Any(it => u >= it.Item1 && u <= it.Item2) ? body.Rt : body.Rc;
            // Arc length 0 maps to (0, -r), straight below the axis, and increasing arc length
            // moves toward +x.
            return (radial * Math.Sin(theta), -(radial * Math.Cos(theta)));
        }).ToList();
        return new EmbossToolSectionRing(rings, hits, body.Rb);
    }

    /// <summary>Roller base and relief on both sides of the axis, at the chosen angle and
    /// the opposite one; unless the cut is roller only, also both yoke arms (each with its
    /// own callout), the beam and the handle.</summary>
    private static void Axial(EmbossToolModel m, EmbossToolSectionPlane plane, List<EmbossToolSectionCell> o)
    {
        var chain = m.Chain;
        var body = new EmbossToolRollerBody(chain, m.Relief);
        double theta = plane.Theta ?? Math.PI / 2;
        // Converts the angle to arc length and wraps it into [0, C0); the second modulo lifts a
        // negative remainder, so C0 100 and -30 give 70.
        var t = ((theta * chain.R0 % chain.C0) + chain.C0) % chain.C0;
        var tFront = (t + chain.C0 / 2) % chain.C0;
        // The upper side (s +1) is cut at the chosen angle and the lower side (s -1) half a turn
        // on, so its radial bounds flip sign.
        var arms = new[] { (s: 1, t: t), (s: -1, t: tFront) };
        foreach (var arm in arms)
        {
            var s = arm.s;
            var azimuth = arm.t;
            o.Add(new EmbossToolSectionCell("roller", EmbossToolParameterResolver.Phrase("sec.part.base"), -chain.B / 2, chain.B / 2, s * body.Rb, s * body.Rc));
            // With alongU false, Cut crosses the relief along the row Y = azimuth and returns
            // axial X ranges.
            foreach (var (u0, u1) in Cut(m.Relief, false, azimuth))
                o.Add(new EmbossToolSectionCell("roller", EmbossToolParameterResolver.Phrase("sec.part.tex"), u0, u1, s * body.Rc, s * body.Rt));
        }
        if (plane.RollerOnly) return;
        foreach (var s in new[] { -1, 1 })
        {
            // The right arm spans G/2 to S/2 and the left mirrors it; each gets one cell above,
            // from Df/2 to Yk, and one below, from -Yf to -Df/2.
            var u0 = s > 0 ? chain.G / 2 : -chain.S / 2;
            var u1 = s > 0 ? chain.S / 2 : -chain.G / 2;
            // Each arm is its own part, with its own callout.
            var part = EmbossToolParameterResolver.Phrase(s > 0 ? "yoke.armR" : "yoke.armL");
            o.Add(new EmbossToolSectionCell("yoke", part, u0, u1, chain.Df / 2, chain.Yk));
            o.Add(new EmbossToolSectionCell("yoke", part, u0, u1, -chain.Yf, -chain.Df / 2));
        }
        var beam = EmbossToolParameterResolver.Phrase("yoke.beam");
        // The beam bridges the gap between the arms from Yb up to Yk, and the handle rises from Yk
        // to Yh.
        o.Add(new EmbossToolSectionCell("yoke", beam, -chain.G / 2, chain.G / 2, chain.Yb, chain.Yk));
        var handle = EmbossToolParameterResolver.Phrase("yoke.handle");
        o.Add(new EmbossToolSectionCell("yoke", handle, -chain.Hw, chain.Hw, chain.Yk, chain.Yh));
    }

    /// <summary>A point on the artwork, to center the cut where the design sits;
    /// null when the region holds no piece.</summary>
    private static CoreCookieCutterPoint? FirstAt(Paths64 region)
    {
        var pieces = HandStampRegions.Pieces(region);
        // Only the first piece's outer ring is used; other pieces and holes do not move the point.
        return pieces.Count > 0 ? CookieCutterPlanar.Centroid(pieces[0].Outer) : null;
    }

    /// <summary>
    /// Crossings of a region's edges with the line (X = c when alongU, otherwise Y = c), paired
    /// into inside intervals of the other coordinate.
    /// </summary>
    private static List<(double, double)> Cut(Paths64 region, bool alongU, double c)
    {
        var hits = new List<double>();
        foreach (var path in region)
            for (var i = 0; i < path.Count; i++)
            {
                var p = path[i];
                // The modulo joins the last vertex back to the first, closing each ring.
                var q = path[(i + 1) % path.Count];
                var alpha = CookieCutterPlanar.U(alongU ? p.X : p.Y);
                var beta = CookieCutterPlanar.U(alongU ? q.X : q.Y);
                var u = CookieCutterPlanar.U(alongU ? p.Y : p.X);
                var v = CookieCutterPlanar.U(alongU ? q.Y : q.X);
                // The half-open test counts a vertex on the line once and skips edges parallel to
                // it, so beta never equals alpha in the division below.
                if ((alpha <= c) != (beta <= c))
                    hits.Add(u + (c - alpha) * (v - u) / (beta - alpha));
            }
        hits.Sort();
        var list = new List<(double, double)>();
        // Sorted crossings pair up even-odd into inside spans; an unpaired last crossing and spans
        // of zero width are dropped.
        for (var i = 0; i + 1 < hits.Count; i += 2)
            if (hits[i + 1] - hits[i] > 1e-9) list.Add((hits[i], hits[i + 1]));
        return list;
    }
}
