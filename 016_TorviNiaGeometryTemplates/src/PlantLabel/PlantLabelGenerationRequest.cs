/*
 * Immutable input bundle for plant label generation: required values come through the primary
 * constructor, and four optional values are init-only.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantLabel;

public sealed record PlantLabelGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    PlantLabelTextInput Text)
{
    /// <summary>
    /// Null, like the three properties below, unless set in an object initializer.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    public PlantLabelModel? Model { get; init; }

    public string? MigrationHow { get; init; }

    public string? MigrationAt { get; init; }
}
