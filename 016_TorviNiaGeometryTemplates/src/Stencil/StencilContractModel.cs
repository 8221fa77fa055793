/*
 * Defines the stencil check vocabulary: nearest-relation kinds, issue severity strings, pen-path
 * conclusions, seven named phases from placing through removal, and non-penetration contact
 * states.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>最近关系的分类。</summary>
public enum StencilRelationKind
{
    Hit,
    Poss,
    Touch,
    PTouch
}

/// <summary>提示级别。</summary>
public static class StencilIssueLevel
{
    public const string Error = "error";
    /// <summary>
    /// The constant is named Warning, but its value is the short form warn.
    /// </summary>
    public const string Warning = "warn";
    public const string Info = "info";
}

/// <summary>笔路径判定结论。</summary>
public enum StencilPathConclusion
{
    Ok,
    Touch,
    PossibleTouch,
    Unknown,
    Hit,
    Off
}

/// <summary>阶段命名。</summary>
public enum StencilPhase
{
    Place,
    Down,
    Draw,
    Up,
    Move,
    Hold,
    Remove
}

/// <summary>非穿透结论。</summary>
public enum StencilContactState
{
    Clear,
    Touch,
    PossibleTouch,
    Possible,
    Hit,
    Unknown,
    Off,
    Idle
}
