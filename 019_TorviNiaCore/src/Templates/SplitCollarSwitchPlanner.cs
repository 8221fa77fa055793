using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>
/// Descriptive, lossless old→new split-member comparison for the SwitchVariant review row — PP-PROC-131 (decision-53).
/// </summary>
public sealed record SplitCollarMemberChanges(
    IReadOnlyList<string> PrintKept, IReadOnlyList<string> PrintRestored, IReadOnlyList<string> PrintAdded, IReadOnlyList<string> PrintDormant,
    IReadOnlyList<string> PurchasedKept, IReadOnlyList<string> PurchasedRestored, IReadOnlyList<string> PurchasedAdded, IReadOnlyList<string> PurchasedDormant,
    IReadOnlyList<string> Lines)
{
    /// <summary>True when the switch changed no member set — the same output under identical parameters (refined).</summary>
    public bool None => PrintRestored.Count == 0 && PrintAdded.Count == 0 && PrintDormant.Count == 0 && PurchasedRestored.Count == 0 && PurchasedAdded.Count == 0 && PurchasedDormant.Count == 0;
}

/// <summary>One editor-owned variant switch: the new key, the reseeded draft and the member-level geometry disclosure.</summary>
public sealed record SplitCollarSwitchPlan(string Key, string Title, IReadOnlyList<string> Lines, Dictionary<string, TemplateParameterValue> Draft, SplitCollarMemberChanges Members)
{
    /// <summary>False when the target key is not a lawful variant of the source ratio — the caller reports it and swaps nothing.</summary>
    public bool Ok { get; init; } = true;

    /// <summary>Print members the switch drops — retained as display-only internal markers, never deleted.</summary>
    public IReadOnlyList<string> DormantRaw { get; init; } = Array.Empty<string>();

    /// <summary>Purchased members the switch replaces — kept as explicit inventory rows, never silently removed.</summary>
    public IReadOnlyList<string> ReplacedRaw { get; init; } = Array.Empty<string>();

    /// <summary>True when the source ratio's trailing callout no longer belongs to any member — out/in edit, scope flip or a new global parameter since the last generation. The running parts are left exactly as generated rather than reseeded over the edits (PP-PROC-140).</summary>
    public bool ScopeConflict { get; init; }
}
