using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// The stencil line tool's path arithmetic, in controller coordinates. It resolves a path spec to
/// polyline strokes. It classifies the pen along each stroke against the distance index. It also
/// tells where a stroke's start point sits relative to the openings.
/// </summary>
public static class StencilPenPath
{
    /// <summary>Arc length of a controller-space polyline; a single point is zero.</summary>
    public static double Length(IReadOnlyList<CookieCutterPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var total = 0d;
        for (var index = 1; index < points.Count; index++)
        {
            total += Distance(points[index - 1], points[index]);
        }

        return total;
    }

    /// <summary>The part of a polyline between two arc lengths, by linear interpolation at each end.</summary>
    public static IReadOnlyList<CookieCutterPoint> Sub(IReadOnlyList<CookieCutterPoint> points, double s0, double s1)
    {
        ArgumentNullException.ThrowIfNull(points);
        var result = new List<CookieCutterPoint>();
        var walked = 0d;
        for (var index = 1; index < points.Count; index++)
        {
            var from = points[index - 1];
            var to = points[index];
            var span = Distance(from, to);
            var bandStart = walked;
            var bandEnd = walked + span;

            // A segment is kept when it overlaps [s0, s1] within 1e-12; zero-length segments are
            // skipped so the fractions below never divide by zero.
            if (bandEnd >= s0 - 1e-12 && bandStart <= s1 + 1e-12 && span > 1e-12)
            {
                // The start point is added only once, from the first overlapping segment, clamped
                // to that segment's start.
                if (result.Count == 0)
                {
                    result.Add(Lerp(from, to, Math.Max(0.0, (s0 - bandStart) / span)));
                }

                // Each kept segment adds its end, clamped to s1; for s0 = 0.5 and s1 = 1.5 on
                // points (0,0),(1,0),(2,0) the result is (0.5,0),(1,0),(1.5,0).
                result.Add(Lerp(from, to, Math.Min(1.0, (s1 - bandStart) / span)));
            }

            walked = bandEnd;
        }

        return result;
    }

    /// <summary>
    /// Resolve the line a path names, or say why it cannot. A line item is looked up by id in the art
    /// spec's active items and taken through the art spec's transform into controller space. Points are
    /// open when the item is, and the ring with its first point repeated when closed. A segment path
    /// takes its two end points as they are.
    /// </summary>
    public static StencilPathGeometry Geometry(StencilPathSpec path, StencilArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(art);

        // An empty target counts as no target.
        var target = path.Target.Length > 0 ? path.Target : null;
        if (!path.Use)
        {
            return new StencilPathGeometry { Off = true, Target = target };
        }

        IReadOnlyList<CookieCutterPoint> points;
        string source;
        if (path.Kind == "item")
        {
            var item = art.ActiveItems.FirstOrDefault(x => x.Id == path.Reference);
            if (item is null)
            {
                return new StencilPathGeometry
                {
                    Stale = true,
                    Target = target,
                    Why = StencilParameterResolver.Phrase("pathStale.gone", path.Reference.Length > 0 ? path.Reference : "—"),
                };
            }

            if (!item.IsLine || item.Points.Count < 2)
            {
                return new StencilPathGeometry
                {
                    Stale = true,
                    Target = target,
                    Why = StencilParameterResolver.Phrase("pathStale.notLine", StencilParameterResolver.ItemName(item)),
                };
            }

            var drawn = item.Points.Select(art.Transform).ToList();
            if (item.Closed)
            {
                // Repeating the first point closes the ring so Length and Sub include the closing
                // edge.
                drawn.Add(drawn[0]);
            }

            points = drawn;
            source = StencilParameterResolver.Phrase("path.src.item", StencilParameterResolver.ItemName(item), StencilParameterResolver.Phrase(item.Closed ? "path.src.closed" : "path.src.open"));
            // A resolved item overrides the target with its own id, prefixed "item:".
            target = "item:" + item.Id;
        }
        else
        {
            if (!double.IsFinite(path.X0) || !double.IsFinite(path.Y0) || !double.IsFinite(path.X1) || !double.IsFinite(path.Y1))
            {
                return new StencilPathGeometry
                {
                    Bad = true,
                    Target = target,
                    Why = StencilParameterResolver.Phrase("pathStale.badPoint"),
                };
            }

            points =
            [
                new CookieCutterPoint(path.X0, path.Y0),
                new CookieCutterPoint(path.X1, path.Y1),
            ];
            source = StencilParameterResolver.Phrase(
                "path.src.seg",
                StencilParameterResolver.R(path.X0, 2),
                StencilParameterResolver.R(path.Y0, 2),
                StencilParameterResolver.R(path.X1, 2),
                StencilParameterResolver.R(path.Y1, 2));
        }

        var total = Length(points);
        // Written as a negation so a NaN length is also rejected.
        if (!(total > 1e-9))
        {
            return new StencilPathGeometry
            {
                Bad = true,
                Target = target,
                Why = StencilParameterResolver.Phrase("pathStale.zero"),
            };
        }

        // Splits that are not finite or not increasing are dropped, the rest clamped to [0,
        // total], and those then under 1e-9 long are dropped too.
        var bands = path.Split
            .Where(i => double.IsFinite(i.Item1) && double.IsFinite(i.Item2) && i.Item2 > i.Item1)
            .Select(i => (Math.Max(0.0, i.Item1), Math.Min(total, i.Item2)))
            .Where(i => i.Item2 - i.Item1 > 1e-9)
            .ToList();
        // With no usable split the whole path becomes a single stroke.
        if (bands.Count == 0)
        {
            bands.Add((0.0, total));
        }

        var strokes = bands
            .Select(i => new StencilPathStroke(i.Item1, i.Item2, Sub(points, i.Item1, i.Item2)))
            .ToList();
        return new StencilPathGeometry
        {
            Ok = true,
            Points = points,
            Length = total,
            Source = source,
            Target = target,
            Strokes = strokes,
            Split = path.Split.Count > 0,
        };
    }

