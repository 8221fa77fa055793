using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Helpers of BuildEmbossToolPolylines (512). Each polyline is (points, closed, label, state).

    // A shown "<key>.show" switch wins over the spec's stored visibility.
    private static bool ShouldShowReference(string key, bool show, IReadOnlyDictionary<string, TemplateParameterValue> shown)
        => shown.TryGetValue(key + ".show", out var value) && value is TemplateBooleanValue flag ? flag.Value : show;

    // A part turning about the roller axis (along X through y = cy, z = cz) from x0 to x1 with
    // radius r: end rings of n segments (the first labelled) and four lines along the axis.
    private static IEnumerable<(CadVector3[] Points, bool Open, string Label, string State)> ArcAroundRotInst(
        double x0, double x1, double r, int n, double cy, double cz, string label)
    {
        CadVector3 At(double x, int i) => new(x, cy + r * Math.Cos(2 * Math.PI * i / n), cz + r * Math.Sin(2 * Math.PI * i / n));
        yield return (Enumerable.Range(0, n).Select(i => At(x0, i)).ToArray(), true, label, null);
        yield return (Enumerable.Range(0, n).Select(i => At(x1, i)).ToArray(), true, null, null);
        for (var k = 0; k < 4; k++)
        {
            var i = k * n / 4;
            yield return ([At(x0, i), At(x1, i)], false, null, null);
        }
    }

    // An axis-aligned box: bottom and top rectangles (the bottom one labelled) and the four
    // vertical edges, all with the same state.
    private static IEnumerable<(CadVector3[] Points, bool Open, string Label, string State)> BoxPolyline(
        double x0, double x1, double y0, double y1, double z0, double z1, string label, string state)
    {
        CadVector3[] Face(double z) => [new(x0, y0, z), new(x1, y0, z), new(x1, y1, z), new(x0, y1, z)];
        yield return (Face(z0), true, label, state);
        yield return (Face(z1), true, null, state);
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
            yield return ([new(x, y, z0), new(x, y, z1)], false, null, state);
    }

    // The obstacle row reads a penetration at the current path progress (0..100 -> 0..1, as PoseOf).
    private static bool EmbossToolObstacleHit(EmbossToolEvaluation model, int progress)
        => model.Relations?.Row("ob") is { } row && row.At(Math.Clamp(progress, 0, 100) / 100.0).Class == EmbossToolRelationClass.Pen;
}
