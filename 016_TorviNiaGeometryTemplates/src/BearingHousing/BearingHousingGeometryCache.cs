/*
 * Memoizes member geometry and other result objects under string keys, so that repeated requests
 * with the same input return one shared object. Member builds its key from the rule, the role and
 * a JSON form of the chain. On a miss it derives cells, then a solid from those cells. Both caches
 * share one pair of hit and miss counters, and each drops its oldest inserted keys once it passes
 * its limit.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 計算済みの幾何(部材セル・三角形ソリッド)を共有する上限付きキャッシュ。
/// 「同じ入力から同じ幾何を返す」ための性能層。
/// </summary>
public static class BearingHousingGeometryCache
{
    /// <summary>
    /// Both caches increment these, so the counts cover member and result lookups together.
    /// </summary>
    private static long _hits;
    private static long _misses;

    public static long Hits => Interlocked.Read(ref _hits);
    public static long Misses => Interlocked.Read(ref _misses);

    public static int MemberCount => Members.Count;
    public static int ResultCount => Results.Count;

    /// <summary>
    /// The hit and miss counters keep their values.
    /// </summary>
    public static void Clear()
    {
        Members.Clear();
        Results.Clear();
    }

    /// <summary>キー用の表現。IEEE binary64 が往復する表現で直列化する。</summary>
    private static readonly JsonSerializerOptions KeyJson = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        WriteIndented = false
    };

    /// <summary>
    /// Adding a 49th member drops the oldest inserted member.
    /// </summary>
    private static readonly Bounded<BearingHousingMemberGeometry> Members = new(48);
    private static readonly Bounded<object> Results = new(64);

    public static string ChainKey(BearingHousingChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Equal chains must serialize to identical text for a lookup to hit. Named literals let
        // NaN or infinity serialize instead of throwing.
        return JsonSerializer.Serialize(chain, KeyJson);
    }

    public static BearingHousingMemberGeometry Member(
        BearingHousingChain chain,
        string role,
        int rule,
        bool store = true,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(role);
        // Example: rule 3 and role "top" give "m|3|top|" followed by the chain JSON.
        string key = "m|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + role + "|" + ChainKey(chain);
        return Members.Get(key, () =>
        {
            BearingHousingMemberCells cells = BearingHousingCells.Of(chain, role);
            // Any exception from this factory, cancellation included, propagates, and nothing is
            // stored.
            token.ThrowIfCancellationRequested();
            return new BearingHousingMemberGeometry(cells, BearingHousingSolid.Build(cells, token));
        }, store);
    }

    /// <summary>チェック/成果物の一体キーを要求する。同一性は呼出し側が組み立てたキー
    /// 文字列ひとつで決まる。</summary>
    internal static T Result<T>(string key, Func<T> make, bool store) where T : class
        => (T)Results.Get(key, make, store);

    /// <summary>そのキーの成果物がキャッシュにあるか。</summary>
    internal static bool HasResult(string key) => Results.Contains(key);

    /// <summary>上限付き・スレッド安全な逐次キャッシュ。超過時は生成順で捨てる。</summary>
    private sealed class Bounded<T> where T : class
    {
        private readonly ConcurrentDictionary<string, T> _map = new(StringComparer.Ordinal);
        private readonly ConcurrentQueue<string> _order = new();
        private readonly int _limit;

        public Bounded(int limit) => _limit = limit;

        public int Count => _map.Count;
        public bool Contains(string key) => _map.ContainsKey(key);

        public T Get(string key, Func<T> make, bool store)
        {
            if (_map.TryGetValue(key, out T? hit))
            {
                Interlocked.Increment(ref _hits);
                return hit;
            }

            Interlocked.Increment(ref _misses);
            // This runs outside any lock, so concurrent misses on one key may each build a value
            // and each count a miss.
            T made = make();
            // The value goes to this caller only.
            if (!store)
                return made;
            if (_map.TryAdd(key, made))
            {
                _order.Enqueue(key);
                // Keys are evicted in insertion order until the count is back at the limit.
                while (_map.Count > _limit && _order.TryDequeue(out string? old))
                    _ = _map.TryRemove(old, out _);
                return made;
            }

            // 競合側が先に入れた。双方が同じ key なので、誰の値でも同一性は保たれる。
            return _map.TryGetValue(key, out T? winner) ? winner : made;
        }

        public void Clear()
        {
            _map.Clear();
            // The queue is drained as well, so later evictions cannot dequeue keys from before the
            // clear.
            while (_order.TryDequeue(out _))
            {
            }
        }
    }
}
