/*
 * Maps the bookmark relation enums to short, stable English keys, which are kept apart from the
 * Chinese wording. Each ToKey extension is a switch whose discard arm catches every value not
 * listed, so an enum member added later quietly gets that fallback key instead of failing. The
 * phase segment record reads its key through the same mapping.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

// 书签关系行派生语义里的稳定键：核心内部只有英文键，中文由 BookmarkRelationText 拼出。

/// <summary>书签关系行与面板状态的稳定键。</summary>
public static class BookmarkRelationKeys
{
    /// <summary>
    /// These values match the suffixes of the "bmr.row.*" phrase keys in BookmarkRelationText, such
    /// as "bmr.row.pgU".
    /// </summary>
    public const string Upper = "pgU";
    public const string Lower = "pgL";
    public const string Union = "pgA";
    public const string Rest = "rest";
    public const string Page = "pg";

    /// <summary>书签行类别 → 稳定键。</summary>
    public static string ToKey(this BookmarkRowKind k) => k switch
    {
        BookmarkRowKind.Up => "up",
        BookmarkRowKind.Lo => "lo",
        _ => "all",
    };

    /// <summary>
    /// Off and Unknown get their own keys, and every other scope collapses to "known".
    /// </summary>
    public static string ToKey(this BookmarkScope s) => s switch
    {
        BookmarkScope.Off => "off",
        BookmarkScope.Unknown => "unk",
        _ => "known",
    };

    /// <summary>
    /// Unlisted conclusions fall to "off", which is the same key used for the Off-like fallback in
    /// the other mappings.
    /// </summary>
    public static string ToKey(this BookmarkPathConclusion c) => c switch
    {
        BookmarkPathConclusion.Ok => "ok",
        BookmarkPathConclusion.Touch => "touch",
        BookmarkPathConclusion.PossibleTouch => "ptouch",
        BookmarkPathConclusion.Unknown => "unk",
        BookmarkPathConclusion.Hit => "hit",
        _ => "off",
    };

    /// <summary>
    /// Shallow maps to "short", matching the "bmr.tgt.short" phrase rather than the enum name, and
    /// any unlisted state reads as "maybe".
    /// </summary>
    public static string ToKey(this BookmarkTargetState t) => t switch
    {
        BookmarkTargetState.Ok => "ok",
        BookmarkTargetState.Off => "off",
        BookmarkTargetState.Part => "part",
        BookmarkTargetState.Shallow => "short",
        _ => "maybe",
    };

    /// <summary>
    /// Eight states are named here, and anything else becomes "idle".
    /// </summary>
    public static string ToKey(this BookmarkPathState s) => s switch
    {
        BookmarkPathState.Hit => "hit",
        BookmarkPathState.Poss => "poss",
        BookmarkPathState.PTouch => "ptouch",
        BookmarkPathState.Touch => "touch",
        BookmarkPathState.Clear => "clear",
        BookmarkPathState.Out => "out",
        BookmarkPathState.Unknown => "unk",
        BookmarkPathState.Off => "off",
        _ => "idle",
    };

    /// <summary>
    /// Every phase other than Approach and Hold is reported as "out".
    /// </summary>
    public static string ToKey(this BookmarkPhase p) => p switch
    {
        BookmarkPhase.Approach => "app",
        BookmarkPhase.Hold => "hold",
        _ => "out",
    };
}

/// <summary>过程中的一段阶段区间 [T0, T1]。</summary>
public sealed record BookmarkPhaseSegment(BookmarkPhase Phase, double T0, double T1)
{
    /// <summary>
    /// The key is computed from Phase on each access and is not stored.
    /// </summary>
    public string Key => Phase.ToKey();
}
