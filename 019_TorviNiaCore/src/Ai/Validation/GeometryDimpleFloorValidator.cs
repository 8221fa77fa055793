/*
 * Checks that a convex polygonal hole opening in a mesh ends in one flat floor below the top
 * surface, that the floor covers the opening exactly, and that nothing hangs above that floor
 * inside the opening's column. Validate first checks the inputs and the mesh, then shifts X and Y
 * to the opening centroid and clips every nearby triangle to the opening with Clip, keeping each
 * piece as a Facet. The highest top of any upward-facing piece becomes the floor. The facets are
 * then tested for obstruction, floor-level coverage and pairwise overlap. Results are "pass",
 * "fail" or "unknown" with a code, and every result carries the counters gathered so far.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Ai.Validation;

/// <summary>
/// Proves a rectangular blind drilled opening has one completely filled,
/// obstruction-free parallel floor.  A floor proven at exactly the opening
/// length is a capped through hole; a missing projection remains a defect.
/// </summary>
public static class GeometryDimpleFloorValidator
{
    /// <summary>
    /// Smallest depth or clearance treated as measurable; its square, 1e-12, is the smallest usable
    /// opening area.
    /// </summary>
    private const double Resolution = 0.000001;
    private const int MaximumPolygonVertices = 256;
    private const int MaximumMeshTriangles = 250_000;
    private const int MaximumFloorPieces = 2_048;
    private const long MaximumClipOperations = 2_000_000L;
    private const long MaximumPairComparisons = 100_000L;

    /// <summary>
    /// The checks run cheapest first, and any later check may assume the ones before it held.
    /// </summary>
    public static GeometryDimpleFloorResult Validate(
        CadMeshData mesh,
        SectionContour opening,
        double surface,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(opening);
        token.ThrowIfCancellationRequested();
        // These locals are captured by the Result closure, so an early return reports whatever was
        // counted up to that point.
        int inspected = 0, floorCount = 0;
        long clipOperations = 0, projectionComparisons = 0;
        double openingArea = 0;
        double coveredArea = 0;
        double? floor = null;

        // Depth is reported as surface minus floor, and only once a floor has been found.
        GeometryDimpleFloorResult Result(string status, string? error) => new(
            status,
            error,
            floor,
            floor.HasValue ? surface - floor.Value : null,
            inspected,
            floorCount,
            openingArea,
            coveredArea)
        {
            ClipOperations = clipOperations,
            ProjectionComparisons = projectionComparisons
        };

        if (!double.IsFinite(surface) || !opening.IsHole
            || opening.Circle is null || opening.Circle.FlatOffset.HasValue
            || opening.Polygon is not { Length: >= 8 and <= MaximumPolygonVertices })
        {
            return Result("unknown", "DIMPLE_OPENING_POLYGON_REQUIRED");
        }

        try
        {
            // Both mesh checks signal bad topology with InvalidDataException; the triangle budget
            // is tested in between, so the export check never sees an oversized mesh.
            mesh.Validate(token);
            // For example, 750,003 indices give 250,001 triangles, which is over budget.
            if (mesh.TriangleIndices.Length / 3
                > MaximumMeshTriangles)
                return Result("unknown", "DIMPLE_FLOOR_MEASUREMENT_BUDGET");
            Exporting.StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            return Result("unknown", "DIMPLE_SOLID_TOPOLOGY_UNPROVEN");
        }

        var raw = opening.Polygon!;
        if (raw.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
            return Result("unknown", "DIMPLE_OPENING_POLYGON_REQUIRED");
        // Express the opening and the mesh relative to the opening centroid
        // so that clipping keeps its precision far from the workpiece origin.
        var origin = new CadVector2(raw.Average(p => p.X), raw.Average(p => p.Y));
        CadVector2 Local(CadVector2 p) => new(p.X - origin.X, p.Y - origin.Y);
        var outer = raw.Select(Local).ToArray();
        // Signed area is negative for a clockwise outline, and the outline is then reversed. Clip,
        // OnBoundary and the convexity test all rely on counter-clockwise order.
        double area = Area(outer);
        openingArea = double.Abs(area);
        if (!double.IsFinite(openingArea) || openingArea <= Resolution * Resolution)
            return Result("unknown", "DIMPLE_OPENING_RESOLUTION_INSUFFICIENT");
        if (area < 0) Array.Reverse(outer);
        // Area tolerance scales with the opening but never falls below 1e-11; an area of 4 gives
        // 4e-11.
        double areaRoundoff = Math.Max(1, openingArea) * 1e-11;
        double coordinateScale = Math.Max(1, Math.Max(
            Math.Abs(surface),
            outer.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y)))));
        // Coordinates around 1000 give 1e-9. Any scale of 1e5 or more reaches 1e-7 and is rejected
        // just below.
        double geometryEpsilon = coordinateScale * 1e-12;
        if (geometryEpsilon >= 1e-7
            || double.Abs(opening.Area - openingArea) > areaRoundoff)
            return Result("unknown", "DIMPLE_OPENING_RESOLUTION_INSUFFICIENT");
        // Z was never shifted, so maxZ compares directly with surface.
        double maxZ = mesh.Vertices.Max(vertex => vertex.Position.Z);
        // The highest mesh vertex must coincide with the requested surface.
        if (double.Abs(maxZ - surface) > geometryEpsilon)
            return Result("unknown", "DIMPLE_TARGET_SURFACE_MISMATCH");
        // Every edge must be longer than 1e-6, since its squared length must exceed 1e-12. Every
        // vertex must also lie on or left of each edge within the area tolerance, which proves the
        // opening is convex and counter-clockwise.
        for (int i = 0; i < outer.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var a = outer[i];
            var b = outer[(i + 1) % outer.Length];
            if (DistanceSquared(a, b) <= 1e-12
                || outer.Any(p => Cross(a, b, p) < -areaRoundoff))
                return Result("unknown", "DIMPLE_CONVEX_OPENING_REQUIRED");
        }

        var openingBounds = Bounds(outer);
        var facets = new List<Facet>();
        try
        {
            for (int t = 0; t < mesh.TriangleIndices.Length; t += 3)
            {
                token.ThrowIfCancellationRequested();
                inspected++;
                var triangle = Enumerable.Range(0, 3)
                    .Select(j => mesh.Vertices[mesh.TriangleIndices[t + j]].Position)
                    .Select(p => new CadVector3(p.X - origin.X, p.Y - origin.Y, p.Z))
                    .ToArray();
                // This is only a broad-phase convenience; exact
                // Sutherland--Hodgman clipping remains the sole predicate
                // for containment, coverage, and obstruction.
                if (!Intersects(openingBounds, Bounds(triangle.Select(p => new CadVector2(p.X, p.Y)).ToArray())))
                    continue;
                // The clipped piece keeps Z interpolated along the triangle's edges, so its Z
                // range is the part of the triangle inside the column.
                var piece = Clip(triangle, outer, ref clipOperations, token);
                if (piece.Length < 3) continue;
                var projection = piece.Select(p => new CadVector2(p.X, p.Y)).ToArray();
                double projected = Area(projection);
                // Pieces with exactly zero projected area, such as walls seen edge-on, are dropped
                // before any later test.
                if (projected == 0) continue;
                // A slice along the hole edge has no real area and belongs to
                // the opening boundary, so it is skipped.
                if (double.Abs(projected) <= areaRoundoff && OnBoundary(projection, outer, geometryEpsilon))
                    continue;
                double minimum = piece.Min(p => p.Z);
                double maximum = piece.Max(p => p.Z);
                facets.Add(new Facet(projection, projected, minimum, maximum));
                // Only upward-facing pieces, whose projection is counter-clockwise and so has
                // positive area, can raise the floor. Downward-facing pieces stay in facets for
                // the obstruction test.
                if (projected > 0)
                    floor = floor.HasValue ? Math.Max(floor.Value, maximum) : maximum;
            }

            if (floor is null)
                return Result("fail", "DIMPLE_FLOOR_NOT_FOUND");
            if (floor.Value >= surface - geometryEpsilon)
                return Result("fail", "DIMPLE_OPENING_CAPPED");
            // The floor is below the surface, but by less than Resolution.
            if (surface - floor.Value < Resolution)
                return Result("unknown", "DIMPLE_FLOOR_RESOLUTION_INSUFFICIENT");

            var relevant = new List<Facet>();
            foreach (var piece in facets)
            {
                token.ThrowIfCancellationRequested();
                // Obstruction is intentionally checked against every high
                // facet, including duplicate or overlapping triangles that
                // otherwise would not affect coverage.
                if (piece.Maximum > floor.Value + geometryEpsilon)
                    return Result("fail", "DIMPLE_COLUMN_OBSTRUCTED");
                if (piece.SignedArea <= 0) continue;
                // A piece whose lowest point is within epsilon of the floor lies flat at floor
                // height and counts toward coverage.
                double clearance = floor.Value - piece.Minimum;
                if (clearance <= geometryEpsilon)
                {
                    if (double.Abs(piece.SignedArea) <= areaRoundoff
                        && OnBoundary(piece.Polygon, outer, geometryEpsilon))
                        continue;
                    relevant.Add(piece);
                    coveredArea += piece.SignedArea;
                    continue;
                }
                // A piece that reaches the floor but drops below it by less than Resolution cannot
                // be told apart from the floor. Steeper pieces are left to the area check.
                if (floor.Value - piece.Maximum <= geometryEpsilon
                    && clearance < Resolution)
                    return Result("unknown", "DIMPLE_FLOOR_RESOLUTION_INSUFFICIENT");
            }
            floorCount = relevant.Count;
            if (floorCount > MaximumFloorPieces)
                return Result("unknown", "DIMPLE_FLOOR_MEASUREMENT_BUDGET");
            // Sorting by MinX lets the inner loop stop early, because every later piece starts at
            // or right of ordered[j].
            var ordered = relevant.OrderBy(piece => piece.Bounds.MinX).ToArray();
            for (int i = 0; i < ordered.Length; i++)
                for (int j = i + 1; j < ordered.Length; j++)
                {
                    token.ThrowIfCancellationRequested();
                    if (ordered[j].Bounds.MinX >= ordered[i].Bounds.MaxX) break;
                    if (!Intersects(ordered[i].Bounds, ordered[j].Bounds)) continue;
                    if (++projectionComparisons > MaximumPairComparisons)
                        return Result("unknown", "DIMPLE_FLOOR_MEASUREMENT_BUDGET");
                    // One floor piece is clipped against another. This works because positive-area
                    // pieces are convex and counter-clockwise, like any clip boundary.
                    var intersection = Clip(
                        ordered[i].Polygon.Select(p => new CadVector3(p.X, p.Y, 0)).ToArray(),
                        ordered[j].Polygon,
                        ref clipOperations,
                        token);
                    var intersectionProjection = intersection
                        .Select(p => new CadVector2(p.X, p.Y)).ToArray();
                    if (double.Abs(Area(intersectionProjection)) > areaRoundoff)
                        return Result("unknown", "DIMPLE_FLOOR_OVERLAPPING_PROJECTION");
                }
            // No overlaps were found, so summed piece areas equal the opening area only when the
            // floor leaves no gap.
            if (double.Abs(coveredArea - openingArea) > areaRoundoff)
                return Result("fail", "DIMPLE_FLOOR_NOT_COMPLETE_PLANE");
            // This can still be reached when the opening area is itself within the area tolerance
            // of zero.
            if (relevant.Count == 0)
                return Result("fail", "DIMPLE_FLOOR_NOT_FOUND");
            return Result("pass", null);
        }
        catch (MeasurementBudgetException)
        {
            return Result("unknown", "DIMPLE_FLOOR_MEASUREMENT_BUDGET");
        }
    }

    /// <summary>
    /// Clips a polygon against each directed edge of a convex counter-clockwise boundary, keeping
    /// points on or left of the edge. Clipping stops early once nothing remains.
    /// </summary>
    private static CadVector3[] Clip(
        CadVector3[] input,
        CadVector2[] boundary,
        ref long operations,
        CancellationToken token)
    {
        // In a counter-clockwise convex hull every point lies on or to the
        // left of each directed edge.  Ordinary signed-distance clipping then
        // retains the hull, including every vertex on the blind-opening border.
        var clipped = input;
        for (int i = 0; i < boundary.Length && clipped.Length > 0; i++)
        {
            token.ThrowIfCancellationRequested();
            var output = new List<CadVector3>(clipped.Length + 1);
            var a = boundary[i];
            var b = boundary[(i + 1) % boundary.Length];
            var previous = clipped[^1];
            double previousDistance = Cross(a, b, new(previous.X, previous.Y));
            foreach (var current in clipped)
            {
                // The operations count is passed by ref, so it accumulates across every Clip call
                // in one validation.
                if (++operations > MaximumClipOperations) throw new MeasurementBudgetException();
                double distance = Cross(a, b, new(current.X, current.Y));
                if ((distance >= 0) != (previousDistance >= 0))
                {
                    // Only a sign change needs a new vertex.
                    double s = previousDistance / (previousDistance - distance);
                    output.Add(new CadVector3(
                        previous.X + s * (current.X - previous.X),
                        previous.Y + s * (current.Y - previous.Y),
                        previous.Z + s * (current.Z - previous.Z)));
                }
                if (distance >= 0) output.Add(current);
                previous = current;
                previousDistance = distance;
            }
            clipped = output.ToArray();
        }
        return clipped;
    }

    /// <summary>
    /// Cross divided by edge length is the distance from the edge's line. This returns true when
    /// every point lies within epsilon of the same boundary edge's line.
    /// </summary>
    private static bool OnBoundary(CadVector2[] points, CadVector2[] boundary, double epsilon)
    {
        return Enumerable.Range(0, boundary.Length).Any(i =>
            points.All(p => double.Abs(Cross(boundary[i], boundary[(i + 1) % boundary.Length], p))
                            <= epsilon * Math.Sqrt(DistanceSquared(
                                boundary[i], boundary[(i + 1) % boundary.Length]))));
    }

    /// <summary>
    /// Fan triangulation from the first point. For the square (0,0),(1,0),(1,1),(0,1) the two
    /// crosses are 1 and 1, giving an area of 1; a clockwise order gives a negative area.
    /// </summary>
    private static double Area(CadVector2[] points)
    {
        if (points.Length < 3) return 0;
        double area = 0;
        for (int i = 1; i + 1 < points.Length; i++)
            area += Cross(points[0], points[i], points[i + 1]);
        return area / 2;
    }

    /// <summary>
    /// Positive when p lies left of the direction from a to b; equals twice the signed triangle
    /// area.
    /// </summary>
    private static double Cross(CadVector2 a, CadVector2 b, CadVector2 p)
        => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    private static double DistanceSquared(CadVector2 a, CadVector2 b)
        => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    private sealed record Facet(
        CadVector2[] Polygon,
        double SignedArea,
        double Minimum,
        double Maximum)
    {
        /// <summary>
        /// Computed once when the record is built and used for the sweep and the overlap broad
        /// phase.
        /// </summary>
        internal Rectangle Bounds { get; } = GeometryDimpleFloorValidator.Bounds(Polygon);
    }

    private sealed record Rectangle(double MinX, double MinY, double MaxX, double MaxY);
    private sealed class MeasurementBudgetException : Exception;

    private static Rectangle Bounds(CadVector2[] points)
        => new(points.Min(p => p.X), points.Min(p => p.Y),
            points.Max(p => p.X), points.Max(p => p.Y));

    /// <summary>
    /// The inequalities are strict, so boxes that only share an edge or a corner do not count as
    /// intersecting.
    /// </summary>
    private static bool Intersects(Rectangle a, Rectangle b)
        => a.MaxX > b.MinX && a.MinX < b.MaxX && a.MaxY > b.MinY && a.MinY < b.MaxY;
}
