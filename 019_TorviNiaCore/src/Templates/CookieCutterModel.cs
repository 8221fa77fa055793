/*
 * Immutable records hold template check results: issues, plot points, per-field states, a switch
 * evaluation and a switch plan. The plan derives its added and retired members from its before and
 * after lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

public sealed record CookieCutterBasicIssue(string Code, string Level, string Message, string? Field = null, string? Tab = null, string? Group = null);

public readonly record struct CookieCutterPoint(double X, double Y);

public sealed record CookieCutterFieldState(string Key, bool Active, string? Dependency, double Value, string? Raw, string? Error)
{
    // An error that is still present while the switch is off
    public bool DormantError => !Active && Error != null;
}

public sealed record CookieCutterSwitchEvaluation(IReadOnlyList<double> Envelope, IReadOnlyList<string> ErrorHeads);

public sealed record CookieCutterSwitchPlan(string Key, string Title, IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft, IReadOnlyList<string> MembersBefore, IReadOnlyList<string> MembersAfter, bool Ok)
{
    /// <summary>
    /// Ordinal set difference, recomputed on each access, and Except removes duplicates; with
    /// before [a,b] and after [b,c,c] this gives [c].
    /// </summary>
    public IReadOnlyList<string> Added => [.. MembersAfter.Except(MembersBefore, StringComparer.Ordinal)];
    /// <summary>
    /// The mirror difference: the same example gives [a].
    /// </summary>
    public IReadOnlyList<string> Retired => [.. MembersBefore.Except(MembersAfter, StringComparer.Ordinal)];
}
