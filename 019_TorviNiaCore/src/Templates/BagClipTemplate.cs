/*
 * Holds three immutable records for bag clip results: ring geometry, and the outcomes of parameter
 * edits, given as value dictionaries plus status text.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record BagClipRing(
    CadVector2[] Outline,
    IReadOnlyList<CadVector2[]> Pieces,
    double InnerRadius,
    double OuterRadius);

/// <summary>
/// Same is passed in on its own and is not derived from Before and After.
/// </summary>
public sealed record BagClipStackChange(
    double Before,
    double After,
    bool Same,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    IReadOnlyList<(string Name, string Detail)> Lines);

public sealed record BagClipBasisChange(
    bool Ok,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string Code,
    string Message);
