using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DeskTray;

/// <summary>Everything the desk-tray generator needs that is not the instance itself.</summary>
/// <param name="InstanceId">The instance being generated.</param>
/// <param name="Parameters">The instance's parameters.</param>
/// <param name="Texts">Text outline resolutions keyed by parameter name.</param>
/// <param name="Patterns">Pattern regions keyed by parameter name.</param>
/// <param name="ItemId">The canonical item the generated solid becomes.</param>
/// <param name="Name">Name of the generated solid.</param>
/// <param name="Origin">Placement of the generated solid.</param>
/// <param name="ResultVersion">Cache version of the resulting geometry.</param>
public sealed record DeskTrayGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    int ResultVersion);
