using static TorviNia.Core.Templates.PhotoPlaqueParameterResolver;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public static partial class PhotoPlaqueFit
{
    /// <summary>
    /// Deepest penetration of the box q (panel frame) into the panel: the maximum over panel points
    /// of their depth inside q (distance to the nearest box face; negative outside). Positive is a
    /// hit, zero a touch. Bands and corner blocks are prisms over z ∈ [0, Tm]; the image is the
    /// relief z ∈ [0, h(x, y)] over the mesh triangles, pruned block by block with the depth range.
    /// </summary>
    public static PhotoPlaqueDepth DepthBox(PhotoPlaquePanelPieces pc, PhotoPlaqueBox q)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(q);
        var best = new PhotoPlaqueDepth(double.NegativeInfinity, "", "");
        Span<PhotoPlaqueConstraint> c = stackalloc PhotoPlaqueConstraint[16];
        foreach (var b in pc.Bands)
        {
            // The z part separates: the best height inside both [Z0, Z1] and the box's z range.
            var zt = TentMax(b.Z0, b.Z1, q.Z0, q.Z1);
            if (zt <= best.S) continue;
            var n = TentCons(q, c);
            var ring = new List<PhotoPlaqueVec2>(b.Polygon);
            if (PhotoPlaqueModel.SignedArea(ring) < 0) ring.Reverse();
            n += PolyCons(ring.ToArray(), c[n..]);
            var (xy, _) = Lp3(c[..n]);
            var s = Math.Min(xy, zt);
            if (s > best.S) best = new PhotoPlaqueDepth(s, b.Id, b.Name);
        }
        var m = pc.Model;
        var mesh = pc.Mesh;
        var mid = (q.Z0 + q.Z1) / 2;
        Span<(double x, double y, double z)> six = stackalloc (double x, double y, double z)[6];
        foreach (var bl in pc.Blocks)
        {
            // Upper bound for the block: its rectangle against the box in plan, and the tallest
            // relief in the block against the box in z.
            var bound = Math.Min(Math.Min(TentMax(bl.X0, bl.X1, q.X0, q.X1), TentMax(bl.Y0, bl.Y1, q.Y0, q.Y1)),
                TentMax(0, Math.Max(0, bl.ZMax), q.Z0, q.Z1));
            if (bound <= best.S) continue;
            for (var j = bl.J0; j < bl.J1; j++)
                for (var i = bl.I0; i < bl.I1; i++)
                {
                    pc.CellTris(i, j, six);
                    for (var t = 0; t < 2; t++)
                    {
                        var a = six[3 * t]; var b = six[3 * t + 1]; var d = six[3 * t + 2];
                        TriCcw(ref a, ref b, ref d);
                        var n = TentCons(q, c);
                        n += PolyCons([new(a.x, a.y), new(b.x, b.y), new(d.x, d.y)], c[n..]);
                        // Depth in z over the material [0, h]: min(h − Z0, half the box height)
                        // while the box middle is above the floor, else the floor's own depth.
                        if (mid >= 0)
                        {
                            var (al, be, f) = TriPlane(a, b, d);
                            c[n++] = new PhotoPlaqueConstraint(-al, -be, 1.0, f - q.Z0);
                            c[n++] = new PhotoPlaqueConstraint(0, 0, 1.0, (q.Z1 - q.Z0) / 2);
                        }
                        else c[n++] = new PhotoPlaqueConstraint(0, 0, 1.0, Math.Min(-q.Z0, q.Z1));
                        var (s, _) = Lp3(c[..n]);
                        if (s > best.S) best = new PhotoPlaqueDepth(s, "image", Phrase("obj.piece.image"));
                    }
                }
        }
        return best;
    }
}
