/*
 * Holds the box relation derived from a body as two records: one carries the evidence for a joint
 * match, and the other holds the interval lists for each box kind, plus the parts, joint names and
 * evidence. Callers use Of to choose an interval list by kind, and ask which parts sit at a
 * position d or anywhere in a kind. At d, joint-wrapping parts are dropped only when another part
 * is also there.
 */
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// 接合部依存の説明（正式な出力には入れず、注入したときのログにだけ載せる）。
/// どの配置区間に合ったか、どの部品を包んでいたか、外へ出なかった材料の残り、相手部品の面への乗り。
/// </summary>
public sealed record NapkinRingJointEvidence(
    CookieCutterInterval Interval,
    string Name,
    IReadOnlyList<string> Layers,
    double MaterialZ0,
    double MaterialZ1,
    double CenterZ0,
    double CenterZ1,
    double OccupyZ0,
    double OccupyZ1,
    IReadOnlyList<NapkinRingXyBasis> XyBasis);

/// <summary>
/// 本体から決めた箱の関係。
/// 部品ごとの箱の共通部分と、ジョイントで入れた表示用の区間を分けたもの。
/// </summary>
public sealed record NapkinRingBoxRelation(
    IReadOnlyList<CookieCutterInterval> Hit,
    IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch,
    IReadOnlyList<CookieCutterInterval> PTouch,
    IReadOnlyList<CookieCutterInterval> Cover,
    IReadOnlyList<CookieCutterInterval> Shrink,
    IReadOnlyList<string> Used,
    IReadOnlyList<NapkinRingBoxPart> Parts,
    IReadOnlyList<string> Joint,
    IReadOnlyList<NapkinRingJointEvidence> Evidence,
    (double, double, double)? Error)
{
    /// <summary>指定した箱の区間列。</summary>
    public IReadOnlyList<CookieCutterInterval> Of(NapkinRingBoxKind kind) => kind switch
    {
        NapkinRingBoxKind.Hit => Hit,
        NapkinRingBoxKind.Poss => Poss,
        NapkinRingBoxKind.Touch => Touch,
        _ => PTouch,
    };

    /// <summary>
    /// <paramref name="d"/> がこの箱の区間内なら、その部品名。
    /// 接合部で箱の名を入れたとき、それを包んでいた部品（<see cref="Joint"/>）は除く。
    /// ただし同じ d に他の部品がいないときは除かない。
    /// </summary>
    public IReadOnlyList<string> PartsAt(NapkinRingBoxKind kind, double d)
    {
        // Collects, in Parts order, the name of each part whose intervals of this kind contain d,
        // as judged by CookieCutterIntervals.Any.
        var names = Parts.Where(p => CookieCutterIntervals.Any(p.Of(kind), d)).Select(p => p.Part).ToList();
        // Joint parts are dropped only if at least one non-joint name would remain: names [A, J]
        // with Joint [J] give [A], but [J] alone stays [J].
        if (Joint.Count > 0 && names.Any(n => !Joint.Contains(n)))
            return names.Where(n => !Joint.Contains(n)).ToList();
        return names;
    }

    /// <summary>この箱のどこかにいる部品名（d を問わない）。</summary>
    public IReadOnlyList<string> PartsAny(NapkinRingBoxKind kind)
    {
        var seen = new List<string>();
        // A part counts as present when its interval list for this kind is non-empty, whatever the
        // position, and repeated part names are kept.
        seen.AddRange(Parts.Where(p => p.Of(kind).Count > 0).Select(p => p.Part));
        return [.. seen];
    }
}
