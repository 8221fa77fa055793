namespace Brinelor.Desktop.App.ViewModels;

using System.Numerics;
using TorviNia.Core.Models;

public sealed partial class CadEditorViewModel
{
    // The helpers of BuildToothbrushRackDimensions (CadEditorViewModel.ToothbrushRackDimensionBuild.cs), in the sibling builders' form (PenHolder 287,
    // LightHook 234): rack coordinates go through the member matrix, then the item's world mapping.
    private static Vector3 ToothbrushRackWorld(TemplateWorldMapping map, Matrix4x4 own, bool scaled, CadMeshVertex vertex)
        => ToothbrushRackWorld(map, own, scaled, vertex.Position);

    private static Vector3 ToothbrushRackWorld(TemplateWorldMapping map, Matrix4x4 own, bool scaled, CadVector3 coordinate)
    {
        var p = TransformPoint(coordinate.X, coordinate.Y, coordinate.Z, own);
        return map.Point(p.X, p.Y, p.Z);
    }

    private static Vector3 ToothbrushRackWorld(TemplateWorldMapping map, Matrix4x4 own, (double X, double Y, double Z) point)
    {
        var p = TransformPoint(point.X, point.Y, point.Z, own);
        return map.Point(p.X, p.Y, p.Z);
    }

    // Print view: the points are already world points of the printed mesh; the measured length is shown.
    private static ViewportDimension ToothbrushRackPrintDimension(TemplateWorldMapping map, string suffix, string label,
        Vector3 from, Vector3 to, Vector3 offset)
        => new(ViewportDimensionKind.Linear, from, to, offset, $"{label} {TbrMm(Vector3.Distance(from, to))} mm", suffix);

    // The nominal value is shown; a scaled item shows the measured world length with the nominal value appended.
    private static ViewportDimension ToothbrushRackDimension(TemplateWorldMapping map, Matrix4x4 own, bool scaled, string id,
        string label, (double X, double Y, double Z) from, (double X, double Y, double Z) to, (double X, double Y, double Z) offset,
        double value)
    {
        var start = ToothbrushRackWorld(map, own, from);
        var end = ToothbrushRackWorld(map, own, to);
        var shift = ToothbrushRackWorld(map, own, (from.X + offset.X, from.Y + offset.Y, from.Z + offset.Z)) - start;
        var text = scaled
            ? $"{label} {TbrMm(Vector3.Distance(start, end))} mm" + UiTexts.Format("Template.Dim.ScaledSuffix", TbrMm(value))
            : $"{label} {TbrMm(value)} mm";
        return new(ViewportDimensionKind.Linear, start, end, shift, text, id);
    }

    // A leader note from the point to its label (the siblings' note form).
    private static ViewportDimension ToothbrushRackLeader(TemplateWorldMapping map, Matrix4x4 own, bool scaled, string id,
        (double X, double Y, double Z) at, (double X, double Y, double Z) to, string text)
        => new(ViewportDimensionKind.Diameter, ToothbrushRackWorld(map, own, at), ToothbrushRackWorld(map, own, to), Vector3.Zero, text, id);

    // A diameter across the hole along X at its centre.
    private static ViewportDimension ToothbrushRackDiameter(TemplateWorldMapping map, Matrix4x4 own, bool scaled, string id,
        double x, double y, double z, double diameter, string text)
        => new(ViewportDimensionKind.Diameter, ToothbrushRackWorld(map, own, (x - diameter / 2, y, z)),
            ToothbrushRackWorld(map, own, (x + diameter / 2, y, z)), Vector3.Zero, text, id);
}
