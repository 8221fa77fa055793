/*
 * Holds the inputs for one light-hook generation: parameter values, identifiers, name, origin,
 * suite and result version, plus an optional previous instance and model.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LightHook;

public sealed record LightHookGenerationRequest(Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters, Guid ItemId, string Name,
    CadVector3 Origin, string SuiteName, int ResultVersion)
{
    public CadPartSetTemplateInstance? Previous { get; init; }
    public LightHookModel? Model { get; init; }
}
