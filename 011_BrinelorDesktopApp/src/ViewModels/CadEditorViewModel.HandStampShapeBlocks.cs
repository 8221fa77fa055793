/*
 * Turns hand-stamp evaluation results into form feedback and read-only summary blocks for the CAD
 * editor's settings panel. Validation errors are mapped to the settings field that should show
 * them. When no such field exists, the nearest visible field in the issue's tab and group is used
 * instead. RefreshHandStampShapeBlocks builds three blocks and installs each on the settings view
 * model by id: polarity, outer shape and margin. The current parameter values drive the "current
 * choice" lines. The evaluated source model drives the status, size and area lines.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Two issue codes are pinned to fixed fields. Any other issue uses its own field when that
    /// field's base exists in the panel, or when no panel is loaded. Failing that, it falls back to
    /// the first non-hidden field in its tab that the panel either lacks or shows as visible.
    /// </summary>
    internal string HandStampIssueField(HandStampIssue issue)
    {
        if (issue.Code == "pathHit") return "ob.z";
        if (issue.Code == "pressThrough") return "mv.d1";
        var raw = issue.Field;
        if (!string.IsNullOrEmpty(raw)
            && (_hstPanel?.Fields.ContainsKey(HandStampTemplateDefinition.BaseOf(raw)) ?? true))
            return HandStampTemplateDefinition.BaseOf(raw);
        var tab = HandStampSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == issue.Tab);
        var groups = tab?.Groups.ToList() ?? [];
        var at = groups.FindIndex(g => g.Id == issue.Group);
        // The issue's group comes first, then earlier groups nearest-first, then later groups. For
        // groups [A,B,C,D] with the issue in C, the order is C, B, A, D. An unknown group keeps
        // the tab's own order, and an unknown tab yields no groups.
        var ordered = at < 0 ? (IEnumerable<TemplateSettingsGroup>)groups
            : groups.Skip(at).Take(1).Concat(groups.Take(at).Reverse()).Concat(groups.Skip(at + 1));
        var first = ordered.SelectMany(g => g.Fields)
            .FirstOrDefault(f => !f.IsHidden && (_hstPanel?.Fields.TryGetValue(f.ParameterId, out var vm) is not true || vm.IsVisible));
        // If nothing qualifies, the base of "o.W" is returned, so the result is never null.
        return HandStampTemplateDefinition.BaseOf(first?.ParameterId ?? "o.W");
    }

    /// <summary>
    /// Only the model's errors become validation issues, each routed to a field through
    /// HandStampIssueField.
    /// </summary>
    private IReadOnlyList<TemplateValidationIssue> HandStampValidation(HandStampEvaluation model)
    {
        var issues = new List<TemplateValidationIssue>();
        issues.AddRange(model.Errors.Select(i => new TemplateValidationIssue(HandStampIssueField(i), i.NativeCode, i.Message)));
        return issues;
    }

    private static string HandStampFixLabel(HandStampFix fix)
        => HandStampArgumentText(fix.Label) + UiTexts["Design.HandStamp.Fix.Separator"] + HandStampArgumentText(fix.Verify);

    /// <summary>
    /// Reuses the block registered under the id and clears it before filling it. The collection
    /// expressions copy the lines and notices into the block, so later changes to the caller's
    /// lists do not reach it.
    /// </summary>
    private DeskPlateBlockViewModel HstReadout(string id, IEnumerable<DeskPlateLine> lines, IEnumerable<DeskPlateNotice> notices)
    {
        var vm = HstBlock(id);
        HstClear(vm);
        vm.Lines = [.. lines];
        vm.Notices = [.. notices];
        return vm;
    }

    /// <summary>
    /// Returns null when there is no model, no status, or the status lacks the key, so callers can
    /// add the line only when it exists.
    /// </summary>
    private static DeskPlateLine? HstLayerLine(HandStampEvaluation? model, string key, string id)
    {
        var status = model?.Status;
        if (status is null || !status.Has(key))
            return null;
        return new DeskPlateLine(HandStampLayerName(key), HandStampStatusDetail(status, key), id);
    }

    /// <summary>
    /// values are the current parameters, and source is the evaluation whose results are displayed.
    /// current, pending and shown are used only to pick the optional source notice, which goes on
    /// the outer and margin blocks.
    /// </summary>
    private void RefreshHandStampShapeBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HandStampEvaluation? current,
        bool pending,
        HandStampEvaluation? source,
        CadPartSetTemplateInstance shown)
    {
        var verdict = HandStampSourceNotice(current, pending, source, shown, "shape");
        DeskPlateNotice[] notice = verdict is null ? [] : [verdict];
        // The draft counts as ready only when its error list exists and is empty, so a missing
        // edit session or missing error list disables the commands.
        var ready = _hstEdit?.DraftErrors is { Count: 0 };
        var editable = ready && !IsHandStampImportPending;
        var busy = CadTexts["Design.HandStamp.Panel.DraftFirst"];
        // When the action buttons are disabled, the text passed with them names the import as the
        // cause if one is pending, and otherwise the draft.
        var actionBusy = IsHandStampImportPending ? CadTexts["Design.HandStamp.Panel.ImportBusy"] : busy;

        var polarity = HandStampParameterResolver.Polarity(values);
        // Only "neg" selects the negative phrase, and every other polarity value, including null,
        // shows the positive one.
        var polICur = polarity == "neg"
            ? "pol.neg.sub" : "pol.pos.sub";
        var polLines = new List<DeskPlateLine>
        {
            new(CadTexts["Design.HandStamp.Pol.Current"],
                HandStampPhraseText(polICur, []), "Design.HandStamp.Pol.Current"),
        };
        var polDir = HstLayerLine(source, "dir", "Design.HandStamp.Pol.Status");
        if (polDir is not null) polLines.Add(polDir);
        vm.SetBlock("pol-readout", HstReadout("pol-readout", polLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Pol.Rule"], "Design.HandStamp.Pol.Rule")]));

        var argLines = new List<DeskPlateLine>();
        argLines.Add(new DeskPlateLine(
            CadTexts["Design.HandStamp.Outer.Current"],
            CadTexts.Format("Design.HandStamp.Outer.CurrentValue",
                HandStampChoiceName("o.src", HandStampParameterResolver.OuterSource(values)),
                HandStampOuterName(values)),
            "Design.HandStamp.Outer.Current"));
        var svg = HandStampParameterResolver.SvgOutline(values);
        // An SVG resource is reported as kept only when its keep flag is set and its resource is
        // present in _hstSvgSources.
        if (svg is not null)
            argLines.Add(new DeskPlateLine(
                CadTexts["Design.HandStamp.Outer.Svg"],
                CadTexts.Format("Design.HandStamp.Resource.SvgValue",
                    svg.Name, svg.Resource,
                    CadTexts[svg.Keep && _hstSvgSources.ContainsKey(svg.Resource)
                        ? "Design.HandStamp.Resource.Kept"
                        : "Design.HandStamp.Resource.NotKept"]),
                "Design.HandStamp.Outer.Svg"));
        var drawing = HandStampParameterResolver.Drawing(values);
        if (drawing is not null)
            argLines.Add(new DeskPlateLine(
                CadTexts["Design.HandStamp.Outer.Draw"],
                CadTexts.Format("Design.HandStamp.Outer.DrawValue", drawing.Rings.Count),
                "Design.HandStamp.Outer.Draw"));
        // The size lines come from the evaluated source rather than from values, so they appear
        // only after an evaluation has produced dimensions.
        if (source?.Dims is { } d)
        {
            argLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Size.Face"], HstT2(d.Face), "Design.HandStamp.Size.Face"));
            if (source.Drawable)
                argLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Size.Envelope"], HstT3(source.EnvelopeSize), "Design.HandStamp.Size.Envelope"));
            var sizeStatus = HstLayerLine(source, "geom", "Design.HandStamp.Size.Status");
            if (sizeStatus is not null) argLines.Add(sizeStatus);
        }
        var sizeNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info,
                CadTexts.Format("Design.HandStamp.Size.Rule",
                    HandStampParameterResolver.R(90d, 2)),
                "Design.HandStamp.Size.Rule"),
        };
        if (source is { Default90: true })
            sizeNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Size.Over90"], "Design.HandStamp.Size.Over90"));
        var outerId = "outer-source";
        // currentShape is filled only for the "lib" outer source. Otherwise it is empty, and a
        // chip is marked current only if its key matches.
        var currentShape = HandStampParameterResolver.OuterSource(values) == "lib"
            ? HandStampParameterResolver.OuterLibraryKey(values) : "";
        var outerVm = HstReadout(outerId, argLines, sizeNotices
            .Concat(notice).Concat(HandStampImportNotices("outer")));
        // One chip per parameter shape. Chips are clickable only when the draft is ready, and the
        // click discards the task returned by the async shape change.
        outerVm.Chips =
        [
            .. HandStampTemplateDefinition.ParamShapes.Select(s => new DeskPlateChip(
                HandStampShapeName(s.Key), "", "Design.HandStamp.Shape." + s.Key,
                ready ? new RelayCommand(() => _ = ChangeHandStampShapeAsync(s.Key)) : null,
                s.Key == currentShape)),
        ];
        // Import and 2D-edit actions get commands only when editable, followed by any actions
        // HandStampImportActions adds for the outer target.
        outerVm.Actions =
        [
            .. new[]
            {
                new DeskPlateAction(
                    CadTexts["Design.HandStamp.Outer.ImportSvg"],
                    editable ? new RelayCommand(() => ImportHandStampSvg("outer")) : null,
                    "Design.HandStamp.Import.Outer",
                    "ghost",
                    actionBusy),
                new DeskPlateAction(
                    CadTexts["Design.HandStamp.Outer.Edit2D"],
                    editable ? new RelayCommand(() => OpenHandStamp2D("outer")) : null,
                    "Design.HandStamp.Edit2D.Outer",
                    "ghost",
                    actionBusy),
            },
            .. HandStampImportActions("outer", values),
        ];
        vm.SetBlock(outerId, outerVm);

        var marginLines = new List<DeskPlateLine>();
        var model = source?.Model;
        if (model is not null)
        {
            // The face line shows the width and height of the bounds of model.I together with its
            // area. It is skipped when Bounds returns null.
            if (TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(model.I) is { } face)
                marginLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Margin.Face"],
                    CadTexts.Format("Design.HandStamp.Margin.AreaValue",
                    HstT2([face.Width, face.Height]),
                    HstMm3(TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Area(model.I))),
                    "Design.HandStamp.Margin.Face"));
            // Source cannot be null here because model came from it. The allowed line pairs the
            // source's allowed dimensions with the model's AreaA.
            if (source!.Dims?.Area is { } area)
                marginLines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Margin.Allowed"],
                    CadTexts.Format("Design.HandStamp.Margin.AreaValue", HstT2(area), HstMm3(model.AreaA)),
                    "Design.HandStamp.Margin.Allowed"));
        }
        // The margin block is always set, even with no lines, and carries the margin rule plus the
        // optional source notice.
        vm.SetBlock("margin-readout", HstReadout("margin-readout", marginLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.Margin.Rule"], "Design.HandStamp.Margin.Rule"),
             .. notice]));
    }
}
