/*
 * Builds the read-only panel blocks that the emboss-tool template settings show next to their
 * parameters: shape, polarity, margin, art, placement, stroke width, one block per text line, and
 * trace. One method reads the resolved parameter values and the source evaluation. It turns them
 * into localized lines, notices, chips and actions, then hands each block to the settings view
 * model under a fixed key. Roller and plate templates fill different shape blocks; each branch
 * sets its own block and passes null for the other. Editing and import actions get a command only
 * when the draft is ready, and otherwise carry a reason text instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Avalonia.Threading;
using Ava = Avalonia;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
    {

        /// <summary>
        /// Rebuilds every emboss-tool block in one pass. The measured readouts (sizes, radii,
        /// areas, issues) come from source. The shared source notice is derived from current,
        /// pending, source and shown together. current is passed on only to the thin-line actions,
        /// and only while no evaluation is pending.
        /// </summary>
        private void RefreshEmbossToolShapeBlocks(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
            TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation? current,
            bool pending,
            TorviNia.Geometry.Templates.EmbossTool.EmbossToolEvaluation? source,
            TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
        {
            // The optional source notice becomes an empty or one-element array, so every block can
            // spread it with `..` without its own null check.
            var sourceNotice = EmbossToolSourceNotice(current, pending, source, shown, "shape");
            DeskPlateNotice[] sourceNotices = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : [sourceNotice];
            // ready is true only when _emtEdit exists and its DraftErrors collection has zero
            // entries; a null editor or null error list yields false. enabled additionally
            // requires that no import is running.
            var ready = _emtEdit?.DraftErrors is { Count: 0 };
            var enabled = ready && !IsEmbossToolImportPending;
            var draftFirst = EmtT("Design.EmbossTool.Panel.DraftFirst");
            // The disabled-reason text handed to actions: the import-busy message takes precedence
            // over the draft-first message.
            var busy = IsEmbossToolImportPending ? EmtT("Design.EmbossTool.Panel.ImportBusy") : draftFirst;
            // This flag picks the shape block (roller readout or outer source) and switches
            // several rule texts and the art import target further down.
            var roller = TorviNia.Core.Templates.EmbossToolParameterResolver.IsRoller(values);
            var libraryShape = new List<DeskPlateLine>();
            // Library size lines exist only for a drawable evaluation with dimensions. They are
            // appended after the branch-specific lines in whichever shape block is built.
            if (source is { Drawable: true, Dims: { } plate })
            {
                libraryShape.Add(new DeskPlateLine(
                    EmtT("Design.EmbossTool.Size.Envelope"),
                    EmtT3(source.EnvelopeSize),
                    "Design.EmbossTool.Size.Envelope"));
                libraryShape.Add(new DeskPlateLine(
                    EmtT("Design.EmbossTool.Size.Material"),
                    EmtF("Design.EmbossTool.Size.MaterialValue", EmtMm3(plate.TextureArea), EmtMm3(plate.Volume)),
                    "Design.EmbossTool.Size.Material"));
                // The geometry layer status line is optional; it is added only when EmtLayerLine
                // returns a line for the "geom" layer.
                if (EmtLayerLine(source, "geom", "Design.EmbossTool.Size.Status") is { } geomLine) libraryShape.Add(geomLine);
            }
            // The size rule notice is always present; the extra Over90 notice below is appended
            // only when the evaluation reports Default90.
            var shapeNotice = new List<DeskPlateNotice>
            {
                new(
                    PpNoticeKind.Info,
                    EmtF("Design.EmbossTool.Size.Rule", TorviNia.Core.Templates.EmbossToolParameterResolver.R(90d, 2)),
                    "Design.EmbossTool.Size.Rule")
            };
            if (source is { Default90: true })
            {
                shapeNotice.Add(new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Size.Over90"), "Design.EmbossTool.Size.Over90"));
            }
            if (roller)
            {
                var rollerShape = new List<DeskPlateLine>();
                // Roller readouts need the evaluation's dimensions. C0 is formatted through R with
                // 4, radii are listed max then min, and the wall line appends " mm" directly. The
                // measured size appears only if the evaluation has a "roller" part.
                if (source is { } rollerEval && rollerEval.Dims is { } rd)
                {
                    rollerShape.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Roller.C0"),
                        EmtF("Design.EmbossTool.Roller.C0Value", TorviNia.Core.Templates.EmbossToolParameterResolver.R(rd.C0, 4)), "Design.EmbossTool.Roller.C0"));
                    rollerShape.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Roller.Radii"),
                        EmtF("Design.EmbossTool.Roller.RadiiValue", EmtMm3(rd.Rmax), EmtMm3(rd.Rmin)), "Design.EmbossTool.Roller.Radii"));
                    rollerShape.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Roller.Wall"), $"{EmtMm3(rd.Wall)} mm", "Design.EmbossTool.Roller.Wall"));
                    if (rollerEval.Part("roller") is { } rs) rollerShape.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Roller.Measured"), EmtT3(rs.Size), "Design.EmbossTool.Roller.Measured"));
                }
                // Order within the block: roller lines, then library lines. Notices run roller
                // rule first, then shape notices, then the shared source notice.
                vm.SetBlock("roller-readout", EmtReadout("roller-readout", [.. rollerShape, .. libraryShape],
                    [new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Roller.Rule"), "Design.EmbossTool.Roller.Rule"), .. shapeNotice, .. sourceNotices]));
                // Clearing the outer-source block keeps a plate block from staying visible after
                // the template switches to roller mode.
                vm.SetBlock("outer-source", null);
            }
            else
            {
                // The first outer line always shows the chosen outer source and the outer name,
                // even when no evaluation exists.
                var outerShape = new List<DeskPlateLine>
                {
                    new DeskPlateLine(
                        EmtT("Design.EmbossTool.Outer.Current"),
                        EmtF("Design.EmbossTool.Outer.CurrentValue",
                            EmbossToolChoiceName("o.src", TorviNia.Core.Templates.EmbossToolParameterResolver.OuterSource(values)),
                            EmbossToolOuterName(values)),
                        "Design.EmbossTool.Outer.Current")
                };
                // SvgOutline is queried twice and feeds two lines. This one shows name, resource
                // and kept status; "Kept" requires both the outline's Keep flag and a stored entry
                // in _emtSvgSources for that resource.
                if (TorviNia.Core.Templates.EmbossToolParameterResolver.SvgOutline(values) is { } usedSvg)
                    outerShape.Add(new DeskPlateLine(
                        EmtT("Design.EmbossTool.Outer.Svg"),
                        EmtF("Design.EmbossTool.Resource.SvgValue", usedSvg.Name, usedSvg.Resource,
                            EmtT(usedSvg.Keep && _emtSvgSources.ContainsKey(usedSvg.Resource) ? "Design.EmbossTool.Resource.Kept" : "Design.EmbossTool.Resource.NotKept")),
                        "Design.EmbossTool.Outer.Svg"));
                if (TorviNia.Core.Templates.EmbossToolParameterResolver.SvgOutline(values) is { } shapeSvg)
                    outerShape.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Outer.SvgAdopt"),
                        EmtF("Design.EmbossTool.Outer.SvgAdoptValue", shapeSvg.Rings.Count,
                            shapeSvg.Adoption is { } dropped ? EmtF("Design.EmbossTool.Svg.Limited", dropped.Drop.Count) : EmtT("Design.EmbossTool.Svg.Lossless")),
                        "Design.EmbossTool.Outer.SvgAdopt"));
                // Shows the ring count and the total vertex count across rings; for example, rings
                // of 4 and 6 vertices give 2 and 10.
                if (TorviNia.Core.Templates.EmbossToolParameterResolver.Drawing(values) is { } draw)
                    outerShape.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Outer.Draw"),
                        EmtF("Design.EmbossTool.Outer.DrawVertices", draw.Rings.Count, draw.Rings.Sum(r => r.Count)),
                        "Design.EmbossTool.Outer.Draw"));
                if (source is { Dims: { } pd } && pd.Plate is { } plateSize)
                    outerShape.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Size.Plate"), EmtT2(plateSize), "Design.EmbossTool.Size.Plate"));
            var outerBlock = EmtReadout("outer-source", [.. outerShape, .. libraryShape],
                [new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Outer.Rule"), "Design.EmbossTool.Outer.Rule"), .. shapeNotice, .. sourceNotices, .. EmbossToolImportNotices("outer")]);
            // Only in library mode is the library key compared; otherwise currentShape is the
            // empty string, which is what each chip's selected flag is checked against.
            var currentShape = TorviNia.Core.Templates.EmbossToolParameterResolver.OuterSource(values) == "lib"
                ? TorviNia.Core.Templates.EmbossToolParameterResolver.OuterLibraryKey(values) : "";
            // One chip per entry of ParamShapes, selected when its key equals currentShape.
            outerBlock.Chips =
            [
                .. TorviNia.Core.Templates.EmbossToolTemplateDefinition.ParamShapes.Select(shape =>
                    new DeskPlateChip(EmbossToolChoiceName("o.lib", shape.Key), "", "Design.EmbossTool.Shape." + shape.Key, null,
                        shape.Key == currentShape))
            ];
            // The SVG import and 2D edit share enabled and busy. Async imports are started
            // fire-and-forget, with the task discarded, and the target's extra import actions are
            // appended after them.
            outerBlock.Actions =
            [
                new DeskPlateAction(EmtT("Design.EmbossTool.Outer.ImportSvg"), enabled ? new RelayCommand(() => _ = ImportEmbossToolSvgAsync("outer")) : null, "Design.EmbossTool.Import.Outer", "ghost", busy),
                new DeskPlateAction(EmtT("Design.EmbossTool.Outer.Edit2D"), enabled ? new RelayCommand(() => OpenEmbossTool2D("outer")) : null, "Design.EmbossTool.Edit2D.Outer", "ghost", busy),
                .. EmbossToolImportActions("outer", values)
            ];
            vm.SetBlock("outer-source", outerBlock);
            // The mirror of the roller branch: clear the roller readout so only the outer block
            // shows.
            vm.SetBlock("roller-readout", null);
            }
            var polarityGeometry = new List<DeskPlateLine>
            {
                new(EmtT("Design.EmbossTool.Pol.Current"), EmbossToolChoiceName("k.pol", TorviNia.Core.Templates.EmbossToolParameterResolver.Polarity(values)), "Design.EmbossTool.Pol.Current")
            };
            polarityGeometry.AddRange(EmbossToolPolarityLines(values, source));
            // Residual is reported only for plates, and only when it is finite, so NaN or infinite
            // residuals add no line.
            if (!roller && source is { Dims: { } polarityDims } && double.IsFinite(polarityDims.Residual))
            {
                polarityGeometry.Add(new(
                    EmtT("Design.EmbossTool.Pol.Residual"),
                    EmtF("Design.EmbossTool.Pol.ResidualValue", EmtMm3(polarityDims.Residual)),
                    "Design.EmbossTool.Pol.Residual"));
            }
            vm.SetBlock("pol-readout", EmtReadout("pol-readout", polarityGeometry,
                [new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Pol.Rule"), "Design.EmbossTool.Pol.Rule"), .. sourceNotices]));
            vm.SetBlock("margin-readout", EmtReadout("margin-readout", EmbossToolMarginLines(values, source),
                [new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Margin.Rule"), "Design.EmbossTool.Margin.Rule"), .. sourceNotices]));
            // Import notices and import actions for art are keyed "unroll" on rollers and "art" on
            // plates. The 2D edit and SVG import commands below still pass "art".
            var artTarget = roller ? "unroll" : "art";
            var artGeometry = new List<DeskPlateLine>
            {
                new(EmtT("Design.EmbossTool.Art.Current"), EmbossToolArgumentText(TorviNia.Core.Templates.EmbossToolParameterResolver.ArtLabel(values)), "Design.EmbossTool.Art.Current")
            };
            // The graphic name is shown only when art is on, its source is "lib", and the graphic
            // key resolves to a known graphic.
            if (TorviNia.Core.Templates.EmbossToolParameterResolver.ArtOn(values)
                && TorviNia.Core.Templates.EmbossToolParameterResolver.ArtSource(values) == "lib")
            {
                var currentGraphic = TorviNia.Core.Templates.EmbossToolTemplateDefinition.Graphic(TorviNia.Core.Templates.EmbossToolParameterResolver.GraphicKey(values));
                if (currentGraphic is not null)
                {
                    artGeometry.Add(new(EmtT("Design.EmbossTool.Art.Graphic"), EmbossToolGraphicName(currentGraphic.Key), "Design.EmbossTool.Art.GraphicName"));
                }
            }
            if (source is { Dims: { } artDims })
            {
                // The item count falls back to 0 when the resolver returns no item list.
                artGeometry.Add(new(
                    EmtT("Design.EmbossTool.Art.Area"),
                    EmtF("Design.EmbossTool.Art.AreaValue",
                        EmtMm3(artDims.TextureArea), TorviNia.Core.Templates.EmbossToolParameterResolver.Items(values)?.Count ?? 0),
                    "Design.EmbossTool.Art.Area"));
            }
            // The art SVG uses the same kept rule as the outer outline: the Keep flag plus a
            // stored source in _emtSvgSources.
            if (TorviNia.Core.Templates.EmbossToolParameterResolver.SvgReference(values) is { } artSvgRef)
            {
                artGeometry.Add(new(EmtT("Design.EmbossTool.Art.Svg"),
                    EmtF("Design.EmbossTool.Resource.SvgValue", artSvgRef.Name, artSvgRef.Resource,
                        EmtT(artSvgRef.Keep && _emtSvgSources.ContainsKey(artSvgRef.Resource) ? "Design.EmbossTool.Resource.Kept" : "Design.EmbossTool.Resource.NotKept")),
                    "Design.EmbossTool.Art.SvgLine"));
            }
            artGeometry.AddRange(EmbossToolItemLines(values));
            if (EmtLayerLine(source, "tex", "Design.EmbossTool.Art.Status") is { } artLine)
                artGeometry.Add(artLine);
            // Two fixed rule notices come first, the second choosing roller or plate wording, then
            // the source notice and the import notices for the art target.
            var artBlock = EmtReadout("art-source", artGeometry,
                [
                    new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Art.Rule"), "Design.EmbossTool.Art.Rule"),
                    new DeskPlateNotice(PpNoticeKind.Info, EmtT(roller ? "Design.EmbossTool.Art.RuleRoller" : "Design.EmbossTool.Art.RulePlate"), "Design.EmbossTool.Art.RuleDirection"),
                    .. sourceNotices, .. EmbossToolImportNotices(artTarget)
                ]);
            // Picking a graphic is gated on ready alone and shows the draft-first text, so it
            // stays available while an import runs. The edit and import commands also require that
            // no import is pending.
            artBlock.Actions =
            [
                new DeskPlateAction(EmtT("Design.EmbossTool.Art.PickGraphic"), ready ? new AsyncRelayCommand(PickEmbossToolGraphicAsync) : null, "Design.EmbossTool.Art.PickGraphic", "soft", draftFirst),
                new DeskPlateAction(EmtT(roller ? "Design.EmbossTool.Art.EditUnroll" : "Design.EmbossTool.Art.Edit2D"), enabled ? new RelayCommand(() => OpenEmbossTool2D("art")) : null, "Design.EmbossTool.Edit2D.Art", "soft", busy),
                new DeskPlateAction(EmtT("Design.EmbossTool.Art.ImportSvg"), enabled ? new RelayCommand(() => _ = ImportEmbossToolSvgAsync("art")) : null, "Design.EmbossTool.Import.Art", "ghost", busy),
                .. EmbossToolImportActions(artTarget, values)
            ];
            vm.SetBlock("art-source", artBlock);
            var placeBlock = EmtReadout("place-readout", Array.Empty<DeskPlateLine>(),
                [
                    new DeskPlateNotice(PpNoticeKind.Info, EmtT(roller ? "Design.EmbossTool.Place.RuleRoller" : "Design.EmbossTool.Place.Rule"), "Design.EmbossTool.Place.Rule"),
                    new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Place.ScaleRule"), "Design.EmbossTool.Place.ScaleRule")
                ]);
            // The fit-to-domain action exists only while art is on; otherwise the block gets an
            // empty action array rather than a disabled button.
            placeBlock.Actions = TorviNia.Core.Templates.EmbossToolParameterResolver.ArtOn(values)
                    ? [new DeskPlateAction(EmtT("Design.EmbossTool.Place.Fit"), enabled ? new AsyncRelayCommand(FitEmbossToolToDomainAsync) : null, "Design.EmbossTool.Place.Fit", "soft", busy)]
                    : Array.Empty<DeskPlateAction>();
            vm.SetBlock("place-readout", placeBlock);
            var widthGeometry = new List<DeskPlateLine>(EmbossToolWidthLines(values));
            // A "lineThin" issue from the evaluation adds its text as one more width line.
            if (source?.Issue("lineThin") is { } thin)
            {
                widthGeometry.Add(new DeskPlateLine(
                    EmtT("Design.EmbossTool.Stroke.LineThin"),
                    EmbossToolIssueText(thin),
                    "Design.EmbossTool.Stroke.LineThin"));
            }
            var strokeBlock = EmtReadout("stroke-readout", widthGeometry,
                [new DeskPlateNotice(PpNoticeKind.Info, EmtF("Design.EmbossTool.Stroke.RuleLine", TorviNia.Core.Templates.EmbossToolParameterResolver.R(0.6, 2)), "Design.EmbossTool.Stroke.Rule"), .. sourceNotices]);
            // Thin-line actions see the current evaluation only when nothing is pending; during a
            // pending evaluation they receive null.
            strokeBlock.Actions = [.. EmbossToolThinActions(values, pending ? null : current)];
            vm.SetBlock("stroke-readout", strokeBlock);
            // The text cache is read once and shared by every text row in the loop below.
            var textCache = EmbossToolTextCached(values);
            // Each text row gets its own block, keyed text{row}-readout. A row that is turned off
            // still gets a block with no lines but with its notices.
            foreach (var row in TorviNia.Core.Templates.EmbossToolTemplateDefinition.TextLines)
            {
                var textGeometry = new List<DeskPlateLine>();
                if (TorviNia.Core.Templates.EmbossToolParameterResolver.LineOn(values, row))
                {
                    // Row 2 reads Line2; any other row reads Line1.
                    var glyphs = row == 2 ? textCache?.Line2 : textCache?.Line1;
                    // The checks run in order: no cache means fetching; no shaped line means not
                    // shaped; any missing glyphs are listed with their scalar and code-point text,
                    // joined by the localized separator; otherwise the font family and the text's
                    // scalar length are shown.
                    var glyphText = textCache is null ? EmtT("Design.EmbossTool.Text.Fetching")
                        : glyphs is null ? EmtT("Design.EmbossTool.Text.NotShaped")
                        : glyphs.Missing.Count > 0
                            ? EmtF("Design.EmbossTool.Text.Missing", string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"), glyphs.Missing.Select(g => $"{g.Scalar} {g.CodePointText}")))
                            : EmtF("Design.EmbossTool.Text.Ready",
                                TorviNia.Core.Templates.EmbossToolTemplateDefinition.FontFamily(TorviNia.Core.Templates.EmbossToolParameterResolver.LineFont(values, row)),
                                TorviNia.Core.Templates.EmbossToolParameterResolver.ScalarLength(TorviNia.Core.Templates.EmbossToolParameterResolver.LineText(values, row)));
                    textGeometry.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Text.Glyphs"), glyphText, $"Design.EmbossTool.Text{row}.Glyphs"));
                    // The glyph box line is added only when EmbossToolGlyphBox returns one for
                    // this row.
                    if (EmbossToolGlyphBox(source, row) is { } box) textGeometry.Add(box);
                }
                var textNotice = new List<DeskPlateNotice>
                {
                    new(PpNoticeKind.Info, EmtF("Design.EmbossTool.Text.Rule", 32), $"Design.EmbossTool.Text{row}.Rule")
                };
                // The identity notice is attached to the first text row only.
                if (row == 1)
                {
                    textNotice.Add(new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Text.Identity"), "Design.EmbossTool.Text.Identity"));
                }
                vm.SetBlock($"text{row}-readout", EmtReadout($"text{row}-readout", textGeometry, [.. textNotice, .. sourceNotices]));
            }
            var traceGeometry = new List<DeskPlateLine>();
            if (TorviNia.Core.Templates.EmbossToolParameterResolver.Trace(values) is { } traceRef)
            {
                // A trace counts as kept only when the "tr.keep" flag is set (defaulting to false)
                // and _emtTraceImages holds an image for its resource.
                var kept = TorviNia.Core.Templates.EmbossToolParameterResolver.Flag(values, "tr.keep", false) && _emtTraceImages.ContainsKey(traceRef.Resource);
                traceGeometry.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Trace.Current"), EmtF("Design.EmbossTool.Trace.CurrentValue", traceRef.Name, traceRef.Resource, EmtT(kept ? "Design.EmbossTool.Resource.Kept" : "Design.EmbossTool.Resource.NotKept")), "Design.EmbossTool.Trace.Current"));
            }
            // Unlike the other blocks, the trace card does not include the shared source notice;
            // it carries its two rules and the trace import notices.
            var traceCard = EmtReadout("trace-readout", traceGeometry,
                [
                    new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Trace.Rule"), "Design.EmbossTool.Trace.Rule"),
                    new DeskPlateNotice(PpNoticeKind.Info, EmtT("Design.EmbossTool.Trace.NoAuto"), "Design.EmbossTool.Trace.NoAuto"),
                    .. EmbossToolImportNotices("trace")
                ]);
            // The trace import is synchronous, unlike the SVG imports, and follows the same
            // enabled and busy gating as the other import actions.
            traceCard.Actions =
            [
                new DeskPlateAction(EmtT("Design.EmbossTool.Trace.Import"), enabled ? new RelayCommand(ImportEmbossToolTrace) : null, "Design.EmbossTool.Import.Trace", "ghost", busy),
                .. EmbossToolImportActions("trace", values)
            ];
            vm.SetBlock("trace-readout", traceCard);
        }
    }
