/*
 * Builds the stencil editor's side-panel blocks (outer source, margin, art, placement, stroke,
 * text lines, trace, 2D drawing and summary) from the current parameter values and evaluation
 * results, and warms stencil evaluation for a saved instance. RefreshStencilShapeBlocks fills most
 * blocks through StcReadout, which reuses and clears the block stored under an id; each finished
 * block is then handed to the settings view model with SetBlock under that same id. Chip and
 * action commands are created only when the draft has no errors, and write actions also need no
 * pending import; otherwise the command is null and a hint text explains why. WarmStencil skips a
 * request whose key matches the warm-up in flight, and WarmStencilAsync refreshes the dependent
 * views afterwards only if the project owner did not change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Key of the warm-up currently in flight; set by WarmStencil and cleared by WarmStencilAsync
    /// only when the finishing task still owns it, so an older task never clears a newer key.
    /// </summary>
    private string? _stcWarmKey;

    /// <summary>
    /// Joins the fix's label and its verify text with the localized separator, passing both through
    /// StencilArgumentText.
    /// </summary>
    private static string StencilFixLabel(TorviNia.Geometry.Templates.Stencil.StencilFix fix)
    {
        return StencilArgumentText(fix.Label) + UiTexts["Design.Stencil.Fix.Separator"] + StencilArgumentText(fix.Verify);
    }

    /// <summary>
    /// Reuses the block stored under id, clears it, then replaces Lines and Notices with new
    /// collections built from the given sequences; callers set Chips and Actions after this call.
    /// </summary>
    private DeskPlateBlockViewModel StcReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        var block = StcBlock(id);
        StcClear(block, false);
        block.Lines = [.. lines];
        block.Notices = [.. notices];
        return block;
    }

    /// <summary>
    /// Returns null when there is no evaluation, no status or no entry for key, so callers can add
    /// the line with an `is { }` test; otherwise the line is named after the layer and carries id
    /// as its identifier.
    /// </summary>
    private static DeskPlateLine? StcLayerLine(TorviNia.Geometry.Templates.Stencil.StencilEvaluation? model, string key, string id)
    {
        var status = model?.Status;
        if (status == null || !status.Has(key)) return null;
        return new(StencilLayerName(key), StencilStatusDetail(status, key), id);
    }

    /// <summary>
    /// current and source are both evaluations: source feeds the measured readouts, while current,
    /// pending and shown are used only to build the shared source notice.
    /// </summary>
    private void RefreshStencilShapeBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Geometry.Templates.Stencil.StencilEvaluation? current, bool pending,
        TorviNia.Geometry.Templates.Stencil.StencilEvaluation? source, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var sourceNotice = StencilSourceNotice(current, pending, source, shown, "shape");
        // The optional source notice is built once and spread into most blocks; when it is absent,
        // an empty array keeps the spreads valid.
        DeskPlateNotice[] shared = sourceNotice == null ? [] : [sourceNotice];
        // ready is false when there is no edit session or no error list, because the
        // null-conditional comparison then yields null rather than true.
        var ready = _stcEdit?.DraftErrors?.Count == 0;
        // writable also needs no import in progress; busyHint then names the import instead of the
        // draft rule as the reason the action is disabled.
        var writable = ready && !IsStencilImportPending;
        var startHint = CadTexts["Design.Stencil.Panel.DraftFirst"];
        var busyHint = IsStencilImportPending ? CadTexts["Design.Stencil.Panel.ImportBusy"] : startHint;

        // The current-source line is always present, so the outer block is never empty even before
        // any evaluation.
        List<DeskPlateLine> outerLines =
        [
            new(CadTexts["Design.Stencil.Outer.Current"],
                CadTexts.Format("Design.Stencil.Outer.CurrentValue", StencilChoiceName("o.src", TorviNia.Core.Templates.StencilParameterResolver.OuterSource(values)), StencilOuterName(values)),
                "Design.Stencil.Outer.Current")
        ];
        var outerSvg = TorviNia.Core.Templates.StencilParameterResolver.SvgOutline(values);
        if (outerSvg != null) outerLines.Add(new(CadTexts["Design.Stencil.Outer.Svg"],
            CadTexts.Format("Design.Stencil.Resource.SvgValue", outerSvg.Name, outerSvg.Resource,
                CadTexts[outerSvg.Keep && _stcSvgSources.ContainsKey(outerSvg.Resource) ? "Design.Stencil.Resource.Kept" : "Design.Stencil.Resource.NotKept"]),
            "Design.Stencil.Outer.Svg"));
        var outerDrawing = TorviNia.Core.Templates.StencilParameterResolver.Drawing(values);
        if (outerDrawing != null) outerLines.Add(new(CadTexts["Design.Stencil.Outer.Draw"],
            CadTexts.Format("Design.Stencil.Outer.DrawValue", outerDrawing.Rings.Count),
            "Design.Stencil.Outer.Draw"));
        // Size lines need evaluated dimensions; the envelope line also needs a drawable source.
        if (source?.Dims is { } outerDims)
        {
            outerLines.Add(new(CadTexts["Design.Stencil.Size.Plate"], StcT2(outerDims.Plate), "Design.Stencil.Size.Plate"));
            if (source.Drawable) outerLines.Add(new(CadTexts["Design.Stencil.Size.Envelope"], StcT3(source.EnvelopeSize),
                "Design.Stencil.Size.Envelope"));
            outerLines.Add(new(CadTexts["Design.Stencil.Size.Material"],
                CadTexts.Format("Design.Stencil.Size.MaterialValue", StcMm3(outerDims.MaterialArea), StcMm3(outerDims.Volume)), "Design.Stencil.Size.Material"));
            outerLines.Add(new(CadTexts["Design.Stencil.Size.Opening"],
                CadTexts.Format("Design.Stencil.Size.OpeningValue", StcMm3(outerDims.OpeningArea), outerDims.Openings, outerDims.Holes), "Design.Stencil.Size.Opening"));
            if (StcLayerLine(source, "geom", "Design.Stencil.Size.Status") is { } sizeStatus) outerLines.Add(sizeStatus);
        }
        List<DeskPlateNotice> outerNotices =
        [
            new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts.Format("Design.Stencil.Size.Rule", TorviNia.Core.Templates.StencilParameterResolver.R(90d, 2)), "Design.Stencil.Size.Rule")
        ];
        // Added only when Default90 is exactly true; a null source skips it.
        if (source?.Default90 == true) outerNotices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            CadTexts["Design.Stencil.Size.Over90"], "Design.Stencil.Size.Over90"));
        // Notice order is the outer rules, then the shared source notice, then notices from outer
        // imports.
        var outer = StcReadout("outer-source", outerLines, [.. outerNotices, .. shared, .. StencilImportNotices("outer")]);
        // currentShape stays empty unless the outer source is "lib", so a library chip is marked
        // selected only for a library outline whose key matches.
        var currentShape = TorviNia.Core.Templates.StencilParameterResolver.OuterSource(values) == "lib" ? TorviNia.Core.Templates.StencilParameterResolver.OuterLibraryKey(values) : "";
        // Each chip starts ChangeStencilShapeAsync and discards the returned task; without a clean
        // draft the chips have no command.
        outer.Chips = [.. TorviNia.Core.Templates.StencilTemplateDefinition.ParamShapes.Select(s => new DeskPlateChip(
            StencilShapeName(s.Key), "", "Design.Stencil.Shape." + s.Key, ready ? new RelayCommand(() => _ = ChangeStencilShapeAsync(s.Key)) : null, s.Key == currentShape))];
        // Import and 2D editing need writable, while StencilImportActions adds any import-specific
        // actions after them.
        outer.Actions = [new(CadTexts["Design.Stencil.Outer.ImportSvg"], writable ? new RelayCommand(() => ImportStencilSvg("outer")) : null,
                "Design.Stencil.Import.Outer", "ghost", busyHint),
            new(CadTexts["Design.Stencil.Outer.Edit2D"], writable ? new RelayCommand(() => OpenStencil2D("outer")) : null,
                "Design.Stencil.Edit2D.Outer", "ghost", busyHint),
            .. StencilImportActions("outer", values)];
        vm.SetBlock("outer-source", outer);

        List<DeskPlateLine> marginLines = [];
        // The margin line needs a spec, a non-empty allowed domain and its bounds; if any step
        // fails, the block keeps only its notices.
        if (source?.Spec is { } spec
            && TorviNia.Geometry.Templates.Stencil.StencilFace.Domains(spec)?.Allowed is { Count: > 0 } allowed
            && TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(allowed) is { } bounds)
            marginLines.Add(new(CadTexts["Design.Stencil.Margin.Allowed"],
                CadTexts.Format("Design.Stencil.Margin.AreaValue", StcT2([bounds.Width, bounds.Height]),
                    StcMm3(TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Area(allowed))),
                "Design.Stencil.Margin.Allowed"));
        vm.SetBlock("margin-readout", StcReadout("margin-readout", marginLines,
            [new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Design.Stencil.Margin.Rule"], "Design.Stencil.Margin.Rule"), .. shared]));

        List<DeskPlateLine> artLines =
        [
            new(CadTexts["Design.Stencil.Art.Current"], StencilArgumentText(TorviNia.Core.Templates.StencilParameterResolver.ArtLabel(values)), "Design.Stencil.Art.Current")
        ];
        // A graphic name is shown only when art is on, its source is the library, and the
        // definition lookup finds the key.
        if (TorviNia.Core.Templates.StencilParameterResolver.ArtOn(values) && TorviNia.Core.Templates.StencilParameterResolver.ArtSource(values) == "lib")
        {
            var graphic = TorviNia.Core.Templates.StencilTemplateDefinition.Graphic(TorviNia.Core.Templates.StencilParameterResolver.GraphicKey(values));
            if (graphic != null) artLines.Add(new(CadTexts["Design.Stencil.Art.Graphic"], StencilGraphicName(graphic.Key), "Design.Stencil.Art.GraphicName"));
        }
        // The area line reports AreaG, the item count (0 when there are no items) and AreaM from
        // the evaluated model.
        if (source?.Model is { } model)
            artLines.Add(new(CadTexts["Design.Stencil.Art.Area"], CadTexts.Format("Design.Stencil.Art.AreaValue", StcMm3(model.AreaG), TorviNia.Core.Templates.StencilParameterResolver.Items(values)?.Count ?? 0, StcMm3(model.AreaM)), "Design.Stencil.Art.Area"));
        var artSvg = TorviNia.Core.Templates.StencilParameterResolver.SvgReference(values);
        if (artSvg != null) artLines.Add(new(CadTexts["Design.Stencil.Art.Svg"],
            CadTexts.Format("Design.Stencil.Resource.SvgValue", artSvg.Name, artSvg.Resource,
                CadTexts[artSvg.Keep && _stcSvgSources.ContainsKey(artSvg.Resource) ? "Design.Stencil.Resource.Kept" : "Design.Stencil.Resource.NotKept"]),
            "Design.Stencil.Art.SvgLine"));
        if (StcLayerLine(source, "content", "Design.Stencil.Art.Status") is { } artStatus) artLines.Add(artStatus);
        var art = StcReadout("art-source", artLines,
            [new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Design.Stencil.Art.Rule"], "Design.Stencil.Art.Rule"),
                .. shared, .. StencilImportNotices("art")]);
        // Picking a graphic needs only ready, not writable, so it stays enabled while an import is
        // running and always shows the draft hint.
        art.Actions = [new(CadTexts["Design.Stencil.Art.PickGraphic"], ready ? new AsyncRelayCommand(PickStencilGraphicAsync) : null,
                "Design.Stencil.Art.PickGraphic", "soft", startHint),
            new(CadTexts["Design.Stencil.Art.Edit2D"], writable ? new RelayCommand(() => OpenStencil2D("art")) : null,
                "Design.Stencil.Edit2D.Art", "soft", busyHint),
            new(CadTexts["Design.Stencil.Art.ImportSvg"], writable ? new RelayCommand(() => ImportStencilSvg("art")) : null,
                "Design.Stencil.Import.Art", "ghost", busyHint),
            .. StencilImportActions("art", values)];
        vm.SetBlock("art-source", art);

        // The placement block has no readout lines; Fit needs a clean draft and art switched on.
        var place = StcReadout("place-readout", [], [new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Design.Stencil.Place.Rule"], "Design.Stencil.Place.Rule")]);
        place.Actions = [new(CadTexts["Design.Stencil.Place.Fit"], ready && TorviNia.Core.Templates.StencilParameterResolver.ArtOn(values) ? new AsyncRelayCommand(FitStencilToDomainAsync) : null, "Design.Stencil.Place.Fit", "ghost", startHint)];
        vm.SetBlock("place-readout", place);

        List<DeskPlateLine> strokeLines = [];
        // A stroke line appears only when the source reports a "lineThin" issue.
        if (source?.Issue("lineThin") is { } fix) strokeLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Stroke.LineThin"], StencilIssueText(fix), "Design.Stencil.Stroke.LineThin"));
        var strokes = StcReadout("stroke-readout", strokeLines,
            [new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts.Format("Design.Stencil.Stroke.Rule", TorviNia.Core.Templates.StencilParameterResolver.R(0.6, 2)), "Design.Stencil.Stroke.Rule"), .. shared]);
        vm.SetBlock("stroke-readout", strokes);

        // The cached text fit is fetched once and shared by every text line in the loop.
        var fit = StencilTextCached(values);
        foreach (var n in TorviNia.Core.Templates.StencilTemplateDefinition.TextLines)
        {
            List<DeskPlateLine> txt = [];
            if (TorviNia.Core.Templates.StencilParameterResolver.LineOn(values, n))
            {
                // Line number 2 reads Line2; any other number reads Line1.
                var fitLine = n == 2 ? fit?.Line2 : fit?.Line1;
                // Checked in order: no fit yet shows Fetching, no shaped line shows NotShaped,
                // missing glyphs are listed as scalar plus code point text, and only a complete
                // line shows the font family and the text's scalar length.
                txt.Add(new(CadTexts["Design.Stencil.Text.Glyphs"],
                    fit == null ? CadTexts["Design.Stencil.Text.Fetching"]
                    : fitLine == null ? CadTexts["Design.Stencil.Text.NotShaped"]
                    : fitLine.Missing.Count > 0
                        ? CadTexts.Format("Design.Stencil.Text.Missing", string.Join(CadTexts["Design.Stencil.Arg.ListSeparator"], fitLine.Missing.Select(static g => g.Scalar + " " + g.CodePointText)))
                        : CadTexts.Format("Design.Stencil.Text.Ready", TorviNia.Core.Templates.StencilTemplateDefinition.FontFamily(TorviNia.Core.Templates.StencilParameterResolver.LineFont(values, n)),
                            TorviNia.Core.Templates.StencilParameterResolver.ScalarLength(TorviNia.Core.Templates.StencilParameterResolver.LineText(values, n))),
                    "Design.Stencil.Text" + n + ".Glyphs"));
                // A size line is added only when the evaluated text sizes contain an entry for
                // this line number.
                if (source?.Dims?.Text is { } textSizes && textSizes.TryGetValue(n, out var textSize))
                    txt.Add(new(CadTexts["Design.Stencil.Text.Size"], StcT2(textSize), "Design.Stencil.Text" + n + ".Size"));
            }
            // A disabled text line still gets its block, with no lines but with its rule and the
            // shared notice.
            vm.SetBlock("text" + n + "-readout", StcReadout("text" + n + "-readout", txt,
                [new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts.Format("Design.Stencil.Text.Rule", 32),
                    "Design.Stencil.Text" + n + ".Rule"), .. shared]));
        }

        var trace = TorviNia.Core.Templates.StencilParameterResolver.Trace(values);
        List<DeskPlateLine> traceLines = [];
        // The trace counts as kept only when the "tr.keep" flag (false by default) is set and its
        // resource is in _stcTraceImages.
        if (trace != null) traceLines.Add(new(CadTexts["Design.Stencil.Trace.Current"],
            CadTexts.Format("Design.Stencil.Trace.CurrentValue", trace.Name, trace.Resource,
                CadTexts[TorviNia.Core.Templates.StencilParameterResolver.Flag(values, "tr.keep", false) && _stcTraceImages.ContainsKey(trace.Resource) ? "Design.Stencil.Resource.Kept" : "Design.Stencil.Resource.NotKept"]),
            "Design.Stencil.Trace.Current"));
        // Unlike the other readouts, the trace block carries no shared source notice.
        var traceBlock = StcReadout("trace-readout", traceLines,
            [new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info, CadTexts["Design.Stencil.Trace.Rule"], "Design.Stencil.Trace.Rule"),
                .. StencilImportNotices("trace")]);
        traceBlock.Actions = [new(CadTexts["Design.Stencil.Trace.Import"], writable ? new RelayCommand(ImportStencilTrace) : null,
                "Design.Stencil.Import.Trace", "ghost", busyHint), .. StencilImportActions("trace", values)];
        vm.SetBlock("trace-readout", traceBlock);

        // Built directly rather than through StcReadout because this block shows a figure instead
        // of readout lines.
        var drawBlock = StcBlock("draw-readout");
        StcClear(drawBlock, false);
        // View chips have no ready check; the chip equal to _stcDrawView is marked selected.
        drawBlock.Chips = [.. TorviNia.Core.Templates.StencilTemplateDefinition.Views.Select(v => new DeskPlateChip(
            StencilViewLabel(v), "", "Design.Stencil.Draw.View." + v,
            new RelayCommand(() => SetStencilDrawView(v)), v == _stcDrawView))];
        // A figure and its show action are set only for a drawable source with a model; otherwise
        // the cleared block keeps just its chips and notices.
        if (source != null && source.Drawable && source.Model != null)
        {
            drawBlock.Figure = StencilDrawFigure(source, _stcDrawView,
                out var figureAccent, out var figureDanger, out var figureMuted);
            drawBlock.FigureAccent = figureAccent;
            drawBlock.FigureDanger = figureDanger;
            drawBlock.FigureMuted = figureMuted;
            drawBlock.FigureCaption = StencilViewLabel(_stcDrawView);
            // Switches the view mode to "draw" so the figure can be opened from the panel.
            drawBlock.Actions = [new(CadTexts["Design.Stencil.View.draw"],
                new RelayCommand(() => SetStencilViewMode("draw")), "Design.Stencil.Draw.Show", "ghost", "")];
        }
        drawBlock.Notices =
        [
            new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["Design.Stencil.Draw.Rule"], "Design.Stencil.Draw.Rule"),
            .. shared,
        ];
        vm.SetBlock("draw-readout", drawBlock);
    }

    /// <summary>
    /// Resolves the label from the resource key for "view." plus the view name, falling back to the
    /// matching phrase or to the raw view name.
    /// </summary>
    private static string StencilViewLabel(string view)
    {
        return StencilResolve(TorviNia.Core.Templates.StencilParameterResolver.ResourceKey("view." + view),
            TorviNia.Core.Templates.StencilParameterResolver.Phrases.GetValueOrDefault("view." + view, view));
    }

    private void RefreshStencilSummary(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Geometry.Templates.Stencil.StencilEvaluation? model, bool pending, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var block = StcBlock("summary");
        // With no shown instance, the summary has no lines but still gets its rule notices.
        block.Lines = shown == null ? [] : StencilSummaryLines(shown);
        List<DeskPlateNotice> notices = [];
        // Added only when the edited values differ from the shown instance's inputs. Example: an
        // invalid model with nothing pending gives a Warning with the Conflict text, while a null
        // model with nothing pending gives a Warning with the Pending text.
        if (shown != null && !StencilSameInput(values, shown))
        notices.Add(new(model?.IsValid == true || pending ? Brinelor.Desktop.App.Controls.PpNoticeKind.Info : Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                CadTexts[model != null && !model.IsValid && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"] +
                (model?.IsValid == true && model.EnvelopeSize.Count == 3 && !pending ? CadTexts.Format("PenHolder.Panel.Expected.Value", StcT3(model.EnvelopeSize), shown.ResultVersion) : ""),
                "Design.Stencil.Summary.Expected"));
        notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", TorviNia.Core.Templates.StencilParameterResolver.R(90d, 2)),
            "Design.Stencil.Summary.DefaultRule"));
        notices.Add(new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            CadTexts["Design.Stencil.Panel.ReferenceNote"], "Design.Stencil.Summary.Reference"));
        block.Notices = notices;
        // The caption is cleared because the block is fetched here without StcClear.
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    private void WarmStencil(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        // Uses the current device, so a device change produces a new warm-up key.
        WarmStencil(instance, StencilCurrentDevice());
    }

    private void WarmStencil(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, TorviNia.Geometry.Templates.Stencil.StencilDevice device)
    {
        // The key joins the evaluator's cache key, the result version and the instance id in "N"
        // format (32 hex digits, no hyphens), so a new version or instance starts a new warm-up.
        var key = TorviNia.Geometry.Templates.Stencil.StencilEvaluator.CacheKey(StencilSavedInputs(instance), device) +
            "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        // A request equal to the one in flight is dropped; after it finishes, the same key can run
        // again.
        if (key == _stcWarmKey) return;
        _stcWarmKey = key;
        // Runs in the background; the task is discarded and failures are handled inside
        // WarmStencilAsync.
        _ = WarmStencilAsync(instance, device, key);
    }

    private async Task WarmStencilAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, TorviNia.Geometry.Templates.Stencil.StencilDevice device, string key)
    {
        // The owner is captured before awaiting so results can be dropped if the project changes
        // meanwhile.
        var owner = CadProjectOwner;
        var ok = true;
        try
        {
            // The evaluation result is not used here; only whether it succeeds decides what
            // follows.
            await TorviNia.Geometry.Templates.Stencil.StencilEvaluator.EvaluateAsync(StencilSavedInputs(instance), device);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types are absorbed; any other exception ends the method
            // before the key is cleared.
            ok = false;
        }

        // Cleared only if no newer warm-up has replaced the key.
        if (_stcWarmKey == key) _stcWarmKey = null;
        // A failed evaluation or a changed project owner skips every refresh below.
        if (!ok || owner != CadProjectOwner) return;
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output labels are refreshed only when the preview is open and one of its choices matches
        // an output of this instance.
        if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
            RefreshCadOutputChoiceLabels();
        // With no edit session, the observation is refreshed before the preview; with one, the
        // panel is rebuilt after scheduling the preview.
        if (_stcEdit == null)
        {
            RefreshStencilObservation();
            SchedulePreviewRefresh(true);
            return;
        }
        SchedulePreviewRefresh(true);
        RefreshStencilPanel();
    }

}
