/*
 * Builds the six check panels shown for a knob or pull template: grip, tool, path, section, status
 * and evidence. RefreshKnobPullCheckBlocks takes the settings view model, the current parameter
 * values and the resolved source model. For each panel it fetches a block by key, clears it, and
 * sets lines, notices, actions and a figure. It then hands each block back with SetBlock. When a
 * source notice exists, it is appended to every panel except evidence. The helpers at the end turn
 * section planes, tool side states and action targets into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
#region knob-pull

/// <summary>
/// Panels are filled one after another. When source is null or has no geometry, the grip, tool and
/// path panels get only their rule notice. Status and evidence are still filled from values and the
/// raw inputs.
/// </summary>
void RefreshKnobPullCheckBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel current, bool pending, KnobPullModel source, CadPartSetTemplateInstance shown)
{
    // The source notice is requested only when a source exists, and the call may still return
    // null. In that case baseNotices is an empty array rather than null, so the spreads into each
    // panel's notices stay valid.
    var fallback = source == null ? null : KnobPullSourceNotice(current, pending, source, shown, "check");
    var baseNotices = fallback == null ? Array.Empty<DeskPlateNotice>() : new[] { fallback };
    var grip = KplBlock("grip-readout");
    KplClear(grip);
    var gripNotices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["KnobPull.Grip.Rule"], "Design.KnobPull.Grip.Rule") };
    // Grip readings need both built geometry and a grip measurement. If either is missing, no
    // lines or figure are set here.
    if (source is { HasGeometry: true } && source.Grip is { } geom)
    {
        var src = source;
        var lines = new List<DeskPlateLine>();
        // A knob reports its surround, its back clearance both straight and at the fillet, and its
        // margin. A pull reports its opening, its straight length and its clearance underneath.
        if (src.Knob)
        {
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Surround"], CadTexts.Format("KnobPull.Grip.SurroundValue", KpMm(geom.Surround), KpMm(geom.BackClearance), KpMm(geom.BackAtFillet)), "Design.KnobPull.Grip.Surround"));
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Margin"], CadTexts.Format("KnobPull.Grip.MarginValue", KpMm(geom.Margin)), "Design.KnobPull.Grip.Margin"));
        }
        else
        {
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Opening"], CadTexts.Format("KnobPull.Grip.OpeningValue", KpMm(geom.Opening), KpMm(geom.Straight)), "Design.KnobPull.Grip.Opening"));
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Under"], CadTexts.Format("KnobPull.Grip.UnderValue", KpMm(geom.Under), KpMm(geom.UnderAtFillet)), "Design.KnobPull.Grip.Under"));
        }
        // Finger lines appear only when finger use is on and a finger result exists. Otherwise an
        // Info notice says the finger check is off.
        if (src.FingerUse && src.Finger is { } fg)
        {
            // For a knob the third value is Hb minus Ft. With Hb 20 and Ft 6 the line shows 14.
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Finger"], src.Knob
                ? CadTexts.Format("KnobPull.Grip.FingerKnob", KpMm(fg.Ft), KpMm(fg.Fd), KpMm(src.Hb - fg.Ft), KpMm(src.Hb))
                : CadTexts.Format("KnobPull.Grip.FingerPull", KpMm(fg.Fw), KpMm(fg.Ft), KpMm(fg.YBottom), KpMm(fg.YTop)), "Design.KnobPull.Grip.Finger"));
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Top"], CadTexts["KnobPull.Grip.TopValue"], "Design.KnobPull.Grip.Top"));
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Board"], CadTexts.Format("KnobPull.Grip.BoardValue", KpMm3(fg.BoardGap)), "Design.KnobPull.Grip.Board"));
            // Penetration above BushingRadialDeltaStep counts as a hit, and the line names the
            // part struck and the depth. At or below that step, the side clearance is shown
            // floored at zero, so a slightly negative gap reads as 0. The reach line uses the same
            // threshold, so both lines agree.
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Side"], fg.Penetration > BushingRadialDeltaStep
                ? CadTexts.Format("KnobPull.Grip.SideHit", KnobPullArgumentText(fg.HitName), KpMm3(fg.Penetration))
                : CadTexts.Format("KnobPull.Grip.SideValue", KnobPullArgumentText(fg.SideName), KpMm3(Math.Max(0, fg.Side))), "Design.KnobPull.Grip.Side"));
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Grip.Reach"], CadTexts[fg.Penetration > BushingRadialDeltaStep ? "KnobPull.Grip.ReachBlocked" : "KnobPull.Grip.ReachOk"], "Design.KnobPull.Grip.Reach"));
        }
        else
            gripNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["KnobPull.Grip.Off"], "Design.KnobPull.Grip.Off"));
        grip.Lines = lines;
        // The figure builder also returns the accent used to highlight it, which is stored next to
        // the figure.
        grip.Figure = KnobPullGripFigure(src, out var accent);
        grip.FigureAccent = accent;
        grip.FigureCaption = CadTexts[src.Knob ? "KnobPull.Grip.FigureCaptionKnob" : "KnobPull.Grip.FigureCaptionPull"];
    }
    grip.Notices = [.. gripNotices, .. baseNotices];
    vm.SetBlock("grip-readout", grip);

    var tool = KplBlock("tool-readout");
    KplClear(tool);
    var toolNotices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["KnobPull.Tool.Rule"], "Design.KnobPull.Tool.Rule") };
    // The tool readout needs only geometry, not the grip measurement. The environment line shows
    // the not-entered text when Sb is missing.
    if (source is { HasGeometry: true } src2)
    {
        var lines = new List<DeskPlateLine>();
        lines.Add(new DeskPlateLine(CadTexts["KnobPull.Tool.Env"], CadTexts.Format("KnobPull.Tool.EnvValue", src2.Environment.Sb is { } sbV ? KpMm(sbV) : CadTexts["KnobPull.Panel.NotEntered"], KnobPullArgumentText(KnobPullParameterResolver.DepthText(src2.Environment))), "Design.KnobPull.Tool.Env"));
        if (src2.Tools.Count == 0)
            toolNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["KnobPull.Tool.NoHardware"], "Design.KnobPull.Tool.NoHardware"));
        foreach (var item in src2.Tools)
        {
            // Pull tools get a position prefix taken from their side Id. Knob tool lines carry no
            // prefix.
            var prefix = src2.Knob ? "" : CadTexts.Format("KnobPull.Issue.Position", CadTexts["KnobPull.Side." + item.Id]);
            // There are three cases. A known need with Sb shows the need, Sb and the spare room Sb
            // minus need (Sb 12, need 9 shows 3). A known need without Sb shows the need alone. An
            // unknown need shows only its lower bound NeedLow.
            var axial = item.Need is { } need
                ? (src2.Environment.Sb is { } sb ? CadTexts.Format("KnobPull.Tool.AxialValue", KpMm(need), KpMm(sb), KpMm(sb - need)) : CadTexts.Format("KnobPull.Tool.AxialNeed", KpMm(need)))
                : CadTexts.Format("KnobPull.Tool.AxialLow", KpMm(item.NeedLow));
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Tool.Axial"], prefix + axial, "Design.KnobPull.Tool.Axial." + item.Id));
            // Side checks get a line only when the tool has any. They are joined with the shared
            // name separator.
            if (item.Side.Count > 0)
                lines.Add(new DeskPlateLine(CadTexts["KnobPull.Tool.Side"], prefix + string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], item.Side.Select(s => CadTexts.Format("KnobPull.Tool.SideItem", KnobPullArgumentText(KnobPullParameterResolver.Phrase(KnobPullParameterResolver.ToolPartKey(s.What))), KnobPullToolSideState(s)))), "Design.KnobPull.Tool.Side." + item.Id));
        }
        // The path note is added after the per-tool lines whenever geometry exists, even when
        // there are no tools.
        toolNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["KnobPull.Tool.PathNote"], "Design.KnobPull.Tool.PathNote"));
        tool.Lines = lines;
    }
    tool.Notices = [.. toolNotices, .. baseNotices];
    vm.SetBlock("tool-readout", tool);

    var path = KplBlock("path-readout");
    KplClear(path);
    var pathNotices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["KnobPull.Path.Rule"], "Design.KnobPull.Path.Rule") };
    // The path readout also needs a built path, not just geometry.
    if (source is { HasGeometry: true, Path: { } pathBuild })
    {
        var src = source;
        // Phase names come from the resolver in order and are joined with the arrow text into the
        // order line.
        var phaseName = KnobPullParameterResolver.Phases(src.Knob).Select(p => KnobPullArgumentText(KnobPullParameterResolver.Phrase(p.Label))).ToArray();
        // Series entries are tallied by their What tag. Entries with any other tag count toward
        // none of the three totals.
        var okCount = pathBuild.Series.Count(s => s.What == "ok");
        var maybeCount = pathBuild.Series.Count(s => s.What == "maybe");
        var hitCount = pathBuild.Series.Count(s => s.What == "hit");
        var lines = new List<DeskPlateLine>();
        lines.Add(new DeskPlateLine(CadTexts["KnobPull.Path.Order"], string.Join(CadTexts["KnobPull.Path.Arrow"], phaseName), "Design.KnobPull.Path.Order"));
        lines.Add(new DeskPlateLine(CadTexts["KnobPull.Path.Remove"], CadTexts["KnobPull.Path.RemoveValue"], "Design.KnobPull.Path.Remove"));
        lines.Add(new DeskPlateLine(CadTexts["KnobPull.Path.Samples"], CadTexts.Format("KnobPull.Path.SamplesValue", pathBuild.SampleCount, pathBuild.Breaks.Count, okCount, maybeCount, hitCount), "Design.KnobPull.Path.Samples"));
        // Only the first hit and the first maybe are listed. Each shows its progress rounded by R,
        // its phase, its message and the other part involved.
        if (pathBuild.Hits.FirstOrDefault() is { } hh)
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Path.Hit"], CadTexts.Format("KnobPull.Path.HitValue", KnobPullParameterResolver.R(hh.Progress), KnobPullArgumentText(hh.Phase), KnobPullArgumentText(hh.Message), KnobPullArgumentText(hh.Part)), "Design.KnobPull.Path.Hit"));
        if (pathBuild.Maybes.FirstOrDefault() is { } hm)
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Path.Maybe"], CadTexts.Format("KnobPull.Path.MaybeValue", KnobPullParameterResolver.R(hm.Progress), KnobPullArgumentText(hm.Phase), KnobPullArgumentText(hm.Message), KnobPullArgumentText(hm.With)), "Design.KnobPull.Path.Maybe"));
        // The closest approach is shown only when there are no hits, so a hit is never followed by
        // a near-miss line.
        if (pathBuild.Close is { } hc && pathBuild.Hits.Count == 0)
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Path.Close"], CadTexts.Format("KnobPull.Path.CloseValue", KnobPullParameterResolver.R(hc.Progress), KnobPullArgumentText(hc.Phase), KnobPullArgumentText(hc.What), KpMm3(hc.Gap)), "Design.KnobPull.Path.Close"));
        if (pathBuild.Unknown.Count > 0)
            lines.Add(new DeskPlateLine(CadTexts["KnobPull.Path.Unknown"], string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], pathBuild.Unknown.Select(KnobPullArgumentText)), "Design.KnobPull.Path.Unknown"));
        path.Lines = lines;
        // Each action moves the preview to its target's progress At via SetKnobPullProgress. The
        // label carries the target name and that progress.
        path.Actions = [.. KnobPullParameterResolver.Actions(src.Knob).Select(a => new DeskPlateAction(
            CadTexts.Format("KnobPull.Action.Label", KnobPullActionName(a.Target), a.At),
            new RelayCommand(() => SetKnobPullProgress(a.At)),
            "Design.KnobPull.Action." + a.Target))];
        path.Figure = KnobPullPathFigure(pathBuild, out var pathAccent);
        path.FigureAccent = pathAccent;
        path.FigureCaption = CadTexts["KnobPull.Path.FigureCaption"];
    }
    path.Notices = [.. pathNotices, .. baseNotices];
    vm.SetBlock("path-readout", path);

    var sec = KplBlock("section-readout");
    KplClear(sec);
    // Section buttons need a pocket. A button is styled soft when its Id matches _kplSection and,
    // for a plane with a Position, that Position also matches _kplSide. Every other button is
    // ghost.
    if (source is { HasGeometry: true, Pocket: not null } secSrc)
        sec.Actions = [.. KnobPullParameterResolver.SectionPlanes(secSrc).Select(p =>
        {
            var label = KnobPullSectionName(p);
            return new DeskPlateAction(label, new RelayCommand(() => SetKnobPullSection(p.Id, p.Position)),
                "Design.KnobPull.Section." + p.Id + (p.Position != null ? "." + p.Position : ""),
                p.Id == _kplSection && (p.Position == null || p.Position == _kplSide) ? "soft" : "ghost");
        })];
    sec.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["KnobPull.Section.Rule"], "Design.KnobPull.Section.Rule"), .. baseNotices];
    vm.SetBlock("section-readout", sec);

    // When raw, unapplied inputs exist, evidence is recomputed against the current values instead
    // of reading the stored source.Evidence. With no source there is no evidence at all.
    var raw = KnobPullRawInputs();
    var evidence = source == null ? null : raw.Count > 0 ? KnobPullParameterResolver.EvidenceState(values, source, raw) : source.Evidence;

    var status = KplBlock("status-readout");
    KplClear(status);
    status.Lines = [.. KnobPullStatusLines(source, shown, evidence, "Design.KnobPull.Check")];
    status.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["KnobPull.Status.Rule"], "Design.KnobPull.Check.Rule"), .. baseNotices];
    vm.SetBlock("status-readout", status);
    var evidenceBlock = KplBlock("evidence");
    KplClear(evidenceBlock);
    // Without evidence a placeholder is used. Its state is incomplete when ev.st is rec, the same
    // test isLinked uses below, and unverified otherwise.
    var evCur = evidence ?? new KnobPullEvidence(KnobPullParameterResolver.E(values, "ev.st") == "rec" ? "incomplete" : "unverified", Array.Empty<KnobPullEvidenceChange>(), Array.Empty<(string, string, string)>(), "", "");
    var evLines = new List<DeskPlateLine>
    {
        new(CadTexts["KnobPull.Evidence.State"], KnobPullEvidenceText(evCur, true), "Design.KnobPull.Evidence.State")
    };
    // The link text line appears only when evidence is linked and the text is non-empty.
    if (KnobPullParameterResolver.E(values, "ev.st") == "rec")
    {
        var link = KnobPullParameterResolver.T(values, "ev.lk");
        if (link is { Length: > 0 })
            evLines.Add(new DeskPlateLine(CadTexts["KnobPull.Evidence.Link"], link, "Design.KnobPull.Evidence.LinkInfo"));
    }
    var prev = KnobPullParameterResolver.T(values, "ev.prev");
    // Only the presence of ev.prev matters here; its text is not shown.
    if (prev is { Length: > 0 })
        evLines.Add(new DeskPlateLine(CadTexts["KnobPull.Evidence.Prev"], CadTexts["KnobPull.Evidence.PrevValue"], "Design.KnobPull.Evidence.Prev"));
    evLines.Add(new DeskPlateLine(CadTexts["KnobPull.Evidence.Release"], CadTexts["KnobPull.Evidence.ReleaseValue"], "Design.KnobPull.Evidence.Release"));
    evidenceBlock.Lines = evLines;
    var isLinked = KnobPullParameterResolver.E(values, "ev.st") == "rec";
    // Linking is ready only with built geometry, no pending raw inputs, and an edit session whose
    // draft has zero errors. A null _kplEdit fails the pattern, so linking is not ready.
    var linkReady = source is { HasGeometry: true }
        && raw.Count == 0
        && _kplEdit?.DraftErrors is { Count: 0 };
    var actions = new List<DeskPlateAction>();
    // When unlinked, Link is offered. When linked, Relink is offered only if evidence is stale or
    // incomplete. Unlink is always listed but gets a command only when linked. Where the command
    // is null, the disabled text is passed as the last argument.
    if (!isLinked)
        actions.Add(new DeskPlateAction(CadTexts["KnobPull.Evidence.LinkAction"], linkReady ? new RelayCommand(LinkKnobPullEvidence) : null, "Design.KnobPull.Evidence.Link", "soft", CadTexts["KnobPull.Evidence.LinkDisabled"]));
    else if (evCur.State is "stale" or "incomplete")
        actions.Add(new DeskPlateAction(CadTexts["KnobPull.Evidence.Relink"], linkReady ? new RelayCommand(RelinkKnobPullEvidence) : null, "Design.KnobPull.Evidence.Relink", "soft", CadTexts["KnobPull.Evidence.LinkDisabled"]));
    actions.Add(new DeskPlateAction(CadTexts["KnobPull.Evidence.Unlink"], isLinked ? new RelayCommand(UnlinkKnobPullEvidence) : null, "Design.KnobPull.Evidence.Unlink", "ghost", CadTexts["KnobPull.Evidence.UnlinkDisabled"]));
    evidenceBlock.Actions = actions;
    var evNotices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["KnobPull.Evidence.Rule"], "Design.KnobPull.Evidence.Rule") };
    // Stale or incomplete evidence also adds a Warning suggesting a relink. Unlike the other
    // panels, the evidence panel never receives baseNotices.
    if (evCur.State is "stale" or "incomplete")
        evNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["KnobPull.Evidence.RelinkHint"], "Design.KnobPull.Evidence.RelinkHint"));
    evidenceBlock.Notices = evNotices;
    vm.SetBlock("evidence", evidenceBlock);
}

/// <summary>
/// Any Id other than axis, axes or grip is labelled as a nut section. The side is named when
/// Position is L or R.
/// </summary>
string KnobPullSectionName(KnobPullSectionPlane plane) => plane.Id switch
{
    "axis" => CadTexts["KnobPull.Section.Axis"],
    "axes" => CadTexts["KnobPull.Section.Axes"],
    "grip" => CadTexts["KnobPull.Section.Grip"],
    _ => plane.Position is "L" or "R" ? CadTexts.Format("KnobPull.Section.NutSide", CadTexts["KnobPull.Side." + plane.Position]) : CadTexts["KnobPull.Section.Nut"]
};

/// <summary>
/// States ok and clear both read as ok, and clear adds its reason when Why is non-empty. State bad
/// reads as a hit. Any other state reads as maybe when its reason equals the depth-unknown phrase,
/// and unknown otherwise.
/// </summary>
string KnobPullToolSideState(KnobPullToolSide side)
    => side.State switch
    {
        "ok" => CadTexts["KnobPull.Tool.SideState.ok"],
        "clear" => CadTexts["KnobPull.Tool.SideState.ok"] + (side.Why.Length > 0 ? CadTexts.Format("KnobPull.Status.Why", KnobPullArgumentText(side.Why)) : ""),
        "bad" => CadTexts["KnobPull.Tool.SideState.hit"],
        _ when side.Why == KnobPullParameterResolver.Phrase("why.depthUnknown") => CadTexts["KnobPull.Tool.SideState.maybe"],
        _ => CadTexts["KnobPull.Tool.SideState.unknown"]
    };

/// <summary>
/// The targets nut, board, screw, move and tighten map to their own UiTexts key. Any other target
/// falls back to the grip key.
/// </summary>
static string KnobPullActionName(string action)
    => UiTexts["KnobPull.Action." + (action is "nut" or "board" or "screw" or "move" or "tighten" ? action : "grip")];
#endregion
}
