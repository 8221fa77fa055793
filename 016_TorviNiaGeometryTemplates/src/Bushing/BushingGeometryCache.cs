/*
 * Holds bushing geometry and evaluation results in two process-wide maps of bounded size that
 * every caller shares. Geometry builds a solid, then adds a readback and verdict only when the
 * solid allows it. The string keys hold every input that affects the outcome, so an equal key
 * means the entry can be reused. Both maps count into one pair of hit and miss counters, and Clear
 * empties the maps but leaves the counters as they are.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>SOLIDHD Slice 4 transparent memory cache for generic bushing geometry and evaluation.</summary>
public static class BushingGeometryCache
{
    public const int GeometryLimit = 48;
    public const int ResultLimit = 64;

    private static readonly Bounded<BushingGeometry> Geometries = new (GeometryLimit);
    private static readonly Bounded<object> Results = new (ResultLimit);
    /// <summary>
    /// Shared by both Bounded instances, so the totals mix geometry and result lookups.
    /// </summary>
    private static long _hits;
    private static long _misses;

    public static long Hits => Interlocked.Read(ref _hits);
    public static long Misses => Interlocked.Read(ref _misses);
    public static int GeometryCount => Geometries.Count;
    public static int ResultCount => Results.Count;

    public static void Clear()
    {
        Geometries.Clear();
        Results.Clear();
    }

    /// <summary>Stable key: rule, variant and every dimension in round-trip form.</summary>
    public static string GeometryKey(BushingChain chain, int rule)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var sb = new StringBuilder("g|");
        // Round-trip format with the invariant culture keeps keys independent of locale and keeps
        // doubles that differ only slightly apart.
        void Add(string name, double value) => sb.Append('|').Append(name).Append('=')
            .Append(value.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(rule.ToString(CultureInfo.InvariantCulture)).Append('|').Append(chain.IsS02 ? "S02" : "S01");
        Add("d0", chain.D0);
        Add("dD", chain.DeltaD);
        Add("D", chain.D);
        Add("L", chain.L);
        Add("cA", chain.ChamferA);
        Add("cB", chain.ChamferB);
        // The flange values join the key only for S02, so an S01 chain's key ignores Df and Tf.
        if (chain.IsS02)
        {
            Add("Df", chain.Df);
            Add("tf", chain.Tf);
        }
        return sb.ToString();
    }

    /// <summary>
    /// With store false the key is still looked up and counted, but a freshly built geometry is
    /// returned without being published.
    /// </summary>
    public static BushingGeometry Geometry(BushingChain chain, int rule, bool store = true,
        CancellationToken token = default) =>
        Geometries.Get(GeometryKey(chain, rule), () => Build(chain, token), store);

    public static BushingGeometry Build(BushingChain chain, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var solid = BushingSolid.Build(chain, token);
        // Throws before readback, so a build cancelled late reaches neither the readback nor the
        // cache.
        token.ThrowIfCancellationRequested();
        return WithReadback(chain, solid);
    }

    public static BushingGeometry WithReadback(BushingChain chain, BushingSolidResult solid)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(solid);
        // Any failed condition, or a null minimum wall, yields a geometry built from the solid
        // alone, without readback or verdict.
        if (!solid.Supported || !solid.Valid || solid.Indexed is null
            || BushingMechanics.WallMin(chain) is not { } wall)
        {
            return new BushingGeometry(solid);
        }
        var readback = BushingReadback.Read(
            solid.Indexed, chain, BushingReadbackSource.Mesh, solid.Segments);
        return new BushingGeometry(solid, readback, BushingReadback.Verdict(chain, readback, wall));
    }

    /// <summary>
    /// Complete evaluation input key: effective rule, known status, resolver keys,
    /// unknown values and the length-prefixed raw-input map (ordinal key order).
    /// </summary>
    public static string ResultKey(BushingInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var rule = inputs.EffectiveRule;
        var sb = new StringBuilder("e|");
        sb.Append(rule.ToString(CultureInfo.InvariantCulture))
            .Append(BushingGeometryRules.IsKnown(rule) ? ":k|" : ":u|")
            .Append(BushingParameterResolver.InputKey(inputs.Values)).Append("|raw|");
        if (inputs.Raw is { } raw)
        {
            // Ordinal order makes the key independent of the map's enumeration order. The length
            // prefix marks where each value ends, so "a" with "b=c" becomes a=3:b=c followed by
            // the unit separator.
            foreach (var (key, value) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                sb.Append(key).Append('=').Append(value.Length.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(value).Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>
    /// A key must always be used with one result type, or the cast throws InvalidCastException.
    /// </summary>
    internal static T Result<T>(string key, Func<T> make, bool store) where T : class =>
        (T)Results.Get(key, make, store);

    internal static bool HasResult(string key) => Results.Contains(key);

    /// <summary>Small insertion-limited map; double-checked so concurrent builds of one key publish the first.</summary>
    private sealed class Bounded<T> where T : class
    {
        private readonly int _limit;
        private readonly ConcurrentDictionary<string, T> _map;
        private readonly ConcurrentQueue<string> _order;

        public Bounded(int limit)
        {
            _limit = limit;
            _map = new ConcurrentDictionary<string, T>(StringComparer.Ordinal);
            _order = new ConcurrentQueue<string>();
        }

        public int Count => _map.Count;
        public bool Contains(string key) => _map.ContainsKey(key);

        public T Get(string key, Func<T> make, bool store)
        {
            if (_map.TryGetValue(key, out var hit))
            {
                Interlocked.Increment(ref _hits);
                return hit;
            }
            Interlocked.Increment(ref _misses);
            // make runs outside any lock, so concurrent misses on one key may each build, and each
            // counts as a miss.
            var made = make();
            if (!store)
                return made;
            if (_map.TryAdd(key, made))
            {
                _order.Enqueue(key);
                // Eviction goes by insertion order, not by use. With the limit of 48, adding the
                // 49th key removes the oldest one.
                while (_map.Count > _limit && _order.TryDequeue(out var old))
                    _map.TryRemove(old, out _);
                return made;
            }
            // Concurrent builds of the same key: the already-published instance is returned
            // so callers read identical results.
            return _map.TryGetValue(key, out var published) ? published : made;
        }

        public void Clear()
        {
            _map.Clear();
            // Draining the queue stops old keys from later evicting entries that were re-added
            // after Clear.
            while (_order.TryDequeue(out _)) { }
        }
    }
}