    /// <summary>
    /// The worst class the pen takes along a stroke's band, the least clearance and where, and the
    /// runs of each class along it. Adjacent runs of one class that touch are merged into one.
    /// </summary>
    public static StencilStrokeRuns Runs(
        StencilDistanceIndex index,
        StencilPathStroke stroke,
        int strokeIndex,
        StencilPenDomain? domain,
        string? unknown,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(stroke);
        var points = stroke.Points;
        var runs = new List<StencilPathRun>();
        var witnesses = new List<StencilPathWitness>();
        var minC = double.PositiveInfinity;
        var rn = domain?.Rn ?? 0;
        CookieCutterPoint? minAt = null;
        var approx = false;
        var acc = 0d;
        void take(CookieCutterPoint q, double sd)
        {
            // Clearance is the signed distance less the pen's rn; without a domain rn is zero and
            // clearance equals the distance.
            var worseC = sd - rn;
            if (worseC < minC)
            {
                minC = worseC;
                minAt = q;
            }
        }

        // Without a domain, or one with neither inner nor top reach, a point is unknown when the
        // edges are unknown and separated otherwise. With one, anything short of penetrating is
        // unknown while the edges are unknown.
        StencilPenClass read(double sd)
        {
            if (domain is null || !domain.HasIn && !domain.HasTop)
            {
                return unknown != null ? StencilPenClass.Unknown : StencilPenClass.Separated;
            }

            var verdict = domain.Classify(sd);
            return unknown != null && verdict != StencilPenClass.Penetrating ? StencilPenClass.Unknown : verdict;
        }

        var thresholds = domain?.Thresholds() ?? [];
        for (var index2 = 1; index2 < points.Count; index2++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var from = points[index2 - 1];
            var to = points[index2];
            var len = Distance(from, to);
            // Degenerate segments add no length and no runs; acc is not advanced, which is
            // consistent because they have no length.
            if (len < 1e-12)
            {
                continue;
            }

            // band0 is this segment's start as an arc length on the whole path, since the stroke
            // begins at S0.
            var band0 = stroke.S0 + acc;
            var (whole, vertex) = index.SegMin(from, to);

            // The interior: the index's cuts along the segment. The class changes only at cuts, so
            // each band between two of them is read once, at its midpoint.
            var inner = ForceSampling.Value ? null : Finite(index.Cuts(from, to, thresholds));
            // A null list means at least one cut was not finite, and the segment falls back to
            // even sampling and marks the result approximate.
            if (inner != null)
            {
                for (var k = 1; k < inner.Count; k++)
                {
                    var x0 = inner[k - 1];
                    var x1 = inner[k];
                    // Repeated or out-of-order cuts give an empty band, which is skipped rather
                    // than recorded as a run.
                    if (x1 - x0 <= 0)
                    {
                        continue;
                    }

                    var f = (x0 + x1) / 2;
                    var q = Lerp(from, to, f);
                    var sd = index.Sd(q.X, q.Y);
                    var cls = read(sd);
                    take(q, sd);
                    if (cls == StencilPenClass.Penetrating)
                    {
                        // The witness sits at the band's deepest point among its midpoint, the
                        // segment's minimum when it lies in the band, and either end.
                        var instant = f;
                        var worthC = sd;
                        // The segment minimum is only considered when it is positive and falls
                        // inside this band; otherwise it belongs to another band.
                        if (whole > 0 && vertex >= x0 && vertex <= x1)
                        {
                            var vq = Lerp(from, to, vertex);
                            var vsd = index.Sd(vq.X, vq.Y);
                            if (vsd < worthC)                            {
                                instant = vertex;
                                worthC = vsd;
                            }
                        }

                        foreach (var ck in new[] { x0, x1 })
                        {
                            var cq = Lerp(from, to, ck);
                            var cSd = index.Sd(cq.X, cq.Y);
                            if (cSd < worthC)
                            {
                                instant = ck;
                                worthC = cSd;
                            }
                        }

                        // The witness carries arc lengths in the geometry's terms: the band start
                        // in the stroke plus the fraction of this segment's length.
                        witnesses.Add(new StencilPathWitness(strokeIndex, band0 + (instant * len), Lerp(from, to, instant), worthC, worthC - rn, band0 + (x0 * len), band0 + (x1 * len)));
                    }

                    Push(band0 + (x0 * len), band0 + (x1 * len), cls, runs);
                }

                // Every cut also feeds the least clearance, since the band midpoints alone can
                // miss the smaller values at the cuts.
                foreach (var cut in inner)
                {
                    var q = Lerp(from, to, cut);
                    take(q, index.Sd(q.X, q.Y));
                }

                // The segment's own minimum counts too, when positive and the segment starts clear.
                if (whole > 0 && index.Sd(from.X, from.Y) > 0d)
                {
                    take(Lerp(from, to, vertex), whole);
                }
            }
            else
            {
                approx = true;

                // Even sampling with a capped step, where the cuts cannot be used.
                var step = Math.Max(0.001, Math.Min(0.05, len / 40));
                // At least two intervals, so a segment always yields three samples or more; a 1.0
                // segment gets step 0.025 and 40 intervals, a 0.01 segment gets step 0.001 and 10.
                var cnt = Math.Max(2, (int)Math.Ceiling(len / step));
                var cls = new StencilPenClass[cnt + 1];
                for (var i = 0; i <= cnt; i++)
                {
                    var q = Lerp(from, to, (double)i / cnt);
                    var sd = index.Sd(q.X, q.Y);
                    cls[i] = read(sd);
                    take(q, sd);
                }

                var cursor = 0.0;
                var current = cls[0];
                for (var i = 1; i <= cnt; i++)
                {
                    if (cls[i] == current)
                    {
                        continue;
                    }

                    var lo = (double)(i - 1) / cnt;
                    var hi = (double)i / cnt;
                    // Bisect the interval where the class changed until it is under 1e-6 long or
                    // 30 halvings are done; lo stays on the old class, hi on the new one.
                    for (var n = 0; n < 30 && (hi - lo) * len > 1e-6; n++)
                    {
                        var m = (lo + hi) / 2;
                        var q = Lerp(from, to, m);
                        if (read(index.Sd(q.X, q.Y)) == current)
                        {
                            lo = m;
                        }
                        else
                        {
                            hi = m;
                        }
                    }

                    // The boundary is taken as the midpoint of the final bracket, and the next run
                    // starts exactly there so runs stay contiguous for Push to merge.
                    var f = (lo + hi) / 2;
                    Push(band0 + (cursor * len), band0 + (f * len), current, runs);
                    cursor = f;
                    current = cls[i];
                }

                // The last run always closes at the segment's end, so the segment's runs cover its
                // whole length.
                Push(band0 + (cursor * len), band0 + len, current, runs);
            }

            acc += len;
        }

        // With no runs at all the worst class stays Separated.
        var worst = StencilPenClass.Separated;
        foreach (var run in runs)
        {
            worst = StencilPenClasses.Worse(worst, run.Class);
        }

        // MinClearance is null when no point was read, for instance when every segment was
        // degenerate.
        return new StencilStrokeRuns(runs, worst, double.IsFinite(minC) ? minC : null, minAt, witnesses, approx);
    }

