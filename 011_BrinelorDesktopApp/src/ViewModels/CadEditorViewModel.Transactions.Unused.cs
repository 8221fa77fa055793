/*
 * Yields the reference lines drawn for a sponge rack as tuples of points, a closed flag, a text
 * key and a danger flag; the second line of each pair has a null key. A model with a fault yields
 * nothing. In the print workflow below step 5, when the rackPreviewFS1D1 question is present, only
 * cross marks are yielded. Otherwise the view mode picks a workspace outline or the section pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>相机视图只描述正交观察名；装配门窗与 PF 上下文只选参考线族。</summary>
    internal static IEnumerable<(CadVector3[] Ln, bool cl, string lb, bool dg)> SpongeRackReferences(SpongeRackModel model, string viewMode, int progress)
    {
        if (model.Fault.Length > 0) yield break;
        double w = model.OuterSize.X + model.LipFront + model.LipBack;
        double d = model.OuterSize.Y + model.LipLeft + model.LipRight;
        // x0..x1 and y0..y1 bound the footprint with lips and extra rack margins, so the low ends
        // are negative: LipFront 2 and RackExtraFront 3 give y0 = -5.
        double y0 = -(model.LipFront + model.RackExtraFront);
        double y1 = model.OuterSize.Y + model.LipBack + model.RackExtraBack;
        double x0 = -(model.LipLeft + model.RackExtraLeft);
        double x1 = model.OuterSize.X + model.LipRight + model.RackExtraRight;
        // At steps other than 2, 3 and 4 every check slot stays empty, so this branch yields
        // nothing yet still suppresses the view-mode lines.
        if (model.PrintQuestions.Any(q => q.Id == "rackPreviewFS1D1") && model.Workflow == "pf" && progress < 5)
        {
            double width = x1 - x0;
            double mX = (x0 + x1) / 2d;
            double mY = (y0 + y1) / 2d;
            (CadVector3[] Pts, bool Closed, string Label, bool Danger) cross(
                double cx, double cy, double cz, double hx, double hy, double hz, string label, bool danger)
                => (
                [
                    new(cx - hx, cy - hy, cz), new(cx + hx, cy + hy, cz),
                    new(cx + hx, cy - hy, cz), new(cx - hx, cy + hy, cz)
                ], false, label, danger);
            // Unfilled slots keep default tuples whose Pts is null, and the loop below skips them.
            var checks = new (CadVector3[] Pts, bool Closed, string Label, bool Danger)[3];
            // 螺杆到位后，每步要确认的本来就是悬垂面，不再额外围一道投影面。
            if (progress == 2)
            {
                // mid lies halfway between the aperture radius and half the width. For example,
                // radius 20 and width 100 give mid 35, with marks at mX-35 and mX+35.
                double mid = (model.PartApertureRadius + width / 2d) / 2d;
                checks[0] = cross(mX - mid, mY, 0, 0.8, width, 0, "Design.SpongeRack.PrintFaceTL", true);
                checks[1] = cross(mX + mid, mY, 0, 0.8, width, 0, null!, true);
            }
            else if (progress is 3 or 4)
            {
                // 板落基座、HEPA 落板同理；后继零件一到位，旧参考立刻卸掉。
                double span = model.CeilingPlenumHeight + model.PartSpacing + model.PartBaseThickness;
                // The marks sit at half the stacked height, 1 unit inside the back (y1) and front
                // (y0) edges.
                checks[0] = cross(mX, y1 - 1, span / 2d, 0.8, 0.5, span / 2d, "Design.SpongeRack.PrintPerimeter", true);
                checks[1] = cross(mX, y0 + 1, span / 2d, 0.8, 0.5, span / 2d, null!, true);
                // Step 3 adds a small centre mark at z 0; step 4 adds one at half height reaching
                // half the width in X and Y.
                checks[2] = progress == 3
                    ? cross(mX, mY, 0, 0.8, 0.5, span / 2d, "Design.SpongeRack.PrintClockBand", true)
                    : cross(mX, mY, span / 2d, width / 2d, width / 2d, 0.8, null!, true);
            }
            foreach (var check in checks)
            {
                if (check.Pts is not null) yield return check;
            }
            yield break;
        }
        switch (viewMode)
        {
            // Top and bottom views box the footprint from height 0 to the stacked height. Unlisted
            // view modes yield nothing.
            case "top" or "bottom":
                foreach (var r in SrkBox(
                    [
                        new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)
                    ], 0, model.CeilingPlenumHeight + model.PartSpacing + model.PartBaseThickness, "Design.SpongeRack.Reference.Workspace", true)) yield return r;
                break;
            case "front" or "back":
                foreach (var r in SrkAlongX([new(0, 0), new(d, 0), new(d, model.CeilingPlenumHeight + model.PartSpacing + model.PartBaseThickness), new(0, model.CeilingPlenumHeight + model.PartSpacing + model.PartBaseThickness)], x0, x1, "Design.SpongeRack.Reference.Workspace", true)) yield return r;
                break;
            case "left" or "right":
                foreach (var r in SrkAlongY([new(0, 0), new(w, 0), new(w, model.CeilingPlenumHeight + model.PartSpacing + model.PartBaseThickness), new(0, model.CeilingPlenumHeight + model.PartSpacing + model.PartBaseThickness)], y0, y1, "Design.SpongeRack.Reference.Workspace", true)) yield return r;
                break;
            case "section-a":
                // Two lines along X run from the aperture radius to the outer X size at the y0 and
                // y1 edges. Neither line is flagged as danger.
                yield return ([new(model.PartApertureRadius, y0, 0), new(model.OuterSize.X, y0, 0)], false, "Design.SpongeRack.Reference.SPair", false);
                yield return ([new(model.PartApertureRadius, y1, 0), new(model.OuterSize.X, y1, 0)], false, null!, false);
                break;
        }
    }
}
