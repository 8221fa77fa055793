/*
 * Bundles the inputs of one generation call; the optional previous instance lets the generator
 * keep or raise the body revision.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CableOrganizer;

public sealed record CableOrganizerGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    int ResultVersion)
{
    public CadPartSetTemplateInstance? Previous { get; init; }
}
