/*
 * Immutable record bundling the inputs for one shim wedge generation: identifiers, named parameter
 * values, origin, suite name and result version, plus optional extras.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ShimWedge;

public sealed record ShimWedgeGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion
)
{
    /// <summary>
    /// These four optional values stay null unless set in an object initializer, because they are
    /// not part of the positional constructor.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    public ShimWedgeModel? Model { get; init; }

    public string? MigrationHow { get; init; }

    public string? MigrationAt { get; init; }
}
