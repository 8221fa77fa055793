using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Helpers of DeskTrayReferenceOutlines (511): reference objects stand on the tray floor (z = t).

    // Centre of the named zone's bounding box; null when the zone is missing or has no outline.
    private static (double X, double Y)? DeskTrayZoneCenter(DeskTrayModel model, double t, string zoneId)
    {
        var zone = model.Zones.FirstOrDefault(z => z.Id == zoneId);
        if (zone is null || zone.Polygon.Length == 0) return null;
        return ((zone.Polygon.Min(p => p.X) + zone.Polygon.Max(p => p.X)) / 2,
            (zone.Polygon.Min(p => p.Y) + zone.Polygon.Max(p => p.Y)) / 2);
    }

    // An upright cylinder of radius r and height h: bottom and top circles (closed, the bottom one
    // labelled) and four side lines.
    private static IEnumerable<((double, double, double)[], bool, string)> DeskTrayCylinderOutlines(
        DeskTrayModel model, double t, double cx, double cy, double r, double h, string label)
    {
        const int segments = 32;
        (double, double, double)[] Circle(double z) => Enumerable.Range(0, segments)
            .Select(i => (cx + r * Math.Cos(2 * Math.PI * i / segments), cy + r * Math.Sin(2 * Math.PI * i / segments), z))
            .ToArray();
        yield return (Circle(t), true, label);
        yield return (Circle(t + h), true, "");
        for (var i = 0; i < 4; i++)
        {
            var a = i * Math.PI / 2;
            var (x, y) = (cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            yield return ([(x, y, t), (x, y, t + h)], false, "");
        }
    }

    // A box of length l (x), width w (y) and height h centred on (cx, cy): bottom and top
    // rectangles (closed, the bottom one labelled) and the four vertical edges.
    private static IEnumerable<((double, double, double)[], bool, string)> DeskTrayBoxOutlines(
        DeskTrayModel model, double t, double cx, double cy, double l, double w, double h, string label)
    {
        var (x0, x1, y0, y1) = (cx - l / 2, cx + l / 2, cy - w / 2, cy + w / 2);
        (double, double, double)[] Face(double z) => [(x0, y0, z), (x1, y0, z), (x1, y1, z), (x0, y1, z)];
        yield return (Face(t), true, label);
        yield return (Face(t + h), true, "");
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
            yield return ([(x, y, t), (x, y, t + h)], false, "");
    }
}
