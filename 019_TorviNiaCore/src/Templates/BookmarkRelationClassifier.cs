/*
 * Maps between relation classes and their string keys, display names and severity ranks, and turns
 * numeric lower and upper bounds into a relation class. Both classifiers check in the same order:
 * a lower bound above eps gives Sep, then an upper bound below -eps gives Pen, then a lower bound
 * below -eps gives Unconf, and otherwise the upper bound decides between PossTouch and Touch.
 * TryFromKey scans All and matches each value's ToKey text; FromKey wraps it and throws on no
 * match.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>2D 剖面关系判定（Ch9.5 候选流程）。复用 <c>minValueOverRange</c>
/// /<c>maxValueOverRange</c> 的确定语义（A-13）：若使用点压缩等可能 over-approx 的下/上界，
/// 调用方须传入这些伴随 lower/upper，荒谬条件下才可由下界 <c>sep</c> 或上界 <c>pen</c>
/// 一一定结论；否则给保守结果"区间包零"（= unconf）。</summary>
public static class BookmarkRelationClassifier
{
    /// <summary>
    /// Tolerance band: a bound whose absolute value is at most eps counts as zero.
    /// </summary>
    public const double DefaultEps = 1e-7;

    /// <summary>引擎键（全小写 camelCase）。</summary>
    public static string ToKey(this BookmarkRelationClass c) => c switch
    {
        BookmarkRelationClass.Sep => "sep",
        BookmarkRelationClass.Touch => "touch",
        BookmarkRelationClass.PossTouch => "possTouch",
        BookmarkRelationClass.Unconf => "unconf",
        BookmarkRelationClass.Pen => "pen",
        BookmarkRelationClass.Unk => "unk",
        BookmarkRelationClass.Off => "off",
        BookmarkRelationClass.Idle => "idle",
        BookmarkRelationClass.Out => "out",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, null),
    };

    /// <summary>未知键抛 <see cref="ArgumentException"/>。</summary>
    public static BookmarkRelationClass FromKey(string key)
    {
        if (!TryFromKey(key, out BookmarkRelationClass c))
            throw new ArgumentException("未知的关系类别键：" + key, nameof(key));
        return c;
    }

    public static bool TryFromKey(string key, out BookmarkRelationClass c)
    {
        foreach (BookmarkRelationClass item in All)
        {
            // Ordinal comparison is case-sensitive, so "PossTouch" does not match "possTouch".
            if (string.Equals((item).ToKey(), key, StringComparison.Ordinal))
            {
                c = item;
                return true;
            }
        }

        // Unk here is only a placeholder for the out value; callers must check the returned bool.
        c = BookmarkRelationClass.Unk;
        return false;
    }

    public static string Name(BookmarkRelationClass c) => c switch
    {
        BookmarkRelationClass.Sep => "确定分离",
        BookmarkRelationClass.Touch => "名义接触",
        BookmarkRelationClass.PossTouch => "可能接触（未确认）",
        BookmarkRelationClass.Unconf => "可能穿插（未确认）",
        BookmarkRelationClass.Pen => "确定穿插",
        BookmarkRelationClass.Unk => "未确认（数据不足）",
        BookmarkRelationClass.Off => "未核对",
        BookmarkRelationClass.Idle => "不在本阶段",
        BookmarkRelationClass.Out => "已知范围内未相遇（范围外未核对）",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, null),
    };

    /// <summary>件对最差关系的比较优先级。</summary>
    public static int Rank(BookmarkRelationClass c) => c switch
    {
        BookmarkRelationClass.Pen => 6,
        BookmarkRelationClass.Unconf => 5,
        BookmarkRelationClass.Unk => 4,
        BookmarkRelationClass.PossTouch => 3,
        BookmarkRelationClass.Touch => 2,
        BookmarkRelationClass.Sep => 1,
        _ => 0,
    };

    /// <summary>精确侵入 g = min(max F − r, inr − min F) 的分类（Ch9.5.2）。</summary>
    public static BookmarkRelationClass ClassifyLoHi(double lo, double hi, double eps = DefaultEps)
    {
        // Example: lo = -1e-8 and hi = 2e-7 pass the first three tests, and hi > eps gives
        // PossTouch. lo = -1e-3 and hi = 5 give Unconf.
        if (lo > eps) return BookmarkRelationClass.Sep;
        if (hi < -eps) return BookmarkRelationClass.Pen;
        if (lo < -eps) return BookmarkRelationClass.Unconf;
        return hi > eps ? BookmarkRelationClass.PossTouch : BookmarkRelationClass.Touch;
    }

    /// <summary>over-approximation 判定（A-13）：<paramref name="loU"/> 是下界 g 的 over-approx 上界
    /// （或 = lower）；<paramref name="hiU"/> 是上界 D 的 over-approx 上界。</summary>
    public static BookmarkRelationClass ClassifyBound(
        double loL, double loU, double hiL, double hiU, double eps = DefaultEps)
    {
        // Only the lower estimate loL can prove separation, and only the upper estimate hiU can
        // prove penetration.
        if (loL > eps) return BookmarkRelationClass.Sep;
        if (hiU < -eps) return BookmarkRelationClass.Pen;
        // Either lower-bound estimate below -eps leaves the result unconfirmed.
        if (loU < -eps || loL < -eps) return BookmarkRelationClass.Unconf;
        return hiU > eps ? BookmarkRelationClass.PossTouch : BookmarkRelationClass.Touch;
    }

    /// <summary>
    /// Computed once when the type initializes; TryFromKey walks it in enum value order.
    /// </summary>
    public static IReadOnlyList<BookmarkRelationClass> All { get; } =
        Enum.GetValues<BookmarkRelationClass>();
}
