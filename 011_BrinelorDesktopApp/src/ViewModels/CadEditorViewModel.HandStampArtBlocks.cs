/*
 * Builds the hand-stamp settings panel's readout blocks (art source, placement, stroke, the text
 * lines, border, trace and imprint) from the current parameter values and the evaluated source,
 * and stores each in the settings view model under a fixed key. Each block gets info lines only
 * where the values or the evaluated model supply data, followed by a fixed rule notice. Some
 * blocks also get actions, whose commands are null when the draft has errors or an import is
 * pending. One source notice, computed first, is appended to most blocks. Choosing an imprint view
 * stores it and then asks the whole hand-stamp panel to refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Every block is rebuilt and set on each call. The values dictionary supplies the
    /// parameter-driven lines, and source supplies the evaluated model, dimensions and layers;
    /// current, pending and shown are only passed through to the source notice.
    /// </summary>
    private void RefreshHandStampArtBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, HandStampEvaluation? current, bool pending, HandStampEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        var sourceError = HandStampSourceNotice(current, pending, source, shown, "art");
        // This is either empty or holds one notice, so spreading it into the blocks below adds
        // nothing when there is no source problem.
        var notices = sourceError is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceError };
        // The property pattern is false when _hstEdit is null or DraftErrors is null, so editing
        // is allowed only when a draft exists and has zero errors.
        var canEdit = _hstEdit?.DraftErrors is {Count: 0};
        var canImport = canEdit && !IsHandStampImportPending;
        var editBlock = CadTexts["Design.HandStamp.Panel.DraftFirst"];
        // Blocking text for import actions: the busy message while an import runs, otherwise the
        // same draft-first text used for edit actions.
        var importBlock = IsHandStampImportPending ? CadTexts["Design.HandStamp.Panel.ImportBusy"] : editBlock;

        // Art & source
        var artLines = new List<DeskPlateLine>
        {
            new(CadTexts["Design.HandStamp.Art.Current"], HandStampArgumentText(HandStampParameterResolver.ArtLabel(values)), "Design.HandStamp.Art.Current"),
        };
        // A graphic name line is added only for library art that is switched on; a key that
        // resolves to no graphic adds nothing.
        if (HandStampParameterResolver.ArtOn(values) && HandStampParameterResolver.ArtSource(values) == "lib")
        {
            var graphic = HandStampTemplateDefinition.Graphic(HandStampParameterResolver.GraphicKey(values));
            if (graphic is not null)
            {
                artLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Art.Graphic"], HandStampGraphicName(graphic.Key), "Design.HandStamp.Art.GraphicName"));
            }
        }
        var artModel = source?.Model;
        if (artModel is not null)
        {
            // The item count falls back to 0 when Items returns null.
            artLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Art.Area"],
                CadTexts.Format("Design.HandStamp.Art.AreaValue", HstMm3(artModel.AreaG), HandStampParameterResolver.Items(values)?.Count ?? 0, HstMm3(artModel.AreaC)),
                "Design.HandStamp.Art.Area"));
        }
        var svg = HandStampParameterResolver.SvgReference(values);
        if (svg is not null)
        {
            // The "kept" label needs both the Keep flag and a stored source under that resource;
            // Keep without a stored entry shows "not kept".
            artLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Art.Svg"],
                CadTexts.Format("Design.HandStamp.Resource.SvgValue", svg.Name, svg.Resource, CadTexts[svg.Keep && _hstSvgSources.ContainsKey(svg.Resource) ? "Design.HandStamp.Resource.Kept" : "Design.HandStamp.Resource.NotKept"]),
                "Design.HandStamp.Art.SvgLine"));
        }
        // HstLayerLine may return null, and then no status line is added.
        var artLayers = HstLayerLine(source, "content", "Design.HandStamp.Art.Status");
        if (artLayers is not null)
        {
            artLines.Add(artLayers);
        }

        const string artKey = "art-source";
        // Notice order is the fixed art rule, then the source notice if any, then the art import
        // notices.
        var artBlock = HstReadout(artKey,
            artLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Art.Rule"], "Design.HandStamp.Art.Rule"), ..notices, ..HandStampImportNotices("art")]);
        // Pick Graphic needs only canEdit, while Edit 2D and Import SVG also need no pending
        // import. Each action also gets its blocking text, followed by any extra art import
        // actions.
        artBlock.Actions =
        [
            new(CadTexts["Design.HandStamp.Art.PickGraphic"], canEdit ? new AsyncRelayCommand(PickHandStampGraphicAsync) : null, "Design.HandStamp.Art.PickGraphic", "soft", editBlock),
            new(CadTexts["Design.HandStamp.Art.Edit2D"], canImport ? new RelayCommand(() => OpenHandStamp2D("art")) : null, "Design.HandStamp.Edit2D.Art", "soft", importBlock),
            new(CadTexts["Design.HandStamp.Art.ImportSvg"], canImport ? new RelayCommand(() => ImportHandStampSvg("art")) : null, "Design.HandStamp.Import.Art", "ghost", importBlock),
            .. HandStampImportActions("art", values),
        ];
        vm.SetBlock(artKey, artBlock);

        // Placement readout.
        var readout = HstReadout("place-readout",
            Array.Empty<DeskPlateLine>(),
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Place.Rule"], "Design.HandStamp.Place.Rule")]);
        // Fit is enabled only when editing is allowed and art is switched on.
        readout.Actions =
        [
            new(CadTexts["Design.HandStamp.Place.Fit"],
                canEdit && HandStampParameterResolver.ArtOn(values) ? new AsyncRelayCommand(FitHandStampToDomainAsync) : null,
                "Design.HandStamp.Place.Fit", "ghost", editBlock),
        ];
        vm.SetBlock("place-readout", readout);

        // Stroke readout.
        var strokeLines = new List<DeskPlateLine>();
        var content = source?.Model?.Content;
        if (content is not null)
        {
            // Shows counts of the Necks and Gone entries when thin-feature data exists.
            if (content.Thin is { } eth)
            {
                strokeLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Stroke.Thin"],
                    CadTexts.Format("Design.HandStamp.Stroke.ThinValue", eth.Necks.Count, eth.Gone.Count),
                    "Design.HandStamp.Stroke.Thin"));
            }
            // Line-thin entries are shown only when the list is non-empty, joined with the
            // localized list separator.
            if (content.LineThin is { Count: > 0 } lt)
            {
                strokeLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Stroke.LineThin"], string.Join(CadTexts["Design.HandStamp.Arg.ListSeparator"], lt), "Design.HandStamp.Stroke.LineThin"));
            }
        }
        // The stroke rule text is formatted with the result of HandStampParameterResolver.R(0.6,
        // 2).
        vm.SetBlock("stroke-readout", HstReadout("stroke-readout", strokeLines,
            [new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts.Format("Design.HandStamp.Stroke.Rule", HandStampParameterResolver.R(0.6, 2)),
                "Design.HandStamp.Stroke.Rule"),
             .. notices]));

        // Text glyph readout
        var textBundle = HandStampTextCached(values);
        // Every slot gets its own "text{slot}-readout" block, even when its line is off; that
        // block then has no lines but still carries the rule and source notices.
        foreach (var slot in HandStampTemplateDefinition.TextLines)
        {
            var textLines = new List<DeskPlateLine>();
            if (HandStampParameterResolver.LineOn(values, slot))
            {
                // Slot 2 reads Line2, and any other slot reads Line1.
                var lineGlyph = slot == 2 ? textBundle?.Line2 : textBundle?.Line1;
                // Precedence: no bundle yet shows "fetching", a missing line shows "not shaped",
                // and missing glyphs are listed as scalar plus code-point text. Otherwise it shows
                // "ready" with the font family and the scalar length of the line's text.
                var glyphText = textBundle is null
                    ? CadTexts["Design.HandStamp.Text.Fetching"]
                    : lineGlyph is null
                        ? CadTexts["Design.HandStamp.Text.NotShaped"]
                        : lineGlyph.Missing.Count > 0
                            ? CadTexts.Format("Design.HandStamp.Text.Missing", string.Join(CadTexts["Design.HandStamp.Arg.ListSeparator"], lineGlyph.Missing.Select(g => g.Scalar + " " + g.CodePointText)))
                            : CadTexts.Format("Design.HandStamp.Text.Ready", HandStampTemplateDefinition.FontFamily(HandStampParameterResolver.LineFont(values, slot)), HandStampParameterResolver.ScalarLength(HandStampParameterResolver.LineText(values, slot)));
                textLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Text.Glyphs"], glyphText, $"Design.HandStamp.Text{slot}.Glyphs"));
                // A size line is added only when evaluated text dimensions exist and contain an
                // entry for this slot.
                if (source?.Dims?.Text is var textDims && textDims is not null && textDims.TryGetValue(slot, out var dims))
                {
                    textLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Text.Size"], HstT2(dims), $"Design.HandStamp.Text{slot}.Size"));
                }
            }
            // The text rule is formatted with the number 32.
            vm.SetBlock($"text{slot}-readout", HstReadout($"text{slot}-readout", textLines,
                [new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("Design.HandStamp.Text.Rule", 32), $"Design.HandStamp.Text{slot}.Rule"), .. notices]));
        }

        var borderLines = new List<DeskPlateLine>();
        var shape = source?.Model;
        // The ring-area line needs the border to be on, but the ink line below needs only a model,
        // so ink area still shows with the border off.
        if (shape is not null && HandStampParameterResolver.BorderOn(values))
        {
            borderLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Border.Ring"], HstMm3(CookieCutterPlanar.Area(shape.B)) + " mm²", "Design.HandStamp.Border.Ring"));
        }
        var fullBorder = source?.Model;
        if (fullBorder is not null)
        {
            borderLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Border.Ink"], HstMm3(fullBorder.AreaC) + " mm²", "Design.HandStamp.Border.Ink"));
        }
        vm.SetBlock("border-readout", HstReadout("border-readout", borderLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Border.Rule"], "Design.HandStamp.Border.Rule"), .. notices]));

        // Trace (source).
        var traceLines = new List<DeskPlateLine>();
        var trace = HandStampParameterResolver.Trace(values);
        if (trace is not null)
        {
            // The trace counts as kept only when the "tr.keep" flag (default false) is set and an
            // image is stored under the trace's resource.
            var tKept = HandStampParameterResolver.Flag(values, "tr.keep", false) && _hstTraceImages.ContainsKey(trace.Resource);
            traceLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Trace.Current"], CadTexts.Format("Design.HandStamp.Trace.CurrentValue", trace.Name, trace.Resource, CadTexts[tKept ? "Design.HandStamp.Resource.Kept" : "Design.HandStamp.Resource.NotKept"]), "Design.HandStamp.Trace.Current"));
        }
        const string traceKey = "trace-readout";
        // Unlike the art, stroke, text and border blocks, the trace block does not carry the
        // source notice, only its rule and the trace import notices.
        var traceBlock = HstReadout(traceKey,
            traceLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Trace.Rule"], "Design.HandStamp.Trace.Rule"), ..HandStampImportNotices("trace")]);
        traceBlock.Actions =
        [
            new(CadTexts["Design.HandStamp.Trace.Import"], canImport ? new RelayCommand(ImportHandStampTrace) : null, "Design.HandStamp.Import.Trace", "ghost", importBlock),
            .. HandStampImportActions("trace", values),
        ];
        vm.SetBlock(traceKey, traceBlock);

        // Imprint chips — fixed view set, current view selected.
        var imprint = HstBlock("imprint-readout");
        HstClear(imprint);
        // One chip per entry in Views, selected when it equals _hstImprintView; each chip's
        // command switches to its own view.
        imprint.Chips = [.. HandStampTemplateDefinition.Views.Select(v => new DeskPlateChip(
            CadTexts["Design.HandStamp.Imprint.View." + v],
            "",
            automationId: "Design.HandStamp.Imprint.View." + v,
            command: new RelayCommand(() => SetHandStampImprintView(v)),
            isSelected: v == _hstImprintView))];

        // Imprint preview.
        if (source is not null && source.Model is { } previewShape)
        {
            // The figure, accent, caption, lines and actions are assigned only when an evaluated
            // model exists; without one, only the chips and the notice are set here after
            // HstClear.
            imprint.Figure = HandStampImprintFigure(source, _hstImprintView, out var accent);
            imprint.FigureAccent = accent;
            imprint.FigureCaption = CadTexts["Design.HandStamp.Imprint.Caption." + _hstImprintView];
            // Contact area uses 0 when the model has no Top.
            imprint.Lines =
            [
                new DeskPlateLine(CadTexts["Design.HandStamp.Imprint.Contact"], CadTexts.Format("Design.HandStamp.Imprint.ContactValue", HstMm3(previewShape.Top?.Area ?? 0), HstMm3(previewShape.AreaC)), "Design.HandStamp.Imprint.Contact"),
            ];
            // These actions switch the view mode between "imprint" and "face" and pass an empty
            // blocking text.
            imprint.Actions =
            [
                new DeskPlateAction(CadTexts["Design.HandStamp.View.imprint"], new RelayCommand(() => SetHandStampViewMode("imprint")), "Design.HandStamp.Imprint.Show", "ghost", ""),
                new DeskPlateAction(CadTexts["Design.HandStamp.View.face"], new RelayCommand(() => SetHandStampViewMode("face")), "Design.HandStamp.Imprint.ShowFace", "ghost", ""),
            ];
        }
        // Notices are replaced by this single rule, so the imprint block never carries the source
        // notice.
        imprint.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Imprint.Rule"], "Design.HandStamp.Imprint.Rule")];
        vm.SetBlock("imprint-readout", imprint);
    }

    private void SetHandStampImprintView(string view)
    {
        // An unknown view name or a repeat of the current view returns early, so no refresh runs.
        if (!HandStampTemplateDefinition.Views.Contains(view) || _hstImprintView == view)
        {
            return;
        }
        _hstImprintView = view;
        // The chip selection and preview depend on _hstImprintView, so it is set before the
        // refresh.
        RefreshHandStampPanel();
    }
}
