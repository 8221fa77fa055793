/*
 * Builds the drain-hole, tray, water and reference readout blocks of the planter settings panel
 * from the source planter model, and stores each on the view model under its key. One source
 * notice is computed once from the current, pending, source and shown state. It is added to the
 * hole, tray and reference blocks when they have data, and it is the tray block's only notice when
 * there is no tray. Each block is fetched, cleared, given lines and notices, and then passed to
 * SetBlock. The water block is built by RefreshPlanterWaterBlock from the same notices.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private void RefreshPlanterDrainBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterModel current,
        bool pending,
        PlanterModel? source,
        CadPartSetTemplateInstance? shown)
    {
        var slot = PlanterSourceNotice(current, pending, source, shown, "drain");
        // Wrapping the optional notice in an array lets the spread syntax below add zero or one
        // notice without a null check.
        var slotNotices = slot is null ? Array.Empty<DeskPlateNotice>() : new[] { slot };

        var holes = PlnBlock("hole-readout");
        PlnClear(holes);
        if (source?.Pot is { } drainedPot)
        {
            var holePot = drainedPot;
            var holeLines = new List<DeskPlateLine>();
            if (!holePot.DrainOn)
            {
                holeLines.Add(new DeskPlateLine(CadTexts["Planter.Hole.Value"],
                    CadTexts["Planter.Hole.None"], "Design.Planter.Hole.Value"));
            }
            else
            {
                // Round pots with RingCount > 0 describe a ring by count and radius. Rectangular
                // pots with Nx > 0 describe an Nx by Ny grid at pitch Px, Py. Any other pot falls
                // back to the single centre-hole text.
                var layout = holePot.Round
                    ? (holePot.RingCount > 0
                        ? CadTexts.Format("Planter.Hole.Ring", holePot.RingCount, PnMm(holePot.RingRadius))
                        : CadTexts["Planter.Hole.Center"])
                    : (holePot.Nx > 0
                        ? CadTexts.Format("Planter.Hole.Grid", holePot.Nx, holePot.Ny,
                            PnMm(holePot.Px), PnMm(holePot.Py))
                        : CadTexts["Planter.Hole.Center"]);
                // The count comes from Holes.Count, not from the ring or grid numbers. The size is
                // a diameter, so a HoleRadius of 4 mm prints as 8 mm.
                holeLines.Add(new DeskPlateLine(CadTexts["Planter.Hole.Value"], CadTexts.Format("Planter.Hole.ValueText",
                    holePot.Holes.Count, PnMm(2 * holePot.HoleRadius), layout), "Design.Planter.Hole.Value"));
                // The open-area and outlet lines depend on a Drain result, so when holes are on
                // but Drain is null the block shows only the hole value line.
                var drain = source.Drain;
                if (drain is not null)
                {
                    holeLines.Add(new DeskPlateLine(CadTexts["Planter.Hole.OpenArea"],
                        CadTexts.Format("Planter.Hole.OpenAreaValue",
                            PnArea(drain.OpenArea.Item1), PnArea(drain.OpenArea.Item2)),
                        "Design.Planter.Hole.OpenArea"));
                    // For a sealed drain, the sealed text replaces the outlet height and region
                    // count.
                    holeLines.Add(new DeskPlateLine(CadTexts["Planter.Hole.Outlet"], drain.Sealed
                        ? CadTexts["Planter.Hole.OutletSealed"]
                        : CadTexts.Format("Planter.Hole.OutletValue", PnMm(drain.OutletHeight), drain.Regions),
                        "Design.Planter.Hole.Outlet"));
                }
            }
            holes.Lines = holeLines;
            holes.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Planter.Hole.Rule"], "Design.Planter.Hole.Rule"),
                .. slotNotices
            ];
        }
        else
        {
            // With no pot, the block shows only the tray-only notice, and the source notice is not
            // added here.
            holes.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Planter.Shape.TrayOnly"], "Design.Planter.Hole.TrayOnly")
            ];
        }
        vm.SetBlock("hole-readout", holes);

        var trayBlock = PlnBlock("tray-readout");
        PlnClear(trayBlock);
        if (source?.Tray is { } tray)
        {
            var trayModel = source;
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["Planter.Tray.Inner"],
                    tray.Shape == "round"
                        ? CadTexts.Format("Planter.Tray.InnerRound", PnMm(2 * tray.Ri))
                        : CadTexts.Format("Planter.Tray.InnerRect", PnMm(tray.L), PnMm(tray.W),
                            PnMm(tray.CornerRadius)),
                    "Design.Planter.Tray.Inner"),
                new(CadTexts["Planter.Tray.Outer"],
                    CadTexts.Format("Planter.Tray.OuterValue", trayModel.TrayMember is { } z ? PnT3(z.Size) : "—", PnMm(tray.H)),
                    "Design.Planter.Tray.Outer")
            };
            // The gap and rim lines need both a pot and a finite gap, so a NaN or infinite G drops
            // both lines.
            if (trayModel.Pot is { } pot2 && double.IsFinite(tray.G))
            {
                lines.Add(new DeskPlateLine(CadTexts["Planter.Tray.Gap"],
                    CadTexts.Format("Planter.Tray.GapValue", PnMm3(tray.G), PnMm(tray.ZMax),
                        PnMm(2 * tray.RPot)),
                    "Design.Planter.Tray.Gap"));
                // When Below is set, the rim text uses the pot's E and the tray's Ht instead of
                // ZRim.
                lines.Add(new DeskPlateLine(CadTexts["Planter.Tray.Rim"], tray.Below
                    ? CadTexts.Format("Planter.Tray.RimBelow", PnMm(pot2.E), PnMm(tray.Ht))
                    : CadTexts.Format("Planter.Tray.RimValue", PnMm(tray.ZRim)),
                    "Design.Planter.Tray.Rim"));
            }
            trayBlock.Lines = lines;
            // The rule text depends on whether the model itself is a tray (RuleAlone) or a pot
            // with a tray.
            trayBlock.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts[trayModel.IsTray ? "Planter.Tray.RuleAlone" : "Planter.Tray.Rule"],
                    "Design.Planter.Tray.Rule"),
                .. slotNotices
            ];
        }
        else
        {
            // With no tray, the block carries only the source notice, which may be empty.
            trayBlock.Notices = slotNotices;
        }
        vm.SetBlock("tray-readout", trayBlock);

        // The water block receives the same slot notices so its notice matches the other readouts.
        RefreshPlanterWaterBlock(vm, values, source, slotNotices);

        var reference = PlnBlock("ref-readout");
        PlnClear(reference);
        // The reference readout applies only to models with IsTray set, and every other model gets
        // the NotTray notice.
        if (source is { IsTray: true } ringModel)
        {
            var target = ringModel.Reference;
            var lines = new List<DeskPlateLine>();
            // A missing or unused reference produces only the NotUsed line and skips the fit,
            // cover and path lines.
            if (target is null || !target.Used)
            {
                lines.Add(new DeskPlateLine(CadTexts["Planter.Ref.Target"],
                    CadTexts["Planter.Ref.NotUsed"], "Design.Planter.Ref.Target"));
            }
            else
            {
                // A size needs both Hx and Hy. A round target shows 2 * Hx as a diameter, and a
                // rectangle shows 2 * Hx by 2 * Hy with Radius defaulting to 0. If either
                // half-size is missing, the unknown text is shown.
                lines.Add(new DeskPlateLine(CadTexts["Planter.Ref.Target"], CadTexts.Format("Planter.Ref.TargetValue",
                    PlanterChoiceName("r.sh", target.Shape),
                    target.Hx is { } tx && target.Hy is { } ty
                        ? (target.Shape == "round"
                            ? PnMm(2 * tx)
                            : CadTexts.Format("Planter.Ref.RectSize", PnMm(2 * tx), PnMm(2 * ty),
                                PnMm(target.Radius ?? 0.0)))
                        : CadTexts["Planter.Arg.ev.unk"],
                    PlanterChoiceName("r.src", target.Source)), "Design.Planter.Ref.Target"));
                // Fit and path are both read from the same Status with different detail keys. A
                // null Status leaves these lines present but with empty values.
                lines.Add(new DeskPlateLine(CadTexts["Planter.Ref.Fit"],
                    ringModel.Status is { } fit ? PlanterStatusDetail(fit, "fit") : "", "Design.Planter.Ref.Fit"));
                lines.Add(new DeskPlateLine(CadTexts["Planter.Ref.Cover"],
                    PlanterArgumentText(target.CoverText), "Design.Planter.Ref.Cover"));
                lines.Add(new DeskPlateLine(CadTexts["Planter.Ref.Path"],
                    ringModel.Status is { } path ? PlanterStatusDetail(path, "path") : "", "Design.Planter.Ref.Path"));
            }
            reference.Lines = lines;
            reference.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Planter.Ref.Rule"], "Design.Planter.Ref.Rule"),
                .. slotNotices
            ];
        }
        else
        {
            reference.Notices =
            [ new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Planter.Ref.NotTray"], "Design.Planter.Ref.NotTray") ];
        }
        vm.SetBlock("ref-readout", reference);
    }
}
