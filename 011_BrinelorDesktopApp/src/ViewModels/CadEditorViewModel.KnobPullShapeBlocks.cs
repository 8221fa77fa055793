/*
 * Rebuilds the shape notes and measurement readouts of the knob/pull settings panel from the
 * current parameter values and the source model. The style-note block is always replaced. Then
 * either a head readout (knob styles other than S03) or a pull readout (S03 pulls) is filled, and
 * the other block is cleared with null, so at most one readout is ever set. Each readout reuses a
 * block from KplBlock, clears it first, builds localized lines with lengths formatted by KpMm,
 * adds a front-view figure and appends the optional source notice.
 */
using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;

using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private void RefreshKnobPullShapeBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel current, bool pending, KnobPullModel source, CadPartSetTemplateInstance shown)
    {
        // The style comes from the raw parameter values, not from the model, so the block choice
        // follows what the user has picked even while the model is out of step.
        string s = KnobPullParameterResolver.E(values, "style");

        DeskPlateBlockViewModel rule = this.KplBlock("style-note");
        KplClear(rule);
        // Any style other than S02 or S03, including a missing one, maps to the S01 rule text.
        rule.Notices = [
            new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["KnobPull.Panel.StyleRule." + (s == "S02" ? "S02" : s == "S03" ? "S03" : "S01")], "Design.KnobPull.Note.style"),
            new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["KnobPull.Panel.RealRule"], "Design.KnobPull.Note.real")];
        vm.SetBlock("style-note", rule);

        // A null notice becomes an empty array, so the spreads into both readouts' notice lists
        // work unchanged.
        DeskPlateNotice? notice = this.KnobPullSourceNotice(current, pending, source, shown, "shape");
        DeskPlateNotice[] notices = notice is null ? System.Array.Empty<DeskPlateNotice>() : [notice];

        // Both the chosen style and the source model must agree on a knob with geometry. If the
        // values say S01 but the source is still a pull, the head block is cleared instead of
        // showing stale numbers.
        if (s != "S03" && source is { HasGeometry: true } && source.Knob)
        {
            KnobPullGrip hg = source.Grip;
            if (hg is not null)
            {
                KnobPullModel km = source;
                DeskPlateBlockViewModel readout = this.KplBlock("head-readout");
                KplClear(readout);
                List<DeskPlateLine> lines = new();
                // The first value is the sum and the next two are its parts, so Hb 10 and Th 4
                // give 14, 10 and 4.
                lines.Add(new(this.CadTexts["KnobPull.Head.Reach"], this.CadTexts.Format("KnobPull.Head.ReachValue", KpMm(km.Hb + km.Th), KpMm(km.Hb), KpMm(km.Th)), "Design.KnobPull.Head.Reach"));
                // Only S02 reports a second margin at the tip.
                lines.Add(new(this.CadTexts["KnobPull.Head.Margin"], km.Style == "S02"
                    ? this.CadTexts.Format("KnobPull.Head.MarginPetal", KpMm(hg.Margin), KpMm(hg.MarginTip))
                    : this.CadTexts.Format("KnobPull.Head.MarginValue", KpMm(hg.Margin)), "Design.KnobPull.Head.Margin"));
                lines.Add(new(this.CadTexts["KnobPull.Head.Back"], this.CadTexts.Format("KnobPull.Head.BackValue", KpMm(hg.BackClearance), KpMm(hg.BackAtFillet), KpMm(hg.Surround)), "Design.KnobPull.Head.Back"));
                if (km.Style == "S02")
                {
                    lines.Add(new(this.CadTexts["KnobPull.Head.Span"], this.CadTexts.Format("KnobPull.Head.SpanValue", KpMm(hg.SpanX), KpMm(hg.SpanZ), KpMm(km.Dm), KpMm(km.Dv)), "Design.KnobPull.Head.Span"));
                    lines.Add(new(this.CadTexts["KnobPull.Head.Petal"], this.CadTexts.Format("KnobPull.Head.PetalValue", KpInt(km.N), KpMm(hg.ValleyDepth), KpMm(hg.Chord)), "Design.KnobPull.Head.Petal"));
                    // Curvature is an optional tuple. Item3 picks the concave wording, and Item2
                    // is shown as its absolute value, so its sign is carried only by the text key.
                    if (km.Curvature is var cv && cv.HasValue)
                    {
                        lines.Add(new(this.CadTexts["KnobPull.Head.Curvature"], this.CadTexts.Format(cv.Value.Item3 ? "KnobPull.Head.CurvatureConcave" : "KnobPull.Head.CurvatureValue", KpMm(cv.Value.Item1), KpMm(Math.Abs(cv.Value.Item2))), "Design.KnobPull.Head.Curvature"));
                    }
                }
                readout.Lines = lines;
                // One call yields both the figure and its accent geometry, keeping the two drawn
                // from the same model.
                readout.Figure = KnobPullFrontFigure(km, out Avalonia.Media.Geometry headFigureAccent);
                readout.FigureAccent = headFigureAccent;
                readout.FigureCaption = this.CadTexts["KnobPull.Head.FigureCaption"];
                // The fixed rule notice always comes first, followed by the source notice if there
                // is one.
                readout.Notices = [new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["KnobPull.Head.Rule"], "Design.KnobPull.Head.Rule"), .. notices];
                vm.SetBlock("head-readout", readout);
            }
            else
            {
                vm.SetBlock("head-readout", null);
            }
        }
        else
        {
            vm.SetBlock("head-readout", null);
        }

        // This mirrors the head condition: the S03 style must meet a non-knob source with
        // geometry.
        if (s == "S03" && source is { HasGeometry: true } && !source.Knob)
        {
            KnobPullGrip hp = source.Grip;
            if (hp is not null)
            {
                KnobPullModel km = source;
                DeskPlateBlockViewModel readout = this.KplBlock("pull-readout");
                KplClear(readout);
                string srcName = KnobPullChoiceName("b.src", km.BoardSource);
                List<DeskPlateLine> lines = new();
                // With the match basis, the pitch text also names the board source chosen under
                // b.src.
                lines.Add(new(this.CadTexts["KnobPull.Pull.Pitch"], km.HoleBasis == "match"
                    ? this.CadTexts.Format("KnobPull.Pull.PitchMatch", KpMm(km.P), srcName)
                    : this.CadTexts.Format("KnobPull.Pull.PitchFree", KpMm(km.P)), "Design.KnobPull.Pull.Pitch"));
                lines.Add(new(this.CadTexts["KnobPull.Pull.Length"], this.CadTexts.Format("KnobPull.Pull.LengthValue", KpMm(km.Length), KpMm(km.P), KpMm(km.Fx)), "Design.KnobPull.Pull.Length"));
                lines.Add(new(this.CadTexts["KnobPull.Pull.Opening"], this.CadTexts.Format("KnobPull.Pull.OpeningValue", KpMm(hp.Opening), KpMm(hp.Straight)), "Design.KnobPull.Pull.Opening"));
                lines.Add(new(this.CadTexts["KnobPull.Pull.Under"], this.CadTexts.Format("KnobPull.Pull.UnderValue", KpMm(hp.Under), KpMm(hp.UnderAtFillet)), "Design.KnobPull.Pull.Under"));
                // Only positions with an EdgeOut value get a line, labelled by the side text for
                // pos.Id and paired with a fixed 2 mm value.
                foreach (KnobPullPosition pos in km.Positions)
                {
                    if (pos.EdgeOut is double eo)
                    {
                        lines.Add(new(this.CadTexts.Format("KnobPull.Pull.Edge", this.CadTexts["KnobPull.Side." + pos.Id]), this.CadTexts.Format("KnobPull.Pull.EdgeValue", KpMm(eo), KpMm(2d)), "Design.KnobPull.Pull.Edge." + pos.Id));
                    }
                }
                readout.Lines = lines;
                readout.Figure = KnobPullFrontFigure(km, out Avalonia.Media.Geometry pullFigureAccent);
                readout.FigureAccent = pullFigureAccent;
                readout.FigureCaption = this.CadTexts["KnobPull.Pull.FigureCaption"];
                List<DeskPlateNotice> pullNotices = new();
                // The match hint is shown only for the match hole basis, ahead of the general pull
                // rule.
                if (km.HoleBasis == "match")
                {
                    pullNotices.Add(new(PpNoticeKind.Info, this.CadTexts["KnobPull.Pull.MatchHint"], "Design.KnobPull.Pull.MatchHint"));
                }
                pullNotices.Add(new(PpNoticeKind.Info, this.CadTexts["KnobPull.Pull.Rule"], "Design.KnobPull.Pull.Rule"));
                // Pull-specific notices come before the shared source notice.
                readout.Notices = [.. pullNotices, .. notices];
                vm.SetBlock("pull-readout", readout);
            }
            else
            {
                vm.SetBlock("pull-readout", null);
            }
        }
        else
        {
            vm.SetBlock("pull-readout", null);
        }
    }
}
