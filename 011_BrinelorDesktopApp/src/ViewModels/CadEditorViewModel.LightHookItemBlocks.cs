/*
 * Builds the five read-out blocks of the hanging-hook panel from the parameter values and the
 * resolved model, then hands each one to the settings view model by its key. Every block is
 * fetched, cleared, filled and stored again on each call. The notice that describes the source
 * model's state is built once and appended to four of the blocks; only the style note goes without
 * it. Geometry lines appear only when the source model reports geometry, so an unresolved model
 * leaves the rule notices alone.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the five hanging-hook read-out blocks from the resolved model in source; each block
    /// is cleared and then stored again, even when there is no geometry, so a stale read-out never
    /// outlives a failed or pending resolve.
    /// </summary>
    // One numeric parameter as a millimetre reading.
    private static string LhkParam(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        LhkMm(LightHookParameterResolver.N(values, id));

    /// <summary>
    /// Takes current, pending and source only to build the shared source notice; every geometry
    /// line reads from source, and shown is used to attach printed measurements.
    /// </summary>
    private void RefreshLightHookItemBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        LightHookModel? current, bool pending, LightHookModel? source, CadPartSetTemplateInstance? shown)
    {
        var style = LightHookParameterResolver.E(values, "style");
        var styleBlock = LhkBlock("style-note");
        LhkClear(styleBlock);
        styleBlock.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts[style switch
            {
                "S02" => "LightHook.Panel.StyleRule.S02",
                "S03" => "LightHook.Panel.StyleRule.S03",
                _ => "LightHook.Panel.StyleRule.S01"
            }], "Design.LightHook.Note.style"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Panel.LightRule"], "Design.LightHook.Note.light")
        ];
        // The style note does not depend on geometry, so it is stored before any check on source.
        vm.SetBlock("style-note", styleBlock);

        var sourceNotice = LightHookSourceNotice(current, pending, source, shown, "item");
        // An absent notice becomes an empty array, so the spreads below add nothing rather than a
        // null entry.
        DeskPlateNotice[] sourceNotices = sourceNotice is null ? [] : [sourceNotice];

        var itemBlock = LhkBlock("item-readout");
        LhkClear(itemBlock);
        var itemNotices = new List<DeskPlateNotice> { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Item.Rule"], "Design.LightHook.Item.Rule") };
        if (source is { HasGeometry: true })
        {
            if (!source.ItemUse)
            {
                itemNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Item.Off"], "Design.LightHook.Item.Off"));
            }
            else if (source.Item is { } item)
            {
                var itemLines = new List<DeskPlateLine>
                {
                    new DeskPlateLine(CadTexts["LightHook.Item.Need"], item.Kind switch
                    {
                        "ring" when source.Ring is { } needRing => CadTexts.Format("LightHook.Item.NeedRing", LhkMm(needRing.Dr), LhkMm(needRing.Di), LhkMm(2d * needRing.Ro)),
                        "strap" => CadTexts.Format("LightHook.Item.NeedStrap", LhkMm(item.Shape.W), LhkMm3(item.Shape.T)),
                        _ => CadTexts.Format("LightHook.Item.NeedCord", LhkMm(item.Need))
                    }, "Design.LightHook.Item.Need")
                };
                // Ring items get section, plate and hang lines; other items get pass lines only
                // when a pass was resolved.
                if (item.Kind == "ring" && source.Ring is { } ring)
                {
                    // The section passes only when DC is strictly below Di, and the gap is shown
                    // as a magnitude: DC = 4, Di = 5 gives the OK text with 1 mm.
                    itemLines.Add(new DeskPlateLine(CadTexts["LightHook.Item.Section"], CadTexts.Format(ring.DC < ring.Di ? "LightHook.Item.SectionOk" : "LightHook.Item.SectionBad", LhkMm(ring.DC), LhkMm(ring.Di), LhkMm(System.Math.Abs(ring.Di - ring.DC))), "Design.LightHook.Item.Section"));
                    // A non-finite plate value (NaN or infinity) leaves out the plate line rather
                    // than printing it; a negative plate picks the "In" wording with its absolute
                    // value.
                    if (double.IsFinite(ring.Plate))
                        itemLines.Add(new DeskPlateLine(CadTexts["LightHook.Item.RingPlate"], CadTexts.Format(ring.Plate >= 0d ? "LightHook.Item.RingPlateValue" : "LightHook.Item.RingPlateIn", LhkMm3(System.Math.Abs(ring.Plate)), LightHookArgumentText(ring.PlateFace), LhkMm(ring.PlateZ)), "Design.LightHook.Item.RingPlate"));
                    // Zt is shown negated and clamped at zero, so Zt = -1.2 reads 1.2 mm and any
                    // positive Zt reads 0.
                    itemLines.Add(new DeskPlateLine(CadTexts["LightHook.Item.Hang"], source.Rest?.Ring is { } hang
                        ? CadTexts.Format("LightHook.Item.HangValue", LhkMm(hang.Xc), LhkMm3(hang.Zr), LhkMm3(System.Math.Max(0d, -hang.Zt)))
                        : CadTexts["LightHook.Item.HangNone"], "Design.LightHook.Item.Hang"));
                }
                else if (source.Pass is { } itemPass)
                {
                    itemLines.Add(new DeskPlateLine(CadTexts["LightHook.Item.Pass"], CadTexts.Format("LightHook.Item.PassValue", LhkMm3(itemPass.Width), LhkMm(itemPass.Z), LightHookArgumentText(itemPass.Side), LightHookArgumentText(itemPass.Face)), "Design.LightHook.Item.Pass"));
                    // A negative margin switches to the short wording and shows the shortfall as a
                    // positive number, so -0.4 reads as 0.4 mm short.
                    itemLines.Add(new DeskPlateLine(CadTexts["LightHook.Item.Margin"], CadTexts.Format(itemPass.Margin >= 0d ? "LightHook.Item.MarginValue" : "LightHook.Item.MarginShort", LhkMm3(System.Math.Abs(itemPass.Margin))), "Design.LightHook.Item.Margin"));
                    if (itemPass.Unknown)
                        itemNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["LightHook.Item.PassUnknown"], "Design.LightHook.Item.PassUnknown"));
                }
                itemBlock.Lines = itemLines;
            }
        }
        // The item's own notices come first and the shared source notice last, whether or not
        // lines were set.
        itemBlock.Notices = [.. itemNotices, .. sourceNotices];
        vm.SetBlock("item-readout", itemBlock);

        var hookBlock = LhkBlock("hook-figure");
        LhkClear(hookBlock);
        if (source is { HasGeometry: true })
        {
            var openLines = new List<DeskPlateLine>
            {
                new DeskPlateLine(CadTexts["LightHook.Open.Opening"], CadTexts.Format("LightHook.Open.OpeningValue", LhkMm(source.O), LightHookArgumentText(source.FaceName)), "Design.LightHook.Open.Opening"),
                new DeskPlateLine(CadTexts["LightHook.Open.Flat"], CadTexts.Format("LightHook.Open.FlatValue", LhkMm(source.Flat), LhkMm(source.BearWidth)), "Design.LightHook.Open.Flat")
            };
            // The pass, rest and contact lines describe the item in the hook, so they are skipped
            // when the item is turned off or missing.
            if (source.ItemUse && source.Item != null)
            {
                if (source.Pass is { } openPass)
                    openLines.Add(new DeskPlateLine(CadTexts["LightHook.Open.Pass"], CadTexts.Format("LightHook.Open.PassValue", LhkMm3(openPass.Width), LhkMm3(openPass.Margin)), "Design.LightHook.Open.Pass"));
                if (source.Rest is { } rest)
                {
                    openLines.Add(new DeskPlateLine(CadTexts["LightHook.Open.Rest"], CadTexts.Format("LightHook.Open.RestValue", LhkMm(rest.Bottom), LhkMm(rest.Yc), LightHookArgumentText(source.FaceName)), "Design.LightHook.Open.Rest"));
                    // A negative near distance is clamped and shown as zero.
                    openLines.Add(new DeskPlateLine(CadTexts["LightHook.Open.Near"], CadTexts.Format("LightHook.Open.NearValue", LhkMm3(System.Math.Max(0d, rest.Near))), "Design.LightHook.Open.Near"));
                    // The threshold sits just below the 2 mm figure printed beside it, so a retain
                    // of 1.9996 still takes the normal wording rather than the low one.
                    if (double.IsFinite(source.Retain))
                        openLines.Add(new DeskPlateLine(CadTexts["LightHook.Open.Retain"], CadTexts.Format(source.Retain >= 1.9995 ? "LightHook.Open.RetainValue" : "LightHook.Open.RetainLow", LhkMm(source.Retain), LhkMm(2d)), "Design.LightHook.Open.Retain"));
                    if (double.IsFinite(source.Lift))
                        openLines.Add(new DeskPlateLine(CadTexts["LightHook.Open.Lift"], CadTexts.Format("LightHook.Open.LiftValue", LhkMm(source.Lift)), "Design.LightHook.Open.Lift"));
                }
                else
                {
                    openLines.Add(new DeskPlateLine(CadTexts["LightHook.Open.Rest"], CadTexts["LightHook.Open.RestNone"], "Design.LightHook.Open.Rest"));
                }
                // An empty contact text adds no line.
                if (source.Contact.Length > 0)
                    openLines.Add(new DeskPlateLine(CadTexts["LightHook.Open.Contact"], LightHookArgumentText(source.Contact), "Design.LightHook.Open.Contact"));
            }
            hookBlock.Lines = openLines;
            // The figure call also yields the accent, which is stored beside it so both stay in
            // step.
            hookBlock.Figure = LightHookSideFigure(source, out var accent);
            hookBlock.FigureAccent = accent;
            // Only S03 takes the edge caption; S01, S02 and unknown styles share the normal one.
            hookBlock.FigureCaption = CadTexts[source.Style == "S03" ? "LightHook.Open.FigureCaptionEdge" : "LightHook.Open.FigureCaption"];
        }
        // The hook rule notice is kept even without geometry, ahead of the source notice.
        hookBlock.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Open.Rule"], "Design.LightHook.Open.Rule"), .. sourceNotices];
        vm.SetBlock("hook-figure", hookBlock);

        var sizeBlock = LhkBlock("size-readout");
        LhkClear(sizeBlock);
        // The pattern also requires exactly three envelope values, as the three-value formatter
        // expects.
        if (source is { HasGeometry: true, EnvelopeSize.Length: 3 })
        {
            var sizeLines = new List<DeskPlateLine>
            {
                new DeskPlateLine(CadTexts["LightHook.Size.Envelope"], CadTexts.Format(source.Style == "S03" ? "LightHook.Size.EnvelopeEdge" : "LightHook.Size.EnvelopeValue", LhkT3(source.EnvelopeSize)), "Design.LightHook.Size.Envelope")
            };
            // The installed size line is shown only for S01; the tape wording also needs both
            // TapeUse and a non-null Tape.
            if (source.Style == "S01")
                sizeLines.Add(new DeskPlateLine(CadTexts["LightHook.Size.Installed"], source.TapeUse && source.Tape != null
                    ? CadTexts.Format("LightHook.Size.InstalledTape", LhkMm3(source.TapeOffset), LhkMm(source.TipOuter))
                    : CadTexts.Format("LightHook.Size.InstalledBare", LhkMm(source.TipOuter)), "Design.LightHook.Size.Installed"));
            // Printed measurements are added only when the model TryCached returns for the shown
            // instance's parameters is this very source object, so a print line never pairs with
            // another model's envelope.
            if (shown != null && ReferenceEquals(source, LightHookParameterResolver.TryCached(shown.Parameters)))
            {
                var printed = shown.Measurements;
                // A missing measurement key falls to the value type's default rather than
                // throwing.
                sizeLines.Add(new DeskPlateLine(CadTexts["LightHook.Size.Print"], LhkT3([printed.GetValueOrDefault("body.x"), printed.GetValueOrDefault("body.y"), printed.GetValueOrDefault("body.z")]), "Design.LightHook.Size.Print"));
            }
            sizeBlock.Lines = sizeLines;
        }
        // The size rule notice is present with or without geometry.
        sizeBlock.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", LightHookParameterResolver.R(90d, 2)), "Design.LightHook.Size.Rule"), .. sourceNotices];
        vm.SetBlock("size-readout", sizeBlock);

        var bodyBlock = LhkBlock("body-readout");
        LhkClear(bodyBlock);
        var bodyNotices = new List<DeskPlateNotice> { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Body.Rule"], "Design.LightHook.Body.Rule") };
        if (source is { HasGeometry: true })
        {
            // The box line is formatted from the raw parameter values, not from the resolved
            // model.
            var bodyLines = new List<DeskPlateLine>
            {
                new DeskPlateLine(CadTexts["LightHook.Body.Box"], CadTexts.Format("LightHook.Body.BoxValue", LhkParam(values, "it.bw"), LhkParam(values, "it.bt"), LhkParam(values, "it.bh"), LhkParam(values, "it.bH")), "Design.LightHook.Body.Box")
            };
            // A recorded hit wins over Known; a body that is neither hit nor known reads as
            // unknown clearance.
            if (source.Body is { } body)
                bodyLines.Add(new DeskPlateLine(CadTexts["LightHook.Body.Clear"], body.Hit is { } hit ? CadTexts.Format("LightHook.Body.ClearHit", LightHookArgumentText(hit)) : body.Known ? CadTexts["LightHook.Body.ClearOk"] : CadTexts["LightHook.Body.ClearUnknown"], "Design.LightHook.Body.Clear"));
            else if (!source.ItemUse)
                bodyLines.Add(new DeskPlateLine(CadTexts["LightHook.Body.Clear"], CadTexts["LightHook.Body.ClearOff"], "Design.LightHook.Body.Clear"));
            if (source.Mass is { } mass)
                bodyLines.Add(new DeskPlateLine(CadTexts["LightHook.Body.Mass"], CadTexts.Format("LightHook.Body.MassValue", LightHookParameterResolver.R(mass, 1)), "Design.LightHook.Body.Mass"));
            bodyBlock.Lines = bodyLines;
            // The moves notice is added only when clearance was actually determined, after the
            // body rule notice and before the source notice.
            if (source.Body is { Known: true })
                bodyNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Body.Moves"], "Design.LightHook.Body.Moves"));
        }
        bodyBlock.Notices = [.. bodyNotices, .. sourceNotices];
        vm.SetBlock("body-readout", bodyBlock);
    }
}
