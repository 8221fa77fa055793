/*
 * Builds the toothbrush-rack side-panel blocks for a settings view model from the template's
 * parameter values and a source rack model. RefreshToothbrushRackBrushBlocks always sets four
 * blocks: the style note, the position chips, the measure readout and the size readout.
 * RefreshToothbrushRackHoleBlocks sets the hole, plan, cells and section blocks, or sets all four
 * to null. Both methods read the held position in _tbrPosition, take readout numbers from source
 * rather than current, and append the notice from ToothbrushRackSourceNotice to most readout
 * blocks. The current, pending and shown arguments only feed that notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TemplateParameterValue = TorviNia.Core.Templates.TemplateParameterValue;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each block is taken by name from TbrBlock and passed to TbrClear before its fields are
    /// filled. It is then handed to vm.SetBlock under the same name, so the block name and the
    /// SetBlock key must stay in step. None of the four blocks is ever set to null here, even when
    /// source is null.
    /// </summary>
    private void RefreshToothbrushRackBrushBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ToothbrushRackModel? current,
        bool pending,
        ToothbrushRackModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // Style and form come from the parameter values, not from the model, so the notes follow
        // what the user has set.
        var style = ToothbrushRackParameterResolver.E(values, "style");
        var form = ToothbrushRackParameterResolver.Form(values);
        var style_note = TbrBlock("style-note");
        TbrClear(style_note);
        var styleNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts[$"ToothbrushRack.Panel.StyleRule.{style}"], "Design.ToothbrushRack.Note.style")
        };
        // The form rule is added only for style S03, between the style rule and the measure rule.
        // Any other style gets two notices.
        if (style == "S03")
            styleNotices.Add(new(PpNoticeKind.Info, CadTexts[$"ToothbrushRack.Panel.FormRule.{form}"], "Design.ToothbrushRack.Note.form"));
        // Always appended, whatever the style.
        styleNotices.Add(new(PpNoticeKind.Info, CadTexts["ToothbrushRack.Panel.MeasureRule"], "Design.ToothbrushRack.Note.measure"));
        style_note.Notices = styleNotices;
        vm.SetBlock("style-note", style_note);

        // The active ids drive both the chips and the swap index below, so both share one order.
        var ids = ToothbrushRackParameterResolver.ActiveIds(values);
        var positions = TbrBlock("positions");
        TbrClear(positions);
        // Each chip reads its label from PositionLabel when the id is a fixed slot id, and from R
        // of N otherwise. Its automation id ends in the id itself or in "custom". The lambda
        // captures p, so each chip selects its own position, and only the chip equal to
        // _tbrPosition is marked.
        positions.Chips = [.. ids.Select(p => new DeskPlateChip(
            TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.SlotIds.Contains(p) ? TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(values, p) : TorviNia.Core.Templates.ToothbrushRackParameterResolver.R(TorviNia.Core.Templates.ToothbrushRackParameterResolver.N(values, p), 1),
            "", "Design.ToothbrushRack.Position." + (TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.SlotIds.Contains(p) ? p : "custom"),
            new RelayCommand(() => SelectToothbrushRackPosition(p)),
            p == _tbrPosition))];
        // IndexOf gives -1 when the held position is not active. With ids A, B, C, holding B gives
        // 1 and a swap command. Holding A gives 0 and holding a missing id gives -1; both give a
        // null command, and the SwapFirst text goes with the action instead.
        var index = ids.ToList().IndexOf(_tbrPosition);
        positions.Actions = [new DeskPlateAction(
            CadTexts["ToothbrushRack.Panel.SwapPrevious"], index > 0 ? new RelayCommand(SwapToothbrushRackPosition) : null, "Design.ToothbrushRack.Position.Swap",
            "ghost", CadTexts["ToothbrushRack.Panel.SwapFirst"])];
        // When per is "same" the notice shows the count of active ids, for example 3 for A, B, C.
        // Otherwise it names the held position's label.
        positions.Notices =
        [
            new(PpNoticeKind.Info,
                TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(values, "per") == "same"
                    ? CadTexts.Format("ToothbrushRack.Panel.PerSame", ids.Count)
                    : CadTexts.Format("ToothbrushRack.Panel.PerEach", TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(values, _tbrPosition)), "Design.ToothbrushRack.Position.Rule")
        ];
        vm.SetBlock("positions", positions);

        // The measure readout reads the source model only, also while a candidate is pending.
        var mSched = ToothbrushRackSourceNotice(current, pending, source, shown, "brush");
        // A null notice from ToothbrushRackSourceNotice becomes an empty array, so the spreads
        // below add nothing.
        var mModelNotice = mSched is null ? Array.Empty<DeskPlateNotice>() : [mSched];
        var measure = TbrBlock("measure-readout");
        TbrClear(measure);
        var measureNotices = new List<DeskPlateNotice>();
        // Measure lines are set only when the source has geometry, non-null Levels and a slot for
        // the held position. Otherwise Lines is left as TbrClear leaves it, but the notices are
        // still set.
        if (source is not null && source.HasGeometry && source.Levels is { } lv && source.Slots.TryGetValue(_tbrPosition, out var slot))
        {
            var label = source.LabelOf(_tbrPosition);
            // Any Use value other than exactly true adds the off notice ahead of the rule notice.
            if (slot.Use is not true)
                measureNotices.Add(new(PpNoticeKind.Info, CadTexts.Format("ToothbrushRack.Measure.Off", label), "Design.ToothbrushRack.Measure.Off"));
            // The need line puts an empty string in the last format slot when Covered is true, and
            // the not-covered text otherwise.
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["ToothbrushRack.Measure.Need"], CadTexts.Format("ToothbrushRack.Measure.NeedValue", label, TbrMm(lv.MustPass), TbrMm(slot.Need.Diameter), slot.Need.Covered is true ? "" : CadTexts["ToothbrushRack.Measure.NotCovered"]), "Design.ToothbrushRack.Measure.Need")
            };
            // The pass line appears only when the model has a pass entry for the position. A
            // non-finite hole or margin, such as NaN, prints as a dash.
            if (source.Pass.TryGetValue(_tbrPosition, out var pass))
                lines.Add(new(CadTexts["ToothbrushRack.Measure.Pass"], CadTexts.Format("ToothbrushRack.Measure.PassValue", CadTexts[$"ToothbrushRack.Measure.PassState.{pass.State}"], double.IsFinite(pass.Hole) ? TbrMm(pass.Hole) : "—", double.IsFinite(pass.Margin) ? TbrMm(pass.Margin) : "—"), "Design.ToothbrushRack.Measure.Pass"));
            lines.Add(new(CadTexts["ToothbrushRack.Measure.Low"], CadTexts.Format("ToothbrushRack.Measure.LowValue", TbrMm(slot.RingHeight), double.IsFinite(slot.DLow) ? TbrMm(slot.DLow) : "—", TbrMm(slot.Dt)), "Design.ToothbrushRack.Measure.Low"));
            // The guide line is only for the "holes" form of the source model, which may differ
            // from the parameter form while a candidate is pending.
            if (source.Form == "holes")
                lines.Add(new(CadTexts["ToothbrushRack.Measure.Guide"], CadTexts.Format("ToothbrushRack.Measure.GuideValue", TbrMm(lv.Band0), TbrMm(lv.Band1), double.IsFinite(slot.Guide.Diameter) ? TbrMm(slot.Guide.Diameter) : "—"), "Design.ToothbrushRack.Measure.Guide"));
            // A lean entry with a non-finite lean value is dropped entirely rather than shown with
            // a dash.
            if (source.Lean.TryGetValue(_tbrPosition, out var lean) && double.IsFinite(lean.Lean))
                lines.Add(new(CadTexts["ToothbrushRack.Measure.Lean"], CadTexts.Format("ToothbrushRack.Measure.LeanValue", TorviNia.Core.Templates.ToothbrushRackParameterResolver.R(lean.Lean, 1), TbrMm(lean.Span)), "Design.ToothbrushRack.Measure.Lean"));
            // A head whose state is "unknown" shows fixed text instead of its Z range against the
            // model top.
            if (source.Heads.TryGetValue(_tbrPosition, out var head))
                lines.Add(new(CadTexts["ToothbrushRack.Measure.Head"], head.State == "unknown" ? CadTexts["ToothbrushRack.Measure.HeadUnknown"] : CadTexts.Format("ToothbrushRack.Measure.HeadValue", TbrMm(head.Z0), TbrMm(head.Z1), TbrMm(source.TopZ)), "Design.ToothbrushRack.Measure.Head"));
            measure.Lines = lines;
        }
        // The notice order is: the off notice if any, then the measure rule, then the source
        // notice.
        measureNotices.Add(new(PpNoticeKind.Info, CadTexts["ToothbrushRack.Measure.Rule"], "Design.ToothbrushRack.Measure.Rule"));
        measure.Notices = [.. measureNotices, .. mModelNotice];
        vm.SetBlock("measure-readout", measure);

        // Size readout: the source model's outer size, derived layout, envelope and brush top.
        var size = TbrBlock("size-readout");
        TbrClear(size);
        // Unlike the measure block, this needs only geometry, not Levels or a slot for the held
        // position.
        if (source is not null && source.HasGeometry)
        {
            var m = source;
            var sizeLines = new List<DeskPlateLine>
            {
                new(CadTexts["ToothbrushRack.Size.Body"], CadTexts.Format("ToothbrushRack.Size.BodyValue", TbrMm(m.W), TbrMm(m.D), TbrMm(m.H), TbrMm(m.R)), "Design.ToothbrushRack.Size.Body")
            };
            // Derived layout: laid out by pitch shows the outer W/D, otherwise the pitch
            // the columns split into.
            if (m.Form == "holes" && m.Layout is { } lay)
                sizeLines.Add(new(CadTexts["ToothbrushRack.Size.Derived"], ToothbrushRackParameterResolver.E(values, "layBy") == "pitch"
                        ? CadTexts.Format("ToothbrushRack.Size.DerivedOuter", TbrMm(m.W), TbrMm(m.D))
                        : CadTexts.Format("ToothbrushRack.Size.DerivedPitch", double.IsFinite(lay.Pitch) ? TbrMm(lay.Pitch) : "—", double.IsFinite(lay.RowPitch) ? TbrMm(lay.RowPitch) : "—"), "Design.ToothbrushRack.Size.Derived"));
            // Two selects the assembly wording, and the tray height prints as a dash when there is
            // no tray.
            sizeLines.Add(new(CadTexts["ToothbrushRack.Size.Envelope"], CadTexts.Format(m.Two ? "ToothbrushRack.Size.EnvelopeAssembly" : "ToothbrushRack.Size.EnvelopeValue", TbrT3(m.EnvelopeSize), m.Tray is { } trayS ? TbrMm(trayS.HT) : "—"), "Design.ToothbrushRack.Size.Envelope"));
            // Only two-part models list one line per member, each keyed by its role.
            if (m.Two)
                foreach (var (role, sz) in m.MemberSizes)
                    sizeLines.Add(new(CadTexts.Format("ToothbrushRack.Summary.Member", ToothbrushRackRoleName(role)), TbrT3(sz), $"Design.ToothbrushRack.Size.Member.{role}"));
            // The brush-top line is added only when BrushTop has a value.
            if (m.BrushTop is { } brushTop)
                sizeLines.Add(new(CadTexts["ToothbrushRack.Size.BrushTop"], CadTexts.Format("ToothbrushRack.Size.BrushTopValue", TbrMm(brushTop)), "Design.ToothbrushRack.Size.BrushTop"));
            size.Lines = sizeLines;
        }
        // The size rule notice comes first and is set even when the source has no geometry.
        size.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.Size.Rule"], "Design.ToothbrushRack.Size.Rule"), .. mModelNotice];
        vm.SetBlock("size-readout", size);
    }

    /// <summary>Hole, plan, cells and section readouts for the held position, all from
    /// the source model; the four blocks are cleared when the source has no geometry
    /// or no slot for that position.</summary>
    private void RefreshToothbrushRackHoleBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ToothbrushRackModel? current,
        bool pending,
        ToothbrushRackModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The form here comes from the parameter values, while the lines below branch on
        // source.Form. The cells block needs both the parameter form to be "cells" and a source
        // layout.
        var form = ToothbrushRackParameterResolver.Form(values);
        var sched = ToothbrushRackSourceNotice(current, pending, source, shown, "holes");
        var modelNotice = sched is null ? Array.Empty<DeskPlateNotice>() : [sched];
        // Every block below needs this geometry and slot check. When it fails, the code falls
        // through to the four null settings at the end.
        if (source is not null && source.HasGeometry && source.Slots.TryGetValue(_tbrPosition, out var slot))
        {
            var label = source.LabelOf(_tbrPosition);
            var hole = TbrBlock("hole-readout");
            TbrClear(hole);
            // The manual flag picks both the mode text and the manual-or-derive rule notice.
            var manual = slot.Manual;
            hole.Lines =
            [
                new(CadTexts["ToothbrushRack.Hole.Mode"], CadTexts.Format("ToothbrushRack.Hole.ModeValue", label, ToothbrushRackChoiceName(ToothbrushRackParameterResolver.BrushKey(values, _tbrPosition, "hm"), manual ? "manual" : "derive")), "Design.ToothbrushRack.Hole.Mode"),
                // Cells have no hole diameter pair, so their size line is a fixed text.
                source.Form == "holes"
                    ? new(CadTexts["ToothbrushRack.Hole.Size"], CadTexts.Format("ToothbrushRack.Hole.SizeValue", TbrMm(slot.D), TbrMm(slot.Dtop), TbrMm(slot.Delta)), "Design.ToothbrushRack.Hole.Size")
                    : new(CadTexts["ToothbrushRack.Hole.Size"], CadTexts["ToothbrushRack.Hole.SizeCells"], "Design.ToothbrushRack.Hole.Size"),
                new(CadTexts["ToothbrushRack.Hole.Ring"], CadTexts.Format("ToothbrushRack.Hole.RingValue", TbrMm(slot.Dt), TbrMm(slot.RingHeight), TbrMm(source.RingWall)), "Design.ToothbrushRack.Hole.Ring"),
                .. ToothbrushRackOrientText(source, slot) is { } oText
                    ? [new DeskPlateLine(CadTexts["ToothbrushRack.Hole.Orient"], oText, "Design.ToothbrushRack.Hole.Orient")]
                    : Array.Empty<DeskPlateLine>(),
            ];
            // This rule notice and the source notice follow the same order as in the other blocks.
            hole.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts[manual ? "ToothbrushRack.Hole.RuleManual" : "ToothbrushRack.Hole.RuleDerive"], "Design.ToothbrushRack.Hole.Rule"), .. modelNotice];
            vm.SetBlock("hole-readout", hole);

            var figure = TbrBlock("plan-figure");
            TbrClear(figure);
            var figureLines = new List<DeskPlateLine>();
            // Without a layout the figure block keeps empty lines, but its figure, caption and
            // notices are still set.
            if (source.Layout is { } layout)
            {
                figureLines.Add(new(CadTexts["ToothbrushRack.Plan.Layout"], CadTexts.Format("ToothbrushRack.Plan.LayoutValue", layout.Points.Count, layout.Columns, layout.Rows), "Design.ToothbrushRack.Plan.Layout"));
                if (source.Form == "holes")
                {
                    figureLines.Add(new(CadTexts["ToothbrushRack.Plan.Pitch"], CadTexts.Format("ToothbrushRack.Plan.PitchValue", double.IsFinite(layout.Pitch) ? TbrMm(layout.Pitch) : "—", double.IsFinite(layout.RowPitch) ? TbrMm(layout.RowPitch) : "—", TbrMm(layout.MarginX), TbrMm(layout.MarginY)), "Design.ToothbrushRack.Plan.Pitch"));
                    if (source.Webs.Count > 0)
                    {
                        // MinBy on Item4 picks the web with the smallest gap. Its two ends become
                        // labels through LabelOf.
                        var (wlo, whi, _, wgap, _) = source.Webs.MinBy(w => w.Item4);
                        // A gap of 1.9995 or more uses the normal text, and anything smaller uses
                        // the thin text; for example, 1.999 is thin. The 2.0 passed alongside is
                        // printed as the comparison value.
                        figureLines.Add(new(CadTexts["ToothbrushRack.Plan.Web"], CadTexts.Format(wgap >= 1.9995 ? "ToothbrushRack.Plan.WebValue" : "ToothbrushRack.Plan.WebThin", source.LabelOf(wlo), source.LabelOf(whi), TbrMm(wgap), TbrMm(2.0)), "Design.ToothbrushRack.Plan.Web"));
                    }
                }
            }
            figure.Lines = figureLines;
            // ToothbrushRackPlanFigure returns the figure and gives its accent through figAccent.
            figure.Figure = ToothbrushRackPlanFigure(source, _tbrPosition, out var figAccent);
            figure.FigureAccent = figAccent;
            figure.FigureCaption = CadTexts[source.Form == "holes" ? "ToothbrushRack.Plan.FigureCaption" : "ToothbrushRack.Plan.FigureCaptionCells"];
            figure.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.Plan.Rule"], "Design.ToothbrushRack.Plan.Rule"), .. modelNotice];
            vm.SetBlock("plan-figure", figure);

            // Cells-only block — omitted (set to null) on every other form,
            // never shown with nothing in it.
            if (form == "cells" && source.Layout is { } cellsLayout)
            {
                var cellsB = TbrBlock("cells-readout");
                TbrClear(cellsB);
                // PointOf can return null. In that case, or when ToothbrushRackCellFit returns
                // null, the current line shows the unknown text.
                var cp = source.PointOf(_tbrPosition);
                cellsB.Lines =
                [
                    new(CadTexts["ToothbrushRack.Cells.Widths"], string.Join(CadTexts["Template.Host.ListSeparator"], cellsLayout.Points.Select(q => $"{source.LabelOf(q.Id)} {TbrMm(q.CellWidth)}")), "Design.ToothbrushRack.Cells.Widths"),
                    new(CadTexts["ToothbrushRack.Cells.Depth"], CadTexts.Format("ToothbrushRack.Cells.DepthValue", TbrMm(cellsLayout.NetDepth), TbrMm(cellsLayout.Divider), double.IsFinite(source.LipTop) ? TbrMm(source.LipTop) : "—"), "Design.ToothbrushRack.Cells.Depth"),
                    new(CadTexts["ToothbrushRack.Cells.Current"], cp is not null && ToothbrushRackCellFit(source, slot, cp) is { } critTuple
                        ? critTuple.Item1 ? CadTexts.Format("ToothbrushRack.Cells.CurrentOriented", label, TbrMm(cp.CellWidth), critTuple.Item2, TbrMm(critTuple.Item6), TbrMm(critTuple.Item7)) : CadTexts.Format("ToothbrushRack.Cells.CurrentValue", label, TbrMm(cp.CellWidth), TbrMm(critTuple.Item8))
                        : CadTexts["ToothbrushRack.Cells.CurrentUnknown"], "Design.ToothbrushRack.Cells.Current")
                ];
                cellsB.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.Cells.Rule"], "Design.ToothbrushRack.Cells.Rule"), .. modelNotice];
                vm.SetBlock("cells-readout", cellsB);
            }
            else
                vm.SetBlock("cells-readout", null);

            // The section, generated from the source's own payload.
            var section = TbrBlock("rest-figure");
            TbrClear(section);
            // Only the first opening of kind "tail" at the held position is used.
            var outlet = source.Openings.FirstOrDefault(o => o.Kind == "tail" && o.Position == _tbrPosition);
            section.Lines =
            [
                new DeskPlateLine(CadTexts["ToothbrushRack.Rest.Seat"], CadTexts.Format("ToothbrushRack.Rest.SeatValue", TbrMm(source.ZRest), TbrMm(slot.TailContact), TbrMm(source.Bar)), "Design.ToothbrushRack.Rest.Seat"),
                new DeskPlateLine(CadTexts["ToothbrushRack.Rest.Outlet"], outlet is null || !double.IsFinite(slot.OutletInscribed) ? CadTexts["ToothbrushRack.Rest.OutletNone"] : CadTexts.Format("ToothbrushRack.Rest.OutletValue", TbrMm(slot.OutletInscribed), TbrMm(2.0)), "Design.ToothbrushRack.Rest.Outlet"),
                new DeskPlateLine(CadTexts["ToothbrushRack.Rest.Slots"], CadTexts.Format("ToothbrushRack.Rest.SlotsValue", source.DrainSlots.Count(d => !d.Skipped), source.DrainSlots.Count(d => d.Skipped)), "Design.ToothbrushRack.Rest.Slots"),
            ];
            section.Figure = ToothbrushRackSectionFigure(source, _tbrPosition, out var secAccent, false);
            section.FigureAccent = secAccent;
            section.FigureCaption = CadTexts.Format("ToothbrushRack.Rest.FigureCaption", label);
            section.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ToothbrushRack.Rest.Rule"], "Design.ToothbrushRack.Rest.Rule"), .. modelNotice];
            vm.SetBlock("rest-figure", section);
            // This return keeps the four null settings below from overwriting the blocks just set.
            return;
        }
        // Reached when source is null, has no geometry, or has no slot for the held position. All
        // four blocks are set to null together.
        vm.SetBlock("hole-readout", null);
        vm.SetBlock("plan-figure", null);
        vm.SetBlock("cells-readout", null);
        vm.SetBlock("rest-figure", null);
    }
}
