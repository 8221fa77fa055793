/*
 * Immutable value record of eight string issue fields.
 */
namespace TorviNia.Core.Templates;

public sealed record NapkinRingIssueSpec(
    string Code,
    string NativeCode,
    string Level,
    string Tab,
    string Group,
    string Field,
    string Tag,
    string Source)
{
    /// <summary>
    /// Exact, case-sensitive match, so "Error" yields false.
    /// </summary>
    public bool IsError => Level == "error";
}
