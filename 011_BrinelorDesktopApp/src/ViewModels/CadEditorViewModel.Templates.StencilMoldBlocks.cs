/*
 * Builds the read-only panel blocks for the stencil mold template: pen, reach openings, paper
 * coverage, obstacle, check status, section, pose, and one evidence-record block per evidence
 * kind. RefreshStencilMoldBlocks reads the relation results of the source evaluation and turns
 * each group into localized lines, notices and actions. It hands each block to the settings view
 * model by id through SetBlock. The route and process blocks are built by separate methods called
 * partway through. Evidence states are computed once and used by both the status block and the
 * per-kind record blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// The current, pending and shown arguments feed only the shared source notice, and shown also
    /// feeds the pose rows. Every readout is built from source, so a null source leaves most blocks
    /// with just their rule notices.
    /// </summary>
    private void RefreshStencilMoldBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        StencilEvaluation? current, bool pending,
        StencilEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // A null notice gives an empty baseNotices, so the spreads below add nothing. Otherwise
        // the same notice is added to every block except pose and the record blocks.
        var notice = StencilSourceNotice(current, pending, source, shown, "mold");
        var baseNotices = notice is null ? [] : new[] { notice };
        var rel = source?.Relations;

        // 笔 · 直径 / 端面
        var penLines = new List<DeskPlateLine>();
        // Diameter and face rows appear only when the pen scope is Known and a pen overview
        // exists. Otherwise a single state row is shown: "Off" for StencilScope.Off, and "Unknown"
        // for any other case, including Known with a null Pen.
        if (rel is not null && rel.PenScope == StencilScope.Known &&
            rel.Pen is { } penOverview)
        {
            // A known diameter is formatted by G with a " mm" suffix. A null diameter shows the
            // unknown text instead of a number.
            penLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Pen.Diameter"],
                penOverview.Diameter is { } d ? StencilParameterResolver.G(d) + " mm" : CadTexts["Design.Stencil.Pen.DiameterUnknown"],
                "Design.Stencil.Pen.Diameter"));
            // Here source is non-null because rel was read through source?.Relations. The face row
            // is skipped when neither a path face nor an envelope face exists.
            if (StencilFaceText(rel, penOverview, source!) is { } face)
                penLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Pen.Face"], face,
                    "Design.Stencil.Pen.Face"));
        }
        else if (rel is not null)
            penLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Pen.State"],
                CadTexts[rel.PenScope == StencilScope.Off
                    ? "Design.Stencil.Pen.Off" : "Design.Stencil.Pen.Unknown"],
                "Design.Stencil.Pen.State"));

        var penNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["Design.Stencil.Pen.Rule"],
                "Design.Stencil.Pen.Rule"),
        };
        if (rel is not null && rel.DemoPen)
            penNotices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Design.Stencil.Pen.Demo"], "Design.Stencil.Pen.Demo"));
        vm.SetBlock("pen-readout", StcReadout("pen-readout", penLines, [.. penNotices, .. baseNotices]));

        // 抵达口
        var reachLines = new List<DeskPlateLine>();
        var reach = rel?.Reach;
        if (reach is not null)
            foreach (var (opening, i) in reach.Openings.Select((x, i) => (x, i)))
                reachLines.Add(new DeskPlateLine(StencilArgumentText(opening.Name),
                    CadTexts[opening.Empty ? "Design.Stencil.Reach.Empty"
                        : opening.Degenerate ? "Design.Stencil.Reach.Line"
                        : opening.AxisPieces > 1 ? "Design.Stencil.Reach.Split"
                        : "Design.Stencil.Reach.Whole"],
                    "Design.Stencil.Reach." + i.ToString(CultureInfo.InvariantCulture)));
        // The reach layer's status line, if any, is added after all opening rows.
        if (StcLayerLine(source, "reach", "Design.Stencil.Reach.Status") is { } reachStatus)
            reachLines.Add(reachStatus);
        vm.SetBlock("reach-readout", StcReadout("reach-readout", reachLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Reach.Rule"],
                "Design.Stencil.Reach.Rule"), .. baseNotices]));

        // The route block is filled between reach and paper using the same values, source and base
        // notices.
        RefreshStencilRouteBlock(vm, values, source, baseNotices);

        // 纸张覆盖 · 外形 / 开口
        var paperLines = new List<DeskPlateLine>();
        var paper = rel?.Paper;
        if (paper is not null)
        {
            // Known scope yields two rows: outer-shape coverage and opening coverage. Both use the
            // CoverageValue format, with the coverage label looked up by suffixing the coverage
            // value, followed by the overlap and total areas from StcMm3.
            if (paper.Scope == StencilScope.Known)
            {
                paperLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Paper.Coverage"],
                    CadTexts.Format("Design.Stencil.Paper.CoverageValue",
                        CadTexts["Design.Stencil.Paper.Cov." + paper.Coverage],
                        StcMm3(paper.OverlapArea), StcMm3(paper.OuterArea)),
                    "Design.Stencil.Paper.Coverage"));
                paperLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Paper.Openings"],
                    CadTexts.Format("Design.Stencil.Paper.CoverageValue",
                        CadTexts["Design.Stencil.Paper.Cov." + paper.OpeningCoverage],
                        StcMm3(paper.OpeningOverlap), StcMm3(paper.OpeningArea)),
                    "Design.Stencil.Paper.Openings"));
            }
            else
                paperLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Paper.Coverage"],
                    CadTexts[paper.Scope == StencilScope.Off
                        ? "Design.Stencil.Paper.Off" : "Design.Stencil.Paper.Unknown"],
                    "Design.Stencil.Paper.Coverage"));
        }
        if (StcLayerLine(source, "paper", "Design.Stencil.Paper.Status") is { } paperStatus)
            paperLines.Add(paperStatus);
        vm.SetBlock("paper-readout", StcReadout("paper-readout", paperLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Paper.Rule"],
                "Design.Stencil.Paper.Rule"), .. baseNotices]));

        RefreshStencilProcessBlocks(vm, source, baseNotices);

        // 障碍
        var obsLines = new List<DeskPlateLine>();
        if (rel is not null)
        {
            // A present, known obstacle row is shown as text. Without one, the "ob" parameter
            // decides the fallback: when it is on the row reads Unknown, and when it is off the
            // row reads Off.
            var row = rel.Row(StencilRowKind.Obstacle);
            var obsText = row is not null && !row.IsUnknown
                ? StencilArgumentText(StencilProcess.ObstacleText(row))
                : CadTexts[StencilParameterResolver.RefOn(values, "ob")
                    ? "Design.Stencil.Obs.Unknown" : "Design.Stencil.Obs.Off"];
            obsLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Obs.Whole"], obsText,
                "Design.Stencil.Obs.Whole"));
        }
        vm.SetBlock("obs-readout", StcReadout("obs-readout", obsLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Obs.Rule"],
                "Design.Stencil.Obs.Rule"), .. baseNotices]));

        // 凭据状态：有草稿输入或官方几何时重新判定，否则沿用评估结果
        var raw = StencilRawInputs();
        var official = StencilOfficialGeometry();
        var states = StencilTemplateDefinition.EvidenceKinds
            .ToDictionary(k => k, kind => source is not null &&
                (raw.Count > 0 || official is not null)
                ? StencilParameterResolver.RecordState(values, source.Facts, kind, raw, official)
                : source?.Evidence.GetValueOrDefault(kind), StringComparer.Ordinal);

        // 校核状态
        var status = StcBlock("status-readout");
        StcClear(status);
        status.Lines = StencilStatusLines(source, states, "Design.Stencil.Check").ToArray();
        // The caption is only set when the evaluation carries a status.
        if (source?.Status is { } ready)
            status.Caption = StencilStatusLine(ready);
        status.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["Design.Stencil.Status.Rule"], "Design.Stencil.Check.Rule"),
            new DeskPlateNotice(PpNoticeKind.Info,
                StencilPhraseText("realUnverified", []), "Design.Stencil.Check.RealUnverified"), .. baseNotices];
        vm.SetBlock("status-readout", status);

        var sec = StcBlock("section-readout");
        StcClear(sec);
        // Section actions and lines exist only for a drawable source. Each plane id gets a button,
        // and it is styled "soft" only when it is the selected section and the view is in section
        // mode; otherwise it is "ghost".
        if (source is not null && source.Drawable)
        {
            sec.Actions = [.. StencilSection.PlaneIds(source).Select(id =>
                new DeskPlateAction(CadTexts["Design.Stencil.Section." + id],
                    new RelayCommand(() => SetStencilSection(id)),
                    "Design.Stencil.Section." + id,
                    id == _stcSection && _stcViewMode == "section" ? "soft" : "ghost"))];
            // A null plane leaves only the buttons and notices in this block.
            var plane = StencilSection.Plane(source, _stcSection, StencilSectionTarget);
            if (plane is not null)
            {
                var secLines = new List<DeskPlateLine>
                {
                    new(CadTexts["Design.Stencil.Section.Current"],
                        StencilArgumentText(plane.Title), "Design.Stencil.Section.CurrentLine"),
                };
                // Assigned through the out parameter of StencilSectionFigure.
                Avalonia.Media.Geometry? figureAccent;
                // Pen rows are listed only on the "pen" plane. Z and radius are rounded to 3
                // decimals by R, and clearance is formatted by G.
                if (plane.Id == "pen")
                    foreach (var (pen, i) in StencilSection.PenRows(source).Select((x, i) => (x, i)))
                        secLines.Add(new DeskPlateLine(
                            CadTexts.Format("Design.Stencil.Section.PenRow",
                                StencilParameterResolver.R(pen.Z, 3)),
                            CadTexts.Format("Design.Stencil.Section.PenRowValue",
                                StencilParameterResolver.R(pen.Radius, 3),
                                StencilParameterResolver.G(pen.Clearance)),
                            "Design.Stencil.Section.PenRow." + i.ToString(CultureInfo.InvariantCulture)));
                sec.Lines = secLines;
                sec.Figure = StencilSectionFigure(source, plane, out figureAccent);
                sec.FigureAccent = figureAccent;
                sec.FigureCaption = CadTexts["Design.Stencil.Section.FigureCaption"];
            }
        }
        sec.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Section.Rule"],
            "Design.Stencil.Section.Rule"), .. baseNotices];
        vm.SetBlock("section-readout", sec);

        var pose = StcBlock("pose-readout");
        StcClear(pose);
        var poseLines = new List<DeskPlateLine>();
        // One pose line is added per output of the shown instance, keyed by role. The advice line
        // needs a drawable source, and the device line comes from the "mfg" layer.
        if (shown is not null)
            foreach (var output in shown.Outputs)
                poseLines.Add(new DeskPlateLine(StencilRoleName(output.Role), StencilPoseText(shown, output.Role),
                    "Design.Stencil.Pose." + output.Role));
        if (source is not null && source.Drawable &&
            StencilAdviceText(source) is { } advice)
            poseLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Pose.Advice"], advice,
                "Design.Stencil.Pose.Advice"));
        if (StcLayerLine(source, "mfg", "Design.Stencil.Pose.Device") is { } poseStatus)
            poseLines.Add(poseStatus);
        pose.Lines = poseLines;
        // Unlike the other readouts, pose notices carry only the rule and not the base notices.
        pose.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Pose.Rule"],
            "Design.Stencil.Pose.Rule")];
        vm.SetBlock("pose-readout", pose);

        // 凭据动作：关联 / 重新关联 / 解除（解除仅在已关联时可用）
        var linkReady = source is { IsValid: true } && raw.Count == 0
            && _stcEdit?.DraftErrors?.Count == 0;
        // Before this loop, linkReady is set to require a valid source, no raw draft inputs and a
        // draft error count of exactly 0. A null _stcEdit or null DraftErrors makes the count null
        // and the comparison false, which leaves link and relink without a command.
        foreach (var kind in StencilTemplateDefinition.EvidenceKinds)
        {
            var blockId = kind + "-record";
            var block = StcBlock(blockId);
            StcClear(block);
            // A kind counts as linked only when its ".st" choice equals "rec".
            var linked = ChoiceText(values, kind + ".st") == "rec";
            // A missing state falls back to "incomplete" for a linked kind and "unverified" for an
            // unlinked one.
            var state = states[kind] ?? new StencilEvidence(kind,
                linked ? "incomplete" : "unverified", [], []);
            var lines = new List<DeskPlateLine>
            {
                new(StencilResolve(StencilParameterResolver.ResourceKey("rec." + kind),
                        StencilTemplateDefinition.RecordName(kind)),
                    StencilEvidenceText(state, true),
                    "Design.Stencil.Record." + kind + ".State"),
            };
            // The link info row appears only for a linked kind whose ".lk" text is non-empty.
            if (linked && StencilParameterResolver.T(values, kind + ".lk") is { Length: > 0 } link)
                lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Evidence.Link"], link,
                    "Design.Stencil.Record." + kind + ".LinkInfo"));
            if (linked)
                lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Evidence.Snapshot"],
                    StencilArgumentText(StencilParameterResolver.RecordConditionText(values, kind)),
                    "Design.Stencil.Record." + kind + ".Snapshot"));
            block.Lines = lines;
            var actions = new List<DeskPlateAction>();
            // An unlinked kind offers Link. A linked kind in state stale, incomplete or oldrule
            // offers Relink, and any other linked state offers no link action. Unlink is always
            // listed, but its command is null unless the kind is linked.
            if (!linked)
                actions.Add(new DeskPlateAction(CadTexts["Design.Stencil.Evidence.LinkAction"],
                    linkReady ? new RelayCommand(() => LinkStencilRecord(kind)) : null,
                    "Design.Stencil.Record." + kind + ".Link",
                    "soft", CadTexts["Design.Stencil.Evidence.LinkDisabled"]));
            else if (state.State is "stale" or "incomplete" or "oldrule")
                actions.Add(new DeskPlateAction(CadTexts["Design.Stencil.Evidence.Relink"],
                    linkReady ? new RelayCommand(() => RelinkStencilRecord(kind)) : null,
                    "Design.Stencil.Record." + kind + ".Relink",
                    "soft", CadTexts["Design.Stencil.Evidence.LinkDisabled"]));
            actions.Add(new DeskPlateAction(CadTexts["Design.Stencil.Evidence.Unlink"],
                linked ? new RelayCommand(() => UnlinkStencilRecord(kind)) : null,
                "Design.Stencil.Record." + kind + ".Unlink",
                "ghost", CadTexts["Design.Stencil.Evidence.UnlinkDisabled"]));
            block.Actions = actions;
            var recordNotices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts["Design.Stencil.Record.Rule." + kind],
                    "Design.Stencil.Record." + kind + ".Rule"),
            };
            // The relink warning covers stale and incomplete only, so oldrule offers Relink
            // without this hint.
            if (state.State is "stale" or "incomplete")
                recordNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts["Design.Stencil.Evidence.RelinkHint"],
                    "Design.Stencil.Record." + kind + ".RelinkHint"));
            block.Notices = recordNotices;
            vm.SetBlock(blockId, block);
        }
    }

    /// <summary>笔端面文：有路径端面时按路径关系描述，否则按无路径包络端面描述；
    /// 两者皆无时为空。</summary>
    private static string? StencilFaceText(
        StencilRelationResult rel, StencilPenOverview overview, StencilEvaluation source)
    {
        // The model value t defaults to 0 when the evaluation has no model. A path face takes
        // precedence over the no-path envelope face.
        var t = source.Model?.T ?? 0d;
        return rel.PathFace is { } pathFace
            ? StencilArgumentText(StencilParameterResolver.FaceRelationText(
                pathFace.Relation, t, "path"))
            : overview.Envelope.Face is { } noPath
                ? StencilArgumentText(StencilPenFace.NoPathText(noPath, t))
                : null;
    }
}
