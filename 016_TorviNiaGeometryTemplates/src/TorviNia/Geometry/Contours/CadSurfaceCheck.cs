/*
 * Cleans, offsets and validates 2D contours in millimeters, throwing InvalidDataException instead
 * of repairing bad input. NormalizeAndValidate range-checks points, drops near-duplicates and a
 * closing duplicate, rejects degenerate rings and enforces budgets. Offset scales the points onto
 * Clipper's integer grid, inflates them, scales back and normalizes again. The single-ring
 * validator rejects short edges, fold-backs and touching non-adjacent edges, then applies the same
 * normalization. Its offset wrapper requires that the result stays one ring.
 */
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core;

namespace TorviNia.Geometry.Contours;

public static class CadContourOperations {
  /// <summary>
  /// One millimeter is 100,000 grid units, so 1.5 mm becomes 150,000.
  /// </summary>
  private const double UnitsPerMillimeter = 100_000;

  public static IReadOnlyList<Vector2[]> NormalizeAndValidate(IReadOnlyList<Vector2[]> contours, CadContourLimits? limits = null, CancellationToken cancellationToken = default) {
    ArgumentNullException.ThrowIfNull(contours);
    // When limits is null, a built-in default set is used; Offset and the single-ring validator
    // always rely on it.
    limits ??= new CadContourLimits(4096, 250_000, 10_000, 0.01, 0.001);
    if (contours.Count == 0 || contours.Count > limits.MaximumContours) throw new InvalidDataException("轮廓数量为空或超过安全上限。");
    var normalized = new List<Vector2[]>(contours.Count);
    var totalPoints = 0;
    foreach (var source in contours) {
      cancellationToken.ThrowIfCancellationRequested();
      ArgumentNullException.ThrowIfNull(source);
      var points = new List<Vector2>(source.Length);
      foreach (var point in source) {
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || Math.Abs(point.X) > limits.MaximumCoordinate || Math.Abs(point.Y) > limits.MaximumCoordinate) throw new InvalidDataException("轮廓包含无效或越界坐标。");
        // A point is kept only if it is at least MinimumEdgeLength from the last kept point, so a
        // run of near-duplicates collapses to its first point.
        if (points.Count == 0 || Vector2.Distance(points[^1], point) >= limits.MinimumEdgeLength) points.Add(point);
      }

      // A ring that is given closed loses its last point, so contours are stored open with an
      // implied closing edge.
      if (points.Count > 1 && Vector2.Distance(points[0], points[^1]) < limits.MinimumEdgeLength) points.RemoveAt(points.Count - 1);
      // The area is taken as an absolute value, so either winding passes.
      if (points.Count < 3 || Math.Abs(SignedArea(points)) < limits.MinimumArea) throw new InvalidDataException("轮廓已经退化或面积过小。");
      totalPoints += points.Count;
      if (totalPoints > limits.MaximumPoints) throw new InvalidDataException("轮廓总点数超过安全上限。");
      normalized.Add(points.ToArray());
    }

