/*
 * Bundles the inputs for generating one lidded box instance, with an optional earlier instance and
 * pattern sources set after construction.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LiddedBox;

/// <summary>
/// Record equality compares the dictionaries by reference, not by their contents.
/// </summary>
public sealed record LiddedBoxGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> MemberNames,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// May be null; init-only.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    public IReadOnlyDictionary<string, string> PatternSources { get; init; }
}
