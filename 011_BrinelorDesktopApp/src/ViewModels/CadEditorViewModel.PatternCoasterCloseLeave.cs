/*
 * Tears down, gates output for, resynchronises and navigates away from a pattern-coaster template
 * editing session held in the `_pco` fields of the CAD editor view model. ClosePatternCoaster is
 * the common exit path that the sync and leave methods fall back on: it cancels pending timers,
 * evaluations and fixes, detaches from the settings panel, clears the session fields and notifies
 * bindings. Eligibility and output-block code reads the edit's CanOutput, State, DraftErrors and
 * Committed result to decide whether an output is blocked and which warning explains it. Leave
 * methods ask through DeskPlateDialog before discarding pending changes. Model lookup returns a
 * cached model or starts a keyed background evaluation.
 */
using Telrabex.SharpEngine.Cameras;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

partial class CadEditorViewModel
{
    /// <summary>
    /// Ends the session completely; it runs even when no edit is open, so every step tolerates null
    /// fields.
    /// </summary>
    void ClosePatternCoaster()
    {
        // Must run before `_pcoEdit` is disposed and nulled further down, because it needs the
        // edit's InstanceId.
        if (_pcoEdit != null)
            _session.ForgetAutomaticTemplateName(_pcoEdit.InstanceId);
        // Incremented rather than reset, so the new value differs from any value read before the
        // close.
        _pcoFinishRequest++;
        _pcoFailure = null;
        _pcoQueuedSteps.Clear();
        _pcoStepQueue = null;
        _pcoDeferredDrafts.Clear();
        _pcoLastStepStructural = false;
        // The delay source is cancelled before it is disposed, and then nulled so a later close
        // does not touch it again.
        _pcoDelay?.Cancel();
        _pcoDelay?.Dispose();
        _pcoDelay = null;
        _pcoEvalCancel?.Cancel();
        _pcoEvalCancel = null;
        _pcoEvalKey = null;
        _pcoFixCancel?.Cancel();
        _pcoFixCancel = null;
        InvalidatePatternCoasterImport();
        _pcoConfirmSerial++;
        _pcoConfirming = false;
        // The dialog is cancelled only while the confirmation task is still running; a completed
        // task is simply dropped.
        if (_pcoConfirmTask is { IsCompleted: false })
            DeskPlateDialog.Cancel();
        _pcoConfirmTask = null;
        _pcoEdit?.Dispose();
        _pcoEdit = null;
        // The panel is read into a local so that unsubscribing and disposing act on the same
        // instance.
        var panel = _pcoPanel;
        if (panel != null)
        {
            // Handlers are removed before Dispose so that events raised during disposal no longer
            // reach this view model.
            panel.FieldChanged  -= PatternCoasterFieldChanged;
            panel.DraftChanged  -= PatternCoasterDraftChanged;
            panel.EditEnded     -= PatternCoasterEditEnded;
            panel.PropertyChanged -= PatternCoasterPanelPropertyChanged;
            panel.Dispose();
        }
        // TemplateSettings is cleared only if it still shows this panel, which leaves any other
        // template's settings in place; the comparison must run before `_pcoPanel` is nulled.
        if (TemplateSettings == _pcoPanel) TemplateSettings = null;
        _pcoPanel = null;
        _pcoCandidate = null;
        _pcoTicket = null;
        _pcoResult = null;
        _pcoPriorInput = null;
        _pcoMembersNote = null;
        _pcoLastModel = null;
        _pcoFixes = null;
        _pcoDiagnostic = null;
        _pcoAwait = null;
        ClearPatternCoasterResources();
        ResetPatternCoasterView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        // Notifications come after all state is cleared, so bindings read the closed state.
        OnPropertyChanged(nameof(IsPatternCoasterOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// When the edit cannot output, the nameplate output epoch is replaced, which cancels work
    /// started under the old token, and any open output preview is rechecked.
    /// </summary>
    void UpdatePatternCoasterEligibility()
    {
        var edit = _pcoEdit;
        if (edit is { CanOutput: false })
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var keep = false;
                // The preview is kept only if it has item ids and
                // EnsureSelectedTemplateDraftAllowed does not throw InvalidOperationException; a
                // null or empty id list marks it stale.
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        keep = true;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (!keep)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        var panel = _pcoPanel;
        if (panel != null && _pcoEdit is { } e)
        {
            panel.CanApply     = e.CanUseCurrentResult;
            panel.CanDuplicate = e.CanOutput;
            var finish = panel.CanFinishAfterBuild(e);
            // Finish is offered when the current result is usable or the panel reports that it can
            // finish once a build completes.
            panel.CanFinish    = panel.CanApply || finish;
            panel.FinishLabel  = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsPatternCoasterOpen));
    }

    /// <summary>
    /// Returns null, meaning not blocked, when there is no edit, the edit can output, no panel
    /// exists, or the item belongs to neither the instance outputs nor `_pcoItemIds`.
    /// </summary>
    TemplateOutputBlock? PatternCoasterOutputBlock(Guid itemId)
    {
        var edit = _pcoEdit;
        if (edit is null || edit.CanOutput || _pcoPanel is null) return null;
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if ((instance is null || !instance.Outputs.Any(o => o.ItemId == itemId)) && !_pcoItemIds.ContainsValue(itemId))
            return null;
        // The item's own name is preferred; `_pcoName` is used when the item is not in the
        // session.
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _pcoName;
        string warning; bool indict = false;
        var draft = edit.DraftErrors.ToArray();
        // The warning cases are checked in order: no committed result or instance, then draft
        // errors, then an invalid state with a recorded failure, then building versus not
        // generated.
        if (edit.Committed is null || instance is null) warning = CadTexts["PatternCoaster.Host.OutputNoSaved"];
        else if (draft.Length > 0)
        {
            warning = TemplateDraftCauses(_pcoPanel, draft);
            // The block points at a field only when the first draft error has a non-null key.
            indict  = draft[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _pcoFailure is (var cf, var ex, _))
        {
            // The failure's message is produced by invoking the stored delegate, then trimmed and
            // placed next to the field's location.
            warning = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format(
                "Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_pcoPanel, cf), TemplateTrimSentence(ex())));
            indict  = cf is not null;
        }
        else warning = CadTexts[edit.State == TemplateEditState.Building
            ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(itemId, name, "PatternCoaster", edit.Committed?.ResultVersion, warning, warning, indict);
    }

    /// <summary>
    /// Returns true for any item in `_pcoItemIds`, even when no field is found to locate; the
    /// located field is the first draft error key, or else the failure field when the edit is
    /// invalid.
    /// </summary>
    bool LocatePatternCoasterOutputProblem(Guid itemId)
    {
        var edit = _pcoEdit;
        if (edit is null || _pcoPanel is null || !_pcoItemIds.ContainsValue(itemId)) return false;
        var id = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _pcoFailure?.Item1 : null);
        if (id != null) PatternCoasterLocate(id);
        return true;
    }

    void SynchronizePatternCoasterSession()
    {
        // Skipped during a commit, since the commit itself changes the document being watched.
        if (_pcoCommitting || _pcoEdit is null || _pcoPanel is null) return;
        var edit = _pcoEdit!;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId) { ClosePatternCoaster(); return; }
        // The same document instance has already been handled.
        if (ReferenceEquals(document, _pcoObservedDocument)) return;
        var previous = _pcoObservedDocument; _pcoObservedDocument = document;
        // If the object, procedural and item collections are the same references as before, only
        // the viewport dimensions are refreshed.
        if (previous != null && ReferenceEquals(previous.Objects, document.Objects)
                && ReferenceEquals(previous.Procedural, document.Procedural)
                && ReferenceEquals(previous.Items, document.Items)) { RefreshViewportDimensions(); return; }
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is re-anchored only when its instance has vanished; otherwise
        // nothing is done.
        if (!edit.IsApplied)
        {
            if (instance is null) ReanchorPatternCoasterPreviewAsync(edit);
            return;
        }
        if (instance is null)
        {
            // Captured before the close, which nulls the edit; this picks which removal message is
            // shown.
            var gone = !edit.CanOutput;
            ClosePatternCoaster();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(gone
                ? CadTexts["PatternCoaster.Host.RemovedPending"] : CadTexts["PatternCoaster.Host.Removed"]), false);
            return;
        }
        // A committed result whose fingerprint and version match the instance only needs a
        // refresh, not a reload.
        if (edit.Committed is { } c && instance.InputFingerprint == c.InputFingerprint && instance.ResultVersion == c.ResultVersion)
        {
            UpdatePatternCoasterEligibility(); RefreshPatternCoasterPanel(); RefreshViewportDimensions(); return;
        }
        // The draft flag is read before the pending steps are dropped, so the reload message can
        // say the draft was discarded.
        var hadDraft = !edit.CanOutput; DropPatternCoasterPendingSteps();
        ReloadPatternCoasterFrom(instance, hadDraft ? "PatternCoaster.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    bool TryLeavePatternCoasterForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_pcoEdit is null) return true;
        // A non-empty selection made entirely of this session's items keeps the session open; a
        // single item also focuses its role.
        if (itemIds.Count > 0 && itemIds.All(_pcoItemIds.ContainsValue))
        {
            if (itemIds.Count == 1) { var role = _pcoItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key; if (role != null) FocusPatternCoasterRole(role); }
            return true;
        }
        if (!_pcoEdit.IsApplied) { _pcoPanel!.SetStatusResource("PatternCoaster.Host.PreviewSwitchBlocked"); return false; }
        if (_pcoEdit.CanOutput) { ClosePatternCoaster(); return true; }
        // The question is asked in the background and the switch is refused for now; the dialog
        // handler performs the switch if the user chooses discard.
        _ = AskLeavePatternCoasterAsync(itemIds.ToArray());
        return false;
    }

    async Task AskLeavePatternCoasterAsync(Guid[] targetItems)
    {
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.PatternCoaster"], CadTexts["PatternCoaster.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        if (choice != "discard") return;
        ClosePatternCoaster();
        // Targets are selected only if every one still exists after the close; otherwise the
        // selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree(); SchedulePreviewRefresh(true);
    }

    async Task<bool> LeavePatternCoasterAsync(string target)
    {
        var edit = _pcoEdit;
        if (edit is { CanOutput: false } && _pcoPanel != null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _pcoName, TemplatePendingText(edit), TemplateKeptText("Template.Host.Kept.PatternCoaster", edit.Committed), target);
            var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.PatternCoaster"], body,
                "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // If the session changed while the dialog was open, leaving counts as done only when
            // no session is open now.
            if (!ReferenceEquals(edit, _pcoEdit)) return _pcoEdit is null;
            if (choice != "discard") return false;
            ClosePatternCoaster(); return true;
        }
        ClosePatternCoaster(); return true;
    }

    public void FocusPatternCoasterRole(string role)
    {
        // Only the "body" role is accepted.
        if (_pcoPanel is null || role is not "body") return;
        // Computed before the assignment; a set region also counts as a change, because focusing a
        // role clears it.
        var changed = _pcoFocusRole != role || _pcoRegion != null;
        _pcoFocusRole = role; if (!changed) return;
        _pcoRegion = null;
        OnPropertyChanged(nameof(PatternCoasterFocusRole)); OnPropertyChanged(nameof(PatternCoasterRegion));
        RefreshPatternCoasterPanel(); RefreshViewportDimensions();
    }

    private static string PatternCoasterTabGroup(string tab) => tab switch
    {
        "shape"   => "body",
        "cup"     => "pattern",
        _         => "overall",
    };

    /// <summary>
    /// Groups follow ids and prefixes, for example "pt.x" gives "pattern" and "b.H" gives "groove";
    /// "import", "preset" and unknown fields keep the current group.
    /// </summary>
    private static string PatternCoasterFieldGroup(string field, string current) => field switch
    {
        "sh" or "sec" or "b.D" or "b.W" or "b.L" or "b.T" or "b.lock" or "b.Ro" => "body",
        "b.H" or "b.bw" => "groove",
        "out.pose" or "out.rot" => "overall",
        "import" or "preset" => current,
        _ when field.StartsWith("pt.", StringComparison.Ordinal) || field.StartsWith("wv.", StringComparison.Ordinal)
                || field.StartsWith("dt.", StringComparison.Ordinal) => "pattern",
        _ when field.StartsWith("q.", StringComparison.Ordinal) => "support",
        _ when field.StartsWith("cu.", StringComparison.Ordinal) || field == "mv.lift" => "cup",
        _ => current,
    };

    private void PatternCoasterPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Reacts only to SelectedTab changes raised by the current panel.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || sender != _pcoPanel || _pcoPanel?.SelectedTab is not { } tab) return;
        _pcoLastFieldGroup = PatternCoasterTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private TemplateParameterResolution PatternCoasterResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Works on an ordinal-keyed copy, so filling in missing sources leaves the caller's
        // dictionary unchanged.
        var values2 = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        PatternCoasterTemplateDefinition.FillMissingSources(values2);
        var def = PatternCoasterTemplateDefinition.Definition;
        // Every field starts inactive with its declared minimum and maximum; visible keys are
        // switched on later.
        var fields = def.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var issues = TemplateParameterValidator.Validate(def, values2).Issues;
        var sources = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // Stops with the validator issues if a parameter is missing or an issue is structural;
        // "finite" issues on NumberKeys do not stop resolution.
        if (def.Parameters.Any(p => !values2.ContainsKey(p.Id))
                || issues.Any(i => i.Code is "allowlist" or "unknown" or "type"
                    || i.Code == "finite" && !PatternCoasterTemplateDefinition.NumberKeys.Contains(i.ParameterId)))
            return new(values2, fields, issues.ToArray(), sources);
        foreach (var id in PatternCoasterParameterResolver.VisibleKeys(values2))
            if (fields.TryGetValue(id, out var field)) fields[id] = field with { IsActive = true };
        // On this path the validator's issues are replaced by the model's validation, or by none
        // when no model is available.
        var model = PatternCoasterCurrentModel(values2);
        return model is null ? new(values2, fields, Array.Empty<TemplateValidationIssue>(), sources)
            : new(values2, fields, [.. model.Validation], sources);
    }

