using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Shared cache for the hand-stamp pipeline: offset regions and derived results
/// are computed once and reused across outputs. Keys combine a digest of the
/// integer region with the round-trip ("R") text of each distance. Each scope is
/// bounded by entry count and evicts first-in, first-out.
/// </summary>
public static class HandStampGeometryCache
{
    private static readonly Bounded<Paths64> Regions = new(1024);
    private static readonly Bounded<object> Results = new(256);
    private static long _hits;
    private static long _misses;

    /// <summary>Cache lookup counters; a hit means no derivation.</summary>
    public static long Hits => Interlocked.Read(ref _hits);

    public static long Misses => Interlocked.Read(ref _misses);

    public static void Clear()
    {
        Regions.Clear();
        Results.Clear();
    }

    /// <summary>Region digest shared with the cookie-cutter cache.</summary>
    public static string GeoKey(Paths64? region) => CookieCutterGeometryCache.GeoKey(region);

    public static string RingsKey(IEnumerable<IReadOnlyList<CookieCutterPoint>>? rings)
    {
        // Each point is written as 16 bytes: X into the first eight, Y into the last eight.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> row = stackalloc byte[16];
        // A null ring list hashes a 0xEE row, so it keys apart from an empty list, which hashes no
        // rows at all.
        if (rings is null)
        {
            row.Fill(0xEE);
            hash.AppendData(row);
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        // Every ring ends with a 0xFF row, so moving a point across a ring boundary changes the
        // digest; a null ring still adds its separator.
        foreach (var ring in rings)
        {
            if (ring is not null)
            {
                foreach (var point in ring)
                {
                    BitConverter.TryWriteBytes(row[..8], point.X);
                    BitConverter.TryWriteBytes(row[8..], point.Y);
                    hash.AppendData(row);
                }
            }

            row.Fill(0xFF);
            hash.AppendData(row);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// String form for cache keys: round-trip and culture-invariant.
    public static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounding offset of a region, cached by region digest and distance.
    /// </summary>
    public static Paths64? Offset(Paths64? region, double distance)
    {
        ArgumentNullException.ThrowIfNull(region);
        // An empty region gets a fresh empty result and is never stored, so it adds nothing to the
        // hit or miss counters.
        if (region.Count == 0) return new Paths64();
        // The "R" text of the distance keeps, for example, 0.1 and 0.10000000000000001 on
        // different keys.
        return Region($"off|{GeoKey(region)}|{Num(distance)}",
            () => CookieCutterShapes.RoundingOffset(region, distance, 0.01));
    }

    public static Paths64? Region(string key, Func<Paths64?> make) => Regions.Get(key, make);

    /// <summary>
    /// The cast assumes a key is only ever produced with one result type; reusing a key for another
    /// type throws here.
    /// </summary>
    internal static T? Result<T>(string key, Func<T> make) where T : class => (T)Results.Get(key, make)!;

    /// FIFO-bounded store shared by hand-stamp results. Misses evict the oldest
    /// entries; a hit does not promote.
    private sealed class Bounded<T> where T : class
    {
        private readonly ConcurrentDictionary<string, T> _map;
        private readonly ConcurrentQueue<string> _order;
        private readonly int _limit;

        public Bounded(int limit)
        {
            _limit = limit;
            _map = new ConcurrentDictionary<string, T>(StringComparer.Ordinal);
            _order = new ConcurrentQueue<string>();
        }

        public T? Get(string key, Func<T> make)
        {
            // A hit returns the stored instance itself, so callers share it with every other
            // caller.
            if (_map.TryGetValue(key, out var hit))
            {
                Interlocked.Increment(ref _hits);
                return hit;
            }

            Interlocked.Increment(ref _misses);
            // make() runs outside any lock, so two threads that miss on the same key can both
            // derive it.
            var result = make();
            // Only the thread that wins the add enqueues the key, so every queued key entered the
            // map exactly once.
            if (_map.TryAdd(key, result))
            {
                _order.Enqueue(key);
                while (_map.Count > _limit && _order.TryDequeue(out var old)) _map.TryRemove(old, out _);
                return result;
            }

            // On a lost race the stored value wins, so all callers see one instance per key.
            return _map.TryGetValue(key, out var raced) ? raced : result;
        }

        public void Clear()
        {
            _map.Clear();
            while (_order.TryDequeue(out _))
            {
            }
        }
    }
}
