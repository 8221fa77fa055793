/*
 * Manages the lifecycle of a hand-stamp template editing session inside the CAD editor: applying
 * encoded parameter corrections, tearing the session down, recomputing output eligibility,
 * explaining why a member's output is blocked, keeping the session in step with the current
 * document, and deciding whether the user may leave it. State lives in the _hst fields shared with
 * other parts of the class. CloseHandStamp is the teardown that the leave paths and the document
 * synchronization end in. Async leave paths may await a lifecycle gate and a confirmation dialog,
 * and they compare the captured edit with _hstEdit after awaiting so they never close a different
 * session.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using System.ComponentModel;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private CadDocument? _hstCandidate;
    private TemplateBuildTicket? _hstTicket;
    private bool _hstCommitting;
    /// <summary>
    /// Document instance last seen by SynchronizeHandStampSession; the reference comparison against
    /// it is how document changes are detected.
    /// </summary>
    private CadDocument? _hstObservedDocument;
    /// <summary>
    /// Last build failure: the field it points at (null when it has none), a cause text built on
    /// demand, and recovery hints; it is only consulted while the edit state is Invalid.
    /// </summary>
    private (string? Field, Func<string?> Cause, IReadOnlyList<string> Recovery)? _hstFailure;
    private Func<string>? _hstMembersNote;

    // ---------------- 手戳（商标/铭牌印章） ----------------

    private void CorrectHandStamp(string action)
    {
        // Without an action, an open panel and an edit session, the correction is silently
        // ignored.
        if (action is null || _hstPanel is not { } panel || _hstEdit is not { } edit) return;
        try
        {
            var clickBefore = HandStampValues();
            var corrected = HandStampCorrect(clickBefore, action);
            // A key counts as changed when its corrected value differs by Equals; keys that were
            // absent before compare against null, so a newly added enable flag is included.
            var changed = corrected.Keys
                .Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k]))
                .ToArray();
            // The flag is held while drafts are discarded and is reset in finally, so a throwing
            // discard cannot leave it set.
            _hstUpdating = true;
            try
            {
                // Changed keys are mapped to their base field and deduplicated, and only fields
                // holding a draft error are resolved, so no half-typed draft for a corrected field
                // survives into the new values.
                foreach (var field in changed.Select(HandStampTemplateDefinition.BaseOf).Distinct().Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    panel.DiscardDraft(field);
                }
            }
            finally { _hstUpdating = false; }
            SetHandStampValues(corrected);
            // The values from before the correction are passed along as the prior state of the
            // recorded step.
            HandStampStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Only these exception types are reported on the panel; any other exception propagates
            // to the caller.
            panel.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// Parses an action of the form set:key=value;key=value into a new dictionary; the input is not
    /// modified. Each key must already exist, and its current value type decides how the text is
    /// parsed, always with the invariant culture. For example, if b.w holds a number and b.on a
    /// boolean, set:b.w=2.5;b.on=true yields 2.5 and true. A boolean is true only for the exact
    /// text true, text values are URI-unescaped, and empty assignments are skipped, so set: alone
    /// returns a plain copy.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> HandStampCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps any further equals signs inside the value.
            var pair = assignment.Split('=', 2);
            if (pair.Length != 2 || !next.TryGetValue(pair[0], out var old))
                throw new FormatException("修正动作格式无效。");
            next[pair[0]] = old switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(pair[1]),
                TemplateBooleanValue => new TemplateBooleanValue(pair[1] == "true"),
                TemplateTextValue => new TemplateTextValue(Uri.UnescapeDataString(pair[1])),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // 可选部件的参数被修正时，同时启用该部件，使修正结果一次性生效
            if (HandStampTemplateDefinition.IsOptional(pair[0]))
                next[HandStampTemplateDefinition.SetId(pair[0])] = new TemplateBooleanValue(true);
        }
        // A bad number, an unknown key or a missing equals sign throws FormatException before
        // anything is returned, so a partly applied action is never handed back.
        return next;
    }

    /// <summary>
    /// Ends the session and releases everything it owns. The automatic template name is forgotten
    /// first, while _hstEdit still supplies the instance id; pending steps, drafts, delay and
    /// evaluation cancellations, the import and the 2D session are cleared before the edit itself
    /// is disposed.
    /// </summary>
    private void CloseHandStamp()
    {
        if (_hstEdit is not null) _session.ForgetAutomaticTemplateName(_hstEdit.InstanceId);
        _hstFinishRequest++;
        _hstFailure = null;
        _hstQueuedSteps.Clear();
        _hstStepQueue = null;
        _hstDeferredDrafts.Clear();
        _hstLastStepStructural = false;
        _hstDelay?.Cancel(); _hstDelay?.Dispose(); _hstDelay = null;
        _hstEvalCancel?.Cancel(); _hstEvalCancel = null; _hstEvalKey = null;
        _hstFixCancel?.Cancel(); _hstFixCancel = null;
        InvalidateHandStampImport();
        EndHandStamp2DSession();
        _hstConfirmSerial++;
        _hstConfirming = false;
        // The shared dialog is cancelled only while the confirmation task is still running.
        if (_hstConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _hstConfirmTask = null;
        _hstEdit?.Dispose(); _hstEdit = null;
        // Handlers are detached before disposal so a disposed panel cannot call back into this
        // view model.
        if (_hstPanel is { } panel)
        {
            panel.FieldChanged -= HandStampFieldChanged;
            panel.DraftChanged -= HandStampDraftChanged;
            panel.EditEnded -= HandStampEditEnded;
            panel.PropertyChanged -= HandStampPanelPropertyChanged;
            panel.Dispose();
        }
        // Settings are cleared only while they still point at this panel, leaving any other
        // template's panel in place.
        if (ReferenceEquals(TemplateSettings, _hstPanel)) TemplateSettings = null;
        _hstPanel = null; _hstCandidate = null; _hstTicket = null; _hstResult = null; _hstPriorInput = null; _hstMembersNote = null;
        _hstLastModel = null; _hstFixes = null; _hstDiagnostic = null; _hstAwait = null; _hstUnion.Clear();
        ClearHandStampResources();
        ResetHandStampView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        // Notifications come after all state is cleared, so bindings read the closed state.
        OnPropertyChanged(nameof(IsHandStampOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Recomputes what the session allows. When output is impossible or pending, the output epoch's
    /// cancellation source is cancelled and replaced, and an open output preview is marked stale
    /// unless its selected items still pass the draft check. Panel flags follow the edit: Finish is
    /// enabled when the result can be applied or the panel reports a clean finish after build.
    /// </summary>
    private void UpdateHandStampEligibility()
    {
        if (_hstEdit?.CanOutput == false || (_hstEdit is not null && HandStampOutputPending))
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new();
            if (IsCadOutputPreviewOpen)
            {
                var staleSelected = true;
                // With no selected output items the preview is always treated as stale.
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        // 选中的输出项仍通过草稿判定时，输出预览保持有效
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        staleSelected = false;
                    }
                    catch (InvalidOperationException) { }
                }
                if (staleSelected)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_hstPanel is { } panel && _hstEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput && !HandStampOutputPending;
            var finishClean = panel.CanFinishAfterBuild(edit);
            panel.CanFinish = panel.CanApply || finishClean;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsHandStampOpen));
        OnPropertyChanged(nameof(IsHandStampSaved));
    }

    // 手戳会话的输出判定

    /// <summary>属于当前手戳会话的文档对象（已发出的模板资产或待审候选）。</summary>
    private bool IsHandStampSessionMember(Guid itemId)
    {
        if (_hstEdit is not { } edit) return false;
        var committed = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        return committed?.Outputs.Any(o => o.ItemId == itemId) == true
            || _hstItemIds.ContainsValue(itemId);
    }

    /// <summary>
    /// Returns null when there is no session or output is allowed with nothing pending. Otherwise
    /// the reason is chosen in priority order: pending import, unfinished 2D edit, nothing saved,
    /// draft errors, a recorded failure, then building versus not generated. The item name falls
    /// back to the session name.
    /// </summary>
    private TemplateOutputBlock? HandStampOutputBlock(Guid itemId)
    {
        var edit = _hstEdit;
        if (edit is null || _hstPanel is null
            || (edit.CanOutput && !HandStampOutputPending)) return null;
        if (!IsHandStampSessionMember(itemId)) return null;
        var committed = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _hstName;
        string reason;
        bool locatable = false;
        var draftErrors = edit.DraftErrors.ToArray();
        if (IsHandStampImportPending)
        {
            reason = CadTexts["Design.HandStamp.Host.OutputImportPending"];
        }
        else if (HandStamp2DHasContent)
        {
            reason = CadTexts["Design.HandStamp.Host.OutputEdit2DPending"];
        }
        else if (edit.Committed is null || committed is null)
            reason = CadTexts["Design.HandStamp.Host.OutputNoSaved"];
        else if (draftErrors.Length > 0)
        {
            // 表单里有键入一半的字段：输出被它卡住，
            // 应定位到字段本身并说出原因，而非笼统的「可能出现质量/越界问题」
            reason = TemplateDraftCauses(_hstPanel, draftErrors);
            // Only a draft error tied to a named field, or a failure with a field, makes the block
            // locatable.
            locatable = draftErrors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _hstFailure is { } message)
        {
            reason = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_hstPanel, message.Field), TemplateTrimSentence(message.Cause())));
            locatable = message.Field is not null;
        }
        else reason = CadTexts[edit.State == TemplateEditState.Building
            ? "Template.Host.OutputBlock.Building"
            : "Template.Host.OutputBlock.NotGenerated"];

        // The same reason is passed for both text arguments.
        return TemplateOutputBlockFor(itemId, name, "HandStamp",
            edit.Committed?.ResultVersion, reason, reason, locatable);
    }

    /// <summary>
    /// Returns true for any role item of the session even when no field is found, so the request
    /// counts as handled; committed outputs that are not role items return false. The locate call
    /// is started without awaiting it.
    /// </summary>
    private bool LocateHandStampOutputProblem(Guid itemId)
    {
        if (_hstEdit is not { } edit || _hstPanel is null || !_hstItemIds.ContainsValue(itemId)) return false;
        // 草稿错误优先，其次是失败原因所在字段，最后是最近一次求值的首个错误
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _hstFailure?.Field : null)
            ?? (_hstLastModel?.Errors.FirstOrDefault() is { } issue ? HandStampIssueField(issue) : null);
        if (field is not null) CorrectHandStampLocateAsync(field);
        return true;
    }

    /// <summary>
    /// Keeps the session consistent with the document. Nothing happens while committing; a
    /// different project closes the session; an unchanged document reference ends early.
    /// </summary>
    private void SynchronizeHandStampSession()
    {
        if (_hstCommitting || _hstEdit is not { } edit || _hstPanel is null) return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            CloseHandStamp();
            return;
        }
        if (ReferenceEquals(document, _hstObservedDocument)) return;
        var previous = _hstObservedDocument;
        _hstObservedDocument = document;
        if (previous is not null
            && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            // 对象、过程数据和条目都未变化时只刷新视图与保存状态
            RefreshViewportDimensions();
            RefreshHandStampSavedState();
            return;
        }
        var committed = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // Before apply, the preview is re-anchored only when the document holds no committed
        // instance for it.
        if (!edit.IsApplied)
        {
            // 预览中文档里尚无已提交实例时，把预览重新锚定到当前文档
            if (committed is null) ReanchorHandStampPreviewAsync(edit);
            return;
        }
        // The applied instance is gone from the document, so the session is closed; pending is
        // read first because closing disposes the edit.
        if (committed is null)
        {
            var pending = !edit.CanOutput;
            CloseHandStamp();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(CadTexts[pending
                ? "Design.HandStamp.Host.RemovedPending"
                : "Design.HandStamp.Host.Removed"]), false);
            return;
        }
        // Matching fingerprint and result version mean the document already holds this session's
        // result, so only displays are refreshed.
        if (edit.Committed is { } saved && committed.InputFingerprint == saved.InputFingerprint
            && committed.ResultVersion == saved.ResultVersion)
        {
            UpdateHandStampEligibility();
            RefreshHandStampPanel();
            RefreshViewportDimensions();
            return;
        }
        // 文档中的已提交结果与会话不一致：丢弃待处理步骤并按文档重新载入，
        // 有尚不能输出的修改时提示它们已被丢弃
        var dropped = !edit.CanOutput;
        DropHandStampPendingSteps();
        ReloadHandStampFrom(committed, dropped ? "Design.HandStamp.Host.SyncedDraftDropped" : "Template.Host.Synced");
        RefreshHandStampSavedState();
    }

    /// <summary>切换到其他对象前结束手戳会话；返回 false 表示切换被阻止或需等待用户确认。</summary>
    private bool TryLeaveHandStampForItems(IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _hstEdit;
        if (edit is null) return true;
        if (itemIds.Count > 0 && itemIds.All(_hstItemIds.ContainsValue))
        {
            // Selecting a single role item moves the focus to that role instead of leaving.
            if (itemIds.Count == 1)
            {
                var roleName = _hstItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key;
                if (roleName is not null) FocusHandStampRole(roleName);
            }
            return true;
        }
        // An unapplied preview blocks switching outright; _hstPanel is assumed non-null whenever
        // _hstEdit is set.
        if (!edit.IsApplied)
        {
            _hstPanel!.SetStatusResource("Design.HandStamp.Host.PreviewSwitchBlocked");
            return false;
        }
        if (HandStampLifecyclePending)
        {
            // The lifecycle gate and any follow-up dialog run without being awaited; the selection
            // change happens later if the user allows it.
            AskLeaveHandStampForLifecycleAsync(itemIds.ToArray());
            return false;
        }
        if (edit.CanOutput)
        {
            CloseHandStamp();
            return true;
        }
        // Unsaved changes that cannot be output yet require the discard dialog.
        AskLeaveHandStampAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// Closes through RequestCloseActiveTemplate only if the gate passes and the same edit is still
    /// open afterwards.
    /// </summary>
    private async Task CloseHandStampAfterLifecycleGateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!await PassHandStampLifecycleGateAsync(CadTexts["Design.HandStamp.Target.Close"])
            || !ReferenceEquals(edit, _hstEdit)) return;
        RequestCloseActiveTemplate();
    }

    private async Task AskLeaveHandStampForLifecycleAsync(Guid[] targetItems)
    {
        // The edit is captured before awaiting so a session replaced or closed during the gate is
        // left untouched.
        var edit = _hstEdit;
        if (!await PassHandStampLifecycleGateAsync(CadTexts["Design.HandStamp.Target.Switch"])
            || edit is null || !ReferenceEquals(edit, _hstEdit)) return;
        // If output is still impossible after the gate, the user must still confirm discarding.
        if (!edit.CanOutput) { await AskLeaveHandStampAsync(targetItems); return; }
        CloseHandStamp();
        SelectAfterHandStampLeave(targetItems);
    }

    private async Task AskLeaveHandStampAsync(Guid[] targetItems)
    {
        var answer = await DeskPlateDialog.AskAsync(CadTexts["Design.HandStamp.PendingTitle"],
            CadTexts["Design.HandStamp.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Any answer other than discard, including cancelling the dialog, keeps the session open.
        if (answer != "discard") return;
        CloseHandStamp();
        SelectAfterHandStampLeave(targetItems);
    }

    private void SelectAfterHandStampLeave(Guid[] targetItems)
    {
        // The targets are selected only if every one still exists in the document; otherwise the
        // selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true when the caller may proceed: the gate passed and the session was closed, was
    /// already gone, or ended while the dialog was open.
    /// </summary>
    private async Task<bool> LeaveHandStampAsync(string target)
    {
        if (!await PassHandStampLifecycleGateAsync(target)) return false;
        var edit = _hstEdit;
        if (edit is not null && !edit.CanOutput && _hstPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody",
                _hstName, TemplatePendingText(edit), TemplateKeptText("Design.HandStamp.Kept", edit.Committed), target);
            var answer = await DeskPlateDialog.AskAsync(CadTexts["Design.HandStamp.PendingTitle"], body,
                "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // A session replaced during the dialog is not closed here; proceeding is allowed only
            // if no session is open now.
            if (!ReferenceEquals(edit, _hstEdit)) return _hstEdit is null;
            if (answer != "discard") return false;
        }
        CloseHandStamp();
        return true;
    }

    /// <summary>
    /// Unknown roles and a closed panel are ignored; re-focusing the same role with no region
    /// selected sends no notifications.
    /// </summary>
    public void FocusHandStampRole(string role)
    {
        if (_hstPanel is null || !HandStampTemplateDefinition.AllRoles.Contains(role)) return;
        // Changing role, or clearing a selected region, both count as a change.
        var changed = _hstFocusRole != role || _hstRegion is not null;
        _hstFocusRole = role;
        if (!changed) return;
        _hstRegion = null;
        OnPropertyChanged(nameof(HandStampFocusRole));
        OnPropertyChanged(nameof(HandStampRegion));
        RefreshHandStampPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Maps a settings tab id to its viewport group: art to content, mold to body, anything else to
    /// outline.
    /// </summary>
    private static string HandStampTabGroup(string tab) => tab switch
    {
        "art" => "content",
        "mold" => "body",
        _ => "outline",
    };

    /// <summary>
    /// Explicit names are matched before prefixes, so k.m maps to face even though other k. fields
    /// map to body. Whole-step names such as correction or preset keep the current group, as do
    /// unmatched fields; for example o.x maps to outline.
    /// </summary>
    private static string HandStampFieldGroup(string field, string current) => field switch
    {
        "k.m" or "b.w" or "b.c" or "pol" or "b.on" or "blank" => "face",
        "out.pose" or "out.rot" => "output",
        "adopt" or "hst.mode" => "body",
        "shape" or "evidence" or "graphic" or "content" or "preset" or "import" or "correction" => current,
        _ when field.StartsWith("o.", StringComparison.Ordinal) => "outline",
        _ when field.StartsWith("k.", StringComparison.Ordinal) || field.StartsWith("hl.", StringComparison.Ordinal) => "body",
        _ when field.StartsWith("i.", StringComparison.Ordinal) || field.StartsWith("t1.", StringComparison.Ordinal) || field.StartsWith("t2.", StringComparison.Ordinal) => "content",
        _ when field.StartsWith("pp.", StringComparison.Ordinal) || field.StartsWith("mv.", StringComparison.Ordinal) => "paper",
        _ => current,
    };

    private void HandStampPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only tab changes on the current panel are handled; events from an older panel are
        // ignored.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _hstPanel)) return;
        if (_hstPanel?.SelectedTab is not { } tab) return;
        _hstLastFieldGroup = HandStampTabGroup(tab.Id);
        RefreshViewportDimensions();
    }
}
