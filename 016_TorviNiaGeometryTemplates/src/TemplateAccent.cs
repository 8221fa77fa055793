using System.Linq;
using System.Numerics;
using System.Threading;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates;

/// <summary>A declared accent surface of a part: <see cref="Frame"/> carries the face's local
/// plane (z = 0) into the mesh, <see cref="HeightSign"/> says which local Z direction is outward,
/// the <see cref="Raised"/> rings stand <see cref="RaisedHeight"/> out of the plane and the
/// <see cref="Engraved"/> rings sink <see cref="EngravedDepth"/> into it.</summary>
public sealed record TemplateAccentFace(
    CadRigidPose Frame,
    double HeightSign,
    Vector2[][] Raised,
    double RaisedHeight,
    Vector2[][] Engraved,
    double EngravedDepth)
{
    /// <summary>A purely raised face with the outward sign +1 and no engraving.</summary>
    public static TemplateAccentFace RaisedOnly(CadRigidPose frame, IEnumerable<Vector2[]> raised, double height) =>
        new(frame, 1, raised.ToArray(), height, [], 0);
}

/// <summary>Finds the triangles of a generated mesh that belong to declared accent faces.</summary>
/// <remarks>
/// A triangle belongs to a declared face when its centroid, taken into the face's local frame,
/// lies within the raised slab above the plane over the raised fill, or within the engraved slab
/// below the plane over the engraved fill. Faces without a raised or engraved fill of positive
/// height are ignored. A pure function of the mesh and the faces.
/// </remarks>
public static class TemplateAccentTagger
{
    private const double RegionTolerance = 0.02;
    private const double PlaneTolerance = 0.004;
    private const double HeightMargin = 0.01;

    public static int[] Tag(
        CadMeshData mesh, IReadOnlyList<TemplateAccentFace> faces, CancellationToken token = default) =>
        TagParts(mesh, faces, token).Raised;

    /// <summary>One pass over the mesh: the first array holds every triangle owned by a declared
    /// face (raised and engraved), the second only those owned through an engraving. A triangle is
    /// owned by the first face that claims it.</summary>
    public static (int[] Raised, int[] Engraved) TagParts(
        CadMeshData mesh, IReadOnlyList<TemplateAccentFace> faces, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(faces);

        // Per face: inverse frame (mesh -> face local, plane at z = 0) and the raised and
        // engraved fill regions.
        var declared = faces
            .Where(f => (f.Raised.Length != 0 && f.RaisedHeight > 0) || (f.Engraved.Length != 0 && f.EngravedDepth > 0))
            .Select(f => (
                Face: f, Inverse: f.Frame.Inverse(),
                Raised: new Region(f.Raised), Depressed: new Region(f.Engraved)))
            .ToArray();
        // No face has a fill with positive height, so no triangle can match and the mesh is not
        // scanned.
        if (declared.Length == 0)
        {
            return ([], []);
        }

        var raisedTags = new List<int>();
        var depressedTags = new List<int>();
        CadMeshVertex[] vertices = mesh.Vertices;
        int[] indices = mesh.TriangleIndices;
        // Leftover indices that do not fill a whole triangle are ignored rather than read past the
        // end.
        for (var triangle = 0; triangle * 3 + 2 < indices.Length; triangle++)
        {
            // Polling the token once every 4096 triangles keeps the check cheap; triangle 0 is
            // always checked, so a token that is already cancelled throws before any work.
            if ((triangle & 4095) == 0)
            {
                token.ThrowIfCancellationRequested();
            }
            CadVector3 a = vertices[indices[3 * triangle]].Position;
            CadVector3 b = vertices[indices[3 * triangle + 1]].Position;
            CadVector3 c = vertices[indices[3 * triangle + 2]].Position;
            var centre = new CadVector3(
                (a.X + b.X + c.X) / 3,
                (a.Y + b.Y + c.Y) / 3,
                (a.Z + b.Z + c.Z) / 3);
            // Faces are tried in declaration order and the first claim wins, so a triangle inside
            // two overlapping faces is reported once, for the earlier face.
            foreach ((TemplateAccentFace face, CadRigidPose inverse, Region raised, Region depressed) in declared)
            {
                // The centroid's height above the face plane, positive outward.
                CadVector3 local = inverse.Point(centre);
                // Multiplying by HeightSign makes outward positive for either frame orientation,
                // so the slab tests below need no per-face branching.
                double surface = local.Z * face.HeightSign;
                // The lower bound drops triangles lying in the face plane itself; the margin keeps
                // the top cap of the raised slab, whose centroids sit at exactly RaisedHeight,
                // from falling out through rounding.
                bool raisedHit = surface > PlaneTolerance && surface <= face.RaisedHeight + HeightMargin &&
                                 raised.Contains(local.X, local.Y);
                // Checked only when the raised test failed, so a triangle never counts as both;
                // its slab runs from just below the plane down to the engraving depth plus the
                // margin.
                bool depressedHit = !raisedHit && surface < -PlaneTolerance &&
                                    surface >= -(face.EngravedDepth + HeightMargin) &&
                                    depressed.Contains(local.X, local.Y);
                if (raisedHit || depressedHit)
                {
                    // Engraved hits go into the first array too, so it holds every owned triangle,
                    // while the second holds only the engraved subset.
                    raisedTags.Add(triangle);
                    if (depressedHit)
                    {
                        depressedTags.Add(triangle);
                    }
                    break;
                }
            }
        }
        return (raisedTags.ToArray(), depressedTags.ToArray());
    }

