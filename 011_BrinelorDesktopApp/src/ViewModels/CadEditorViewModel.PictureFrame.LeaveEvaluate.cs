/*
 * Manages how the CAD editor leaves, focuses and evaluates a picture-frame template edit.
 * Selection changes and navigation targets are checked against the edit's applied and output
 * state, and the user is asked before unfinished changes are discarded. Field and tab ids map to
 * dimension-highlight groups. Parameters resolve against a frame model that is evaluated on
 * background tasks, and fix suggestions are found the same way. Each background run is keyed by
 * the parameter input key plus the device key, and starting a new key cancels the previous token
 * source. Results are applied only while the same panel and key are still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Views;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // 选中其它对象时离开相框编辑：选的仍是相框自身零件则只聚焦对应角色；
    // 未应用的修改阻止切换；未完成的修改先询问。
    private bool TryLeavePictureFrameForItems(IReadOnlyCollection<Guid> itemIds)
    {
        // No frame edit is open, so there is nothing to leave and the new selection may go ahead;
        // a false return holds the selection back.
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _pfrEdit;
        if (edit == null)
        {
            return true;
        }
        // A non-empty selection made only of the frame's own items keeps the edit open. An empty
        // selection skips this branch and goes through the leave checks.
        if (itemIds.Count > 0 && itemIds.All(_pfrItemIds.ContainsValue))
        {
            if (itemIds.Count == 1)
            {
                // Reverse lookup from item id to role; the All check above guarantees a match, so
                // a single selected frame item always focuses its role.
                string? role = _pfrItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key;
                if (role != null)
                {
                    FocusPictureFrameRole(role);
                }
            }
            return true;
        }
        // Changes that are not applied block the switch outright, with only a status message; the
        // panel is assumed to exist whenever an edit does.
        if (!edit.IsApplied)
        {
            _pfrPanel!.SetStatusResource("PictureFrame.Host.PreviewSwitchBlocked");
            return false;
        }
        // An edit that can already be output closes without asking.
        if (edit.CanOutput)
        {
            ClosePictureFrame();
            return true;
        }
        // The dialog runs without being awaited and the selection is refused for now; if the user
        // chooses discard, AskLeavePictureFrameAsync applies the selection itself.
        _ = AskLeavePictureFrameAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeavePictureFrameAsync(Guid[] targetItems)
    {
        // Only the "discard" answer proceeds; "continue", a dismissed dialog or a null result all
        // keep the edit open unchanged.
        string? choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.PictureFrame"],
            CadTexts["PictureFrame.Host.SwitchBody"], "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")], null, null, true, null);
        if (choice != "discard")
        {
            return;
        }
        ClosePictureFrame();
        // The requested items are selected only if every one still exists in the session after
        // closing. An empty or partly stale target list clears the selection instead.
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
        {
            SelectDesignItems(targetItems);
        }
        else
        {
            ClearDesignItemSelection();
        }
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    private async Task<bool> LeavePictureFrameAsync(string target)
    {
        // Returns whether the caller may go on to the target. It prompts only when an edit exists,
        // cannot yet be output and has a panel; otherwise the edit is closed at once.
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _pfrEdit;
        if (edit != null && !edit.CanOutput && _pfrPanel != null)
        {
            string body = CadTexts.Format("Template.Host.LeaveBody", _pfrName, TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.PictureFrame", edit.Committed), target);
            string? choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.PictureFrame"], body,
                "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")], null, null, true, null);
            // 询问期间编辑会话已被别处关闭或替换。
            if (!ReferenceEquals(edit, _pfrEdit))
            {
                // The edit was closed or replaced while the dialog was open: proceed only if no
                // frame edit remains, since a newer edit must not be dropped by this answer.
                return _pfrEdit == null;
            }
            if (choice != "discard")
            {
                return false;
            }
            ClosePictureFrame();
            return true;
        }
        ClosePictureFrame();
        return true;
    }

    public void FocusPictureFrameRole(string role)
    {
        // The role must belong to the member list of the style resolved from the current values;
        // any other role is ignored.
        if (_pfrPanel == null
            || !PictureFrameTemplateDefinition.Members(PictureFrameParameterResolver.Style(PictureFrameValues())).Contains(role))
        {
            return;
        }
        // A set region also counts as a change, so refocusing the same role still clears the
        // region and raises both notifications.
        bool changed = _pfrFocusRole != role || _pfrRegion != null;
        _pfrFocusRole = role;
        if (!changed)
        {
            return;
        }
        _pfrRegion = null;
        OnPropertyChanged("PictureFrameFocusRole");
        OnPropertyChanged("PictureFrameRegion");
        RefreshPictureFramePanel();
        RefreshViewportDimensions();
    }

    // 相框尺寸分组：自动 + 照片/外形/卡槽/固定/装裱/整体。
    private static ViewportDimensionGroupOption[] PictureFrameDimensionGroups
        => DimensionGroups("picture-frame", ("auto", "Template.Dim.Group.AutoShort"),
            ("photo", "PictureFrame.Dim.Group.Photo"), ("shape", "PictureFrame.Dim.Group.Shape"),
            ("slot", "PictureFrame.Dim.Group.Slot"), ("keep", "PictureFrame.Dim.Group.Keep"),
            ("mount", "PictureFrame.Dim.Group.Mount"), ("overall", "PictureFrame.Dim.Group.Overall"));

    // 尺寸标注目标：编辑中取相框主体零件；否则仅在没有其它模板编辑、且唯一选中的是相框零件时。
    private Guid? PictureFrameDimensionTarget()
    {
        // During an edit the "frame" role item is preferred, else the first mapped item. The cast
        // to Guid? makes an empty map give null rather than an empty Guid.
        if (_pfrEdit != null)
        {
            return _pfrItemIds.TryGetValue("frame", out Guid frame)
                ? frame
                : _pfrItemIds.Values.Cast<Guid?>().FirstOrDefault();
        }
        // Outside the frame edit, any other open template edit, or a selection that is not exactly
        // one item, gives no target.
        if (_pcoEdit != null || _plqEdit != null || _hpdEdit != null || _ffgEdit != null || _pclEdit != null
            || _plnEdit != null || _pltEdit != null || _shwEdit != null || _tcapEdit != null || _kplEdit != null
            || _lhkEdit != null || _bgcEdit != null || _tbrEdit != null || _srkEdit != null || _sdhEdit != null
            || _hphEdit != null || _windEdit != null || _clipEdit != null || _standEdit != null || _lidEdit != null
            || _penEdit != null || _trayEdit != null || _boxEdit != null || _doorEdit != null || _labelEdit != null
            || _deskEdit != null || _nameplateEdit != null
            || _selectedDesignItemIds is not { Length: 1 } selected)
        {
            return null;
        }
        Guid id = selected[0];
        // The single selected item is used only when its part set's template id is
        // "decor.picture-frame".
        return _session.FindPartSetByItem(id, true)?.Instance.TemplateId == "decor.picture-frame" ? id : null;
    }

    // 编辑中取最近的 tab/字段分组，否则为整体。
    private string PictureFrameAutoGroup
        => _pfrEdit != null ? _pfrLastFieldGroup : "overall";

    /// <summary>Tab 标识到预览高亮分组。</summary>
    private static string PictureFrameTabGroup(string tab) => tab switch
    {
        "shape" => "photo",
        "mount" => "mount",
        _ => "overall",
    };

    /// <summary>
    /// Maps an edited field to a highlight group by exact id, then by ordinal prefix; unknown
    /// fields keep the current group. For example "hw.x" gives "keep", and "zz" with current "slot"
    /// stays "slot".
    /// </summary>
    private static string PictureFrameFieldGroup(string field, string current) => field switch
    {
        "use" or "f.e" or "f.R" or "f.tf" => "shape",
        "f.rw" => "photo",
        _ when field.StartsWith("ph.", StringComparison.Ordinal) || field.StartsWith("k.", StringComparison.Ordinal)
            || field.StartsWith("pm.", StringComparison.Ordinal) || field.StartsWith("sv.", StringComparison.Ordinal)
            => "photo",
        _ when field.StartsWith("s.", StringComparison.Ordinal) || field.StartsWith("b.", StringComparison.Ordinal)
            || field.StartsWith("r.", StringComparison.Ordinal) => "slot",
        _ when field.StartsWith("kp.", StringComparison.Ordinal) || field.StartsWith("hw.", StringComparison.Ordinal)
            => "keep",
        _ when field.StartsWith("d.", StringComparison.Ordinal) || field.StartsWith("dk.", StringComparison.Ordinal)
            || field.StartsWith("cg.", StringComparison.Ordinal) || field.StartsWith("w.", StringComparison.Ordinal)
            || field.StartsWith("ws.", StringComparison.Ordinal) || field == "wall.use"
            => "mount",
        _ => current,
    };

    // 切 tab → 记录该 tab 的分组并立即重绘尺寸标注。
    private void PictureFramePanelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores other properties, events from a panel that is no longer current, and a null tab.
        if (e.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _pfrPanel)
            || _pfrPanel?.SelectedTab is not { } tab)
        {
            return;
        }
        // The tab's group becomes the last field group, which PictureFrameAutoGroup returns while
        // editing.
        _pfrLastFieldGroup = PictureFrameTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    // ==== Resolver 快速路径 ====
    // 缺参或 type/allowlist/unknown/非数值键的 finite 错误时直接返回校验问题；
    // 否则保留各参数的 Minimum/Maximum，标出可见键为 IsActive，问题取自当前模型。
    private TemplateParameterResolution PictureFrameResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Works on an ordinal copy, so FillMissingSources never alters the caller's dictionary.
        var copy = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
        PictureFrameTemplateDefinition.FillMissingSources(copy);
        ParametricTemplateDefinition def = PictureFrameTemplateDefinition.Definition;
        // Every field starts inactive, carrying its definition's minimum and maximum.
        var fields = def.Parameters.ToDictionary(static p => p.Id,
            static p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        IReadOnlyList<TemplateValidationIssue> issues = TemplateParameterValidator.Validate(def, copy).Issues;
        var empty = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        // Missing parameters, or type, allowlist or unknown issues, return the validator's issues
        // with all fields left inactive. A "finite" issue stops here only for keys outside
        // NumberKeys; for number keys the model path below is taken.
        if (def.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || issues.Any(static i => i.Code is "allowlist" or "unknown" or "type"
                || i.Code == "finite" && !PictureFrameTemplateDefinition.NumberKeys.Contains(i.ParameterId)))
        {
            return new TemplateParameterResolution(copy, fields, issues.ToArray(), empty);
        }
        // Visible keys become active; visible keys that the definition lacks are skipped.
        foreach (string field in PictureFrameParameterResolver.VisibleKeys(copy))
        {
            if (fields.TryGetValue(field, out TemplateResolvedField value))
            {
                fields[field] = value with { IsActive = true };
            }
        }
        PictureFrameModel? orig = PictureFrameCurrentModel(copy);
        if (orig == null)
        {
            // 当前模型尚不可用：不报问题。
            return new TemplateParameterResolution(copy, fields, Array.Empty<TemplateValidationIssue>(), empty);
        }
        // Issues come from the evaluated model, not from the validator.
        return new TemplateParameterResolution(copy, fields, orig.Issues.ToArray(), empty);
    }

    // 命中缓存同步返回；否则每个输入键只启动一次后台解算，期间返回上次模型作占位，
    // 完成后刷新面板与尺寸标注。
    private (PictureFrameModel Model, bool Placeholder) PictureFrameModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A cache hit returns synchronously, is not a placeholder and becomes the last model.
        PictureFrameDevice device = PictureFrameCurrentDevice();
        PictureFrameModel? cached = PictureFrameEvaluator.TryCached(values, device, null);
        if (cached != null)
        {
            _pfrLastModel = cached;
            return (cached, false);
        }
        string key = PictureFrameParameterResolver.InputKey(values) + "|" + device.Key;
        // The same key while its evaluation is still pending starts nothing new. Without a panel
        // no evaluation starts either, but the last model is still returned as a placeholder.
        if (key != _pfrEvalKey)
        {
            TemplateSettingsViewModel? vm = _pfrPanel;
            if (vm != null)
            {
                _pfrEvalCancel?.Cancel();
                CancellationTokenSource cts = _pfrEvalCancel = new CancellationTokenSource();
                _pfrEvalKey = key;
                // The snapshot keeps later edits to the caller's dictionary out of the background
                // run.
                var snapshot = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
                _pfrEvaluation = EvaluatePictureFrameInBackgroundAsync(vm, snapshot, key, device, cts.Token);
            }
        }
        return (_pfrLastModel, true);
    }

    private async Task EvaluatePictureFrameInBackgroundAsync(TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values, string key,
        PictureFrameDevice device, CancellationToken token)
    {
        try
        {
            PictureFrameModel model = await Task.Run(
                () => PictureFrameEvaluator.EvaluateCached(values, device, null, token), token);
            // A result from a cancelled run, a replaced panel or a superseded key is dropped.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _pfrPanel) || _pfrEvalKey != key)
            {
                return;
            }
            _pfrLastModel = model;
            // Clearing the key lets a later cache miss start a fresh evaluation.
            _pfrEvalKey = null;
            vm.RefreshResolution();
            RefreshPictureFramePanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // 键已变：等下一次刷新用真解算。
        }
        catch (Exception error) when (error is InvalidOperationException or System.IO.InvalidDataException
            or ArgumentException)
        {
            // A failure from a stale run is ignored, so it does not overwrite the current status.
            if (!ReferenceEquals(vm, _pfrPanel) || _pfrEvalKey != key)
            {
                return;
            }
            // 解算失败按失败状态展示，并清等待闸。
            _pfrEvalKey = null;
            vm.SetFailureStatus(error, false);
        }
    }

    // 模型有错误时的修正建议：按输入键缓存，未命中时后台查找，期间返回空占位。
    private (IReadOnlyList<PictureFrameFix> Fixes, bool Placeholder) PictureFrameFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameModel model)
    {
        // A model without errors has no fixes, and this is not a placeholder.
        if (!model.Errors.Any())
        {
            return (Array.Empty<PictureFrameFix>(), false);
        }
        PictureFrameDevice device = PictureFrameCurrentDevice();
        string key = PictureFrameParameterResolver.InputKey(values) + "|" + device.Key;
        // The cache holds one entry: the key and the fixes found for it.
        if (_pfrFixes is { } cache && cache.Item1 == key)
        {
            return (cache.Item2, false);
        }
        TemplateSettingsViewModel? vm = _pfrPanel;
        // A new search starts when none is pending or the key changed. A pending search for the
        // same key is left to finish.
        if (vm != null && (_pfrFixCancel == null || _pfrFixKey != key))
        {
            _pfrFixCancel?.Cancel();
            CancellationTokenSource cts = _pfrFixCancel = new CancellationTokenSource();
            _pfrFixKey = key;
            var snapshot = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
            _pfrFixTask = FindPictureFrameFixesAsync(vm, snapshot, model, key, device, cts.Token);
        }
        return (Array.Empty<PictureFrameFix>(), true);
    }

    private async Task FindPictureFrameFixesAsync(TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values, PictureFrameModel model,
        string key, PictureFrameDevice device, CancellationToken token)
    {
        try
        {
            // 依次按错误与 warn 级提示查找修正，同一动作只取一次，最多 4 条。
            IReadOnlyList<PictureFrameFix> fixes = await Task.Run<IReadOnlyList<PictureFrameFix>>(() =>
            {
                var ranked = new List<PictureFrameFix>();
                // Errors come first, then warn-level notes, and each action is kept once. The cap
                // is checked only between issues, so Take(4) trims any overflow: 3 fixes plus 3
                // new ones gives 6, trimmed to 4.
                foreach (PictureFrameIssue issue in model.Errors.Concat(model.Notes.Where(static n => n.Level == "warn")))
                {
                    if (ranked.Count >= 4)
                    {
                        break;
                    }
                    foreach (PictureFrameFix fix in PictureFrameFixes.For(values, model, issue, device, null, token))
                    {
                        if (ranked.All(x => x.Action != fix.Action))
                        {
                            ranked.Add(fix);
                        }
                    }
                }
                return ranked.Take(4).ToArray();
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _pfrPanel) || _pfrFixKey != key)
            {
                return;
            }
            // Clearing the cancel source marks the search finished, so a later key change starts a
            // new one.
            _pfrFixes = (key, fixes);
            _pfrFixCancel = null;
            RefreshPictureFramePanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // 键已变：等下一次刷新建议一键修正。
        }
    }

    internal async Task WaitPictureFrameBackgroundAsync()
    {
        // Up to 8 rounds. Each round waits for the current evaluation and fix tasks, with faults
        // and cancellation swallowed by the continuation, then yields so that any follow-up task
        // can be assigned. It stops once both fields still hold the tasks it waited on.
        for (int i = 0; i < 8; i++)
        {
            // 候选评价可在同一刷新请求中依次换取新 task；对选择集而言仍是同一次刷新。
            Task evaluation = _pfrEvaluation, fixes = _pfrFixTask;
            await Task.WhenAll(evaluation, fixes).ContinueWith(_ => { },
                TaskScheduler.Default);
            await Task.Yield();
            if (ReferenceEquals(evaluation, _pfrEvaluation) && ReferenceEquals(fixes, _pfrFixTask))
            {
                return;
            }
        }
    }
}
