using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// Výsledek plánování přepnutí varianty – parametry pro vytvoření nové instance
/// a přehled přibylých, zaniklých a zachovaných členů.
/// <para>
/// <see cref="Added"/>, <see cref="Retired"/> a <see cref="Kept"/> se počítají
/// ze seznamů <see cref="MembersBefore"/> a <see cref="MembersAfter"/>.
/// </para>
/// </summary>
public sealed record BearingHousingSwitchPlan(
    string Key,
    string Title,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,
    IReadOnlyList<string> MembersBefore,
    IReadOnlyList<string> MembersAfter,
    bool Ok)
{
    public IReadOnlyList<string> Added =>
        [.. MembersAfter.Except(MembersBefore, StringComparer.Ordinal)];

    /// <summary>
    /// Ordinal set difference, so IDs differing only in case count as distinct, and duplicates
    /// collapse: before [a, a, b], after [b] gives [a].
    /// </summary>
    public IReadOnlyList<string> Retired =>
        [.. MembersBefore.Except(MembersAfter, StringComparer.Ordinal)];

    /// <summary>
    /// Order follows MembersAfter, not MembersBefore. Each access recomputes the list, as do Added
    /// and Retired.
    /// </summary>
    public IReadOnlyList<string> Kept =>
        [.. MembersAfter.Intersect(MembersBefore, StringComparer.Ordinal)];

    /// <summary>
    /// Not derived from the member lists; stays empty unless set at creation.
    /// </summary>
    public IReadOnlyList<string> DroppedRaw { get; init; } = Array.Empty<string>();
}
