/*
 * Manages the lifecycle of the stencil editing session in the CAD editor view model. It tears the
 * session down, recomputes output eligibility and panel buttons, and explains why a stencil item's
 * output is blocked. It also reconciles the session with a changed document and decides whether
 * the user may move to other items. Paths that end a session converge on CloseStencil, and the
 * leave paths then reselect items through SelectAfterStencilLeave. The asynchronous paths capture
 * the current session before awaiting a gate or dialog and compare it by reference afterwards,
 * because the session may have been closed or replaced in the meantime. All of this shares the
 * _stc* fields and _session.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // === Stencil ===

    /// <summary>
    /// Closes the stencil editor and drops its session, settings panel, pending work and
    /// display results.
    /// </summary>
    private void CloseStencil()
    {
        // The automatic template name is forgotten first, while _stcEdit still holds the
        // InstanceId; the session is disposed and nulled further down.
        if (_stcEdit is { } closingEdit)
        {
            _session.ForgetAutomaticTemplateName(closingEdit.InstanceId);
        }

        // Pending evaluation, delay and fix work is dropped before the session object is disposed.
        // The delay source is cancelled and disposed, while the evaluation and fix sources are
        // only cancelled and released.
        _stcFinishRequest++;
        _stcFailure = null;
        _stcQueuedSteps.Clear();
        _stcStepQueue = null;
        _stcDeferredDrafts.Clear();
        _stcLastStepStructural = false;
        _stcDelay?.Cancel();
        _stcDelay?.Dispose();
        _stcDelay = null;
        _stcEvalCancel?.Cancel();
        _stcEvalCancel = null;
        _stcEvalKey = null;
        _stcFixCancel?.Cancel();
        _stcFixCancel = null;
        InvalidateStencilImport();
        EndStencil2DSession();
        // The confirmation serial is bumped and the flag reset. The dialog is cancelled only while
        // a confirmation task is still running; a finished task just has its reference dropped.
        _stcConfirmSerial++;
        _stcConfirming = false;
        if (_stcConfirmTask is { IsCompleted: false })
        {
            DeskPlateDialog.Cancel();
        }

        _stcConfirmTask = null;
        _stcEdit?.Dispose();
        _stcEdit = null;
        // Handlers are detached before disposal so that the panel being closed can no longer call
        // back into this view model.
        if (_stcPanel is { } closingPanel)
        {
            closingPanel.FieldChanged -= StencilFieldChanged;
            closingPanel.DraftChanged -= StencilDraftChanged;
            closingPanel.EditEnded -= StencilEditEnded;
            closingPanel.PropertyChanged -= StencilPanelPropertyChanged;
            closingPanel.Dispose();
        }

        // TemplateSettings is cleared only when it still shows this panel, so a different settings
        // panel is left alone. The comparison needs _stcPanel, so it must run before that field is
        // nulled.
        if (ReferenceEquals(TemplateSettings, _stcPanel))
        {
            TemplateSettings = null;
        }

        _stcPanel = null;
        _stcCandidate = null;
        _stcTicket = null;
        _stcResult = null;
        _stcPriorInput = null;
        _stcRebaseBase = null;
        _stcMembersNote = null;
        _stcLastModel = null;
        _stcFixes = null;
        _stcDiagnostic = null;
        _stcAwait = null;
        ClearStencilResources();
        ResetStencilView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        // Change notifications are raised only after every field is cleared, so bindings read the
        // closed state.
        OnPropertyChanged(nameof(IsStencilOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private void UpdateStencilEligibility()
    {
        // The nameplate output epoch is replaced (cancel, dispose, new source) when the session
        // cannot output, or when an output is still pending.
        if (_stcEdit is { CanOutput: false }
            || (_stcEdit is not null && StencilOutputPending))
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // The open output preview counts as depending on the stencil unless all of its
                // item ids pass EnsureSelectedTemplateDraftAllowed. An empty id list, or an
                // InvalidOperationException from that check, keeps it dependent, and it is then
                // marked stale and made unconfirmable.
                var downstreamDisplayDependent = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        downstreamDisplayDependent = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                if (downstreamDisplayDependent)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }

        // Finish is enabled when the current result can be applied or when CanFinishAfterBuild
        // allows it. The label depends only on whether the panel is already applied.
        if (_stcPanel is not null && _stcEdit is not null)
        {
            _stcPanel.CanApply = _stcEdit.CanUseCurrentResult;
            _stcPanel.CanDuplicate = _stcEdit.CanOutput && !StencilOutputPending;
            var finishAfterBuild = _stcPanel.CanFinishAfterBuild(_stcEdit);
            _stcPanel.CanFinish = _stcPanel.CanApply || finishAfterBuild;
            _stcPanel.FinishLabel = CadTexts[_stcPanel.IsApplied
                ? "Template.Settings.CompleteEdit"
                : "Template.Settings.ApplyEnd"];
            _stcPanel.RefreshDisplayStatus();
        }

        // These notifications are raised even when no session is open, so bindings also refresh
        // after a close.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsStencilOpen));
        OnPropertyChanged(nameof(IsStencilSaved));
    }

    private bool IsStencilSessionMember(Guid itemId)
    {
        if (_stcEdit is null)
        {
            return false;
        }

        // When the instance is not in PartSets, only _stcItemIds decides membership; the
        // comparison with true turns the null from a missing instance into false.
        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == _stcEdit.InstanceId)?.Instance;
        return instance?.Outputs.Any(o => o.ItemId == itemId) == true
            || _stcItemIds.Values.Contains(itemId);
    }

    private TemplateOutputBlock? StencilOutputBlock(Guid itemId)
    {
        // Because && binds tighter than ||, one exit is (CanOutput && !StencilOutputPending): an
        // outputting session with nothing pending blocks nothing and returns null.
        if (_stcEdit is null || _stcPanel is null || _stcEdit.CanOutput && !StencilOutputPending ||
            !IsStencilSessionMember(itemId))
        {
            return null;
        }

        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == _stcEdit.InstanceId)?.Instance;
        var productName = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _stcName;
        string cause;
        var hasLocation = false;
        // A draft error key with no element key is kept as is; other keys are replaced by the
        // element's display place.
        var errors = _stcEdit.DraftErrors
            .Select(d => new KeyValuePair<string, string>(
                StencilTemplateDefinition.ElementKey(d.Key) is null ? d.Key : StencilElementPlace(d.Key), d.Value))
            .ToArray();
        // Causes are checked in priority order: import pending, unsaved 2D content, no committed
        // state or instance, draft errors, an invalid state with a recorded failure, then building
        // or not generated. Only the draft-error and failure branches can set hasLocation.
        if (IsStencilImportPending)
        {
            cause = CadTexts["Design.Stencil.Host.OutputImportPending"];
        }
        else if (Stencil2DHasContent)
        {
            cause = CadTexts["Design.Stencil.Host.OutputEdit2DPending"];
        }
        else if (_stcEdit.Committed is null || instance is null)
        {
            cause = CadTexts["Design.Stencil.Host.OutputNoSaved"];
        }
        else if (errors.Length > 0)
        {
            cause = TemplateDraftCauses(_stcPanel, errors);
            hasLocation = errors[0].Key is not null;
        }
        else if (_stcEdit.State == TemplateEditState.Invalid
                 && _stcFailure is { } failure)
        {
            cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_stcPanel, failure.Code),
                    TemplateTrimSentence(failure.Text())));
            hasLocation = failure.Code is not null;
        }
        else
        {
            cause = CadTexts[_stcEdit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }

        // The same cause text is passed for both text arguments.
        return TemplateOutputBlockFor(itemId, productName, "Stencil",
            _stcEdit.Committed?.ResultVersion, cause, cause, hasLocation);
    }

    private bool LocateStencilOutputProblem(Guid itemId)
    {
        // Unlike IsStencilSessionMember, this only checks _stcItemIds and ignores the instance
        // outputs.
        if (_stcEdit is null || _stcPanel is null || !_stcItemIds.Values.Contains(itemId))
        {
            return false;
        }

        // The field to show is the first draft error key, then the failure code when the state is
        // Invalid, then the field of the first error in the last model.
        var field = _stcEdit.DraftErrors.Keys.FirstOrDefault()
            ?? (_stcEdit.State == TemplateEditState.Invalid
                ? _stcFailure?.Code
                : null)
            ?? (_stcLastModel?.Errors.FirstOrDefault() is { } issue
                ? StencilIssueField(issue)
                : null);
        if (field is not null)
        {
            // Locating runs without being awaited, and true is returned for any stencil item even
            // when no field was found.
            _ = CorrectStencilLocateAsync(field);
        }
        return true;
    }

    /// <summary>
    /// Reconciles the open stencil session with the current document: another project or a
    /// removed applied instance closes it, a changed committed instance reloads it.
    /// </summary>
    private void SynchronizeStencilSession()
    {
        // Synchronization is skipped while a commit is in progress and when there is no session or
        // panel.
        if (_stcCommitting || _stcEdit is not { } edit || _stcPanel is null)
        {
            return;
        }

        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            CloseStencil();
            return;
        }

        // A document instance that has already been observed needs no work; only a new reference
        // continues.
        if (ReferenceEquals(document, _stcObservedDocument))
        {
            return;
        }

        var previous = _stcObservedDocument;
        _stcObservedDocument = document;
        // A replaced document that still shares its objects, procedural data and items cannot
        // have changed the instance; only the view and the saved state are refreshed.
        if (previous is not null && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            RefreshStencilSavedState();
            return;
        }

        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview session is only re-anchored when its instance has disappeared;
        // otherwise it is left untouched.
        if (!edit.IsApplied)
        {
            if (instance is null)
            {
                ReanchorStencilPreviewAsync(edit);
            }
            return;
        }

        if (instance is null)
        {
            // The pending flag is read from edit before CloseStencil disposes that session.
            var pending = !edit.CanOutput;
            CloseStencil();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pending
                ? CadTexts["Design.Stencil.Host.RemovedPending"]
                : CadTexts["Design.Stencil.Host.Removed"]), false);
            return;
        }
        // When both the input fingerprint and the result version match the committed state, the
        // instance is unchanged for this session, so only eligibility, the panel and dimensions
        // are refreshed.
        if (edit.Committed is { } committedState
            && instance.InputFingerprint == committedState.InputFingerprint
            && instance.ResultVersion == committedState.ResultVersion)
        {
            UpdateStencilEligibility();
            RefreshStencilPanel();
            RefreshViewportDimensions();
            return;
        }

        // The dropped flag is captured before the pending steps are discarded and the session
        // reloaded, so the message reflects the state before the reload.
        var dropped = !edit.CanOutput;
        DropStencilPendingSteps();
        ReloadStencilFrom(instance,
            dropped ? "Design.Stencil.Host.SyncedDraftDropped" : "Template.Host.Synced");
        RefreshStencilSavedState();
    }

    private bool TryLeaveStencilForItems(IReadOnlyCollection<Guid> itemIds)
    {
        // A true result lets the caller proceed at once. A false result means the switch is
        // blocked, or a dialog was started that will do the selection itself through
        // SelectAfterStencilLeave.
        if (_stcEdit is null)
        {
            return true;
        }
        // The Count guard is needed because All on an empty collection is true, which would
        // otherwise let an empty target list stay in the session.
        if (itemIds.Count > 0 && itemIds.All(_stcItemIds.Values.Contains))
        {
            return true;
        }
        if (!_stcEdit.IsApplied)
        {
            _stcPanel!.SetStatusResource("Design.Stencil.Host.PreviewSwitchBlocked");
            return false;
        }

        if (StencilLifecyclePending)
        {
            _ = AskLeaveStencilForLifecycleAsync(itemIds.ToArray());
            return false;
        }

        // An applied session that can output closes without asking.
        var applied = _stcEdit.CanOutput;
        if (applied)
        {
            CloseStencil();
            return true;
        }
        _ = AskLeaveStencilAsync(itemIds.ToArray());
        return false;
    }

    private async Task CloseStencilAfterLifecycleGateAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // The session is closed only when the gate passes and the same session is still the open
        // one after the await.
        if (!await PassStencilLifecycleGateAsync(CadTexts["Design.Stencil.Target.Close"]) ||
            !ReferenceEquals(edit, _stcEdit))
        {
            return;
        }
        RequestCloseActiveTemplate();
    }

    private async Task AskLeaveStencilForLifecycleAsync(Guid[] targetItems)
    {
        // The session is captured before awaiting, so the reference comparison afterwards detects
        // a session that was closed or replaced during the gate.
        var edit = _stcEdit!;
        if (!await PassStencilLifecycleGateAsync(CadTexts["Design.Stencil.Target.Switch"]) ||
            edit is null || !ReferenceEquals(edit, _stcEdit))
        {
            return;
        }

        // A session that still cannot output asks for consent; otherwise the switch is silent.
        if (!edit.CanOutput)
        {
            await AskLeaveStencilAsync(targetItems);
            return;
        }
        CloseStencil();
        SelectAfterStencilLeave(targetItems);
    }

    private async Task AskLeaveStencilAsync(Guid[] targetItems)
    {
        var action = await DeskPlateDialog.AskAsync(
            CadTexts["Design.Stencil.PendingTitle"],
            CadTexts["Design.Stencil.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Only the discard answer closes the session; any other result keeps it open and leaves
        // the selection unchanged.
        if (action != "discard")
        {
            return;
        }
        CloseStencil();
        SelectAfterStencilLeave(targetItems);
    }

    private void SelectAfterStencilLeave(Guid[] targetItems)
    {
        // Targets are selected only when every id still exists in the session items. For example,
        // with two targets of which one was removed, the selection is cleared instead.
        if (targetItems.Length > 0 &&
            targetItems.All(id => _session.Items.Any(i => i.Id == id)))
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

    /// <summary>
    /// Passes the lifecycle gate, then asks once when the session has pending changes.
    /// Discarding closes the session and returns true; any other answer returns false.
    /// A session without pending changes is closed without asking.
    /// </summary>
    private async Task<bool> LeaveStencilAsync(string target)
    {
        if (!await PassStencilLifecycleGateAsync(target))
        {
            return false;
        }
        if (_stcEdit is { CanOutput: false } edit && _stcPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _stcName,
                TemplatePendingText(edit), TemplateKeptText("Design.Stencil.Kept", edit.Committed), target);
            var action = await DeskPlateDialog.AskAsync(CadTexts["Design.Stencil.PendingTitle"], body,
                "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // When the session changed while the dialog was open, the result is true only if the
            // session has since been closed.
            if (!ReferenceEquals(edit, _stcEdit))
            {
                return _stcEdit is null;
            }
            if (action != "discard")
            {
                return false;
            }
            CloseStencil();
            return true;
        }

        CloseStencil();
        return true;
    }

    /// <summary>Field group shown for a settings tab.</summary>
    private static string StencilTabGroup(string tab) => tab switch
    {
        "art" => "bridge",
        "mold" => "pen",
        _ => "plate",
    };

    /// <summary>Group a changed field belongs to; a field of no known group keeps the
    /// current one.</summary>
    private static string StencilFieldGroup(string field, string current) => field switch
    {
        "out.pose" or "out.rot" => "output",
        "bridge" => "bridge",
        "evidence" or "graphic" or "content" or "element" or "preset" or "import"
            or "shape" or "correction" => current,
        var f when f.StartsWith("br.", StringComparison.Ordinal)
                   || f == "k.web" || f == "k.bmin" => "bridge",
        var f when f.StartsWith("hole.", StringComparison.Ordinal) => "hole",
        var f when f.StartsWith("pn.", StringComparison.Ordinal)
                   || f.StartsWith("pa.", StringComparison.Ordinal)
                   || f.StartsWith("mv.", StringComparison.Ordinal) => "pen",
        var f when f.StartsWith("o.", StringComparison.Ordinal)
                   || f.StartsWith("k.", StringComparison.Ordinal)
                   || f.StartsWith("i.", StringComparison.Ordinal)
                   || f.StartsWith("t1.", StringComparison.Ordinal)
                   || f.StartsWith("t2.", StringComparison.Ordinal) => "plate",
        _ => current,
    };

    /// <summary>
    /// Only SelectedTab changes from the current panel matter. The tab's field group becomes the
    /// last group; for example, tab "mold" sets "pen".
    /// </summary>
    private void StencilPanelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || sender != _stcPanel || _stcPanel?.SelectedTab is not { } tab)
        {
            return;
        }
        _stcLastFieldGroup = StencilTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Resolves preview values quickly: fills missing sources and validates them; when they are
    /// usable, visible fields are marked active and the issues of the current stencil model are
    /// added.
    /// </summary>
    private TemplateParameterResolution StencilResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // ToDictionary builds a new ordinal-keyed dictionary, so filling missing sources never
        // modifies the caller's values.
        var canonical = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        StencilTemplateDefinition.FillMissingSources(canonical);
        var descriptor = StencilTemplateDefinition.Definition;
        // Each descriptor parameter starts inactive with its own minimum and maximum.
        var resolved = descriptor.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var sdk = TemplateParameterValidator.Validate(descriptor, canonical).Issues;
        var emptyMap = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // A missing parameter or an allowlist, unknown-key, type or non-numeric finite issue
        // returns the validator's issues without evaluating the model.
        if (descriptor.Parameters.Any(p => !canonical.ContainsKey(p.Id))
            || sdk.Any(i => i.Code == "allowlist" || i.Code == "unknown" || i.Code == "type"
                || (i.Code == "finite" && !StencilTemplateDefinition.NumberKeys.Contains(
                    i.ParameterId!))))
        {
            return new TemplateParameterResolution(canonical, resolved, [.. sdk], emptyMap);
        }
        // Visible keys that are not descriptor parameters are ignored; matching fields are copied
        // with IsActive set.
        foreach (var key in StencilVisibleKeys(canonical))
        {
            if (resolved.TryGetValue(key, out var field))
            {
                resolved[key] = field with { IsActive = true };
            }
        }

        var model = StencilCurrentModel(canonical);
        if (model is null)
        {
            // Without a current model no issues are reported.
            return new TemplateParameterResolution(canonical, resolved, [], emptyMap);
        }
        // On this path the returned issues come only from validating the current model; the
        // validator issues in sdk are not included.
        return new TemplateParameterResolution(canonical, resolved, [.. StencilValidation(model)],
            emptyMap);
    }
}
