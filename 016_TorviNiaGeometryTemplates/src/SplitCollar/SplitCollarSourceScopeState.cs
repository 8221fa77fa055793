/*
 * Verdict of a source-scope check: within, over, or unknown.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>来源范围的结论。</summary>
public enum SplitCollarSourceScopeState
{
    Ok,
    Over,
    Unknown
}