    /// <summary>
    /// Where a stroke's start point sits. The target is missing when it is given and no opening has it
    /// as key or part. The point is outside when it is not within the outer wall, and in material when
    /// no opening contains it. Otherwise the stroke is aligned when the opening holding the point matches
    /// the target, and in the wrong opening when it does not.
    /// </summary>
    public static (StencilPathAlign Align, string? Opening) Align(
        CookieCutterPoint start,
        string? target,
        Paths64 outer,
        IReadOnlyList<StencilOpening> openings)
    {
        ArgumentNullException.ThrowIfNull(outer);
        ArgumentNullException.ThrowIfNull(openings);
        // The first opening containing the point wins when openings overlap.
        var opening = openings.FirstOrDefault(o => CookieCutterPlanar.Contains(o.Region, start));
        // A missing target takes precedence over the point's position; the containing opening's
        // key is still reported.
        if (target is not null && !openings.Any(o => o.Key == target || o.Parts.Contains(target)))
        {
            return (StencilPathAlign.TargetMissing, opening?.Key);
        }

        if (!CookieCutterPlanar.Contains(outer, start))
        {
            return (StencilPathAlign.Outside, opening?.Key);
        }

        // Inside the outer wall but in no opening means the start point lies on material.
        if (opening is null)
        {
            return (StencilPathAlign.InMaterial, null);
        }

        return (
            target is null || opening.Parts.Contains(target) || opening.Key == target
                ? StencilPathAlign.Ok
                : StencilPathAlign.Other,
            opening.Key);
    }

