/*
 * An immutable record carries the texts and lists from which a support knowledge entry is
 * presented, with no logic of its own.
 */
namespace PriraFen.Core.Support;

public sealed record SupportKnowledgePresentationInput(
    string Title,
    string Summary,
    IReadOnlyList<string> Products,
    string UpdatedAt,
    IReadOnlyList<string> PreChecks,
    IReadOnlyList<string> Steps,
    string RootCause,
    IReadOnlyList<string> CauseBranches,
    IReadOnlyList<string> EvidenceRequired,
    IReadOnlyList<string> DoNotDo,
    IReadOnlyList<string> Prevention);
