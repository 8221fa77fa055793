/*
 * Builds four mount readout blocks for the photo plaque settings panel from a PhotoPlaqueResult
 * and passes each to the settings view model through SetBlock: fit, path, support and refs. One
 * method, RefreshPhotoPlaqueMountBlocks, works out a shared source notice once and appends it to
 * every block's notices, after that block's own rule notice. The fit and path blocks come from
 * PlqBlock and are refilled in place after PlqClear. The support and refs blocks are built by
 * PlqReadout. The path block also reads _plqProgress and _plqViewMode, and it reuses one progress
 * control across refreshes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
/// <summary>
/// Created on the first refresh that has a path result and kept for later refreshes, so the same
/// progress control is reused; moving it calls SetPhotoPlaqueProgress.
/// </summary>
private DeskPlateProgress? _plqPathProgress;

/// <summary>
/// Block data is read only from source; current, pending and shown are used only to build the
/// shared notice. With a null source every block gets just its rule notice, the shared notice and
/// empty lines and rows.
/// </summary>
private void RefreshPhotoPlaqueMountBlocks(
    TemplateSettingsViewModel vm,
    PhotoPlaqueResult? current,
    bool pending,
    PhotoPlaqueResult? source,
    CadPartSetTemplateInstance shown)
{
    // The "mnt" notice is computed once; when none results, the empty array makes each later
    // spread add nothing.
    var notices = PhotoPlaqueSourceNotice(current, pending, source, shown, "mnt") is { } notice
        ? new[] { notice }
        : Array.Empty<DeskPlateNotice>();

    var fit = PlqBlock("fit-readout");
    PlqClear(fit);
    var fitLines = new List<DeskPlateLine>();
    var fitRows = new List<DeskPlateStatusRow>();
    if (source?.Fit is PhotoPlaqueFitResult ft)
    {
        fitLines.Add(new(CadTexts["PhotoPlaque.Fit.Seat"], CadTexts.Format("PhotoPlaque.Fit.SeatValue", PlqMm(ft.SeatArea), PhotoPlaqueFitRelText(ft.SeatRel)), "Design.PhotoPlaque.Fit.Seat"));
        fitLines.Add(new(CadTexts["PhotoPlaque.Fit.Clearance"], CadTexts.Format("PhotoPlaque.Fit.ClearanceValue", PlqMm3(ft.Clearance.Len), PlqMm3(ft.Clearance.Thk)), "Design.PhotoPlaque.Fit.Clearance"));
        fitLines.Add(new(CadTexts["PhotoPlaque.Fit.Occlusion"], CadTexts.Format("PhotoPlaque.Fit.OcclusionValue", PlqMm(ft.Occlusion.Front), PlqMm(ft.Occlusion.Img)), "Design.PhotoPlaque.Fit.Occlusion"));
        // Pairs whose relation is "clear" are skipped and at most eight are shown. The index is
        // taken before filtering, so the id keeps the pair's position in ft.Pairs; for example,
        // pairs clear then hit give id Pair.1. S is negated for display.
        foreach (var (pair, i) in ft.Pairs.Select((p, i) => (p, i)).Where(p => p.p.Rel != "clear").Take(8))
            fitRows.Add(new(
                PhotoPlaqueArgumentText(pair.Name),
                PhotoPlaqueFitRelText(pair.Rel),
                CadTexts.Format("PhotoPlaque.Fit.PairValue", PhotoPlaqueParameterResolver.G(-pair.S)),
                PhotoPlaqueRelTone(pair.Rel),
                $"Design.PhotoPlaque.Fit.Pair.{i.ToString(CultureInfo.InvariantCulture)}"));
        if (PlqLayerLine(source, "fit", "Design.PhotoPlaque.Fit.Status") is { } fitStatus)
            fitLines.Add(fitStatus);
    }
    else if (source is not null)
    {
        // A source without a fit result still gets one seat line, stating that there is no mount.
        fitLines.Add(new(CadTexts["PhotoPlaque.Fit.Seat"], CadTexts["PhotoPlaque.Fit.NoMount"], "Design.PhotoPlaque.Fit.Seat"));
    }

    fit.Lines = fitLines;
    fit.Statuses = fitRows;
    fit.Notices = [new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Fit.Rule"], "Design.PhotoPlaque.Fit.Rule"), .. notices];
    vm.SetBlock("fit-readout", fit);

    var path = PlqBlock("path-readout");
    PlqClear(path);
    var pathNotices = new List<DeskPlateNotice>
    {
        new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Path.Rule"], "Design.PhotoPlaque.Path.Rule")
    };
    if (source?.Path is PhotoPlaquePathResult pp)
    {
        // The current progress is turned into a delta along the lift, and At gives the state at
        // that delta, whose D and text fill the Current line.
        var at = PhotoPlaqueProcess.At(pp, PhotoPlaqueProcess.DeltaAtProgress(pp.Lift, _plqProgress));
        var pathLines = new List<DeskPlateLine>
        {
            new(CadTexts["PhotoPlaque.Path.Lift"], PlqMm(pp.Lift), "Design.PhotoPlaque.Path.Lift"),
            new(CadTexts["PhotoPlaque.Path.Overview"], PhotoPlaqueRelText(pp.St), "Design.PhotoPlaque.Path.Overview"),
            new(CadTexts["PhotoPlaque.Path.Current"], CadTexts.Format("PhotoPlaque.Path.CurrentValue", _plqProgress, PlqMm(at.D), PhotoPlaqueArgumentText(PhotoPlaqueProcess.AtText(at))), "Design.PhotoPlaque.Path.Current")
        };
        var pathRows = new List<DeskPlateStatusRow>();
        // Only the first ten rows are listed.
        foreach (var (row, i) in pp.Rows.Select((r, i) => (r, i)).Take(10))
        {
            // Precedence is unknown, hit, poss, ptouch, touch, then clear; a row with no hits but
            // two poss intervals reads "poss".
            var worst = row.Unknown ? "unk" : row.Hit.Count > 0 ? "hit" : row.Poss.Count > 0 ? "poss" : row.PTouch.Count > 0 ? "ptouch" : row.TouchX.Count > 0 ? "touch" : "clear";
            // Intervals are picked with the same precedence; if TouchX is also empty, the value
            // falls back to the clear text.
            var items = row.Hit.Count > 0 ? row.Hit : row.Poss.Count > 0 ? row.Poss : row.PTouch.Count > 0 ? row.PTouch : row.TouchX;
            var value = row.Unknown
                ? PhotoPlaqueArgumentText(row.Why ?? "")
                : items.Count > 0 ? PlqIntervals(items) : CadTexts["PhotoPlaque.Path.Clear"];
            pathRows.Add(new(PhotoPlaqueArgumentText(row.Name), PhotoPlaqueRelText(worst), value, PhotoPlaqueRelTone(worst), $"Design.PhotoPlaque.Path.Row.{i.ToString(CultureInfo.InvariantCulture)}"));
        }

        if (PlqLayerLine(source, "path", "Design.PhotoPlaque.Path.Status") is { } pathStatus)
            pathLines.Add(pathStatus);
        path.Lines = pathLines;
        path.Statuses = pathRows;
        // One action per PhotoPlaquePathActions entry, each setting progress to its entry's value;
        // the entry matching the current progress while the view mode is "path" is styled "soft",
        // the others "ghost".
        path.Actions = [.. PhotoPlaquePathActions.Select(a => new DeskPlateAction(
            CadTexts.Format("PhotoPlaque.Action.Label", UiTexts[$"PhotoPlaque.Step.{a.Key}"], a.Progress),
            new RelayCommand(() => SetPhotoPlaqueProgress(a.Progress)),
            $"Design.PhotoPlaque.Action.{a.Key}",
            _plqViewMode == "path" && _plqProgress == a.Progress ? "soft" : "ghost",
            ""))];
        var progress = _plqPathProgress ??= new DeskPlateProgress(
            "Design.PhotoPlaque.Path.Progress",
            SetPhotoPlaqueProgress);
        // Show runs on every refresh so the reused control picks up the current progress and
        // label.
        progress.Show(_plqProgress, CadTexts.Format("PhotoPlaque.Path.ProgressLabel", _plqProgress));
        path.Progress = progress;
        // The figure is filled from pp before its caption is set.
        PhotoPlaquePathFigure(pp, path);
        path.FigureCaption = CadTexts["PhotoPlaque.Path.FigureCaption"];
    }
    else if (source is not null)
    {
        pathNotices.Add(new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Path.None"], "Design.PhotoPlaque.Path.None"));
    }

    // Order is the path rule, then the "none" notice if added, then the shared notice.
    path.Notices = [.. pathNotices, .. notices];
    vm.SetBlock("path-readout", path);

    var sup = new List<DeskPlateLine>();
    if (source?.Refs is PhotoPlaqueRefsResult refs)
    {
        // When Desk is null but DeskUnknown is set, a single area line with the unknown text is
        // shown instead.
        if (refs.Desk is PhotoPlaqueSupportResult d)
        {
            sup.Add(new(CadTexts["PhotoPlaque.Support.Area"], CadTexts.Format("PhotoPlaque.Support.AreaValue", PlqMm(d.Area), PlqMm(d.FootArea)), "Design.PhotoPlaque.Support.Area"));
            // The load line appears only when Q is present; QSource selects its text through the
            // "qsrc." key prefix.
            if (d.Q is PhotoPlaqueVec2 q)
                sup.Add(new(CadTexts["PhotoPlaque.Support.Load"], CadTexts.Format("PhotoPlaque.Support.LoadValue", PlqMm(q.X), PlqMm(q.Y), UiTexts[PhotoPlaqueArgKey($"qsrc.{d.QSource}")]), "Design.PhotoPlaque.Support.Load"));
            // A margin range wins over a single margin; with neither, no margin line is added.
            if (d.MarginRange is PhotoPlaqueRange m)
                sup.Add(new(CadTexts["PhotoPlaque.Support.Margin"], CadTexts.Format("PhotoPlaque.Support.RangeValue", PhotoPlaqueParameterResolver.GI(m.MinLB, m.MaxUB)), "Design.PhotoPlaque.Support.Margin"));
            else if (d.Margin is double mg)
                sup.Add(new(CadTexts["PhotoPlaque.Support.Margin"], PhotoPlaqueParameterResolver.G(mg), "Design.PhotoPlaque.Support.Margin"));
        }
        else if (refs.DeskUnknown)
            sup.Add(new(CadTexts["PhotoPlaque.Support.Area"], CadTexts["PhotoPlaque.Support.Unknown"], "Design.PhotoPlaque.Support.Area"));
        if (PlqLayerLine(source, "sup", "Design.PhotoPlaque.Support.Status") is { } supportStatus)
            sup.Add(supportStatus);
    }
    vm.SetBlock("support-readout", PlqReadout(
        "support-readout",
        sup,
        [new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Support.Rule"], "Design.PhotoPlaque.Support.Rule"), .. notices]));

    // Rows come in a fixed order: space, then obstacle, then light.
    var refRows = new List<DeskPlateStatusRow>();
    if (source?.Refs is PhotoPlaqueRefsResult rf)
    {
        // The value shows Why if it is non-empty, else the nominal margin if finite, else an empty
        // string; Why null with Nom 1.5 gives the margin text, while Nom NaN gives "".
        if (rf.Space is PhotoPlaqueSpaceRel sp)
            refRows.Add(new(
                PhotoPlaqueFragmentText("ref.sp"),
                PhotoPlaqueRefRelText(sp.St),
                sp.Why?.Length > 0 ? PhotoPlaqueArgumentText(sp.Why) : double.IsFinite(sp.Nom) ? CadTexts.Format("PhotoPlaque.Refs.Margin", PhotoPlaqueParameterResolver.G(sp.Nom)) : "",
                PhotoPlaqueRelTone(sp.St),
                "Design.PhotoPlaque.Refs.sp"));
        // Null obstacle or light results add no row; Nom is negated for the depth text.
        foreach (var (name, r) in new[] { ("ob", rf.Obstacle), ("lt", rf.Light) })
        {
            if (r is null) continue;
            refRows.Add(new(
                UiTexts[PhotoPlaqueArgKey($"ref.{name}")],
                PhotoPlaqueRefRelText(r.St),
                r.Why?.Length > 0 ? PhotoPlaqueArgumentText(r.Why) : double.IsFinite(r.Nom) ? CadTexts.Format("PhotoPlaque.Refs.Depth", PhotoPlaqueParameterResolver.G(-r.Nom)) : "",
                PhotoPlaqueRelTone(r.St),
                $"Design.PhotoPlaque.Refs.{name}"));
        }
    }
    // Unlike the other layer lines, this one is looked up even without a Refs result, so source
    // needs its own null check here.
    var refLines = source is not null && PlqLayerLine(source, "ref", "Design.PhotoPlaque.Refs.Status") is { } refStatus
        ? new[] { refStatus }
        : Array.Empty<DeskPlateLine>();
    var rr = PlqReadout(
        "refs-readout",
        refLines,
        [new(PpNoticeKind.Info, CadTexts["PhotoPlaque.Refs.Rule"], "Design.PhotoPlaque.Refs.Rule"), .. notices]);
    // Statuses are set after PlqReadout, which takes only lines and notices.
    rr.Statuses = refRows;
    vm.SetBlock("refs-readout", rr);
}
}
