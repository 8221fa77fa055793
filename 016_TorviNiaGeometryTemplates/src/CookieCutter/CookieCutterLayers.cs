using System.Globalization;
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>One 3D part, given by its base-plane region Ω (a hole stays a hole) and its travel interval [z0,z1] (§2.1).</summary>
public sealed record CookieCutterLayer(CookieCutterLayerKind Kind, int Step, double Z0, double Z1, Paths64 Region)
{
    /// <summary>Whether this layer is a cutter-body part rather than a stamp-body part (§2.0.5.4).</summary>
    public bool IsCutter => Kind is CookieCutterLayerKind.CutterEdge or CookieCutterLayerKind.CutterWall or CookieCutterLayerKind.CutterGrip;
}

/// <summary>Part generation for the cutter and stamp bodies, plus the naming and cache keys of their layers.</summary>
public static class CookieCutterLayers
{
    /// <summary>An approximation tolerance (drawing units) used when flattening circular outlines into rings.</summary>
    public const double DiscTolerance = 0.01;

    /// <summary>
    /// The additive parts of the cutter body (§2.1.3–.5): eight edge step bands whose thickness is graded from
    /// t_e to t_w, the wall stage, and the grip stage. Stages of (near) zero height are left out.
    /// </summary>
    /// <param name="omega">The base-plane region Ω.</param>
    /// <param name="c">The validated cutter bundle.</param>
    /// <returns>The additive layers in travel order: edge steps, wall, and grip.</returns>
    public static System.Collections.Generic.IReadOnlyList<CookieCutterLayer> Cutter(Paths64 omega, CookieCutterCutterSpec c)
    {
        System.ArgumentNullException.ThrowIfNull(omega);
        System.ArgumentNullException.ThrowIfNull(c);
        // The cache key covers the outline and all six parameters in round-trip form, plus the
        // step count 8, which must match the n in CutterCore.
        return CookieCutterGeometryCache.Layers(
            "cut|" + CookieCutterGeometryCache.GeoKey(omega) + "|" +
                string.Join(",", new[] { c.Te, c.Tw, c.Hb, c.H, c.G, c.Hg }.Select(CookieCutterParameterResolver.RoundTrip)) + "|" + 8.ToString(),
            () => CutterCore(omega, c));
    }

    private static System.Collections.ObjectModel.ReadOnlyCollection<CookieCutterLayer> CutterCore(Paths64 omega, CookieCutterCutterSpec c)
    {
        int n = 8;
        var layers = new System.Collections.Generic.List<CookieCutterLayer>();
        // The edge region never reaches into the grip stage: hEdge is Hb capped at eTop, e.g.
        // H=20, Hg=5, Hb=30 gives eTop=15 and hEdge=15.
        double eTop = c.H - c.Hg, hEdge = System.Math.Min(c.Hb, eTop);

        for (int k = 0; k < n; k++)
        {
            // Thickness steps linearly from Te at k=0 to Tw at k=7, so the top edge band meets the
            // wall thickness exactly.
            double th = c.Te + (c.Tw - c.Te) * k / (n - 1);
            // Bands split hEdge into eight equal slices; a zero hEdge gives zero-height slices,
            // which the 1e-9 check drops.
            double z0 = hEdge * k / n, z1 = hEdge * (k + 1) / n;
            if (z1 - z0 > 1e-9) layers.Add(new CookieCutterLayer(CookieCutterLayerKind.CutterEdge, k, z0, z1, Band(omega, th)));
        }
        // The wall is left out when Hb reaches eTop, since it would then have no height.
        if (eTop - hEdge > 1e-9) layers.Add(new CookieCutterLayer(CookieCutterLayerKind.CutterWall, -1, hEdge, eTop, Band(omega, c.Tw)));
        // The grip is always added, even at zero height, and is widened by G beyond the wall
        // thickness.
        layers.Add(new CookieCutterLayer(CookieCutterLayerKind.CutterGrip, -1, eTop, c.H, Band(omega, c.Tw + c.G)));
        return layers.AsReadOnly();
    }

    /// <summary>
    /// §2.1.3 — the cutter band B_th = (Ω ⊕ th) \ Ω. A single positively oriented ring whose first vertex lies inside
    /// one of the grown outer rings becomes the grown paths plus Ω's ring reversed as a hole; anything else goes
    /// through the planar difference.
    /// </summary>
    public static Paths64 Band(Paths64 omega, double t)
    {
        System.ArgumentNullException.ThrowIfNull(omega);
        Paths64 grown = CookieCutterGeometryCache.Offset(omega, t);
        // The shortcut needs exactly one ring with positive area; several rings or a negatively
        // oriented ring go through the general difference.
        if (omega.Count != 1 || Clipper2Lib.Clipper.Area(omega[0]) <= 0) return CookieCutterPlanar.Difference(grown, omega);

        Point64 start = omega[0][0];
        int outer = -1;
        for (int i = 0; i < grown.Count; i++)
        {
            // Ω's ring is used as a hole only when its first vertex lies strictly inside a
            // positive grown ring; a vertex found on the boundary falls back to the difference.
            if (Clipper2Lib.Clipper.Area(grown[i]) > 0 && Clipper2Lib.Clipper.PointInPolygon(start, grown[i]) == PointInPolygonResult.IsInside)
            {
                outer = i;
                break;
            }
        }
        if (outer < 0) return CookieCutterPlanar.Difference(grown, omega);

        // The copy is reversed so Ω's ring takes hole orientation without altering the caller's
        // path.
        var hole = new Path64(omega[0]);
        hole.Reverse();
        var band = new Paths64(grown.Count + 1);
        band.AddRange(grown);
        band.Add(hole);
        return band;
    }

