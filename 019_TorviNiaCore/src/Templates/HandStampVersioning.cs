namespace TorviNia.Core.Templates;

// What the Manager knows about one entity plus the signature it answered.
// Ready drives the matrix; every other test is a named seam.
public sealed record HandStampIdentityState(
    // normal | pending | unknown
    string State,
    // Stamp attempted. 0 is a foreign door that has never been stamped.
    int Rule,
    string Reason,
    // Templates.Frame, ...
    string SignatureKind,
    bool StructureInvalid,
    // Members stamped now, full beside existing. Only the stored side
    // also used by reconstruction and obsolete.
    IReadOnlyDictionary<string, string> Saved,
    // Current code on the stored geometry.
    IReadOnlyDictionary<string, string> Rebuilt,
    // Current key, reported verbatim with no additions.
    IReadOnlyDictionary<string, string>? Current)
{
    // Role used to mark one field in the card.
    public string? SignatureRole { get; init; }

    // Which comparison was violated. Present only for id.why.mismatch.
    public string? MismatchRole { get; init; }

    // The one gate of the matrix, selection flags included.
    public bool Ready => State == "normal";

    // The question the adapter owes to the doorkeeper anticipation.
    public bool SignatureMismatch => Reason == "id.why.mismatch";

    // The replay is owed on this read. What remains beyond it is instances.
    public bool Migratable => (State is "pending" or "unknown") && !StructureInvalid;

    // The answer read stamped against the candidate the question names.
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } value
        && Current?.GetValueOrDefault(role) == value;
}

// One closed proposal, computed wherever the bill asks. agree is the question
// and the card, answer is closing, one line cannot come apart from the other.
public sealed record HandStampVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Closure)> Members,
    // The one reason the answers fail together is not here, and was already refused upstream.
    bool IdentityOnly);

// The outcome of a versioning cycle, nothing when the read was already ready.
// At is id.migrate.at (manually | on.open) and How is id.migrate.how
// (new.window | expulsion).
public sealed record HandStampMigration(
    string At,
    string How,
    int? RuleFrom,
    int RuleTo,
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (string From, string To, bool Closure, int MemberRuleFrom, int MemberRuleTo)> Members);
