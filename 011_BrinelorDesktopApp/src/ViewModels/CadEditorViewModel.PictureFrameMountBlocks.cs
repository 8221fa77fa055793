/*
 * Builds the mount-related readout blocks of the settings view model from a picture-frame model:
 * backing, fastening, desk, wall, photo and path. Each block gets detail lines, an info rule
 * notice followed by the shared provenance notice, and optional item rows. Each is then handed to
 * vm.SetBlock under a fixed key. Blocks are set even when source is null, so they then show only
 * their notices. The desk and wall blocks exclude each other through d.Desk, and the path block
 * keeps one progress control across refreshes in _pfrPathProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;

using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Progress control for the path block, created on the first refresh that has a path and reused
    /// afterwards; its callback is SetPictureFrameProgress.
    /// </summary>
    private DeskPlateProgress? _pfrPathProgress;

    // Fills the mount-related readout blocks: backing, fastening, desk, wall, photo and path.
    private void RefreshPictureFrameMountBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameModel? current, bool pending, PictureFrameModel? source, CadPartSetTemplateInstance shown)
    {
        // Computed once and appended to the notices of every block below; when there is no
        // provenance notice, the empty array makes each spread add nothing.
        var provenance = PictureFrameSourceNotice(current, pending, source, shown, "mount");
        var provenanceNotices = provenance is null ? Array.Empty<DeskPlateNotice>() : [provenance];

        // The dimension basis for every component readout below.
        var d = source?.Dims;

        // Backing plate, rail and hold area.
        var back = new List<DeskPlateLine>();
        // With no dimensions the list stays empty, but the block is still set below with its rule
        // and provenance notices.
        if (d is not null)
        {
            back.Add(new DeskPlateLine(CadTexts["PictureFrame.Back.Plate"],
                CadTexts.Format("PictureFrame.Back.PlateValue", PfgMm3(d.Bw), PfgMm3(d.Bh), PfgMm(d.Tb))!, "Design.PictureFrame.Back.Plate"));
            back.Add(new DeskPlateLine(CadTexts["PictureFrame.Back.Rail"],
                CadTexts.Format("PictureFrame.Back.RailValue", PfgMm3(d.Cw), PfgMm3(d.Rw), PfgMm(d.Shoulder), PfgMm(d.En))!, "Design.PictureFrame.Back.Rail"));
            // The null-forgiving operator holds because d came from source?.Dims, so a non-null d
            // means source is non-null. The hold-area line is added only when HoldArea matches the
            // two-value tuple pattern.
            if (source!.HoldArea is (var ha1, var ha2))
            {
                back.Add(new DeskPlateLine(CadTexts["PictureFrame.Back.Area"], CadTexts.Format("PictureFrame.Back.AreaValue", PfgArea(ha1), PfgArea(ha2)), "Design.PictureFrame.Back.Area"));
            }

            if (source.Status is { } backStatus)
            {
                // The status line takes its label and detail from the model status read for the
                // "hold" layer.
                back.Add(new DeskPlateLine(PictureFrameLayerName(backStatus, "hold"), PictureFrameStatusDetail(backStatus, "hold"), "Design.PictureFrame.Back.Status"));
            }
        }

        // Item rows list the Fit items keyed bl, ba, bv or rib, followed by the Hold items keyed
        // shoulder, rear, rearB or tongue. They are null when there is no source.
        vm.SetBlock("back-readout", PfrReadout("back-readout", back,
            [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["PictureFrame.Back.Rule"], "Design.PictureFrame.Back.Rule"), .. provenanceNotices],
            source is null ? null : PictureFrameItemRows(
                source.Fit.Where(i => i.K is "bl" or "ba" or "bv" or "rib")
                    .Concat(source.Hold.Where(i => i.K is "shoulder" or "rear" or "rearB" or "tongue")),
                "Design.PictureFrame.Back.Item")));

        // Fastening — the head's held depth and the clamp.
        var fast = new List<DeskPlateLine>();
        if (source?.Dims is not null)
        {
            // Unlike the dimension check, this check tests source?.Dims rather than d, yet the
            // result is the same condition.
            var pf = source; // non-null here — the check above guarantees it
            var fast2 = pf.Fast;
            // The state name is looked up by suffixing the state, so State "ok" reads key
            // PictureFrame.Fast.St.ok. When Why has entries, that name is wrapped with the
            // reasons; otherwise it is shown alone.
            fast.Add(new DeskPlateLine(CadTexts["PictureFrame.Fast.State"],
                fast2.Why.Length > 0 ? UiTexts.Format("PictureFrame.Item.Why", UiTexts["PictureFrame.Fast.St." + fast2.State], PictureFrameArgumentText(fast2.Why)) : UiTexts["PictureFrame.Fast.St." + fast2.State], "Design.PictureFrame.Fast.State"));
            if (fast2.Eng is { } eng)
            {
                fast.Add(new DeskPlateLine(CadTexts["PictureFrame.Fast.Engage"], CadTexts.Format("PictureFrame.Fast.EngageValue", PfgMm3(eng.Eng), PfgMm3(eng.Tail), PfgMm3(eng.Bottom), PfgMm3(eng.Need))!, "Design.PictureFrame.Fast.Engage"));
            }

            if (fast2.HeadArea is { } headArea)
            {
                fast.Add(new DeskPlateLine(CadTexts["PictureFrame.Fast.HeadArea"], PfgArea(headArea), "Design.PictureFrame.Fast.HeadArea"));
            }

            if (fast2.NutArea is { } nutArea)
            {
                fast.Add(new DeskPlateLine(CadTexts["PictureFrame.Fast.NutArea"], PfgArea(nutArea), "Design.PictureFrame.Fast.NutArea"));
            }

            // The clamp line is added whenever dimensions exist; the engagement and area lines
            // appear only when their values are present.
            fast.Add(new DeskPlateLine(CadTexts["PictureFrame.Fast.Clamp"], PfgMm3(fast2.Clamp), "Design.PictureFrame.Fast.Clamp"));
            if (fast2.Missing.Count > 0)
            {
                // Each missing key k is labelled as the field hw.k, and the labels are joined with
                // the shared name separator.
                fast.Add(new DeskPlateLine(CadTexts["PictureFrame.Fast.Missing"], string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fast2.Missing.Select(k => PictureFrameFieldLabel("hw." + k))), "Design.PictureFrame.Fast.Missing"));
            }
        }

        // The fastening item rows depend only on source being non-null, so they can appear even
        // when the fastening lines above are empty because Dims is null.
        vm.SetBlock("fast-readout", PfrReadout("fast-readout", fast,
            [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["PictureFrame.Fast.Rule"], "Design.PictureFrame.Fast.Rule"), .. provenanceNotices],
            source is null ? null : PictureFrameItemRows(source.Fast.Items, "Design.PictureFrame.Fast.Item")));

        // Desk mount — depth, tilt, contact and centre; only on a desk-standing frame.
        var mntLines = new List<DeskPlateLine>();
        // Lines are added only for a desk-standing frame that has a mount result; the wall block
        // below uses the opposite test on d.Desk, so at most one of the two gets lines.
        if (d is not null && d.Desk && source!.Mount is { } dk)
        {
            mntLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Desk.Depth"], CadTexts.Format("PictureFrame.Desk.DepthValue", PfgMm(dk.Depth.Near), PfgMm(dk.Depth.Far))!, "Design.PictureFrame.Desk.Depth"));
            mntLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Desk.Tilt"], CadTexts.Format("PictureFrame.Desk.TiltValue", PfgMm(d.Th), PfgMm3(dk.Tilt.Near), PfgMm3(dk.Tilt.Far))!, "Design.PictureFrame.Desk.Tilt"));
            if (dk.Contact is { } cs)
            {
                // A "lifted" contact shows its angle Alpha. "feet" and "line" keep their own text
                // key, and any other kind falls back to the "full" key. That text shows the area
                // and the span width Span.Y - Span.X, for example 70 - 10 = 60.
                var ct = cs.Kind == "lifted"
                    ? CadTexts.Format("PictureFrame.Desk.ContactLifted", PfgMm3(cs.Alpha))!
                    : CadTexts.Format("PictureFrame.Desk.Contact." + (cs.Kind is "feet" or "line" ? cs.Kind : "full"), PfgArea(cs.Area), PfgMm(cs.Span.Y - cs.Span.X))!;
                // The first non-null of Unknown, Bump and Why is chosen, and it is appended after
                // the clause separator only if it has entries.
                var cc = cs.Unknown ?? cs.Bump ?? cs.Why;
                if (cc is { Length: > 0 })
                {
                    ct += CadTexts["PictureFrame.Arg.ClauseSeparator"] + PictureFrameArgumentText(cc);
                }

                mntLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Desk.Contact"], ct, "Design.PictureFrame.Desk.Contact"));
            }

            if (dk.Centre is { } ce)
            {
                mntLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Desk.Centre"], PictureFrameArgumentText(ce.Why), "Design.PictureFrame.Desk.Centre"));
            }

            // The desk status reads the "mount" layer, as the wall status does.
            if (source.Status is { } deskStatus)
            {
                mntLines.Add(new DeskPlateLine(PictureFrameLayerName(deskStatus, "mount"), PictureFrameStatusDetail(deskStatus, "mount"), "Design.PictureFrame.Desk.Status"));
            }
        }

        // The item-row condition repeats the line condition, so desk item rows exist exactly when
        // the desk lines could be built.
        vm.SetBlock("desk-readout", PfrReadout("desk-readout", mntLines,
            [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["PictureFrame.Desk.Rule"], "Design.PictureFrame.Desk.Rule"), .. provenanceNotices],
            d is not null && d.Desk && source!.Mount is { } dm ? PictureFrameItemRows(dm.Items, "Design.PictureFrame.Desk.Item") : null));

        // Wall mount — keyholes, end screws, cover and flush checks.
        var wallLines = new List<DeskPlateLine>();
        if (d is not null && !d.Desk && source!.Mount is { } wm)
        {
            // Keyholes sit symmetrically at -Kx and +Kx and run vertically from Ky to Ky + Lk. For
            // example, Kx 40, Ky 20 and Lk 8 give -40, 40, 20 and 28.
            wallLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Wall.Keys"], CadTexts.Format("PictureFrame.Wall.KeysValue", PfgMm(-d.Kx), PfgMm(d.Kx), PfgMm(d.Ky), PfgMm(d.Ky + d.Lk))!, "Design.PictureFrame.Wall.Keys"));
            // The end-screw text comes from the screw check only when its State is "ok". Otherwise
            // the mount's Why reasons are shown, and when those are empty there is no end line at
            // all.
            if (wm.Screw is { State: "ok" } ps)
            {
                wallLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Wall.End"], PictureFrameArgumentText(PictureFrameMountChecks.WallEndText(ps)), "Design.PictureFrame.Wall.End"));
            }
            else if (wm.Why.Length > 0)
            {
                wallLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Wall.End"], PictureFrameArgumentText(wm.Why), "Design.PictureFrame.Wall.End"));
            }

            if (wm.Cover is (var wCoverB, var wCoverT))
            {
                wallLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Wall.Cover"], CadTexts.Format("PictureFrame.Wall.CoverValue", PfgMm4(wCoverB), PfgMm4(wCoverT))!, "Design.PictureFrame.Wall.Cover"));
            }

            // Flush-to-wall reasons get their own line only when there is at least one.
            if (wm.WallWhy.Length > 0)
            {
                wallLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Wall.Flush"], PictureFrameArgumentText(wm.WallWhy), "Design.PictureFrame.Wall.Flush"));
            }

            if (source.Status is { } wallStatus)
            {
                wallLines.Add(new DeskPlateLine(PictureFrameLayerName(wallStatus, "mount"), PictureFrameStatusDetail(wallStatus, "mount"), "Design.PictureFrame.Wall.Status"));
            }
        }

        // Wall item rows follow the same condition as the wall lines, with the desk flag negated.
        vm.SetBlock("wall-readout", PfrReadout("wall-readout", wallLines,
            [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["PictureFrame.Wall.Rule"], "Design.PictureFrame.Wall.Rule"), .. provenanceNotices],
            d is not null && !d.Desk && source!.Mount is { } wbl ? PictureFrameItemRows(wbl.Items, "Design.PictureFrame.Wall.Item") : null));

        // Photo framing — the photo and mat reference.
        var pmLines = new List<DeskPlateLine>();
        // When the photo reference is switched off, the line shows the not-used text instead of
        // the chosen source. Missing fields are listed only while it is in use.
        if (source?.References?.Pm is { } pmr)
        {
            pmLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Ref.Use"], !pmr.Use ? CadTexts["PictureFrame.Ref.NotUsed.pm"] : PictureFrameChoiceName("pm.src", pmr.Source), "Design.PictureFrame.Pm.Use"));
            if (pmr.Use && pmr.Missing.Count > 0)
            {
                pmLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Pm.Missing"], string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], pmr.Missing.Select(k => PictureFrameFieldLabel("pm." + k))), "Design.PictureFrame.Pm.Missing"));
            }
        }

        // The photo item rows are the Fit items whose Src is "pm".
        var pm = PfrReadout("pm-readout", pmLines,
            [new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["PictureFrame.Pm.Rule"], "Design.PictureFrame.Pm.Rule"), .. provenanceNotices],
            source is null ? null : PictureFrameItemRows(source.Fit.Where(i => i.Src == "pm"), "Design.PictureFrame.Pm.Item"));
        // The suggest command is built only when the edit draft exists with zero errors, pm.use is
        // on and the pm source resolves. Otherwise the command is null, and the SuggestDisabled
        // text is passed alongside.
        pm.Actions =
        [
            new DeskPlateAction(CadTexts["PictureFrame.Pm.Suggest"],
                _pfrEdit?.DraftErrors is { Count: 0 } && PictureFrameParameterResolver.On(values, "pm.use") && PictureFrameParameterResolver.SourceOk(values, "pm")
                    ? new AsyncRelayCommand(SuggestPictureFrameFromPhotoAsync) : null,
                "Design.PictureFrame.Pm.Suggest", "soft", CadTexts["PictureFrame.Pm.SuggestDisabled"]),
        ];
        vm.SetBlock("pm-readout", pm);

        // Path — the printable steps and their guards.
        var path = PfrBlock("path-readout");
        // The block is cleared before filling, so a refresh without a path leaves nothing from the
        // previous fill except what the else branch and the notices set.
        PfrClear(path);
        var pathNotices = new List<DeskPlateNotice> { new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["PictureFrame.Path.Rule"], "Design.PictureFrame.Path.Rule") };
        // The full path view needs both a model and a Path result; a model with only a status
        // falls to the else branch.
        if (source is not null && source.Path is { } pv)
        {
            var pfModel = source; // non-null here — the check above guarantees it
            var pathView = pfModel.PathView;
            path.Caption = PictureFrameArgumentText(pathView.Hint);
            var pathLines = new List<DeskPlateLine>
            {
                new(CadTexts["PictureFrame.Path.Summary"], PictureFrameArgumentText(pathView.Summary), "Design.PictureFrame.Path.Summary"),
                new(CadTexts["PictureFrame.Path.Current"], PictureFramePathLabel(pfModel, _pfrProgress), "Design.PictureFrame.Path.Current"),
            };
            var pathStatuses = new List<DeskPlateStatusRow>();
            // Each process step becomes a status row. Its state label goes through
            // PictureFramePathState, and its tone keeps hit, unk, touch and ok while mapping every
            // other state, including clear, to "low".
            foreach (var (key, step) in pathView.Procs)
            {
                var (state, detail, why) = step;
                pathStatuses.Add(new DeskPlateStatusRow(PictureFrameArgumentText(PictureFramePaths.ProcName(key)), UiTexts["PictureFrame.Path." + "At." + PictureFramePathState(state)], PictureFrameArgumentText(detail), PictureFrameItemTone(state switch
                {
                    "hit" => "hit",
                    "unk" => "unk",
                    "touch" => "touch",
                    "ok" => "ok",
                    _ => "low",
                }), "Design.PictureFrame.Path.Step." + key));
            }

            // Guards are numbered by position so each line gets a distinct id such as Guard.0 or
            // Guard.1, formatted in the invariant culture. A blocked guard lists its blockers and
            // its position At, using 0 when At is null.
            foreach (var (g, i) in pv.Guard.Select((g, i) => (g, i)))
            {
                pathLines.Add(new(CadTexts.Format("PictureFrame.Path.Guard", PictureFrameArgumentText(g.Name))!,
                    g.Blocked ? CadTexts.Format("PictureFrame.Path.GuardBlocked", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], g.By.Select(PictureFrameArgumentText)), PfgMm3(g.At ?? 0))! : CadTexts["PictureFrame.Path.GuardOpen"],
                    "Design.PictureFrame.Path.Guard." + i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            if (pathView.Limit.Length > 0)
            {
                pathLines.Add(new DeskPlateLine(CadTexts["PictureFrame.Path.Limit"], PictureFrameArgumentText(pathView.Limit), "Design.PictureFrame.Path.Limit"));
            }

            if (pfModel.Status is { } pathStatus)
            {
                pathLines.Add(new DeskPlateLine(PictureFrameLayerName(pathStatus, "path"), PictureFrameStatusDetail(pathStatus, "path"), "Design.PictureFrame.Path.Status"));
            }

            path.Lines = pathLines;
            path.Statuses = pathStatuses;
            // One action per duration from PictureFramePaths.Actions, and each sets the progress
            // to that duration. The action whose duration equals the current progress is styled
            // "soft" while the view mode is "path", and the rest are "ghost".
            path.Actions = new List<DeskPlateAction>(PictureFramePaths.Actions(pfModel.Use).Select(a =>
                new DeskPlateAction(CadTexts.Format("PictureFrame.Action.Label", PictureFrameArgumentText(a.Name), a.Duration)!,
                    new RelayCommand(() => SetPictureFrameProgress(a.Duration)), "Design.PictureFrame.Action." + a.K, _pfrViewMode == "path" && _pfrProgress == a.Duration ? "soft" : "ghost")));
            // The progress control is created once and then reused; each refresh only updates what
            // it shows.
            var progress = _pfrPathProgress ??= new("Design.PictureFrame.Path.Progress", SetPictureFrameProgress);
            progress.Show(_pfrProgress, CadTexts.Format("PictureFrame.Path.ProgressLabel", _pfrProgress, PictureFramePhaseText(pfModel, _pfrProgress))!);
            path.Progress = progress;
            // The figure is drawn into the block from the model and its path result, before the
            // caption is set.
            PictureFramePathFigure(pfModel, pv, path);
            path.FigureCaption = CadTexts["PictureFrame.Path.FigureCaption"];
        }
        else if (source?.Status is { } invalidStatus)
        {
            // Without a path, a model that still has a status shows it as the single line of the
            // block.
            path.Lines = [new DeskPlateLine(PictureFrameLayerName(invalidStatus, "path"), PictureFrameStatusDetail(invalidStatus, "path"), "Design.PictureFrame.Path.Status")];
        }

        // The path rule notice comes first, followed by the provenance notice, matching the order
        // in the other blocks.
        path.Notices = [.. pathNotices, .. provenanceNotices];
        vm.SetBlock("path-readout", path);
    }

    // Folds a path step state to one of the path state keys.
    private static string PictureFramePathState(string state) => state switch
    {
        "hit" or "unk" or "touch" or "clear" or "partial" or "none" => state,
        "ok" => "clear",
        _ => "partial",
    };
}
