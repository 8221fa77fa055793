/*
 * Fills the bushing template's readout blocks on a TemplateSettingsViewModel. Each method builds
 * label/value lines and info or warning notices, wraps them with BshReadout and hands each block
 * to vm.SetBlock by a fixed id. Measured and derived figures come from the evaluation passed as
 * source. Rule notices, structure and choices are read from the raw parameter values, so those
 * blocks keep their rule text even when source is null. The dim, fit and out methods each get one
 * optional notice from BushingSourceNotice and append it to most of their blocks; the fit and out
 * methods finish by refreshing the process and pose blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Refreshes the style, bore, body, flange, chamfer and src blocks. Derived lengths come from
    /// source through BushingDerivedLine, and any line it returns as null is dropped. Structure and
    /// rule text come from values.
    /// </summary>
    private void RefreshBushingDimBlocks(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.Bushing.BushingEvaluation current, bool pending,
        TorviNia.Geometry.Templates.Bushing.BushingEvaluation source, CadPartSetTemplateInstance shown)
    {
        // BushingSourceNotice may return null, so srcN is either empty or holds that one notice,
        // and spreading it with ".." adds nothing in the null case.
        var src = BushingSourceNotice(current, pending, source, shown, "dim");
        var srcN = src is null ? [] : new[] { src };
        // Structure and the S02 flag are read from values rather than from source, so the style
        // readout follows the parameters as they are now set, not the last evaluation.
        var structure = TorviNia.Core.Templates.BushingParameterResolver.StructureKey(values);
        var s02 = TorviNia.Core.Templates.BushingParameterResolver.IsS02(values);
        // The single style line shows the structure name with its catalog text for key
        // "structure.<key>.sub", given the definition's StructureSummary. The rule notice switches
        // between the S02 and S01 texts.
        vm.SetBlock("style-readout", BshReadout("style-readout", [
            new DeskPlateLine(BshT("Design.Bushing.Style.Current"),
                BshF("Design.Bushing.Style.CurrentValue",
                    BushingStructureName(structure),
                    BushingCatalogText("structure." + structure + ".sub",
                        TorviNia.Core.Templates.BushingTemplateDefinition
                            .StructureSummary(structure))), "Design.Bushing.Style.Current")
            { WrapLabel = true },
        ], [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT(s02 ? "Design.Bushing.Style.RuleS02" : "Design.Bushing.Style.RuleS01"),
                "Design.Bushing.Style.Rule"),
        ]));
        var prof = new List<DeskPlateLine>();
        // The Dh line is added only when BushingDerivedLine returns one, so the bore block may end
        // up with no lines.
        var dh = BushingDerivedLine(source, "d.Dh", 3);
        if (dh is not null) prof.Add(dh);
        // The delta is read up front but used only in radial view. The IsFinite test below skips
        // the hint line when N yields NaN or an infinity.
        var delta = TorviNia.Core.Templates.BushingParameterResolver.N(values, "bore.diameterDelta");
        IReadOnlyList<DeskPlateNumber> boreNumbers = [];
        // Outside radial view boreNumbers stays empty, so any numbers on the bore block are
        // cleared below. In radial view the block always gets the single radial number, even when
        // delta is not finite.
        if (BushingRadialView)
        {
            boreNumbers = [BushingRadialNumber(delta)];
            if (double.IsFinite(delta))
                prof.Add(new DeskPlateLine(BshT("Design.Bushing.Bore.Authority"),
                    BshF("Design.Bushing.Bore.RadialHint",
                        TorviNia.Core.Templates.BushingParameterResolver.R(delta, 4)),
                    "Design.Bushing.Bore.Delta")
                { WrapLabel = true });
        }
        var bore = BshReadout("bore-readout", prof, [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Bore.Rule"), "Design.Bushing.Bore.Rule"),
            .. srcN,
        ]);
        // Numbers is assigned only when the sequences differ, so an equal list does not replace
        // the one already on the readout.
        if (!System.Linq.Enumerable.SequenceEqual(bore.Numbers, boreNumbers))
            bore.Numbers = boreNumbers;
        vm.SetBlock("bore-readout", bore);
        var body = new List<DeskPlateLine>();
        // OfType drops the null results, so only the derived values that exist become body lines,
        // in the order Lb, tw, wmin.
        body.AddRange(new[]
        {
            BushingDerivedLine(source, "d.Lb", 3),
            BushingDerivedLine(source, "d.tw", 3),
            BushingDerivedLine(source, "d.wmin", 3),
        }.OfType<DeskPlateLine>());
        var wallWhere = source?.WallWhere;
        // An empty or null WallWhere, including the case where source is null, adds no line.
        if (!string.IsNullOrEmpty(wallWhere))
            body.Add(new DeskPlateLine(BshT("Design.Bushing.Body.WallAt"),
                BushingArgumentText(wallWhere), "Design.Bushing.Body.WallAt") { WrapLabel = true });
        // Wall points appear only when the profile has at least one turning point. Each point is
        // shown as its profile location (016 BushingChecks.WallWhere), joined with the localized separator.
        var profile = source?.Profile;
        if (profile is not null &&
            profile.TurningPoints is { Count: > 0 })
            body.Add(new DeskPlateLine(BshT("Design.Bushing.Body.WallPoints"),
                string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"),
                          profile.TurningPoints.Select(
                              p => BushingArgumentText(TorviNia.Geometry.Templates.Bushing.BushingChecks.WallWhere(profile.Chain, p)))),
                "Design.Bushing.Body.WallPoints") { WrapLabel = true });
        vm.SetBlock("body-readout", BshReadout("body-readout", body, [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Body.Rule"), "Design.Bushing.Body.Rule"),
            .. srcN,
        ]));
        // The flange block is filled only for S02. Otherwise null is passed to SetBlock instead of
        // a readout.
        vm.SetBlock("flange-readout", s02
            ? BshReadout("flange-readout", new[]
            {
                BushingDerivedLine(source, "d.p", 3),
            }.OfType<DeskPlateLine>(),
                [
                    new DeskPlateNotice(
                        Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                        BshT("Design.Bushing.Flange.Rule"), "Design.Bushing.Flange.Rule"),
                    .. srcN,
                ])
            : null);
        // Unlike its neighbours, the chamfer block gets no source notice, only its rule.
        vm.SetBlock("chamfer-readout", BshReadout("chamfer-readout",
            new[] { BushingDerivedLine(source, "d.Lstr", 3) }.OfType<DeskPlateLine>(), [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Chamfer.Rule"), "Design.Bushing.Chamfer.Rule"),
        ]));
        // The src block has no lines and one notice. Source kinds "model" and "unrec" give a
        // warning and every other kind gives info. Its text uses catalog key "src.<kind>.sub"
        // together with SourceKindSummary.
        var srcKind = TorviNia.Core.Templates.BushingParameterResolver.SourceKind(values);
        var src2 = new List<DeskPlateNotice>();
        src2.Add(new DeskPlateNotice(
            srcKind == "model" || srcKind == "unrec"
                ? Brinelor.Desktop.App.Controls.PpNoticeKind.Warning
                : Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            BushingCatalogText("src." + srcKind + ".sub",
                TorviNia.Core.Templates.BushingTemplateDefinition
                    .SourceKindSummary(srcKind)), "Design.Bushing.Src.State"));
        vm.SetBlock("src-readout", BshReadout("src-readout", [], src2));
    }
    /// <summary>
    /// Refreshes the shaft, mount, stop and plan blocks, then the process block. Each of these
    /// blocks carries its rule notice, and each except the process block also gets the source
    /// notice.
    /// </summary>
    private void RefreshBushingFitBlocks(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.Bushing.BushingEvaluation current, bool pending,
        TorviNia.Geometry.Templates.Bushing.BushingEvaluation source, CadPartSetTemplateInstance shown)
    {
        var src = BushingSourceNotice(current, pending, source, shown, "fit");
        var srcN = src is null ? [] : new[] { src };
        var shaft = new List<DeskPlateLine>();
        var shaftNotes = new List<DeskPlateNotice> {
            new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Shaft.Rule"), "Design.Bushing.Shaft.Rule"),
        };
        // Flag defaults to false, so a missing shaftRef.enabled counts as off. The Off notice is
        // then inserted at index 0, ahead of the rule. When the flag is on but source has no shaft
        // fit, the block gets neither lines nor the Off notice.
        if (!TorviNia.Core.Templates.BushingParameterResolver.Flag(values, "shaftRef.enabled", false))
        {
            shaftNotes.Insert(0, new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Shaft.Off"), "Design.Bushing.Shaft.Off"));
        }
        else if (source?.Fit?.Shaft is { } fs)
        {
            shaft.AddRange(new[]
            {
                BushingDerivedLine(source, "d.Cd", 3),
                BushingDerivedLine(source, "d.Lov", 3),
            }.OfType<DeskPlateLine>());
            // Cr is shown in mm through BshMm3 only when finite. A NaN clearance leaves the line
            // out.
            if (double.IsFinite(fs.Cr))
                shaft.Add(new DeskPlateLine(BshT("Design.Bushing.Shaft.Cr"),
                    BshMm3(fs.Cr) + " mm", "Design.Bushing.Shaft.Cr")
                { WrapLabel = true });
            // An empty Why string adds no result line.
            if (fs.Why.Length > 0)
                shaft.Add(new DeskPlateLine(BshT("Design.Bushing.Shaft.Result"),
                    BushingArgumentText(fs.Why),
                    "Design.Bushing.Shaft.Result") { WrapLabel = true });
        }
        vm.SetBlock("shaft-readout", BshReadout("shaft-readout", shaft, [
            .. shaftNotes,
            .. srcN,
        ]));
        var mount = new List<DeskPlateLine>();
        var mountNotes = new List<DeskPlateNotice> {
            new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Mount.Rule"), "Design.Bushing.Mount.Rule"),
        };
        // The mount branch mirrors the shaft branch: Off notice first when mountRef.enabled is
        // false or missing, and lines only when source carries a mount fit.
        if (!TorviNia.Core.Templates.BushingParameterResolver.Flag(values, "mountRef.enabled", false))
        {
            mountNotes.Insert(0, new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Mount.Off"), "Design.Bushing.Mount.Off"));
        }
        else if (source?.Fit?.Mount is { } fbus)
        {
            var cb = BushingDerivedLine(source, "d.Cb", 3);
            if (cb is not null) mount.Add(cb);
            if (double.IsFinite(fbus.Cbr))
                mount.Add(new DeskPlateLine(BshT("Design.Bushing.Mount.Cbr"),
                    BshMm3(fbus.Cbr) + " mm", "Design.Bushing.Mount.Cbr")
                { WrapLabel = true });
            if (fbus.Why.Length > 0)
                mount.Add(new DeskPlateLine(BshT("Design.Bushing.Mount.Result"),
                    BushingArgumentText(fbus.Why),
                    "Design.Bushing.Mount.Result") { WrapLabel = true });
        }
        vm.SetBlock("mount-readout", BshReadout("mount-readout", mount, [.. mountNotes, .. srcN]));
        var stop = new List<DeskPlateLine>();
        var stopVerdict = source?.Stop;
        // source is non-null inside this branch because stopVerdict came from source?.Stop, which
        // is what the null-forgiving source! below relies on.
        if (stopVerdict is not null)
        {
            stop.Add(new DeskPlateLine(BshT("Design.Bushing.Stop.Kind"),
                BushingArgumentText(stopVerdict.KindName), "Design.Bushing.Stop.Kind")
            { WrapLabel = true });
            var ac = BushingDerivedLine(source, "d.Ac", 3);
            // The derived Ac line keeps its label and id, but its value is rebuilt from
            // Derived("d.Ac") with the area unit mm².
            if (ac is not null) stop.Add(ac with { Value = BshMm3(source!.Derived("d.Ac")) + " mm²" });
            if (stopVerdict.Why.Length > 0)
                stop.Add(new DeskPlateLine(BshT("Design.Bushing.Stop.Why"),
                    BushingArgumentText(stopVerdict.Why), "Design.Bushing.Stop.Why")
                { WrapLabel = true });
            if (stopVerdict.PathEnd is { } pe)
            {
                // With no worst class, pw falls back to the end class. For example, end A with no
                // worst gives "A … A" with an empty last argument, because the differs text is
                // added only when pw != pe.
                var pw = stopVerdict.PathWorst ?? pe;
                stop.Add(new DeskPlateLine(BshT("Design.Bushing.Stop.Path"),
                    BshF("Design.Bushing.Stop.PathValue", BushingArgumentText(TorviNia.Geometry.Templates.Bushing.BushingPath.ClassName(pe)), BshT(stopVerdict.EndConsistent ? "Design.Bushing.Stop.PathConsistent" : "Design.Bushing.Stop.PathInconsistent"), BushingArgumentText(TorviNia.Geometry.Templates.Bushing.BushingPath.ClassName(pw)), pw != pe ? BshT("Design.Bushing.Stop.PathDiffers") : ""),
                    "Design.Bushing.Stop.Path") { WrapLabel = true });
            }
        }
        // S02 selects "Stop.Rule" and other structures "Stop.RuleS01", yet both notices share the
        // id "Design.Bushing.Stop.Rule".
        vm.SetBlock("stop-readout", BshReadout("stop-readout", stop, [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT(TorviNia.Core.Templates.BushingParameterResolver.IsS02(values)
                    ? "Design.Bushing.Stop.Rule" : "Design.Bushing.Stop.RuleS01"), "Design.Bushing.Stop.Rule"),
            .. srcN,
        ]));
        // The policy line is always present and reads plan.mode from values. The result line needs
        // an evaluated source.
        var plan = new List<DeskPlateLine>
        {
            new(BshT("Design.Bushing.Plan.Policy"),
                BushingChoiceName("plan.mode",
                    TorviNia.Core.Templates.BushingParameterResolver.T(values, "plan.mode")),
                "Design.Bushing.Plan.Policy") { WrapLabel = true },
        };
        if (source is not null)
        {
            plan.Add(new DeskPlateLine(BshT("Design.Bushing.Plan.Result"), BushingArgumentText(source.InstallResult), "Design.Bushing.Plan.Result") { WrapLabel = true });
        }
        // The rule notice switches on InstallPlan(values): install-plan text when true, bushing
        // text otherwise.
        vm.SetBlock("plan-readout", BshReadout("plan-readout", plan, [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT(TorviNia.Core.Templates.BushingParameterResolver.InstallPlan(values)
                    ? "Design.Bushing.Plan.RuleInstall" : "Design.Bushing.Plan.RuleBushing"), "Design.Bushing.Plan.Rule"),
            .. srcN,
        ]));
        RefreshBushingProcessBlock(vm, values);
    }
    /// <summary>
    /// Refreshes the status and bom blocks, then the pose block from the same source.
    /// </summary>
    private void RefreshBushingOutBlocks(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.Bushing.BushingEvaluation current, bool pending,
        TorviNia.Geometry.Templates.Bushing.BushingEvaluation source, CadPartSetTemplateInstance shown)
    {
        var src = BushingSourceNotice(current, pending, source, shown, "out");
        var srcN = src is null ? [] : new[] { src };
        // Status lines from BushingStatusLines come first, and any readback items follow them in
        // item order.
        var status = BushingStatusLines(source, "Design.Bushing.Check").ToList();
        var rb = source?.ReadbackVerdict;
        if (rb is not null)
            foreach (var it in rb.Items)
            {
                // Each readback item picks its text by state: Ok, Unconfirmed, or Bad for any
                // other state. Every text is given the measured and analytic values, and the id is
                // suffixed with the item key.
                status.Add(new DeskPlateLine(BushingArgumentText(it.Name),
                    BshF(it.State == TorviNia.Geometry.Templates.Bushing.BushingReadbackState.Ok ? "Design.Bushing.Readback.Ok" : it.State == TorviNia.Geometry.Templates.Bushing.BushingReadbackState.Unconfirmed ? "Design.Bushing.Readback.Unconfirmed" : "Design.Bushing.Readback.Bad", BshMm3(it.Measured), BshMm3(it.Analytic)),
                    "Design.Bushing.Readback." + it.Key) { WrapLabel = true });
            }
        vm.SetBlock("status-readout", BshReadout("status-readout", status, [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Check.Rule"), "Design.Bushing.Check.Rule"),
            .. srcN,
        ]));
        var bom = new List<DeskPlateLine>();
        if (source is not null)
        {
            // The BOM starts with a line for the structure's role with the printed-part value,
            // followed by one line per BomLines entry.
            bom.Add(new DeskPlateLine(BushingRoleName(source.Spec.Structure),
                BshT("Design.Bushing.Bom.PrintedValue"),
                "Design.Bushing.Bom.Print") { WrapLabel = true });
            foreach (var line in TorviNia.Core.Templates.BushingParameterResolver.BomLines(source.Spec))
            {
                var where = BshT(line.InProduct ? "Design.Bushing.Bom.In" : "Design.Bushing.Bom.Out");
                // Purchased lines show quantity plus in/out placement. Any other purpose shows the
                // reference text with placement only. Ids pass PositionKey through BushingSafeId.
                bom.Add(new DeskPlateLine(
                    BushingArgumentText(line.Name),
                    line.Purpose == CadPartPurpose.Purchased
                        ? BshF("Design.Bushing.Bom.PurchasedValue", line.Quantity, where)
                        : BshF("Design.Bushing.Bom.RefValue", where),
                    "Design.Bushing.Bom." + BushingSafeId(line.PositionKey))
                { WrapLabel = true });
            }
        }
        vm.SetBlock("bom-readout", BshReadout("bom-readout", bom, [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Bom.Rule"), "Design.Bushing.Bom.Rule"),
            .. srcN,
        ]));
        RefreshBushingPoseBlock(vm, values, source);
    }

    /// <summary>
    /// Pose lines appear only when source is drawable, has a mesh with at least one vertex, and was
    /// built for the structure currently set in values. An evaluation of another structure
    /// therefore shows just the rule notice.
    /// </summary>
    private void RefreshBushingPoseBlock(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.Bushing.BushingEvaluation? source)
    {
        var p = new List<DeskPlateLine>();
        var pose = TorviNia.Core.Templates.BushingParameterResolver.Pose(values);
        if (source is not null && source.Drawable && source.Mesh is { Vertices: { Length: > 0 } } mesh
            && source.Spec.Structure == TorviNia.Core.Templates.BushingParameterResolver.Structure(values))
        {
            var reading = BushingPoseReading(source, mesh);
            // A recommended pose gets the star prefix and the recommended suffix. Overhang and bed
            // are rounded to one decimal through R.
            foreach (var ad in reading.Advice)
                p.Add(new DeskPlateLine(
                    (ad.Recommended ? BshT("Design.Bushing.Pose.Star") : "") + BushingPoseName(ad.Pose),
                    BshF("Design.Bushing.Pose.AdviceValue", TorviNia.Core.Templates.BushingParameterResolver.R(ad.Overhang, 1), TorviNia.Core.Templates.BushingParameterResolver.R(ad.Bed, 1)) + (ad.Recommended ? BshT("Design.Bushing.Pose.AdviceRecommended") : ""),
                    "Design.Bushing.Pose.Advice." + ad.Pose) { WrapLabel = true });
            // The envelope line is shown only for the pose selected in values, and only when the
            // reading has an envelope for it.
            if (reading.Envelopes.TryGetValue(pose, out var e))
            {
                var device = BushingOutputDevice();
                // The product counts as over when any envelope value exceeds 100, with a 1e-9
                // tolerance. So 100.0000000005 passes and 100.01 is over. The device fit is judged
                // separately by device.Fits on the same values.
                var over = e.Any(v => v > 100 + 1e-9);
                p.Add(new DeskPlateLine(BshT("Design.Bushing.Pose.Envelope"),
                    BshF("Design.Bushing.Pose.EnvelopeValue", string.Join(" × ", e.Select(BshMm3)), BshT(over ? "Design.Bushing.Pose.ProductOver" : "Design.Bushing.Pose.ProductOk"), BshF(device.Fits(e) ? "Design.Bushing.Pose.DeviceFits" : "Design.Bushing.Pose.DeviceNotFits", device.Name)),
                    "Design.Bushing.Pose.Envelope") { WrapLabel = true });
            }
            // Condition lines always follow the advice and envelope lines.
            p.AddRange(BushingPoseConditionLines(source!));
        }
        vm.SetBlock("pose-readout", BshReadout("pose-readout", p, [
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                BshT("Design.Bushing.Pose.Rule"), "Design.Bushing.Pose.Rule"),
        ]));
    }
}
