namespace TorviNia.Core.Templates;

/// <summary>
/// One issue catalogue row: the displayed issue code, the native code it
/// maps to, level, tab, group, tag and source.
/// </summary>
public sealed record CookieCutterIssueSpec(
    string Code,
    string NativeCode,
    string Level,
    string Tab,
    string? Group,
    string? Tag,
    string? Source);
