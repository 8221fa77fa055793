/*
 * Builds the outer outline of a cookie cutter from one of four inputs: a library key (a parametric
 * shape or a stored asset), SVG rings, user-drawn rings or plain rings. Each result is centered,
 * optionally rotated, and scaled so its longest bounding side equals a requested length. Every
 * ring-based path ends in Finish. Finish drops rings under three points, normalizes size and
 * rotation, builds a nonzero-fill region, splits it into pieces and gathers diagnostics for
 * self-crossings, spikes, multiple pieces and holes. Drawn rings are first checked pairwise by
 * DrawOverlaps, and MergeRings can union a selected ring with the rings it overlaps. Argument
 * errors such as a null key or a non-positive length throw, while geometry problems become
 * diagnostics.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorviNia.Geometry.Templates.CookieCutter;

public static class CookieCutterOuter
{
    /// <summary>
    /// Tags written into each result's Source; the svg and draw keys are also built from them.
    /// </summary>
    public const string LibrarySource = "lib";
    public const string SvgSource = "svg";
    public const string DrawSource = "draw";

    /// <summary>
    /// MaxSpikeIssues caps how many spike warnings Finish adds; the angle and edge values match the
    /// literals 8 and 0.3 written inside RingIssues.
    /// </summary>
    public const double SpikeAngleDegrees = 8;
    public const double SpikeEdge = 0.3;
    public const int MaxSpikeIssues = 3;

    /// <summary>
    /// Parametric keys go to FromParametric, which uses width, height and the aspect lock; any
    /// other key reads an asset at the target length from the given store or the embedded one. An
    /// unavailable asset yields a result with only the asset's diagnostics and no geometry. Length
    /// is validated only on the asset path.
    /// </summary>
    public static CookieCutterOuterResult FromLibrary(
        string key,
        CookieCutterOuterSize size,
        CookieCutterShapeParameters parameters,
        double rotationDegrees,
        CookieCutterAssetStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (CookieCutterShapes.IsParametric(key))
        {
            return FromParametric(key, parameters, size, rotationDegrees);
        }

        RequireLength(size.Length);
        var asset = (store ?? CookieCutterAssetStore.Embedded).ReadOuter(key, size.Length);
        if (!asset.Available)
        {
            return new CookieCutterOuterResult { Source = LibrarySource, Key = key, Diagnostics = asset.Diagnostics };
        }

        return Finish(LibrarySource, key, asset.SourceRings, size.Length, rotationDegrees, asset.Diagnostics);
    }

    /// <summary>
    /// Rotation grows the bounding box, so the rotated region is recentered. Non-rect shapes,
    /// locked aspect and squares are also rescaled so the rotated longest side equals size.Length
    /// again. Example: a rotated box with longest side 50 and a target of 40 gives factor 0.8 and
    /// Scale 0.8. Free rectangles are only recentered, keeping their generated width and height.
    /// With zero rotation Scale stays 1.
    /// </summary>
    public static CookieCutterOuterResult FromParametric(string shapeId, CookieCutterShapeParameters parameters, CookieCutterOuterSize size, double rotationDegrees)
    {
        var definition = CookieCutterShapes.Find(shapeId) ?? throw new ArgumentException("不是参数化外形：" + shapeId, nameof(shapeId));
        var generated = CookieCutterShapes.Generate(shapeId, parameters, size.Length, size.Width, size.Height, size.LockAspect, 0.02);

        var region = generated.Region;
        var scale = 1.0;
        if (rotationDegrees != 0 && region.Count > 0)
        {
            region = CookieCutterPlanar.Transform(region, 1, rotationDegrees, 0, 0);
            // The null-forgiving access relies on region.Count being above zero here.
            var rotated = CookieCutterPlanar.Bounds(region)!.Value;
            if (!definition.Rect || size.LockAspect || definition.Square)
            {
                var factor = size.Length / rotated.Longest;
                region = CookieCutterPlanar.Transform(region, factor, 0, -rotated.Center.X * factor, -rotated.Center.Y * factor);
                scale = factor;
            }
            else
            {
                region = CookieCutterPlanar.Translate(region, -rotated.Center.X, -rotated.Center.Y);
            }
        }

        // No crossing or spike checks run on this path; only empty output and topology are
        // reported.
        var pieces = CookieCutterPlanar.Pieces(region);
        var diagnostics = new List<CookieCutterDiagnostic>();
        if (pieces.Count == 0)
        {
            diagnostics.Add(new CookieCutterDiagnostic("outerNone", CookieCutterDiagnosticLevel.Error, default) { Subject = shapeId });
        }

        AddTopology(diagnostics, pieces);
        return new CookieCutterOuterResult
        {
            Source = LibrarySource,
            Key = shapeId,
            RawRings = Array.AsReadOnly(pieces.Select(p => p.Outer).ToArray()),
            Region = region,
            Pieces = pieces,
            Scale = scale,
            Diagnostics = diagnostics.AsReadOnly(),
            Effective = generated.Effective,
        };
    }

    /// <summary>
    /// The key is "svg:" plus the resource id, or just "svg:" for a null id. Missing rings are
    /// reported before the length is checked, so empty input returns a diagnostic even with a bad
    /// length.
    /// </summary>
    public static CookieCutterOuterResult FromSvg(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>>? sourceRings,
        string resourceId,
        double length,
        double rotationDegrees)
    {
        var source = SvgSource + ":" + (resourceId ?? string.Empty);
        if (sourceRings is null || sourceRings.Count == 0)
        {
            return new CookieCutterOuterResult
            {
                Source = SvgSource,
                Key = source,
                Diagnostics = [new CookieCutterDiagnostic("srcMissing", CookieCutterDiagnosticLevel.Error, default) { Subject = resourceId }],
            };
        }

        RequireLength(length);
        return Finish(SvgSource, source, sourceRings, length, rotationDegrees, Array.Empty<CookieCutterDiagnostic>());
    }
    /// <summary>
    /// Any overlap between drawn rings blocks the build. It becomes a single error that carries the
    /// first overlap's fields, the total count and the full list.
    /// </summary>
    public static CookieCutterOuterResult FromDraw(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings, IReadOnlyList<string>? ids, double length, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(rings);
        var overlaps = DrawOverlaps(rings, ids);
        if (overlaps.Count > 0)
        {
            var first = overlaps[0];
            return new CookieCutterOuterResult
            {
                Source = DrawSource,
                Key = DrawSource,
                Diagnostics =
                [
                    new CookieCutterDiagnostic("outerOverlap", CookieCutterDiagnosticLevel.Error, first.At)
                    {
                        First = first.First,
                        Second = first.Second,
                        Area = first.Area,
                        Nested = first.Nested,
                        Count = overlaps.Count,
                        Overlaps = overlaps,
                    },
                ],
            };
        }

        // Rings under three points are dropped before Finish.
        var usable = rings.Where(r => r is { Count: >= 3 }).ToArray();
        RequireLength(length);
        return Finish(DrawSource, DrawSource, usable, length, rotationDegrees, Array.Empty<CookieCutterDiagnostic>());
    }
    /// <summary>
    /// Passes the caller's source and key through unchanged and starts with no carried diagnostics.
    /// </summary>
    public static CookieCutterOuterResult FromRings(string source, string key, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> sourceRings, double length, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(sourceRings);
        RequireLength(length);
        return Finish(source, key, sourceRings, length, rotationDegrees, Array.Empty<CookieCutterDiagnostic>());
    }
    /// <summary>
    /// Caller ids are used only when their count matches the ring count; otherwise ids are r1..rN.
    /// Example: three rings with two ids gives r1, r2, r3. A negative count gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> DrawIds(int count, IReadOnlyList<string>? ids)
        => ids is not null && ids.Count == count
            ? Array.AsReadOnly(ids.ToArray())
            : Array.AsReadOnly(Enumerable.Range(1, Math.Max(0, count))
                .Select(i => "r" + i.ToString(CultureInfo.InvariantCulture))
                .ToArray());

    /// <summary>
    /// Each pair i&lt;j is tested once. Rings under three points become empty regions and are
    /// skipped.
    /// </summary>
    public static IReadOnlyList<CookieCutterRingOverlap> DrawOverlaps(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings, IReadOnlyList<string>? ids)
    {
        ArgumentNullException.ThrowIfNull(rings);
        var id = DrawIds(rings.Count, ids);
        var regions = rings
            .Select(r => r is { Count: >= 3 } ? CookieCutterPlanar.Region([r], FillRule.NonZero) : new Paths64())
            .ToArray();
        var overlaps = new List<CookieCutterRingOverlap>();
        for (var i = 0; i < regions.Length; i++)
        {
            for (var j = i + 1; j < regions.Length; j++)
            {
                if (regions[i].Count == 0 || regions[j].Count == 0)
                {
                    continue;
                }

                var shared = CookieCutterPlanar.Intersect(regions[i], regions[j]);
                var area = CookieCutterPlanar.Area(shared);
                // Shared area at or below 1e-6 is treated as touching, not overlapping.
                if (area <= 1e-6)
                {
                    continue;
                }

                var a = CookieCutterPlanar.Area(regions[i]);
                var b = CookieCutterPlanar.Area(regions[j]);
                var smaller = Math.Min(a, b);
                // A pair is nested when the shared area equals the smaller ring's area within a
                // relative tolerance. Example: areas 100 and 25 with shared 25 gives nested true.
                var nested = Math.Abs(area - smaller) < 1e-6 * Math.Max(1, smaller);
                var pieces = CookieCutterPlanar.Pieces(shared);
                // The overlap is located at the centroid of the first piece of the intersection,
                // or null if there is none.
                overlaps.Add(new CookieCutterRingOverlap(id[i], id[j], area, nested, pieces.Count > 0 ? CookieCutterPlanar.Centroid(pieces[0].Outer) : null));
            }
        }

        return overlaps.AsReadOnly();
    }

    /// <summary>
    /// Only rings directly overlapping the selected one join the merge; overlaps between those
    /// partners alone do not pull in further rings.
    /// </summary>
    public static CookieCutterMergeResult MergeRings(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings, IReadOnlyList<string>? ids, string? selectedId)
    {
        ArgumentNullException.ThrowIfNull(rings);
        var id = DrawIds(rings.Count, ids);
        var before = Array.AsReadOnly(rings.ToArray());
        // The selection must match one of the normalized ids; a missing or unknown id fails with
        // NoSelection.
        var selected = IndexOf(id, selectedId);
        if (selected < 0)
        {
            return new CookieCutterMergeResult(false, CookieCutterMergeFailure.NoSelection, 0, 0, [], null, before, id);
        }

        // DrawOverlaps gets the normalized id list, so the First and Second ids compare against
        // the same names used here.
        var selectedOverlaps = DrawOverlaps(rings, id)
            .Where(x => x.First == selectedId || x.Second == selectedId)
            .ToArray();
        if (selectedOverlaps.Length == 0)
        {
            return new CookieCutterMergeResult(false, CookieCutterMergeFailure.NoOverlap, 0, 0, [], null, before, id);
        }

        var take = new HashSet<string>(StringComparer.Ordinal) { selectedId! };
        foreach (var o in selectedOverlaps)
        {
            take.Add(o.First);
            take.Add(o.Second);
        }

        var indexes = Enumerable.Range(0, id.Count).Where(i => take.Contains(id[i])).ToArray();
        var affected = Array.AsReadOnly(indexes.Select(i => id[i]).ToArray());
        var pieces = CookieCutterPlanar.Pieces(CookieCutterPlanar.Union(indexes.Select(i => CookieCutterPlanar.Region([rings[i]], FillRule.NonZero))));
        // The merge succeeds only when the union is one piece with no holes. Otherwise the failure
        // reports the piece count and, for one piece, its hole count, and leaves the rings
        // unchanged.
        if (pieces.Count != 1 || pieces[0].Holes.Count > 0)
        {
            var failure = pieces.Count != 1 ? CookieCutterMergeFailure.Pieces : CookieCutterMergeFailure.Holes;
            return new CookieCutterMergeResult(false, failure, pieces.Count, pieces.Count == 1 ? pieces[0].Holes.Count : 0, affected, null, before, id);
        }

        // The merged outline is rounded to four decimals.
        var ring = Array.AsReadOnly(pieces[0].Outer.Select(p => new CookieCutterPoint(Round4(p.X), Round4(p.Y))).ToArray());
        // Taken rings are removed except the selected index, which keeps its position and id but
        // now holds the merged ring; all other rings keep their original order.
        var keep = Enumerable.Range(0, id.Count).Where(i => !take.Contains(id[i]) || i == selected).ToArray();
        var after = Array.AsReadOnly(keep.Select(i => i == selected ? ring : rings[i]).ToArray());
        var remaining = Array.AsReadOnly(keep.Select(i => id[i]).ToArray());
        return new CookieCutterMergeResult(true, CookieCutterMergeFailure.None, 1, 0, affected, ring, after, remaining);
    }

    /// <summary>
    /// The ring is treated as closed: edge i runs from point i to point i+1, and the last edge
    /// wraps back to point 0.
    /// </summary>
    public static CookieCutterRingIssues RingIssues(IReadOnlyList<CookieCutterPoint> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        var count = ring.Count;
        var crossings = new List<CookieCutterCrossing>();
        var spikes = new List<CookieCutterSpike>();
        if (count < 2)
        {
            return new CookieCutterRingIssues(crossings, spikes);
        }

        // Each edge gets an axis-aligned box so most pairs can be rejected without an exact
        // intersection test.
        var box = new (double MinX, double MaxX, double MinY, double MaxY)[count];
        for (var i = 0; i < count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % count];
            box[i] = (Math.Min(a.X, b.X), Math.Max(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y));
        }

        // Sweep over edges sorted by MinX. Once a later box starts right of the current box's
        // MaxX, every box after it does too, so the inner loop stops.
        var order = Enumerable.Range(0, count).OrderBy(i => box[i].MinX).ToArray();
        var overflow = false;
        for (var x = 0; x < count && !overflow; x++)
        {
            var i = order[x];
            for (var y = x + 1; y < count; y++)
            {
                var j = order[y];
                if (box[j].MinX > box[i].MaxX + 1e-12)
                {
                    break;
                }

                if (box[j].MaxY < box[i].MinY - 1e-12 || box[j].MinY > box[i].MaxY + 1e-12)
                {
                    continue;
                }

                // Adjacent edges always meet at their shared vertex, so for them only a collinear
                // overlap counts as a crossing.
                var adjacent = Math.Abs(i - j) == 1 || Math.Abs(i - j) == count - 1;
                var hit = Intersect(ring[i], ring[(i + 1) % count], ring[j], ring[(j + 1) % count]);
                if (hit is { } crossing)
                {
                    if (!adjacent || crossing.Overlap)
                    {
                        crossings.Add(crossing);
                    }
                }

                // The search stops once crossings exceed 50, so at most 51 are returned.
                if (crossings.Count > 50)
                {
                    overflow = true;
                    break;
                }
            }
        }

        // A vertex is a spike when the angle between its two edges is under 8 degrees and the
        // shorter edge is under 0.3. Example: edges of 0.2 and 5 at 5 degrees give a spike with
        // angle 5 and ShortEdge 0.2.
        var minCosine = Math.Cos(8 * Math.PI / 180);
        for (var i = 0; i < count; i++)
        {
            var a = ring[(i + count - 1) % count];
            var b = ring[i];
            var c = ring[(i + 1) % count];
            var ax = a.X - b.X;
            var ay = a.Y - b.Y;
            var cx = c.X - b.X;
            var cy = c.Y - b.Y;
            var al = Math.Sqrt(ax * ax + ay * ay);
            var cl = Math.Sqrt(cx * cx + cy * cy);
            // Zero-length edges have no direction, so such vertices are skipped.
            if (al < 1e-12 || cl < 1e-12)
            {
                continue;
            }

            var cosine = (ax * cx + ay * cy) / (al * cl);
            if (cosine > minCosine && Math.Min(al, cl) < 0.3)
            {
                // Clamping the cosine to 1 keeps Acos from returning NaN on rounding overshoot.
                spikes.Add(new CookieCutterSpike(b, Math.Acos(Math.Min(1, cosine)) * 180 / Math.PI, Math.Min(al, cl)));
            }
        }

        return new CookieCutterRingIssues(crossings.AsReadOnly(), spikes.AsReadOnly());
    }

    private static CookieCutterOuterResult Finish(
        string source,
        string key,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> sourceRings,
        double length,
        double rotationDegrees,
        IReadOnlyList<CookieCutterDiagnostic> carried)
    {
        // Carried diagnostics come first, followed by self-crossing, empty-region, topology and
        // spike entries in that order.
        var diagnostics = new List<CookieCutterDiagnostic>(carried);
        var rings = sourceRings.Where(r => r is { Count: >= 3 }).ToArray();
        var bounds = CookieCutterBounds.Of(rings.SelectMany(r => r));
        // No usable rings, or a box with zero longest side, returns only an outerNone error plus
        // the source bounds.
        if (rings.Length == 0 || bounds is not { Longest: > 0 } b)
        {
            diagnostics.Add(new CookieCutterDiagnostic("outerNone", CookieCutterDiagnosticLevel.Error, default) { Subject = key });
            return new CookieCutterOuterResult { Source = source, Key = key, SourceBounds = bounds, Diagnostics = diagnostics.AsReadOnly() };
        }

        // Example: source bounds of 200 by 80 and a length of 50 give baseScale 0.25, applied
        // after moving the center to the origin.
        var baseScale = length / b.Longest;
        var center = b.Center;
        rings = rings.Select(r => CookieCutterPlanar.TransformRing(CookieCutterPlanar.TransformRing(r, 1, 0, -center.X, -center.Y), baseScale, 0, 0, 0)).ToArray();
        var scale = baseScale;
        if (rotationDegrees != 0)
        {
            rings = rings.Select(r => CookieCutterPlanar.TransformRing(r, 1, rotationDegrees, 0, 0)).ToArray();
            // The rotated size is measured on the nonzero-fill region, and its longest side is
            // scaled back to length. Example: a 50 square rotated 45 degrees measures about 70.71,
            // so factor is about 0.7071, multiplied into Scale.
            if (CookieCutterPlanar.Bounds(CookieCutterPlanar.Region(rings, FillRule.NonZero)) is { Longest: > 0 } rotated)
            {
                var factor = length / rotated.Longest;
                var rotatedCenter = rotated.Center;
                rings = rings.Select(r => CookieCutterPlanar.TransformRing(CookieCutterPlanar.TransformRing(r, 1, 0, -rotatedCenter.X, -rotatedCenter.Y), factor, 0, 0, 0)).ToArray();
                scale *= factor;
            }
        }

        var region = CookieCutterPlanar.Region(rings, FillRule.NonZero);
        var pieces = CookieCutterPlanar.Pieces(region);
        var crossings = new List<CookieCutterCrossing>();
        var spikes = new List<CookieCutterSpike>();
        // Crossings and spikes are found per ring on the transformed coordinates, so their
        // positions match the output geometry.
        foreach (var ring in rings)
        {
            var issues = RingIssues(ring);
            crossings.AddRange(issues.Crossings);
            spikes.AddRange(issues.Spikes);
        }

        if (crossings.Count > 0)
        {
            // All crossings collapse into one error placed at the first crossing, with the total
            // count.
            diagnostics.Add(new CookieCutterDiagnostic("outerSelfX", CookieCutterDiagnosticLevel.Error, crossings[0].At) { Count = crossings.Count });
        }

        if (pieces.Count == 0)
        {
            diagnostics.Add(new CookieCutterDiagnostic("outerNone", CookieCutterDiagnosticLevel.Error, default) { Subject = key });
        }

        AddTopology(diagnostics, pieces);
        // Only the first MaxSpikeIssues spikes become warnings.
        foreach (var spike in spikes.Take(MaxSpikeIssues))
        {
            diagnostics.Add(new CookieCutterDiagnostic("spike", CookieCutterDiagnosticLevel.Warning, spike.At)
            {
                Angle = spike.AngleDegrees,
                Length = spike.ShortEdge,
            });
        }

        return new CookieCutterOuterResult
        {
            Source = source,
            Key = key,
            RawRings = Array.AsReadOnly(rings),
            Region = region,
            Pieces = pieces,
            Scale = scale,
            SourceBounds = bounds,
            Diagnostics = diagnostics.AsReadOnly(),
        };
    }

    /// <summary>
    /// Several pieces give one error located at the second piece's centroid. Holes give one error
    /// at the first hole of the first piece that has holes, counting holes across all pieces.
    /// </summary>
    private static void AddTopology(List<CookieCutterDiagnostic> issues, IReadOnlyList<CookieCutterPiece> pieces)
    {
        if (pieces.Count > 1)
        {
            issues.Add(new CookieCutterDiagnostic("outerMulti", CookieCutterDiagnosticLevel.Error, CookieCutterPlanar.Centroid(pieces[1].Outer)) { Count = pieces.Count });
        }

        var withHoles = pieces.FirstOrDefault(p => p.Holes.Count > 0);
        if (withHoles is not null)
        {
            issues.Add(new CookieCutterDiagnostic("outerHoles", CookieCutterDiagnosticLevel.Error, CookieCutterPlanar.Centroid(withHoles.Holes[0])) { Count = pieces.Sum(p => p.Holes.Count) });
        }
    }

    /// <summary>
    /// Parametric segment test. den is the cross product of ab and cd, and near zero means the
    /// segments are parallel.
    /// </summary>
    private static CookieCutterCrossing? Intersect(CookieCutterPoint a, CookieCutterPoint b, CookieCutterPoint c, CookieCutterPoint d)
    {
        var abX = b.X - a.X;
        var abY = b.Y - a.Y;
        var cdX = d.X - c.X;
        var cdY = d.Y - c.Y;
        var den = abX * cdY - abY * cdX;
        var acX = c.X - a.X;
        var acY = c.Y - a.Y;
        if (Math.Abs(den) < 1e-14)
        {
            // Parallel but not on the same line means no contact.
            if (Math.Abs(acX * abY - acY * abX) > 1e-10)
            {
                return null;
            }

            var denominator = abX * abX + abY * abY;
            // A zero-length ab cannot define a projection, so no crossing is reported.
            if (denominator < 1e-20)
            {
                return null;
            }

            // c and d are projected onto ab as parameters, clamped to 0..1. An overlap longer than
            // 1e-9 in parameter is reported at its start point as Overlap.
            var first = (acX * abX + acY * abY) / denominator;
            var second = first + (cdX * abX + cdY * abY) / denominator;
            var low = Math.Max(0, Math.Min(first, second));
            var high = Math.Min(1, Math.Max(first, second));
            return high - low <= 1e-9 ? null : new CookieCutterCrossing(new CookieCutterPoint(a.X + abX * low, a.Y + abY * low), Overlap: true);
        }

        var t = (acX * cdY - acY * cdX) / den;
        var u = (acX * abY - acY * abX) / den;
        // Both parameters must be strictly inside their segments, so touching at endpoints is not
        // a crossing. Example: a(0,0) b(2,0), c(1,-1) d(1,1) give den 4, t 0.5 and u 0.5, so the
        // crossing is at (1,0).
        return t > 1e-9 && t < 1 - 1e-9 && u > 1e-9 && u < 1 - 1e-9
            ? new CookieCutterCrossing(new CookieCutterPoint(a.X + abX * t, a.Y + abY * t), Overlap: false)
            : null;
    }

    /// <summary>
    /// Ordinal match returning the first index, or -1 when absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> ids, string? id)
    {
        for (var i = 0; i < ids.Count; i++)
        {
            if (string.Equals(ids[i], id, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private static double Round4(double v)
    {
        var r = Math.Round(v, 4, MidpointRounding.AwayFromZero);
        // Rounding a tiny negative such as -0.00004 gives negative zero, which is returned as
        // plain 0.
        return r == 0 ? 0 : r;
    }

    private static void RequireLength(double length)
    {
        // The pattern rejects zero, negatives and NaN; IsFinite also rejects positive infinity.
        if (length is not > 0 || !double.IsFinite(length))
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, "目标切出长边须为正的有限数（字段由调用方先校验）");
        }
    }
}
