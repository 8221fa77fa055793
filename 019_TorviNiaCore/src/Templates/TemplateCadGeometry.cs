/*
 * Defines two template parameter values for CAD geometry, point paths each flagged as a hole and a
 * map of part selections, each reduced to an invariant string.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record TemplatePath(
    IReadOnlyList<CadVector2> Points,
    bool IsHole);

public sealed record TemplatePathSetValue(
    IReadOnlyList<TemplatePath> Paths)
    : TemplateParameterValue
{
    /// <summary>
    /// Only counts are kept, so two paths of 3 and 4 points give "paths:2;points:7".
    /// </summary>
    public override string ToInvariantString()
        => $"paths:{Paths.Count};points:{Paths.Sum(path => path.Points.Count)}";
}

public sealed record TemplatePartSelectionValue(
    IReadOnlyDictionary<string, string> Selections)
    : TemplateParameterValue
{
    /// <summary>
    /// Ordinal key sorting makes {b=1,a=2} give "a=2,b=1" whatever the dictionary order; an empty
    /// map gives an empty string.
    /// </summary>
    public override string ToInvariantString()
        => string.Join(
            ',',
            Selections
                .OrderBy(item => item.Key, StringComparer.Ordinal)
                .Select(item => item.Key + "=" + item.Value));
}
