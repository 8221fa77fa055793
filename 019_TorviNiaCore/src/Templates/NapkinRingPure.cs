/*
 * Classifies how two intervals or boxes relate from the bounds of the gap between them, and maps
 * each of the nine categories to a stable machine key, a display label and a worst-first rank.
 * ClassifyLoHi and ClassifyBound test the bounds in a fixed order: clear separation, then certain
 * penetration, then possible penetration, then touch, and otherwise possible touch. Because of
 * this order, lo = -1 and hi = -0.5 give Pen and not Unconf. With eps = 1e-7, lo = -2e-7 and hi =
 * 5e-8 give Unconf, while lo = 0 and hi = 1e-7 give Touch, since hi equal to eps still counts.
 * Keys round-trip: ToKey yields one key per value, and FromKey and TryFromKey reverse it.
 */
namespace TorviNia.Core.Templates;

/// <summary>两区间/盒子的最终判定（除 Pen 外均不代表数学未相交）。</summary>
public enum NapkinRingRelationClass
{
    /// <summary>确定分离（差距下界在 eps 外）。</summary>
    Sep,
    /// <summary>名义接触。</summary>
    Touch,
    /// <summary>可能接触（未确认）。</summary>
    PossTouch,
    /// <summary>可能穿插（未确认）。</summary>
    Unconf,
    /// <summary>确定穿插。</summary>
    Pen,
    /// <summary>未确认（数据不足）。</summary>
    Unk,
    /// <summary>未核对。</summary>
    Off,
    /// <summary>不在本阶段。</summary>
    Idle,
    /// <summary>已知范围内未相遇（范围外未核对）。</summary>
    Out,
}

/// <summary>关系分类器的稳定机器键与排序秩。</summary>
public static class NapkinRingRelationClassifier
{
    /// <summary>默认误差界。</summary>
    public const double DefaultEps = 1e-7;

    /// <summary>全部关系类别，按枚举声明顺序。</summary>
    public static IReadOnlyList<NapkinRingRelationClass> All { get; } =
        Enum.GetValues<NapkinRingRelationClass>();

    /// <summary>稳定的机器键；外部报告与审计请使用它，不要依赖 UI 文字。</summary>
    public static string ToKey(this NapkinRingRelationClass c) => c switch
    {
        NapkinRingRelationClass.Sep => "sep",
        NapkinRingRelationClass.Touch => "touch",
        NapkinRingRelationClass.PossTouch => "possTouch",
        NapkinRingRelationClass.Unconf => "unconf",
        NapkinRingRelationClass.Pen => "pen",
        NapkinRingRelationClass.Unk => "unk",
        NapkinRingRelationClass.Off => "off",
        NapkinRingRelationClass.Idle => "idle",
        NapkinRingRelationClass.Out => "out",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, null),
    };

    /// <summary>按机器键解析关系类别；未知键抛出，避免固化结果被误解。</summary>
    public static NapkinRingRelationClass FromKey(string key) =>
        TryFromKey(key, out var result)
            ? result
            : throw new ArgumentException($"未知的关系类别键：{key}", nameof(key));

    /// <summary>按机器键尝试解析关系类别（大小写敏感）。</summary>
    public static bool TryFromKey(string key, out NapkinRingRelationClass c)
    {
        // Linear scan over the nine values in declaration order; each key is unique, so the first
        // match is the only match.
        foreach (var candidate in All)
        {
            // Ordinal comparison makes parsing case- and culture-sensitive, so "Sep" or "SEP" does
            // not resolve to Sep.
            if (string.Equals(candidate.ToKey(), key, StringComparison.Ordinal))
            {
                // A defined key sets the out value and returns true at once.
                c = candidate;
                return true;
            }
        }

        // On failure the out value is Unk; callers must check the return value, because a real
        // "unk" key also yields Unk.
        c = NapkinRingRelationClass.Unk;
        return false;
    }

    /// <summary>
    /// Display label only, not for reports or audits; like ToKey it throws for values outside the
    /// enum.
    /// </summary>
    public static string Name(NapkinRingRelationClass c) => c switch
    {
        NapkinRingRelationClass.Sep => "确定分离",
        NapkinRingRelationClass.Touch => "名义接触",
        NapkinRingRelationClass.PossTouch => "可能接触（未确认）",
        NapkinRingRelationClass.Unconf => "可能穿插（未确认）",
        NapkinRingRelationClass.Pen => "确定穿插",
        NapkinRingRelationClass.Unk => "未确认（数据不足）",
        NapkinRingRelationClass.Off => "未核对",
        NapkinRingRelationClass.Idle => "不在本阶段",
        NapkinRingRelationClass.Out => "已知范围内未相遇（范围外未核对）",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, null),
    };

    /// <summary>
    /// 最差关系优先的排序秩：Pen 6 &gt; Unconf 5 &gt; Unk 4 &gt; PossTouch 3 &gt; Touch 2 &gt; Sep 1 &gt; 其他 0。
    /// </summary>
    public static int Rank(NapkinRingRelationClass c) => c switch
    {
        NapkinRingRelationClass.Pen => 6,
        NapkinRingRelationClass.Unconf => 5,
        NapkinRingRelationClass.Unk => 4,
        NapkinRingRelationClass.PossTouch => 3,
        NapkinRingRelationClass.Touch => 2,
        NapkinRingRelationClass.Sep => 1,
        _ => 0,
    };

    /// <summary>
    /// 规则族 1 判定（区间/盒子差距下界 lo、上界 hi 已给定时）：
    /// lo &gt; eps → Sep；hi &lt; -eps → Pen；lo &lt; -eps → Unconf；
    /// hi 不大于 eps → Touch；否则 PossTouch。
    /// </summary>
    public static NapkinRingRelationClass ClassifyLoHi(double lo, double hi,
        double eps = DefaultEps) =>
        lo > eps ? NapkinRingRelationClass.Sep
        : hi < -eps ? NapkinRingRelationClass.Pen
        : lo < -eps ? NapkinRingRelationClass.Unconf
        : !(hi > eps) ? NapkinRingRelationClass.Touch
        : NapkinRingRelationClass.PossTouch;

    /// <summary>
    /// 区间界判定：loL &gt; eps → Sep；hiU &lt; -eps → Pen；loU 或 loL &lt; -eps → Unconf；
    /// hiU 不大于 eps → Touch；否则 PossTouch。
    /// </summary>
    public static NapkinRingRelationClass ClassifyBound(double loL, double loU, double hiL, double hiU,
        double eps = DefaultEps) =>
        loL > eps ? NapkinRingRelationClass.Sep
        : hiU < -eps ? NapkinRingRelationClass.Pen
        : loU < -eps || loL < -eps ? NapkinRingRelationClass.Unconf
        : !(hiU > eps) ? NapkinRingRelationClass.Touch
        : NapkinRingRelationClass.PossTouch;
}
