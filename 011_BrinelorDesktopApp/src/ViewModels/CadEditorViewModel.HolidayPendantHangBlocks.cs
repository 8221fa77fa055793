/*
 * Builds three readout blocks (hole checks, rope fit, and path steps) from a holiday pendant model
 * and hands each to the settings view model with SetBlock. All content comes from `source`, while
 * `current`, `pending` and `shown` only feed the shared source notice that is appended to every
 * block. A progress control and a hole selector are created on the first refresh and reused on
 * later ones. Small helpers map fit states to text and tone and supply the hole choices for the
 * selector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Created lazily with ??= on first use, so each later refresh reconfigures the same instance
    /// through Show instead of building a new one.
    /// </summary>
    private DeskPlateProgress? _hpdPathProgress;
    private DeskPlateSelector? _hpdHoleSelector;

    private void RefreshHolidayPendantHangBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantModel? current, bool pending, HolidayPendantModel? source, CadPartSetTemplateInstance shown)
    {
        // 세 화제가 한 줄로 합쳐지던 조합 요약을 (1) 구멍을 찍을 때의 숫자 + 판정,
        // (2) 끈이 맞는지(줄 규칙·되감기)와 비울 대상, (3) 다음에 보낼 경로로 나눕니다.
        var sourceNotice = HolidayPendantSourceNotice(current, pending, source, shown, "hang");
        // When there is no source notice this is an empty array, so the spreads below add nothing
        // to the three blocks.
        var holeSourceNotices = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };
        var hole = HpdBlock("hole-readout");
        HpdClear(hole);
        var holeLines = new List<DeskPlateLine>();
        if (source is not null)
        {
            // One line per hole check, where the shown diameter is R * 2 (R 3 gives 6). Colons in
            // the id become dots in the automation key, so "a:b" gives
            // "Design.HolidayPendant.Hole.a.b".
            foreach (var check in source.HoleChecks)
                holeLines.Add(new(HolidayPendantArgumentText(check.Name),
                    CadTexts.Format("HolidayPendant.Hole.Value", HpMm(check.R * 2), HpMm(check.Net), HolidayPendantArgumentText(check.Which), CadTexts["HolidayPendant.Hole.State." + check.State]),
                    "Design.HolidayPendant.Hole." + check.Id.Replace(':', '.')));
            var currentCheck = source.HoleChecks.FirstOrDefault();
            // Only the first check gets a figure, and only when the model is drawable; otherwise
            // this pass sets no figure fields.
            if (currentCheck is not null && source.Drawable)
            {
                hole.Figure = HolidayPendantHoleFigure(source, currentCheck, out var holeAccent);
                hole.FigureAccent = holeAccent;
                hole.FigureCaption = CadTexts["HolidayPendant.Hole.FigureCaption"];
            }
        }
        hole.Lines = holeLines;
        hole.Notices =
        [
            new(PpNoticeKind.Info, CadTexts["HolidayPendant.Hole.Rule"], "Design.HolidayPendant.Hole.Rule"),
            .. holeSourceNotices,
        ];
        vm.SetBlock("hole-readout", hole);

        var rope = HpdBlock("rope-readout");
        HpdClear(rope);
        rope.Caption = CadTexts["HolidayPendant.Rope.Target"];
        rope.Selector = HolidayPendantHoleSelector(values);
        var statuses = new List<DeskPlateStatusRow>();
        var ropeLines = new List<DeskPlateLine>();
        var fit = source?.Fit;
        if (fit is not null)
        {
            // An unused rope adds a "not used" line, but the fit items below are still listed.
            if (fit.Off)
                ropeLines.Add(new(CadTexts["HolidayPendant.Rope.Use"], CadTexts["HolidayPendant.Rope.NotUsed"], "Design.HolidayPendant.Rope.Use"));
            // At most 8 items are shown. The index is part of the key so items that share a Type
            // still get distinct keys.
            foreach (var (item, index) in fit.Items.Select((item, index) => (item, index)).Take(8))
                statuses.Add(new(HolidayPendantArgumentText(item.Name), HolidayPendantFitState(item.State), HolidayPendantFitReading(item), HolidayPendantFitTone(item.State), "Design.HolidayPendant.Rope." + item.Type + "." + index.ToString(CultureInfo.InvariantCulture)));
            // `source` is non-null here because `fit` was read from it.
            if (source!.Status.Has("fit")) ropeLines.Add(new(UiTexts["HolidayPendant.Arg.layer.fit"], HolidayPendantStatusDetail(source.Status, "fit"), "Design.HolidayPendant.Rope.Status"));
        }
        rope.Lines = ropeLines;
        rope.Statuses = statuses;
        var ctlClear = _hpdEdit?.DraftErrors;
        // The suggest command exists only when draft errors are known and empty, "r.use" is on,
        // the source is ok and the hole is on. If `_hpdEdit` is null, `ctlClear` is null and the
        // action is disabled.
        var snapCanSum = ctlClear is not null && ctlClear.Count == 0
                                       && TorviNia.Core.Templates.HolidayPendantParameterResolver.B(values, "r.use")
                                       && TorviNia.Core.Templates.HolidayPendantParameterResolver.SourceOk(values)
                                       && TorviNia.Core.Templates.HolidayPendantParameterResolver.HoleOn(values);
        rope.Actions =
        [
            new(CadTexts["HolidayPendant.Rope.Suggest"], snapCanSum ? new AsyncRelayCommand(SuggestHolidayPendantHoleAsync) : null, "Design.HolidayPendant.Rope.Suggest", "soft", CadTexts["HolidayPendant.Rope.SuggestDisabled"]),
        ];
        rope.Notices =
        [
            new(PpNoticeKind.Info, CadTexts["HolidayPendant.Rope.Rule"], "Design.HolidayPendant.Rope.Rule"),
            .. holeSourceNotices,
        ];
        vm.SetBlock("rope-readout", rope);

        var path = HpdBlock("path-readout");
        HpdClear(path);
        var pathNotices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["HolidayPendant.Path.Rule"], "Design.HolidayPendant.Path.Rule") };
        if (source is not null)
        {
            var view = HolidayPendantPaths.View(source.Path, source.Rope);
            path.Caption = HolidayPendantArgumentText(HolidayPendantPaths.GroupSummary(source.Path));
            var pathLines = new List<DeskPlateLine>
            {
                new(CadTexts["HolidayPendant.Path.Overview"], HolidayPendantArgumentText(view.Item2), "Design.HolidayPendant.Path.Overview"),
                new(CadTexts["HolidayPendant.Path.Current"], HolidayPendantArgumentText(HolidayPendantPaths.At(source.Path, _hpdProgress).Label), "Design.HolidayPendant.Path.Current"),
            };
            var procPath = source.Path;
            // Per-step lines are added only when SA is present.
            if (procPath is not null && procPath.SA is not null)
            {
                foreach (var (code, step) in procPath.Steps)
                    pathLines.Add(new(UiTexts[HolidayPendantArgKey("proc." + code)], HolidayPendantArgumentText(step.Label), "Design.HolidayPendant.Path.Step." + code));
            }
            if (source.Status.Has("path")) pathLines.Add(new(UiTexts["HolidayPendant.Arg.layer.path"], HolidayPendantStatusDetail(source.Status, "path"), "Design.HolidayPendant.Path.Status"));
            path.Lines = pathLines;
            path.Actions =
            [
                .. HolidayPendantPaths.Actions
                    .Select(a => ((string n, int v))(a.Item1, (int)Math.Round(a.Item2)))
                    .Select(a => new DeskPlateAction(
                        CadTexts.Format("HolidayPendant.Action.Label", UiTexts[HolidayPendantArgKey("seq." + a.n)], a.v),
                        new RelayCommand(() => SetHolidayPendantProgress(a.v)), "Design.HolidayPendant.Action." + a.n, _hpdViewMode == "path" && _hpdProgress == a.v ? "soft" : "ghost", "")),
            ];
            var pathProgress = _hpdPathProgress ??= new("Design.HolidayPendant.Path.Progress", SetHolidayPendantProgress);
            // The label names the step that StepOf returns for the current progress, through its
            // third tuple element.
            pathProgress.Show(_hpdProgress, CadTexts.Format("HolidayPendant.Path.ProgressLabel", _hpdProgress, UiTexts[HolidayPendantArgKey("seq." + HolidayPendantPaths.StepOf(_hpdProgress).Item3)]));
            path.Progress = pathProgress;
            var procForFigure = source.Path;
            // The figure is drawn only when SA is present, yet the caption is set either way.
            if (procForFigure is not null && procForFigure.SA is not null) HolidayPendantPathFigure(procForFigure, path);
            path.FigureCaption = CadTexts["HolidayPendant.Path.FigureCaption"];
        }
        path.Notices = [.. pathNotices, .. holeSourceNotices];
        vm.SetBlock("path-readout", path);
    }

    /// <summary>
    /// Any state other than the three known ones shows the "unk" text.
    /// </summary>
    private static string HolidayPendantFitState(string state) => UiTexts[state switch
    {
        "clear" => "HolidayPendant.Arg.pw.ok",
        "touch" => "HolidayPendant.Arg.pw.touch",
        "hit" => "HolidayPendant.Arg.pw.hit",
        _ => "HolidayPendant.Arg.pw.unk",
    }];

    /// <summary>
    /// Unknown states get Warning, so they never appear as Success.
    /// </summary>
    private static PpSemanticTone HolidayPendantFitTone(string state) => state switch
    {
        "hit" => PpSemanticTone.Danger,
        "touch" => PpSemanticTone.Notice,
        "clear" => PpSemanticTone.Success,
        _ => PpSemanticTone.Warning,
    };

    private static string HolidayPendantFitReading(HolidayPendantFitItem item)
    {
        var state = HolidayPendantFitState(item.State);
        var name = UiTexts[item.Type == "tgt" ? "HolidayPendant.Rope.TargetMargin" : "HolidayPendant.Rope.MaterialClear"];
        // With a numeric G the reading shows the gap and U. With no G but a non-empty Why it shows
        // the reason. Otherwise it is just the state text.
        return item.G switch
        {
            double gap => UiTexts.Format("HolidayPendant.Rope.ItemValue", name, HpMm4(gap), HpMm4(item.U), state),
            _ when !string.IsNullOrEmpty(item.Why) => UiTexts.Format("HolidayPendant.Rope.ItemWhy", name, state, HolidayPendantArgumentText(item.Why!)),
            _ => state,
        };
    }

    private IReadOnlyList<(string id, string name)> HolidayPendantHoleOptions(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Falls back to the last model when the current one cannot be built; with neither, the
        // list is empty.
        var m = HolidayPendantCurrentModel(values) ?? _hpdLastModel;
        return m is null ? Array.Empty<(string, string)>() : [.. m.Holes.Select(h => (h.Id, h.Name))];
    }

    private DeskPlateSelector HolidayPendantHoleSelector(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var selector = _hpdHoleSelector ??= new("Design.HolidayPendant.Rope.TargetHole", CadTexts["HolidayPendant.Rope.Target"], SetHolidayPendantTargetHole);
        // The chosen hole id is read from the "r.hole" parameter.
        var key = TorviNia.Core.Templates.HolidayPendantParameterResolver.T(values, "r.hole");
        var options = HolidayPendantHoleOptions(values);
        var list = options.Select(h => new DeskPlateSelectorOption(h.id, HolidayPendantArgumentText(h.name), false)).ToList();
        if (options.All(h => h.id != key)) // 지금 고른 id가 현재 모양에 없음 = 모양을 바꾼 뒤에도 남은 이전 선택
            list.Insert(0, new DeskPlateSelectorOption(key, CadTexts.Format("HolidayPendant.Rope.Stale", key), true));
        selector.Show(list, key, CadTexts["HolidayPendant.Rope.Target"]);
        return selector;
    }
}
