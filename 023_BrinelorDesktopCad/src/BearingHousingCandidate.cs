using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// A prepared bearing-housing update: the ticket checked at commit, the instance built and the one it
/// replaces, the candidate document (a copy, never the live one; null when nothing changed), the
/// version plan and the member ids per role; and whether a geometry-rule migration is pending.
/// </summary>
public sealed record BearingHousingCandidate(
    BearingHousingTicket Ticket,
    CadPartSetTemplateInstance Instance,
    CadPartSetTemplateInstance? Previous,
    CadDocument? Document,
    BearingHousingVersionPlan Plan,
    BearingHousingMemberAssignment Members)
{
    public bool AwaitingMigration { get; init; }

    /// <summary>No candidate document: the input leaves the instance as it is.</summary>
    public bool NoChange => Document is null;
}

/// <summary>
/// Member ids for a bearing housing's roles: the id per role, the roles that kept their id, the
/// roles given a new one, and the table's roles the new role list no longer has.
/// </summary>
public sealed record BearingHousingMemberAssignment(
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyList<string> Reused,
    IReadOnlyList<string> Created,
    IReadOnlyDictionary<string, Guid> Orphaned);
