namespace TorviNia.Geometry.Templates.HeadphoneStand;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;

/// <summary>
/// Reads physical extents out of the welded mesh by casting rays through it. Reading them off the
/// mesh rather than the construction catches a weld the construction did not.
/// </summary>
public static class HeadphoneStandMeasures
{
    /// <summary>
    /// Every ray/triangle hit <c>origin + t * direction</c> with <c>t</c> positive makes on
    /// <paramref name="mesh"/>, nearest first. The Möller-Trumbore test, taken at
    /// <see cref="double"/> precision.
    /// </summary>
    public static IReadOnlyList<double> Cast(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        // Each run of three indices is one triangle; a length not a multiple of three would read
        // past the end on the last step.
        ArgumentNullException.ThrowIfNull(mesh);
        var hits = new List<double>();
        var indices = mesh.TriangleIndices;
        for (var t0 = 0; t0 < indices.Length; t0 += 3)
        {
            var p0 = mesh.Vertices[indices[t0]].Position;
            var p1 = mesh.Vertices[indices[t0 + 1]].Position;
            var p2 = mesh.Vertices[indices[t0 + 2]].Position;
            var e1X = p1.X - p0.X;
            var e1Y = p1.Y - p0.Y;
            var e1Z = p1.Z - p0.Z;
            var e2X = p2.X - p0.X;
            var e2Y = p2.Y - p0.Y;
            var e2Z = p2.Z - p0.Z;
            var cx = direction.Y * e2Z - direction.Z * e2Y;
            var cy = direction.Z * e2X - direction.X * e2Z;
            var cz = direction.X * e2Y - direction.Y * e2X;
            var det = e1X * cx + e1Y * cy + e1Z * cz;
            // A determinant near zero means the ray runs parallel to the triangle's plane, so no
            // single hit point exists.
            if (Math.Abs(det) < 1e-14)
            {
                continue;
            }

            var invDet = 1.0 / det;
            var originX = origin.X - p0.X;
            var originY = origin.Y - p0.Y;
            var originZ = origin.Z - p0.Z;
            var u = (originX * cx + originY * cy + originZ * cz) * invDet;
            // The 1e-9 slack on the barycentric bounds keeps a ray that lands exactly on a shared
            // edge from slipping between both neighbouring triangles.
            if (u < -1e-9 || u > 1 + 1e-9)
            {
                continue;
            }

            var qx = originY * e1Z - originZ * e1Y;
            var qy = originZ * e1X - originX * e1Z;
            var qz = originX * e1Y - originY * e1X;
            var v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * invDet;
            if (v < -1e-9 || u + v > 1 + 1e-9)
            {
                continue;
            }

            // Distance is in units of direction's length, so it is millimetres only for a unit
            // direction; every caller here passes one.
            var distance = (e2X * qx + e2Y * qy + e2Z * qz) * invDet;
            // Hits at or behind the origin are dropped, so an origin lying on a surface does not
            // count that surface.
            if (distance > 1e-9)
            {
                hits.Add(distance);
            }
        }

        // Sorting makes index 0 the nearest surface, which every measure below relies on.
        hits.Sort();
        return hits;
    }

    private static double? Span(CadMeshData mesh, CadVector3 center, CadVector3 direction)
    {
        // Casting both ways from a point inside a cavity and adding the nearest hits gives the
        // wall-to-wall width, e.g. 6.5 behind plus 6.5 ahead reads 13.
        var behind = Cast(mesh, center, new CadVector3(-direction.X, -direction.Y, -direction.Z));
        var ahead = Cast(mesh, center, direction);
        // A miss on either side means the centre is not enclosed, so there is no span to report.
        return behind.Count == 0 || ahead.Count == 0 ? null : behind[0] + ahead[0];
    }

    /// <summary>The split clamp's bore: the X span through the pipe's axis (<c>face_span</c>).</summary>
    public static double? ClampHole(HeadphoneStandModel model, CadMeshData body)
    {
        ArgumentNullException.ThrowIfNull(model);
        var clamp = model.Clamp;
        // The bore is sampled halfway between ZN1 and ZLi.
        return clamp is null ? null : Span(
            body,
            new CadVector3(0, clamp.Ys, (clamp.ZN1 + clamp.ZLi) / 2.0),
            new CadVector3(1, 0, 0));
    }

