namespace TorviNia.Core.Templates;

/// <summary>One registered bookmark issue: its code, native code, severity, place, tag and scope.</summary>
public sealed record BookmarkIssueSpec(
    string Code,
    string NativeCode,
    string Severity,
    string Tab,
    string Group,
    string? Field,
    string Tag,
    string Scope);
