/*
 * Handles the end of a toothbrush-rack template edit in the CAD editor: duplicating a committed
 * rack, finishing it, applying correction actions, keeping it in step with the session document,
 * and leaving it when the user switches elsewhere. The edit's state lives in shared fields such as
 * _tbrEdit, _tbrPanel, _tbrStepQueue and _tbrFinishRequest. The async methods capture the edit and
 * panel before awaiting and compare them by reference afterwards, and they give up if the edit was
 * closed or replaced. Finish, leave and sync all tear down through CloseToothbrushRack, which
 * bumps the finish counter so an in-flight finish stops, unhooks the panel and raises change
 * notifications for the bound properties.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using CadVector3 = System.Numerics.Vector3;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task DuplicateToothbrushRackAsync()
    {
        // Only a committed edit whose output is usable can be duplicated; in every other case the
        // method does nothing.
        var active = _tbrEdit?.CanOutput == true ? _tbrEdit.Committed : null;
        if (active is null) return;
        try
        {
            // The copy is named with the session's next free part-set name, based on the localized
            // default rack name, and editing then moves to the copy with the current focus role
            // kept.
            var copy = await _session.CopyPartSetAsync(
                active.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.ToothbrushRack"]));
            await EditToothbrushRackAsync(copy, _tbrFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("ToothbrushRack.Host.Copied", copy.SuiteName), false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types are shown on the panel, which may be null here; any
            // other exception propagates to the caller.
            _tbrPanel?.SetFailureStatus(exception, false);
        }
    }

    private async Task FinishToothbrushRackAsync()
    {
        // Captured so that each later await can tell whether the edit or panel was replaced or
        // closed meanwhile.
        var edit = _tbrEdit;
        var panel = _tbrPanel;
        if (edit is null || panel is null) return;
        // This is a loop because more steps may be queued while one is awaited; it ends once the
        // queue field is null or completed.
        while (_tbrStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            if (!ReferenceEquals(edit, _tbrEdit) || !ReferenceEquals(panel, _tbrPanel)) return;
        }
        // Unresolved draft errors block finishing, so the user is sent to the first draft field
        // instead.
        if (edit.DraftErrors.Count > 0)
        {
            ToothbrushRackLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // The request number and revision are taken before the rebuild; a later finish or a close
        // bumps the counter, and any edit bumps the revision, so stale finishes stop below.
        var request = ++_tbrFinishRequest;
        var revision = edit.Revision;
        // Error location stays requested for the length of the rebuild and is cancelled in the
        // finally block even if the rebuild throws.
        panel.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await RebuildToothbrushRackAsync(null);
            }
        }
        finally
        {
            panel.CancelErrorLocation();
        }
        // For example, if the user edits a field during the rebuild, the revision no longer
        // matches and this finish ends quietly without applying.
        if (request != _tbrFinishRequest || !ReferenceEquals(edit, _tbrEdit) ||
            edit.Revision != revision)
        {
            return;
        }
        if (!edit.CanUseCurrentResult) return;
        // Applies first when needed, then closes only if output is now allowed; otherwise the
        // panel stays open for the user to fix things.
        if (!edit.IsApplied) ApplyToothbrushRack();
        if (edit.CanOutput)
        {
            // Read before closing because CloseToothbrushRack clears _tbrMembersNote; the note is
            // invoked only after the close.
            var completedMessage = _tbrMembersNote;
            CloseToothbrushRack();
            if (completedMessage is not null)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(completedMessage.Invoke()));
            }
        }
    }

    private void ToothbrushRackLocate(string field)
    {
        // Field names are reduced to their base member, and a field the panel does not know is
        // ignored.
        field = ToothbrushRackTemplateDefinition.BaseOf(field);
        if (_tbrPanel?.Fields.ContainsKey(field) != true) return;
        var position = ToothbrushRackTemplateDefinition.PositionOf(field);
        // The position switches only when the field belongs to another position that is active for
        // the current values; a field with no position leaves the view where it is.
        if (position is not null && position != _tbrPosition &&
            ToothbrushRackParameterResolver.ActiveIds(ToothbrushRackValues()).Contains(position))
        {
            _tbrPosition = position;
            OnPropertyChanged(nameof(ToothbrushRackPosition));
            RefreshViewportDimensions();
        }
        _tbrPanel.RefreshResolution();
        _tbrPanel.LocateError(field);
        RefreshToothbrushRackPanel();
    }

    private void CorrectToothbrushRack(string? action)
    {
        if (action is null || _tbrPanel is null || _tbrEdit is null) return;
        try
        {
            // This snapshot is used both to find which keys the correction changed and as the
            // prior values handed to the step handler.
            var clickBefore = ToothbrushRackValues();
            var corrected = ToothbrushRackCorrect(clickBefore, action);
            var changed = corrected.Keys
                .Where(key => !Equals(clickBefore.GetValueOrDefault(key), corrected[key]))
                .ToArray();
            // _tbrUpdating is held while stale drafts are discarded and is reset in finally even
            // if a discard throws; only changed members that carry draft errors are discarded, so
            // the corrected value replaces the draft text.
            _tbrUpdating = true;
            try
            {
                foreach (var member in changed
                    .Select(ToothbrushRackTemplateDefinition.BaseOf).Distinct()
                    .Where(_tbrEdit.DraftErrors.ContainsKey))
                {
                    _tbrEdit.ResolveDraft(member);
                    _tbrPanel.DiscardDraft(member);
                }
            }
            finally { _tbrUpdating = false; }
            SetToothbrushRackValues(corrected);
            ToothbrushRackStepChanged("correction", clickBefore);
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException
            or InvalidOperationException or ArgumentException)
        {
            _tbrPanel.SetFailureStatus(exception, false);
        }
    }

    /// <summary>
    /// Parses an action of the form "set:key=value;key=value" into a copy of the values; for
    /// example "set:n=4;D=12.5" with n an integer and D a number yields those two replaced entries,
    /// and the input dictionary is left unchanged.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> ToothbrushRackCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string action)
    {
        // Any action without the "set:" prefix is rejected with NotSupportedException.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var assignment in action["set:".Length..].Split(
                     ';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each assignment is split at its first '=' only, so a value may contain '='; an
            // unknown key or a missing '=' throws FormatException, and empty segments are skipped.
            var parts = assignment.Split('=', 2);
            if (parts.Length != 2 || !result.TryGetValue(parts[0], out _))
            {
                throw new FormatException("修正动作格式无效。");
            }
            // The new value takes the type of the existing entry; numbers use the invariant
            // culture, and a boolean is true only for the exact text "true".
            result[parts[0]] = result[parts[0]] switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(
                    parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(
                    parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // Assigning an optional parameter also sets its companion entry from SetId to true,
            // adding the entry if it is absent.
            if (ToothbrushRackTemplateDefinition.IsOptional(parts[0]))
            {
                result[ToothbrushRackTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
            }
        }
        return result;
    }

    private void CloseToothbrushRack()
    {
        if (_tbrEdit is not null) _session.ForgetAutomaticTemplateName(_tbrEdit.InstanceId);
        // Bumping the counter makes any FinishToothbrushRackAsync still awaiting see a different
        // request number and return.
        _tbrFinishRequest++;
        _tbrFailure = null;
        _tbrQueuedSteps.Clear();
        _tbrStepQueue = null;
        _tbrDeferredDrafts.Clear();
        _tbrLastStepStructural = false;
        // The delay source is cancelled and disposed, while the evaluation and fix sources are
        // cancelled and dropped.
        _tbrDelay?.Cancel(); _tbrDelay?.Dispose(); _tbrDelay = null;
        _tbrEvalCancel?.Cancel(); _tbrEvalCancel = null; _tbrEvalKey = null;
        _tbrFixCancel?.Cancel(); _tbrFixCancel = null;
        _tbrConfirmSerial++;
        _tbrConfirming = false;
        // A still-running confirmation also has its dialog cancelled, and the serial bump lets its
        // continuation tell that it belongs to a closed edit.
        if (_tbrConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _tbrConfirmTask = null;
        _tbrEdit?.Dispose();
        _tbrEdit = null;
        // Handlers are detached before the panel is disposed so that it raises no events into this
        // view model afterwards.
        if (_tbrPanel is not null)
        {
            _tbrPanel.FieldChanged -= ToothbrushRackFieldChanged;
            _tbrPanel.DraftChanged -= ToothbrushRackDraftChanged;
            _tbrPanel.EditEnded -= ToothbrushRackEditEnded;
            _tbrPanel.PropertyChanged -= ToothbrushRackPanelPropertyChanged;
            _tbrPanel.Dispose();
        }
        // This must run before _tbrPanel is set to null, because it clears TemplateSettings only
        // when that still points at this panel.
        if (ReferenceEquals(TemplateSettings, _tbrPanel)) TemplateSettings = null;
        _tbrPanel = null;
        _tbrCandidate = null;
        _tbrTicket = null;
        _tbrResult = null;
        _tbrPriorInput = null;
        _tbrMembersNote = null;
        _tbrLastModel = null;
        _tbrFixes = null;
        _tbrDiagnostic = null;
        // A fresh ordinal dictionary replaces the role-to-item map instead of clearing it.
        _tbrItemIds = new(StringComparer.Ordinal);
        ResetToothbrushRackView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsToothbrushRackOpen));
        OnPropertyChanged(nameof(ToothbrushRackFocusRole));
        OnPropertyChanged(nameof(ToothbrushRackPosition));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Refreshes output eligibility and the panel's buttons; the notifications at the end are
    /// raised whether or not an edit is open.
    /// </summary>
    private void UpdateToothbrushRackEligibility()
    {
        if (_tbrEdit is { CanOutput: false })
        {
            // While the edit cannot output, the nameplate output token is cancelled and replaced,
            // so work started under the old token sees cancellation.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // An open output preview is marked stale unless its items pass
                // EnsureSelectedTemplateDraftAllowed; a null or empty item list counts as stale.
                var elsewhere = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        elsewhere = false;
                    }
                    catch (InvalidOperationException) { }
                }
                if (elsewhere)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_tbrPanel is { } panel && _tbrEdit is { } current)
        {
            panel.CanApply = current.CanUseCurrentResult;
            panel.CanDuplicate = current.CanOutput;
            // Finish is enabled when the current result is usable or the panel reports it can
            // finish after a build, and its label depends on whether the edit is already applied.
            var canReset = panel.CanFinishAfterBuild(current);
            panel.CanFinish = panel.CanApply || canReset;
            panel.FinishLabel = CadTexts[panel.IsApplied
                ? "Template.Settings.CompleteEdit"
                : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsToothbrushRackOpen));
    }

    /// <summary>
    /// Returns null when no edit is open, output is allowed, or the item is neither among the
    /// committed outputs nor in the role map; otherwise it explains why output is blocked.
    /// </summary>
    private TemplateOutputBlock? ToothbrushRackOutputBlock(Guid itemId)
    {
        var edit = _tbrEdit;
        if (edit is null || edit.CanOutput || _tbrPanel is null) return null;
        var member = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (member?.Outputs.Any(o => o.ItemId == itemId) != true && !_tbrItemIds.ContainsValue(itemId))
        {
            return null;
        }
        var label = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _tbrName;
        string cause;
        var canLocate = false;
        var drafts = edit.DraftErrors.ToArray();
        // Causes are checked in priority order: nothing saved, then draft errors, then a recorded
        // failure on an invalid edit, and last building versus not generated.
        if (edit.Committed is null || member is null)
        {
            cause = CadTexts["ToothbrushRack.Host.OutputNoSaved"];
        }
        else if (drafts.Length > 0)
        {
            cause = TemplateDraftCauses(_tbrPanel, drafts);
            canLocate = drafts[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _tbrFailure is { } failure)
        {
            cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_tbrPanel, failure.Title),
                    TemplateTrimSentence(failure.Detail())));
            canLocate = failure.Title is not null;
        }
        else
        {
            cause = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }
        return TemplateOutputBlockFor(
            itemId, label, "ToothbrushRack", edit.Committed?.ResultVersion, cause, cause, canLocate);
    }

    /// <summary>
    /// Returns true whenever the item belongs to the rack's role map, even when there is no field
    /// to locate; the role is focused before any field is located.
    /// </summary>
    private bool LocateToothbrushRackOutputProblem(Guid itemId)
    {
        var edit = _tbrEdit;
        if (edit is null || _tbrPanel is null || !_tbrItemIds.ContainsValue(itemId)) return false;
        var role = _tbrItemIds.FirstOrDefault(pair => pair.Value == itemId).Key;
        if (role is not null) FocusToothbrushRackRole(role);
        // The first draft error takes precedence, and the failure title is used only when the edit
        // is invalid.
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _tbrFailure?.Title : null);
        if (field is not null) ToothbrushRackLocate(field);
        return true;
    }

    private void SynchronizeToothbrushRackSession()
    {
        // Skipped while a commit is in progress, so the commit's own document changes do not
        // trigger a reload.
        if (_tbrCommitting || _tbrEdit is null || _tbrPanel is null) return;
        var edit = _tbrEdit;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            // 破坏性工程操作会替换编辑会话；旧模板草案不应跨项目保留。
            CloseToothbrushRack();
            return;
        }
        // The same document reference means nothing changed; if only the document wrapper changed
        // and its objects, procedural data and items are the same references, just the dimensions
        // are refreshed.
        if (ReferenceEquals(document, _tbrObservedDocument)) return;
        var previous = _tbrObservedDocument;
        _tbrObservedDocument = document;
        if (previous is not null
            && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var member = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is never reloaded; if its part set is gone, it is re-anchored in
        // the background without being awaited.
        if (!edit.IsApplied)
        {
            if (member is null) _ = ReanchorToothbrushRackPreviewAsync(edit);
            return;
        }
        if (member is null)
        {
            // Read before closing, since the close disposes the edit; it picks the message that
            // says whether pending changes were lost.
            var removedPending = !edit.CanOutput;
            CloseToothbrushRack();
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(removedPending
                    ? CadTexts["ToothbrushRack.Host.RemovedPending"]
                    : CadTexts["ToothbrushRack.Host.Removed"]));
            return;
        }
        // When the stored input fingerprint and result version match the committed result, the
        // panel is only refreshed.
        if (member.InputFingerprint == edit.Committed?.InputFingerprint
            && member.ResultVersion == edit.Committed?.ResultVersion)
        {
            UpdateToothbrushRackEligibility();
            RefreshToothbrushRackPanel();
            RefreshViewportDimensions();
            return;
        }
        // Otherwise queued steps are dropped and the edit reloads from the session's member, with
        // a message saying whether an unsaved draft was discarded.
        var dropCommittedDraft = !edit.CanOutput;
        DropToothbrushRackPendingSteps();
        ReloadToothbrushRackFrom(
            member,
            dropCommittedDraft ? "ToothbrushRack.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    /// <summary>
    /// Returns true when the selection change may go ahead; a non-empty selection made up only of
    /// the rack's own items keeps the edit open, and a single such item focuses its role.
    /// </summary>
    private bool TryLeaveToothbrushRackForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_tbrEdit is null) return true;
        var roleByItem = _tbrItemIds.ToDictionary(pair => pair.Value, pair => pair.Key);
        if (itemIds.Count > 0 && itemIds.All(roleByItem.ContainsKey))
        {
            if (itemIds.Count == 1) FocusToothbrushRackRole(roleByItem[itemIds.First()]);
            return true;
        }
        if (!_tbrEdit.IsApplied)
        {
            _tbrPanel?.SetStatusResource("ToothbrushRack.Host.PreviewSwitchBlocked");
            return false;
        }
        if (_tbrEdit.CanOutput)
        {
            CloseToothbrushRack();
            return true;
        }
        // Returns false at once; if the user chooses to discard, the dialog continuation closes
        // the edit and applies the selection itself.
        _ = AskLeaveToothbrushRackAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveToothbrushRackAsync(Guid[] targetItems)
    {
        const string continueKey = "continue";
        const string discardKey = "discard";
        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.ToothbrushRack"],
            CadTexts["ToothbrushRack.Host.SwitchBody"],
            continueKey, CadTexts["Template.Host.ContinueFix"],
            [(discardKey, CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Any answer other than discard, including a dismissed dialog, keeps the edit open.
        if (answer != discardKey) return;
        CloseToothbrushRack();
        // The target items are selected only if every one still exists after the close; otherwise
        // the selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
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
    /// Returns whether the caller may go on to the target; with no pending problem it closes right
    /// away and returns true.
    /// </summary>
    private async Task<bool> LeaveToothbrushRackAsync(string target)
    {
        var edit = _tbrEdit;
        if (edit is null || edit.CanOutput || _tbrPanel is null)
        {
            CloseToothbrushRack();
            return true;
        }
        const string continueKey = "continue";
        const string discardKey = "discard";
        var body = CadTexts.Format("Template.Host.LeaveBody",
            _tbrName, TemplatePendingText(edit),
            TemplateKeptText("Template.Host.Kept.ToothbrushRack", edit.Committed), target);
        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.ToothbrushRack"], body,
            continueKey, CadTexts["Template.Host.ContinueFix"],
            [(discardKey, CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
        // If the edit changed while the dialog was open, the caller may go on only when no edit is
        // open now.
        if (!ReferenceEquals(edit, _tbrEdit)) return _tbrEdit is null;
        if (answer != discardKey) return false;
        CloseToothbrushRack();
        return true;
    }

    /// <summary>
    /// Maps a settings tab to the group of viewport dimensions to show; unknown tabs fall back to
    /// "fit".
    /// </summary>
    private static string ToothbrushRackTabGroup(string tab) => tab switch
    {
        "holes" => "layout",
        "tray" => "drain",
        _ => "fit",
    };

    /// <summary>
    /// Split-brush fields are checked first, "cw" going to layout and every other member to fit; a
    /// field matching no rule, such as an unlisted name, keeps the current group, while "tr.depth"
    /// maps to drain.
    /// </summary>
    private static string ToothbrushRackFieldGroup(string field, string current)
    {
        var member = ToothbrushRackBaseField(field);
        if (ToothbrushRackTemplateDefinition.SplitBrushId(field) is not null)
            return member == "cw" ? "layout" : "fit";
        return field switch
        {
            "style" or "rk.form" or "tw" or "D" or "H" or "W" or "n" or "r" => "overall",
            _ when field.StartsWith("h.", StringComparison.Ordinal) || field.StartsWith("c.", StringComparison.Ordinal)
                || field is "lay" or "layBy" => "layout",
            _ when field.StartsWith("t.", StringComparison.Ordinal) || field == "tB" => "fit",
            _ when field.StartsWith("tr.", StringComparison.Ordinal) || field.StartsWith("dst.", StringComparison.Ordinal)
                || field is "d.sw" or "hFt" or "env.top" => "drain",
            _ => current,
        };
    }

    private void ToothbrushRackPanelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Reacts only to SelectedTab changes raised by the current panel while a tab is selected.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || sender != _tbrPanel || _tbrPanel?.SelectedTab is not { } tab) return;
        var group = ToothbrushRackTabGroup(tab.Id);
        _tbrLastFieldGroup = group;
        RefreshViewportDimensions();
    }
}
