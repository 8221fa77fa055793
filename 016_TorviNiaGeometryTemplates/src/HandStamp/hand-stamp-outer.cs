/*
 * Builds the outer border of a hand stamp from a library shape, SVG rings or drawn rings, and
 * returns its rings, planar region, pieces and diagnostics. Evaluate hands input.Key and a
 * deferred EvaluateCore call to HandStampGeometryCache. EvaluateCore picks a path by Source.
 * Library shapes are sampled by ParametricRing and turned into a region here. SVG and drawn rings
 * go through CookieCutterOuter and then Convert, which filters and maps their diagnostics.
 * Non-finite rotation and corner radius count as zero, and a bad size yields an outerNone error
 * whose Detail names the field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

/// Outer-border construction for hand stamps: a parametric library shape,
/// an imported SVG outline or drawn rings.
public static class HandStampOuter
{
    /// <summary>
    /// EvaluateCore compares input.Source against these three values; any other value gives
    /// outerNone with Detail "o.src".
    /// </summary>
    public const string LibrarySource = "lib", SvgSource = "svg", DrawSource = "draw";
    /// Parametric library shapes.
    public const string Circle = "circle", Ellipse = "ellipse", RoundRect = "rrect";
    public static IReadOnlyList<string> ParametricShapes { get; } = Array.AsReadOnly(new[] { Circle, Ellipse, RoundRect });
    public static bool IsParametric(string shape) => shape is Circle or Ellipse or RoundRect;

    public static HandStampOuterResult Evaluate(HandStampOuterInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The cache lookup uses only input.Key, so inputs sharing a Key share a result.
        return HandStampGeometryCache.Result(input.Key, () => EvaluateCore(input));
    }

    /// <summary>
    /// Returns null for an unrecognised shape. FromParametric calls this only after IsParametric,
    /// which is why it dereferences the ring with ring!.
    /// </summary>
    public static IReadOnlyList<CookieCutterPoint>? ParametricRing(
        string shape, double width, double height, double cornerRadius)
    {
        switch (shape)
        {
            // circle uses the width as its diameter
            case Circle:
                {
                    double r = width / 2;
                    int segments = CookieCutterShapes.CircleSegments(r, 0.01);
                    var pts = new CookieCutterPoint[segments];
                    for (int i = 0; i < segments; i++)
                    {
                        // Angles start at 0 and stop one step short of 2π, so no point is repeated
                        // to close the ring; with 4 segments they are 0, π/2, π and 3π/2.
                        double a = i * 2 * Math.PI / segments;
                        pts[i] = new CookieCutterPoint(r * Math.Cos(a), r * Math.Sin(a));
                    }
                    return Array.AsReadOnly(pts);
                }
            // sampledCurve(rx*cos,ry*sin): radians, 0..2π
            case Ellipse:
                // Unlike the circle, the ellipse uses both width and height as full diameters.
                return CookieCutterShapes.SampleCurve(t => new CookieCutterPoint(
                    width / 2 * Math.Cos(t), height / 2 * Math.Sin(t)), 0, 2 * Math.PI, 0.02, 16);
            // roundRect(w,h,radius): radius clamped to [0,min(w,h)/2]
            case RoundRect:
                // A negative or non-finite radius becomes 0 here; RoundRectRing then applies the
                // upper bound.
                return RoundRectRing(width, height,
                    Math.Max(0, Finite(cornerRadius)));
            default:
                return null;
        }
    }

    // Corner centres (±(w/2−r),±(h/2−r)), radius r, corner q starting at q×90°;
    // max(2,ceil(90°/arc)) chords per corner.
    private static System.Collections.ObjectModel.ReadOnlyCollection<CookieCutterPoint> RoundRectRing(
        double w, double h, double radius)
    {
        // Clamps the radius to half the shorter side; for w=10, h=4, radius=5 this gives r=2.
        double r = Math.Max(0, Math.Min(radius, Math.Min(w / 2, h / 2)));
        // A radius this small is treated as a sharp rectangle: four corners, counter-clockwise
        // from bottom-left.
        if (r < 1e-9) { int n = 4; var sh = new List<CookieCutterPoint>(n); CollectionsMarshal.SetCount(sh, n); var sp = CollectionsMarshal.AsSpan(sh);
            sp[0] = new CookieCutterPoint(-w / 2, -h / 2); sp[1] = new CookieCutterPoint(+w / 2, -h / 2);
            sp[2] = new CookieCutterPoint(+w / 2, +h / 2); sp[3] = new CookieCutterPoint(-w / 2, +h / 2);
            return new System.Collections.ObjectModel.ReadOnlyCollection<CookieCutterPoint>(sh); }
        var all = new List<CookieCutterPoint>();
        (double cx, double cy, int q)[] centres =
            { (w / 2 - r, h / 2 - r, 0), (-w / 2 + r, h / 2 - r, 1),
              (-w / 2 + r, -h / 2 + r, 2), (w / 2 - r, -h / 2 + r, 3) };
        // This is the arc angle whose chord strays at most 0.01 from the circle, since
        // r·(1−cos(arc/2)) = 0.01. For r=1: acos(0.99)≈0.1415, so arc≈0.283 and 90° needs
        // ceil(1.571/0.283)=6 chords. Math.Max keeps the Acos argument ≥ −1 when r < 0.005.
        double arc = 2 * Math.Acos(Math.Max(-1, 1 - 0.01 / r));
        // At least two chords per corner; a tiny r gives arc=2π, which would otherwise yield one.
        int n2 = Math.Max(2, (int)Math.Ceiling((Math.PI / 2) / arc));
        foreach (var (cx, cy, q) in centres)
            for (int i = 0; i <= n2; i++)
            {
                // Corner q sweeps from q·90° to (q+1)·90°, inclusive of both ends, so corners run
                // counter-clockwise from the top-right.
                double a = q * Math.PI / 2 + i * (Math.PI / 2) / n2;
                all.Add(new CookieCutterPoint(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        // When r equals half a side, the end of one corner lands on the start of the next. This
        // pass drops such repeated neighbours, and the check below drops a last point that repeats
        // the first.
        var dedup = new List<CookieCutterPoint>();
        foreach (var p in all)
            if (dedup.Count == 0 || Hypot(p.X - dedup[^1].X, p.Y - dedup[^1].Y) > 1e-9) dedup.Add(p);
        if (dedup.Count > 1 && Hypot(dedup[0].X - dedup[^1].X, dedup[0].Y - dedup[^1].Y) <= 1e-9)
            dedup.RemoveAt(dedup.Count - 1);
        return dedup.AsReadOnly();
    }

    private static HandStampOuterResult EvaluateCore(HandStampOuterInput input)
    {
        switch (input.Source)
        {
            case LibrarySource:
                return FromParametric(input);
            case SvgSource:
                // Absent or empty SVG rings give srcMissing naming the resource, checked before
                // the length.
                if (input.SvgRings == null || input.SvgRings.Count == 0)
                    return new HandStampOuterResult
                    {
                        Source = SvgSource, Key = "svg:" + (input.SvgResource ?? string.Empty),
                        Diagnostics = [Diag("srcMissing", HandStampDiagnosticLevel.Error) with
                        { Subject = input.SvgResource }],
                    };
                if (!PositiveFinite(input.Length))
                    return None(SvgSource, "svg:" + (input.SvgResource ?? string.Empty),
                        "o.L");
                return Convert(CookieCutterOuter.FromSvg(
                    input.SvgRings, input.SvgResource, input.Length, Finite(input.Rotation)));

            case DrawSource:
                var rings = input.DrawRings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>();
                // Overlaps are found first. If any exist, the length and empty-ring checks are
                // skipped, and FromDraw runs with a length of 1 when the given one is not positive
                // and finite.
                var overlaps = CookieCutterOuter.DrawOverlaps(rings, input.DrawIds);
                if (overlaps.Count == 0 && !PositiveFinite(input.Length))
                    return None(DrawSource, DrawSource, "o.L");
                if (overlaps.Count == 0)
                {
                    bool none = true;
                    // Null rings and rings under three points are ignored; with no usable ring the
                    // result is outerNone with no field.
                    foreach (var r in rings) if (r != null && r.Count >= 3) { none = false; break; }
                    if (none) return None(DrawSource, DrawSource, null);
                }
                return Convert(CookieCutterOuter.FromDraw(
                    rings, input.DrawIds, PositiveFinite(input.Length) ? input.Length : 1d,
                    Finite(input.Rotation)));

            default:
                return None(input.Source, null, "o.src");
        }
    }

    // Parametric: one planar piece, no cleanup; rrect reports the clamped
    // effective corner radius.
    private static HandStampOuterResult FromParametric(HandStampOuterInput input)
    {
        string shape = input.Shape;
        if (!IsParametric(shape))
            return new HandStampOuterResult
            {
                Source = LibrarySource, Key = shape,
                Diagnostics = [Diag("libMissing", HandStampDiagnosticLevel.Error) with
                { Subject = shape, Detail = "notParametric" }],
            };
        double width = input.Width;
        // A circle reuses the width as its height, so a height error is never reported for one.
        double height = shape == Circle ? input.Width : input.Height;
        // Detail is "o.H" only for a non-circle whose width is valid; otherwise it is "o.W".
        if (!(PositiveFinite(width) && PositiveFinite(height)))
            return None(LibrarySource, shape,
                shape != Circle && PositiveFinite(width)
                    ? "o.H" : "o.W");
        var ring = ParametricRing(shape, width, height, input.CornerRadius);
        var region = CookieCutterPlanar.Region([ring!], FillRule.NonZero);

        // Rotation: never for a circle; re-centred on its bounds afterwards.
        double rotation = Finite(input.Rotation);
        // The region.Count guard comes before Bounds(...).Value, which is read with no null check.
        if (rotation != 0 && shape != Circle && region.Count > 0)
        {
            region = CookieCutterPlanar.Transform(region, 1, rotation, 0, 0);
            var b = CookieCutterPlanar.Bounds(region).Value;
            // After rotation the shape is moved so its bounding-box centre sits at the origin.
            region = CookieCutterPlanar.Translate(region, -b.Center.X, -b.Center.Y);
        }

        var pieces = HandStampRegions.Pieces(region);
        var diag = new List<HandStampDiagnostic>();
        if (pieces.Count == 0)
            diag.Add(Diag("outerNone", HandStampDiagnosticLevel.Error)
                     with { Subject = shape, Field = "o.src" });
        // rrect: effective corner radius after clamping
        double? effective = shape == RoundRect
            ? Math.Min(Math.Max(0, Finite(input.CornerRadius)), Math.Min(width / 2, height / 2))
            : null;
        // RawRings here are the outer boundaries of the computed pieces, not the sampled ring.
        return new HandStampOuterResult
        {
            Source = LibrarySource, Key = shape,
            RawRings = Array.AsReadOnly(pieces.Select(p => p.Outer).ToArray()),
            Region = region, Pieces = pieces,
            EffectiveCornerRadius = effective, Diagnostics = diag.AsReadOnly(),
        };
    }

    // Converts a cookie-cutter outer result: severe source errors mask all
    // other findings; otherwise self-crossings, piece count, holes and spikes
    // are reported.
    private static HandStampOuterResult Convert(CookieCutterOuterResult r)
    {
        var diags = new List<HandStampDiagnostic>();
        int crossings = 0;
        // If any of these four codes is present, only those are reported and every other finding
        // is dropped.
        var severe = r.Diagnostics.Where(d => d.Code is "outerNone" or "srcMissing"
            or "outerOverlap" or "libMissing").ToArray();
        var pieces = HandStampRegions.Pieces(r.Region);
        if (severe.Length > 0) diags.AddRange(severe.Select(Map));
        else
        {
            diags.AddRange(r.Diagnostics.Where(d => d.Code == "outerSelfX").Select(Map));
            // outerNone is added only when raw rings existed but no piece survived.
            if (pieces.Count == 0 && r.RawRings.Count > 0)
                diags.Add(Diag("outerNone", HandStampDiagnosticLevel.Error) with
                { Subject = r.Key } );
            if (pieces.Count > 1)
                diags.Add(Diag("outerMulti", HandStampDiagnosticLevel.Error) with
                { At = CookieCutterPlanar.Centroid(pieces[1].Outer), Count = pieces.Count });
            // The first piece with holes places the marker, while Count totals holes across all
            // pieces.
            var withHoles = pieces.FirstOrDefault(p => p.Holes.Count > 0);
            if (withHoles != null)
                diags.Add(Diag("outerHoles", HandStampDiagnosticLevel.Error) with
                { At = CookieCutterPlanar.Centroid(withHoles.Holes[0]),
                  Count = pieces.Sum(p => p.Holes.Count) });
            diags.AddRange(r.Diagnostics.Where(d => d.Code == "spike").Select(Map));
        }
        // The crossing count is taken even when severe errors hide the outerSelfX diagnostic; a
        // missing Count counts as 1.
        var selfX = r.Diagnostics.FirstOrDefault(d => d.Code == "outerSelfX");
        if (selfX != null) crossings = selfX.Count ?? 1;
        return new HandStampOuterResult
        {
            Source = r.Source, Key = r.Key,
            RawRings = r.RawRings, Region = r.Region,
            Pieces = pieces, Scale = r.Scale, SourceBounds = r.SourceBounds,
            CrossingCount = crossings, Diagnostics = diags.AsReadOnly(),
        };
    }

    private static HandStampDiagnostic Map(CookieCutterDiagnostic d)
    {
        // Any level other than Error or Warning becomes Info.
        var level = d.Level switch
        {
            CookieCutterDiagnosticLevel.Error => HandStampDiagnosticLevel.Error,
            CookieCutterDiagnosticLevel.Warning => HandStampDiagnosticLevel.Warning,
            _ => HandStampDiagnosticLevel.Info,
        };
        // Every mapped diagnostic gets Field "o.src", whatever field the source diagnostic
        // concerned.
        return new HandStampDiagnostic(d.Code, level, d.At)
        {
            Field = "o.src", Count = d.Count, Area = d.Area,
            Angle = d.Angle, Length = d.Length, Subject = d.Subject,
            First = d.First, Second = d.Second, Nested = d.Nested,
            Detail = d.Detail, Overlaps = d.Overlaps,
        };
    }

    /// <summary>
    /// The field argument goes into Detail, while Field stays "o.src" as set by Diag.
    /// </summary>
    private static HandStampOuterResult None(string source, string? key, string? field) =>
        new HandStampOuterResult
        {
            Source = source, Key = key,
            Diagnostics = [Diag("outerNone", HandStampDiagnosticLevel.Error) with
            { Subject = key, Detail = field }],
        };

    private static HandStampDiagnostic Diag(string code, HandStampDiagnosticLevel level) =>
        new(code, level, null) { Field = "o.src" };

    /// <summary>
    /// NaN fails v &gt; 0 and infinity fails IsFinite, so both are rejected along with zero and
    /// negatives.
    /// </summary>
    private static bool PositiveFinite(double v) => v > 0 && double.IsFinite(v);

    /// <summary>
    /// NaN and ±infinity become 0; finite values pass unchanged.
    /// </summary>
    private static double Finite(double v) => double.IsFinite(v) ? v : 0;

    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}

/// <summary>
/// Positional record holding a pose name, its overhang, bed and maximum-height values, and two
/// flags.
/// </summary>
public sealed record HandStampPoseAdvice(
    string Pose, double Overhang, double Bed, double MaxHeight, bool NoBed, bool Recommended);
