using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;
using System.Collections.Concurrent;
using System.Linq;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Strict solid of a stencil plate: the design outline extruded to a
/// flat body [0,thickness] and run through the strict mesh gates.
/// Cached on a geometry-and-thickness identity.
/// </summary>
public static class StencilSolid
{
    // Contextual test-only mesh mutation, as HandStampSolid.
    private static readonly AsyncLocal<Func<CadMeshData, CadMeshData>?> Override = new();
    private static readonly ConcurrentDictionary<string, StencilSolidResult> Cache = new(StringComparer.Ordinal);
    private static readonly ConcurrentQueue<string> Order = new();
    private const int CacheLimit = 48;
    private const double MinMeshEdge = 1e-5;

    /// <summary>
    /// Installs a model-stage mutation applied after a successful
    /// build and before the stencil gates, in the current async flow;
    /// dispose restores the prior state.
    /// </summary>
    public static IDisposable MutateForTests(Func<CadMeshData, CadMeshData> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        Func<CadMeshData, CadMeshData>? before = Override.Value;
        Override.Value = mutate;
        // Captures the previous value so nested overrides unwind in order when disposed.
        return new Restore(() => Override.Value = before);
    }

    /// <summary>True only under an installed test-mesh override.</summary>
    public static bool HasTestOverride => Override.Value is not null;

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>Drops the cache (tests).</summary>
    public static void ClearCache()
    {
        Cache.Clear();
        while (Order.TryDequeue(out _))
        {
        }
    }

    /// <summary>
    /// Strict solid for the accepted outline and thickness.
    /// </summary>
    public static StencilSolidResult Build(Paths64 material, double thickness,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(material);
        // Under a test override the cache is skipped both ways, so a mutated mesh never enters the
        // cache and a cached mesh is never returned unmutated.
        Func<CadMeshData, CadMeshData>? test = Override.Value;
        if (test is not null)
        {
            StencilSolidResult core = BuildCore(material, thickness, token);
            return Check(test(core.Mesh), core.Problems, token);
        }

        // The key joins the geometry identity and the formatted thickness, so the same outline at
        // a different thickness gets its own entry.
        string key = StencilGeometryCache.GeoKey(material) + "|"
            + StencilGeometryCache.Num(thickness);
        if (Cache.TryGetValue(key, out StencilSolidResult? cached))
        {
            return cached;
        }

        StencilSolidResult result = BuildCore(material, thickness, token);
        // If another thread added the key first, this result is returned but not enqueued, so each
        // key sits in Order at most once.
        if (Cache.TryAdd(key, result))
        {
            Order.Enqueue(key);
            // Eviction is first-in-first-out by insertion, not by use; the cache can briefly
            // exceed 48 entries while threads race.
            while (Cache.Count > CacheLimit && Order.TryDequeue(out string? old))
            {
                Cache.TryRemove(old, out _);
            }
        }

        return result;
    }

    /// <summary>
    /// Gate-only build that bypasses the cache and any test override.
    /// </summary>
    internal static bool Passes(Paths64 material, double thickness) =>
        BuildCore(material, thickness, CancellationToken.None).Valid;

    /// <summary>Runs the strict mesh gates on a given mesh.</summary>
    public static StencilSolidResult Check(CadMeshData mesh,
        IReadOnlyList<string> prior, CancellationToken token = default)
    {
        HandStampSolidResult result = HandStampSolid.Check(mesh, prior, token);
        return new StencilSolidResult(
            result.Mesh,
            result.Valid,
            result.Components,
            result.Volume,
            result.Signature,
            new StencilBox3(result.Box.X0, result.Box.X1, result.Box.Y0,
                result.Box.Y1, result.Box.Z0, result.Box.Z1),
            result.Problems)
        {
            Faults = result.Faults,
        };
    }

    private static StencilSolidResult BuildCore(Paths64 material,
        double thickness, CancellationToken token)
    {
        // Design rings can carry near-coincident points; the mesh must
        // never carry a near-zero fold, so such points are merged
        // before extrusion.
        PlanterSolid box = PlanterSolid.Build(
            [PlanterLayer.Prism("plate", "plate", 0, thickness,
                Compact(material))],
            true, token);
        List<string> problems = new(box.Problems);
        // When the extrusion is invalid but reports no reason, one code is added, with open edges
        // taking priority over duplicate edges, then volume.
        if (!box.Valid && problems.Count == 0)
        {
            problems.Add(box.OpenEdges > 0
                ? "mesh.open"
                : (box.DuplicateEdges > 0 ? "mesh.duplicate" : "mesh.volume"));
        }

        return Check(box.Mesh, problems, token);
    }

    // Merges consecutive near-coincident vertices in each ring that has
    // any, drops the ring if fewer than three points remain, and
    // returns the input unchanged if nothing folds.
    private static Paths64 Compact(Paths64 region)
    {
        // Threshold in integer path units; points within this distance of the next vertex count as
        // coincident and are merged.
        const long Coincide = 10737;
        long limit = Coincide;
        bool Near(Point64 a, Point64 b)
        {
            long dx = a.X - b.X;
            long dy = a.Y - b.Y;
            // The per-axis check rejects distant pairs before squaring, so dx*dx and dy*dy are
            // only computed when both deltas are at most the limit and cannot overflow.
            return Math.Abs(dx) <= limit && Math.Abs(dy) <= limit
                && dx * dx + dy * dy <= limit * limit;
        }

        Paths64? builder = null;
        for (int index = 0; index < region.Count; index++)
        {
            Path64 ring = region[index];
            bool folds = false;
            for (int j = 0; j < ring.Count && !folds; j++)
            {
                // The modulo wraps the last vertex back to the first so the closing edge is also
                // tested.
                folds = Near(ring[j], ring[(j + 1) % ring.Count]);
            }

            if (!folds)
            {
                builder?.Add(ring);
                continue;
            }

            // Copy-on-first-fold: earlier rings had no fold and are taken as they are, so an
            // outline with no fold returns the same instance without allocating.
            builder ??= [.. region.Take(index)];
            Path64 clean = new(ring.Count);
            foreach (Point64 pt in ring)
            {
                if (clean.Count == 0 || !Near(clean[^1], pt))
                {
                    clean.Add(pt);
                }
            }

            // Rings are closed, so the last point is also compared with the first; trimming stops
            // at one point so a ring that collapses entirely ends up below three points and is
            // dropped.
            while (clean.Count > 1 && Near(clean[^1], clean[0]))
            {
                clean.RemoveAt(clean.Count - 1);
            }

            if (clean.Count >= 3)
            {
                builder.Add(clean);
            }
        }

        return builder ?? region;
    }
}
