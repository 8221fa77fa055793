/*
 * Builds triangle meshes for the stand's members by extruding 2D outlines along the x or z axis,
 * and adds cylinder cutters for pockets. MemberSolids reads each part of a role from the model,
 * picks its outline (a local rectangle, a sunk outline or a bridged outline), and extrudes it with
 * XPrism or ZPrism. Extend, Sink, Bridge and the slot expansion grow chosen edges by Overlap
 * through Push. Support and LocalToAssembly map the plate's local (s, n) frame with the model's
 * Cos, Sin and SupportZ.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DeviceStand;

public static class DeviceStandGeometry
{
    /// <summary>
    /// Distance by which chosen faces are grown in Extend, Sink, Bridge and the slot x-range, so
    /// neighbouring solids run into each other rather than just touching.
    /// </summary>
    public const double Overlap = .05;
    /// <summary>
    /// Pocket cutters start this far below the part's bottom face A0.
    /// </summary>
    public const double PocketRelief = 1;

    public static CadMeshData XPrism(IReadOnlyList<CadVector2> yz, double x0, double x1) => Prism(yz, x0, x1, (u, v, a) => new CadVector3(a, u, v), new(1, 0, 0));
    public static CadMeshData ZPrism(IReadOnlyList<CadVector2> xy, double z0, double z1) => Prism(xy, z0, z1, (u, v, a) => new CadVector3(u, v, a), new(0, 0, 1));

    /// <summary>
    /// Builds a closed prism from one outline: a top cap at a1, a bottom cap at a0 and one quad per
    /// edge. The map delegate turns (u, v, axial) into 3D, so one routine serves both axes. It also
    /// maps the edge normals with axial 0.
    /// </summary>
    private static CadMeshData Prism(IReadOnlyList<CadVector2> polygon, double a0, double a1, Func<double, double, double, CadVector3> map, CadVector3 axis)
    {
        CadVector2[] p = DeviceStandConvex.Clean(polygon);
        // Reverses the outline when its signed area is negative, so caps and side normals share
        // one winding.
        if (DeviceStandConvex.Area(p) < 0) Array.Reverse(p);
        int n = p.Length;
        // !(a1 > a0) also rejects NaN bounds.
        if (n < 3 || !(a1 > a0)) throw new InvalidDataException("棱柱截面或拉伸范围无效。");
        List<CadMeshVertex> v = new(n * 6);
        List<int> t = new(n * 12);
        CadVector3 reverse = new(-axis.X, -axis.Y, -axis.Z);
        int start = v.Count;
        for (int i = 0; i < n; i++) v.Add(new(map(p[i].X, p[i].Y, a1), axis, default));
        // A fan from vertex 0 fills the cap correctly only for a convex outline.
        for (int i = 1; i < n - 1; i++) t.AddRange([start, start + i, start + i + 1]);
        int end = v.Count;
        for (int i = 0; i < n; i++) v.Add(new(map(p[i].X, p[i].Y, a0), reverse, default));
        // The index order is swapped relative to the top cap because the bottom faces the reversed
        // axis.
        for (int i = 1; i < n - 1; i++) t.AddRange([end, end + i + 1, end + i]);
        for (int i = 0; i < n; i++)
        {
            CadVector2 a = p[i], b = p[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) continue;
            // For edge direction (dx, dy), (dy, -dx) is its right-hand perpendicular, which points
            // outward for the winding set above. For example, edge (0,0)→(1,0) gives (0,-1).
            CadVector3 normal = map(dy / len, -dx / len, 0);
            // Each side gets its own four vertices so its flat normal is not shared with the caps
            // or neighbouring sides.
            int q = v.Count;
            v.Add(new(map(a.X, a.Y, a0), normal, default));
            v.Add(new(map(b.X, b.Y, a0), normal, default));
            v.Add(new(map(b.X, b.Y, a1), normal, default));
            v.Add(new(map(a.X, a.Y, a1), normal, default));
            t.AddRange([q, q + 1, q + 2, q, q + 2, q + 3]);
        }
        return new(v.ToArray(), t.ToArray());
    }

    public static CadMeshData Cylinder(double cx, double cy, double radius, double z0, double z1, int segments)
    {
        // Vertices lie on the circle, so the radius reaches the corners. Fewer than three segments
        // makes Prism throw.
        CadVector2[] points = new CadVector2[segments];
        for (int i = 0; i < segments; i++)
        {
            double angle = Math.PI * 2 * i / segments;
            points[i] = new(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));
        }
        return ZPrism(points, z0, z1);
    }

    /// <summary>
    /// Returns the extruded solids for every part of the role. Each pocket of a non-Xp part becomes
    /// a separate cylinder in Cutters.
    /// </summary>
    public static (IReadOnlyList<CadMeshData> Solids, IReadOnlyList<CadMeshData> Cutters) MemberSolids(DeviceStandModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        List<CadMeshData> solids = [];
        List<CadMeshData> cutters = [];
        bool plate = role == "plate";
        foreach (DeviceStandPart part in model.MemberParts(role))
        {
            if (part.Kind == DeviceStandSolidKind.Xp && part.Rect is { } local)
            {
                DeviceStandLocalRect rect = Extend(part.Tag, local);
                // Plate rectangles are used as given in (S, N). Other roles map each corner
                // through Support into assembly y/z.
                if (plate) solids.Add(XPrism([new(rect.S0, rect.N0), new(rect.S1, rect.N0), new(rect.S1, rect.N1), new(rect.S0, rect.N1)], part.A0, part.A1));
                else solids.Add(XPrism([
                    Support(model, rect.N0, rect.S0), Support(model, rect.N1, rect.S0), Support(model, rect.N1, rect.S1), Support(model, rect.N0, rect.S1)], part.A0, part.A1));
            }
            else if (part.Kind == DeviceStandSolidKind.Xp)
            {
                // Slot pieces are also lengthened along x by Overlap at both ends.
                double expand = part.Tag is "slotWall" or "slotBottom" ? Overlap : 0;
                solids.Add(XPrism(Sink(part, model), part.A0 - expand, part.A1 + expand));
            }
            else
            {
                solids.Add(ZPrism(Bridge(part, model), part.A0, part.A1));
                foreach (var pocket in part.Pockets)
                    cutters.Add(Cylinder(pocket.X, pocket.Y, pocket.R, part.A0 - PocketRelief, part.A0 + pocket.S, DeviceStandTemplateDefinition.CircleSegments(pocket.R)));
            }
        }
        return (solids, cutters);
    }

    /// <summary>
    /// Grows one side of the rectangle by Overlap, chosen by tag. Other tags are returned
    /// unchanged.
    /// </summary>
    private static DeviceStandLocalRect Extend(string tag, DeviceStandLocalRect rect) => tag switch
    {
        "ledge" => rect with { N0 = rect.N0 - Overlap },
        "lip" => rect with { S0 = rect.S0 - Overlap },
        "tongue" => rect with { S1 = rect.S1 + Overlap },
        _ => rect
    };

    /// <summary>
    /// Takes the part's local outline and pushes its base-facing edge down into the base. Slot
    /// bottoms are also widened across the joint. A "ped" outline is then extended by hull to reach
    /// the back/ledge support corner.
    /// </summary>
    private static CadVector2[] Sink(DeviceStandPart part, DeviceStandModel model)
    {
        // NaN marks tags that do not rest on the base, so those are not pushed.
        double top = part.Tag is "ped" or "strut" or "block" or "slotWall" or "slotBottom" ? BaseTop(model) : double.NaN;
        CadVector2[] p = part.Local;
        if (!double.IsNaN(top)) p = Push(p, v => v.Y, top, -Overlap);
        if (part.Tag == "slotBottom" && model.Joint is { } joint)
        {
            CadVector2 pivot = joint.PivotLocal, n2 = joint.N2;
            // Signed distance from the joint pivot along N2. The slot bottom spans 0 to
            // SlotNormal, and both ends are pushed outward.
            Func<CadVector2, double> along = v => (v.X - pivot.X) * n2.X + (v.Y - pivot.Y) * n2.Y;
            p = Push(p, along, 0, -Overlap);
            p = Push(p, along, joint.SlotNormal, Overlap);
        }
        if (part.Tag != "ped") return p;
        DeviceStandLocalRect? back = model.MemberParts(part.Role).FirstOrDefault(q => q.Tag == "back")?.Rect;
        DeviceStandLocalRect? ledge = model.MemberParts(part.Role).FirstOrDefault(q => q.Tag == "ledge")?.Rect;
        if (back is null || ledge is null) return p;
        CadVector2 foot = Support(model, back.Value.N0, ledge.Value.S0);
        // The hull adds the point under the back/ledge corner, raised by Overlap, and a ledge
        // point inset by Overlap. If either part is missing, the outline is returned as is.
        return DeviceStandConvex.Hull([.. p, new(foot.X, foot.Y + Overlap), Support(model, ledge.Value.N1, ledge.Value.S0 + Overlap)], 1e-12);
    }

    /// <summary>
    /// Moves the one edge lying at f = value to f = value + delta, sliding each of its two vertices
    /// along its other edge. For a square (0,0),(2,0),(2,2),(0,2) with f = Y, value 0 and delta
    /// -0.05, vertex (0,0) slides toward (0,2) with t = 1.025 to (0,-0.05). Anything other than
    /// exactly two matching vertices leaves the outline unchanged.
    /// </summary>
    private static CadVector2[] Push(CadVector2[] poly, Func<CadVector2, double> f, double value, double delta)
    {
        int[] edge = Enumerable.Range(0, poly.Length).Where(i => Math.Abs(f(poly[i]) - value) <= 1e-7).ToArray();
        if (edge.Length != 2) return poly;
        CadVector2[] q = [.. poly];
        double target = value + delta;
        foreach (int i in edge)
        {
            int a = (i - 1 + poly.Length) % poly.Length, b = (i + 1) % poly.Length;
            // Takes the neighbour that is not the other end of the pushed edge.
            int other = edge.Contains(a) ? b : a;
            CadVector2 p = poly[i], o = poly[other];
            double pv = f(p), ov = f(o);
            // If that neighbour is at the same f, the line cannot be moved along f, so the whole
            // outline is returned untouched.
            if (Math.Abs(pv - ov) < 1e-9) return poly;
            double t = (target - ov) / (pv - ov);
            q[i] = new(o.X + (p.X - o.X) * t, o.Y + (p.Y - o.Y) * t);
        }
        return q;
    }

    private static CadVector2[] Bridge(DeviceStandPart part, DeviceStandModel model)
    {
        // Only a base part flagged Cut, with a charging base cut present, is widened.
        if (part.Tag != "base" || !part.Cut || model.Charging?.BaseCut is not { } cut) return part.Local;
        double min = part.Local.Min(v => v.X), max = part.Local.Max(v => v.X);
        // The part must lie within the cut's x-range. Its edges at the two cut ends are then
        // pushed outward by Overlap.
        if (min < cut.Item1 - 1e-7 || max > cut.Item2 + 1e-7) return part.Local;
        return Push(Push(part.Local, v => v.X, cut.Item1, -Overlap), v => v.X, cut.Item2, Overlap);
    }

    public static double BaseTop(DeviceStandModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // With no Zp base parts, DefaultIfEmpty gives 0.
        return model.Parts.Where(p => p.Kind == DeviceStandSolidKind.Zp && p.Tag == "base").Select(p => p.A1).DefaultIfEmpty().Max();
    }

    public static CadVector2 Support(DeviceStandModel model, double n, double s)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Rotates local (s, n) by the model's Cos and Sin and lifts it by SupportZ. With Cos 1 and
        // Sin 0, (s, n) maps to (s, SupportZ + n).
        return new(s * model.Cos - n * model.Sin, model.SupportZ + s * model.Sin + n * model.Cos);
    }

    public static CadRigidPose LocalToAssembly(DeviceStandModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Members other than the plate are only translated by ShiftY and ShiftZ.
        if (role != "plate") return new(new(0, model.ShiftY, model.ShiftZ), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
        CadVector2 origin = model.SupportPoint(0, 0);
        // The plate pose keeps x and rotates the y and z axes by the model's Cos and Sin about the
        // support origin.
        return new(new(0, origin.X, origin.Y), new(1, 0, 0), new(0, model.Cos, model.Sin), new(0, -model.Sin, model.Cos));
    }

    public static DeviceStandEnvelope Envelope(DeviceStandModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.MemberEnvelopes[role];
    }
}
