/*
 * Holds derived-value specs and per-kind condition flags.
 */
namespace TorviNia.Core.Templates;

public sealed record BookmarkDerivedSpec(string Key, string Label, string Unit, string Rule, string From);

public sealed record BookmarkRecordCondition(
    string Key, string Name, string Group, bool Ck, bool Pr, bool Fit, bool Us)
{
    /// <summary>
    /// The match is case-sensitive: "fit" returns Fit, while "Fit" or any unknown code returns
    /// false.
    /// </summary>
    public bool In(string kind) => kind switch
    {
        "ck" => Ck, "pr" => Pr, "fit" => Fit, "us" => Us, _ => false
    };
}