    /// <summary>§2.1.3.5 — the stamp body: relief layer, base plate, optional root fillet, cylindrical handle stem.</summary>
    public static System.Collections.Generic.IReadOnlyList<CookieCutterLayer> Stamp(
        Paths64 basePlate, Paths64 pattern, CookieCutterStampSpec k, double relief,
        CookieCutterPoint pole)
    {
        System.ArgumentNullException.ThrowIfNull(basePlate);
        System.ArgumentNullException.ThrowIfNull(pattern);
        System.ArgumentNullException.ThrowIfNull(k);
        var layers = new System.Collections.Generic.List<CookieCutterLayer>();
        if (pattern.Count > 0) layers.Add(new CookieCutterLayer(CookieCutterLayerKind.StampRelief, -1, -relief, 0, pattern));
        // The base is added even when the pattern is empty, so every stamp keeps its plate.
        layers.Add(new CookieCutterLayer(CookieCutterLayerKind.StampBase, -1, 0, k.Tb, basePlate));   // Z0=0 closes, Z1=t_b cuts (partition invariant, §2.1.6)
        // The root height is capped at Hh so the fillet never rises above the handle top.
        if (k.Rr > 1e-9)
            layers.Add(new CookieCutterLayer(CookieCutterLayerKind.StampRoot, -1, k.Tb, k.Tb + System.Math.Min(k.Rr, k.Hh), Disc(pole, k.Hd / 2 + k.Rr)));
        // The stem starts above the root at Tb+Rr, and is left out when Rr reaches Hh.
        if (k.Hh - k.Rr > 1e-9)
            layers.Add(new CookieCutterLayer(CookieCutterLayerKind.StampHandle, -1, k.Tb + k.Rr, k.Tb + k.Hh, Disc(pole, k.Hd / 2)));
        return layers.AsReadOnly();
    }

    /// <summary>A filled closed disc of the given base-plane center and radius, flattened into a ring path.</summary>
    public static Paths64 Disc(CookieCutterPoint center, double radius) =>
        CookieCutterPlanar.Region(new[] { CookieCutterShapes.CircleRing(center.X, center.Y, radius, DiscTolerance) }, FillRule.NonZero);

    /// <summary>layer.* NameKey kind token (§2.0.10). Parametric parts carry their indices in Args.</summary>
    public static string PartKey(CookieCutterLayerKind kind) => kind switch
    {
        CookieCutterLayerKind.CutterEdge => "edge",
        CookieCutterLayerKind.CutterWall => "wall",
        CookieCutterLayerKind.CutterGrip => "grip",
        CookieCutterLayerKind.StampRelief => "pat",
        CookieCutterLayerKind.StampBase => "base",
        CookieCutterLayerKind.StampRoot => "root",
        _ => "handle",
    };

    /// <summary>Full NameKey for a part: edge steps carry i,n in Args; others are fixed keys (§2.0.10).</summary>
    public static (string Key, System.Collections.Generic.IReadOnlyList<string> Args) NameKey(CookieCutterLayer layer)
    {
        System.ArgumentNullException.ThrowIfNull(layer);
        // Edge step arguments are one-based and paired with the fixed count 8, e.g. Step 0 gives
        // ("1","8").
        return layer.Kind is CookieCutterLayerKind.CutterEdge
            ? ("layer.edge", new[] { (layer.Step + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 8.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            : ("layer." + PartKey(layer.Kind), System.Array.Empty<string>());
    }

    /// <summary>A deterministic layer-list key for the proof cache: part + travel interval + region.</summary>
    public static string Key(System.Collections.Generic.IReadOnlyList<CookieCutterLayer> layers)
    {
        System.ArgumentNullException.ThrowIfNull(layers);
        // Each entry holds kind, step, round-tripped Z0 and Z1, and the region key, joined with
        // '§', so any change to an interval or region changes the key.
        return string.Join("§", layers.Select(l => PartKey(l.Kind) + l.Step + ":" + CookieCutterParameterResolver.RoundTrip(l.Z0) + ":" + CookieCutterParameterResolver.RoundTrip(l.Z1) + ":" + CookieCutterGeometryCache.GeoKey(l.Region)));
    }
}
