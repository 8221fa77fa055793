using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>One cell of a member's layer crossed by a cut plane. [U0,U1] is the in-plane extent and
/// [Z0,Z1] the Z extent, member offset already applied.</summary>
public sealed record CookieCutterSectionCell(double U0, double U1, double Z0, double Z1, string Role,
    CookieCutterLayerKind Kind, int Step);

/// <summary>Section derivation: cut planes through a built result and the structure cells each plane crosses.</summary>
public static class CookieCutterSection {

    /// Named cut planes for a built result: "yMid" and "edge" lie on the y axis; any other id gives "xMid" on the x axis.
    public static CookieCutterSectionPlane? Plane(CookieCutterEvaluation r, string id) {
        ArgumentNullException.ThrowIfNull(r);
        var model = r.Model;
        // No plane exists without a built model, a successful outer outline and bounds.
        if (model is null || model.OuterFailed || model.OmegaBounds is not { } ob) return null;
        // The pole centre is preferred; the bounds centre stands in when there is no pole.
        var pole = model.Pole?.Center ?? ob.Center;
        if (id == "yMid") return new(id, 'y', pole.Y, null);
        if (id == "edge") {
            Point64? edge = null;
            // Picks the point with the largest X; ties keep the first one met.
            foreach (var pth in model.Omega)
            foreach (var q in pth)
                if (edge is null || q.X > edge.Value.X) edge = q;
            // An empty outline yields no edge plane.
            return edge is null ? null : new CookieCutterSectionPlane(id, 'y', CookieCutterPlanar.U(edge.Value.Y), CookieCutterPlanar.U(edge.Value.X));
        }
        return new("xMid", 'x', pole.X, null);
    }

    /// The axis cut through region at coordinate c: sorted crossings paired into spans; spans of
    /// 1e-9 or less are dropped.
    public static IReadOnlyList<(double U0, double U1)> LineCut(Paths64 region, char axis, double c) {
        ArgumentNullException.ThrowIfNull(region);
        var xs = new List<double>();
        foreach (var path in region) {
            int n = path.Count;
            for (int i = 0; i < n; i++) {
                // The (i + 1) % n wrap closes each path back to its first point.
                long px = axis == 'x' ? path[i].X : path[i].Y, py = axis == 'x' ? path[(i + 1) % n].X : path[(i + 1) % n].Y;
                double ux = CookieCutterPlanar.U(px), uy = CookieCutterPlanar.U(py);
                long qx = axis == 'x' ? path[i].Y : path[i].X, qy = axis == 'x' ? path[(i + 1) % n].Y : path[(i + 1) % n].X;
                double uu = CookieCutterPlanar.U(qx), vv = CookieCutterPlanar.U(qy);
                // A crossing counts only when the edge ends lie on opposite sides of c, so uy
                // never equals ux in the division and a vertex exactly on c is counted once.
                // Example: ends at 0 and 4 with c 1 give a crossing a quarter of the way along.
                if (ux <= c != uy <= c) xs.Add(uu + (c - ux) * (vv - uu) / (uy - ux));
            }
        }
        xs.Sort();
        var spans = new List<(double, double)>();
        // Sorted crossings pair up inside then outside; an odd count leaves the last crossing
        // unpaired and dropped.
        for (int j = 0; j + 1 < xs.Count; j += 2) if (xs[j + 1] - xs[j] > 1e-9) spans.Add((xs[j], xs[j + 1]));
        return spans;
    }

    /// <summary>
    /// Lists cutter cells before stamp cells, layer by layer, each span becoming one cell with Z
    /// shifted by the member offset.
    /// </summary>
    public static IReadOnlyList<CookieCutterSectionCell> Cells(CookieCutterEvaluation r, CookieCutterSectionPlane plane) {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(plane);
        var cells = new List<CookieCutterSectionCell>();
        foreach (var member in new[] { "cutter", "stamp" }) {
            var mr = r.Part(member);
            // A member absent from the result adds no cells.
            if (mr is null) continue;
            foreach (var layer in mr.Layers)
            foreach (var (u0, u1) in LineCut(layer.Region, plane.Axis, plane.C))
                cells.Add(new(u0, u1, mr.OffsetZ + layer.Z0, mr.OffsetZ + layer.Z1, member, layer.Kind, layer.Step));
        }
        return cells;
    }

    /// Work view: X mirrored (X -> -X), Y unchanged.
    public static CookieCutterPoint WorkView(CookieCutterPoint p) => new(-p.X, p.Y);

    /// Whole-region work view: X mirrored, point order reversed to keep orientation.
    public static Paths64 WorkViewRegion(Paths64 region) {
        ArgumentNullException.ThrowIfNull(region);
        var o = new Paths64(region.Count);
        foreach (var pth in region) {
            var f = new Path64(pth.Count);
            // Mirroring X alone flips winding, so points are read backwards to keep the same
            // orientation.
            for (int j = pth.Count - 1; j >= 0; j--) f.Add(new(-pth[j].X, pth[j].Y));
            o.Add(f);
        }
        return o;
    }

    /// Face-up work frame: X mirrored, Z flipped about top.
    public static TorviNia.Core.Models.CadVector3 WorkFaceUp(TorviNia.Core.Models.CadVector3 v, double top)
        => new(-v.X, v.Y, top - v.Z);

    /// The named cut planes Plane accepts.
    public static IReadOnlyList<string> PlaneIds { get; } = ["xMid", "yMid", "edge"];

    /// Rigid pose of the face-up work frame: X and Z axes reversed.
    public static TorviNia.Core.Models.CadRigidPose WorkFaceUpFrame { get; } = new(
        TorviNia.Core.Models.CadVector3.Zero,
        new(-1, 0, 0), new(0, 1, 0), new(0, 0, -1));
}