    private static IReadOnlyList<double>? Finite(IReadOnlyList<double> cuts) =>
        cuts.All(double.IsFinite) ? cuts : null;

    /// <summary>
    /// Record one band, merging it into the last run when that run has the same class and ends where
    /// the band starts.
    /// </summary>
    private static void Push(double a, double b, StencilPenClass k, List<StencilPathRun> runs)
    {
        if (runs.Count > 0)
        {
            var last = runs[^1];
            // Runs merge only when the class matches and they meet within 1e-9; a gap or a
            // different class starts a new run.
            if (last.Class == k && Math.Abs(last.S1 - a) <= 1e-9)
            {
                runs[^1] = last with { S1 = b };
                return;
            }
        }

        runs.Add(new StencilPathRun(a, b, k));
    }

    private static CookieCutterPoint Lerp(CookieCutterPoint a, CookieCutterPoint b, double f)
    {
        return new CookieCutterPoint(a.X + ((b.X - a.X) * f), a.Y + ((b.Y - a.Y) * f));
    }

    private static double Distance(CookieCutterPoint a, CookieCutterPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    internal static IDisposable SamplingForTests()
    {
        // AsyncLocal keeps the override to the current async flow, so parallel tests do not see
        // each other's setting.
        ForceSampling.Value = true;
        return new Restore();
    }

    /// <summary>Forces even sampling instead of the index's cuts, for tests.</summary>
    private static readonly System.Threading.AsyncLocal<bool> ForceSampling = new();

    private sealed class Restore : IDisposable
    {
        public void Dispose()
        {
            // Disposal always resets to false rather than restoring an earlier value, so nested
            // scopes end together.
            ForceSampling.Value = false;
        }
    }
}

/// <summary>
/// One stroke's measurement: the runs of pen class along it, the worst class, the least clearance and
/// where it occurs, the penetrating witnesses, and whether even sampling was used.
/// </summary>
public sealed record StencilStrokeRuns(
    IReadOnlyList<StencilPathRun> Runs,
    StencilPenClass Worst,
    double? MinClearance,
    CookieCutterPoint? MinAt,
    IReadOnlyList<StencilPathWitness> Witnesses,
    bool Approx);
