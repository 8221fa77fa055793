/*
 * Planar helpers over Clipper2 integer paths, converting coordinates through Q and U. They build
 * arc polylines, rectangles and horizontal bands, and they snap and merge regions, cut them along
 * a line, and take a first area moment.
 */
namespace TorviNia.Geometry.Templates.Bookmark;

using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;

using static TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar;

public static class BookmarkPlanar {
  public const double CurveTol = 0.02;
  public const double ArcTol = 0.01;
  public const double NumEps = 1e-7;
  public const double AreaEps = 1e-6;
  public const double RadiusSlack = 1e-9;
  private const double Far = 10_000;

  public static IReadOnlyList<(double X, double Y)> Arc(
    double cx, double cy, double radius, double a0, double a1) {
    // A radius at or below RadiusSlack, or NaN, collapses to the centre point.
    if (!(radius > RadiusSlack)) return [(cx, cy)];
    // The angle step keeps each chord within CurveTol of the arc. For r=1 the step is about 0.40,
    // so a quarter turn needs 4 segments and gives 5 points; at least 3 segments are always used.
    var step = 2 * Math.Acos(Math.Max(0, 1 - CurveTol / radius));
    var n = Math.Max(3, (int)Math.Ceiling(Math.Abs(a1 - a0) / step));
    var output = new (double, double)[n + 1];
    for (var i = 0; i <= n; i++) {
      var a = a0 + (a1 - a0) * i / n;
      output[i] = (cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
    }
    return output;
  }

  public static Paths64 Rect(double x0, double x1, double y0, double y1) {
    long qx0 = Q(x0), qx1 = Q(x1), qy0 = Q(y0), qy1 = Q(y1);
    // Returns nothing if quantizing leaves no positive width or height.
    if (qx1 <= qx0 || qy1 <= qy0) return [];
    return [[new(qx0, qy0), new(qx1, qy0), new(qx1, qy1), new(qx0, qy1)]];
  }

  public static Paths64 Band(Paths64 region, double y0, double y1) {
    ArgumentNullException.ThrowIfNull(region);
    // An infinite edge is clamped to ±Far, so the band also clips x to ±10,000.
    var lo = double.IsNegativeInfinity(y0) ? -Far : y0;
    var hi = double.IsPositiveInfinity(y1) ? Far : y1;
    if (!(hi > lo)) return [];
    return Intersect(region, Rect(-Far, Far, lo, hi));
  }

  public static Paths64 Clean(Paths64 region) {
    // Snaps each coordinate to 5 decimals through JsRound, then quantizes it again. It drops
    // repeated and closing-duplicate points and paths with fewer than 3 points, then merges the
    // rest with a NonZero union.
    static double R5(double v) => NapkinRingPlanar.JsRound(v * 1e5) / 1e5;
    ArgumentNullException.ThrowIfNull(region);
    var drafts = new Paths64(region.Count);
    foreach (var item in region) {
      var path = new Path64(item.Count);
      foreach (var p in item) {
        var q = new Point64(Q(R5(U(p.X))), Q(R5(U(p.Y))));
        if (path.Count == 0 || path[^1] != q) path.Add(q);
      }
      while (path.Count > 1 && path[0] == path[^1]) path.RemoveAt(path.Count - 1);
      if (path.Count >= 3) drafts.Add(path);
    }
    return drafts.Count == 0 ? drafts : Clipper.Union(drafts, FillRule.NonZero);
  }

  public static IReadOnlyList<(double A, double B)> LineCut(Paths64 region, bool vertical, double c) {
    ArgumentNullException.ThrowIfNull(region);
    var hits = new List<double>();
    foreach (var path in region)
      for (var i = 0; i < path.Count; i++) {
        var a = path[i];
        var b = path[(i + 1) % path.Count];
        var aD = U(vertical ? a.X : a.Y);
        var aO = U(vertical ? a.Y : a.X);
        var bD = U(vertical ? b.X : b.Y);
        var bO = U(vertical ? b.Y : b.X);
        // The half-open test counts a vertex lying on the line once and only passes when aD ≠ bD,
        // so the division never divides by zero.
        if (aD <= c != bD <= c) hits.Add(aO + (c - aD) * (bO - aO) / (bD - aD));
      }
    hits.Sort();
    var output = new List<(double A, double B)>();
    // The sorted hits are paired in order into inside spans, and spans no longer than RadiusSlack
    // are dropped.
    for (var i = 0; i + 1 < hits.Count; i += 2)
      if (hits[i + 1] - hits[i] > RadiusSlack) output.Add((hits[i], hits[i + 1]));
    return output;
  }

  public static double MomentY(Paths64 region) {
    ArgumentNullException.ThrowIfNull(region);
    var output = 0.0;
    foreach (var path in region)
      for (var i = 0; i < path.Count; i++) {
        var a = path[i];
        var b = path[(i + 1) % path.Count];
        var x0 = U(a.X); var z0 = U(a.Y); var x1 = U(b.X); var z1 = U(b.Y);
        // The shoelace-type sum gives the integral of the second coordinate over the area, with
        // its sign set by orientation. For the counter-clockwise unit square the edge terms are 0,
        // 1, 2 and 0, so the result is 3/6 = 0.5.
        output += (z0 + z1) * (x0 * z1 - x1 * z0);
      }
    return output / 6;
  }

  public static double SignedDistance(Paths64 region, double x, double y) =>
    CookieCutterPlanar.SignedDistance(region, new(x, y));
}
