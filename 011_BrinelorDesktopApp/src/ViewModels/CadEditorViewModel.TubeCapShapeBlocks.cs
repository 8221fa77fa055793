/*
 * Builds the read-only tube cap panel blocks from the computed source model.
 * RefreshTubeCapShapeBlocks fills the style note, fit and detail blocks, and
 * RefreshTubeCapFitBlocks fills the tube, depth, seat, path and section blocks. Each block follows
 * the same sequence: fetch it by key with TcapBlock, reset it with TcapClear, fill lines, figure
 * and notices, then store it with vm.SetBlock under the same key. Each method computes one source
 * notice, tagged "shape" or "fit", and appends it after the block's own notices. Most content
 * appears only when the source model has geometry.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Templates;
using Brinelor.Desktop.AiCad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Chooses the localized part name from the Cap flag: the cavity text for a cap, the insert
    /// text otherwise; the fit lines insert it into their formatted text.
    /// </summary>
    string TubeCapFitPart(TubeCapModel model) => CadTexts[model.Cap ? "TubeCap.Part.cavity" : "TubeCap.Part.insert"];

    /// <summary>
    /// Only the fit and detail blocks depend on source; the style note is always rebuilt from
    /// values. A null source or one without geometry leaves the detail block with no lines or
    /// notices.
    /// </summary>
    void RefreshTubeCapShapeBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        TubeCapModel current, bool pending, TubeCapModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // A style outside TubeCapTemplateDefinition.Styles falls back to the "S01" rule text, so
        // the lookup key is always one of the defined styles.
        var style = TubeCapParameterResolver.E(values, "style");
        var note = TcapBlock("style-note");
        // Each block is reset before filling; the branches below set only some members, so
        // whatever a branch leaves unset stays as TcapClear left it.
        TcapClear(note);
        note.Notices = new[]
        {
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[$"TubeCap.Panel.StyleRule.{(TubeCapTemplateDefinition.Styles.Contains(style) ? style : "S01")}"],
                "Design.TubeCap.Note.style"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["TubeCap.Panel.RealRule"],
                "Design.TubeCap.Note.real")
        };
        vm.SetBlock("style-note", note);

        // The optional source notice is wrapped in a zero- or one-element array so every block can
        // spread it into its notice list without a null check.
        var srcNote = TubeCapSourceNotice(current, pending, source, shown, "shape");
        var srcNotes = srcNote is null ? Array.Empty<DeskPlateNotice>() : new[] { srcNote };
        var fitBlock = TcapBlock("fit-readout");
        TcapClear(fitBlock);
        // The fit readout needs both geometry and a fit value; otherwise it carries only the
        // source notice and no lines or figure.
        if (source is { HasGeometry: true, Fit: { } fit })
        {
            var m = source;
            var partName = TubeCapFitPart(m);
            // Selects the tube diameter the fit is measured against: the tube's outer diameter for
            // a cap and its inner diameter for an insert.
            var deduced = m.Cap ? m.Tube.Out : m.Tube.In;
            var fitLines = new List<DeskPlateLine>();
            var fitBasis = m.FitBasis;
            // The derived wording is used only when FitBasis is "der" and that diameter exists;
            // otherwise the free wording shows just the part name and fit. A missing C value is
            // shown as 0.
            fitLines.Add(new DeskPlateLine(CadTexts["TubeCap.Fit.Main"],
                fitBasis == "der" && deduced is not null
                    ? CadTexts.Format("TubeCap.Fit.MainDerived", partName, fit.Text(),
                        CadTexts[m.Cap ? "TubeCap.Fit.TubeOut" : "TubeCap.Fit.TubeIn"],
                        deduced.Text(), TubeCapChoiceName("t.src", m.Tube.Source), TcMm3(m.C ?? 0))
                    : CadTexts.Format("TubeCap.Fit.MainFree", partName, fit.Text()),
                "Design.TubeCap.Fit.Main"));
            var clearance = m.Clearance;
            // A null clearance shows the unknown text; otherwise the value, its localized location
            // (key TubeCap.At.{At}), side and corner values are shown.
            fitLines.Add(new DeskPlateLine(CadTexts["TubeCap.Fit.Clearance"], clearance is null
                ? CadTexts["TubeCap.Fit.ClearanceUnknown"]
                : CadTexts.Format("TubeCap.Fit.ClearanceValue", TcMm3(clearance.Value),
                    CadTexts[$"TubeCap.At.{clearance.At}"], TcMm3(clearance.Side), TcMm3(clearance.Corner)),
                "Design.TubeCap.Fit.Clearance"));
            // Outer fit is reported for caps only, together with the W value.
            if (m.Cap && m.Outer is { } outerFit)
            {
                fitLines.Add(new DeskPlateLine(CadTexts["TubeCap.Fit.Outer"],
                    CadTexts.Format("TubeCap.Fit.OuterValue", outerFit.Text(), TcMm(m.W)),
                    "Design.TubeCap.Fit.Outer"));
            }
            // Plate and void lines appear only for inserts that have both values. PlateBasis "ext"
            // selects the external wording, any other value the fixed wording, and a missing
            // PlateOver shows a dash.
            if (!m.Cap && m.Plate is { } plate && m.Void is { } voidFit)
            {
                fitLines.Add(new DeskPlateLine(CadTexts["TubeCap.Fit.Plate"],
                    CadTexts.Format(m.PlateBasis == "ext" ? "TubeCap.Fit.PlateExt" : "TubeCap.Fit.PlateFix",
                        plate.Text(), m.PlateOver is { } over ? TcMm3(over.Value) : "—"),
                    "Design.TubeCap.Fit.Plate"));
                fitLines.Add(new DeskPlateLine(CadTexts["TubeCap.Fit.Void"],
                    CadTexts.Format("TubeCap.Fit.VoidValue", voidFit.Text(), TcMm(m.W)),
                    "Design.TubeCap.Fit.Void"));
            }
            fitLines.Add(new DeskPlateLine(CadTexts["TubeCap.Fit.Envelope"], TcT3(m.EnvelopeSize),
                "Design.TubeCap.Fit.Envelope"));
            fitBlock.Lines = fitLines;
            // The figure builder also returns its accent through the out parameter, which is
            // stored alongside the figure.
            fitBlock.Figure = TubeCapSectionFigure(m, out var fitAccent);
            fitBlock.FigureAccent = fitAccent;
            fitBlock.FigureCaption = CadTexts["TubeCap.Fit.FigureCaption"];
            // The rule notice comes first, matching the fit basis, and the source notice follows
            // it.
            fitBlock.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts[m.FitBasis == "der" ? "TubeCap.Fit.RuleDerived" : "TubeCap.Fit.RuleFree"],
                    "Design.TubeCap.Fit.Rule"),
                .. srcNotes
            ];
        }
        else
        {
            fitBlock.Notices = srcNotes;
        }
        vm.SetBlock("fit-readout", fitBlock);

        var detailBlock = TcapBlock("detail-readout");
        TcapClear(detailBlock);
        // Unlike the fit readout, this block needs geometry only, not a fit value.
        if (source is { HasGeometry: true } det)
        {
            var m = det;
            var detailLines = new List<DeskPlateLine>();
            // With the lead on, the line shows lead A and R, the lip (a dash when absent) and a
            // fixed 0.8 value; with the lead off, only the off text.
            detailLines.Add(new DeskPlateLine(CadTexts["TubeCap.Detail.Lead"], m.Lead.On
                ? CadTexts.Format("TubeCap.Detail.LeadValue", TcMm(m.Lead.A), TcMm(m.Lead.R),
                    m.Lip is { } lip ? TcMm3(lip.Value) : "—", TcMm(0.8))
                : CadTexts["TubeCap.Detail.LeadOff"], "Design.TubeCap.Detail.Lead"));
            // A cap's edge line shows Er and Tb; a plug's line also includes Ch between them.
            detailLines.Add(new DeskPlateLine(CadTexts["TubeCap.Detail.Edge"], m.Cap
                ? CadTexts.Format("TubeCap.Detail.EdgeCap", TcMm(m.Er), TcMm(m.Tb))
                : CadTexts.Format("TubeCap.Detail.EdgePlug", TcMm(m.Er), TcMm(m.Ch), TcMm(m.Tb)),
                "Design.TubeCap.Detail.Edge"));
            // A join area at or below 1e-6 counts as no join, so floating-point residue does not
            // print a tiny area.
            if (m.Join is { } join)
                detailLines.Add(new DeskPlateLine(CadTexts["TubeCap.Detail.Join"],
                    join.Area <= 1e-6 ? CadTexts["TubeCap.Detail.JoinNone"]
                        : CadTexts.Format("TubeCap.Detail.JoinValue", TcMm3(join.Width), TcArea(join.Area),
                            TcMm(0.3)), "Design.TubeCap.Detail.Join"));
            detailBlock.Lines = detailLines;
            detailBlock.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["TubeCap.Detail.Rule"], "Design.TubeCap.Detail.Rule"), .. srcNotes];
        }
        vm.SetBlock("detail-readout", detailBlock);
    }

    /// <summary>
    /// The tube, seat, path and section blocks always keep their rule notice. The depth block stays
    /// empty, with no notices, unless source has both geometry and a depth result.
    /// </summary>
    void RefreshTubeCapFitBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        TubeCapModel current, bool pending, TubeCapModel? source,
        CadPartSetTemplateInstance? shown)
    {
        var srcNote = TubeCapSourceNotice(current, pending, source, shown, "fit");
        var srcNotes = srcNote is null ? Array.Empty<DeskPlateNotice>() : new[] { srcNote };

        var tubeBlock = TcapBlock("tube-readout");
        TcapClear(tubeBlock);
        // The rule notice is added before the geometry check, so it appears even when source is
        // null.
        var tubeNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["TubeCap.Tube.Rule"], "Design.TubeCap.Tube.Rule")
        };
        if (source is { HasGeometry: true } tubeModel)
        {
            var tube = tubeModel.Tube;
            var tubeLines = new List<DeskPlateLine>
            {
                new(CadTexts["TubeCap.Tube.Source"], TubeCapChoiceName("t.src", tube.Source),
                    "Design.TubeCap.Tube.Source"),
                new(CadTexts["TubeCap.Tube.Out"], tube.Out?.Text() ?? CadTexts["TubeCap.Panel.NotEntered"],
                    "Design.TubeCap.Tube.Out"),
                new(CadTexts["TubeCap.Tube.In"], tube.In?.Text() ?? CadTexts["TubeCap.Panel.NotEntered"],
                    "Design.TubeCap.Tube.In")
            };
            if (tube.Wall is { } wall)
                tubeLines.Add(new DeskPlateLine(CadTexts["TubeCap.Tube.Wall"],
                    CadTexts.Format("TubeCap.Tube.WallValue", TcMm3(wall.Value), CadTexts[$"TubeCap.At.{wall.At}"]),
                    "Design.TubeCap.Tube.Wall"));
            // When the tube is not used, an extra info notice follows the rule notice.
            if (!tube.Use)
                tubeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["TubeCap.Tube.Off"],
                    "Design.TubeCap.Tube.Off"));
            tubeBlock.Lines = tubeLines;
            tubeBlock.Figure = TubeCapCrossFigure(tubeModel, out var tubeAccent);
            tubeBlock.FigureAccent = tubeAccent;
            tubeBlock.FigureCaption = CadTexts["TubeCap.Tube.FigureCaption"];
        }
        // Notices are set outside the geometry branch: the rule notice(s) first, then the source
        // notice.
        tubeBlock.Notices = tubeNotices.Concat(srcNotes).ToArray();
        vm.SetBlock("tube-readout", tubeBlock);

        var depth = source?.Depth;
        var depthBlock = TcapBlock("depth-readout");
        TcapClear(depthBlock);
        // Both a depth result and geometry are required before any depth lines are shown.
        if (depth is not null && source is { HasGeometry: true } depthModel)
        {
            // Reach is reported only when the tube is used. "ok" shows the gap, "short" shows the
            // shortfall, "beyond" and "unsup" use fixed texts, and any other value shows the
            // unknown text.
            var tubeLine = depthModel.Tube.Use
                ? depth.Reach switch
                {
                    "ok" => CadTexts.Format("TubeCap.Depth.ReachOk", TcMm(depth.Gap)),
                    "short" => CadTexts.Format("TubeCap.Depth.ReachShort", TcMm(depth.ShortBy)),
                    "beyond" => CadTexts["TubeCap.Depth.ReachBeyond"],
                    "unsup" => CadTexts["TubeCap.Depth.ReachUnsupported"],
                    _ => CadTexts["TubeCap.Depth.ReachUnknown"]
                }
                : CadTexts["TubeCap.Panel.UncheckedTube"];
            // The second L value subtracts lead A when the lead is on; for example, L = 12 and A =
            // 1.5 give 10.5. With the lead off, both values equal L.
            depthBlock.Lines = new[]
            {
                new DeskPlateLine(CadTexts["TubeCap.Depth.L"],
                    CadTexts.Format("TubeCap.Depth.LValue", TcMm(depth.L),
                        depthModel.Lead.On ? TcMm(depth.L - depthModel.Lead.A) : TcMm(depth.L)),
                    "Design.TubeCap.Depth.L"),
                new DeskPlateLine(CadTexts["TubeCap.Depth.Straight"],
                    depth.Straight is { } straight
                        ? CadTexts.Format("TubeCap.Depth.StraightValue",
                            TcMm(straight), TubeCapChoiceName("t.lsEnd", depth.End))
                        : CadTexts["TubeCap.Panel.NotEntered"], "Design.TubeCap.Depth.Straight"),
                new DeskPlateLine(CadTexts["TubeCap.Depth.Reach"], tubeLine, "Design.TubeCap.Depth.Reach"),
                new DeskPlateLine(CadTexts["TubeCap.Depth.Section"],
                    CadTexts[depth.SectionConfirmed ? "TubeCap.Depth.SectionYes" : "TubeCap.Depth.SectionNo"],
                    "Design.TubeCap.Depth.Section")
            };
            depthBlock.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["TubeCap.Depth.Rule"],
                    "Design.TubeCap.Depth.Rule"),
                .. srcNotes
            ];
        }
        vm.SetBlock("depth-readout", depthBlock);

        var seatBlock = TcapBlock("seat-readout");
        TcapClear(seatBlock);
        var seatNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["TubeCap.Seat.Rule"], "Design.TubeCap.Seat.Rule")
        };
        if (source is { HasGeometry: true } seatModel)
        {
            var seat = seatModel.Seat;
            var seatLines = new List<DeskPlateLine>();
            if (seat.Known)
            {
                // The share is 100 × Area / Annulus rounded to whole numbers; for example, Area 30
                // and Annulus 40 give 75. A zero or negative annulus yields 0 instead of dividing.
                seatLines.Add(new DeskPlateLine(CadTexts["TubeCap.Seat.Area"],
                    CadTexts.Format("TubeCap.Seat.AreaValue", TcArea3(seat.Area), TcArea(seat.Annulus),
                        TubeCapParameterResolver.R(seat.Annulus > 0 ? 100 * seat.Area / seat.Annulus : 0, 0)),
                    "Design.TubeCap.Seat.Area"));
                // A non-finite ring value shows the none text instead of a number.
                seatLines.Add(new DeskPlateLine(CadTexts["TubeCap.Seat.Ring"], double.IsFinite(seat.Ring)
                    ? CadTexts.Format("TubeCap.Seat.RingValue", TcMm3(seat.Ring), TcMm(0.5))
                    : CadTexts["TubeCap.Seat.RingNone"], "Design.TubeCap.Seat.Ring"));
            }
            else
            {
                // An unknown seat lists each reason from Why, converted by TubeCapArgumentText and
                // joined with the localized separator.
                seatLines.Add(new DeskPlateLine(CadTexts["TubeCap.Seat.Area"],
                    CadTexts.Format("TubeCap.Seat.Unknown", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                        seat.Why.Select(TubeCapArgumentText))), "Design.TubeCap.Seat.Area"));
            }
            seatLines.Add(new DeskPlateLine(CadTexts["TubeCap.Seat.End"],
                TubeCapChoiceName("t.end", seatModel.TubeEnd), "Design.TubeCap.Seat.End"));
            seatBlock.Lines = seatLines;
            seatBlock.Figure = TubeCapSeatFigure(seatModel, out var seatAccent);
            seatBlock.FigureAccent = seatAccent;
            seatBlock.FigureCaption = CadTexts["TubeCap.Seat.FigureCaption"];
            // Only issues whose code is in SeatCodes are shown, at most the first two, as danger
            // notices whose ids end with the issue code.
            foreach (var issue in seatModel.Issues.Where(i => TubeCapParameterResolver.SeatCodes.Contains(i.Code)).Take(2))
                seatNotices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                    TubeCapIssueText(issue.Code, issue.Message), "Design.TubeCap.Seat.Issue." + issue.Code));
        }
        seatBlock.Notices = seatNotices.Concat(srcNotes).ToArray();
        vm.SetBlock("seat-readout", seatBlock);

        var pathBlock = TcapBlock("path-readout");
        TcapClear(pathBlock);
        var pathNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["TubeCap.Path.Rule"], "Design.TubeCap.Path.Rule")
        };
        if (source is { HasGeometry: true, Path: { } path })
        {
            var m = source;
            // Series entries are counted by phase: "ok", "maybe" and "hit". These counts feed the
            // samples line along with the sample and break counts.
            var tubeStart = path.Series.Count(s => s.Phase == "ok");
            var mayStart = path.Series.Count(s => s.Phase == "maybe");
            var endCount = path.Series.Count(s => s.Phase == "hit");
            var pathLines = new List<DeskPlateLine>
            {
                new(CadTexts["TubeCap.Path.Order"], CadTexts["TubeCap.Path.OrderValue"], "Design.TubeCap.Path.Order"),
                new(CadTexts["TubeCap.Path.Samples"],
                    CadTexts.Format("TubeCap.Path.SamplesValue", path.SampleCount, path.Breaks.Count,
                        tubeStart, mayStart, endCount),
                    "Design.TubeCap.Path.Samples")
            };
            // Only the first hit and the first maybe are listed, each with its progress rounded to
            // two decimals.
            if (path.Hits.FirstOrDefault() is { } hit)
                pathLines.Add(new DeskPlateLine(CadTexts["TubeCap.Path.Hit"],
                    CadTexts.Format("TubeCap.Path.HitValue", TubeCapParameterResolver.R(hit.Progress, 2),
                        TubeCapArgumentText(hit.Phase), TubeCapArgumentText(hit.Message),
                        TubeCapArgumentText(hit.Part)), "Design.TubeCap.Path.Hit"));
            if (path.Maybes.FirstOrDefault() is { } maybe)
                pathLines.Add(new DeskPlateLine(CadTexts["TubeCap.Path.Maybe"],
                    CadTexts.Format("TubeCap.Path.MaybeValue", TubeCapParameterResolver.R(maybe.Progress, 2),
                        TubeCapArgumentText(maybe.Phase), TubeCapArgumentText(maybe.Message),
                        TubeCapArgumentText(maybe.With)), "Design.TubeCap.Path.Maybe"));
            if (path.Unknown.Count > 0)
                pathLines.Add(new DeskPlateLine(CadTexts["TubeCap.Path.Unknown"],
                    string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], path.Unknown.Select(TubeCapArgumentText)), "Design.TubeCap.Path.Unknown"));
            pathBlock.Lines = pathLines;
            // Each path action becomes a button. Its progress is rounded to an integer with
            // Math.Round's default to-even rule (37.6 gives 38, 36.5 gives 36), and the same value
            // appears in the label and is passed to SetTubeCapProgress. Each lambda captures its
            // own tuple, so every button applies its own value.
            pathBlock.Actions =
            [
                .. TubeCapParameterResolver.PathActions.Select(a => (action: a,
                        progress: (int)Math.Round(TubeCapParameterResolver.ActionProgress(m, a))))
                    .Select(a => new DeskPlateAction(CadTexts.Format("TubeCap.Action.Label",
                            TubeCapActionName(a.action), a.progress),
                        new RelayCommand(() => SetTubeCapProgress(a.progress)),
                        "Design.TubeCap.Action." + a.action))
            ];
            pathBlock.Figure = TubeCapPathFigure(path, out var pathAccent);
            pathBlock.FigureAccent = pathAccent;
            pathBlock.FigureCaption = CadTexts["TubeCap.Path.FigureCaption"];
        }
        pathBlock.Notices = pathNotices.Concat(srcNotes).ToArray();
        vm.SetBlock("path-readout", pathBlock);

        var sectionBlock = TcapBlock("section-readout");
        TcapClear(sectionBlock);
        if (source is { HasGeometry: true } sectionModel)
        {
            var m = sectionModel;
            // One button per section plane. The plane matching _tcapSection gets the "soft" style
            // while the view mode is "section"; every other button is "ghost".
            sectionBlock.Actions =
            [
                .. TubeCapParameterResolver.SectionPlanes(m)
                    .Select(p => new DeskPlateAction(TubeCapSectionName(p),
                        new RelayCommand(() => SetTubeCapSection(p.Id)), "Design.TubeCap.Section." + p.Id,
                        p.Id == _tcapSection && _tcapViewMode == "section" ? "soft" : "ghost"))
            ];
        }
        // The rule and source notices are set even without geometry, so the section block always
        // explains itself.
        sectionBlock.Notices = [new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["TubeCap.Section.Rule"], "Design.TubeCap.Section.Rule"), .. srcNotes];
        vm.SetBlock("section-readout", sectionBlock);
    }
}
