/*
 * Handles the closing stages of a cookie-cutter editing session. It can reload the session from a
 * saved instance, ask the user before undo, redo or similar actions when drafts are pending, copy
 * the saved result, finish (rebuild, apply, then close), apply one-click parameter corrections and
 * tear everything down. The methods share the _ccs* fields. Most of them need both the session in
 * _ccsEdit and the panel in _ccsPanel, and the async paths check again after each await that those
 * exact objects are still installed, because a reload or CloseCookieCutter can replace them. The
 * finish path stops early when _ccsFinishRequest or the session Revision changes.
 * CloseCookieCutter increments that counter to void any finish still in flight. Eligibility and
 * output-block methods derive the panel buttons and per-item block messages from session state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>饼干切割器宿主：一次编辑一个单零件组；结果仍以常规模板存放在其 itemset 内。</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>从给定实例重新载入饼干会话，并把它确认为已提交基准。</summary>
    private void ReloadCookieCutterFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        // Both the session and the panel must exist. If either is gone, nothing is reloaded.
        if (_ccsEdit is not { } session || _ccsPanel is not { } panel)
        {
            return;
        }
        // Pending delayed work is cancelled before the session is invalidated and values are
        // reloaded, so a queued step cannot act on the reloaded instance.
        _ccsDelay?.Cancel();
        session.Invalidate();
        InvalidateCookieCutterImport();
        LoadCookieCutterResources(instance, keepSession: true);
        SetCookieCutterValues(instance.Parameters);
        // The flag is reset in finally, so an exception while discarding drafts cannot leave it
        // raised.
        _ccsUpdating = true;
        try
        {
            // ToArray takes a snapshot of the keys, so the loop is not disturbed if ResolveDraft
            // changes DraftErrors.
            foreach (var field in session.DraftErrors.Keys.ToArray())
            {
                session.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _ccsUpdating = false;
        }
        // A ticket is opened with the instance's own fingerprint and accepted at once with that
        // instance as the result. The loaded instance therefore becomes the current result without
        // running a build, and ConfirmCommitted then makes it the committed baseline.
        var (ticket, _) = session.BeginBuild(instance.InputFingerprint);
        session.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        session.ConfirmCommitted(instance);
        _ccsResult = instance;
        _ccsResultVersion = instance.ResultVersion;
        // Maps each output role to its item ID using ordinal keys. ToDictionary throws if two
        // outputs share one role.
        _ccsItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // If the focused role is not among the loaded outputs, focus falls back to "cutter" and
        // the bound property is notified.
        if (!_ccsItemIds.ContainsKey(_ccsFocusRole))
        {
            _ccsFocusRole = "cutter";
            OnPropertyChanged(nameof(CookieCutterFocusRole));
        }
        _ccsCandidate = null;
        _ccsTicket = null;
        _ccsBlocked = null;
        _ccsFailure = null;
        _ccsDiagnostic = null;
        _ccsAwait = null;
        // The input snapshot is taken only after all per-build state above has been cleared.
        _ccsPriorInput = CookieCutterValues();
        NormalizeCookieCutterView();
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateCookieCutterEligibility();
        RefreshCookieCutterPanel();
        RefreshViewportDimensions();
    }

    /// <summary>Result identity, not the missing mirrored template in <c>_session.PartSets</c>, proves settings are pending.</summary>
    private string? CookieCutterReadinessReason(Guid instanceId)
    {
        // Returns no reason when no session is open or the ID belongs to another instance. A
        // pending import takes priority over 2D content, and 2D content takes priority over output
        // readiness.
        if (_ccsEdit is not { } session || session.InstanceId != instanceId)
        {
            return null;
        }
        if (IsCookieCutterImportPending)
        {
            return CadTexts.Format("Design.CookieCutter.Host.ImportPendingReason", _ccsName);
        }
        if (CookieCutter2DHasContent)
        {
            return CadTexts.Format("Design.CookieCutter.Host.Edit2DPendingReason", _ccsName);
        }
        return session.CanOutput ? null : CadTexts.Format("Template.Host.NotReadyReason", _ccsName);
    }

    /// <summary>所有饼干入口共用：Undo/Redo/重选/关闭/导入。用户放弃草稿才会写回。</summary>
    private async Task<bool> ConfirmCookieCutterDraftBeforeHistoryAsync(bool undo)
    {
        // Only an applied session that cannot output and still has a committed baseline needs the
        // prompt. Every other case lets the history action go ahead.
        if (_ccsEdit is not { IsApplied: true, CanOutput: false } session
            || session.Committed is not { } committed
            || _ccsPanel is null)
        {
            return true;
        }
        var answer = await AskTemplateHistoryDraftAsync("Design.CookieCutter.PendingTitle", _ccsName, committed.ResultVersion, undo);
        // Any answer other than a discard choice cancels the caller's action. So does a session
        // that was replaced while the dialog was open.
        if (answer is not ("discard-undo" or "discard-redo") || !ReferenceEquals(session, _ccsEdit))
        {
            return false;
        }
        RevertCookieCutterToCommitted();
        return true;
    }

    /// <summary>复制 saved 基准并打开新草稿；当前工作树永不被原地替换。</summary>
    private async Task DuplicateCookieCutterAsync()
    {
        // Copying needs a session that can output, and the copy is taken from its committed
        // baseline.
        if (_ccsEdit is not { CanOutput: true } || _ccsEdit.Committed is not { } source)
        {
            return;
        }
        if (!await PassCookieCutterLifecycleGateAsync(CadTexts["Design.CookieCutter.Target.Copy"]))
        {
            return;
        }
        // The gate awaits user interaction, so the session may have closed or lost output in the
        // meantime.
        if (_ccsEdit is null || !_ccsEdit.CanOutput)
        {
            return;
        }
        try
        {
            // The copy gets the next free default name, and editing moves to it while keeping the
            // current focus role.
            var copy = await _session.CopyPartSetAsync(source.InstanceId, _session.NextPartSetName(CadTexts["Design.CookieCutter.DefaultName"]));
            await EditCookieCutterAsync(copy, _ccsFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Design.CookieCutter.Host.Copied",
                copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // 宿主未打开时不能寄存到已经消失的饼干面板。
            if (_ccsPanel is { } panel)
            {
                // Only these two exception types are shown on the panel. Others propagate to the
                // caller.
                panel.SetFailureStatus(ex);
            }
        }
    }

    /// <summary>主“完成”按钮：每次点击都完整关闭；候选待接受是唯一合法草稿。</summary>
    private async Task FinishCookieCutterAsync()
    {
        if (_ccsEdit is not { } session || _ccsPanel is not { } vm)
        {
            return;
        }
        // 连续调整的合并/去抖动挑选可能仍在排队；开始前固定本次终局身份。
        while (_ccsStepQueue is { IsCompleted: false } queued && ReferenceEquals(session, _ccsEdit) && ReferenceEquals(vm, _ccsPanel))
        {
            // This is a loop because a new step queue may be assigned while the previous one is
            // awaited. It also exits as soon as the session or panel is replaced.
            await queued;
        }
        if (!ReferenceEquals(session, _ccsEdit) || !ReferenceEquals(vm, _ccsPanel))
        {
            return;
        }
        // The gate label depends on whether the session is already applied.
        var target = CadTexts[session.IsApplied ? "Design.CookieCutter.Target.Finish" : "Template.Settings.ApplyEnd"];
        if (!await PassCookieCutterLifecycleGateAsync(target) || !ReferenceEquals(session, _ccsEdit) || !ReferenceEquals(vm, _ccsPanel))
        {
            return;
        }
        // Draft errors stop the finish. The panel jumps to the first one instead.
        if (session.DraftErrors.Count != 0)
        {
            CookieCutterLocate(session.DraftErrors.Keys.First());
            return;
        }
        // The request number and revision are captured before the rebuild. They are compared
        // afterwards to detect a newer finish, a close or a history restore.
        var request = ++_ccsFinishRequest;
        var revision = session.Revision;

        // Error location is requested only for the rebuild window. The finally block cancels it
        // even if the rebuild throws.
        vm.RequestErrorLocation();
        try
        {
            if (!session.CanUseCurrentResult)
            {
                await RebuildCookieCutterAsync();
            }
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        // 旧请求不能覆盖新请求或历史恢复。
        if (request != _ccsFinishRequest || !ReferenceEquals(session, _ccsEdit) || session.Revision != revision)
        {
            return;
        }
        // If the rebuild did not give a usable result, the panel stays open.
        if (!session.CanUseCurrentResult)
        {
            return;
        }
        // 输出期间用户可能进入 2D 编辑；此时禁止完成。
        if (CookieCutter2DHasContent)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Host.Edit2DChangedDuringFinish"]);
            return;
        }
        // Runs only when an applied session has a pending migration whose candidate is still the
        // current one. A refusal, a replaced session or lost output aborts the finish.
        if (session.IsApplied && _ccsAwait is { } pending && ReferenceEquals(session.Candidate, pending.Candidate)
            && (!await ConfirmCookieCutterMigrationAsync("edit", pending.Draft) || !ReferenceEquals(session, _ccsEdit) || !session.CanOutput))
        {
            return;
        }
        // An unapplied session is applied here. Applying can still leave the session unable to
        // output, which the next check handles.
        if (!session.IsApplied)
        {
            ApplyCookieCutter();
        }
        if (!session.CanOutput)
        {
            return;
        }
        // The note and the migration flag are read before CloseCookieCutter, which clears
        // _ccsMembersNote and disposes the session.
        var note = _ccsMembersNote;
        // movedOnly is true when the committed instance still needs an identity migration. In that
        // case the status message replaces the members note.
        var movedOnly = session.Committed is { } migrated && CookieCutterNeedsMigration(CookieCutterIdentityOf(migrated));
        CloseCookieCutter();
        if (movedOnly)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.CookieCutter.Identity.UnchangedPending"));
        }
        else if (note is not null)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()));
        }
    }

    private void CookieCutterLocate(string field)
    {
        // Reduces the field to its base name. Fields the panel does not know are ignored.
        field = CookieCutterTemplateDefinition.BaseOf(field);
        if (_ccsPanel is not { } vm || !vm.Fields.ContainsKey(field))
        {
            return;
        }
        // 修正阻断之前行可能仍是“暂不应用”；定位目标不能被模糊意图阻止。
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshCookieCutterPanel();
    }

    /// <summary>参数定位会丢下模式；自动 2D 必须先确认，否则后续应用会重编辑并抢走这些行。</summary>
    private async Task CorrectCookieCutterLocateAsync(string field)
    {
        // The 2D gate must pass before locating. Otherwise nothing happens.
        if (!await PassCookieCutter2DGateAsync(CadTexts["Design.CookieCutter.Target.Locate"]))
        {
            return;
        }
        CookieCutterLocate(field);
    }

    /// <summary>点击一次执行一次修正。</summary>
    private void CorrectCookieCutter(string action)
    {
        // A null action or a missing panel or session makes the click do nothing.
        if (action is null || _ccsPanel is not { } vm || _ccsEdit is not { } session)
        {
            return;
        }
        try
        {
            var clickBefore = CookieCutterValues();
            var corrected = CookieCutterCorrect(clickBefore, action);
            // A key counts as touched when its value differs from the pre-click value according to
            // Equals. A key that was absent before compares against the default value.
            var touched = corrected.Keys
                .Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k]))
                .ToArray();
            _ccsUpdating = true;
            try
            {
                // 所有被修正改动的字段都必须离开草稿错误状态，而不只是直接 setter 那一项。
                foreach (var field in touched.Select(CookieCutterTemplateDefinition.BaseOf).Distinct().Where(session.DraftErrors.ContainsKey))
                {
                    session.ResolveDraft(field);
                    vm.DiscardDraft(field);
                }
            }
            finally
            {
                _ccsUpdating = false;
            }
            // Values are installed only after the affected drafts are resolved. The step is then
            // reported with the pre-click snapshot.
            SetCookieCutterValues(corrected);
            CookieCutterStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Only these four exception types become a panel failure status. Any other exception
            // propagates.
            vm.SetFailureStatus(ex);
        }
    }

    /// <summary>安全修正：按动作字符串改写一个或多个参数。</summary>
    /// <remarks>
    /// <para><c>set:field=value[;field=value]</c>。可选字段被改写时，其启用开关同批设为 true。</para>
    /// </remarks>
    internal static Dictionary<string, TemplateParameterValue> CookieCutterCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // Example: for values {a: Number 1, b: Integer 2} and the action "set:a=2.5;b=3", the
        // result is a = 2.5 and b = 3, and every other entry is copied unchanged.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }
        // The result is a new dictionary with ordinal keys, so the caller's values are never
        // modified.
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Slicing from index 4 removes "set:". Empty segments are skipped, so "set:" alone returns
        // an unchanged copy.
        foreach (var pair in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps any further '=' inside the value.
            var eq = pair.Split('=', 2);
            // A pair without '=' or naming a field absent from the values throws FormatException.
            // The partly filled result is then never returned.
            if (eq.Length != 2 || !result.TryGetValue(eq[0], out var current))
            {
                throw new FormatException("修正动作格式无效。");
            }
            // The new value keeps the existing value's type. Numbers parse with the invariant
            // culture, and an unparsable number throws. A boolean is true only for the exact text
            // "true". Text is URL-unescaped, so ';' and '=' can be passed as %3B and %3D.
            result[eq[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(
                    eq[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(
                    eq[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(eq[1]),
                TemplateBooleanValue => new TemplateBooleanValue(eq[1] == "true"),
                TemplateTextValue => new TemplateTextValue(Uri.UnescapeDataString(eq[1])),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // 启用使协同值立即可见；正向意图也被钉在可选字段上，直到用户关闭它。
            if (CookieCutterTemplateDefinition.IsOptional(eq[0]))
            {
                // The optional field's enable switch is written into the same result. It is
                // therefore applied together with the value.
                result[CookieCutterTemplateDefinition.SetId(eq[0])] = new TemplateBooleanValue(true);
            }
        }
        return result;
    }

    private void CloseCookieCutter()
    {
        if (_ccsEdit is { } retiredSession)
        {
            _session.ForgetAutomaticTemplateName(retiredSession.InstanceId);
        }
        // Incrementing the counter makes any finish still awaiting a rebuild see a mismatch and
        // return.
        ++_ccsFinishRequest;
        _ccsFailure = null;
        _ccsQueuedSteps.Clear();
        _ccsStepQueue = null;
        _ccsDeferredDrafts.Clear();
        _ccsLastStepStructural = false;
        // The delay source is cancelled before it is disposed, so anything waiting on it sees a
        // cancellation rather than an object that was disposed under it.
        _ccsDelay?.Cancel();
        _ccsDelay?.Dispose();
        _ccsDelay = null;
        _ccsEvalCancel?.Cancel();
        _ccsEvalCancel = null;
        _ccsEvalKey = null;
        _ccsFixCancel?.Cancel();
        _ccsFixCancel = null;
        // 退出草稿绝不能安装在撤销/重做/导入提交之后到达的尺寸。
        InvalidateCookieCutterImport();
        EndCookieCutter2DSession();
        // 先让旧确认失效；共享提示仅在仍属于旧会话时被取消。
        ++_ccsConfirmSerial;
        _ccsConfirming = false;
        if (_ccsConfirmTask is { IsCompleted: false })
        {
            DeskPlateDialog.Cancel();
        }
        _ccsConfirmTask = null;

        // The session is disposed and cleared before the panel is detached.
        _ccsEdit?.Dispose();
        _ccsEdit = null;
        if (_ccsPanel is { } panel)
        {
            // Handlers are removed before Dispose, so the panel's events no longer reach this view
            // model.
            panel.FieldChanged -= CookieCutterFieldChanged;
            panel.DraftChanged -= CookieCutterDraftChanged;
            panel.EditEnded -= CookieCutterEditEnded;
            panel.PropertyChanged -= CookieCutterPanelPropertyChanged;
            panel.Dispose();
        }
        if (ReferenceEquals(TemplateSettings, _ccsPanel))
        {
            // Shared settings are cleared only if they still point at this panel.
            TemplateSettings = null;
        }
        _ccsPanel = null;
        _ccsCandidate = null;
        _ccsTicket = null;
        _ccsResult = null;
        _ccsPriorInput = null;
        _ccsMembersNote = null;
        _ccsLastModel = null;
        _ccsFixes = null;
        _ccsDiagnostic = null;
        _ccsAwait = null;
        ClearCookieCutterResources();
        ResetCookieCutterView();
        // The output eligibility and any template proposal on the shared document session are
        // cleared together with the editor state.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        // Bound properties are notified only after every field has been reset, so bindings read
        // the closed state.
        OnPropertyChanged(nameof(IsCookieCutterOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>输出集合镜像会话：保存当前会话选择/可见性，编辑存续不按旧候选入口过滤。</summary>
    private void UpdateCookieCutterEligibility()
    {
        // 只有新候选无结果或处于构建反馈时才停用已选输出。
        if (_ccsEdit?.CanOutput == false || (_ccsEdit is not null && CookieCutterOutputPending))
        {
            // 输出可用性不会改动项集镜像，因此不能只依赖 OutputSetVersion 作失效源。
            _nameplateOutputEpoch.Cancel();
            // The old epoch is cancelled and replaced by a fresh source, so work holding the
            // previous token sees cancellation.
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // The preview is marked stale if no items are selected, or if
                // EnsureSelectedTemplateDraftAllowed throws InvalidOperationException for them.
                // When the check passes, the preview is left alone.
                var mayBeCurrent = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        // 不要删掉其余仍有效的输出预览。
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        mayBeCurrent = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (mayBeCurrent)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_ccsPanel is { } panel && _ccsEdit is { } session)
        {
            // Finish stays enabled when the current result can be applied or when the panel allows
            // finishing after a build.
            panel.CanApply = session.CanUseCurrentResult;
            // 输出/导入期间不得用 stale committed 或旧镜像制造新的复制分支。
            panel.CanDuplicate = session.CanOutput && !CookieCutterOutputPending;
            var needsOutput = panel.CanFinishAfterBuild(session);
            panel.CanFinish = panel.CanApply || needsOutput;
            // The label switches between "complete edit" and "apply and end", depending on whether
            // the session is applied.
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsCookieCutterOpen));
        OnPropertyChanged(nameof(IsCookieCutterSaved));
    }

    private bool IsCookieCutterSessionMember(Guid itemId)
    {
        // Without a session, no item is a member.
        if (_ccsEdit is not { } session)
        {
            return false;
        }
        // 保存系输出按当前安装实例追踪产品父镜像，而不是按入口快照实例。
        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == session.InstanceId)?.Instance;
        // 只在旧父镜像上匹配会让撤销/重做或保存恢复后的模板矢量继续按旧 ID 显示。
        return instance?.Outputs.Any(o => o.ItemId == itemId) == true || _ccsItemIds.ContainsValue(itemId);
    }

    private TemplateOutputBlock? CookieCutterOutputBlock(Guid itemId)
    {
        // Because && binds tighter than ||, no block is returned when output is available and not
        // pending.
        if (_ccsEdit is not { } session || _ccsPanel is null || session.CanOutput && !CookieCutterOutputPending)
        {
            return null;
        }
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == session.InstanceId)?.Instance;
        if (!(instance?.Outputs.Any(o => o.ItemId == itemId) == true || _ccsItemIds.ContainsValue(itemId)))
        {
            return null;
        }
        // The block is labelled with the item's name, or with the cookie-cutter name if the item
        // is not found.
        var label = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _ccsName;
        string message;
        var fieldTrusted = false;
        // 导入/2D 阶段 saved 已失效；保存输出不可用于新 3D，2D 自身仍由面板阻断。
        var authorityPartial = session.DraftErrors.ToArray();
        // Causes are checked in fixed order: import pending, 2D content, no saved result, draft
        // errors, invalid state with a failure, then building or not generated.
        if (IsCookieCutterImportPending)
        {
            message = CadTexts["Design.CookieCutter.Host.OutputImportPending"];
        }
        else if (CookieCutter2DHasContent)
        {
            message = CadTexts["Design.CookieCutter.Host.OutputEdit2DPending"];
        }
        else if (session.Committed is null || instance is null)
        {
            message = CadTexts["Design.CookieCutter.Host.OutputNoSaved"];
        }
        else if (authorityPartial.Length > 0)
        {
            // 字段草稿提交已把产品身份断开。相关输出直接指出导致断开的字段。
            message = TemplateDraftCauses(_ccsPanel, authorityPartial);
            // The message is marked as field-trusted when the first draft error has a field key.
            fieldTrusted = authorityPartial[0].Key is not null;
        }
        else if (session.State == TemplateEditState.Invalid
            && _ccsFailure is { } failure)
        {
            message = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_ccsPanel, failure.Param),
                    TemplateTrimSentence(failure.Build())));
            // A failure without a parameter still gives a message, but it is not marked as
            // field-trusted.
            fieldTrusted = failure.Param is not null;
        }
        else
        {
            message = CadTexts[session.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                // 页面可能已经关闭，但模型作为继续编辑的持久状态仍需解释。
                : "Template.Host.OutputBlock.NotGenerated"];
        }
        // The same message is passed for both text arguments of the block.
        return TemplateOutputBlockFor(itemId, label, "CookieCutter", session.Committed?.ResultVersion, message, message, fieldTrusted);
    }

    /// <summary>跳转属于命中时创建的输出卡面，而不是打开卡片之后当前的 Design 标签。</summary>
    private bool LocateCookieCutterOutputProblem(Guid itemId)
    {
        // Unlike the membership check, only item IDs remembered by the session count here.
        if (_ccsEdit is not { } session || _ccsPanel is null || !_ccsItemIds.ContainsValue(itemId))
        {
            return false;
        }
        // 优先定位首个草稿错误字段，否则定位失败所属字段。
        var field = session.DraftErrors.Keys.FirstOrDefault() ??
            (session.State == TemplateEditState.Invalid && _ccsFailure is { Param: { } failedField } ? failedField : null);
        if (field is not null)
        {
            // Locating runs without being awaited. The method reports the item as handled even
            // when no field is found.
            _ = CorrectCookieCutterLocateAsync(field);
        }
        return true;
    }
}
