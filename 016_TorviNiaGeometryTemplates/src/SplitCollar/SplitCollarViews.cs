using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Linq;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarRecheck(
    IReadOnlyList<string> Codes,
    IReadOnlyList<string> NativeCodes,
    string Heads,
    string Why,
    bool BodyConsistent);

/// <summary>
/// Both readbacks of a chain for one geometry rule (the native mesh and the exact STL the export writes), each with their verdict kept per source.
/// </summary>
public sealed record SplitCollarGeometry(
    IReadOnlyList<SplitCollarSolidResult> Solids,
    SplitCollarReadbackResult? Readback,
    SplitCollarReadbackVerdict? Verdict,
    SplitCollarReadbackResult? StlReadback,
    SplitCollarReadbackVerdict? StlVerdict)
{
    public bool AllSupported => Solids.Count > 0
        && Solids.All(s => s.Supported && s.Mesh.Vertices.Length > 0);

    /// <summary>
    /// The technical verdict a report lists: the native readback's, upgraded bucket by bucket by the STL readback's whenever the STL state is weaker, so one report is never green while the other is not. A bucket the STL readback does not measure keeps the native state; a bucket only the STL readback measures is added when it is not good.
    /// </summary>
    public SplitCollarReadbackVerdict? Combined
    {
        get
        {
            if (Verdict == null) return null;
            if (StlVerdict == null) return Verdict;
            // Item order follows the native verdict, and STL-only items are appended after it.
            var merged = Verdict.Items.Select(m =>
            {
                var t = StlVerdict.Item(m.Key);
                // Only a strictly worse STL state replaces the native item, so on a tie the native
                // item and its source stay.
                return t != null && Rank(t.State) > Rank(m.State) ? t : m;
            }).ToList();
            // Buckets only the STL readback measures are added when their rank is above zero
            // (Unconfirmed or Bad); good STL-only buckets are left out.
            merged.AddRange(StlVerdict.Items.Where(t => Verdict.Item(t.Key) == null && Rank(t.State) > 0));
            return new SplitCollarReadbackVerdict(Verdict.Source, merged);
        }
    }

    /// <summary>
    /// Unconfirmed ranks between good and Bad, so an unconfirmed STL bucket still upgrades a good
    /// native one.
    /// </summary>
    internal static int Rank(SplitCollarReadbackState s) => s switch
    {
        SplitCollarReadbackState.Unconfirmed => 1,
        SplitCollarReadbackState.Bad => 2,
        _ => 0,
    };
}

/// <summary>
/// Native-result cache: the computed solids and their two readbacks are kept per rule and chain, bounded. GeometryKeyFields are the geometry-relevant field names.
/// </summary>
public static class SplitCollarGeometryCache
{
    public const int GeometryLimit = 48;
    public const int ResultLimit = 64;
    public static IReadOnlyList<string> GeometryKeyFields => SplitCollarChecks.GeometryKeys;

    private static long _hits, _misses;

    private static readonly Bounded<SplitCollarGeometry> Geometries = new(GeometryLimit);
    /// <summary>
    /// One cache holds results of several types; Result&lt;T&gt; casts on the way out, so a key
    /// reused with another type throws there.
    /// </summary>
    private static readonly Bounded<Object> Results = new(ResultLimit);

    private sealed class Bounded<T> where T : class
    {
        private readonly ConcurrentDictionary<string, T> _map = new(StringComparer.Ordinal);
        private readonly ConcurrentQueue<string> _order = new();
        private readonly int _limit;

        public Bounded(int limit)
        {
            _limit = limit;
        }

        public int Count => _map.Count;

        public bool Contains(string key) => _map.ContainsKey(key);

        public T Get(string key, Func<T> make, bool store)
        {
            if (_map.TryGetValue(key, out var hit))
            {
                // Hit and miss counters are shared across both caches.
                Interlocked.Increment(ref _hits);
                return hit;
            }

            Interlocked.Increment(ref _misses);
            // The factory runs outside any lock, so two threads missing the same key can both
            // build it; only one result is stored.
            var made = make();
            // With store false the value is built and returned but never cached, though it still
            // counts as a miss.
            if (!store) return made;
            if (_map.TryAdd(key, made))
            {
                _order.Enqueue(key);
                while (_map.Count > _limit && _order.TryDequeue(out var oldest)) _map.TryRemove(oldest, out _);
                return made;
            }

            // Another thread added the key first; its value is returned so callers of one key
            // share one instance, and the locally made value is dropped.
            return _map.TryGetValue(key, out var raced) ? raced : made;
        }

        public void Clear()
        {
            _map.Clear();
            while (_order.TryDequeue(out _)) { }
        }
    }

    public static long Hits => Interlocked.Read(ref _hits);
    public static long Misses => Interlocked.Read(ref _misses);
    public static int GeometryCount => Geometries.Count;
    public static int ResultCount => Results.Count;

    public static void Clear()
    {
        Geometries.Clear();
        Results.Clear();
    }