    (PatternCoasterModel Model, bool Busy) PatternCoasterModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Returns the cached model with Busy false when one exists; otherwise it returns the last
        // model with Busy true and may start an evaluation.
        var device = PatternCoasterCurrentDevice();
        var inputs = PatternCoasterInputsCached(values);
        if (inputs is not null && PatternCoasterEvaluator.TryCached(inputs, device) is { } cached)
        { _pcoLastModel = cached; return (cached, false); }
        // Without resolved inputs, the key is built from the raw input key and the SVG source key;
        // the device key is always appended.
        var key = (inputs is null ? PatternCoasterParameterResolver.InputKey(values) + "|" + PatternCoasterSvgSourceKey(values)
            : PatternCoasterEvaluator.CacheKey(inputs, device)) + "|" + device.Key;
        // A new evaluation starts only for a key that differs from the one in flight, and only
        // when a panel exists; the previous evaluation is cancelled.
        if (key != _pcoEvalKey && _pcoPanel is { } panel)
        {
            _pcoEvalCancel?.Cancel();
            var cancel = _pcoEvalCancel = new CancellationTokenSource();
            _pcoEvalKey = key;
            // The background run receives its own copy of the values dictionary.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _pcoEvaluation = EvaluatePatternCoasterInBackgroundAsync(panel, snapshot, key, device, cancel.Token);
        }
        return (_pcoLastModel, true);
    }
}
