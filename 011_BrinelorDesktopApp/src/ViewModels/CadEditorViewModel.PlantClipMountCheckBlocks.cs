/*
 * Builds the read-only display blocks for the plant clip template's mount and check panels on a
 * settings view model. Both methods take the parameter values, the current and source models, a
 * pending flag and the shown part-set instance, and build one source notice that is shared across
 * all their blocks. Each block comes from PclReadout or PclBlock, is filled with lines, actions,
 * figures and notices, and is stored with vm.SetBlock under its id. The buttons call
 * SetPlantClipProgress, SetPlantClipSection and the record link, relink and unlink methods. Their
 * "soft" or "ghost" style is read from _pclViewMode, _pclProgress and _pclSection at build time,
 * so the blocks show the new highlight only after another refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.AiClient;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Core.Templates;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Fills the plant, stake, strap, obstacle and path readouts from source. When source is null,
    /// every readout still gets its rule notice and the detail notice, but with no data rows,
    /// figure or actions.
    /// </summary>
    private void RefreshPlantClipMountBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlantClipModel? current,
        bool pending, PlantClipModel? source, CadPartSetTemplateInstance? shown)
    {
        // detail holds zero or one notice and is appended after each block's rule notice, so one
        // source notice shows up in every block.
        var detail = PlantClipSourceNotice(current, pending, source, shown, "mount") is { } sn
            ? new[] { sn } : Array.Empty<DeskPlateNotice>();
        vm.SetBlock("plant-readout", PclReadout("plant-readout",
            source is null ? [] : PlantClipReferenceLines(source, "plant").ToList(),
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Plant.Rule"], "Design.PlantClip.Plant.Rule"), .. detail]));
        vm.SetBlock("stake-readout", PclReadout("stake-readout",
            source is null ? [] : PlantClipReferenceLines(source, "stake").ToList(),
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Stake.Rule"], "Design.PlantClip.Stake.Rule"), .. detail]));
        var strapRows = new List<DeskPlateLine>();
        if (source is not null)
        {
            // The not-used row is added in front of the loop rows, and the loops are still listed
            // when the strap is off.
            if (!source.Strap.Use)
                strapRows.Add(new DeskPlateLine(CadTexts["PlantClip.Ref.Use"], CadTexts["PlantClip.Ref.NotUsed.strap"], "Design.PlantClip.Strap.Use"));
            foreach (var loop in source.Loops)
                strapRows.Add(new DeskPlateLine(UiTexts[PlantClipArgKey(loop.NameKey)],
                    PlantClipLoopText(loop),
                    "Design.PlantClip.Strap.Loop." + loop.Id));
            // 到達可能全長 t.La. 未確定 = 取らない
            var avail = PlantClipParameterResolver.Optional(values, "t.La");
            // When the length is undetermined, the row stays and shows the unknown text instead of
            // a value.
            strapRows.Add(new DeskPlateLine(CadTexts["PlantClip.Strap.Available"],
                avail is { } aa ? CadTexts.Format("PlantClip.Strap.AvailableValue", new object[] { PcMm(aa) })
                    : CadTexts["PlantClip.Strap.AvailableUnknown"], "Design.PlantClip.Strap.Available"));
            // The strap and hold status rows appear only when the source carries a status.
            if (source.Status is { } ss)
            {
                strapRows.Add(new DeskPlateLine(CadTexts["PlantClip.Arg.layer.strap"], PlantClipStatusDetail(ss, "strap"),
                    "Design.PlantClip.Strap.Status"));
                strapRows.Add(new DeskPlateLine(CadTexts["PlantClip.Arg.layer.hold"], PlantClipStatusDetail(ss, "hold"),
                    "Design.PlantClip.Strap.Hold"));
            }
        }
        var strap = PclReadout("strap-readout", strapRows,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Strap.Rule"], "Design.PlantClip.Strap.Rule"), .. detail]);
        // The figure is set only for a drawable source with at least one built loop. With loops:
        // true the cross figure includes the loop outlines, and its accent geometry comes back
        // through sa.
        if (source is not null && source.Drawable && source.Loops.Any(l => l.Built))
        {
            strap.Figure = PlantClipCrossFigure(source, "band", out var sa, loops: true);
            strap.FigureAccent = sa;
            strap.FigureCaption = CadTexts["PlantClip.Strap.FigureCaption"];
        }
        vm.SetBlock("strap-readout", strap);
        var obstLines = new List<DeskPlateLine>();
        // The null-conditional chain skips the obstacle row entirely when the references or the
        // obstacle are missing.
        var obst = source?.References?.Obstacle;
        // There are three cases: not used gives the not-used text; a box gives its minimum corner
        // and extents (for example Min 10 and Max 40 give a width of 30); a used obstacle with no
        // box gives the Bad text.
        if (obst is not null)
            obstLines.Add(new DeskPlateLine(CadTexts["PlantClip.Obst.Value"],
                !obst.Use ? CadTexts["PlantClip.Ref.NotUsed.obst"]
                : obst.Box is { } b ? CadTexts.Format("PlantClip.Obst.Box", new object[] { PcMm(b.Min), PcMm(b.YMin), PcMm(b.ZMin), PcMm(b.Max - b.Min), PcMm(b.YMax - b.YMin), PcMm(b.ZMax - b.ZMin) })
                : CadTexts["PlantClip.Obst.Bad"],
                "Design.PlantClip.Obst.Value"));
        vm.SetBlock("obst-readout", PclReadout("obst-readout", obstLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Obst.Rule"], "Design.PlantClip.Obst.Rule"), .. detail]));

        // Unlike the earlier readouts, the path block is obtained with PclBlock and cleared with
        // PclClear, so values left from an earlier refresh do not survive when the path is absent.
        var path = PclBlock("path-readout");
        PclClear(path);
        var pathNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["PlantClip.Path.Rule"], "Design.PlantClip.Path.Rule"),
        };
        if (source?.Path is { } m)
        {
            var mm = source;
            // View returns a stage, which picks the hint text key suffix, and a max value, which
            // is formatted into that hint.
            var (stage, max) = m.View();
            path.Caption = CadTexts.Format("PlantClip.Path.Hint." + stage, new object[] { max });
            var pathRows = new List<DeskPlateLine>
            {
                new(CadTexts["PlantClip.Path.Current"], PlantClipPathLabel(mm, _pclProgress), "Design.PlantClip.Path.Current"),
            };
            // Adds one row per entry in Kinds. The entry key builds both the label key and the
            // element id, and the label shows the role name and PcMm of S0.
            foreach (var (pk, pkd) in m.Kinds)
                pathRows.Add(new DeskPlateLine(CadTexts.Format("PlantClip.Path.Kind." + pk, PlantClipRoleName(pkd.Role, mm.Style), PcMm(pkd.S0)),
                    PlantClipArgumentText(PlantClipPaths.KindText(pkd)),
                    "Design.PlantClip.Path.Kind." + pk));
            // GrowView returns four values, and only the second one, the grow text, is used here.
            var (_, growText, _, _) = PlantClipPaths.GrowView(m.Grow, mm.Style);
            pathRows.Add(new DeskPlateLine(CadTexts["PlantClip.Path.Grow"], PlantClipArgumentText(growText),
                "Design.PlantClip.Path.Grow"));
            if (mm.Status is { } pstatus)
                pathRows.Add(new DeskPlateLine(CadTexts["PlantClip.Arg.layer.path"], PlantClipStatusDetail(pstatus, "path"),
                    "Design.PlantClip.Path.Status"));
            path.Lines = pathRows;
            // Each plan action's tProg is rounded to whole millimetres, and that single number is
            // used both in the label and in the progress command. For example, 12.6 becomes 13 and
            // the button is "soft" only while in path mode with _pclProgress at 13. Math.Round
            // uses banker's rounding by default, so 12.5 becomes 12.
            path.Actions = PlantClipPathPlan.Actions(mm.Style)
                .Select(a => ((Kind: a.kind, Mm: (int)Math.Round(a.tProg))))
                .Select(a => new DeskPlateAction(CadTexts.Format("PlantClip.Action.Label", UiTexts[PlantClipArgKey("action." + a.Kind)], a.Mm),
                    new RelayCommand(() => SetPlantClipProgress(a.Mm)),
                    "Design.PlantClip.Action." + a.Kind,
                    _pclViewMode == "path" && _pclProgress == a.Mm ? "soft" : "ghost"))
                .ToList();
            // The accent geometry from the path figure comes back through wa and is stored next to
            // the figure.
            path.Figure = PlantClipPathFigure(mm, m, out var wa);
            path.FigureAccent = wa;
            path.FigureCaption = CadTexts["PlantClip.Path.FigureCaption"];
        }
        else if (source?.Status is { } pstatus2)
            path.Lines = [new DeskPlateLine(CadTexts["PlantClip.Arg.layer.path"], PlantClipStatusDetail(pstatus2, "path"), "Design.PlantClip.Path.Status")];
        // The path rule notice comes first, followed by the shared detail notice.
        path.Notices = [.. pathNotices, .. detail];
        vm.SetBlock("path-readout", path);
    }

    /// <summary>
    /// Fills the status, section and pose readouts, then one record block per evidence kind with
    /// link, relink and unlink actions.
    /// </summary>
    private void RefreshPlantClipCheckBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlantClipModel? current,
        bool pending, PlantClipModel? source, CadPartSetTemplateInstance? shown)
    {
        var detail = PlantClipSourceNotice(current, pending, source, shown, "check") is { } sn
            ? new[] { sn } : Array.Empty<DeskPlateNotice>();
        var raw = PlantClipRawInputs();
        var official = PlantClipOfficialGeometry();
        // Maps every evidence kind with an ordinal comparer. A null source gives null for every
        // kind. If raw inputs or official geometry exist, each record state is recomputed by
        // RecordState; otherwise the record stored on source is used, or null when it is absent.
        var evidence = PlantClipTemplateDefinition.EvidenceKinds.ToDictionary(k => k, kind =>
            source is null
                ? null
                : raw.Count > 0 || official is not null
                    ? PlantClipParameterResolver.RecordState(values, source.Facts, kind, raw, official)
                    : source.Records.GetValueOrDefault(kind), StringComparer.Ordinal);
        var status = PclBlock("status-readout");
        PclClear(status);
        status.Lines = [.. PlantClipStatusLines(source, evidence, "Design.PlantClip.Check")];
        if (source?.Status is { } ls)
            status.Caption = PlantClipStatusLine(ls);
        status.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Status.Rule"], "Design.PlantClip.Check.Rule"),
            .. detail,
        ];
        vm.SetBlock("status-readout", status);
        var section = PclBlock("section-readout");
        PclClear(section);
        // The section block gets actions, a line and a figure only for a drawable source;
        // otherwise it keeps only its notices.
        if (source is not null && source.Drawable)
        {
            var sEng = source;
            var sPlanes = PlantClipGenerator.SectionPlanes(sEng);
            // Adds one button per section plane. A button is "soft" only when its id equals
            // _pclSection and the view mode is "section".
            section.Actions = [.. sPlanes.Select(p => new DeskPlateAction(
                CadTexts["PlantClip.Section." + p.Id], new RelayCommand(() => SetPlantClipSection(p.Id)),
                "Design.PlantClip.Section." + p.Id,
                p.Id == _pclSection && _pclViewMode == "section" ? "soft" : "ghost"))];
            // Horizontal planes get a cross figure with loops turned off; any other plane gets the
            // axial figure. Both calls set sectionAccent through their out parameter.
            var cur = PlantClipCurrentPlane(sEng, _pclSection);
            section.Lines = [new DeskPlateLine(CadTexts["PlantClip.Section.Current"],
                CadTexts["PlantClip.Section.Note." + cur.Id], "Design.PlantClip.Section.Current")];
            Geometry? sectionAccent;
            section.Figure = cur.Horizontal
                ? PlantClipCrossFigure(sEng, cur.Id, out sectionAccent, loops: false)
                : PlantClipAxialFigure(sEng, out sectionAccent);
            section.FigureAccent = sectionAccent;
            section.FigureCaption = CadTexts["PlantClip.Section.FigureCaption"];
        }
        section.Notices = [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Section.Rule"], "Design.PlantClip.Section.Rule"), .. detail];
        vm.SetBlock("section-readout", section);
        var pose = PclBlock("pose-readout");
        PclClear(pose);
        // Pose rows are built only for a shown instance: one row per output role, then optional
        // device and plate rows.
        if (shown is not null)
        {
            var poseRows = new List<DeskPlateLine>();
            foreach (var o in shown.Outputs)
            {
                poseRows.Add(new DeskPlateLine(PlantClipRoleName(o.Role, PlantClipStyleOf(shown)),
                    PlantClipPoseText(shown, o), "Design.PlantClip.Pose." + o.Role));
            }
            if (source?.Status is { } dstatus)
                poseRows.Add(new DeskPlateLine(CadTexts["PlantClip.Arg.layer.mfg"], PlantClipStatusDetail(dstatus, "mfg"),
                    "Design.PlantClip.Pose.Device"));
            // The plate row needs a non-empty How. Its sizes are formatted with PcT3 and joined by
            // the localized list separator, and How also picks the text key for the method name.
            if (source?.Plate is { } plate && plate.How is { Length: > 0 })
                poseRows.Add(new DeskPlateLine(CadTexts["PlantClip.Pose.Plate"],
                    CadTexts.Format("PlantClip.Pose.PlateValue", string.Join(CadTexts["Template.Host.ListSeparator"], plate.Sizes.Select(PcT3)), CadTexts["PlantClip.Pose.Plate." + plate.How]),
                    "Design.PlantClip.Pose.Plate"));
            pose.Lines = poseRows;
        }
        // The pose notices leave out the shared detail notice, unlike every other block here.
        pose.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Pose.Rule"], "Design.PlantClip.Pose.Rule")];
        vm.SetBlock("pose-readout", pose);
        // Linking is allowed only for a valid source with no raw inputs and a draft error count of
        // exactly zero. If _pclEdit or DraftErrors is null, the comparison against 0 is false, so
        // linking is disabled.
        var canMutateEvidence = source is not null && source.IsValid && raw.Count == 0
            && _pclEdit?.DraftErrors?.Count == 0;
        foreach (var kind in PlantClipTemplateDefinition.EvidenceKinds)
        {
            var blockId = kind + "-record";
            var block = PclBlock(blockId);
            PclClear(block);
            // A kind counts as user-linked only when its ".st" value is exactly "rec".
            var userText = PlantClipParameterResolver.E(values, kind + ".st") == "rec";
            // When no record was resolved, a placeholder record is used: its state is "incomplete"
            // for a user-linked kind and "unverified" otherwise, so the later state checks always
            // have a value to read.
            var record = evidence[kind] ?? new PlantClipEvidence(kind, userText ? "incomplete" : "unverified", [], [], "", "", null);
            var rows = new List<DeskPlateLine>
            {
                new(CadTexts["PlantClip.Record.Label." + kind], PlantClipEvidenceText(record), "Design.PlantClip.Record." + kind + ".State"),
            };
            // The link row appears only for linked kinds whose link text is non-empty.
            if (userText && PlantClipParameterResolver.T(values, kind + ".lk") is { Length: > 0 } lk)
                rows.Add(new DeskPlateLine(CadTexts["PlantClip.Evidence.Link"], lk, "Design.PlantClip.Record." + kind + ".LinkInfo"));
            if (userText)
                rows.Add(new DeskPlateLine(CadTexts["PlantClip.Evidence.Snapshot"],
                    PlantClipArgumentText(PlantClipParameterResolver.RecordConditionText(values, kind)), "Design.PlantClip.Record." + kind + ".Snapshot"));
            if (PlantClipParameterResolver.T(values, kind + ".prev") is { Length: > 0 })
                rows.Add(new DeskPlateLine(CadTexts["PlantClip.Evidence.Prev"], CadTexts["PlantClip.Evidence.PrevValue"], "Design.PlantClip.Record." + kind + ".Prev"));
            block.Lines = rows;
            var actions = new List<DeskPlateAction>();
            // Link is offered only for unlinked kinds, and relink only for linked kinds in the
            // stale or incomplete state. Any action whose command is null is shown with the
            // disabled hint text instead.
            if (!userText)
            {
                actions.Add(new DeskPlateAction(CadTexts["PlantClip.Record.LinkAction." + kind],
                    canMutateEvidence ? new RelayCommand(() => LinkPlantClipRecord(kind)) : null,
                    "Design.PlantClip.Record." + kind + ".Link", "soft", CadTexts["PlantClip.Evidence.LinkDisabled"]));
            }
            if (userText && record.State is "stale" or "incomplete")
                actions.Add(new DeskPlateAction(CadTexts["PlantClip.Evidence.Relink"],
                    canMutateEvidence ? new RelayCommand(() => RelinkPlantClipRecord(kind)) : null,
                    "Design.PlantClip.Record." + kind + ".Relink", "soft", CadTexts["PlantClip.Evidence.LinkDisabled"]));
            // Unlink is always listed, but its command is null unless the kind is user-linked.
            actions.Add(new DeskPlateAction(CadTexts["PlantClip.Evidence.Unlink"],
                userText ? new RelayCommand(() => UnlinkPlantClipRecord(kind)) : null,
                "Design.PlantClip.Record." + kind + ".Unlink", "ghost", CadTexts["PlantClip.Evidence.UnlinkDisabled"]));
            block.Actions = actions;
            var recordNotices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts["PlantClip.Record.Rule." + kind], "Design.PlantClip.Record." + kind + ".Rule"),
            };
            // The relink warning depends only on the record state, so a placeholder "incomplete"
            // record for a linked kind also gets it.
            if (record.State is "stale" or "incomplete")
                recordNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["PlantClip.Evidence.RelinkHint"], "Design.PlantClip.Record." + kind + ".RelinkHint"));
            block.Notices = recordNotices;
            vm.SetBlock(blockId, block);
        }
    }
}
