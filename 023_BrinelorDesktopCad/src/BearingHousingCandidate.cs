using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// A prepared bearing-housing update: the candidate document (a copy, never the live one), the
/// instance built and the one it replaces, the ticket checked at commit, whether nothing changed
/// and whether a geometry-rule migration is pending.
/// </summary>
public sealed record BearingHousingCandidate(
    CadDocument Document,
    CadPartSetTemplateInstance Instance,
    CadPartSetTemplateInstance? Previous,
    BearingHousingTicket Ticket,
    bool NoChange,
    bool AwaitingMigration);

/// <summary>
/// Member ids for a bearing housing's roles: the id per role, the roles that kept their id, the
/// roles given a new one, and the table's roles the new role list no longer has.
/// </summary>
public sealed record BearingHousingMemberAssignment(
    IReadOnlyDictionary<string, Guid> Members,
    IReadOnlyList<string> Reused,
    IReadOnlyList<string> Created,
    IReadOnlyDictionary<string, Guid> Orphaned);
