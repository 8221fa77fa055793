/*
 * Memoizes napkin-ring geometry: offset regions, generic build results and assembled solid bodies,
 * each in its own size-limited store keyed by strings built from exact input values. Offset,
 * Region, Result and Body all go through Bounded.Get, which counts hits and misses in one pair of
 * counters shared by the three stores. Body skips the cache while a MutateForTests scope is
 * active, then rebuilds the mesh, mutates it and checks it again. Clear empties the stores but
 * leaves the counters unchanged.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Stencil;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>Machine-local, bounded memory for napkin-ring geometry. Regions, results and bodies are keyed by their resolved inputs; a hit returns the value stored on the first miss.</summary>
public static class NapkinRingGeometryCache
{
    /// <summary>
    /// Limits count entries, not memory: 512 regions, 128 results and 32 bodies.
    /// </summary>
    private static readonly Bounded<Paths64> Regions = new(512);
    private static readonly Bounded<object> Results = new(128);
    private static readonly Bounded<NapkinRingSolidResult> Bodies = new(32);

    /// <summary>Scoped test-only mesh replacer; bodies built under it are re-checked and never cached.</summary>
    private static readonly AsyncLocal<Func<CadMeshData, CadMeshData>?> Override = new();

    public static long Hits => Interlocked.Read(ref _hits);

    /// <summary>
    /// Every Bounded instance increments this one field, so Hits covers all three stores.
    /// </summary>
    private static long _hits;

    public static long Misses => Interlocked.Read(ref _misses);

    private static long _misses;

    /// <summary>True while a MutateForTests scope is active.</summary>
    public static bool HasTestOverride => Override.Value != null;

    public static void Clear()
    {
        Regions.Clear();
        Results.Clear();
        Bodies.Clear();
    }

    /// <summary>Clears this cache together with the stencil, hand-stamp and cookie-cutter geometry caches.</summary>
    public static void ClearAll()
    {
        Clear();
        StencilGeometryCache.Clear();
        HandStampGeometryCache.Clear();
        CookieCutterGeometryCache.Clear();
    }

    public static string GeoKey(Paths64 region) => CookieCutterGeometryCache.GeoKey(region);

    /// <summary>
    /// The "R" format gives each distinct double its own text, so keys never merge nearby values.
    /// The invariant culture keeps the decimal separator the same on every machine.
    /// </summary>
    public static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    public static Paths64 Offset(Paths64 region, double distance)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (!double.IsFinite(distance))
        {
            throw new ArgumentOutOfRangeException(nameof(distance));
        }

        // An empty region gets a new list on each call and is never stored.
        if (region.Count == 0)
        {
            return new Paths64();
        }

        // A distance of 0.5 gives the key "off|<geo>|0.5". The 0.01 tolerance is fixed, so it
        // stays out of the key.
        return Regions.Get("off|" + GeoKey(region) + "|" + Num(distance), () => CookieCutterShapes.RoundingOffset(region, distance, 0.01), store: true);
    }

    internal static Paths64 Region(string key, Func<Paths64> make) => Regions.Get(key, make, store: true);

    /// <summary>
    /// A key must always map to one type, because the cast to T throws when the stored object is of
    /// another type.
    /// </summary>
    internal static T Result<T>(string key, Func<T> make, bool store = true) where T : class => (T)Results.Get(key, make, store);

    /// <summary>The assembled annulus; with <paramref name="store" /> off the result is built but not kept in the cache.</summary>
    public static NapkinRingSolidResult Body(NapkinRingSolidPlan plan, bool store = true, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // AsyncLocal scopes the override to the current async flow, so other callers still use the
        // cache.
        Func<CadMeshData, CadMeshData>? mutate = Override.Value;
        if (mutate != null)
        {
            NapkinRingSolidResult raw = NapkinRingSolid.Build(plan, token);
            // The mutated mesh is checked again, so Valid, Volume and Problems describe the mesh
            // after mutation. SliceCount comes from the unmutated build.
            HandStampSolidResult checked_ = HandStampSolid.Check(mutate(raw.Mesh), [], token);
            return new NapkinRingSolidResult(plan, checked_.Mesh, checked_.Valid, checked_.Components, checked_.Volume, checked_.Box, checked_.Signature, checked_.Problems)
            {
                Faults = checked_.Faults,
                SliceCount = raw.SliceCount
            };
        }

        return Bodies.Get(LayersKey(plan), () => NapkinRingSolid.Build(plan, token), store);
    }

    /// <summary>Cache key built from the resolved input values, the point count, every layer and every plane of the plan.</summary>
    public static string LayersKey(NapkinRingSolidPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        NapkinRingSolidInput i = plan.Input;
        StringBuilder b = new("body|");
        // The order of these values fixes the key layout. Reordering them makes every existing key
        // miss.
        foreach (double v in new[] { i.A, i.B, i.Wall, i.Length, i.Fillet, i.PlaqueThickness, i.ReliefHeight, i.EngraveDepth })
        {
            _ = b.Append(Num(v)).Append(',');
        }

        _ = b.Append(plan.PointCount.ToString(CultureInfo.InvariantCulture)).Append('|').Append(i.Engraved ? '1' : '0').Append('|').Append(GeoKey(i.Plaque)).Append('|').Append(GeoKey(i.Content));
        foreach (NapkinRingSolidLayer layer in plan.Layers)
        {
            // The '§' and '^' markers open each layer and plane entry, so plans whose layer or
            // plane counts differ produce different keys.
            _ = b.Append('§').Append(Num(layer.Z0)).Append(',').Append(Num(layer.Z1)).Append(',').Append(((int)layer.Parts).ToString(CultureInfo.InvariantCulture)).Append(',').Append(GeoKey(layer.Region));
        }

        foreach (double p in plan.Planes)
        {
            _ = b.Append('^').Append(Num(p));
        }

        return b.ToString();
    }

    public static IDisposable MutateForTests(Func<CadMeshData, CadMeshData> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        // Saving the previous value lets nested scopes restore the outer override when disposed.
        Func<CadMeshData, CadMeshData>? before = Override.Value;
        Override.Value = mutate;
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>Bounded by entry count; the oldest entries are evicted first, and a value built with store off is returned uncached.</summary>
    private sealed class Bounded<T>(int limit) where T : class
    {
        private readonly int _limit = limit;
        private readonly ConcurrentDictionary<string, T> _map = new(StringComparer.Ordinal);
        private readonly ConcurrentQueue<string> _order = new();

        public T Get(string key, Func<T> make, bool store)
        {
            if (_map.TryGetValue(key, out T? found))
            {
                _ = Interlocked.Increment(ref _hits);
                return found;
            }

            _ = Interlocked.Increment(ref _misses);
            // make runs without a lock, so concurrent misses on one key may each build a value.
            // Only the first TryAdd is kept.
            T made = make();
            if (!store)
            {
                return made;
            }

            if (_map.TryAdd(key, made))
            {
                _order.Enqueue(key);
                // Eviction is first-in first-out. With a limit of 32, adding a 33rd key removes
                // the oldest one still queued.
                while (_map.Count > _limit && _order.TryDequeue(out string? old))
                {
                    _ = _map.TryRemove(old, out _);
                }

                return made;
            }

            // A caller that lost the race gets the winner's value. If that value has already been
            // evicted, it gets its own.
            return _map.TryGetValue(key, out T? won) ? won : made;
        }

        public void Clear()
        {
            _map.Clear();
            // The queue is drained so later evictions do not dequeue keys left over from before
            // the clear.
            while (_order.TryDequeue(out _))
            {
            }
        }
    }
}
