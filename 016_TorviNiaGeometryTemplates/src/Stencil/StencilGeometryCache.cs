using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Shared memoization for the expensive part of a stencil — the Clipper work on a region — and for
/// stencil results. Entries sit behind content-derived string keys, so an unchanged source is never
/// rebuilt. Builders stay pure; this is the only layer that knows caching exists.
///
/// The caches are bounded (FIFO eviction once full) so long-running clients do not grow without limit.
/// </summary>
public static class StencilGeometryCache
{
    private static long _hits;
    private static long _misses;

    /// <summary>
    /// Hit and miss counters across the region and result caches.
    ///
    /// Updated with Interlocked so concurrent geometry builds do not lose increments;
    /// Interlocked.Read gives an atomic read of the Int64 fields.
    /// </summary>
    public static long Hits => System.Threading.Interlocked.Read(ref _hits);
    public static long Misses => System.Threading.Interlocked.Read(ref _misses);

    /// <summary>Drops every cached region and stencil result.</summary>
    public static void Clear()
    {
        Regions.Clear();
        Results.Clear();
    }

    /// <summary>
    /// Drops every cache this assembly owns — the stencil regions/results plus the cut-solid, the
    /// hand-stamp and the cookie-cutter geometry caches — returning the process to a known-cold state.
    /// Callers in other assemblies use this one door instead of reaching into those caches directly.
    /// </summary>
    public static void ClearAll()
    {
        // Each cache is cleared on its own, so a concurrent build can refill one before the rest
        // are cleared.
        Clear();
        StencilSolid.ClearCache();
        HandStamp.HandStampGeometryCache.Clear();
        CookieCutter.CookieCutterGeometryCache.Clear();
    }

    /// <summary>
    /// Content-addressed identity of a geometry region (same path set ⇒ same key), as computed by the
    /// cookie-cutter geometry cache. Ring data without a Paths64 form uses <see cref="RingsKey"/>.
    /// </summary>
    public static string GeoKey(Clipper2Lib.Paths64 region) {
        return CookieCutter.CookieCutterGeometryCache.GeoKey(region); }

    /// <summary>
    /// Content-addressed identity of ring data (<c>IEnumerable&lt;IReadOnlyList&lt;CookieCutterPoint&gt;&gt;</c>):
    /// a SHA-256 over each point's coordinates, with a separator after every ring. Same content ⇒ same key.
    /// </summary>
    public static string RingsKey(System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<CookieCutterPoint>>? rings)
    {
        // SHA-256 over the little-endian bytes; a null ring list is a valid (empty) identity.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> buf = stackalloc byte[16];
        if (rings == null)
        {
            // A null list hashes a 16-byte 0xEE block, which no separator-only input produces, so
            // null and an empty ring list get different keys.
            buf.Fill(0xEE); sha.AppendData(buf);
            return Convert.ToHexStringLower(sha.GetHashAndReset());
        }
        foreach (var ring in rings)
        {
            if (ring != null) foreach (var p in ring)
            {
                // Each point takes 16 bytes, X in the first 8 and Y in the last 8, in the
                // platform's byte order.
                BitConverter.TryWriteBytes(buf[..8], p.X);
                BitConverter.TryWriteBytes(buf[8..], p.Y);
                sha.AppendData(buf);
            }
            // Hashing a 0xFF block after every ring, even an empty or null one, keeps ring
            // boundaries in the key: two rings of one point each differ from one ring of two
            // points.
            buf.Fill(0xFF); sha.AppendData(buf); // ring separator
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>
    /// Round-trip-stable (“R”) invariant-culture text of a number for use inside a geometry / region key,
    /// so the same value is the same key token everywhere.
    /// </summary>
    public static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// The memoized <see cref="CookieCutter.CookieCutterShapes.RoundingOffset"/> of a region by
    /// <paramref name="distance"/>, keyed on <c>off|</c> ⊕ <see cref="GeoKey"/> ⊕ <see cref="Num"/>(distance).
    /// An empty region yields a new empty path set.
    /// </summary>
    public static Clipper2Lib.Paths64 Offset(Clipper2Lib.Paths64 region, double distance) {
        System.ArgumentNullException.ThrowIfNull(region);
        // NaN or infinity would give a key token such as "NaN" and a meaningless offset, so they
        // are rejected before any key is built.
        if (!double.IsFinite(distance)) throw new System.ArgumentOutOfRangeException(nameof(distance));
        // An empty region never reaches the cache, and each call returns its own new path set, so
        // callers may change it without affecting others.
        return region.Count == 0 ? new Clipper2Lib.Paths64()
            : Region("off|" + GeoKey(region) + "|" + Num(distance),
                     () => CookieCutter.CookieCutterShapes.RoundingOffset(region, distance, 0.01));
    }

    /// <summary>Returns the shared memoized region for <paramref name="key"/>, building it once with
    /// <paramref name="make"/>. Request-local solids/drawings only project this shared region afterward.</summary>
    public static Clipper2Lib.Paths64 Region(string key, System.Func<Clipper2Lib.Paths64> make) => Regions.Get(key, make);

    /// <summary>
    /// The cast relies on each key always being built by a make returning the same type; reusing a
    /// key for another T throws InvalidCastException.
    /// </summary>
    internal static T Result<T>(string key, System.Func<T> make) where T : class => (T)Results.Get(key, make);

    private static readonly Bounded<Clipper2Lib.Paths64> Regions = new(768);
    private static readonly Bounded<object> Results = new(64);

    /// <summary>Tiny bounded thread-safe LRU-ish cache (FIFO eviction once full). Values are immutable
    /// region/result data, so sharing the reference across threads/requests is safe.</summary>
    private sealed class Bounded<T>(int limit) where T : class
    {
        private readonly ConcurrentDictionary<string, T> _map = new(StringComparer.Ordinal);
        private readonly ConcurrentQueue<string> _order = new();

        public T Get(string key, System.Func<T> make)
        {
            if (_map.TryGetValue(key, out var hit)) { Interlocked.Increment(ref _hits); return hit; }
            Interlocked.Increment(ref _misses);
            // A key missing or evicted gets built by make() on every call, so make must be
            // side-effect free; two threads missing together may both build, and only one copy is
            // kept.
            var made = make(); // build outside the lock; rare contention re-builds, never corrupts
            // TryAdd inserts only if the key was absent, so a key is enqueued exactly once per
            // insertion. A losing racer returns the winner's value when it is still present.
            if (_map.TryAdd(key, made))
            {
                _order.Enqueue(key);
                while (_map.Count > limit && _order.TryDequeue(out var old)) _map.TryRemove(old, out _);
                return made;
            }
            // If the winner was already evicted between TryAdd and this lookup, the caller still
            // gets its own freshly built value, which is simply not cached.
            return _map.TryGetValue(key, out var raced) ? raced : made;
        }

        public void Clear()
        {
            // Clearing the map before the queue while other threads insert can leave stale keys
            // queued; removing them later is harmless because TryRemove on an absent key does
            // nothing.
            _map.Clear();
            while (_order.TryDequeue(out _)) { }
        }
    }
}
