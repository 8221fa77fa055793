/*
 * Builds the cookie-cutter panel's read-only blocks from one evaluation result and hands each one
 * to vm.SetBlock under a fixed id. One source notice is computed up front and added to the cutter,
 * fit, material, reference, status and section blocks, and it is also passed to the path block.
 * The process detail taken from source.Relations.Detail feeds the fit block, the path block and
 * the reference table. The evidence dictionary built partway through is used by both the status
 * block and the per-kind record blocks.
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
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    private void RefreshCookieCutterMoldBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation? current,
        bool pending,
        CookieCutterEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // CookieCutterSourceNotice yields at most one notice. When it yields none, the empty array
        // makes every later ".. modelNotices" spread add nothing.
        var modelNotices = CookieCutterSourceNotice(current, pending, source, shown, "mold") is { } mn
            ? new[] { mn } : Array.Empty<DeskPlateNotice>();

        // 切刀号 · 读数
        var cutter = new List<DeskPlateLine>();
        // Cutter lines appear only when the source has Dims. The volume line also needs a "cutter"
        // part.
        if (source?.Dims is { } d0)
        {
            cutter.Add(new DeskPlateLine(
                CadTexts["Design.CookieCutter.Cutter.Chain"],
                CadTexts.Format("Design.CookieCutter.Cutter.ChainValue", CcsT2(d0.Cut), CcsT2(d0.Blade), CcsT2(d0.Wall), CcsT2(d0.Grip), CcsMm(d0.H)),
                "Design.CookieCutter.Cutter.Chain"));
            if (source.Part("cutter") is { } cvol)
                cutter.Add(new DeskPlateLine(CadTexts["Design.CookieCutter.Cutter.Volume"], CcsMm3(cvol.Volume) + " mm³", "Design.CookieCutter.Cutter.Volume"));
        }
        // 章 · 读数（尺寸与池心行）
        var stamp = source?.Part("stamp");
        if (stamp is not null)
        {
            cutter.Add(new DeskPlateLine(CadTexts["Design.CookieCutter.Stamp.Size"], CcsT3(stamp.Size), "Design.CookieCutter.Stamp.Size"));
            // The null-forgiving operator holds here because stamp comes from source?.Part, so a
            // non-null stamp means source is non-null.
            if (source!.Model?.Pole is { } pole)
                cutter.Add(new DeskPlateLine(CadTexts["Design.CookieCutter.Stamp.Pole"],
                    CadTexts.Format("Design.CookieCutter.Stamp.PoleValue", CcsMm3(pole.Center.X), CcsMm3(pole.Center.Y), CcsMm3(pole.Radius)),
                    "Design.CookieCutter.Stamp.Pole"));
        }
        // The block is set even when the line list is empty, so the rule notice still reaches the
        // panel.
        vm.SetBlock("cutter-readout", CcsReadout("cutter-readout", cutter,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Cutter.Rule"], "Design.CookieCutter.Cutter.Rule"), .. modelNotices]));

        // 咬合 · 读数（间隙数与版印行）
        var fit = new List<DeskPlateLine>();
        // This is null when there is no source or when Detail is some other type. The clearance
        // line, the path block and the reference table all check it before use.
        var procA1 = source?.Relations.Detail as CookieCutterProcessResult;
        // Fit lines are produced only under the IsS02 parameter set and with a source. Otherwise
        // the fit block carries notices alone.
        if (CookieCutterParameterResolver.IsS02(values) && source is not null)
        {
            fit.Add(new DeskPlateLine(
                CadTexts["Design.CookieCutter.Fit.State"],
                CadTexts.Format("Design.CookieCutter.Fit.StateValue", CookieCutterFitStateName(source.Relations.FitState), CookieCutterArgumentText(source.Relations.FitWhy)),
                "Design.CookieCutter.Fit.State"));
            // The clearance line is left out when the fit result flags its input as invalid.
            if (procA1?.Fit is { } rrFit && !rrFit.InputInvalid)
                fit.Add(new DeskPlateLine(
                    CadTexts["Design.CookieCutter.Fit.Clearance"],
                    CadTexts.Format("Design.CookieCutter.Fit.ClearanceValue", CookieCutterParameterResolver.G(rrFit.Clearance), CcsMm3(rrFit.Sx), CcsMm3(rrFit.Sy)),
                    "Design.CookieCutter.Fit.Clearance"));
            if (CcsLayerLine(source, "fit", "Design.CookieCutter.Fit.Status") is { } fitLine)
                fit.Add(fitLine);
        }
        vm.SetBlock("fit-readout", CcsReadout("fit-readout", fit,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Fit.Rule"], "Design.CookieCutter.Fit.Rule"), .. modelNotices]));

        // 版纸 · 读数（材料件）
        var mat = new List<DeskPlateLine>();
        var matA1 = source?.Material;
        if (matA1 is not null)
        {
            mat.Add(new DeskPlateLine(CadTexts["Design.CookieCutter.Mat.State"], CookieCutterMaterialStateName(matA1.State), "Design.CookieCutter.Mat.State"));
            // Unlike the state line, the press line is limited to the IsS02 parameter set.
            if (CookieCutterParameterResolver.IsS02(values))
                mat.Add(new DeskPlateLine(CadTexts["Design.CookieCutter.Mat.Press"],
                    CadTexts.Format("Design.CookieCutter.Mat.PressValue", CcsMm3(matA1.Tip), CcsMm3(matA1.Press), CcsMm3(matA1.B)),
                    "Design.CookieCutter.Mat.Press"));
            if (CcsLayerLine(source, "mat", "Design.CookieCutter.Mat.Status") is { } matLine)
                mat.Add(matLine);
        }
        vm.SetBlock("mat-readout", CcsReadout("mat-readout", mat,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Mat.Rule"], "Design.CookieCutter.Mat.Rule"), .. modelNotices]));

        RefreshCookieCutterPathBlock(vm, values, source, modelNotices, procA1);

        // 切刀指认表 · 读数
        var rows = new List<DeskPlateStatusRow>();
        if (procA1 is not null)
        {
            // At most the first eight references become rows. The index is the row id suffix, so
            // the third reference gets "Design.CookieCutter.Refs.2". Invariant culture keeps these
            // ids independent of locale.
            foreach (var (rel, i) in procA1.References.Take(8).Select((r, i) => (r, i)))
            {
                // An unknown relation uses the code "unk" instead of a contact code derived from
                // its path. That code drives both the contact name and the tone.
                var code = rel.Unknown ? "unk" : CookieCutterContactCode(rel.Path);
                // The label comes from the "path.tag" phrase, built from "sp" for a Support
                // reference or "ob" otherwise, the role name, and an empty third argument.
                // Trailing '·' characters are then trimmed. Only unknown rows get a reason:
                // "refUnk." plus the why key is looked up, falling back to the raw key.
                rows.Add(new DeskPlateStatusRow(
                    CookieCutterArgumentText(CookieCutterParameterResolver.Phrase("path.tag",
                        CookieCutterParameterResolver.Phrase("path.obj." + (rel.Reference == CookieCutterRelationObject.Support ? "sp" : "ob"), Array.Empty<object>()),
                        CookieCutterRoleName(rel.Member == CookieCutterMember.Stamp ? "stamp" : "cutter"), "")).TrimEnd('·'),
                    CookieCutterContactName(code),
                    rel.Unknown ? CookieCutterArgumentText(rel.Why is { } why ? CookieCutterParameterResolver.Phrases.GetValueOrDefault("refUnk." + why, why) : "") : "",
                    CookieCutterContactTone(code),
                    "Design.CookieCutter.Refs." + i.ToString(CultureInfo.InvariantCulture)));
            }
        }
        // The reference block has no lines. Its content is the status rows assigned just after.
        var refs = CcsReadout("refs-readout", Array.Empty<DeskPlateLine>(),
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Refs.Rule"], "Design.CookieCutter.Refs.Rule"), .. modelNotices]);
        refs.Statuses = rows;
        vm.SetBlock("refs-readout", refs);

        // 记录证物
        var rawInputs = CookieCutterRawInputs();
        var officialSpec = CookieCutterOfficialGeometry();
        // Each evidence kind gets an entry. It is null without a source. If raw inputs or an
        // official geometry exist, it is recomputed through RecordState. Otherwise it is taken
        // from the source's stored evidence, which is null when that kind is absent.
        var evidence = CookieCutterTemplateDefinition.EvidenceKinds.ToDictionary(
            k => k,
            kind => source is { } sourceForEvidence
                ? rawInputs.Count > 0 || officialSpec is not null
                    ? CookieCutterParameterResolver.RecordState(values, sourceForEvidence.Facts, kind, rawInputs, officialSpec)
                    : sourceForEvidence.Evidence.GetValueOrDefault(kind)
                : null,
            StringComparer.Ordinal);

        // 总验状态块（读数；无好坏判词）
        var status = CcsBlock("status-readout");
        CcsClear(status);
        status.Lines = [.. CookieCutterStatusLines(source, evidence, "Design.CookieCutter.Check")];
        // The caption is set only when the source reports an overall status.
        if (source?.Status is { } overall)
            status.Caption = CookieCutterStatusLine(overall, null);
        status.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Status.Rule"], "Design.CookieCutter.Check.Rule"),
            new DeskPlateNotice(PpNoticeKind.Info, CookieCutterPhraseText("realUnverified", []), "Design.CookieCutter.Check.RealUnverified"),
            .. modelNotices
        ];
        vm.SetBlock("status-readout", status);

        // 计图视线块
        var section = CcsBlock("section-readout");
        CcsClear(section);
        // Section plane buttons and the figure exist only for drawable sources. Notices are added
        // for every source.
        if (source is { Drawable: true } sourceForSection)
        {
            // The button for the current plane is styled "soft" only while the view mode is
            // "section". All other buttons are "ghost".
            section.Actions = [.. CookieCutterSection.PlaneIds
                .Select(id => new DeskPlateAction(
                    CadTexts["Design.CookieCutter.Section." + id],
                    new RelayCommand(() => SetCookieCutterSection(id)),
                    "Design.CookieCutter.Section." + id,
                    id == _ccsSection && _ccsViewMode == "section" ? "soft" : "ghost",
                    ""))];
            // The current-plane line and figure appear only when the stored _ccsSection resolves
            // to a plane for this source.
            if (CookieCutterSection.Plane(sourceForSection, _ccsSection) is { } plane)
            {
                section.Lines = [new DeskPlateLine(
                    CadTexts["Design.CookieCutter.Section.Current"],
                    CadTexts.Format("Design.CookieCutter.Section.CurrentValue", CadTexts["Design.CookieCutter.Section." + plane.Id], plane.Axis.ToString(), CcsMm3(plane.C)),
                    "Design.CookieCutter.Section.CurrentLine")];
                // The figure's accent is returned through the out parameter, so both come from one
                // call.
                section.Figure = CookieCutterSectionFigure(sourceForSection, plane, out var figureAccent);
                section.FigureAccent = figureAccent;
                section.FigureCaption = CadTexts["Design.CookieCutter.Section.FigureCaption"];
            }
        }
        section.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Section.Rule"], "Design.CookieCutter.Section.Rule"), .. modelNotices];
        vm.SetBlock("section-readout", section);

        // 投放位读数块
        var pose = CcsBlock("pose-readout");
        CcsClear(pose);
        // Pose lines need a shown instance. There is one line per output role, plus a device line
        // when the "mfg" layer yields one.
        if (shown is not null)
        {
            var poseLines = new List<DeskPlateLine>();
            foreach (var o in shown.Outputs)
                poseLines.Add(new DeskPlateLine(CookieCutterRoleName(o.Role), CookieCutterPoseText(shown, o), "Design.CookieCutter.Pose." + o.Role));
            if (CcsLayerLine(source, "mfg", "Design.CookieCutter.Pose.Device") is { } dev)
                poseLines.Add(dev);
            pose.Lines = poseLines;
        }
        // Unlike the other readouts, the pose block does not include the source notice.
        pose.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Pose.Rule"], "Design.CookieCutter.Pose.Rule")];
        vm.SetBlock("pose-readout", pose);

        // 记录证物块
        var evidenceActive = source is { IsValid: true } && rawInputs.Count == 0 && _ccsEdit?.DraftErrors is { Count: 0 };
        foreach (var kind in CookieCutterTemplateDefinition.EvidenceKinds)
        {
            var blockId = kind + "-record";
            var block = CcsBlock(blockId);
            CcsClear(block);
            // A record counts as linked when that kind's ".st" choice equals "rec".
            var linked = ChoiceText(values, kind + ".st") == "rec";
            // When there is no evidence for the kind, a placeholder is used. Its state is
            // "incomplete" if linked and "unverified" if not.
            var ev = evidence[kind] ?? new CookieCutterEvidence(kind, linked ? "incomplete" : "unverified", [], [], "", null, null);
            var lines = new List<DeskPlateLine>
            {
                new(CookieCutterResolve(CookieCutterParameterResolver.ResourceKey("rec." + kind), CookieCutterTemplateDefinition.RecordName(kind)), CookieCutterEvidenceText(ev, true), "Design.CookieCutter.Record." + kind + ".State")
            };
            if (linked)
            {
                // The link text line is added only when the text is non-empty. The snapshot line
                // below is added for every linked record.
                var link = CookieCutterParameterResolver.T(values, kind + ".lk");
                if (link is { Length: > 0 })
                    lines.Add(new DeskPlateLine(CadTexts["Design.CookieCutter.Evidence.Link"], link, "Design.CookieCutter.Record." + kind + ".LinkInfo"));
            }
            if (linked)
                lines.Add(new DeskPlateLine(CadTexts["Design.CookieCutter.Evidence.Snapshot"], CookieCutterArgumentText(CookieCutterParameterResolver.RecordConditionText(values, kind)), "Design.CookieCutter.Record." + kind + ".Snapshot"));
            block.Lines = lines;

            var actions = new List<DeskPlateAction>();
            // An unlinked record gets a Link action. A linked record gets Relink only in the
            // "stale", "incomplete" or "oldrule" states. Neither command is created unless
            // evidenceActive is true.
            if (!linked)
                actions.Add(new DeskPlateAction(CadTexts["Design.CookieCutter.Evidence.LinkAction"], evidenceActive ? new RelayCommand(() => LinkCookieCutterRecord(kind)) : null, "Design.CookieCutter.Record." + kind + ".Link", "soft", CadTexts["Design.CookieCutter.Evidence.LinkDisabled"]));
            else if (ev.State is "stale" or "incomplete" or "oldrule")
                actions.Add(new DeskPlateAction(CadTexts["Design.CookieCutter.Evidence.Relink"], evidenceActive ? new RelayCommand(() => RelinkCookieCutterRecord(kind)) : null, "Design.CookieCutter.Record." + kind + ".Relink", "soft", CadTexts["Design.CookieCutter.Evidence.LinkDisabled"]));
            // Unlink is always listed, but its command is null unless the record is linked.
            actions.Add(new DeskPlateAction(CadTexts["Design.CookieCutter.Evidence.Unlink"], linked ? new RelayCommand(() => UnlinkCookieCutterRecord(kind)) : null, "Design.CookieCutter.Record." + kind + ".Unlink", "ghost", CadTexts["Design.CookieCutter.Evidence.UnlinkDisabled"]));
            block.Actions = actions;

            var notices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Record.Rule." + kind], "Design.CookieCutter.Record." + kind + ".Rule")
            };
            // The relink warning covers "stale" and "incomplete" only. "oldrule" offers the Relink
            // action without this warning.
            if (ev.State is "stale" or "incomplete")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.CookieCutter.Evidence.RelinkHint"], "Design.CookieCutter.Record." + kind + ".RelinkHint"));
            block.Notices = notices;
            vm.SetBlock(blockId, block);
        }
    }
}
