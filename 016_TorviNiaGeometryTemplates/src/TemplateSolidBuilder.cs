/*
 * Builds two triangle meshes shaped around the Z axis: a ribbed boss and an elliptical jar with a
 * lip. Each method lays out one ring of points per profile layer and stitches each ring to the
 * next with two triangles per segment. Every vertex starts with a zero normal, so the result goes
 * through CadMeshNormalBuilder.Rebuild with a 30 degree crease angle. The boss profile wraps from
 * its last layer back to its first, while the jar ends at rings collapsed onto the axis.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates;

/// <summary>Builds closed reusable shapes for first-party templates.</summary>
internal static class TemplateSolidBuilder
{
    private const int CircleSegments = 64;

    internal static CadMeshData RibbedBoss(double outer, double hole, double height, int ribs)
    {
        // Footprint radius at an angle: the base circle, widened by each rib within 90 degrees of
        // its direction. A rib is a strip of half-width 0.6 ending at outer*0.82, so the distance
        // is the nearer of the end and the side. For outer=10 and delta=0 this is min(8.2,
        // huge)=8.2.
        double Radius(double angle)
        {
            double result = outer / 2;
            for (int i = 0; i < ribs; i++)
            {
                double delta = angle - Math.Tau * i / ribs;
                double c = Math.Cos(delta);
                if (c <= 0) continue;
                double contour = Math.Min(outer * 0.82 / c, 0.6 / Math.Max(1e-15, Math.Abs(Math.Sin(delta))));
                result = Math.Max(result, contour);
            }
            // Snapping near-base values to exactly outer/2 makes these points equal the collar
            // ring, so the triangles between them are dropped later.
            return Math.Abs(result - outer / 2) < 1e-10 ? outer / 2 : result;
        }
        List<double> angles = Enumerable.Range(0, CircleSegments).Select(i => Math.Tau * i / CircleSegments).ToList();
        // Extra angles at each rib's centre, its outer corners and where its sides meet the circle
        // keep the rib outline exact; outer must be at least 1.2 for Asin to be defined.
        for (int i = 0; i < ribs; i++)
        {
            double center = Math.Tau * i / ribs;
            foreach (double offset in new[]
            {
                -Math.Asin(0.6 / (outer / 2)),
                -Math.Atan2(0.6, outer * 0.82),
                0,
                Math.Atan2(0.6, outer * 0.82),
                Math.Asin(0.6 / (outer / 2))
            })
                angles.Add((center + offset + Math.Tau) % Math.Tau);
        }
        // Rounding merges angles that coincide, such as a rib centre on a base sample, before
        // sorting them into one ordered ring.
        double[] loop = angles.DistinctBy(a => Math.Round(a, 10)).Order().ToArray();
        var layers = new List<CadVector3[]>();
        // Each pair is (z, kind): kind 0 is the ribbed footprint, 1 the round collar and 2 the
        // bore.
        foreach (var layer in new[] { (0.0, 0), (height * 0.65, 0), (height * 0.65, 1), (height, 1), (height, 2), (0.0, 2) })
            layers.Add(loop.Select(a =>
            {
                double r = layer.Item2 == 0 ? Radius(a) : layer.Item2 == 1 ? outer / 2 : hole / 2;
                return new CadVector3(r * Math.Cos(a), r * Math.Sin(a), layer.Item1);
            }).ToArray());
        var vertices = layers.SelectMany(l => l).Select(p => new CadMeshVertex(p, CadVector3.Zero, default)).ToArray();
        var indices = new List<int>();
        int n = loop.Length;
        for (int layer = 0; layer < layers.Count; layer++)
        for (int i = 0; i < n; i++)
        {
            int o0 = layer * n + i;
            int o1 = layer * n + (i + 1) % n;
            // The modulo joins the last layer, the bore bottom, back to the first, closing the
            // bottom face.
            int n1 = (layer + 1) % layers.Count * n + (i + 1) % n;
            int n0 = (layer + 1) % layers.Count * n + i;
            // Triangles are skipped where neighbouring rings share a point.
            if (vertices[o1].Position != vertices[n1].Position) indices.AddRange([o0, o1, n1]);
            if (vertices[o0].Position != vertices[n0].Position) indices.AddRange([o0, n1, n0]);
        }
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(vertices, indices.ToArray()), creaseAngleDegrees: 30);
    }

    internal static CadMeshData Jar(double x, double y, double height, double wall, double bottom, double rimHeight, double rimThickness)
    {
        var layers = new (double X, double Y, double Z)[]
        {
            (0, 0, 0),
            (x / 2, y / 2, 0),
            (x / 2, y / 2, height),
            (x / 2 + rimThickness, y / 2 + rimThickness, height),
            (x / 2 + rimThickness, y / 2 + rimThickness, height + rimHeight),
            (x / 2 - wall, y / 2 - wall, height + rimHeight),
            (x / 2 - wall, y / 2 - wall, bottom),
            (0, 0, bottom),
        };
        var vertices = new List<CadMeshVertex>();
        foreach (var layer in layers)
        for (int i = 0; i < CircleSegments; i++)
        {
            double angle = Math.Tau * i / CircleSegments;
            vertices.Add(new(new(layer.X * Math.Cos(angle), layer.Y * Math.Sin(angle), layer.Z), CadVector3.Zero, default));
        }
        var indices = new List<int>();
        // Layer 0 and the last ring are single points, so one triangle of each pair there would be
        // degenerate and is left out, leaving triangle fans at the ends.
        for (int layer = 0; layer < layers.Length - 1; layer++)
        for (int i = 0; i < CircleSegments; i++)
        {
            int a = layer * CircleSegments + i;
            int b = layer * CircleSegments + (i + 1) % CircleSegments;
            int c = b + CircleSegments;
            int d = a + CircleSegments;
            if (layer != 0) indices.AddRange([a, b, c]);
            if (layer != layers.Length - 2) indices.AddRange([a, c, d]);
        }
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(vertices.ToArray(), indices.ToArray()), creaseAngleDegrees: 30);
    }
}
