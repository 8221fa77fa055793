/*
 * Builds the readout blocks that the napkin ring template shows in its settings panel: one method
 * fills the shape blocks (style, bore, plaque), the other fills the art blocks (name text, layout,
 * art source, trace). Both methods first get an optional source notice from NapkinRingSourceNotice
 * and add it to most of their blocks. Lines that need measured dimensions are added only when the
 * source evaluation carries them, so a missing evaluation leaves blocks that hold only their
 * notices. Each block is stored under a fixed key through vm.SetBlock. Action buttons get a null
 * command, plus a reason text, while the edit draft has errors or an import is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Fills the style, bore and plaque blocks; the style block takes the raw parameter values,
    /// while the bore lines read the source evaluation's own Values.
    /// </summary>
    private void RefreshNapkinRingShapeBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, NapkinRingEvaluation current, bool pending, NapkinRingEvaluation source, CadPartSetTemplateInstance shown)
    {
        var noticeAndSource = NapkinRingSourceNotice(current, pending, source, shown, "shape");
        // A null notice becomes an empty array, so the later spreads add zero or one notice; the
        // style block never receives it.
        var ns = noticeAndSource is null ? Array.Empty<DeskPlateNotice>() : [noticeAndSource];
        var style = NapkinRingParameterResolver.Style(values);
        // The style value text pairs the style's display name with a summary resolved from the
        // resource key "style.<style>.sub", with the template's StyleSummary passed in as the
        // second argument.
        var styleBlock = NkrReadout("style-readout",
            [new DeskPlateLine(NkrT("Design.NapkinRing.Style.Current"), NkrF("Design.NapkinRing.Style.CurrentValue", NapkinRingStyleName(style), NapkinRingResolve(NapkinRingParameterResolver.ResourceKey("style." + style + ".sub"), NapkinRingTemplateDefinition.StyleSummary(style))), "Design.NapkinRing.Style.Current")],
            [new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Style.Rule"), "Design.NapkinRing.Style.Rule")]);
        // The style figure is attached after the block is built and before it is stored.
        ApplyNapkinRingStyleFigure(styleBlock, values);
        vm.SetBlock("style-readout", styleBlock);
        var boreLines = new List<DeskPlateLine>();
        // Bore lines need both a source and its Dims; without them the block keeps only its
        // notices.
        if (source?.Dims is { } d)
        {
            var ellipse = NapkinRingParameterResolver.IsEllipse(source.Values);
            // An ellipse bore prints both axes and the r.t value, while a circle prints only the
            // first axis.
            boreLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Design"), ellipse
                ? NkrF("Design.NapkinRing.Bore.DesignEllipse", NkrMm3(d.Bore.Item1), NkrMm3(d.Bore.Item2), NkrMm(NapkinRingParameterResolver.N(source.Values, "r.t")))
                : NkrF("Design.NapkinRing.Bore.DesignCircle", NkrMm3(d.Bore.Item1)), "Design.NapkinRing.Bore.Design"));
            // The net line is added only for a drawable source.
            if (source.Drawable)
            {
                boreLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Net"), NapkinRingNetText(source, d), "Design.NapkinRing.Bore.Net"));
            }

            // The entrance line appears only for a positive fillet; a zero fillet skips it.
            if (d.Fillet > 0.0)
            {
                boreLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Entrance"),
                    NkrF("Design.NapkinRing.Bore.EntranceValue", ellipse ? NkrT2(d.Entrance.Item1, d.Entrance.Item2) : "⌀" + NkrMm3(d.Entrance.Item1), NkrMm(d.Fillet)), "Design.NapkinRing.Bore.Entrance"));
            }

            boreLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Outer"), NkrT2(d.Outer.Item1, d.Outer.Item2), "Design.NapkinRing.Bore.Outer"));
            // Depth is read from the third envelope entry and only when the envelope has exactly
            // three entries.
            if (d.Envelope is { Count: 3 } envelope)
            {
                boreLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Depth"), NkrF("Design.NapkinRing.Bore.DepthValue", NkrMm(envelope[2])), "Design.NapkinRing.Bore.Depth"));
            }

            // NkrLayerLine can return null, and then no status line is added.
            var net = NkrLayerLine(source, "net", "Design.NapkinRing.Bore.Status");
            if (net is not null)
            {
                boreLines.Add(net);
            }
        }

        // The rule notice quotes the maximum of the h.D field, passed through R with 2 as the
        // second argument.
        vm.SetBlock("bore-readout", NkrReadout("bore-readout", boreLines,
            [new DeskPlateNotice(PpNoticeKind.Info, NkrF("Design.NapkinRing.Bore.Rule", NapkinRingParameterResolver.R(NapkinRingTemplateDefinition.Field("h.D").Max, 2)), "Design.NapkinRing.Bore.Rule"), .. ns]));
        var plaqueLines = new List<DeskPlateLine>();
        // Plaque lines need a non-plain style and both Y0 and Y1; if either is missing, no plaque
        // line is shown.
        if (!NapkinRingParameterResolver.IsPlain(values) && source?.Dims is { Y0: { } y0, Y1: { } y1 })
        {
            plaqueLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Plaque.Low"), NkrF("Design.NapkinRing.Plaque.YValue", NkrMm(y0)), "Design.NapkinRing.Plaque.Low"));
            plaqueLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Plaque.High"), NkrF("Design.NapkinRing.Plaque.YValue", NkrMm(y1)), "Design.NapkinRing.Plaque.High"));
        }

        // A plain style swaps in the dormant text but keeps the same notice key.
        vm.SetBlock("plaque-readout", NkrReadout("plaque-readout", plaqueLines,
            [new DeskPlateNotice(PpNoticeKind.Info, NkrT(NapkinRingParameterResolver.IsPlain(values) ? "Design.NapkinRing.Plaque.Dormant" : "Design.NapkinRing.Plaque.Rule"), "Design.NapkinRing.Plaque.Rule"), .. ns]));
    }

    /// <summary>
    /// Fills the name, layout, art source and trace blocks and sets which of their actions can be
    /// run.
    /// </summary>
    private void RefreshNapkinRingArtBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, NapkinRingEvaluation current, bool pending, NapkinRingEvaluation source, CadPartSetTemplateInstance shown)
    {
        var noticeAndSource = NapkinRingSourceNotice(current, pending, source, shown, "art");
        var ns = noticeAndSource is null ? [] : new[] { noticeAndSource };
        // ready is false when _nkrEdit or its DraftErrors is null; it is true only for an empty
        // error list.
        var ready = _nkrEdit?.DraftErrors is { Count: 0 };
        // docked also requires that no import is pending; the 2D editor, SVG import, fit and trace
        // import actions depend on it.
        var docked = ready && !IsNapkinRingImportPending;
        var busy = NkrT("Design.NapkinRing.Panel.DraftFirst");
        // reason shows the import-busy text while an import is pending and otherwise falls back to
        // the draft-first text.
        var reason = IsNapkinRingImportPending ? NkrT("Design.NapkinRing.Panel.ImportBusy") : busy;
        var plain = NapkinRingParameterResolver.IsPlain(values);
        var textLines = new List<DeskPlateLine>();
        // Name lines are built only while the name is on.
        if (NapkinRingParameterResolver.NameOn(values))
        {
            var name = NapkinRingTextCached(values)?.Name;
            // The state is chosen in order: no cached text means fetching, no shaped name means
            // not shaped, missing glyphs give a font-unavailable text if any has kind "nofont",
            // otherwise the list of "scalar code point" entries; otherwise ready, with the font
            // name and scalar count.
            var state = NapkinRingTextCached(values) is null ? NkrT("Design.NapkinRing.Text.Fetching")
                : name is null ? NkrT("Design.NapkinRing.Text.NotShaped")
                : name.Missing.Count > 0
                    ? NkrF(name.Missing.Any(g => g.Kind == HandStampTextUnavailable) ? "Design.NapkinRing.Text.FontUnavailable" : "Design.NapkinRing.Text.Missing", string.Join(NkrT("Design.NapkinRing.Arg.ListSeparator"), name.Missing.Select(g => g.Scalar + " " + g.CodePointText)))
                    : NkrF("Design.NapkinRing.Text.Ready", NapkinRingChoiceName("t1.f", NapkinRingParameterResolver.NameFont(values)), NapkinRingParameterResolver.ScalarLength(NapkinRingParameterResolver.NameText(values)));
            textLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Text.Glyphs"), state, "Design.NapkinRing.Text.Glyphs"));
            // The ink size prints as "—" unless both InkWidth and InkHeight are present.
            if (source?.Dims is { ActualHeight: { } height })
            {
                textLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Text.Height"), NkrF(NapkinRingParameterResolver.HeightMode(values) == "auto" ? "Design.NapkinRing.Text.HeightAuto" : "Design.NapkinRing.Text.HeightManual", NkrMm(height), source.Dims.InkWidth is { } w && source.Dims.InkHeight is { } h ? NkrT2(w, h) : "—"), "Design.NapkinRing.Text.Height"));
            }
        }

        // The value 32 is formatted into the name rule notice.
        var nameNotices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, NkrF("Design.NapkinRing.Text.Rule", 32), "Design.NapkinRing.Text.Rule"), new(PpNoticeKind.Info, NkrT("Design.NapkinRing.Text.Cavity"), "Design.NapkinRing.Text.Cavity") };
        // Each extra notice is inserted at index 0 so it comes first; the cleared notice applies
        // only to a non-plain style whose enabled name has zero scalars.
        if (plain)
        {
            nameNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Info, NkrF("Design.NapkinRing.Text.PlainDormant", NapkinRingParameterResolver.NameText(values)), "Design.NapkinRing.Text.PlainDormant"));
        }
        else if (NapkinRingParameterResolver.NameEnabled(values) && NapkinRingParameterResolver.ScalarLength(NapkinRingParameterResolver.NameText(values)) == 0)
        {
            nameNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Text.Cleared"), "Design.NapkinRing.Text.Cleared"));
        }

        var nameBlock = NkrReadout("name-readout", textLines, [.. nameNotices, .. ns]);
        // Locate gets a null command for a plain style or an unready draft, and busy is passed as
        // its reason.
        nameBlock.Actions = [new DeskPlateAction(NkrT("Design.NapkinRing.Text.Locate"), !plain && ready ? new AsyncRelayCommand(StartNapkinRingTextFlowAsync) : null, "Design.NapkinRing.Text.Locate", "ghost", busy)];
        vm.SetBlock("name-readout", nameBlock);
        vm.SetBlock("lay-readout", NkrReadout("lay-readout", [new DeskPlateLine(NkrT("Design.NapkinRing.Lay.Current"), NapkinRingChoiceName("lay", NapkinRingParameterResolver.Layout(values)), "Design.NapkinRing.Lay.Current")], [new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Lay.Rule"), "Design.NapkinRing.Lay.Rule"), .. ns]));
        // Null items are treated as an empty list, so every count below is zero.
        var itemsNow = NapkinRingParameterResolver.Items(values) ?? Array.Empty<CookieCutterItem>();
        // Counts use ordinal prefixes "lib:" and "svg:" and an exact match on "draw"; for example
        // lib:a, draw, svg:b and x give total 4 with 1, 1, 1, because x fits no group.
        var relCount = itemsNow.Count(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal));
        var drawCount = itemsNow.Count(i => i.Namespace == "draw");
        var svgCount = itemsNow.Count(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal));
        var artLines = new List<DeskPlateLine>
        {
            new(NkrT("Design.NapkinRing.Art.Current"), NapkinRingArgumentText(NapkinRingParameterResolver.ArtLabel(values)), "Design.NapkinRing.Art.Current"),
            new(NkrT("Design.NapkinRing.Art.Items"), NkrF("Design.NapkinRing.Art.ItemsValue", itemsNow.Count, relCount, drawCount, svgCount) + (NapkinRingParameterResolver.ArtOn(values) ? "" : NkrT("Design.NapkinRing.Art.ItemsDormant")), "Design.NapkinRing.Art.Items")
        };
        // Per-item rows follow the two summary lines.
        artLines.AddRange(NapkinRingItemRowLines(values));
        // The graphic line needs art on, art source "lib", and a graphic found for the key.
        if (NapkinRingParameterResolver.ArtOn(values) && NapkinRingParameterResolver.ArtSource(values) == "lib" && NapkinRingTemplateDefinition.Graphic(NapkinRingParameterResolver.GraphicKey(values)) is { } graphic)
        {
            artLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Art.Graphic"), NapkinRingGraphicName(graphic.Key), "Design.NapkinRing.Art.GraphicName"));
        }

        if (NapkinRingParameterResolver.SvgReference(values) is { } svg)
        {
            // The SVG shows as kept only if its Keep flag is set and its resource is held in
            // _nkrSvgSources.
            artLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Art.Svg"), NkrF("Design.NapkinRing.Resource.SvgValue", svg.Name, svg.Resource, NkrT(svg.Keep && _nkrSvgSources.ContainsKey(svg.Resource) ? "Design.NapkinRing.Resource.Kept" : "Design.NapkinRing.Resource.NotKept")), "Design.NapkinRing.Art.SvgLine"));
        }

        // Art status reads the "tex" layer and is skipped when null.
        var artStatus = NkrLayerLine(source, "tex", "Design.NapkinRing.Art.Status");
        if (artStatus is not null)
        {
            artLines.Add(artStatus);
        }

        var artBlock = NkrReadout("art-source", artLines,
            [new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Art.Rule"), "Design.NapkinRing.Art.Rule"), .. ns, .. NapkinRingImportNotices("art")]);
        // Pick graphic depends on ready, while the 2D editor and SVG import depend on docked; Fit
        // is added only while art is on and, unlike those, is not blocked by a plain style; the
        // import actions for "art" come last.
        artBlock.Actions = [new DeskPlateAction(NkrT("Design.NapkinRing.Art.PickGraphic"), !plain && ready ? new AsyncRelayCommand(PickNapkinRingGraphicAsync) : null, "Design.NapkinRing.Art.PickGraphic", "soft", busy), new DeskPlateAction(NkrT("Design.NapkinRing.Art.Edit2D"), !plain && docked ? new RelayCommand(() => OpenNapkinRing2D("art")) : null, "Design.NapkinRing.Edit2D.Art", "soft", reason), new DeskPlateAction(NkrT("Design.NapkinRing.Art.ImportSvg"), !plain && docked ? new RelayCommand(() => ImportNapkinRingSvg("art")) : null, "Design.NapkinRing.Import.Art", "ghost", reason), .. (NapkinRingParameterResolver.ArtOn(values) ? new[] { new DeskPlateAction(NkrT("Design.NapkinRing.Art.Fit"), docked ? new AsyncRelayCommand(FitNapkinRingArtAsync) : null, "Design.NapkinRing.Art.Fit", "ghost", reason) } : Array.Empty<DeskPlateAction>()), .. NapkinRingImportActions("art", values)];
        vm.SetBlock("art-source", artBlock);
        var traceLines = new List<DeskPlateLine>();
        if (NapkinRingParameterResolver.Trace(values) is { } trace)
        {
            // The trace counts as kept only when tr.keep is true (default false) and its image is
            // held in _nkrTraceImages.
            var on = NapkinRingParameterResolver.Flag(values, "tr.keep", false) && _nkrTraceImages.ContainsKey(trace.Resource);
            traceLines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Trace.Current"), NkrF("Design.NapkinRing.Trace.CurrentValue", trace.Name, trace.Resource, NkrT(on ? "Design.NapkinRing.Resource.Kept" : "Design.NapkinRing.Resource.NotKept")), "Design.NapkinRing.Trace.Current"));
        }

        var traceBlock = NkrReadout("trace-readout", traceLines,
            [new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Trace.Rule"), "Design.NapkinRing.Trace.Rule"), .. NapkinRingImportNotices("trace")]);
        // Trace import depends only on docked, so it stays available for a plain style.
        traceBlock.Actions = [new DeskPlateAction(NkrT("Design.NapkinRing.Trace.Import"), docked ? new RelayCommand(ImportNapkinRingTrace) : null, "Design.NapkinRing.Import.Trace", "ghost", reason), .. NapkinRingImportActions("trace", values)];
        vm.SetBlock("trace-readout", traceBlock);
    }
    /// <summary>
    /// The kind compared against missing glyphs to choose the font-unavailable text.
    /// </summary>
    private static string HandStampTextUnavailable => "nofont";
}
