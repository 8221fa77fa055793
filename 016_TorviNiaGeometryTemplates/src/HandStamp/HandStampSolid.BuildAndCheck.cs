/*
 * Turns a stack of stamp layers into a closed triangle mesh and grades it. Build first looks in a
 * cache shared across threads and keyed by the layers. On a miss, BuildCore runs one pass through
 * the planter solid builder. If that mesh is invalid, it retries once after NodeCrossings inserts
 * matching vertices into the outlines of layers whose faces touch. Every pass ends in Check, which
 * adds problem and fault keys and packages volume, bounds, component count and fingerprint. A test
 * hook scoped to the current async flow can replace the built mesh before Check, and while it is
 * set the cache is bypassed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Clipper2Lib;
using TorviNia.Core.Exporting;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.Planter;
using PlanterSolidBuilder = TorviNia.Geometry.Templates.Planter.PlanterSolid;
using PlanterLayerPart = TorviNia.Geometry.Templates.Planter.PlanterLayer;

namespace TorviNia.Geometry.Templates.HandStamp;

public static class HandStampSolid
{
    /// <summary>
    /// Most results kept; once the count passes this, the oldest keys in Order are evicted first.
    /// </summary>
    private const int CacheLimit = 48;
    /// <summary>
    /// In region coordinates: how far a point may lie off an edge, perpendicular to it or outside
    /// its bounding box, and still be inserted onto it.
    /// </summary>
    private const double NodeTolerance = 4.0;
    /// <summary>
    /// Points within this distance of either end of an edge are skipped, so a point equal to an
    /// existing vertex is never inserted again.
    /// </summary>
    private const double NodeEndClearance = 2.0;

    /// <summary>
    /// Cache and Order form a first-in, first-out cache; Order records each key once, in the order
    /// it was added.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HandStampSolidResult> Cache = new(StringComparer.Ordinal);
    private static readonly ConcurrentQueue<string> Order = new();
    /// <summary>
    /// AsyncLocal, so an override set in one test flows only to that call's async continuations and
    /// not to other threads.
    /// </summary>
    private static readonly AsyncLocal<Func<CadMeshData, CadMeshData>?> Override = new();

    public static IDisposable MutateForTests(Func<CadMeshData, CadMeshData> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        // Saving the previous value lets nested overrides unwind in reverse order as their handles
        // are disposed.
        var before = Override.Value;
        Override.Value = mutate;
        return new Restore(() => Override.Value = before);
    }

    public static bool HasTestOverride => Override.Value is not null;

    public static void ClearCache()
    {
        Cache.Clear();
        while (Order.TryDequeue(out _)) { }
    }

    public static HandStampSolidResult Build(
        IReadOnlyList<HandStampLayer> layers,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // With an override, the result is built without the cache and never stored. The pass's
        // problems are carried into the recheck of the mutated mesh.
        var mutate = Override.Value;
        if (mutate is not null)
        {
            var built = BuildCore(layers, token);
            return Check(mutate(built.Mesh), built.Problems, token);
        }
        var key = HandStampLayers.Key(layers);
        if (Cache.TryGetValue(key, out var cached)) return cached;
        var result = BuildCore(layers, token);
        // Only the caller whose TryAdd wins enqueues the key, so a key built by two threads at
        // once is recorded once; the losing caller returns its own result.
        if (Cache.TryAdd(key, result))
        {
            Order.Enqueue(key);
            // Evicts the oldest keys until the count is back at the limit; for example, the 49th
            // addition removes the first key queued.
            while (Cache.Count > CacheLimit && Order.TryDequeue(out var old))
                Cache.TryRemove(old, out _);
        }

        return result;
    }

    private static HandStampSolidResult BuildCore(
        IReadOnlyList<HandStampLayer> layers,
        CancellationToken token)
    {
        var first = BuildPass(layers, token);
        if (first.Valid) return first;
        // Null means no vertex was inserted, so a second pass would repeat the first and is
        // skipped.
        var separated = NodeCrossings(layers, token);
        if (separated is null) return first;
        var second = BuildPass(separated, token);
        // The retry is kept only if valid; otherwise the first pass's mesh and problems are
        // returned.
        return second.Valid ? second : first;
    }

    private static HandStampSolidResult BuildPass(
        IReadOnlyList<HandStampLayer> layers,
        CancellationToken token)
    {
        // Each layer becomes a prism between Z0 and Z1. Its part name is the kind key followed by
        // the invariant-culture step, so steps of one kind stay distinct.
        var source = PlanterSolidBuilder.Build(
            layers.Select(l => PlanterLayerPart.Prism(
                HandStampLayers.PartKey(l.Kind) + l.Step.ToString(CultureInfo.InvariantCulture),
                HandStampLayers.PartKey(l.Kind),
                l.Z0, l.Z1, l.Region)).ToList(), terminating: true, token: token);
        var problems = new List<string>(source.Problems);
        // When the builder reports invalid without a reason, one key is chosen in priority order:
        // open edges, then duplicate edges, else volume.
        if (!source.Valid && problems.Count == 0)
            problems.Add(source.OpenEdges > 0 ? "mesh.open" :
                source.DuplicateEdges > 0 ? "mesh.duplicate" : "mesh.volume");
        return Check(source.Mesh, problems, token);
    }

    // Collinear faces may share only one or two coordinates and can still cut through one another between them.
    internal static IReadOnlyList<HandStampLayer>? NodeCrossings(
        IReadOnlyList<HandStampLayer> layers,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // A NonZero union merges overlapping paths within each region before outlines are
        // compared.
        var regions = layers.Select(l => Clipper.Union(l.Region, FillRule.NonZero)).ToArray();
        var added = 0;
        // At most three rounds; a round that inserts nothing ends the loop, since later rounds
        // would see the same outlines.
        for (var round = 0; round < 3; round++)
        {
            var before = added;
            for (var index = 0; index + 1 < layers.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                // Only layers whose faces meet at the same height are compared. The test reads the
                // original layers, while regions carry points inserted so far.
                if (layers[index].Z1 != layers[index + 1].Z0) continue;
                var below = regions[index]; var above = regions[index + 1];
                var belowPoints = new HashSet<Point64>(below.SelectMany(p => p));
                var abovePoints = new HashSet<Point64>(above.SelectMany(p => p));
                var known = new HashSet<Point64>(belowPoints.Concat(abovePoints));
                // Vertices of the two one-sided differences that lie in neither outline are where
                // the outlines' edges cross.
                var nodes = Clipper.Difference(below, above, FillRule.NonZero)
                    .Concat(Clipper.Difference(above, below, FillRule.NonZero))
                    .SelectMany(p => p).Where(p => !known.Contains(p)).Distinct().ToList();
                // Each side gets those crossings plus the other side's vertices it lacks, so both
                // faces of the shared plane end up with matching vertices.
                var abovePending = nodes.Concat(belowPoints.Where(p => !abovePoints.Contains(p))).Distinct().ToList();
                var belowPending = nodes.Concat(abovePoints.Where(p => !belowPoints.Contains(p))).Distinct().ToList();
                if (abovePending.Count == 0 && belowPending.Count == 0) continue;
                // regions[index + 1] is updated here and then read as the lower outline of the
                // next pair in the same round.
                regions[index] = InsertPoints(regions[index], belowPending, ref added);
                regions[index + 1] = InsertPoints(regions[index + 1], abovePending, ref added);
            }
            if (added == before) break;
        }
        return added == 0 ? null : layers.Select((layer, index) =>
            layer with { Region = regions[index] }).ToArray();
    }

    private static Paths64 InsertPoints(Paths64 region, List<Point64> points, ref int added)
    {
        // Points grouped by target edge, keyed by path index and the index of the edge's start
        // vertex.
        var pending = new Dictionary<(int Path, int Edge), List<Point64>>();
        foreach (var point in points)
        {
            var best = (Path: -1, Edge: -1, Error: double.MaxValue);
            for (var pathIndex = 0; pathIndex < region.Count; pathIndex++)
            {
                var path = region[pathIndex];
                for (var edgeIndex = 0; edgeIndex < path.Count; edgeIndex++)
                {
                    var start = path[edgeIndex];
                    var end = path[(edgeIndex + 1) % path.Count];
                    // Cheap bounding-box reject before the projection arithmetic.
                    if (point.X < Math.Min(start.X, end.X) - NodeTolerance ||
                        point.X > Math.Max(start.X, end.X) + NodeTolerance ||
                        point.Y < Math.Min(start.Y, end.Y) - NodeTolerance ||
                        point.Y > Math.Max(start.Y, end.Y) + NodeTolerance) continue;
                    var dx = end.X - (double)start.X; var dy = end.Y - (double)start.Y;
                    var lengthSq = dx * dx + dy * dy;
                    // Zero-length edges from repeated vertices are skipped to avoid dividing by
                    // zero.
                    if (lengthSq <= 0) continue;
                    var px = point.X - (double)start.X; var py = point.Y - (double)start.Y;
                    var t = (px * dx + py * dy) / lengthSq;
                    var cross = Math.Abs(dx * py - dy * px) / Math.Sqrt(lengthSq);
                    var startDistance = Math.Sqrt(px * px + py * py);
                    var endDistance = Math.Sqrt((point.X - (double)end.X) * (point.X - (double)end.X) +
                                                (point.Y - (double)end.Y) * (point.Y - (double)end.Y));
                    // Example: edge (0,0) to (100,0) and point (40,3) give t = 0.4, cross = 3,
                    // start distance about 40.1 and end distance about 60.1, so the point is
                    // accepted. Among accepted edges, the one with the smallest cross wins.
                    if (t <= 0 || t >= 1 || cross > NodeTolerance ||
                        startDistance <= NodeEndClearance || endDistance <= NodeEndClearance ||
                        cross >= best.Error) continue;
                    best = (pathIndex, edgeIndex, cross);
                }
            }
            // A point no edge accepts is dropped and not counted in added.
            if (best.Path < 0) continue;
            if (!pending.TryGetValue((best.Path, best.Edge), out var list))
                pending[(best.Path, best.Edge)] = list = [];
            list.Add(point);
        }
        // Returns the input unchanged when nothing was placed.
        if (pending.Count == 0) return region;
        var output = new Paths64(region.Count);
        for (var pathIndex = 0; pathIndex < region.Count; pathIndex++)
        {
            var path = region[pathIndex];
            var rebuilt = new Path64(path.Count + 4);
            for (var index = 0; index < path.Count; index++)
            {
                rebuilt.Add(path[index]);
                if (!pending.TryGetValue((pathIndex, index), out var nodes)) continue;
                var start = path[index]; var end = path[(index + 1) % path.Count];
                var dx = end.X - (double)start.X; var dy = end.Y - (double)start.Y;
                // Nodes go after the edge's start vertex, ordered by their projection along the
                // edge, so several points on one edge run from start to end. The last edge wraps
                // to path[0].
                rebuilt.AddRange(nodes.OrderBy(q => (q.X - (double)start.X) * dx + (q.Y - (double)start.Y) * dy));
                added += nodes.Count;
            }
            output.Add(rebuilt);
        }
        return output;
    }

    public static HandStampSolidResult Check(
        CadMeshData mesh, IReadOnlyList<string> prior, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(prior);
        // problems decides validity. faults holds only short keys of the form mesh. followed by
        // letters, taken from prior and added below.
        var problems = new List<string>(prior);
        var faults = new List<string>(prior.Where(IsFaultKey));
        var indexUnsafe = false;
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException error)
        {
            problems.Add(error.Message);
            // Flags failed validation so a more specific fault can be chosen once topology and
            // volume are known.
            indexUnsafe = true;
        }
        var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        // Open and volume problems are added only when nothing is reported yet, so the first
        // reason stays first; faults below record every topology defect found.
        if (!topology.IsWatertight && problems.Count == 0) problems.Add("mesh.open");
        var volume = PlanterGeometry.Volume(mesh);
        // !(volume > 0) also catches a NaN volume.
        if (!(volume > 0) && problems.Count == 0) problems.Add("mesh.volume");
        if (topology.BoundaryEdgeCount > 0) faults.Add("mesh.open");
        if (topology.NonManifoldEdgeCount > 0) faults.Add("mesh.nonManifold");
        if (topology.InconsistentWindingEdgeCount > 0) faults.Add("mesh.winding");
        if (!(volume > 0)) faults.Add("mesh.volume");
        // Degenerate or export is reported only when validation failed and no topology or volume
        // fault already explains it.
        if (indexUnsafe && faults.Count == 0)
            faults.Add(HasDegenerateTriangle(mesh) ? "mesh.degenerate" : "mesh.export");
        // Makes sure an invalid result carries at least one fault key.
        if (problems.Count > 0 && faults.Count == 0) faults.Add("mesh.export");
        // An empty mesh gets a zero box instead of calling Bounds.
        var (min, max) = mesh.Vertices.Length == 0 ? (CadVector3.Zero, CadVector3.Zero) : PlanterGeometry.Bounds(mesh);
        var box = new HandStampBox3(min.X, max.X, min.Y, max.Y, min.Z, max.Z);
        // Valid only when no problem was recorded. A valid result has empty Faults; an invalid one
        // lists its faults once each.
        return new HandStampSolidResult(
            mesh, problems.Count == 0, topology.ConnectedComponentCount, volume,
            PlanterGeometry.LocalFingerprint(mesh), box, problems.AsReadOnly())
        { Faults = problems.Count == 0 ? [] : faults.Distinct(StringComparer.Ordinal).ToArray() };
    }

    private static bool HasDegenerateTriangle(CadMeshData mesh)
    {
        var triangles = mesh.TriangleIndices;
        // Walks whole triples only; one or two trailing indices are ignored.
        for (var index = 0; index + 2 < triangles.Length; index += 3)
            if (CadTriangleGeometry.IsDegenerate(
                    mesh.Vertices[triangles[index]].Position,
                    mesh.Vertices[triangles[index + 1]].Position,
                    mesh.Vertices[triangles[index + 2]].Position))
                return true;
        return false;
    }

    /// <summary>
    /// Example: "mesh.open" qualifies, while "mesh.open edge" or a validator message does not.
    /// </summary>
    private static bool IsFaultKey(string problem) =>
        problem.Length > 5 && problem.StartsWith("mesh.", StringComparison.Ordinal) &&
        problem[5..].All(char.IsAsciiLetter);

    /// <summary>
    /// Handle returned by MutateForTests; each Dispose call runs the restore action.
    /// </summary>
    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