    /// <summary>
    /// The clamp's cut where it crosses the nut seat: the span between the two flats at the middle of
    /// the nut's height, measured along <c>y</c> (<c>face_flats_mm</c>).
    /// </summary>
    public static double? NutSeatFlats(HeadphoneStandModel model, CadMeshData body)
    {
        ArgumentNullException.ThrowIfNull(model);
        var clamp = model.Clamp;
        return clamp is null ? null : Span(
            body,
            new CadVector3(0, clamp.Ys, (clamp.ZN0 + clamp.ZN1) / 2.0),
            new CadVector3(0, 1, 0));
    }

    /// <summary>
    /// The padded clamp's two readings (<c>measure_pad_recess</c>): the X span through its bore and the
    /// distance from the pad's bottom up to the first surface above it, each measured off the pad's own mesh.
    /// </summary>
    public static (double? Span, double? Depth) PadRecess(HeadphoneStandModel model, CadMeshData pad)
    {
        ArgumentNullException.ThrowIfNull(model);
        var clamp = model.Clamp;
        if (clamp is null)
        {
            return (null, null);
        }

        var span = Span(
            pad,
            new CadVector3(0, clamp.Ys, clamp.PadBottom + clamp.Hr / 2.0),
            new CadVector3(1, 0, 0));
        // The ray starts 5 below the pad's bottom so it first meets the pad's underside;
        // subtracting those 5 measures from the bottom itself, e.g. a first hit at 8 gives a depth
        // of 3.
        var belowRock = Cast(
            pad,
            new CadVector3(0, clamp.Ys, clamp.PadBottom - 5.0),
            new CadVector3(0, 0, 1));
        var depth = belowRock.Count == 0 ? (double?)null : belowRock[0] - 5.0;
        return (span, depth);
    }

    /// <summary>
    /// The lip opening (<c>measure_opening</c>): the Y span at half the lip part's X extent below the
    /// lip's top, but never lower than just above the hook's base.
    /// </summary>
    public static double? Opening(HeadphoneStandModel model, CadMeshData body)
    {
        ArgumentNullException.ThrowIfNull(model);
        // First throws when no part is flagged Lip, and Max and Min throw when its outline is
        // empty.
        var roads = model.Parts.First(p => p.Lip).Outer;
        var roadSpread = roads.Max(q => q.X) - roads.Min(q => q.X);
        return Span(
            body,
            new CadVector3(0, model.Ys0, Math.Max(model.Zs + 0.2, model.LipTop - roadSpread / 2.0 - 0.1)),
            new CadVector3(0, 1, 0));
    }

    /// <summary>
    /// The cradle's sag (<c>measure_saddle_sag</c>): how much deeper a −z ray from above meets the
    /// surface at the saddle's middle than at its chord's edge.
    /// </summary>
    public static double? SaddleSag(HeadphoneStandModel model, CadMeshData body)
    {
        ArgumentNullException.ThrowIfNull(model);
        var saddle = model.Saddle;
        if (saddle is null)
        {
            return null;
        }

        var down = new CadVector3(0, 0, -1);
        // Starting at z 1000 assumes the whole mesh lies below that height, so the first hit is
        // the top surface.
        var across = Cast(body, new CadVector3(0, model.Ys0, 1000), down);
        var outside = Cast(body, new CadVector3(saddle.Chord / 2.0, model.Ys0, 1000), down);
        // Both distances start at the same height, so the difference is the depth by which the
        // middle sits lower, e.g. 995 minus 992 gives 3.
        return across.Count == 0 || outside.Count == 0 ? null : across[0] - outside[0];
    }

    /// <summary>
    /// A wall mount hole, the first for <paramref name="index"/> 0 and the second otherwise: the X span
    /// through it and the <c>z</c> coordinate of its middle (<c>measure_wall_hole</c>).
    /// </summary>
    public static (double? Width, double? Center) WallHole(HeadphoneStandModel model, CadMeshData body, int index)
    {
        ArgumentNullException.ThrowIfNull(model);
        var wall = model.Wall;
        if (wall is null)
        {
            return (null, null);
        }

        // Any index other than 0 reads the second hole; there is no range check.
        var z1 = index == 0 ? wall.Z1 : wall.Z2;
        var yWall = -wall.Tp / 2.0;
        var span = Span(body, new CadVector3(0, yWall, z1), new CadVector3(1, 0, 0));
        var above = Cast(body, new CadVector3(0, yWall, z1), new CadVector3(0, 0, 1));
        var below = Cast(body, new CadVector3(0, yWall, z1), new CadVector3(0, 0, -1));
        // Halving the difference of the upward and downward hits moves z1 to the hole's midpoint,
        // e.g. 4 above and 2 below puts the centre 1 above z1.
        var center = above.Count == 0 || below.Count == 0 ? (double?)null : z1 + (above[0] - below[0]) / 2.0;
        return (span, center);
    }
}
