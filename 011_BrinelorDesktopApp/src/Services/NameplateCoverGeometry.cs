/*
 * Builds and caches the flat cover outline for built-in name-tag templates. The preset's values
 * give an outer shape, a hanging hole punched either inside the shape or through an added ear, and
 * an optional border band. These are packed into a DoorSignCover together with the final bounds.
 */
using System;
using System.Collections.Concurrent;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

internal static class NameplateCoverGeometry
{
    private static readonly ConcurrentDictionary<string,DoorSignCover?> Cache=new(StringComparer.Ordinal);

    /// <summary>
    /// Results are cached per template id for the process lifetime, including null for ids that are
    /// not name tags. GetOrAdd may run Create more than once when first calls for the same id race.
    /// </summary>
    public static DoorSignCover? Get(string templateId)=>Cache.GetOrAdd(templateId,Create);

    private static DoorSignCover? Create(string templateId)
    {
        // Returns null for any id without the name-tag prefix, and for one that NameplateStart
        // does not resolve.
        if(!templateId.StartsWith("text-signage.name-tag.",StringComparison.Ordinal)||
            Brinelor.Desktop.Content.DesignTemplates.BuiltInLocalTemplateProvider.NameplateStart(templateId) is not { } name)
        {
            return null;
        }
        var v=NameplateTemplateDefinition.CreatePreset(name);
        double N(string id)=>((TemplateNumberValue)v[id]).Value;
        string E(string id)=>((TemplateEnumValue)v[id]).Value;
        var outer=NameplatePlanarGeometry.Shape(E("shape"),N("width"),N("height"),N("radius"),N("chamfer"));
        var box=NameplatePlanarGeometry.Bounds(outer);
        var hole=N("holeDiameter")/2;
        var margin=N("holeMargin");
        var center=E("holePosition")=="top";
        var ear=E("holeKind")=="ear";
        // A "top" hole sits at x 0, offset from the top edge; otherwise it sits at y 0 near the
        // left edge. An ear hole lies 0.05 outside that edge and gets a ring of radius hole+margin
        // unioned onto the shape. A plain hole lies hole+margin+2 inside, so diameter 4 and margin
        // 1 give x = Left+5.
        var x=center?0:box.Left+(ear?-hole-.05:hole+margin+2);
        var y=center?box.Top+(ear?hole+.05:-hole-margin-2):0;
        var outline=NameplatePlanarGeometry.Difference(
            ear?NameplatePlanarGeometry.Union([..outer,NameplatePlanarGeometry.Ellipse(hole+margin,hole+margin,x,y)]):outer,
            [NameplatePlanarGeometry.Ellipse(hole,hole,x,y)]);
        // The border is the band between the outer shape and the shape offset by -borderWidth
        // times 2.8 for "double" or 1.6 for any other style. The "none" style gives no polygons.
        var border=E("border")=="none"?Array.Empty<System.Numerics.Vector2[]>():
            NameplatePlanarGeometry.Difference(outer,NameplatePlanarGeometry.Offset(outer,-N("borderWidth")*(E("border")=="double"?2.8:1.6)));
        var bounds=NameplatePlanarGeometry.Bounds(outline);
        return new DoorSignCover(outline,border,null,bounds.Left,bounds.Bottom,bounds.Width,bounds.Height);
    }
}
