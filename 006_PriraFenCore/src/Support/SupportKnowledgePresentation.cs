/*
 * Immutable record of a support knowledge item's display fields: optional text plus read-only
 * lists of products, checks, steps, causes, evidence, forbidden actions and prevention advice.
 * Create maps each property of a SupportKnowledgePresentationInput to the same-named parameter, in
 * order.
 */
namespace PriraFen.Core.Support;

public sealed record SupportKnowledgePresentation(
    string? Title,
    string? Summary,
    IReadOnlyList<string> Products,
    string? UpdatedAt,
    IReadOnlyList<string> PreChecks,
    IReadOnlyList<string> Steps,
    string? RootCause,
    IReadOnlyList<string> CauseBranches,
    IReadOnlyList<string> EvidenceRequired,
    IReadOnlyList<string> DoNotDo,
    IReadOnlyList<string> Prevention)
{
    public static SupportKnowledgePresentation Create(SupportKnowledgePresentationInput input)
    {
        // A null input throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(input);
        return new SupportKnowledgePresentation(
            input.Title,
            input.Summary,
            input.Products,
            input.UpdatedAt,
            input.PreChecks,
            input.Steps,
            input.RootCause,
            input.CauseBranches,
            input.EvidenceRequired,
            input.DoNotDo,
            input.Prevention);
    }
}
