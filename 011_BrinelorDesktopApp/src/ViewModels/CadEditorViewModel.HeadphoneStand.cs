/*
 * Builds the headphone-stand panel blocks of the CAD editor from the current parameter values and
 * from rebuilt stand models, and hands each block to the settings view model under a string key.
 * The style code, read through the parameter resolver, decides which blocks are filled and which
 * are removed by passing null to SetBlock. Readouts and figures come from the source model. The
 * current model and the pending flag drive the install-direction block and the "evaluating" and
 * "unavailable" notes. Every filled block gets its lines, notices, caption and figure fields
 * assigned explicitly before SetBlock, so a block never carries values from an earlier refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel
    {
        /// <summary>
        /// Replaces the "style-note" block with the rule text for the resolved style, keyed by
        /// appending the style code to the localization key.
        /// </summary>
        private void RefreshHeadphoneStandStyleBlocks(TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values, HeadphoneStandModel? source)
        {
            var style = HeadphoneStandParameterResolver.E(values, "style");
            var selected = HphNote("style-note", PpNoticeKind.Info,
                CadTexts["HeadphoneStand.Panel.StyleRule." + style]);
            // For S01 a desk-default notice is concatenated after the existing notices rather than
            // replacing them, so the style rule stays first in the list.
            if (style == "S01")
                selected.Notices = selected.Notices.Concat(new[] { new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format("HeadphoneStand.Panel.DeskDefault",
                        HeadphoneStandParameterResolver.R(90d, 2)),
                    "Design.HeadphoneStand.Note.desk") }).ToArray();
            // The block is always set here, whatever the style, because the style note applies to
            // every style code.
            vm.SetBlock("style-note", selected);
        }

        /// <summary>
        /// Fills or removes four mount blocks by style: "stab-readout" for S01, "pad-install" and
        /// "clamp-figure" for S02, and "wall-figure" for S03. Any style that does not own a block
        /// gets null for it, so switching style drops stale blocks.
        /// </summary>
        private void RefreshHeadphoneStandMountBlocks(TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values, HeadphoneStandModel? current,
            bool pending, HeadphoneStandModel? source)
        {
            // The S01 stability proof. The margin is signed, so the block never
            // fabricates a verdict while the result is unknown.
            var style = HeadphoneStandParameterResolver.E(values, "style");
            if (style == "S01")
            {
                // The stability block has no figure. All of its content is text lines plus a
                // single rule notice.
                var balance = HphBlock("stab-readout");
                var balanceLines = new List<DeskPlateLine>();
                // The stability line appears only when the source model carries a stability
                // result. Known picks between a margin readout and the unknown text, and Inside
                // picks the "Margin" or "Outside" wording for the same signed margin value.
                var stability = source?.Stability;
                if (stability is not null)
                    balanceLines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Stab.Title"],
                        stability.Known ? CadTexts.Format(stability.Inside ? "HeadphoneStand.Stab.Margin" : "HeadphoneStand.Stab.Outside",
                            HphMm(stability.Margin)) : CadTexts["HeadphoneStand.Stab.Unknown"], "Design.HeadphoneStand.Stab.Margin"));
                // The foot-basis line is added only for a non-null basis, and its text is keyed by
                // that basis value.
                if (source?.FootBasis is {} basis)
                    balanceLines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Stab.Basis"],
                        CadTexts["HeadphoneStand.Stab.Basis." + basis], "Design.HeadphoneStand.Stab.Basis"));
                // The segment is named from the printed part's own parameters (hp, H),
                // and it is meaningful only for the S01 print that owns it.
                if (source is not null && source.Style == "S01")
                {
                    // The height line pairs the model's Hp and H values in one formatted string.
                    var m = source;
                    balanceLines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Stab.Height"],
                        CadTexts.Format("HeadphoneStand.Stab.HeightValue", HphMm(m.Hp), HphMm(m.H)), "Design.HeadphoneStand.Stab.Height"));
                }
                // The figure, accent and captions are cleared explicitly because this block never
                // draws a figure.
                balance.Lines = balanceLines;
                balance.Caption = "";
                balance.Figure = null;
                balance.FigureAccent = null;
                balance.FigureCaption = "";
                balance.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Stab.Rule"], "Design.HeadphoneStand.Stab.Rule") };
                vm.SetBlock("stab-readout", balance);
            }
            else
            {
                // Non-S01 styles have no stability proof, so the block is removed.
                vm.SetBlock("stab-readout", null);
            }

            // The install block reads the current model, not the source model, and is filled only
            // when the style is S02, an install result exists, and no evaluation is pending.
            if (style == "S02" && current?.Install is {} install && !pending)
            {
                var pad = HphBlock("pad-install");
                var lines = new List<DeskPlateLine>();
                // Adds one line per candidate direction, named from the UI text for the direction
                // id.
                foreach (var d in install.Directions)
                {
                    var name = UiTexts["HeadphoneStand.Arg.dir." + d.Id];
                    // A direction with a first hit is reported as blocked, with that hit's
                    // progress, the moving and obstructing items, and the penetration depth. A
                    // direction without a hit shows the OK text.
                    var verdict = d.First is { } hit
                        ? CadTexts.Format("HeadphoneStand.Install.Blocked", HphNumber(hit.Progress, 0),
                            HeadphoneStandArgumentText(hit.Mover), HeadphoneStandArgumentText(hit.Obstacle), HphMm(hit.Penetration))
                        : CadTexts["HeadphoneStand.Install.Ok"];
                    // The direction equal to the chosen install direction gets the current mark
                    // appended to its name.
                    lines.Add(new DeskPlateLine(name + (d.Id == install.Direction ? CadTexts["HeadphoneStand.Install.CurrentMark"] : ""),
                        verdict, "Design.HeadphoneStand.Install.Dir." + d.Id));
                }
                // The summary line uses the auto wording when Want is "auto" and the fixed wording
                // otherwise, naming the chosen direction either way.
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Install.Current"],
                    CadTexts.Format(install.Want == "auto" ? "HeadphoneStand.Install.CurrentAuto" : "HeadphoneStand.Install.CurrentFixed", UiTexts["HeadphoneStand.Arg.dir." + install.Direction]),
                    "Design.HeadphoneStand.Install.Current"));
                pad.Lines = lines;
                // Step texts come from the resolver for the current model.
                var steps = HeadphoneStandParameterResolver.InstallStepTexts(current);
                // Step notices are numbered from one, with invariant-culture numbers so keys stay
                // stable in any locale. For example, the third step uses "install.step3" and
                // "Design.HeadphoneStand.Install.Step.3". The install rule notice is appended
                // after all steps.
                pad.Notices = steps.Select((s, i) => new DeskPlateNotice(PpNoticeKind.Info,
                    HeadphoneStandIssueText("install.step" + (i + 1), s), "Design.HeadphoneStand.Install.Step." + (i + 1).ToString(CultureInfo.InvariantCulture))).Concat(
                    new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Install.Rule"], "Design.HeadphoneStand.Install.Rule") }).ToArray();
                pad.Caption = "";
                pad.Figure = null;
                pad.FigureAccent = null;
                pad.FigureCaption = "";
                vm.SetBlock("pad-install", pad);
            }
            else if (style == "S02")
            {
                // An S02 stand without a usable install result shows a single note: the evaluating
                // text while pending, otherwise the unavailable text.
                vm.SetBlock("pad-install", HphNote("pad-install", PpNoticeKind.Info,
                    CadTexts[pending ? "HeadphoneStand.Panel.Evaluating" : "HeadphoneStand.Install.Unavailable"]));
            }
            else
            {
                // Styles other than S02 have no install block.
                vm.SetBlock("pad-install", null);
            }

            // The clamp block is built from the source model's clamp data and only for S02.
            if (style == "S02" && source?.Clamp is {} clamp)
            {
                var cl = HphBlock("clamp-figure");
                // Five lines report the clamp's geometry values, the stroke needed versus
                // available with its reserve, the desk thickness range as a pair, the nut values,
                // and the required depth.
                cl.Lines = new[] {
                    new DeskPlateLine(CadTexts["HeadphoneStand.Clamp.G"],
                        CadTexts.Format("HeadphoneStand.Clamp.GValue", HphMm(clamp.G), HphMm(clamp.T), HphMm(clamp.PU), HphMm(clamp.PL), HphMm(clamp.TP), HphMm(clamp.Q)),
                        "Design.HeadphoneStand.Clamp.G"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Clamp.Stroke"],
                        CadTexts.Format("HeadphoneStand.Clamp.StrokeValue", HphMm(clamp.PNeed), HphMm(clamp.PMax), HphMm(clamp.Reserve)),
                        "Design.HeadphoneStand.Clamp.Stroke"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Clamp.Range"],
                        CadTexts.Format("HeadphoneStand.Clamp.RangeValue", HphMm(clamp.DeskRange.Item1), HphMm(clamp.DeskRange.Item2)),
                        "Design.HeadphoneStand.Clamp.Range"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Clamp.Nut"],
                        CadTexts.Format("HeadphoneStand.Clamp.NutValue", HphMm(clamp.S), HphMm(clamp.ENut), HphMm(clamp.F)),
                        "Design.HeadphoneStand.Clamp.Nut"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Clamp.Depth"],
                        CadTexts.Format("HeadphoneStand.Clamp.DepthValue", HphMm(clamp.NeedDepth)), "Design.HeadphoneStand.Clamp.Depth") };
                // The figure builder also returns an accent through an out parameter, which is
                // stored alongside the figure.
                cl.Figure = HeadphoneStandClampFigure(source, out var clampAccent);
                cl.FigureAccent = clampAccent;
                cl.FigureCaption = CadTexts["HeadphoneStand.Clamp.FigureCaption"];
                cl.Caption = "";
                cl.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Clamp.Rule"], "Design.HeadphoneStand.Clamp.Rule") };
                vm.SetBlock("clamp-figure", cl);
            }
            else
            {
                // Without S02 or clamp data, the clamp block is removed.
                vm.SetBlock("clamp-figure", null);
            }

            // The wall-hole engagement proof. The gap is signed, so the block never
            // fabricates a verdict while the result is unknown.
            if (style == "S03" && source?.Wall is {} wall)
            {
                // The wall block is filled only for S03 when the source model has wall data.
                var hole = HphBlock("wall-figure");
                // The head line shows diameter and bearing only when the head is known, and a
                // missing bearing is shown as zero. A negative gap selects the overlap wording and
                // shows its magnitude, so a gap of -0.4 reads as an overlap of 0.4. The tool line
                // reads clear only when no tool path has a blocker, which includes an empty path
                // list, and it shows the tool diameter as twice the radius. The edge line shows
                // the smallest hole margin, or zero when there are no margins.
                hole.Lines = new[] {
                    new DeskPlateLine(CadTexts["HeadphoneStand.Wall.Holes"],
                        CadTexts.Format("HeadphoneStand.Wall.HolesValue", HphMm(wall.Z1), HphMm(wall.Z2), HphMm(wall.Spacing), HphMm(wall.Dh)), "Design.HeadphoneStand.Wall.Holes"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Wall.Head"],
                        wall.HeadKnown ? CadTexts.Format("HeadphoneStand.Wall.HeadValue", HphMm(wall.Dk), HphMm(wall.HeadBearing ?? 0)) : CadTexts["HeadphoneStand.Wall.HeadUnknown"], "Design.HeadphoneStand.Wall.Head"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Wall.Gap"],
                        wall.HeadGap is {} gap
                            ? CadTexts.Format(gap < 0 ? "HeadphoneStand.Wall.GapOverlap" : "HeadphoneStand.Wall.GapValue", HphMm(Math.Abs(gap))) : CadTexts["HeadphoneStand.Wall.GapUnknown"], "Design.HeadphoneStand.Wall.Gap"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Wall.Tool"],
                        CadTexts.Format(wall.ToolPaths.All(t => t.Blocker is null) ? "HeadphoneStand.Wall.ToolClear" : "HeadphoneStand.Wall.ToolBlocked", HphMm(2 * wall.ToolRadius)), "Design.HeadphoneStand.Wall.Tool"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Wall.Edge"],
                        CadTexts.Format(wall.HeadKnown ? "HeadphoneStand.Wall.EdgeValue" : "HeadphoneStand.Wall.EdgeMaterial", HphMm(wall.HoleMargins.DefaultIfEmpty(0).Min())), "Design.HeadphoneStand.Wall.Edge"),
                    new DeskPlateLine(CadTexts["HeadphoneStand.Wall.Arm"],
                        CadTexts.Format("HeadphoneStand.Wall.ArmValue", HphMm(wall.Dw), HphMm(wall.ArmLength)), "Design.HeadphoneStand.Wall.Arm") };
                // As with the clamp, the wall figure comes with an accent returned through an out
                // parameter.
                hole.Figure = HeadphoneStandWallFigure(source, out var holeAccent);
                hole.FigureAccent = holeAccent;
                // The full caption is used only when both the head and its height are known.
                // Otherwise the unknown-caption text explains the partial figure.
                hole.FigureCaption = CadTexts[wall.HeadKnown && wall.HeadHeightKnown ? "HeadphoneStand.Wall.FigureCaption" : "HeadphoneStand.Wall.FigureCaptionUnknown"];
                hole.Caption = "";
                hole.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Wall.Rule"], "Design.HeadphoneStand.Wall.Rule") };
                vm.SetBlock("wall-figure", hole);
            }
            else
            {
                // Other styles, or S03 without wall data, remove the wall block.
                vm.SetBlock("wall-figure", null);
            }
        }

        /// <summary>
        /// Sets five head-related blocks: posture note, band figure, space figure, arc figure and
        /// lip readout. Unlike the mount blocks, none of these is ever removed. Missing data turns
        /// into notices or empty content instead.
        /// </summary>
        private void RefreshHeadphoneStandHeadBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
            HeadphoneStandModel? current, bool pending, HeadphoneStandModel? source, CadPartSetTemplateInstance shown)
        {
            // The posture note is keyed by the resolved posture value, just as the style note is
            // keyed by the style.
            var note = HphNote("posture-note", PpNoticeKind.Info,
                CadTexts["HeadphoneStand.Panel.PostureRule." + HeadphoneStandParameterResolver.E(values, "posture")]);
            vm.SetBlock("posture-note", note);

            // The source notice is computed once and appended last to the band, space and arc
            // notices. The arc block includes it only when saddle data exists.
            var sourceNotice = HeadphoneStandSourceNotice(current, pending, source, shown, "head");

            // HPH.8 — the block the band rests in, and why no gap line exists without it.
            var band = HphBlock("band-figure");
            // The three Known flags gate lines and figure inputs below. The sd.w value is read
            // unconditionally, because it is used whenever hb.b is known.
            var lines = new List<DeskPlateLine>();
            var bandNotices = new List<DeskPlateNotice>();
            var known = HeadphoneStandParameterResolver.Known(values, "hb.b");
            var topKnown = HeadphoneStandParameterResolver.Known(values, "hb.t");
            var archKnown = HeadphoneStandParameterResolver.Known(values, "hb.R");
            var pgw = HeadphoneStandParameterResolver.N(values, "sd.w");
            if (known)
            {
                // The total gap is sd.w minus hb.b, and half of it is shown per side. For example,
                // 40 and 36 give a total of 4 and 2 per side.
                var b = HeadphoneStandParameterResolver.N(values, "hb.b");
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Band.Gap"],
                    CadTexts.Format("HeadphoneStand.Band.GapValue", HphMm(pgw - b), HphMm((pgw - b) / 2)), "Design.HeadphoneStand.Band.Gap"));
            }
            else
            {
                // When hb.b is unknown, no gap line is shown and a notice explains why.
                bandNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Band.Unknown"], "Design.HeadphoneStand.Band.Unknown"));
            }
            // HPH.10 — the lip the mount actually holds and the band's reference.
            // Only from a shown rebuild.
            if (source is not null && source.HasGeometry)
            {
                // The lip and reference lines and the band figure need a source model with
                // geometry. Without one, the figure fields are cleared.
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Band.Lip"],
                    CadTexts.Format("HeadphoneStand.Band.LipValue", HphMm(source.EffectiveLip)), "Design.HeadphoneStand.Band.Lip"));
                // The reference reads "rest" when the model has a rest result and "top" otherwise.
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Band.Reference"],
                    CadTexts[source.Rest is not null ? "HeadphoneStand.Band.ReferenceRest" : "HeadphoneStand.Band.ReferenceTop"], "Design.HeadphoneStand.Band.Reference"));
                // The band dimensions are passed to the figure only when both hb.b and hb.t are
                // known. Otherwise null is passed instead of a partial pair.
                band.Figure = HeadphoneStandBandFigure(source, known && topKnown ? (HeadphoneStandParameterResolver.N(values, "hb.b"), HeadphoneStandParameterResolver.N(values, "hb.t")) : null, out var bandAccent);
                band.FigureAccent = bandAccent;
                band.FigureCaption = CadTexts["HeadphoneStand.Band.FigureCaption"];
            }
            else
            {
                band.Figure = null;
                band.FigureAccent = null;
                band.FigureCaption = "";
            }
            // The arch warning needs both a known hb.R and a source model that flags the arch as
            // bad. It shows hb.R against the saddle's Xmax.
            if (archKnown && source is not null && source.BandArchBad)
            {
                bandNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts.Format("HeadphoneStand.Band.Arch", HphMm(HeadphoneStandParameterResolver.N(values, "hb.R")), HphMm(source.Saddle.Xmax)), "Design.HeadphoneStand.Band.Arch"));
            }
            // The source notice goes after the band's own notices.
            if (sourceNotice is not null) bandNotices.Add(sourceNotice);
            band.Lines = lines;
            band.Notices = bandNotices;
            band.Caption = "";
            vm.SetBlock("band-figure", band);

            // The space block starts with fresh lists assigned to the same variables, rather than
            // clearing the lists already given to the band block.
            var space = HphBlock("space-figure");
            lines = new List<DeskPlateLine>();
            bandNotices = new List<DeskPlateNotice>();
            if (source is not null && source.HasGeometry)
            {
                var spaceModel = source;
                // A headphone state of "none" means there is no figure or readout lines, only the
                // unknown notice followed by the rule.
                if (spaceModel.HeadphoneState != "none")
                {
                    // The low-clearance line combines the lowest height, what lies under it, the
                    // clearance against the required value, and the basis it was judged on.
                    if (spaceModel.LowClearance is { } low)
                    {
                        lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Space.Low"],
                            CadTexts.Format("HeadphoneStand.Space.LowValue", HphMm(low.ZLow), CadTexts["HeadphoneStand.Space.Under." + low.Under], HphMm(low.Clearance), HphMm(low.Required), CadTexts["HeadphoneStand.Space.Basis." + low.Basis]), "Design.HeadphoneStand.Space.Low"));
                    }
                    if (spaceModel.Clearances.Count > 0)
                    {
                        // The first clearance entry is reported as the worst one, and the count
                        // check keeps an empty list from being indexed.
                        var worst = spaceModel.Clearances[0];
                        lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Space.Clearance"],
                            CadTexts.Format("HeadphoneStand.Space.ClearanceValue", HeadphoneStandArgumentText(worst.Part), HeadphoneStandArgumentText(worst.Obstacle), HphMm(worst.Separation)), "Design.HeadphoneStand.Space.Clearance"));
                    }
                    // The shift line appears only for a positive maximum shift.
                    if (spaceModel.ShiftMax > 0)
                    {
                        lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Space.Shift"],
                            CadTexts.Format("HeadphoneStand.Space.ShiftValue", HphMm(spaceModel.ShiftMax)), "Design.HeadphoneStand.Space.Shift"));
                    }
                    space.Figure = HeadphoneStandSpaceFigure(spaceModel, out var spaceAccent);
                    space.FigureAccent = spaceAccent;
                    // S01 figures are captioned as a front view, and every other style as a side
                    // view.
                    space.FigureCaption = CadTexts[spaceModel.Style == "S01"
                        ? "HeadphoneStand.Space.FigureFront" : "HeadphoneStand.Space.FigureSide"];
                }
                else
                {
                    space.Figure = null;
                    space.FigureAccent = null;
                    space.FigureCaption = "";
                    bandNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Space.Unknown"], "Design.HeadphoneStand.Space.Unknown"));
                }
                // The rule notice is added whether or not a figure was drawn, as long as geometry
                // exists.
                bandNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Space.Rule"], "Design.HeadphoneStand.Space.Rule"));
            }
            else
            {
                space.Figure = null;
                space.FigureAccent = null;
                space.FigureCaption = "";
                // Without geometry, the space block carries only the unknown and rule notices,
                // plus the source notice below.
                bandNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Space.Unknown"], "Design.HeadphoneStand.Space.Unknown"));
                bandNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Space.Rule"], "Design.HeadphoneStand.Space.Rule"));
            }
            if (sourceNotice is not null) bandNotices.Add(sourceNotice);
            space.Lines = lines;
            space.Notices = bandNotices;
            space.Caption = "";
            vm.SetBlock("space-figure", space);

            // HPH.9 — the saddle's own proof, reported from the rebuild the values
            // resolved into, with the when-unknown and when-failed notices applied.
            var arc = HphBlock("arc-figure");
            // The arc block depends only on saddle data from the source model, not on the
            // HasGeometry flag.
            var saddle = source?.Saddle;
            if (saddle is not null)
            {
                lines = new List<DeskPlateLine>();
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Arc.Chord"],
                    CadTexts.Format("HeadphoneStand.Arc.ChordValue", HphMm(saddle.Chord), HphMm(saddle.ArcLength)), "Design.HeadphoneStand.Arc.Chord"));
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Arc.Sag"],
                    saddle.Form == "convex"
                        ? CadTexts.Format("HeadphoneStand.Arc.SagValue", HphMm(saddle.Sagitta), HphMm(saddle.Radius)) : CadTexts["HeadphoneStand.Arc.Flat"], "Design.HeadphoneStand.Arc.Sag"));
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Arc.Thickness"],
                    CadTexts.Format("HeadphoneStand.Arc.ThicknessValue", HphMm(saddle.Thickness), HphMm(saddle.Round)), "Design.HeadphoneStand.Arc.Thickness"));
                // Contact text has a priority order. The bad-arch wording, which shows hb.R
                // against Xmax, comes first. Next comes the rest location and length. The unknown
                // text is used last. The source model is non-null here because the saddle was read
                // through it.
                var contact = source!.BandArchBad ? CadTexts.Format("HeadphoneStand.Arc.ContactArch", HphMm(HeadphoneStandParameterResolver.N(values, "hb.R")), HphMm(saddle.Xmax))
                    : source.Rest is { } rest ? CadTexts.Format("HeadphoneStand.Arc.ContactValue", CadTexts["HeadphoneStand.Arc.Where." + rest.Where], HphMm(rest.Length))
                    : CadTexts["HeadphoneStand.Arc.ContactUnknown"];
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Arc.Contact"], contact, "Design.HeadphoneStand.Arc.Contact"));
                if (known)
                {
                    // The nominal span is the smaller of hb.b and sd.w, so hb.b 36 with sd.w 40
                    // gives 36. It is shown next to the saddle chord.
                    var contactSpan = Math.Min(HeadphoneStandParameterResolver.N(values, "hb.b"), pgw);
                    lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Arc.Nominal"],
                        CadTexts.Format("HeadphoneStand.Arc.NominalValue", HphMm(saddle.Chord), HphMm(contactSpan)), "Design.HeadphoneStand.Arc.Nominal"));
                }
                arc.Lines = lines;
                // The arc figure receives hb.R only when it is known and the arch is not flagged
                // bad. Otherwise it gets null.
                arc.Figure = HeadphoneStandArcFigure(source, (archKnown && !source.BandArchBad) ? HeadphoneStandParameterResolver.N(values, "hb.R") : null, out var arcAccent);
                arc.FigureAccent = arcAccent;
                arc.FigureCaption = CadTexts["HeadphoneStand.Arc.FigureCaption"];
                // The rule notice comes first, followed by the source notice when there is one.
                arc.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Arc.Rule"], "Design.HeadphoneStand.Arc.Rule") }
                    .Concat(sourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice }).ToArray();
            }
            else
            {
                // Without saddle data, HphClear resets the block, and a single notice shows the
                // evaluating text while pending, otherwise the unavailable text.
                HphClear(arc);
                arc.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts[pending ? "HeadphoneStand.Panel.Evaluating" : "HeadphoneStand.Panel.Unavailable"], "Design.HeadphoneStand.Arc.Unavailable") };
            }
            arc.Caption = "";
            vm.SetBlock("arc-figure", arc);

            // The lip readout is always set. Without geometry it keeps an empty line list and only
            // the rule notice.
            var lip = HphBlock("lip-readout");
            lines = new List<DeskPlateLine>();
            if (source is not null && source.HasGeometry)
            {
                var m = source;
                lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Band.Lip"],
                    CadTexts.Format("HeadphoneStand.Band.LipValue", HphMm(m.EffectiveLip)), "Design.HeadphoneStand.Lip.Effective"));
                // This gap line uses the model's own band clearance, while the band block computes
                // its gap from the hb.b and sd.w parameters. The two lines can therefore differ.
                if (m.BandClearance is {} cl)
                    lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Band.Gap"],
                        CadTexts.Format("HeadphoneStand.Band.GapValue", HphMm(cl), HphMm(cl / 2)), "Design.HeadphoneStand.Lip.Gap"));
                // Which direction the band is pulled out of the opening:
                // S01 straight up, otherwise up and outward.
                if (m.PickPath is {} path)
                    lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Lip.Path"],
                        m.Style == "S01" ? CadTexts.Format("HeadphoneStand.Lip.PathUp", HphMm(path.Lift))
                            : CadTexts.Format("HeadphoneStand.Lip.PathOut", HphMm(path.Lift), HphMm(-path.Out)), "Design.HeadphoneStand.Lip.Path"));
                else
                    lines.Add(new DeskPlateLine(CadTexts["HeadphoneStand.Lip.Path"],
                        CadTexts["HeadphoneStand.Lip.PathUnknown"], "Design.HeadphoneStand.Lip.Path"));
            }
            // The lip block never draws a figure, so the figure fields and caption are cleared on
            // every refresh.
            lip.Lines = lines;
            lip.Caption = "";
            lip.Figure = null;
            lip.FigureAccent = null;
            lip.FigureCaption = "";
            lip.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Lip.Rule"], "Design.HeadphoneStand.Lip.Rule") };
            vm.SetBlock("lip-readout", lip);
        }
    }
}
