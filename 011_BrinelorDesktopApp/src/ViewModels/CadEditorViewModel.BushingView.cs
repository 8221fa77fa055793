/*
 * Holds the bushing view state (mode, progress, section, block source and notices, last observed
 * model) and keeps it in step with the document. ResetBushingView returns it to "whole" at 0 and
 * clears the overlay and bar. RefreshBushingObservation rebuilds bar and overlay and requests a
 * new preview when the displayed model object changes in a model-dependent mode.
 * SyncBushingObservation does nothing while editing, refreshes while an instance is observed, and
 * resets only when some state is not default. RefreshBushingViewBlocks fills the status line and
 * issue notices of the "P" layer from a source evaluation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CADエディター ViewModel の機能分割部分。
/// ブシュの見せ方バー・工程バー・工程ブロックはここへ分けた。2D・3Dの断面まで広げず、
/// 状態と見せ方バーの分割を目的とする（task 47P）。
/// </summary>
public sealed partial class CadEditorViewModel
{

    /// <summary>工程の進み（%）。</summary>
    private int _bshProgress;

    /// <summary>ブロックの出所と通知。</summary>
    private BushingEvaluation? _bshBlockSource;
    private DeskPlateNotice? _bshBlockNotice;

    /// <summary>最後に観察した模型。変わったら経路・印刷の見せ方を出し直す。</summary>
    private BushingEvaluation? _bshObservedModel;

    /// <summary>現在の見せ方。</summary>
    internal string BushingViewMode => _bshViewMode;
    /// <summary>バーの寸度。</summary>
    internal int BushingCurrentProgress => _bshProgress;

    /// <summary>見せ方・工程・断面を出しません状態へ戻す。</summary>
    private void ResetBushingView()
    {
        // "whole" is a mode for which BushingMemberMatrix yields no transform, so a reset view is
        // unposed.
        _bshViewMode = "whole";
        _bshProgress = 0;
        _bshSection = "";
        _bshLastFieldGroup = "bore";
        _bshBlockSource = null;
        _bshBlockNotice = null;
        _bshBlockStatus = [];
        _bshBlockIssues = [];
        _bshObservedModel = null;
        BushingView.ClearOverlay();
        BushingView.ClearBar();
    }

    /// <summary>観察を出し直し、プレビューを改める。</summary>
    private void NormalizeBushingView()
    {
        RefreshBushingObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>観察対象の見せ方バーと重ね表示を改める。模型が変わったら経路・印刷の見せ方を出し直す。</summary>
    private void RefreshBushingObservation()
    {
        var instance = BushingObservedInstance(_session.Document);
        var model = BushingDisplayedModel(instance);
        // Warming starts only outside editing, when an instance is observed but has no model yet.
        if (_bshEdit is null && instance is not null && model is null)
            WarmBushing(instance);
        RefreshBushingViewBar(instance, model);
        RefreshBushingViewOverlay(instance, model);
        // Identity comparison: any new evaluation object counts as a change. Only "path" and
        // "print" poses depend on the model, so only they trigger a new preview.
        if (!ReferenceEquals(model, _bshObservedModel))
        {
            _bshObservedModel = model;
            if (_bshViewMode == "path" || _bshViewMode == "print")
                SchedulePreviewRefresh(true);
        }
    }

    /// <summary>文書の観察対象に合わせる。対象がなくなったら見せ方を戻す。</summary>
    internal void SyncBushingObservation()
    {
        // Editing owns the view, so document syncs are ignored meanwhile.
        if (_bshEdit is not null) return;
        if (BushingObservedInstance(_session.Document) is not null)
        {
            RefreshBushingObservation();
            return;
        }
        // When everything is already default, the reset and both refreshes are skipped.
        if (_bshViewMode == "whole" && _bshProgress == 0 && _bshSection.Length == 0
            && !BushingView.IsOverlay && !BushingView.IsBar)
            return;
        // The state is reset before the preview and dimensions are rebuilt, so both read default
        // values.
        ResetBushingView();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>ブロックを組む。固有の状態は従来どおり、描画だけをカードに委ねる（task 48K）。</summary>
    private void RefreshBushingViewBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BushingEvaluation? current, bool pending, BushingEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        _bshBlockSource = source;
        _bshBlockNotice = BushingSourceNotice(current, pending, source, shown, "path");
        var built = new List<DeskPlateLine>();
        // A status line appears only when the "P" status text is non-empty.
        if (source?.Status is { } bushingStatus
            && bushingStatus.Of("P") is { Length: > 0 } bushingPathStatus)
        {
            built.Add(new(
                BushingLayerName("P"),
                BushingStatusText(bushingStatus, "P"),
                "Design.Bushing.Path.Layer")
            { WrapLabel = true });
        }
        _bshBlockStatus = built;
        var issues = new List<DeskPlateNotice>();
        if (source is not null)
        {
            // At most the first four "P" issues are shown. Errors map to danger, warnings to
            // warning, anything else to info.
            foreach (var issue in source.Issues.Where(i => i.Layer == "P").Take(4))
            {
                issues.Add(new(
                    issue.IsError ? PpNoticeKind.Danger : issue.IsWarning ? PpNoticeKind.Warning : PpNoticeKind.Info,
                    BushingIssueText(issue),
                    "Design.Bushing.Path.Issue." + issue.Code));
            }
        }
        _bshBlockIssues = issues;
        RefreshBushingProcessBlock(vm, source);
    }

    /// <summary>観察中の部品のカードへ出すチップ。</summary>
    private IReadOnlyList<DeskPlateChip> BushingObservationChips(CadPartSetTemplateInstance instance)
        => BushingCardChips(instance);

    /// <summary>観察中の部品のカードへ出す行。</summary>
    private IEnumerable<DeskPlateLine> BushingItemObservationLines(CadPartSetTemplateInstance instance)
        => BushingCardLines(instance);
}
