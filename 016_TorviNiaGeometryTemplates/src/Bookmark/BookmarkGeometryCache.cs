using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Stencil;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Rebuilds a bookmark for every parameter change. This puts bounded memos in front of the
/// region steps, the domain set and the verified body so equal inputs reuse the earlier result.
///
/// <para>The key is derived from the input values. A value change is a new key; the stale entry
/// ages out of the bound. Each entry is the output the underlying method returns for that key.</para>
///
/// <para>Cached instances are shared between callers, so callers must not mutate them.</para>
/// </summary>
public static class BookmarkGeometryCache
{
    private static readonly Bounded<Paths64> Regions = new(512);
    private static readonly Bounded<object> Results = new(256);

    // Bodies are large; a small bound is enough for the reuse between rebuilds.
    private static readonly Bounded<BookmarkSolidResult> Bodies = new(32);
    private static long _hits, _misses;

    /// <summary>Entries served from the cache since startup.</summary>
    public static long Hits => Interlocked.Read(ref _hits);

    /// <summary>Entries computed since startup — a fall in this with a rise in <see cref="Hits"/> is reuse.</summary>
    public static long Misses => Interlocked.Read(ref _misses);

    /// <summary>True while a test override of the body or domain outcome is active on this flow.</summary>
    public static bool HasTestOverride => Override.Value != null || DomainOverride.Value != null;

    /// <summary>
    /// Only this class's three memos; the counters keep running.
    /// </summary>
    public static void Clear()
    {
        Regions.Clear();
        Results.Clear();
        Bodies.Clear();
    }

    /// <summary>Drops the shape caches as well — test isolation only.</summary>
    public static void ClearAll()
    {
        Clear();
        StencilGeometryCache.Clear();
        HandStampGeometryCache.Clear();
        CookieCutterGeometryCache.Clear();
    }

    /// <summary>Geometry key of a region, shared with the cookie-cutter cache.</summary>
    public static string GeoKey(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        return CookieCutterGeometryCache.GeoKey(region);
    }