    return normalized;
  }

  public static IReadOnlyList<Vector2[]> Offset(IReadOnlyList<Vector2[]> contours, double distance, JoinType joinType = JoinType.Round, CancellationToken cancellationToken = default) {
    if (!double.IsFinite(distance) || Math.Abs(distance) > 1000) throw new ArgumentOutOfRangeException(nameof(distance));
    var normalized = NormalizeAndValidate(contours, cancellationToken: cancellationToken);
    var paths = new Paths64(normalized.Count);
    // Each coordinate is scaled and rounded to the nearest grid unit; checked makes any value that
    // does not fit a long throw OverflowException.
    foreach (var contour in normalized) paths.Add(new Path64(contour.Select(point => checked(new Point64((long)Math.Round(point.X * UnitsPerMillimeter), (long)Math.Round(point.Y * UnitsPerMillimeter))))));
    // The distance is scaled the same way, so 0.5 mm becomes 50,000 units. EndType.Polygon treats
    // the paths as closed; 2 is the miter limit and 0 the arc tolerance.
    var offset = Clipper.InflatePaths(paths, distance * UnitsPerMillimeter, joinType, EndType.Polygon, 2, 0);
    // Shrinking can consume the whole shape: shrinking a 1 mm square by 0.6 mm per side leaves
    // nothing.
    if (offset.Count == 0) throw new InvalidDataException("轮廓偏移后完全坍缩。");
    // The contour count may differ from the input's, and the output must pass the same budgets.
    return NormalizeAndValidate(offset.Select(path => path.Select(point => new Vector2((float)(point.X / UnitsPerMillimeter), (float)(point.Y / UnitsPerMillimeter))).ToArray()).ToArray(), cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Shoelace sum with wrap-around to the first point, positive for counter-clockwise order in y-up
  /// axes. The square (0,0),(1,0),(1,1),(0,1) sums to 2 and returns 1.
  /// </summary>
  public static double SignedArea(IReadOnlyList<Vector2> contour) {
    double area = 0;
    for (var index = 0; index < contour.Count; index++) {
      var point = contour[index];
      var next = contour[(index + 1) % contour.Count];
      area += point.X * next.Y - next.X * point.Y;
    }

    return area / 2;
  }
}

public static class CadTemplateContourValidator {
  public const int Version = 1;
  public const int MaximumPoints = 2048;
  public const double MinimumEdgeLength = 0.001;

  public static Vector2[] ValidateSingleOuterContour(IReadOnlyList<Vector2> source, CancellationToken cancellationToken = default) {
    ArgumentNullException.ThrowIfNull(source);
    cancellationToken.ThrowIfCancellationRequested();
    var count = source.Count;
    // Only an exactly equal closing point is dropped; a near-equal one stays and then fails the
    // short-edge test.
    if (count > 1 && source[0] == source[^1]) count--;
    if (count is < 3 or > MaximumPoints) throw new InvalidDataException("TEMPLATE_CONTOUR_BUDGET：单外环需要3至2048个顶点。");
    var points = new Vector2[count];
    for (var index = 0; index < count; index++) {
      cancellationToken.ThrowIfCancellationRequested();
      var point = source[index];
      if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || Math.Abs(point.X) > 10_000 || Math.Abs(point.Y) > 10_000) throw new InvalidDataException("TEMPLATE_CONTOUR_COORDINATE：轮廓包含非有限或越界坐标。");
      points[index] = point;
    }

    for (var index = 0; index < count; index++) {
      cancellationToken.ThrowIfCancellationRequested();
      var a = points[index]; var b = points[(index + 1) % count]; var previous = points[(index + count - 1) % count];
      if (Vector2.Distance(a, b) < MinimumEdgeLength) throw new InvalidDataException("TEMPLATE_CONTOUR_SHORT_EDGE：存在小于0.001mm的边，需明确修整后重试。");
      // A zero cross product with a positive dot product means the path doubles back at a. With
      // previous (0,0), a (1,0) and b (0.5,0) this throws; b (2,0) gives a dot product of -1 and
      // passes.
      if (Cross(previous, a, b) == 0 && Vector2.Dot(previous - a, b - a) > 0) throw new InvalidDataException("TEMPLATE_CONTOUR_SELF_INTERSECTION：轮廓存在折返重叠。");
      // Each later edge is tested once, skipping the edges that share a vertex with this one: the
      // next edge and, for edge 0, the closing edge.
      for (var other = index + 1; other < count; other++) {
        if (((other) & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
        if (other == index + 1 || (index == 0 && other == count - 1)) continue;
        if (Intersects(a, b, points[other], points[(other + 1) % count])) throw new InvalidDataException("TEMPLATE_CONTOUR_SELF_INTERSECTION：轮廓自交或非相邻边触碰，不能自动清理后输出。");
      }
    }

    // Passing these checks does not guarantee acceptance: the default-limit normalization can
    // still reject the ring for small area or budget.
    return CadContourOperations.NormalizeAndValidate(new[] { points }, cancellationToken: cancellationToken)[0];
  }

  public static Vector2[] OffsetSingleOuterContour(IReadOnlyList<Vector2> source, double distance, CancellationToken cancellationToken = default) {
    var result = CadContourOperations.Offset(new[] { ValidateSingleOuterContour(source, cancellationToken) }, distance, cancellationToken: cancellationToken);
    // Shrinking a dumbbell outline until its neck vanishes yields two contours and throws here.
    if (result.Count != 1) throw new InvalidDataException("TEMPLATE_CONTOUR_TOPOLOGY_CHANGED：偏移产生多个轮廓，超出单外环支持域。");
    return ValidateSingleOuterContour(result[0], cancellationToken);
  }

  private static double Cross(Vector2 a, Vector2 b, Vector2 c) =>
    ((double)b.X - a.X) * ((double)c.Y - a.Y) - ((double)b.Y - a.Y) * ((double)c.X - a.X);

  /// <summary>
  /// This bounding-box test means "on segment" only when p is already known to be collinear with
  /// ab.
  /// </summary>
  private static bool OnSegment(Vector2 a, Vector2 b, Vector2 p) =>
    p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) &&
    p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);

  /// <summary>
  /// An endpoint lying on the other segment counts as an intersection; otherwise each segment must
  /// strictly straddle the other's line. For a(0,0), b(2,2), c(0,2), d(2,0) the orientations are 4,
  /// -4, -4 and 4, so the result is true.
  /// </summary>
  private static bool Intersects(Vector2 a, Vector2 b, Vector2 c, Vector2 d) {
    var o1 = Cross(a, b, c); var o2 = Cross(a, b, d); var o3 = Cross(c, d, a); var o4 = Cross(c, d, b);
    if (o1 == 0 && OnSegment(a, b, c) || o2 == 0 && OnSegment(a, b, d) || o3 == 0 && OnSegment(c, d, a) || o4 == 0 && OnSegment(c, d, b)) return true;
    return ((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) && ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0));
  }
}
