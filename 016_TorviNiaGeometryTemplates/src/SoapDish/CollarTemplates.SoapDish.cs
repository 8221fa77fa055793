/*
 * Groups the inputs of one soap dish generation call: parameter values, item identifiers, member
 * names, origin, suite name and result version, plus an optional previous instance and model.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SoapDish;

public sealed record SoapDishGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> MemberNames,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    public CadPartSetTemplateInstance? Previous { get; init; }
    public SoapDishModel? Model { get; init; }
}
