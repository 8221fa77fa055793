using System;
using System.Collections.Generic;
using System.Numerics;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// One plant-label measurement in the viewport's (Kind, A, B, Offset, Label, Id) form: points in
    /// the member's own frame go through that frame and the item mapping (HandStamp CadEditorViewModel.HandStampDimensions.cs addLinear form).
    /// A zero-offset line without an expected length is a note and shows its text only; every other
    /// line shows its measured length, with the nominal (expected, else own-frame) length when scaled.
    /// </summary>
    private static ViewportDimension PlantLabelDimension(ViewportWorldMapping map, string id, string label,
        Vector3 start, Vector3 end, double? expected, Vector3 offset, Matrix4x4 own, bool scaled)
    {
        Vector3 World(Vector3 p)
        {
            var q = Vector3.Transform(p, own);
            return map.Point(q.X, q.Y, q.Z);
        }
        var a = World(start);
        var b = World(end);
        var tip = World(start + offset);
        var text = expected is null && offset == Vector3.Zero
            ? label
            : label + " " + PlMm(Vector3.Distance(a, b))
                + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", PlMm(expected ?? Vector3.Distance(start, end))) : "");
        return new ViewportDimension(ViewportDimensionKind.Linear, a, b, tip - a, text, id);
    }

    /// <summary>
    /// Reference outlines of a plant label: the obstacle boxes its checks measured against (016 insert
    /// obstacle io.*, then the soil check's obstacle when it is another box), as box edges labelled
    /// with the box name.
    /// </summary>
    private static IEnumerable<(CadVector3[] Segment, bool Leading, string? Label, string Tone)>
        PlantLabelReferences(PlantLabelModel model)
    {
        if (model.InsertObstacle is { } insert)
            foreach (var edge in PlantLabelBoxEdges(insert, "strong", insert.Name)) yield return edge;
        if (model.Soil?.Obstacle is { } soil && !ReferenceEquals(soil, model.InsertObstacle))
            foreach (var edge in PlantLabelBoxEdges(soil, "strong", soil.Name)) yield return edge;
    }

    /// <summary>
    /// Whether a switch field's chosen value is one the template offers: a style must be one of
    /// 019 PlantLabelTemplateDefinition.Styles (all styles are offered, FillPlantLabelStyleChoices);
    /// flags and other switches are always available.
    /// </summary>
    private static bool PlantLabelChoiceAvailable(string field, string? value) => field switch
    {
        "style" => value is not null && TorviNia.Core.Templates.PlantLabelTemplateDefinition.Styles.Contains(value),
        _ => true,
    };
}
