/*
 * Handles the shim wedge editor's draft cycle: field reports from the panel, debounced rebuilds,
 * commits into the session, reverts to the committed instance, finishing and click-driven
 * corrections. Field reports arrive at ShimWedgeDraftChanged, which either holds a value in
 * _shwDeferredDrafts, hands it to the edit session, or resolves an error and schedules a build
 * through ScheduleShimWedgeBuild. ApplyShimWedge and CommitShimWedge push a built result into the
 * session, and ReloadShimWedgeFrom rebuilds the whole editor state from a given instance. The
 * _shwUpdating flag is raised around every panel.DiscardDraft loop so that reports raised
 * meanwhile are ignored. Methods that await recheck that _shwEdit and _shwPanel are still the same
 * objects before acting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Valid values are deferred when a deferral already exists for the field, or when the edit is
    /// applied, the field has no draft error and a step is pending for the current values;
    /// otherwise they go straight to the edit session. An invalid report only acts when the field
    /// was not deferred and has a recorded draft error.
    /// </summary>
    private void ShimWedgeDraftChanged(object? sender, (string Field, bool IsValid, string RawValue) draft)
    {
        // Returning while _shwUpdating is set keeps DiscardDraft calls made inside this class from
        // feeding back into this handler.
        if (_shwUpdating || _shwEdit is not { } edit)
            return;
        if (draft.IsValid)
        {
            // A field that is already deferred only has its stored raw value replaced, so no
            // second DeferShimWedgeDraftAsync is started.
            if (_shwDeferredDrafts.ContainsKey(draft.Field))
            {
                _shwDeferredDrafts[draft.Field] = draft.RawValue;
            }
            else if (edit.IsApplied
                && !edit.DraftErrors.ContainsKey(draft.Field)
                && ShimWedgeStepPending(edit, ShimWedgeValues()))
            {
                _shwDeferredDrafts[draft.Field] = draft.RawValue;
                _ = DeferShimWedgeDraftAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.RawValue);
                // Cancelling the delay token stops any pending debounced build, so the panel's
                // building flag is cleared to match.
                _shwDelay?.Cancel();
                if (_shwPanel is { } panel)
                    panel.IsBuilding = false;
                ShowShimWedgeLastValidForRawInput(edit);
            }
        }
        else if (!_shwDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            // When RestoreCommittedIfUnchanged returns false, a debounced build is scheduled
            // instead.
            if (!RestoreCommittedIfUnchanged(edit, ShimWedgeValues(), edit.Committed?.Parameters))
                ScheduleShimWedgeBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateShimWedgeEligibility();
        RefreshShimWedgePanel();
        RefreshObjectTree();
    }

    private void ShowShimWedgeLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Does nothing if another edit has replaced the one passed in.
        if (edit != _shwEdit) return;
        DropShimWedgeDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void DropShimWedgeDiagnosticForRawInput()
    {
        if (_shwDiagnostic is null || _shwEdit is null) return;
        _shwDiagnostic = null;
        // The view is normalized to the first non-null of the instance observed in the preview
        // document, the last result, or the committed instance.
        NormalizeShimWedgeView(ShimWedgeObservedInstance(_session.PreviewDocument) ?? _shwResult ?? _shwEdit.Committed);
    }

    private void ShimWedgeEditEnded(object? sender, EventArgs args)
    {
        if (_shwEdit is not { } edit) return;
        // Ending the edit starts an immediate rebuild, with no 400 ms delay, only when there are
        // no draft errors and the state is Draft or Stale. The task is not awaited before EndEdit
        // runs.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildShimWedgeAsync();
        edit.EndEdit();
    }

    private void ScheduleShimWedgeBuild()
    {
        // Debounce: each call cancels and disposes the previous token source, so only the last of
        // several quick calls reaches RebuildShimWedgeAsync. For example, calls at 0, 150 and 300
        // ms give one rebuild at about 700 ms.
        _shwDelay?.Cancel();
        _shwDelay?.Dispose();
        _shwDelay = new CancellationTokenSource();
        _shwPanel?.RefreshResolution();
        if (_shwPanel is { } panel)
            panel.SetStatusResource(panel.Resolution.IsValid ? "Template.Host.Waiting.ShimWedge" : "Template.Host.ConflictKept");
        UpdateShimWedgeEligibility();
        RefreshShimWedgePanel();
        _ = DelayedShimWedgeBuildAsync(_shwDelay.Token);
    }

    private async Task DelayedShimWedgeBuildAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            await RebuildShimWedgeAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// True only for an applied, error-free edit with a committed instance, whose synced prior
    /// values differ from the committed parameters and still evaluate as valid.
    /// </summary>
    private static bool NeedsShimWedgePriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed)
            return false;
        var synced = ShimWedgeParameterResolver.SyncDerived(prior);
        return !ShimWedgeSameInput(synced, committed)
            && ShimWedgeParameterResolver.EvaluateCached(synced, default).IsValid;
    }

    /// <summary>
    /// Because the counts must match and every key must be found with an equal value, the two key
    /// sets are identical.
    /// </summary>
    private static bool ShimWedgeSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed) =>
        values.Count == committed.Parameters.Count
        && values.All(pair => committed.Parameters.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));

    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareShimWedgeCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Retries when the session document was replaced during preparation, for at most four
        // attempts (0 to 3). An exception is swallowed only if the document changed, attempt < 3
        // and the token is not cancelled. On attempt 3 the pair is returned even if the document
        // moved on.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                    return (source, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
        }
    }

    private async Task ReanchorShimWedgePreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _shwResult;
        if (result is null || _shwCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            var (source, candidate) = await PrepareShimWedgeCandidateAsync(result, CancellationToken.None);
            // The prepared candidate is dropped if the edit was replaced, has since been applied,
            // the document changed again, or a newer result arrived.
            if (edit != _shwEdit || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _shwResult))
                return;
            _shwCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            if (edit == _shwEdit)
                _shwPanel?.SetFailureStatus(error, true);
        }
    }

    private void ApplyShimWedge()
    {
        if (_shwCandidate is null || _shwTicket is null || _shwEdit is null)
            return;
        var result = _shwEdit.RequireCurrentResult(false);
        CommitShimWedge(result, _shwCandidate, _shwTicket, null);
        _shwPanel.IsApplied = true;
        _shwEdit.EndEdit();
        // The first output of the result becomes the selection.
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateShimWedgeEligibility();
        RefreshShimWedgePanel();
        RefreshViewportDimensions();
    }

    private void CommitShimWedge(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        // _shwCommitting covers the whole commit. The finally block clears it and records the
        // session document even if CommitPartSet throws.
        _shwCommitting = true;
        try
        {
            // The style counts as changed when "style" or "g.base" differs. ApplyShimWedge passes
            // a null previous, so a first apply never counts as a change.
            var styleChanged = previous is not null
                && (ShimWedgeParameterResolver.E(previous.Parameters, "style") != ShimWedgeParameterResolver.E(result.Parameters, "style")
                    || ShimWedgeParameterResolver.E(previous.Parameters, "g.base") != ShimWedgeParameterResolver.E(result.Parameters, "g.base"));
            // The identity counts as changed when the generator version, the size of the migration
            // log's first item, or the "id.log" value differs.
            var identityChanged = previous is not null
                && (previous.GeneratorVersion != result.GeneratorVersion
                    || ShimWedgeParameterResolver.MigrationLog(previous.Parameters).Item1.Count != ShimWedgeParameterResolver.MigrationLog(result.Parameters).Item1.Count
                    || !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            // Either kind of change commits under a fresh Guid; otherwise the ticket's
            // EditIdentity is reused. The callback reports false once no edit is open.
            _session.CommitPartSet(result, document, styleChanged | identityChanged ? Guid.NewGuid() : ticket.EditIdentity,
                () => _shwEdit?.CanUseCurrentResult ?? false);
            _shwEdit.ConfirmCommitted(result);
            _shwResultVersion = result.ResultVersion;
            _shwBodyNote = previous is null ? null : ShimWedgeBodyNote(previous, result);
        }
        finally
        {
            _shwObservedDocument = _session.Document;
            _shwCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// The sameness test runs now, but the text is only formatted when the returned function is
    /// invoked. Bodies match when both exist and their geometry fingerprints are equal; if either
    /// fingerprint is missing, mesh fingerprints are compared instead. A missing revision counts as
    /// 1. Example: same geometry, old revision null and new revision 2 gives IdentityOnly with
    /// revision 2. Same geometry and an unchanged revision gives Same with ResultVersion. Different
    /// geometry gives Changed.
    /// </summary>
    internal static Func<string> ShimWedgeBodyNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var oldBody = before.Output("body");
        var newBody = after.Output("body");
        var same = oldBody is not null && newBody is not null
            && (oldBody.GeometryFingerprint is { } oldGeometry && newBody.GeometryFingerprint is { } newGeometry
                ? oldGeometry == newGeometry
                : oldBody.MeshFingerprint == newBody.MeshFingerprint);
        var revision = newBody?.Revision ?? 1;
        var version = after.ResultVersion;
        var identityOnly = same && oldBody is not null && revision > (oldBody.Revision ?? 1);
        var role = ShimWedgeRoleName(after.Parameters);
        return () => identityOnly
            ? UiTexts.Format("ShimWedge.Host.Body.IdentityOnly", role, revision)
            : same
                ? UiTexts.Format("ShimWedge.Host.Body.Same", version)
                : UiTexts.Format("ShimWedge.Host.Body.Changed", role, revision);
    }

    private void DropShimWedgePendingSteps()
    {
        _shwQueueGeneration++;
        _shwQueuedSteps.Clear();
        _shwStepQueue = null;
        _shwLastStepStructural = false;
        // The keys are copied before Clear so the panel can still be told which fields to discard.
        var fields = _shwDeferredDrafts.Keys.ToArray();
        _shwDeferredDrafts.Clear();
        // With no panel, the deferred values are dropped without any notification.
        if (fields.Length == 0 || _shwPanel is not { } panel)
            return;
        _shwUpdating = true;
        try
        {
            foreach (var field in fields)
                panel.DiscardDraft(field);
        }
        finally
        {
            _shwUpdating = false;
        }
    }

    public void RevertShimWedgeToCommitted()
    {
        if (_shwEdit?.Committed is not { } committed || _shwPanel is null)
            return;
        // Pending steps and deferrals are cleared first, so no deferred field value survives the
        // reload.
        DropShimWedgePendingSteps();
        ReloadShimWedgeFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    private void DiscardShimWedgeDraft()
    {
        // With no committed instance there is nothing to revert to, so the editor closes instead.
        if (_shwEdit?.Committed is not null)
        {
            RevertShimWedgeToCommitted();
            return;
        }
        CloseShimWedge();
    }

    /// <summary>
    /// Cancels the debounce, loads the instance's parameters, then runs a build cycle: BeginBuild
    /// with the instance's fingerprint, TryAccept of the instance itself, and ConfirmCommitted.
    /// This leaves the instance as both the current and the committed result before the transient
    /// state is reset.
    /// </summary>
    private void ReloadShimWedgeFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_shwEdit is not { } edit || _shwPanel is not { } panel)
            return;
        _shwDelay?.Cancel();
        edit.Invalidate();
        SetShimWedgeValues(instance.Parameters);
        _shwUpdating = true;
        try
        {
            // The keys are snapshotted because ResolveDraft runs while they are being iterated.
            foreach (var field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(field);
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _shwUpdating = false;
        }
        var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _shwResult = instance;
        _shwResultVersion = instance.ResultVersion;
        // The previous item id is kept when the instance has no "body" output.
        _shwItemId = instance.Output("body")?.ItemId ?? _shwItemId;
        _shwCandidate = null;
        _shwTicket = null;
        _shwBlocked = null;
        _shwFailure = null;
        _shwDiagnostic = null;
        _shwAwait = null;
        // The snapshot is taken after SetShimWedgeValues, so it reflects the reloaded parameters.
        _shwPriorInput = ShimWedgeValues();
        NormalizeShimWedgeView(instance);
        FillShimWedgeStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateShimWedgeEligibility();
        RefreshShimWedgePanel();
        RefreshViewportDimensions();
    }

    private string? ShimWedgeReadinessReason(Guid instanceId)
    {
        // Returns null unless the open edit has this id and cannot produce output.
        if (_shwEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput)
            return null;
        return CadTexts.Format("Template.Host.NotReadyReason", _shwName);
    }

    private async Task<bool> ConfirmShimWedgeDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _shwEdit;
        // Undo or redo may proceed at once unless an applied edit with a committed instance
        // currently cannot output.
        if (edit is null || !edit.IsApplied || edit.CanOutput || edit.Committed is not { } committed || _shwPanel is null)
            return true;
        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.ShimWedge", _shwName, committed.ResultVersion, undo);
        // Only "discard-undo" or "discard-redo" let history proceed. Any other answer, or an edit
        // replaced while the dialog was open, blocks it.
        if (choice is not ("discard-undo" or "discard-redo") || edit != _shwEdit)
            return false;
        RevertShimWedgeToCommitted();
        return true;
    }

    private async Task DuplicateShimWedgeAsync()
    {
        if (_shwEdit is not { CanOutput: true } || _shwEdit.Committed is not { } committed)
            return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.ShimWedge"]), CancellationToken.None);
            await EditShimWedgeAsync(copy, CancellationToken.None);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("ShimWedge.Host.Copied", copy.SuiteName), false);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            _shwPanel?.SetFailureStatus(error, false);
        }
    }

    private async Task FinishShimWedgeAsync()
    {
        if (_shwEdit is not { } edit || _shwPanel is not { } vm)
            return;
        // Awaits queued step tasks one after another. The loop condition is rechecked because a
        // new queue may be set during the await, and the method stops if the edit or panel was
        // replaced.
        while (_shwStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            if (edit != _shwEdit || vm != _shwPanel)
                return;
        }
        if (edit.DraftErrors.Count != 0)
        {
            // Any draft error stops finishing and points the panel at the first erroring field.
            ShimWedgeLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // A later Finish call bumps the request counter, and edits bump the revision. Either one
        // makes this call stop after its rebuild.
        var request = ++_shwFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
                await RebuildShimWedgeAsync();
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        if (request != _shwFinishRequest || edit != _shwEdit || edit.Revision != revision)
            return;
        if (!edit.CanUseCurrentResult)
            return;
        // Migration is confirmed only when the awaited tuple's first item is the edit's current
        // candidate; declining stops finishing.
        if (edit.IsApplied && _shwAwait is { } pending && ReferenceEquals(edit.Candidate, pending.Item1))
        {
            if (!await ConfirmShimWedgeMigrationAsync("edit", pending.Item4, false) || edit != _shwEdit || !edit.CanOutput)
                return;
        }
        if (!edit.IsApplied)
            ApplyShimWedge();
        if (!edit.CanOutput)
            return;
        // The body note and migration flag are read before CloseShimWedge runs.
        var bodyNote = _shwBodyNote;
        var needsMigration = edit.Committed is { } committed && ShimWedgeNeedsMigration(ShimWedgeIdentityOf(committed));
        CloseShimWedge();
        if (needsMigration)
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("ShimWedge.Identity.UnchangedPending"), false);
        else if (bodyNote is not null)
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(bodyNote()), false);
    }

    private void ShimWedgeLocate(string field)
    {
        // Subfield names are mapped to their base field, because only base fields exist in
        // panel.Fields.
        field = ShimWedgeTemplateDefinition.BaseOf(field);
        if (_shwPanel is not { } panel || !panel.Fields.ContainsKey(field))
            return;
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshShimWedgePanel();
    }

    private void CorrectShimWedge(string? action)
    {
        if (action is null || _shwPanel is not { } panel || _shwEdit is not { } edit)
            return;
        try
        {
            var clickBefore = ShimWedgeValues();
            var corrected = ShimWedgeCorrect(clickBefore, action);
            // Changed keys are those whose corrected value differs from the value before the
            // click; keys missing before count as changed.
            var changed = corrected.Keys.Where(key => !Equals(clickBefore.GetValueOrDefault(key), corrected[key])).ToArray();
            _shwUpdating = true;
            try
            {
                // Only base fields that currently have draft errors are resolved, each once
                // because of Distinct.
                foreach (var field in changed.Select(ShimWedgeTemplateDefinition.BaseOf).Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(field);
                    panel.DiscardDraft(field);
                }
            }
            finally
            {
                _shwUpdating = false;
            }
            SetShimWedgeValues(corrected);
            // The step is recorded as "correction" with the values from before the click.
            ShimWedgeStepChanged("correction", clickBefore);
        }
        catch (Exception error) when (error is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            panel.SetFailureStatus(error, false);
        }
    }

    /// <summary>
    /// The action is "set:" followed by semicolon-separated name=value assignments. Each name must
    /// already exist, and its value is parsed as the kind already stored, using the invariant
    /// culture. A boolean is true only for exactly "true". For example, "set:a=2.5;b=x", with a a
    /// number and b an enum, gives number 2.5 and enum "x". Other prefixes, malformed assignments
    /// and unknown value kinds throw, and the numeric parses may throw too.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> ShimWedgeCorrect(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        // Works on an ordinal-keyed copy, so the input dictionary is left unchanged.
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split stops at the first '=', so a value may itself contain '='.
            var parts = assignment.Split('=', 2);
            if (parts.Length != 2 || !corrected.TryGetValue(parts[0], out var current))
                throw new FormatException("修正动作格式无效。");
            corrected[parts[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Setting an optional field also switches on its SetId flag.
            if (ShimWedgeTemplateDefinition.IsOptional(parts[0]))
                corrected[ShimWedgeTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
        }
        return corrected;
    }
}
