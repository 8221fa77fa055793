/*
 * Manages the lifetime of an open emboss-tool template session: tearing it down, recomputing
 * whether its members may produce manufacturing output, explaining a blocked output, mirroring
 * committed document changes, and deciding whether the user may leave it. The methods share
 * `_emtEdit`, `_emtPanel`, `_emtItemIds` and several cancellation sources, and `CloseEmbossTool`
 * is the one place that clears them. Leaving flows from `TryLeaveEmbossToolForItems` or
 * `LeaveEmbossToolAsync` through an optional dialog to `CloseEmbossTool` and then
 * `SelectAfterEmbossToolLeave`. Every async path captures the edit before awaiting and re-checks
 * `ReferenceEquals(edit, _emtEdit)` afterwards, so a dialog answer never acts on a session that
 * closed or changed meanwhile.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using System.ComponentModel;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Unlike `_emtEvalCancel` and `_emtFixCancel`, which close only cancels and drops, this source
    /// is also disposed in `CloseEmbossTool`.
    /// </summary>
    private System.Threading.CancellationTokenSource? _emtDelay;
    /// <summary>
    /// The cause is held as a delegate, so its text is produced only when a block message is built.
    /// A null Field yields a non-actionable output block and no locate target.
    /// </summary>
    private (string? Field, System.Func<string> Cause, IReadOnlyList<string> AllowedFields)? _emtFailure;
    private System.Func<string>? _emtMembersNote;
    private System.Threading.CancellationTokenSource? _emtEvalCancel;
    private System.Threading.CancellationTokenSource? _emtFixCancel;

    /// <summary>
    /// Cleanup order matters here: the edit's InstanceId is read before the edit is disposed, the
    /// import is invalidated before the 2D session ends, and the panel is unhooked before it is
    /// disposed. Property notifications come last, so bindings read the fully closed state.
    /// </summary>
    void CloseEmbossTool()
    {
        if (_emtEdit is { } closingEdit) _session.ForgetAutomaticTemplateName(closingEdit.InstanceId);
        // `_emtFinishRequest` is incremented rather than reset, so each close produces a value
        // distinct from any captured earlier.
        _emtFinishRequest++; _emtFailure = null;
        // Starting another template must not use this tool's last keystrokes as
        // the next tool's previous input. `Prior == Input` reads as no-op.
        _emtQueuedSteps.Clear(); _emtStepQueue = null; _emtDeferredDrafts.Clear();
        _emtLastStepStructural = false;
        _emtDelay?.Cancel(); _emtDelay?.Dispose(); _emtDelay = null;
        _emtEvalCancel?.Cancel(); _emtEvalCancel = null; _emtEvalKey = null;
        _emtFixCancel?.Cancel(); _emtFixCancel = null;
        InvalidateEmbossToolImport(); // must precede 2D document detachment
        EndEmbossTool2DSession();
        _emtConfirmSerial++;
        _emtConfirming = false;
        // Only an unfinished confirmation cancels the dialog; a completed task is simply dropped.
        if (_emtConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _emtConfirmTask = null;
        _emtEdit?.Dispose(); _emtEdit = null;
        if (_emtPanel is { } panel)
        {
            // Handlers are detached before `Dispose`, so any event raised during disposal does not
            // re-enter this view model.
            panel.FieldChanged -= EmbossToolFieldChanged; panel.DraftChanged -= EmbossToolDraftChanged;
            panel.EditEnded -= EmbossToolEditEnded; panel.PropertyChanged -= EmbossToolPanelPropertyChanged;
            panel.Dispose();
        }
        // `TemplateSettings` is cleared only while it still shows this panel, and this must happen
        // before `_emtPanel` is nulled on the next line.
        if (TemplateSettings == _emtPanel) TemplateSettings = null;
        _emtPanel = null; _emtCandidate = null; _emtTicket = null; _emtResult = null;
        _emtPriorInput = null; _emtMembersNote = null; _emtLastModel = null;
        _emtFixes = null; _emtDiagnostic = null; _emtAwait = null;
        ClearEmbossToolResources();
        ResetEmbossToolView();
        // Outside Template no item or member has manufacturing output.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsEmbossToolOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }
    /// <summary>Recomputes the manufacturing-output affordance after an automatic retry or promotion.</summary>
    void UpdateEmbossToolEligibility()
    {
        // True only when a session exists and either cannot output or still has output pending. In
        // that case the output epoch is replaced, and an open output preview is revalidated.
        if (_emtEdit?.CanOutput == false || (_emtEdit is not null && EmbossToolOutputPending))
        {
            // An old preview reuses its display Id, so its persistent bitmap
            // import may finish after close+reuse. A bumped epoch rejects that
            // callback. Bitmap-only material is rebuilt from coordinates and
            // settings; any other retained material stales the current preview.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new System.Threading.CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var handled = false;
                // A null or empty item list skips revalidation and always marks the preview stale.
                // If `EnsureSelectedTemplateDraftAllowed` throws `InvalidOperationException`, the
                // items are not allowed, which has the same effect.
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        handled = true;
                    }
                    catch (InvalidOperationException) { }
                }
                if (!handled)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_emtPanel is { } panel && _emtEdit is { } edit)
        {
            // Finish is enabled either when the current result can be applied or when the panel
            // reports the build complete. The label switches to "complete edit" once the session
            // is applied.
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput && !EmbossToolOutputPending;
            var complete = panel.CanFinishAfterBuild(edit);
            panel.CanFinish = panel.CanApply || complete;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsEmbossToolOpen));
        OnPropertyChanged(nameof(IsEmbossToolSaved));
    }
    /// <summary>
    /// An item belongs to the session if the committed instance found in PartSets lists it as an
    /// output, or if `_emtItemIds` maps to it. The second check covers items with no committed
    /// instance yet.
    /// </summary>
    bool IsEmbossToolSessionMember(Guid itemId)
    {
        var edit = _emtEdit;
        if (edit is null) return false;
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        return instance?.Outputs.Any(o => o.ItemId == itemId) == true || _emtItemIds.ContainsValue(itemId);
    }
    TemplateOutputBlock? EmbossToolOutputBlock(Guid itemId)
    {
        // Returns null (no block) when there is no session or panel, when output is allowed and
        // nothing is pending, or when the item is not a session member.
        var edit = _emtEdit; if (edit is null || _emtPanel is null || edit.CanOutput && !EmbossToolOutputPending) return null;
        if (!IsEmbossToolSessionMember(itemId)) return null;
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _emtName;
        string detail; var action = false;
        var diagnostics = edit.DraftErrors.ToArray();
        // The first matching cause wins: import pending, unsaved 2D content, no committed result
        // or instance, draft errors, an invalid state with a recorded failure, then building or
        // not-generated. Example: with draft errors present but an import pending, only the import
        // message is shown.
        if (IsEmbossToolImportPending) detail = EmtT("Design.EmbossTool.Host.OutputImportPending");
        else if (EmbossTool2DHasContent) detail = EmtT("Design.EmbossTool.Host.OutputEdit2DPending");
        else if (edit.Committed is null || instance is null) detail = EmtT("Design.EmbossTool.Host.OutputNoSaved");
        else if (diagnostics.Length > 0)
        {
            detail = TemplateDraftCauses(_emtPanel, diagnostics);
            // The block is actionable only when the problem has a field to jump to.
            action = diagnostics[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _emtFailure is { } failure)
        {
            detail = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_emtPanel, failure.Field), TemplateTrimSentence(failure.Cause())));
            action = failure.Field is not null;
        }
        else
            detail = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        // The same detail text is passed for both message arguments.
        return TemplateOutputBlockFor(itemId, name, "EmbossTool", edit.Committed?.ResultVersion, detail, detail, action);
    }
    bool LocateEmbossToolOutputProblem(Guid itemId)
    {
        if (_emtEdit is not { } edit || _emtPanel is null || !_emtItemIds.ContainsValue(itemId)) return false;
        // The field is chosen in priority order: the first draft-error key, then the recorded
        // failure field (only while Invalid), then the field mapped from the model's first error.
        var fields = edit.DraftErrors.Keys.FirstOrDefault() ??
            (edit.State == TemplateEditState.Invalid ? _emtFailure?.Field : null) ??
            (_emtLastModel?.Errors.FirstOrDefault() is { } error ? EmbossToolIssueField(error) : null);
        if (fields is not null)
        {
            // The locate runs fire-and-forget. The method returns true for any session item, even
            // when no field was found.
            _ = CorrectEmbossToolLocateAsync(fields);
        }
        return true;
    }
    /// <summary>Mirrors committed external changes into an eligible open tool; a
    /// parameter edit is not its own empty echo. Stale draft input and live
    /// ownership endpoints are retired. An unprojectable source closes it.</summary>
    void SynchronizeEmbossToolSession()
    {
        // Edits made while committing are ignored here, and a different project always closes the
        // tool. The same document reference means nothing changed since the last observation.
        if (_emtCommitting || _emtEdit is not { } edit || _emtPanel is null) return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId) { CloseEmbossTool(); return; }
        if (ReferenceEquals(document, _emtObservedDocument)) return;
        var old = _emtObservedDocument; _emtObservedDocument = document;
        // If Objects, Procedural and Items are the same references, only document metadata
        // changed, so only dimensions and saved state are refreshed.
        if (old is not null && ReferenceEquals(old.Objects, document.Objects) &&
            ReferenceEquals(old.Procedural, document.Procedural) &&
            ReferenceEquals(old.Items, document.Items))
        {
            RefreshViewportDimensions(); RefreshEmbossToolSavedState(); return;
        }
        var external = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is never reloaded. It is re-anchored only when its instance
        // disappeared from the document.
        if (!edit.IsApplied)
        {
            if (external is null) ReanchorEmbossToolPreviewAsync(edit);
            return;
        }
        if (external is null)
        {
            // Pending state is read before `CloseEmbossTool` disposes the edit, and it selects
            // which removal message is shown.
            var pending = !edit.CanOutput; CloseEmbossTool();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pending ? EmtT("Design.EmbossTool.Host.RemovedPending") : EmtT("Design.EmbossTool.Host.Removed")), false); return;
        }
        var current = edit.Committed;
        // A matching fingerprint and result version mean the change is this session's own
        // committed result, so only the displays refresh.
        if (current is not null && external.InputFingerprint == current.InputFingerprint && external.ResultVersion == current.ResultVersion)
        { UpdateEmbossToolEligibility(); RefreshEmbossToolPanel(); RefreshViewportDimensions(); return; }
        var pendingBeforeSync = !edit.CanOutput;
        DropEmbossToolPendingSteps();
        ReloadEmbossToolFrom(external, pendingBeforeSync ? "Design.EmbossTool.Host.SyncedDraftDropped" : "Template.Host.Synced", false);
        RefreshEmbossToolSavedState();
    }
    bool TryLeaveEmbossToolForItems(IReadOnlyCollection<Guid> itemIds)
    {
        // Returns true when the switch may proceed now. Example: if every target id is already a
        // session item, the tool stays open and the call returns true. An empty id list falls
        // through to the checks below.
        var edit = _emtEdit; if (edit is null) return true;
        if (itemIds.Count > 0 && itemIds.All(_emtItemIds.ContainsValue)) return true;
        if (!edit.IsApplied)
        {
            EmtStatus(_emtPanel, "Design.EmbossTool.Host.PreviewSwitchBlocked");
            return false;
        }
        // Both async branches return false immediately, and they perform the selection themselves
        // once the user answers.
        if (EmbossToolLifecyclePending) { _ = AskLeaveEmbossToolForLifecycleAsync(itemIds.ToArray()); return false; }
        if (edit.CanOutput) { CloseEmbossTool(); return true; }
        _ = AskLeaveEmbossToolAsync(itemIds.ToArray()); return false;
    }
    async Task CloseEmbossToolAfterLifecycleGateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Closes only if the gate passes and the same session is still open after the await.
        if (!await PassEmbossToolLifecycleGateAsync(EmtT("Design.EmbossTool.Target.Close")) || !ReferenceEquals(edit, _emtEdit)) return;
        RequestCloseActiveTemplate();
    }
    async Task AskLeaveEmbossToolForLifecycleAsync(Guid[] targetItems)
    {
        var edit = _emtEdit;
        if (!await PassEmbossToolLifecycleGateAsync(EmtT("Design.EmbossTool.Target.Switch")) || edit is null || !ReferenceEquals(edit, _emtEdit)) return;
        // After the gate, a session that still cannot output goes on to the discard-or-finish
        // question instead of closing.
        if (!edit.CanOutput) { await AskLeaveEmbossToolAsync(targetItems); return; }
        CloseEmbossTool(); SelectAfterEmbossToolLeave(targetItems);
    }
    async Task AskLeaveEmbossToolAsync(Guid[] targetItems)
    {
        var edit = _emtEdit; if (edit is null) return;
        // Discard is always offered; finish is offered only when `EmbossToolCanFinishThenLeave`
        // holds.
        var actions = new List<(string Id, string Label, string Role)> { ("discard", CadTexts["Template.Host.DiscardSwitch"], "danger") };
        if (EmbossToolCanFinishThenLeave(edit)) actions.Add(("finish",
            EmtF("Design.EmbossTool.Host.FinishAnd", EmtT("Design.EmbossTool.Target.Switch")), "soft"));
        // A running build is invalidated and the panel's building flag cleared before the dialog
        // opens.
        StopEmbossToolBuildForAsk(edit);
        var action = await AskEmbossToolAsync(EmtT("Design.EmbossTool.PendingTitle"), EmtT("Design.EmbossTool.Host.SwitchBody"),
            "continue", CadTexts["Template.Host.ContinueFix"], actions);
        if (!ReferenceEquals(edit, _emtEdit)) return;
        if (action == "finish")
        {
            // Selection is applied only if finishing actually closed the tool. A failed finish
            // leaves the tool open with nothing selected.
            await FinishEmbossToolAsync(); if (_emtEdit is null) SelectAfterEmbossToolLeave(targetItems);
            return;
        }
        // "continue", or any answer other than discard, keeps the tool open.
        if (action != "discard") return;
        CloseEmbossTool(); SelectAfterEmbossToolLeave(targetItems);
    }
    /// <summary>
    /// Requires an applied session, a valid panel resolution, no draft errors or deferred drafts, a
    /// state that is not Invalid, and no pending output.
    /// </summary>
    bool EmbossToolCanFinishThenLeave(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.IsApplied && _emtPanel is { Resolution.IsValid: true } && edit.DraftErrors.Count == 0 && _emtDeferredDrafts.Count == 0 &&
        edit.State != TemplateEditState.Invalid && !EmbossToolOutputPending;
    void StopEmbossToolBuildForAsk(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit.State != TemplateEditState.Building) return;
        edit.Invalidate(); if (_emtPanel is not null) _emtPanel.IsBuilding = false;
    }
    void SelectAfterEmbossToolLeave(Guid[] targetItems)
    {
        // Targets are selected only when every id still exists. Example: if one of two targets was
        // deleted, the selection is cleared instead.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems); else ClearDesignItemSelection();
        RefreshObjectTree(); SchedulePreviewRefresh(true);
    }
    /// <summary>
    /// Returns true when the tool is closed, or was already gone, so the caller may proceed to the
    /// target.
    /// </summary>
    async Task<bool> LeaveEmbossToolAsync(string target)
    {
        if (!await PassEmbossToolLifecycleGateAsync(target)) return false;
        var edit = _emtEdit;
        if (edit is not null && !edit.CanOutput && _emtPanel is not null)
        {
            var message = CadTexts.Format("Template.Host.LeaveBody", _emtName, TemplatePendingText(edit), edit.Committed is { } c ? EmtF("Design.EmbossTool.Kept", c.ResultVersion) : CadTexts["Template.Host.Kept.FirstPreview"], target);
            var actions = new List<(string Id, string Label, string Role)> {
                ("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")
            };
            if (EmbossToolCanFinishThenLeave(edit)) actions.Add(("finish",
                EmtF("Design.EmbossTool.Host.FinishAnd", target), "soft"));
            StopEmbossToolBuildForAsk(edit);
            var action = await AskEmbossToolAsync(EmtT("Design.EmbossTool.PendingTitle"), message,
                "continue", CadTexts["Template.Host.ContinueFix"], actions);
            // If the session changed during the dialog, success means no tool is open any more.
            if (!ReferenceEquals(edit, _emtEdit)) return _emtEdit is null;
            if (action == "finish") { await FinishEmbossToolAsync(); return _emtEdit is null; }
            if (action != "discard") return false;
        }
        CloseEmbossTool(); return true;
    }
    /// <summary>
    /// Unknown tab ids fall back to "shape".
    /// </summary>
    static string EmbossToolTabGroup(string tab) => tab switch
    {
        "art" => "pitch", "mold" => "fit", _ => "shape"
    };
    /// <summary>
    /// Arm order matters: exact names are matched before prefixes. Example: "r.db" maps to "fit"
    /// and "r.seam" to "pitch", while any other "r." field maps to "shape". Generic names and
    /// unknown fields keep the current group.
    /// </summary>
    static string EmbossToolFieldGroup(string field, string current) => field switch
    {
        "out.pose" or "out.rp" or "out.yp" or "out.rot" => "output",
        "r.seam" or "k.a" or "k.pol" or "r.ph" => "pitch",
        "r.db" => "fit",
        "evidence" or "preset" or "import" or "graphic" or "content" or "style" or "shape" or "correction" => current,
        _ when field.StartsWith("ar.", StringComparison.Ordinal) || field.StartsWith("cy.", StringComparison.Ordinal) => "pitch",
        _ when field.StartsWith("y.", StringComparison.Ordinal) || field.StartsWith("hw.", StringComparison.Ordinal) => "fit",
        _ when field.StartsWith("mv.", StringComparison.Ordinal) => "kit",
        _ when field.StartsWith("o.", StringComparison.Ordinal) || field.StartsWith("r.", StringComparison.Ordinal) ||
            field.StartsWith("k.", StringComparison.Ordinal) || field.StartsWith("i.", StringComparison.Ordinal) ||
            field.StartsWith("t1.", StringComparison.Ordinal) || field.StartsWith("t2.", StringComparison.Ordinal) => "shape",
        _ => current
    };
    void EmbossToolPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only SelectedTab changes from the current panel count; events from a replaced panel are
        // ignored.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _emtPanel)) return;
        if (_emtPanel?.SelectedTab is not { } tab) return;
        _emtLastFieldGroup = EmbossToolTabGroup(tab.Id);
        RefreshViewportDimensions();
    }
}