    public static string GeometryKey(SplitCollarChain chain, int rule)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("g|");
        // The rule and the S02/S01 form lead the key, so the same dimensions under another rule or
        // form never share an entry.
        sb.Append(rule.ToString(inv)).Append('|').Append(chain.IsS02 ? "S02" : "S01");
        // Values use round-trip "R" formatting, so two chains share a key only when every listed
        // double matches bit for bit in text form.
        foreach (var (name, v) in new[]
        {
            ("d0", chain.D0), ("dD", chain.DeltaD), ("D", chain.D), ("W", chain.W),
            ("g", chain.Gap), ("uRoot", chain.RootInset), ("eOut", chain.OuterExtension),
            ("q", chain.Q), ("uBolt", chain.RadialOffset), ("h", chain.HoleDiameter),
        }) sb.Append('|').Append(name).Append('=').Append(v.ToString("R", inv));
        return sb.ToString();
    }

    public static SplitCollarGeometry Geometry(SplitCollarChain chain, int rule, bool store = true, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        return Geometries.Get(GeometryKey(chain, rule), () => Build(chain, token), store);
    }

    /// <summary>One chain for one rule: the members, and — when every member is valid — the readbacks of both formats with their verdicts.</summary>
    public static SplitCollarGeometry Build(SplitCollarChain chain, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var solids = SplitCollarSolid.BuildMembers(chain, token);
        token.ThrowIfCancellationRequested();
        return WithReadback(chain, solids);
    }

    /// <summary>Attaches the two readbacks and their verdicts to already-built members. Unsupported or empty members carry no readback; the STL readback is only taken when every member is valid.</summary>
    public static SplitCollarGeometry WithReadback(SplitCollarChain chain, IReadOnlyList<SplitCollarSolidResult> solids)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(solids);
        // An empty list or any unsupported or vertex-less member leaves all readbacks and verdicts
        // null, so Combined is null too.
        if (solids.Count == 0 || solids.Any(s => !s.Supported || s.Mesh.Vertices.Length == 0))
            return new SplitCollarGeometry(solids, null, null, null, null);
        var native = SplitCollarReadback.ReadSolids(solids, chain);
        var v = SplitCollarReadback.Verdict(chain, native);
        SplitCollarReadbackResult? stl = null;
        SplitCollarReadbackVerdict? stlVerdict = null;
        // The STL readback needs every member valid; merely supported, non-empty members get only
        // the native readback.
        if (solids.All(s => s.Valid))
        {
            try
            {
                var members = new List<SplitCollarStlMember>();
                // Each member is written by the same exporter the export uses and read back from
                // those bytes, so the check sees the file as written.
                members.AddRange(solids.Select(s => new SplitCollarStlMember(s.Role, StlMeshExporter.Export(s.Mesh).Data, s.Holes)));
                stl = SplitCollarReadback.ReadStl([.. members], chain);
                stlVerdict = SplitCollarReadback.Verdict(chain, stl);
            }
            catch (InvalidDataException)
            {
                stl = null;
                stlVerdict = null;
            }
        }
        return new SplitCollarGeometry(solids, native, v, stl, stlVerdict);
    }

    /// <summary>
    /// A result key for a full input set: the effective rule with its known/unknown status, the resolved value key, and the raw string fields in name order — each raw value length-prefixed.
    /// </summary>
    public static string ResultKey(SplitCollarInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var rule = inputs.EffectiveRule;
        var sb = new StringBuilder("e|");
        // The known flag is part of the key, so a result cached while a rule was unknown is not
        // reused after the rule table changes.
        sb.Append(rule.ToString(CultureInfo.InvariantCulture)).Append(SplitCollarGeometryRules.IsKnown(rule) ? ":k|" : ":u|")
          .Append(SplitCollarParameterResolver.InputKey(inputs.Values)).Append("|raw|");
        if (inputs.Raw is { } raw)
            foreach (var (key, value) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                sb.Append(key).Append('=').Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append('\u001F');
        return sb.ToString();
    }

    /// <summary>The results cache holds heterogeneous entries; the cast is type-checked by its use.</summary>
    internal static T Result<T>(string key, Func<T> make, bool store) where T : class
        => (T)Results.Get(key, make, store);

    public static bool HasResult(string key) => Results.Contains(key);
}

/// <summary>Test seam: the effective rule table and a per-rule geometry variant. A rule absent from the known set is labelled unknown; a rule with no variant has the current geometry.</summary>
public static class SplitCollarGeometryRules
{
    private sealed record Table(int Current, IReadOnlySet<int> Known, IReadOnlyDictionary<int, Func<CadMeshData, CadMeshData>> Variants);

    /// <summary>
    /// AsyncLocal keeps an override on the flow that set it, so parallel tests can use different
    /// tables.
    /// </summary>
    private static readonly AsyncLocal<Table?> Override = new();

    public static int Current => Override.Value?.Current ?? SplitCollarTemplateDefinition.GeometryRuleVersion;
    public static bool HasTestOverride => Override.Value != null;

    public static bool IsKnown(int rule)
    {
        var table = Override.Value;
        // Without an override only the template's own rule version counts as known.
        return table == null ? rule == SplitCollarTemplateDefinition.GeometryRuleVersion : table.Known.Contains(rule);
    }

    public static string Name(int rule) => SplitCollarTemplateDefinition.GeometryRuleName(rule);

    public static IDisposable UseForTests(int current, IReadOnlyList<int> known,
        IReadOnlyDictionary<int, Func<CadMeshData, CadMeshData>>? variants = null)
    {
        ArgumentNullException.ThrowIfNull(known);
        var before = Override.Value;
        // The current rule is always added to the known set, even if the caller left it out.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variants ?? new Dictionary<int, Func<CadMeshData, CadMeshData>>());
        // Disposing restores the table seen before this call, so nested overrides unwind in
        // reverse order.
        return new Restore(() => Override.Value = before);
    }

    internal static Func<CadMeshData, CadMeshData>? Variant(int rule)
        => Override.Value != null && Override.Value.Variants.TryGetValue(rule, out var f) ? f : null;

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
