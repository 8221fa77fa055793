namespace TorviNia.Core.Templates;

/// <summary>
/// The recognized identity state of a saved member id table, compared with its signature and
/// with the table rebuilt by the current rule.
/// </summary>
public sealed record SplitCollarIdentityState(
    string State,
    int Rule,
    int CurrentRule,
    string Reason,
    string SignatureKind,
    bool StructureInvalid,
    IReadOnlyList<SplitCollarIdConflict> Conflicts,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string> Rebuilt = null,
    IReadOnlyDictionary<string, string> Current = null)
{
    /// <summary>
    /// This is not a constructor parameter, so it is set only in an object initializer or a
    /// with-expression, and it stays null when neither sets it. Record equality still compares it,
    /// so two states with the same constructor values but different roles are not equal.
    /// </summary>
    public string SignatureRole { get; init; }

    /// <summary>
    /// Like SignatureRole, this is init-only and outside the primary constructor, so a
    /// with-expression copies it unless the expression assigns it again. Neither Ready, Conflicted
    /// nor Migratable reads it, so a mismatch role alone never makes a state migratable or blocks
    /// migration.
    /// </summary>
    public string MismatchRole { get; init; }

    /// <summary>Whether the saved table already follows the current rule.</summary>
    public bool Ready => State == "normal";

    /// <summary>Whether rebuilding the table ran into mapping conflicts.</summary>
    public bool Conflicted => Conflicts.Count > 0;

    /// <summary>
    /// Whether an identity migration may run: the state is pending or unknown, the structure is
    /// valid and no mapping conflict remains.
    /// </summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid && !Conflicted;
}

/// <summary>
/// The plan that moves one saved template from its recognized member role to the current role.
/// </summary>
public sealed record SplitCollarVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Changed)> Members,
    IReadOnlyList<string> Dormant,
    IReadOnlyList<string> Restored,
    bool IdentityOnly)
{
    /// <summary>
    /// Whether any part of the saved effective state changes.
    /// A plan whose member ids, dormant keys, restored keys, and instance all remain the same
    /// changes nothing.
    /// </summary>
    public bool Changed => InstanceTo != InstanceFrom
        || Members.Values.Any(m => m.To != m.From)
        || Dormant.Count > 0 || Restored.Count > 0;

    /// <summary>
    /// Whether any member id changes.
    /// An instance-only plan has no member id change.
    /// </summary>
    public bool MemberChanged => Members.Values.Any(m => m.To != m.From);
}

/// <summary>
/// The saved member id table a migrator has decided to write, together with the changes and
/// the identifiers that are reserved.
/// </summary>
public sealed record SplitCollarMemberPlan(
    IReadOnlyDictionary<string, Guid> ActivePrint,
    SplitCollarMemberTable Table,
    SplitCollarMemberChanges Changes,
    IReadOnlyList<Guid> Reserved);

/// <summary>
/// The evaluated envelope of a switch and the number of errors found while evaluating it.
/// </summary>
public sealed record SplitCollarSwitchEvaluation(
    IReadOnlyList<double> Envelope,
    int ErrorCount);
