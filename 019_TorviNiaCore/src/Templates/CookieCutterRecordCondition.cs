namespace TorviNia.Core.Templates;

/// <summary>
/// One feature record with its presence flag per cutter kind
/// ("ck", "pr", "as", "ev").
/// </summary>
public sealed record CookieCutterRecordCondition(
    string Key,
    string? Name,
    string? Group,
    bool Ck,
    bool Pr,
    bool As,
    bool Ev)
{
    /// <summary>
    /// Kind codes match exactly and case-sensitively; any other code, including null, counts as
    /// absent.
    /// </summary>
    public bool In(string kind) => kind switch
    {
        "ck" => Ck,
        "pr" => Pr,
        "as" => As,
        "ev" => Ev,
        _ => false,
    };
}
