/*
 * Builds the sponge-rack readout blocks of a template settings panel from the current parameter
 * values and a computed rack model, and supplies small geometry helpers for their figures.
 * RefreshSpongeRackMountBlocks picks blocks by the "style" value: S01 fills a desk block, S02 an
 * edge, hook and obstacle block, and S03 a plate and screw block. It hides every block of the
 * other styles by passing null to vm.SetBlock under the same key. RefreshSpongeRackSummary adds a
 * notice when the inputs differ from the instance on display. The Srk helpers turn model points
 * into float Vector2 rings, and SrkFigure turns those rings into figure geometries drawn from one
 * shared origin.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using PpPT = TorviNia.Core.Templates.SpongeRackTemplateDefinition;
using PpS = TorviNia.Core.Templates.SpongeRackParameterResolver;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each style's branch fills its blocks and then sets them on vm, and the other styles' keys
    /// are set to null, so a style change hides stale blocks. The readouts use source, the model
    /// the geometry came from, while current, pending and shown only feed the shared source notice.
    /// </summary>
    private void RefreshSpongeRackMountBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SpongeRackModel? current,
        bool pending,
        SpongeRackModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The style string decides every branch below, and any value other than S01, S02 or S03
        // hides all mount blocks.
        string style = PpS.E(values, "style");
        // The notice is built once and spread into most blocks' notice lists; an empty array keeps
        // those lists free of a null entry when there is nothing to report.
        DeskPlateNotice? sourceNotice = SpongeRackSourceNotice(current, pending, source, shown, "mount");
        DeskPlateNotice[] sourceNotices = sourceNotice is null ? [] : [sourceNotice];

        if (style == "S01")
        {
            DeskPlateBlockViewModel desk = SrkBlock("desk-readout");
            SrkClear(desk);
            SpongeRackSite? site = source?.Site;
            // The 0.0005 tolerance decides basin versus counter: YTip -2 and YEdge 0 give -2 <
            // -0.0005, so the basin text is shown with a distance of 2. If the difference is
            // within the tolerance, the counter text is used.
            desk.Lines =
            [
                new DeskPlateLine(CadTexts["SpongeRack.Desk.Mount"], CadTexts["SpongeRack.Status.Mount.desk"], "Design.SpongeRack.Desk.Mount"),
                new DeskPlateLine(
                    CadTexts["SpongeRack.Desk.Where"],
                    site is not null
                        ? CadTexts.Format(
                            site.YTip < site.YEdge - 0.0005 ? "SpongeRack.Desk.Basin" : "SpongeRack.Desk.Counter",
                            [SrkMm(System.Math.Abs(site.YTip - site.YEdge)), SrkMm(site.CurbHeight)])
                        : CadTexts["SpongeRack.Desk.Unknown"],
                    "Design.SpongeRack.Desk.Where"),
            ];
            // The rule notice always comes first, and the source notice follows only when it
            // exists.
            desk.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Desk.Rule"], "Design.SpongeRack.Desk.Rule"),
                .. sourceNotices,
            ];
            vm.SetBlock("desk-readout", desk);
        }
        else
        {
            vm.SetBlock("desk-readout", null);
        }

        // Besides style S02, the model itself must have geometry, style S02 and non-null ears, so
        // settings that changed before the model rebuilt hide the S02 blocks instead of showing
        // mismatched numbers.
        if (style == "S02" && source is { HasGeometry: true, Style: "S02", Ears: { } ears })
        {
            DeskPlateBlockViewModel edgeBlock = SrkBlock("edge-readout");
            SrkClear(edgeBlock);
            SpongeRackEdge? edge = source.Edge;
            List<DeskPlateLine> edgeLines =
            [
                new DeskPlateLine(CadTexts["SpongeRack.Edge.Shape"], SpongeRackChoiceName("k.shape", PpS.E(values, "k.shape")), "Design.SpongeRack.Edge.Shape"),
                new DeskPlateLine(
                    CadTexts["SpongeRack.Edge.Thickness"],
                    edge?.Thickness is double thickness
                        ? CadTexts.Format("SpongeRack.Edge.ThicknessValue", [SrkMm(thickness)])
                        : CadTexts["SpongeRack.Edge.Unknown"],
                    "Design.SpongeRack.Edge.Thickness"),
            ];
            // Entry width and tilt are each added only when finite, so NaN or infinity drops the
            // line instead of printing a bad number.
            if (edge is not null && double.IsFinite(edge.EntryWidth))
            {
                edgeLines.Add(new DeskPlateLine(CadTexts["SpongeRack.Edge.Entry"], CadTexts.Format("SpongeRack.Edge.EntryValue", [SrkMm(edge.EntryWidth)]), "Design.SpongeRack.Edge.Entry"));
            }
            if (edge is not null && double.IsFinite(edge.Tilt))
            {
                edgeLines.Add(new DeskPlateLine(CadTexts["SpongeRack.Edge.Tilt"], CadTexts.Format("SpongeRack.Edge.TiltValue", [PpS.R(edge.Tilt, 2)]), "Design.SpongeRack.Edge.Tilt"));
            }
            edgeBlock.Lines = edgeLines;
            edgeBlock.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Edge.Rule"], "Design.SpongeRack.Edge.Rule"),
                .. sourceNotices,
            ];
            vm.SetBlock("edge-readout", edgeBlock);

            DeskPlateBlockViewModel hookBlock = SrkBlock("hook-figure");
            SrkClear(hookBlock);
            List<DeskPlateLine> hookLines = [];
            // The full gap line needs both a known edge thickness and a finite looseness;
            // otherwise only the hook gap itself is reported.
            hookLines.Add(new DeskPlateLine(
                CadTexts["SpongeRack.Hook.Gap"],
                edge?.Thickness is double edgeThickness && double.IsFinite(edge.Loose)
                    ? CadTexts.Format("SpongeRack.Hook.GapValue", [SrkMm(source.HookGap), SrkMm(edgeThickness), SrkMm(edge.Loose)])
                    : CadTexts.Format("SpongeRack.Hook.GapUnknown", [SrkMm(source.HookGap)]),
                "Design.SpongeRack.Hook.Gap"));
            // The third value is half the ear distance plus half the ear width: a distance of 40
            // and a width of 8 give 24, shown next to EarRootLimit.
            hookLines.Add(new DeskPlateLine(
                CadTexts["SpongeRack.Hook.Ears"],
                CadTexts.Format("SpongeRack.Hook.EarsValue", [SrkMm(ears.Distance), SrkMm(ears.Width), SrkMm(ears.Distance / 2d + ears.Width / 2d), SrkMm(source.EarRootLimit)]),
                "Design.SpongeRack.Hook.Ears"));
            hookLines.Add(new DeskPlateLine(
                CadTexts["SpongeRack.Hook.Depth"],
                CadTexts.Format("SpongeRack.Hook.DepthValue", [SrkMm(ears.Depth), SrkMm(ears.ArmThickness), SrkMm(ears.BridgeThickness)]),
                "Design.SpongeRack.Hook.Depth"));
            SpongeRackHangCheck? hangCheck = source.HangCheck;
            // A recorded hit takes precedence; a missing check reads as not checked, and a check
            // without a hit reads as clear. The clear text reports a lift of 0 when the model has
            // no hang data.
            string path = hangCheck?.Hit is { } hit
                ? CadTexts.Format("SpongeRack.Hook.PathHit", [SpongeRackArgumentText(hit.Part), PpS.R(hit.Progress, 0), SpongeRackArgumentText(hit.Obstacle), SrkMm(hit.Penetration), hangCheck.Samples])
                : hangCheck is null
                    ? CadTexts["SpongeRack.Hook.PathNotChecked"]
                    : CadTexts.Format("SpongeRack.Hook.PathClear", [hangCheck.Samples, SrkMm(source.Hang?.Lift ?? 0d)]);
            hookLines.Add(new DeskPlateLine(CadTexts["SpongeRack.Hook.Path"], path, "Design.SpongeRack.Hook.Path"));
            hookLines.Add(new DeskPlateLine(CadTexts["SpongeRack.Hook.Order"], CadTexts["SpongeRack.Hook.OrderValue"], "Design.SpongeRack.Hook.Order"));
            hookBlock.Lines = hookLines;
            hookBlock.Figure = SpongeRackHookFigure(source, out var hookAccent);
            hookBlock.FigureAccent = hookAccent;
            hookBlock.FigureCaption = CadTexts["SpongeRack.Hook.FigureCaption"];
            hookBlock.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Hook.Rule"], "Design.SpongeRack.Hook.Rule"),
                .. sourceNotices,
            ];
            vm.SetBlock("hook-figure", hookBlock);

            DeskPlateBlockViewModel obstBlock = SrkBlock("obst-readout");
            SrkClear(obstBlock);
            // The obstacle flag only picks which text to show when the edge has no obstacle.
            bool needsEdge = PpS.B(values, "k.ob");
            SpongeRackObstacle? obstacle = edge?.Obstacle;
            obstBlock.Lines =
            [
                new DeskPlateLine(
                    CadTexts["SpongeRack.Obst.Where"],
                    obstacle is not null
                        ? CadTexts.Format(obstacle.Near ? "SpongeRack.Obst.Near" : "SpongeRack.Obst.Far", [SrkMm(obstacle.Depth), SrkMm(obstacle.Projection), SrkMm(obstacle.Thickness)])
                        : CadTexts[needsEdge ? "SpongeRack.Obst.NeedEdge" : "SpongeRack.Obst.None"],
                    "Design.SpongeRack.Obst.Where"),
            ];
            // Unlike the other S02 blocks, this block does not carry the source notice.
            obstBlock.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Obst.Rule"], "Design.SpongeRack.Obst.Rule")];
            vm.SetBlock("obst-readout", obstBlock);
        }
        else
        {
            // Reached for other styles, and also for S02 while the model still lacks geometry or
            // ears.
            vm.SetBlock("edge-readout", null);
            vm.SetBlock("hook-figure", null);
            vm.SetBlock("obst-readout", null);
        }

        // The same guard as S02: the style value and the model's own style and holes must agree
        // before the plate blocks are built.
        if (style == "S03" && source is { HasGeometry: true, Style: "S03", Holes: { } holes })
        {
            DeskPlateBlockViewModel plateBlock = SrkBlock("plate-figure");
            SrkClear(plateBlock);
            // Max needs a non-empty Xs. With Hw 30 and the outermost hole at 20, the side margin
            // is 10.
            double sideMargin = source.Hw - holes.Xs.Max();
            // The web text is chosen in order: merged holes first, then a web of at least 1.6
            // within 0.0005 (1.5996 passes), else the thin text. The thin text can use -Web as the
            // shortfall.
            plateBlock.Lines =
            [
                new DeskPlateLine(
                    CadTexts["SpongeRack.Plate.Holes"],
                    CadTexts.Format("SpongeRack.Plate.HolesValue", [SrkMm(holes.Distance), SrkMm(sideMargin), SrkMm(holes.Z), SrkMm(holes.Diameter)]),
                    "Design.SpongeRack.Plate.Holes"),
                new DeskPlateLine(
                    CadTexts["SpongeRack.Plate.Web"],
                    CadTexts.Format(
                        holes.Merged ? "SpongeRack.Plate.WebMerged" : holes.Web >= 1.6 - 0.0005 ? "SpongeRack.Plate.WebValue" : "SpongeRack.Plate.WebThin",
                        [SrkMm(holes.Web), SrkMm(1.6), SrkMm(-holes.Web)]),
                    "Design.SpongeRack.Plate.Web"),
                new DeskPlateLine(
                    CadTexts["SpongeRack.Plate.Edge"],
                    CadTexts.Format(holes.HeadDiameter is null ? "SpongeRack.Plate.EdgeHole" : "SpongeRack.Plate.EdgeHead", [SrkMm(holes.EdgeMargin), SrkMm(1d)]),
                    "Design.SpongeRack.Plate.Edge"),
            ];
            // The figure call also reports whether a contour could be built; when it could not, a
            // warning is placed between the rule notice and the source notice.
            plateBlock.Figure = SpongeRackPlateFigure(source, out var plateAccent, out bool contourReady);
            plateBlock.FigureAccent = plateAccent;
            plateBlock.FigureCaption = CadTexts[holes.Merged ? "SpongeRack.Plate.FigureCaptionMerged" : "SpongeRack.Plate.FigureCaption"];
            DeskPlateNotice[] contourNotices = contourReady
                ? []
                : [new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["SpongeRack.Plate.ContourUnavailable"], "Design.SpongeRack.Plate.Contour")];
            plateBlock.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Plate.Rule"], "Design.SpongeRack.Plate.Rule"),
                .. contourNotices,
                .. sourceNotices,
            ];
            vm.SetBlock("plate-figure", plateBlock);

            DeskPlateBlockViewModel screwBlock = SrkBlock("screw-readout");
            SrkClear(screwBlock);
            List<DeskPlateLine> screwLines = [];
            // Bearing passes at 0.8 less 0.0005. A missing bearing reuses the head-unknown text.
            screwLines.Add(new DeskPlateLine(
                CadTexts["SpongeRack.Screw.Bearing"],
                holes.Bearing is double bearing
                    ? CadTexts.Format(bearing >= 0.8 - 0.0005 ? "SpongeRack.Screw.BearingValue" : "SpongeRack.Screw.BearingThin", [SrkMm(bearing), SrkMm(0.8)])
                    : CadTexts["SpongeRack.Screw.HeadUnknown"],
                "Design.SpongeRack.Screw.Bearing"));
            // A head diameter of 10 with a hole distance of 8 gives the overlap text with 10 - 8 =
            // 2; a distance at least equal to the head diameter, within 0.0005, reads as clear.
            screwLines.Add(new DeskPlateLine(
                CadTexts["SpongeRack.Screw.Heads"],
                holes.HeadDiameter is double head
                    ? CadTexts.Format(holes.Distance >= head - 0.0005 ? "SpongeRack.Screw.HeadsClear" : "SpongeRack.Screw.HeadsOverlap", [SrkMm(head), SrkMm(holes.Distance), SrkMm(head - holes.Distance)])
                    : CadTexts["SpongeRack.Screw.HeadUnknown"],
                "Design.SpongeRack.Screw.Heads"));
            string tool;
            if (holes.ToolRadius is double toolRadius)
            {
                // The tool diameter is twice the radius, and the hit index is shown plus one. A
                // hit takes precedence over the on-head case, and the clear text needs neither.
                tool = holes.ToolHit is { } toolHit
                    ? CadTexts.Format("SpongeRack.Screw.ToolHit", [toolHit.Index + 1, SrkMm(2d * toolRadius), SpongeRackArgumentText(toolHit.Name), SrkMm(toolHit.Penetration)])
                    : holes.OnHead
                        ? CadTexts.Format("SpongeRack.Screw.ToolOnHead", [SrkMm(2d * toolRadius), SrkMm(holes.Distance)])
                        : CadTexts.Format("SpongeRack.Screw.ToolClear", [SrkMm(2d * toolRadius)]);
            }
            else
            {
                tool = CadTexts["SpongeRack.Screw.ToolUnknown"];
            }
            screwLines.Add(new DeskPlateLine(CadTexts["SpongeRack.Screw.Tool"], tool, "Design.SpongeRack.Screw.Tool"));
            screwLines.Add(new DeskPlateLine(CadTexts["SpongeRack.Screw.Order"], CadTexts["SpongeRack.Screw.OrderValue"], "Design.SpongeRack.Screw.Order"));
            screwLines.Add(new DeskPlateLine(
                CadTexts["SpongeRack.Screw.After"],
                holes.HeadHeight is double headHeight
                    ? CadTexts.Format("SpongeRack.Screw.AfterValue", [SrkMm(headHeight)])
                    : CadTexts["SpongeRack.Screw.AfterUnknown"],
                "Design.SpongeRack.Screw.After"));
            screwBlock.Lines = screwLines;
            screwBlock.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Screw.Rule"], "Design.SpongeRack.Screw.Rule"),
                .. sourceNotices,
            ];
            vm.SetBlock("screw-readout", screwBlock);
            // Returning here skips the two null calls below, which only run when the S03 blocks
            // are not built.
            return;
        }

        vm.SetBlock("plate-figure", null);
        vm.SetBlock("screw-readout", null);
    }

    /// <summary>
    /// The summary block is rebuilt on each call: the lines come from the shown instance, or are
    /// empty without one, the notices are rebuilt, and the caption is cleared.
    /// </summary>
    private void RefreshSpongeRackSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SpongeRackModel? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        DeskPlateBlockViewModel summary = SrkBlock("summary");
        summary.Lines = shown is not null ? SpongeRackSummaryLines(shown) : [];
        List<DeskPlateNotice> notices = [];
        // Values are first passed through SyncDerived, so derived parameters are settled before
        // the comparison with the displayed input.
        if (shown is not null && !SpongeRackSameInput(PpS.SyncDerived(values), shown))
        {
            // Warning only when there is no usable model and nothing is pending; a null model with
            // no pending work still gets the pending text, not the conflict text.
            PpNoticeKind kind = (model is not null && model.IsValid) || pending ? PpNoticeKind.Info : PpNoticeKind.Warning;
            string text = CadTexts[model is not null && !model.IsValid && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"];
            // The expected size is appended only for a valid model with geometry, a
            // three-component envelope and nothing pending; otherwise the text stands alone.
            string expected = model is { HasGeometry: true, IsValid: true, EnvelopeSize: { Length: 3 } } && !pending
                ? CadTexts.Format("PenHolder.Panel.Expected.Value", [SrkT3(model.EnvelopeSize), shown.ResultVersion])
                : "";
            notices.Add(new DeskPlateNotice(kind, text + expected, "Design.SpongeRack.Summary.Expected"));
        }
        // These two notices are added on every call, after the mismatch notice if there is one.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", [PpS.R(90d, 2)]), "Design.SpongeRack.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SpongeRack.Panel.ReferenceNote"], "Design.SpongeRack.Summary.Reference"));
        summary.Notices = notices;
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>
    /// Doubles are narrowed to float here, so very small differences in model coordinates may not
    /// survive into the figure.
    /// </summary>
    private static Vector2 SrkV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners go (x0,y0), (x1,y0), (x1,y1), (x0,y1), a closed ring with no repeated first point.
    /// </summary>
    private static Vector2[] SrkRect(double x0, double y0, double x1, double y1) => [
        SrkV(x0, y0), SrkV(x1, y0), SrkV(x1, y1), SrkV(x0, y1),
    ];

    private static Vector2[] SrkRing(IEnumerable<CadVector2> ring) => ring.Select(q => SrkV(q.X, q.Y)).ToArray();

    /// <summary>
    /// One bounding box over both main rings and marks gives both geometries the same origin, so
    /// the accent lines up with the main figure.
    /// </summary>
    private static Geometry? SrkFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry? accent)
    {
        NameplateRectangle box = NameplatePlanarGeometry.Bounds([.. main, .. marks]);
        // The margin is a 60th of the larger side with a floor of 1: a 300-wide box gives 5, and a
        // 30-wide box gives 0.5, which is raised to 1.
        double r = System.Math.Max(1, System.Math.Max(box.Width, box.Height) / 60d);
        double left = box.Left - r, top = box.Top + r;
        // Marks are unioned first so overlapping marks form one accent shape; with no marks the
        // accent is built from an empty list.
        accent = FigureGeometry(marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : [], left, top);
        return FigureGeometry(main, left, top);
    }

    /// <summary>
    /// Subtracts the ring offset by -width from the ring itself, leaving the band between the two
    /// as the outline.
    /// </summary>
    private static Vector2[][] SrkOutline(Vector2[] ring, double width) => NameplatePlanarGeometry.Difference(
        [ring],
        NameplatePlanarGeometry.Offset([ring], -width));

    /// <summary>
    /// Drops Z and reduces the solid's points to their two-dimensional hull ring for a plan figure.
    /// </summary>
    private static Vector2[] SrkPlan(SpongeRackSolid solid)
    {
        // Sorting by X and then by Y fixes the scan order that both passes rely on, and Distinct
        // removes points that coincide once Z is dropped.
        var pts = solid.Points.Select(p => (p.X, p.Y)).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        // Fewer than three distinct points cannot form a ring, so an empty array is returned.
        if (pts.Length < 3)
        {
            return [];
        }
        var hull = new List<(double X, double Y)>();
        foreach (var order in new[] { pts, pts.Reverse().ToArray() })
        {
            // Recording the start keeps the pops of the second pass from removing points kept by
            // the first.
            int start = hull.Count;
            foreach (var p in order)
            {
                // The last point is popped while Cross of the last two kept points and p is not
                // positive, so a zero result drops collinear points too.
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(p);
            }
            // Each pass ends on the point the next pass begins with, so its last entry is removed
            // to avoid listing that point twice.
            hull.RemoveAt(hull.Count - 1);
        }
        return hull.Select(p => SrkV(p.X, p.Y)).ToArray();
    }
}