    /// <summary>The planes of the declared raised faces (origin, unit outward normal, raised
    /// height). Null when no face is declared, when more than four are, or when any declared
    /// face carries an engraving.</summary>
    public static TemplateAccentPlane[]? Planes(IReadOnlyList<TemplateAccentFace> faces)
    {
        ArgumentNullException.ThrowIfNull(faces);
        TemplateAccentFace[] declared = faces
            .Where(f => f.Raised.Length != 0 && f.RaisedHeight > 0 ||
                        (f.Engraved.Length != 0 && f.EngravedDepth > 0)).ToArray();
        // More than four raised faces, or any engraving among them, gives null rather than a
        // partial list.
        if (declared.Length is 0 or > 4 ||
            declared.Any(f => f.Engraved.Length != 0 && f.EngravedDepth > 0))
        {
            return null;
        }
        return declared.Select(f =>
        {
            CadVector3 n = f.Frame.Direction(new CadVector3(0, 0, f.HeightSign));
            // The frame's direction is normalised here, so a scaled or non-unit result still
            // yields a unit normal; a zero-length direction would divide by zero.
            double length = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            return new TemplateAccentPlane(
                f.Frame.Origin,
                new CadVector3(n.X / length, n.Y / length, n.Z / length),
                f.RaisedHeight);
        }).ToArray();
    }

    /// <summary>True when any face declares an engraving; null otherwise.</summary>
    public static bool? Engraved(IReadOnlyList<TemplateAccentFace> faces)
    {
        ArgumentNullException.ThrowIfNull(faces);
        // Returns null rather than false when nothing is engraved.
        return faces.Any(f => f.Engraved.Length != 0 && f.EngravedDepth > 0) ? true : null;
    }

    /// <summary>The band of the given width just inside the outline; empty for no outline or a
    /// width that is not positive.</summary>
    public static Vector2[][] Band(IEnumerable<Vector2[]> outline, double width)
    {
        Vector2[][] rings = [.. outline];
        // Offsetting inward by the width and subtracting from the outline leaves a rim of that
        // width; with width 2 on a 10 by 10 square, the rim runs around a 6 by 6 hole.
        return rings.Length == 0 || width <= 0
            ? []
            : NameplatePlanarGeometry.Difference(rings, NameplatePlanarGeometry.Offset(rings, -width));
    }

    /// <summary>A fill region: the union of the rings grown by <see cref="RegionTolerance"/>,
    /// tested by nonzero winding. Each ring's bounding box only short-circuits the test. An empty
    /// fill contains nothing.</summary>
    private sealed class Region
    {
        private readonly (Vector2[] Ring, float MinX, float MinY, float MaxX, float MaxY)[] _rings;

        public Region(Vector2[][] rings)
        {
            // Growing the union by 0.02 lets centroids lying just on an outline still count as
            // inside.
            Vector2[][] flat = rings.Length == 0
                ? []
                : NameplatePlanarGeometry.Offset(NameplatePlanarGeometry.Union(rings), RegionTolerance);
            _rings = flat.Where(r => r.Length >= 3).Select(r =>
                (r, r.Min(static p => p.X), r.Min(static p => p.Y), r.Max(static p => p.X), r.Max(static p => p.Y)))
                .ToArray();
        }

        public bool Contains(double x, double y)
        {
            var parity = 0;
            foreach ((Vector2[] ring, float minX, float minY, float maxX, float maxY) in _rings)
            {
                // The bounding-box check is only a shortcut; a probe outside every box always gets
                // a count of zero.
                if (x < minX || x > maxX || y < minY || y > maxY)
                {
                    continue;
                }
                // Winding number: an upward edge with the probe on its left counts +1, a
                // downward edge with the probe on its right counts -1.
                for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                {
                    Vector2 pj = ring[j], pi = ring[i];
                    // The half-open Y test counts a vertex shared by two edges only once. The
                    // count is summed across all rings, so nonzero winding over the whole union
                    // decides containment.
                    if (pj.Y <= y && pi.Y > y && Cross(pj, pi, x, y) > 0)
                    {
                        parity++;
                    }
                    else if (pi.Y <= y && pj.Y > y && Cross(pj, pi, x, y) < 0)
                    {
                        parity--;
                    }
                }
            }
            return parity != 0;
        }

        private static double Cross(Vector2 p, Vector2 q, double x, double y) =>
            (q.X - p.X) * (y - p.Y) - (x - p.X) * (q.Y - p.Y);
    }
}
