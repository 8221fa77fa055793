/*
 * Records that describe how a stencil box relates along a distance axis, both for the whole box
 * and for each part. StencilBoxRelation keeps interval lists per relation kind, the per-part
 * relations and the joint part names, and answers which parts reach a given distance d.
 * StencilProcessRow wraps one relation per named row and falls back to empty interval lists when
 * that relation is null.
 */
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// 箱全体の擦る範囲だけでなく、どの部品がその区間へ届くかを保つ。
/// </summary>
public sealed record StencilBoxRelation(
    IReadOnlyList<CookieCutterInterval> Hit,
    IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch,
    IReadOnlyList<CookieCutterInterval> PTouch,
    IReadOnlyList<CookieCutterInterval> Cover,
    IReadOnlyList<CookieCutterInterval> Shrink,
    IReadOnlyList<string> Used,
    IReadOnlyList<StencilPartRelation> Parts,
    IReadOnlyList<string> Joint,
    IReadOnlyList<StencilJointEvidence> Evidence,
    (double Logical, double Face, double Source)? Error)
{
    /// <summary>表示・診断用の関係種別から区間を返す。</summary>
    public IReadOnlyList<CookieCutterInterval> Of(StencilRelationKind kind) => kind switch
    {
        StencilRelationKind.Hit => Hit,
        StencilRelationKind.Poss => Poss,
        StencilRelationKind.Touch => Touch,
        _ => PTouch,
    };

    /// <summary>
    /// d を含む区間を持つ部品だけを返す。
    /// 接合部品以外が含まれる場合は、接合部品を除外する。
    /// </summary>
    public IReadOnlyList<string> PartsAt(StencilRelationKind kind, double d)
    {
        // Keeps, in Parts order, every part whose intervals for this kind contain d.
        var all = Parts
            .Where(p => CookieCutterIntervals.Any(p.Of(kind), d))
            .Select(p => p.Part)
            .ToList();
        // Joint parts are dropped only when a non-joint part also matches: matches {A, J} with J a
        // joint give {A}, while {J} alone stays {J}. No match returns the empty list.
        if (Joint.Count == 0 || all.All(Joint.Contains))
            return all;
        return all.Where(n => !Joint.Contains(n)).ToList();
    }

    /// <summary>関係種別の区間を一つでも持つ部品を返す。</summary>
    public IReadOnlyList<string> PartsAny(StencilRelationKind kind)
    {
        var names = new List<string>();
        names.AddRange(
            Parts.Where(p => p.Of(kind).Count > 0).Select(p => p.Part));
        return names.AsReadOnly();
    }
}

public sealed record StencilProcessRow(
    string Name,
    StencilRowKind Kind,
    StencilBoxRelation Relation,
    bool IsPen,
    StencilPenClass Worst,
    string Why)
{
    /// <summary>
    /// One shared empty list, so the interval properties below return it instead of null when
    /// Relation is null.
    /// </summary>
    private static readonly IReadOnlyList<CookieCutterInterval> None = [];

    /// <summary>分類できない対象をログと評価から分ける目印。</summary>
    public bool IsUnknown => Why != null;
    public IReadOnlyList<CookieCutterInterval> Hit => Relation?.Hit ?? None;
    public IReadOnlyList<CookieCutterInterval> Poss => Relation?.Poss ?? None;
    public IReadOnlyList<CookieCutterInterval> Touch => Relation?.Touch ?? None;
    public IReadOnlyList<CookieCutterInterval> PTouch => Relation?.PTouch ?? None;
}

public sealed record StencilRelationPosition(
    double T,
    double PlaceHeight,
    double Travel,
    double Lift,
    double Approach)
{
}
