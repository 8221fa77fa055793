/*
 * Fills the pen-holder template panel with its informational blocks and the cell map, working from
 * a resolved model or, when that model has no cells, from the parameters of the shown instance.
 * RefreshPenHolderCellBlocks decides per structure code which blocks ("single-note", "rows-note",
 * "cell-map", "region", "notch-note", "joints-note") are set and which are cleared with null. It
 * also reuses the shared _penMap view model and reads the selection state _penRegion and
 * _penSoloCell. The static helpers at the end turn cells and dividers into the map's tags, wall
 * texts and bar charts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // ── Parametric blocks derived from the resolved model ──────────────

    private void RefreshPenHolderCellBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PenHolderModel model,
        CadPartSetTemplateInstance? shown)
    {
        var structure = model.Structure;

        // When the model has no cells, the shown instance's parameters are evaluated again so the
        // panel can still show the last valid layout; with no shown instance, source is null and
        // the source-based blocks are cleared.
        var source = model.Cells.Count > 0 ? model : shown is null ? null : PenHolderParameterResolver.Evaluate(shown.Parameters);

        // Only the single-cavity structure gets the single note; every other structure clears it,
        // so a block left over from an earlier structure never stays visible.
        if (structure == "S01")
        {
            var single = PenBlock("single-note");

            var cell = source?.Cells.FirstOrDefault();

            // The cavity line follows model.Shape: a circle shows one width, any other shape shows
            // width by depth. The opening line is added only when source has a rim, and with no
            // cell no lines are shown at all.
            single.Lines = cell is not null
                ? [
                    new DeskPlateLine(CadTexts["PenHolder.Panel.Cavity"],
                                      model.Shape == "circle"
                                          ? CadTexts.Format("PenHolder.Panel.CavityCircle", PenMm(cell.Width))
                                          : $"{PenT2(cell.Width, cell.Depth)} mm", "Design.PenHolder.Single.Cavity"),
                    new DeskPlateLine(CadTexts["PenHolder.Panel.FrontHeight"], $"{PenMm(cell.Height)} mm", "Design.PenHolder.Single.Height"),
                    new DeskPlateLine(CadTexts["PenHolder.Panel.VerticalNet"], $"{PenMm(cell.VerticalNet)} mm", "Design.PenHolder.Single.VerticalNet"),
                    ..(source?.Rim is null ? Array.Empty<DeskPlateLine>() : [new DeskPlateLine(CadTexts["PenHolder.Panel.Opening"], $"{PenT2(cell.OpenWidth, cell.OpenDepth)} mm", "Design.PenHolder.Single.Opening")])
                ] : [];

            single.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PenHolder.Panel.SingleRule"], "Design.PenHolder.Single.Rule") };

            vm.SetBlock("single-note", single);
        }
        else
        {
            vm.SetBlock("single-note", null);
        }

        var rows = PenBlock("rows-note");

        // The rows note applies only to the two-row structures, and only when source carries
        // metrics.
        if ((structure == "S03" || structure == "S04") && source is { Metrics: { } metrics })
        {
            // A zero or negative available depth would make the percentages below divide by zero,
            // so the block is cleared instead.
            if (metrics.AvailableDepth > 0d)
            {
                // These are the front-row percentages of the available depth that leave roughly 15
                // mm for the front row and for the back row. With AvailableDepth 60, ref15 =
                // 14.9995 / 60 * 100 ≈ 24.99917 and max15 = 45.0005 / 60 * 100 ≈ 75.00083.
                var ref15 = 14.9995 / metrics.AvailableDepth * 100d;
                var max15 = (metrics.AvailableDepth - 15d + 0.0005) / metrics.AvailableDepth * 100d;

                // S04 names its rows tray and back tube, while S03 uses the plain front and back
                // labels.
                var frontLabel = CadTexts[structure == "S04" ? "PenHolder.Panel.Row.Tray" : "PenHolder.Panel.Row.Front"];
                var backLabel = CadTexts[structure == "S04" ? "PenHolder.Panel.Row.BackTube" : "PenHolder.Panel.Row.Back"];

                // Leaving the tolerance term aside, the lower bound is rounded up and the upper
                // bound rounded down to four decimals (24.9992 and 75.0008 in the example above),
                // so the range shown never goes past the exact limits.
                rows.Lines = new[]
                {
                    new DeskPlateLine(CadTexts["PenHolder.Panel.Rows.Sum"],
                                      CadTexts.Format("PenHolder.Panel.Rows.SumValue",
                                                      PenHolderParameterResolver.L(metrics.FrontDepth),
                                                      PenHolderParameterResolver.F(model.Td),
                                                      PenHolderParameterResolver.L(metrics.BackDepth),
                                                      PenHolderParameterResolver.L(metrics.Fy)), "Design.PenHolder.Rows.Sum"),
                    new DeskPlateLine(frontLabel, $"{PenHolderParameterResolver.L(metrics.FrontDepth)} mm", "Design.PenHolder.Rows.Front"),
                    new DeskPlateLine(backLabel, $"{PenHolderParameterResolver.L(metrics.BackDepth)} mm", "Design.PenHolder.Rows.Back"),
                    new DeskPlateLine(CadTexts["PenHolder.Panel.Rows.RatioRange"],
                                      CadTexts.Format("PenHolder.Panel.Rows.RatioRangeValue",
                                                      (Math.Ceiling(ref15 * 10_000d - SplitCollarAxisRotationTolerance) / 10_000d).ToString("0.####", CultureInfo.CurrentCulture),
                                                      (Math.Floor(max15 * 10_000d + SplitCollarAxisRotationTolerance) / 10_000d).ToString("0.####", CultureInfo.CurrentCulture)), "Design.PenHolder.Rows.Range")
                };

                rows.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PenHolder.Panel.Rows.Rule"], "Design.PenHolder.Rows.Rule") };

                vm.SetBlock("rows-note", rows);
            }
            else
            {
                vm.SetBlock("rows-note", null);
            }
        }
        else
        {
            vm.SetBlock("rows-note", null);
        }

        // The same map view model is filled again on every refresh rather than replaced.
        var mapVm = _penMap;

        // The select command is created only once and then kept across refreshes.
        mapVm.SelectCommand ??= new RelayCommand<string>(SelectPenHolderRegion!);

        mapVm.Caption = CadTexts["PenHolder.Panel.Map.Caption"];
        // An invalid model that still has cells is shown as a candidate layout.
        mapVm.IsCandidate = !model.IsValid && model.Cells.Count > 0;
        // The candidate warning comes first; the "last valid" text appears only when the model has
        // no cells and source came from the shown instance; otherwise the diagnostic is empty.
        mapVm.Diagnostic = mapVm.IsCandidate ? CadTexts["PenHolder.Panel.Map.Candidate"] : model.Cells.Count == 0 && source is not null ? CadTexts["PenHolder.Panel.Map.LastValid"] : "";

        // The map needs an outline and is never shown for the single-cavity structure.
        if (structure != "S01" && source?.Outline is { } shape)
        {
            mapVm.Outline = pdf(shape.Ring(0));
            mapVm.Cavity = pdf(source.CavityRing);
            // The notch becomes one segment on the Y0 edge centred on its offset, so an offset of
            // 40 with a width of 10 spans 35 to 45.
            mapVm.Notch = source.Notch is { } n ? new[] { n.Offset - n.Width / 2d, source.Outer.Y0, n.Offset + n.Width / 2d, source.Outer.Y0 } : null;
            // Each label adds a four-value segment from U0 to U1 along the Y0 edge; with no
            // labels, Marks is null.
            mapVm.Marks = source.Labels.Count == 0 ? null : source.Labels.SelectMany(a => new[] { a.U0, source.Outer.Y0, a.U1, source.Outer.Y0 }).ToArray();

            mapVm.Zones = source.Cells.Select(c => new PpDeskTrayZone(c.Id, pdf(c.Polygon), CadTexts.Format("PenHolder.Panel.Map.Height", PenMm(c.Height)), c.Locked)).ToArray();
            mapVm.SelectedId = _penRegion;

            // Each row gets its own command bound to its cell id, and it is marked as selected
            // when that id equals _penRegion.
            mapVm.Rows = source.Cells.Select(c => new PenHolderCellRow(c.Id,
                                                                        CadTexts.Format("PenHolder.Panel.Map.Row", PenMm(c.Width), PenMm(c.Depth), PenMm(c.Height)),
                                                                        PenCellTag(c),
                                                                        PenWallsText(c),
                                                                        c.Id == _penRegion,
                                                                        new RelayCommand(() => SelectPenHolderRegion(c.Id)),
                                                                        $"Design.PenHolder.Region.{c.Id}")).ToArray();

            mapVm.Footer = CadTexts.Format("PenHolder.Panel.Map.Footer", source.Cells.Count, PenHolderParameterResolver.F(source.Td), source.Dividers.Count);

            // Side bars exist only for two-row layouts, and the chart caption switches to the row
            // variant when they exist.
            mapVm.FrontBars = PenFrontBars(source);
            mapVm.SideBars = PenSideBars(source);
            mapVm.ChartCaption = CadTexts[mapVm.SideBars.Count > 0 ? "PenHolder.Panel.Chart.CaptionRows" : "PenHolder.Panel.Chart.Caption"];

            vm.SetBlock("cell-map", mapVm);
        }
        else
        {
            vm.SetBlock("cell-map", null);
        }

        // A selected id that is not among the source cells hides the region block.
        var region = source?.Cells.FirstOrDefault(c => c.Id == _penRegion);

        if (structure == "S01" || region is null || source is null)
        {
            vm.SetBlock("region", null);
        }
        else
        {
            var rb = PenBlock("region");
            // The width label tells live data from last-valid data by whether source is the model
            // itself, and it marks locked widths. One line follows for each wall, then the opening
            // line when there is a rim.
            rb.Lines = [
                new DeskPlateLine(CadTexts.Format(ReferenceEquals(source, model) ? "PenHolder.Panel.Region.Width" : "PenHolder.Panel.Region.WidthLast", region.Id), CadTexts.Format(region.Locked ? "PenHolder.Panel.Region.WidthLocked" : "PenHolder.Panel.Region.WidthValue", PenHolderParameterResolver.L(region.Width)), "Design.PenHolder.Region.Width"),
                new DeskPlateLine(CadTexts["PenHolder.Panel.Region.Depth"], $"{PenHolderParameterResolver.L(region.Depth)} mm", "Design.PenHolder.Region.Depth"),
                new DeskPlateLine(CadTexts["PenHolder.Panel.FrontHeight"], $"{PenMm(region.Height)} mm", "Design.PenHolder.Region.Height"),
                new DeskPlateLine(CadTexts["PenHolder.Panel.VerticalNet"], $"{PenMm(region.VerticalNet)} mm", "Design.PenHolder.Region.VerticalNet"),
                ..region.Walls.Select((w, i) => new DeskPlateLine(CadTexts[$"PenHolder.Panel.Region.Wall.{w.Side}"], CadTexts.Format(w.IsHigher ? "PenHolder.Panel.Region.WallHigher" : "PenHolder.Panel.Region.WallValue", PenMm(w.Height), string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], w.Others)), $"Design.PenHolder.Region.Wall{i}")),
                .. source.Rim is null ? Array.Empty<DeskPlateLine>() : [new DeskPlateLine(CadTexts["PenHolder.Panel.Opening"], $"{PenT2(region.OpenWidth, region.OpenDepth)} mm", "Design.PenHolder.Region.Opening")],
            ];

            // The chip passes the current solo state for display, and clicking it sets the
            // opposite state.
            rb.Chips = new[] { new DeskPlateChip(CadTexts["PenHolder.Panel.SoloCell"], CadTexts["PenHolder.Panel.SoloCellDetail"], "Design.PenHolder.SoloCell", new RelayCommand(() => SetPenHolderSoloCell(!_penSoloCell)), _penSoloCell) };
            // The cell with id T1 gets the tray rule, while every other cell gets the general
            // region rule.
            rb.Notices = new DeskPlateNotice[] { new(PpNoticeKind.Info, CadTexts[region.Id == "T1" ? "PenHolder.Panel.Region.TrayRule" : "PenHolder.Panel.Region.Rule"], "Design.PenHolder.Region.Rule") };
            vm.SetBlock("region", rb);
        }

        var notchBlock = PenBlock("notch-note");

        if (structure == "S04")
        {
            notchBlock.Lines = Array.Empty<DeskPlateLine>();

            // The switch value is read only to choose the notice when the model has no resolved
            // notch.
            var on = PenHolderParameterResolver.B(values, "s4.ntOn");

            // A resolved notch shows its depth, half width and bottom minus Tf. Without one, the
            // text is pending when the switch is on and off when it is not.
            notchBlock.Notices = new DeskPlateNotice[] { new(PpNoticeKind.Info, model.Notch is { } n ? CadTexts.Format("PenHolder.Panel.NotchOn", PenMm(n.MaximumDepth), PenMm(n.Half), PenMm(n.Bottom - model.Tf)) : CadTexts[on ? "PenHolder.Panel.NotchPending" : "PenHolder.Panel.NotchOff"], "Design.PenHolder.Notch.Rule") };

            vm.SetBlock("notch-note", notchBlock);
        }
        else
        {
            vm.SetBlock("notch-note", null);
        }

        // Every structure except S01 gets the joints note, with 0.6 formatted through the
        // resolver.
        vm.SetBlock("joints-note", structure == "S01" ? null : PenNote("joints-note", PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.JointsRule", PenHolderParameterResolver.F(0.6))));

        // A ring as the map's flat x0, y0, x1, y1, ... list.
        static double[] pdf(IEnumerable<TorviNia.Core.Models.CadVector2> ring) => ring.SelectMany(p => new[] { p.X, p.Y }).ToArray();
    }

    /// <summary>
    /// Cell kinds other than whole, lock and tray all map to the rest tag.
    /// </summary>
    private static string PenCellTag(PenHolderCell cell) => UiTexts[cell.Kind switch { "whole" => "PenHolder.Panel.Tag.Whole", "lock" => "PenHolder.Panel.Tag.Locked", "tray" => "PenHolder.Panel.Tag.Tray", _ => "PenHolder.Panel.Tag.Rest" }];

    /// <summary>
    /// Only walls higher than the cell are listed, so a cell without any gives an empty string.
    /// </summary>
    private static string PenWallsText(PenHolderCell cell) =>
        string.Join(UiTexts["Template.Host.ListSeparator"], cell.Walls.Where(w => w.IsHigher).Select(w => UiTexts.Format("PenHolder.Panel.Map.HighWall", PenMm(w.Height), string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], w.Others))));

    private static IReadOnlyList<PpPenHolderBar> PenFrontBars(PenHolderModel model)
    {
        var bars = new List<PpPenHolderBar>();

        // Dividers are drawn as bars half the wall thickness on each side of their centre.
        var half = model.Td / 2d;

        foreach (var cell in model.Cells)
        {
            // A cell that touches the outer left or right side (L or R in Exterior) stretches to
            // the outer bound instead of its own edge.
            var left = cell.Exterior.Contains('L') ? model.Outer.X0 : cell.X0;
            var right = cell.Exterior.Contains('R') ? model.Outer.X1 : cell.X1;
            // Back-row cells are drawn as back bars, except in S02, where every cell counts as
            // front.
            bars.Add(new PpPenHolderBar(cell.Id, left, right, cell.Height, cell.Row == 'B' && model.Structure != "S02" ? "back" : "front", $"{cell.Id} {PenMm(cell.Height)}"));
        }

        foreach (var divider in model.Dividers.Where(d => d.Kind == "div"))
        {
            // With Center 50 and Td 2, the bar spans 49 to 51. It gets a label only when its
            // height is above Low by more than the tolerance. Cross dividers are left out here.
            bars.Add(new PpPenHolderBar(divider.Id, divider.Center - half, divider.Center + half, divider.Height, "wall", divider.Height > divider.Low + SplitCollarAxisRotationTolerance ? PenMm(divider.Height) : ""));
        }

        return bars;
    }

    private static IReadOnlyList<PpPenHolderBar> PenSideBars(PenHolderModel model)
    {
        // Side bars need a two-row structure and a cross divider; otherwise the list is empty.
        if (model.Structure != "S03" && model.Structure != "S04") return Array.Empty<PpPenHolderBar>();

        var cross = model.Dividers.FirstOrDefault(d => d.Kind == "cross");
        if (cross is null) return Array.Empty<PpPenHolderBar>();

        var half = model.Td / 2d;
        var center = model.Metrics.CrossCenter;

        // Cells count as row 1 unless their Row is 'B'. Both rows must have cells, since MaxBy and
        // Max on an empty row would throw.
        var row1 = model.Cells.Where(c => c.Row != 'B').ToArray();
        var row2 = model.Cells.Where(c => c.Row == 'B').ToArray();

        var r1Id = row1.MaxBy(c => c.Height)!.Id;
        var r2Id = row2.MaxBy(c => c.Height)!.Id;

        // Three bars along the depth: the front row from Y0 to the cross wall, the back row from
        // the cross wall to Y1, and the cross wall itself. With Y0 0, Y1 80, centre 40 and Td 2,
        // they span 0–39, 41–80 and 39–41, and each row bar takes the height of its tallest cell.
        return new[]
        {
            new PpPenHolderBar(r1Id, model.Outer.Y0, center - half, row1.Max(c => c.Height), "front", UiTexts.Format("PenHolder.Panel.Chart.Row", UiTexts[model.Structure == "S04" ? "PenHolder.Panel.Row.Tray" : "PenHolder.Panel.Row.Front"], PenMm(row1.Max(c => c.Height)))),
            new PpPenHolderBar(r2Id, center + half, model.Outer.Y1, row2.Max(c => c.Height), "front", UiTexts.Format("PenHolder.Panel.Chart.Row", UiTexts[model.Structure == "S04" ? "PenHolder.Panel.Row.BackTube" : "PenHolder.Panel.Row.Back"], PenMm(row2.Max(c => c.Height)))),
            new PpPenHolderBar(cross.Id, center - half, center + half, cross.Height, "wall", PenMm(cross.Height)),
        };
    }
}
