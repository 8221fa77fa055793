using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// One door-sign length between two template points, mapped into the viewport; the offset
    /// points from the first point to the label side. The label is the title, followed by the
    /// value text when one is given.
    /// </summary>
    private static void AddDim(List<ViewportDimension> items, List<ViewportReference> references, TemplateWorldMapping map,
        string id, string title, (double X, double Y, double Z) p0, (double X, double Y, double Z) p1,
        (double X, double Y, double Z) off, string? text)
        => AddLinePair(items, references, map.Point, title, id, p0, p1, off, text, null, default, default, default, null);

    /// <summary>
    /// Two door-sign lengths sharing one title (the second is left out when its id is null),
    /// placed through the given point mapping, in the Linear form of the other template builders.
    /// </summary>
    private static void AddLinePair(List<ViewportDimension> items, List<ViewportReference> references,
        Func<double, double, double, Vector3> point, string title,
        string id, (double X, double Y, double Z) a0, (double X, double Y, double Z) a1, (double X, double Y, double Z) offA, string? textA,
        string? secondId, (double X, double Y, double Z) b0, (double X, double Y, double Z) b1, (double X, double Y, double Z) offB, string? textB)
    {
        Add(id, a0, a1, offA, textA);
        if (secondId is not null)
            Add(secondId, b0, b1, offB, textB);

        void Add(string key, (double X, double Y, double Z) from, (double X, double Y, double Z) to, (double X, double Y, double Z) offset, string? text)
        {
            var start = point(from.X, from.Y, from.Z);
            var end = point(to.X, to.Y, to.Z);
            var tip = point(from.X + offset.X, from.Y + offset.Y, from.Z + offset.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                text is null ? title : title + " " + text, key));
        }
    }
}
