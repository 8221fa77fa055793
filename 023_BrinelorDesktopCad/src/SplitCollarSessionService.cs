using System.Security.Cryptography;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.Cad;

public sealed record SplitCollarCandidate(
    SplitCollarTicket Ticket,
    CadPartSetTemplateInstance Instance,
    CadPartSetTemplateInstance? Previous,
    CadDocument? Document,
    SplitCollarVersionPlan? Plan,
    SplitCollarMemberSet Members,
    SplitCollarMemberChanges Changes)
{
    /// <summary>
    /// A candidate without a rebuilt document carries no change, so there is nothing to apply or
    /// save.
    /// </summary>
    public bool NoChange => Document is null;

    /// <summary>
    /// Without a previous instance, the candidate creates the part set rather than replacing one.
    /// </summary>
    public bool IsNew => Previous is null;

    /// <summary>
    /// Geometry stays readable and current, but its supplementary member table could
    /// not be read. The candidate may rebuild while the creation control waits in a
    /// guided window instead of overwriting that table silently.
    /// </summary>
    public bool AwaitingMigration { get; init; }

    /// <summary>Exists only when the editable numbers keep the same shape as the anchor.</summary>
    public SplitCollarEvaluation? Evaluation { get; init; }

    /// <summary>Selection reserved again only after its exported element id still resolves.</summary>
    public IReadOnlyList<Guid> Reserved { get; init; } = [];
}

/// <summary>
/// Raised when a rebuild result no longer matches the session it was prepared for.
/// </summary>
public sealed class SplitCollarStaleResultException(string message)
    : InvalidOperationException(message);

/// <summary>
/// Fact behind a document/geometry mismatch, ready for an explicit table migration.
/// The guided window treats the table as the one authority and never silently accepts
/// claims from a manually edited or conflicted source.
/// </summary>
public sealed record SplitCollarIdentityReport(
    string State,
    SplitCollarIdentityState Geometry,
    SplitCollarMemberTableRead MemberTable,
    IReadOnlyList<SplitCollarIdConflict> Conflicts,
    string? Why)
{
    /// <summary>
    /// Only the exact state string "normal" counts as ready; any other value, including differing
    /// case, does not.
    /// </summary>
    public bool Ready => State == "normal";
    /// <summary>
    /// A single conflicting id is enough to mark the report conflicted, whatever the state says.
    /// </summary>
    public bool Conflicted => Conflicts.Count > 0;
    public bool MemberTableReadable => MemberTable.Status == SplitCollarMemberTableStatus.Ok;

    /// <summary>
    /// An unreadable member table hides the geometry state name, since that name would rest on the
    /// table.
    /// </summary>
    public string StateName => MemberTableReadable
        ? SplitCollarParameterResolver.IdentityStateName(Geometry)
        : SplitCollarSessionText.T("ses.id.state.table");
}
