/*
 * Builds the text readouts of the plant-clip settings panel: style note, main dimensions, body,
 * closure and slots. The template parameter values and the resolved source model feed these
 * readouts. Each readout is packed by PclReadout and stored on the settings view model under a
 * fixed key through SetBlock. One optional source notice from PlantClipSourceNotice is added after
 * the readout's own rule notice on the main, body and slot readouts, and on the closure readout
 * except for style S03.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

        private void RefreshPlantClipShapeBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, PlantClipModel? current, bool pending, PlantClipModel? source, CadPartSetTemplateInstance shown)
        {
            // The style read from the parameters picks the rule text of the style note, body and
            // slot readouts, and whether the closure readout applies; the body lines below follow
            // the source shape's own style instead.
            string style = PlantClipParameterResolver.E(values, "style");
            // A style not listed in PlantClipTemplateDefinition.Styles falls back to the S01 rule
            // text, so the lookup key always names a known style.
            var styleText = PclReadout("style-note", Array.Empty<DeskPlateLine>(),
                [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Panel.StyleRule." + (PlantClipTemplateDefinition.Styles.Contains(style) ? style : "S01")], "Design.PlantClip.Note.style"),
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Panel.RealRule"], "Design.PlantClip.Note.real")]);
            vm.SetBlock("style-note", styleText);
            var notice = PlantClipSourceNotice(current, pending, source, shown, "shape");
            // With no source notice this is empty, so spreading it into the notice lists below
            // adds nothing.
            var notices = notice == null ? Array.Empty<DeskPlateNotice>() : new[] { notice };
            var mainLines = new List<DeskPlateLine>();
            string mode = PlantClipParameterResolver.Mode(values);
            var dims = PlantClipParameterResolver.EffectiveDims(values);
            mainLines.Add(new DeskPlateLine(CadTexts["PlantClip.Main.Mode"], CadTexts["PlantClip.Main.ModeValue." + mode], "Design.PlantClip.Main.Mode"));
            // In direct mode, each gap is half the difference between a derived diameter and the
            // entered one. For example, Dc 20 with r.Ds 16 gives (20 - 16) / 2 = 2.
            if (mode == "direct")
            {
                // The r diameter counts only if r.use is a true boolean and SourceOk accepts the r
                // source; otherwise the gap shows the unknown text.
                var rv = values["r.use"] as TemplateBooleanValue;
                double? rDs = rv is { Value: true } && PlantClipParameterResolver.SourceOk(values, "r") ? PlantClipParameterResolver.N(values, "r.Ds") : null;
                var kv = values["k.use"] as TemplateBooleanValue;
                double? kDr = kv is { Value: true } && PlantClipParameterResolver.SourceOk(values, "k") ? PlantClipParameterResolver.N(values, "k.Dr") : null;
                mainLines.Add(new DeskPlateLine(CadTexts["PlantClip.Main.Gs"], rDs is { } d1 && dims.Dc is { } dc1 ? CadTexts.Format("PlantClip.Main.GsValue", PcMm4((dc1 - d1) / 2)) : CadTexts["PlantClip.Main.GsUnknown"], "Design.PlantClip.Main.Gs"));
                mainLines.Add(new DeskPlateLine(CadTexts["PlantClip.Main.Gp"], kDr is { } d2 && dims.Dp is { } dp1 ? CadTexts.Format("PlantClip.Main.GpValue", PcMm4((dp1 - d2) / 2)) : CadTexts["PlantClip.Main.GpUnknown"], "Design.PlantClip.Main.Gp"));
            }
            else
            {
                // The same joined list of reasons from dims.Why explains both Dc and Dp when
                // either of them could not be derived.
                string badd = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dims.Why.Select(PlantClipArgumentText));
                mainLines.Add(new DeskPlateLine(CadTexts["PlantClip.Main.Dc"], dims.Dc is { } dc ? CadTexts.Format("PlantClip.Main.DcValue." + mode, PcMm4(dc)) : CadTexts.Format("PlantClip.Main.NotDerived", badd), "Design.PlantClip.Main.Dc"));
                mainLines.Add(new DeskPlateLine(CadTexts["PlantClip.Main.Dp"], dims.Dp is { } dp ? CadTexts.Format("PlantClip.Main.DpValue", PcMm4(dp)) : CadTexts.Format("PlantClip.Main.NotDerived", badd), "Design.PlantClip.Main.Dp"));
            }
            // Envelope, member and budget lines appear only for a drawable source model.
            if (source is { Drawable: true } sm)
            {
                // A model with a closure is labelled as an assembly and a model without one as a
                // whole part; the size shown is the same envelope in both cases.
                mainLines.Add(new DeskPlateLine(CadTexts[sm.HasClosure ? "PlantClip.Main.Assembly" : "PlantClip.Main.Whole"], PcT3(sm.EnvelopeSize), "Design.PlantClip.Main.Envelope"));
                // Roles whose Member lookup returns null are skipped, so the member list names
                // only members that exist.
                mainLines.Add(new DeskPlateLine(CadTexts["PlantClip.Main.Members"], string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"], sm.Members.Where(r => sm.Member(r) != null).Select(r => CadTexts.Format("PlantClip.Main.MemberSize", PlantClipRoleName(r, sm.Style), PcT3(sm.Member(r)!.Size)))), "Design.PlantClip.Main.Members"));
                // An InBudget of null counts as out of budget, just like false. The budget values
                // are joined with "×".
                mainLines.Add(new DeskPlateLine(CadTexts["PlantClip.Main.Budget"], CadTexts.Format(sm.InBudget == true ? "PlantClip.Main.BudgetIn" : "PlantClip.Main.BudgetOut", string.Join("×", sm.Budget.Select(b => PlantClipParameterResolver.R(b)))), "Design.PlantClip.Main.Budget"));
            }
            vm.SetBlock("main-readout", PclReadout("main-readout", mainLines, [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Main.Rule"], "Design.PlantClip.Main.Rule"), .. notices]));
            var body = new List<DeskPlateLine>();
            // The body lines depend on the shape's style: S01 and S02 have their own cases, and
            // every other style uses seat lines.
            var shape = source?.Shape;
            if (shape != null)
                switch (shape.Style)
                {
                    case "S01":
                        body.Add(new DeskPlateLine(CadTexts["PlantClip.Body.PadX"], CadTexts.Format("PlantClip.Body.PadXValue", PcMm4(shape.Xe)), "Design.PlantClip.Body.PadX"));
                        if (shape.Ro is { } ro)
                            body.Add(new DeskPlateLine(CadTexts["PlantClip.Body.EarOut"], PcMm3(shape.Xe - ro), "Design.PlantClip.Body.EarOut"));
                        break;
                    case "S02":
                        body.Add(new DeskPlateLine(CadTexts["PlantClip.Body.Lig"], CadTexts.Format("PlantClip.Body.LigValue", PcMm4(shape.Lig)), "Design.PlantClip.Body.Lig"));
                        if (shape.Rpo is { } rpo)
                            body.Add(new DeskPlateLine(CadTexts["PlantClip.Body.Rpo"], PcMm3(rpo), "Design.PlantClip.Body.Rpo"));
                        break;
                    default:
                        // Seat length is XR minus XL, and the floor pair is Hs minus Rc and Hs
                        // minus Rp. For example, XR 30 and XL 12 give 18.
                        body.Add(new DeskPlateLine(CadTexts["PlantClip.Body.SeatLength"], PcMm3(shape.XR - shape.XL), "Design.PlantClip.Body.SeatLength"));
                        body.Add(new DeskPlateLine(CadTexts["PlantClip.Body.SeatFloor"], CadTexts.Format("PlantClip.Body.SeatFloorValue", PcMm3(shape.Hs - shape.Rc), PcMm3(shape.Hs - shape.Rp)), "Design.PlantClip.Body.SeatFloor"));
                        break;
                }
            // The body rule key is built from the parameter style.
            vm.SetBlock("body-readout", PclReadout("body-readout", body, [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Body.Rule." + style], "Design.PlantClip.Body.Rule"), .. notices]));
            var close = new List<DeskPlateLine>();
            var closeNotices = new List<DeskPlateNotice>();
            // S03 gets only the not-applicable notice: no closure lines, no closure rule and no
            // source notice.
            if (style == "S03")
                closeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Close.NotApplicable"], "Design.PlantClip.Close.NotApplicable"));
            else
            {
                if (source is { HasClosure: true } cm)
                {
                    close.Add(new DeskPlateLine(CadTexts["PlantClip.Close.Label"], PlantClipCloseText(cm), "Design.PlantClip.Close.Value"));
                    // Stops are listed only when the closure has at least one. Each stop is named
                    // by a key built from the model's style and the stop id.
                    if (cm.Closure?.Stops is { Count: > 0 })
                        close.Add(new DeskPlateLine(CadTexts["PlantClip.Close.Stops"], string.Join(CadTexts["PlantClip.Arg.ClauseSeparator"], cm.Closure!.Stops.Select(s => CadTexts.Format("PlantClip.Close.StopValue", CadTexts["PlantClip.Stop." + cm.Style + "." + s.Stop.Id], PcArea(s.Area)))), "Design.PlantClip.Close.Stops"));
                    close.Add(new DeskPlateLine(CadTexts["PlantClip.Close.Hold"], CadTexts["PlantClip.Close.HoldValue"], "Design.PlantClip.Close.Hold"));
                    // The rib line is shown only when K is above SplitCollarAxisRotationTolerance.
                    if (cm.Shape is { K: > SplitCollarAxisRotationTolerance } splitClosureShape)
                        close.Add(new DeskPlateLine(CadTexts["PlantClip.Close.Rib"], CadTexts.Format("PlantClip.Close.RibValue", PcMm3(splitClosureShape.K)), "Design.PlantClip.Close.Rib"));
                }
                closeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Close.Rule"], "Design.PlantClip.Close.Rule"));
                closeNotices.AddRange(notices);
            }
            vm.SetBlock("close-readout", PclReadout("close-readout", close, closeNotices));
            var slotLines = new List<DeskPlateLine>();
            // The slot readout is created empty first so the figure fields can be set on it; its
            // lines and notices are assigned after the shape has been read.
            var slot = PclReadout("slot-readout", Array.Empty<DeskPlateLine>(), Array.Empty<DeskPlateNotice>());
            var slotShape = source?.Shape;
            if (slotShape != null)
            {
                slotLines.Add(new DeskPlateLine(CadTexts["PlantClip.Slot.Band"], CadTexts.Format("PlantClip.Slot.BandValue", PcMm3(slotShape.ZA), PcMm3(slotShape.ZB)), "Design.PlantClip.Slot.Band"));
                if (slotShape.Style == "S02")
                {
                    // The window width is the span of WindowRect, Item2 minus Item1. It is shown
                    // only when Window is set and a rectangle exists.
                    slotLines.Add(new DeskPlateLine(CadTexts["PlantClip.Slot.Window"], slotShape.Window && slotShape.WindowRect is { } wr ? CadTexts.Format("PlantClip.Slot.WindowOn", PcMm3(wr.Item2 - wr.Item1), PcMm(slotShape.W)) : CadTexts["PlantClip.Slot.WindowOff"], "Design.PlantClip.Slot.Window"));
                }
                // A missing slot height H is shown as 0.
                foreach (var s in slotShape.Slots)
                    slotLines.Add(new DeskPlateLine(CadTexts.Format("PlantClip.Slot.Name", s.Id), CadTexts.Format("PlantClip.Slot.Value", PcMm4(s.X), PcMm(slotShape.H.GetValueOrDefault()), PcMm(slotShape.W)), "Design.PlantClip.Slot." + s.Id));
                // Webs of kind lig or floor are left out of this list.
                foreach (var w in slotShape.Webs.Where(w => w.Kind is not ("lig" or "floor")))
                {
                    // A web of 1e-7 or less counts as zero. One below Res by more than 1e-7 counts
                    // as low, so with Res 0.8 a web of 0.5 is low and 0.8 is ok. Without Res a web
                    // is never low.
                    string verdict = w.Value <= 1e-7 ? "PlantClip.Slot.WebZero" : slotShape.Res is { } res && w.Value < res - 1e-7 ? "PlantClip.Slot.WebLow" : "PlantClip.Slot.WebOk";
                    slotLines.Add(new DeskPlateLine(CadTexts.Format("PlantClip.Slot.Web", UiTexts[PlantClipArgKey("web." + w.Id)]), CadTexts.Format(verdict, PcMm4(w.Value), PcMm(slotShape.Res.GetValueOrDefault())), "Design.PlantClip.Slot.Web." + w.Id));
                }
                // source cannot be null here, because slotShape was read from it. The cross figure
                // is drawn only when a body member exists.
                if (source!.Member("body") != null)
                {
                    slot.Figure = PlantClipCrossFigure(source, "band", out var figureAccent);
                    slot.FigureAccent = figureAccent;
                    slot.FigureCaption = CadTexts["PlantClip.Slot.FigureCaption"];
                }
            }
            slot.Lines = slotLines;
            // Only S02 has its own slot rule; every other style, S03 included, shows the S01 rule.
            slot.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Slot.Rule." + (style == "S02" ? "S02" : "S01")], "Design.PlantClip.Slot.Rule"), .. notices];
            vm.SetBlock("slot-readout", slot);
        }
}
