/*
 * Input for one tube cap generation attempt: identifiers, parameter values, origin, suite name and
 * result version, plus an optional previous instance, model and migration notes set at init.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.TubeCap;

/// <summary>Everything one attempted generation needs, and nothing it may change.</summary>
public sealed record TubeCapGenerationRequest(
    Guid InstanceId, IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    Guid ItemId, string Name, CadVector3 Origin, string SuiteName, int ResultVersion)
{
    public CadPartSetTemplateInstance? Previous { get; init; }

    public TubeCapModel? Model { get; init; }

    public string? MigrationHow { get; init; }
    public string? MigrationAt { get; init; }
}
