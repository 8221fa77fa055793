/*
 * Pairs a template definition with its generated CAD document, a hash and a creation time.
 */
namespace TorviNia.Core.Templates;

public sealed record TemplateGenerationProposal(
    ParametricTemplateDefinition Definition,
    TorviNia.Core.Models.CadDocument Document,
    string DeterministicHash,
    DateTimeOffset CreatedAt);
