// Moved unchanged from CadEditorViewModel.DeskTrayItemCard.cs: called nowhere now. BuildDeskTrayDimensions reads the
// tray's reference objects through DeskTrayReferenceOutlines (CadEditorViewModel.BrimChangeFlush.cs), which knows the refKind values the
// template has (none/key/ring/coin/pencil); this form reads another reference vocabulary
// (outline/all/opening/floor/model-centerline) and DeskTrayModel.Sketch / DeskTrayReferenceText, which no part has.
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Yields reference objects as (points, closed, label). Every outline point comes first; the
    /// "outline" kind stops there.
    /// </summary>
    private static IEnumerable<((double X, double Y, double Z)[] Ring, bool Closed, string Role)> DeskTrayReferences(DeskTrayModel model, string kind)
    {
        // Each point of ring 0 becomes an open, single-point reference at z 0.
        foreach (var p in model.Outline!.Ring(0))
        {
            yield return ([(p.X, p.Y, 0)], false, UiTexts.Format("DeskTray.Ref.Outline", DeskTrayReferenceText.Point(p)));
        }
        if (kind == "outline")
        {
            yield break;
        }
        // The cut plane offset, used as y = ±cut for the "model-centerline" kind.
        double cut = model.Outer.Y0;
        var opening = model.Outline.Ring(model.Section.NOpen);
        var floor = model.FloorRing;
        // A part keeps the kind as its scope only when the kind selects it; otherwise its scope is
        // "outline". For example, with "floor" only the floor part matches.
        var parts = new[]
        {
            (Scope:(kind == "all" || kind == "model-centerline") ? kind : "outline", Role:UiTexts["DeskTray.Ref.Outer"], Ring:model.Outline.Ring(0), Z:0d),
            (Scope:kind == "all" || kind == "opening" ? kind : "outline", Role:UiTexts["DeskTray.Ref.Opening"], Ring:opening, Z:model.H),
            (Scope:kind == "all" || kind == "floor" ? kind : "outline", Role:UiTexts["DeskTray.Ref.Floor"], Ring:floor, Z:model.T)
        };
        // Points are lifted to the part's z: 0 for the outer ring, H for the opening and T for the
        // floor.
        foreach (var (scope, role, ring, z) in parts)
        {
            var points = ring.Select(p => (X: p.X, Y: p.Y, Z: z)).ToArray();
            // The selected part is yielded as one closed, labelled ring, and each other part as
            // single points numbered from 1.
            if (scope is not ("outline" or "session") && scope == kind)
            {
                yield return (points, true, role);
                continue;
            }
            for (int i = 0; i < points.Length; i++)
            {
                yield return ([points[i]], false, UiTexts.Format("DeskTray.Ref.PartPoint", role, i + 1));
            }
        }
        // Each consecutive pair of centerline points gives an open segment at z 0.
        for (int i = 1; i < model.Sketch.Centerline.Count; i++)
        {
            yield return ([(model.Sketch.Centerline[i - 1].X, model.Sketch.Centerline[i - 1].Y, 0), (model.Sketch.Centerline[i].X, model.Sketch.Centerline[i].Y, 0)], false, UiTexts["DeskTray.Ref.Centerline"]);
        }
        if (kind == "model-centerline")
        {
            // Side -1 and 1 give two lines at y = -cut and y = +cut, running from x = -1e6 to 1e6.
            for (int side = -1; side <= 1; side += 2)
            {
                yield return ([(-1e6, side * cut, 0), (1e6, side * cut, 0)], false, UiTexts["DeskTray.Ref.CutPlane"]);
            }
            // For this kind, the centerline segments are yielded once more, after the cut lines.
            for (int i = 1; i < model.Sketch.Centerline.Count; i++)
            {
                yield return ([(model.Sketch.Centerline[i - 1].X, model.Sketch.Centerline[i - 1].Y, 0), (model.Sketch.Centerline[i].X, model.Sketch.Centerline[i].Y, 0)], false, UiTexts["DeskTray.Ref.Centerline"]);
            }
        }
    }
}
