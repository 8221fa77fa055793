/*
 * Immutable record bundling one generation call's inputs: keyed parameter, text-outline and
 * vector-region maps, two identifiers, a name, an origin and a result version.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DoorSign;

/// <summary>
/// Synthesized equality compares the map properties with their own Equals, so separately built maps
/// with equal contents can make requests unequal.
/// </summary>
public sealed record DoorSignGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    int ResultVersion);
