/*
 * Memoizes expensive geometry results (offset regions, text layouts, outer outlines, layer sets,
 * necks, poles, solids) in seven size-bounded, thread-safe caches keyed by strings. Callers build
 * a key, often from GeoKey of a region plus round-tripped parameters and a StoreId, and pass a
 * factory that runs only on a miss. All caches share one pair of hit and miss counters. Eviction
 * is first-in-first-out by insertion, not by recent use.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public static class CookieCutterGeometryCache
{
    /// <summary>
    /// Capacity of the region cache only; the other caches set their own smaller limits where they
    /// are created at the bottom.
    /// </summary>
    private const int Limit = 512;
    private static long _storeSeq;
    private static long _hits;
    private static long _misses;
    /// <summary>
    /// Totals are summed across all seven caches and are not reset by Clear.
    /// </summary>
    public static long Hits => Interlocked.Read(in _hits);
    public static long Misses => Interlocked.Read(in _misses);

    /// <summary>
    /// Empties every cache, so later lookups rebuild through their factories; the hit and miss
    /// counters keep counting.
    /// </summary>
    public static void Clear()
    {
        Regions.Clear();
        Texts.Clear();
        Outers.Clear();
        LayerSets.Clear();
        NeckSets.Clear();
        Poles.Clear();
        Solids.Clear();
    }

    /// <summary>
    /// Hashes each point as 16 bytes (X then Y as 64-bit integers) into SHA-256 and returns
    /// lowercase hex, so equal coordinates in equal order give equal keys.
    /// </summary>
    public static string GeoKey(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> buffer = stackalloc byte[16];
        foreach (var path in region)
        {
            foreach (var point in path)
            {
                BitConverter.TryWriteBytes(buffer[..8], point.X);
                BitConverter.TryWriteBytes(buffer[8..], point.Y);
                hash.AppendData(buffer);
            }
            // A 16-byte all-0xff block after each path marks the path boundary, so one path [a,b]
            // hashes differently from two paths [a] and [b].
            buffer.Fill(0xff);
            hash.AppendData(buffer);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Weak keys let a store be collected while it holds an id, and the id stays fixed for as long
    /// as the instance lives.
    /// </summary>
    private static readonly ConditionalWeakTable<CookieCutterAssetStore, string> StoreIds = new();

    /// <summary>
    /// Returns "emb" for null or the embedded store, and otherwise a per-instance id such as "s1"
    /// or "s2" taken from a shared counter.
    /// </summary>
    public static string StoreId(CookieCutterAssetStore? store)
    {
        if (store is null || ReferenceEquals(store, CookieCutterAssetStore.Embedded))
        {
            return "emb";
        }

        return StoreIds.GetValue(store, _ =>
            "s" + Interlocked.Increment(ref _storeSeq).ToString(CultureInfo.InvariantCulture));
    }

    public static Paths64 Offset(Paths64 region, double distance)
    {
        ArgumentNullException.ThrowIfNull(region);
        // The distance goes through the resolver's round-trip formatting, so distances that differ
        // even slightly get separate entries.
        var key = "off|" + GeoKey(region) + "|" + CookieCutterParameterResolver.RoundTrip(distance);
        return Region(key, () => CookieCutterShapes.RoundingOffset(region, distance, 0.01));
    }

    public static Paths64 Region(string key, Func<Paths64> make) => Regions.Get(key, make);
    internal static CookieCutterTextLayout Text(string key, Func<CookieCutterTextLayout> make) => Texts.Get(key, make);
    internal static CookieCutterOuterResult Outer(string key, Func<CookieCutterOuterResult> make) => Outers.Get(key, make);
    internal static IReadOnlyList<CookieCutterLayer> Layers(
        string key,
        Func<IReadOnlyList<CookieCutterLayer>> make) => LayerSets.Get(key, make);
    internal static CookieCutterNecks Necks(string key, Func<CookieCutterNecks> make) => NeckSets.Get(key, make);
    internal static CookieCutterCircle? Pole(string key, Func<CookieCutterCircle?> make) => Poles.Get(key, make);
    internal static CookieCutterSolidResult Solid(string key, Func<CookieCutterSolidResult> make) =>
        Solids.Get(key, make);

    /// <summary>
    /// Pairs a concurrent map with a queue of keys in insertion order, which is what eviction
    /// walks.
    /// </summary>
    private sealed class Bounded<T>
    {
        private readonly ConcurrentDictionary<string, T> _map = new(StringComparer.Ordinal);
        private readonly ConcurrentQueue<string> _order = new();
        private readonly int limit;
        public Bounded(int limit) => this.limit = limit;

        /// <summary>
        /// The factory runs outside any lock, so two threads missing on the same key can both build
        /// a value.
        /// </summary>
        public T Get(string key, Func<T> make)
        {
            if (_map.TryGetValue(key, out var existing))
            {
                Interlocked.Increment(ref _hits);
                return existing;
            }

            Interlocked.Increment(ref _misses);
            var value = make();
            // Only the thread whose add succeeds queues the key, so each stored key is queued
            // once.
            if (_map.TryAdd(key, value))
            {
                _order.Enqueue(key);
                // Drops the oldest inserted keys until the count is back within the limit; with
                // limit 64, the 65th insert evicts the first key still queued.
                while (_map.Count > limit && _order.TryDequeue(out var old))
                {
                    _map.TryRemove(old, out _);
                }

                return value;
            }

            // If another thread added first, its stored value is returned; if that entry has
            // already been evicted, this thread's own value is returned uncached.
            return _map.TryGetValue(key, out var raced) ? raced : value;
        }

        public void Clear()
        {
            _map.Clear();
            _order.Clear();
        }
    }

    /// <summary>
    /// Regions are the largest cache at 512 entries; texts and solids hold 64.
    /// </summary>
    private static readonly Bounded<Paths64> Regions = new(Limit);
    private static readonly Bounded<CookieCutterTextLayout> Texts = new(64);
    private static readonly Bounded<CookieCutterOuterResult> Outers = new(128);
    private static readonly Bounded<IReadOnlyList<CookieCutterLayer>> LayerSets = new(128);
    private static readonly Bounded<CookieCutterNecks> NeckSets = new(256);
    private static readonly Bounded<CookieCutterCircle?> Poles = new(128);
    private static readonly Bounded<CookieCutterSolidResult> Solids = new(64);
}