    /// <summary>Shortest round-trip of an exact double — the same value yields the same digits.</summary>
    public static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounded offset of a region by a distance, memoized. Throws for a non-finite distance;
    /// an empty region yields an empty result.
    /// </summary>
    public static Paths64 Offset(Paths64 region, double distance)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (!double.IsFinite(distance)) { throw new ArgumentOutOfRangeException(nameof(distance)); }
        if (region.Count == 0) { return new Paths64(); }
        // Distance is written with round-trip digits, so 1.0 and 1.0000000001 map to different
        // entries.
        return Regions.Get("off|" + GeoKey(region) + "|" + Num(distance),
            () => CookieCutterShapes.RoundingOffset(region, distance, 0.01), true);
    }

    /// <summary>Stores <paramref name="make"/>'s path region, served on a repeated key.</summary>
    internal static Paths64 Region(string key, Func<Paths64> make)
        => Regions.Get(key, make, true);

    /// <summary>Stores <paramref name="make"/>'s result under <paramref name="key"/>; with
    /// <paramref name="store"/>=false the result is computed but not kept. Empty results are
    /// cached like any other.</summary>
    internal static T Result<T>(string key, Func<T> make, bool store = true) where T : class
        => (T)Results.Get(key, make, store);

    /// <summary>Key over the chain's style, the board shape, its flags and its dimensions.</summary>
    public static string ChainKey(BookmarkChain chain, string shape)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var b = new StringBuilder("dom|").Append((int)chain.Style).Append('|')
            .Append(shape ?? "").Append('|')
            .Append(chain.RoundEnd ? '1' : '0').Append(chain.Hole ? '1' : '0').Append('|');
        foreach (var v in new[] { chain.L, chain.W, chain.Wq, chain.H,
                                  chain.Lam, chain.Ov, chain.T, chain.G,
                                  chain.Ls, chain.Gr, chain.Yj, chain.Y0,
                                  chain.Urc, chain.Utr, chain.Rt, chain.Rc, chain.Nt, chain.Brc,
                                  chain.Hole ? chain.Hd : 0, chain.Hole ? chain.Hy : 0 })
        {
            // Num gives round-trip digits, so a change in any value always yields a different key.
            b.Append(Num(v)).Append(',');
        }
        return b.ToString();
    }

    /// <summary>The domain set through the same bounded memo as the region steps.
    /// <para>The token is passed to the build so a stale build can be abandoned; with
    /// <paramref name="store"/>=false the result is not kept.</para></summary>
    public static BookmarkDomainSet Domains(BookmarkChain chain, string shape, bool store = true,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var over = DomainOverride.Value;
        // With an override active, the real build still runs, but its result is neither read from
        // nor written to the memo.
        if (over != null) { return over(BookmarkDomains.Build(chain, shape, token)); }
        var boardKey = chain.IsS01 ? "" : BookmarkPlaque.ShapeOf(shape);
        // Under S-01 the board key is empty, so every S-01 chain with equal values shares one
        // entry whatever shape is passed.
        var set = Result(ChainKey(chain, boardKey), () => BookmarkDomains.Build(chain, shape, token), store);
        // The memo builds with the first caller's chain; every caller reads its own.
        return set.Chain == chain ? set : set with { Chain = chain };
    }

    /// <summary>Key over the placed block, the board geometry outside S-01, the relief offset,
    /// the plate region and the top content of a field.</summary>
    public static string BodyKey(BookmarkHeightField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        var c = field.Chain;
        var b = new StringBuilder("body|").Append((int)c.Style).Append('|');
        // Outside S-01 Y0 and Yj enter the key; under S-01 they are written as 0. Relief counts
        // only when the field has content.
        foreach (var v in new[] { c.Ts, c.Th, c.IsS01 ? 0 : c.Y0, c.IsS01 ? 0 : c.Yj,
                                  field.HasContent ? field.Relief : 0 })
        {
            b.Append(Num(v)).Append(',');
        }
        // A field with no content keys as "-" rather than calling GeoKey on an empty region.
        return b.Append('|').Append(GeoKey(field.Region))
            .Append('|').Append(field.Content.Count > 0 ? GeoKey(field.Content) : "-")
            .ToString();
    }

    /// <summary>The verified body for an equal field, shared instead of rebuilt.
    /// Bounded like its neighbours.</summary>
    public static BookmarkSolidResult Body(BookmarkHeightField field, bool store = true,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Mirrors Domains: a substituted build is the point of the seam, and its body is not
        // cached — the next real build under the same key must not receive the substitute.
        var over = Override.Value;
        if (over != null)
        {
            var truth = BookmarkSolid.Build(field, token);
            // An invalid real build is returned as is, so the mutate hook only ever sees a valid
            // mesh.
            if (!truth.Valid) { return truth; }
            var sub = HandStampSolid.Check(over(truth.Mesh), Array.Empty<string>(), token);
            // Analytic volume and piece count come from the real build; the mesh, validity and
            // measures come from re-checking the substituted mesh.
            return new BookmarkSolidResult(sub.Mesh, sub.Valid, sub.Components, sub.Volume,
                    truth.AnalyticVolume, sub.Box, sub.Signature, sub.Problems)
                { Faults = sub.Faults, PieceCount = truth.PieceCount };
        }
        // The token belongs to the first caller that misses; a later caller with the same key
        // receives that build's result.
        return Bodies.Get(BodyKey(field), () => BookmarkSolid.Build(field, token), store);
    }

    /// <summary>Test seam: alters the mesh that <see cref="Body"/> checks and hands back while the
    /// returned handle is alive, on the seam's own async flow.</summary>
    public static IDisposable MutateForTests(Func<CadMeshData, CadMeshData> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        var before = Override.Value;
        Override.Value = mutate;
        // Handles should be disposed innermost first; disposing out of order restores an older
        // override.
        return new Restore(() => Override.Value = before);
    }

    /// <summary>Test seam: substitutes the domain outcome. Lets a test record which chains are
    /// passed to <see cref="Domains"/>.</summary>
    public static IDisposable MutateDomainsForTests(Func<BookmarkDomainSet, BookmarkDomainSet> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        var before = DomainOverride.Value;
        DomainOverride.Value = mutate;
        return new Restore(() => DomainOverride.Value = before);
    }

    /// <summary>
    /// AsyncLocal confines an override to the flow that set it and the flows started from it; other
    /// threads keep using the real builds.
    /// </summary>
    private static readonly AsyncLocal<Func<CadMeshData, CadMeshData>?> Override = new();
    private static readonly AsyncLocal<Func<BookmarkDomainSet, BookmarkDomainSet>?> DomainOverride = new();

    // ---- storage ------------------------------------------------------------

    private sealed class Bounded<T> where T : class
    {
        private readonly ConcurrentDictionary<string, T> _map = new(StringComparer.Ordinal);
        private readonly ConcurrentQueue<string> _order = new();
        private int _limit;

        public Bounded(int limit)
        {
            _limit = limit;
        }

        public T Get(string key, Func<T> make, bool store)
        {
            // A hit returns the shared instance; counters are static, so hits and misses from all
            // three memos add into one pair.
            if (_map.TryGetValue(key, out var hit)) { Interlocked.Increment(ref _hits); return hit; }
            Interlocked.Increment(ref _misses);
            var made = make();
            // With store=false the miss is still counted and the result is computed, but nothing
            // is kept, so the next equal key computes again.
            if (!store) { return made; }
            if (_map.TryAdd(key, made))
            {
                _order.Enqueue(key);
                // Eviction is first-in first-out by insertion, not by use: a frequently hit key
                // still leaves once enough newer keys arrive. Clear can race this loop, so the
                // count may briefly exceed the limit.
                while (_map.Count > _limit && _order.TryDequeue(out var old)) { _map.TryRemove(old, out _); }
                return made;
            }
            // Another caller added the key between the miss and TryAdd; the stored instance wins
            // so all callers share one object, and made is discarded.
            return _map.TryGetValue(key, out var stored) ? stored : made;
        }

        public void Clear()
        {
            _map.Clear();
            while (_order.TryDequeue(out _)) { }
        }
    }

    // Puts the previous override back on dispose, never clears it: an outer seam may still be
    // active when an inner one ends.
    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
