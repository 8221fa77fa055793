/*
 * Bundles one generation request's inputs as an immutable record: keyed parameters, text outlines
 * and pattern regions, plus identifiers, name, origin and result version.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PenHolder;

/// <summary>
/// Record equality compares each component, so the dictionaries count as equal only when they are
/// the same instances.
/// </summary>
public sealed record PenHolderGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    int ResultVersion);
