/*
 * Drives the sponge rack template editor from draft to committed part set and back. Panel edits
 * schedule a debounced rebuild, and a candidate document is prepared against the session's current
 * document, retrying when that document changes mid-build. The candidate is then committed, or
 * shown as a preview until it is applied. Revert, reload, finish, duplicate and correction actions
 * all act through the shared edit session `_srkEdit` and panel `_srkPanel`. Counters such as
 * `_srkFinishRequest` and `_srkQueueGeneration` are bumped so that pending async work can notice
 * it has gone stale. `CloseSpongeRack` clears every piece of that state and unhooks the panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;

using AvaloniaEdit.Document;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Document that `ApplySpongeRack` commits and `ReanchorSpongeRackPreviewAsync` replaces; it is
    /// set to null by reload and close.
    /// </summary>
    private CadDocument? _srkCandidate;
    /// <summary>
    /// Ticket whose `EditIdentity` is passed to the commit unless the style changed against a
    /// previous instance.
    /// </summary>
    private TemplateBuildTicket? _srkTicket;
    /// <summary>
    /// True only while `CommitSpongeRack` runs; it is reset in a `finally` block, even when the
    /// commit throws.
    /// </summary>
    private bool _srkCommitting;
    /// <summary>
    /// Session document as it stood right after the latest commit attempt, whether or not that
    /// attempt succeeded.
    /// </summary>
    private CadDocument? _srkObservedDocument;
    private string? _srkBlocked;
    /// <summary>
    /// Deferred text factory for the body status; `FinishSpongeRackAsync` shows it after closing
    /// the editor.
    /// </summary>
    private Func<string>? _srkBodyNote;
    private string? _srkEvalKey;
    private SpongeRackModel? _srkLastModel;

    /// <summary>
    /// Runs when the panel reports that an edit ended. A fire-and-forget rebuild starts only for an
    /// error-free draft, and `EndEdit` is then always called.
    /// </summary>
    private void SpongeRackEditEnded(object? sender, EventArgs args)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _srkEdit;
        if (edit is null)
        {
            return;
        }

        // The `or` pattern binds to `State`, so this reads as no draft errors AND a state of Draft
        // or Stale.
        bool needsBuild = edit.DraftErrors.Count is 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (needsBuild)
        {
            _ = RebuildSpongeRackAsync();
        }
        edit.EndEdit();
    }

    /// <summary>
    /// Debounces builds: each call cancels and disposes the previous delay source, so only the most
    /// recent schedule can reach a rebuild. The status shows "waiting" for a valid resolution and
    /// "conflict kept" otherwise.
    /// </summary>
    private void ScheduleSpongeRackBuild()
    {
        _srkDelay?.Cancel();
        _srkDelay?.Dispose();
        _srkDelay = new CancellationTokenSource();
        _srkPanel?.RefreshResolution();
        if (_srkPanel is { } panel)
        {
            panel.SetStatusResource(
                panel.Resolution.IsValid
                    ? "Template.Host.Waiting.SpongeRack"
                    : "Template.Host.ConflictKept");
        }
        UpdateSpongeRackEligibility();
        RefreshSpongeRackPanel();
        _ = DelayedSpongeRackBuildAsync(_srkDelay.Token);
    }

    private async Task DelayedSpongeRackBuildAsync(CancellationToken token)
    {
        try
        {
            // A new schedule within 400 ms cancels this delay, and the filter below swallows only
            // that cancellation. Once the delay has passed, the rebuild runs without the token.
            await Task.Delay(400, token);
            await RebuildSpongeRackAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns true only when the applied edit has no draft errors, has a committed instance, and
    /// the prior values (with derived values synced) differ from that instance and still evaluate
    /// as valid.
    /// </summary>
    private static bool NeedsSpongeRackPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string , TemplateParameterValue> prior)
    {
        if (!edit.IsApplied
            || edit.DraftErrors.Count is not 0
            || edit.Committed is not { } committed)
        {
            return false;
        }

        Dictionary<string, TemplateParameterValue> values
            = SpongeRackParameterResolver.SyncDerived(prior);
        return !SpongeRackSameInput(values, committed)
            && SpongeRackParameterResolver
                .EvaluateCached(values).IsValid;
    }

    /// <summary>
    /// Equal counts plus every key in `values` being found with an equal value means both sides
    /// hold the same key set. For example, {a:1,b:2} against {a:1,c:2} passes the count check but
    /// fails on b.
    /// </summary>
    private static bool SpongeRackSameInput(
        IReadOnlyDictionary<string , TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count
            && values.All(p =>
                committed.Parameters.TryGetValue(p.Key, out TemplateParameterValue? value)
                && Equals(p.Value, value));

    /// <summary>
    /// Captures the session document before preparing and retries whenever it changed during the
    /// await. Attempts run 0 through 3, so there are at most four preparations. The fourth result
    /// is returned even if the document moved, and callers compare `Original` with the current
    /// document.
    /// </summary>
    private async Task<(CadDocument Original, CadDocument Candidate)> PrepareSpongeRackCandidateAsync(
        CadPartSetTemplateInstance result,
        CancellationToken token)
    {
        int attempt = 0;
        while (true)
        {
            CadDocument source = _session.Document;
            try
            {
                CadDocument candidate = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                {
                    return (source, candidate);
                }
            }
            catch (InvalidOperationException)
                when (!ReferenceEquals(source, _session.Document)
                    && attempt < 3
                    && !token.IsCancellationRequested)
            {
            }
            attempt++;
        }
    }

    /// <summary>
    /// Rebuilds the preview candidate against the current document for a result that is usable but
    /// not yet applied.
    /// </summary>
    private async Task ReanchorSpongeRackPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_srkResult is not { } result || _srkCandidate is null
            || !edit.CanUseCurrentResult)
        {
            return;
        }

        try
        {
            (CadDocument Original, CadDocument Candidate) prepared
                = await PrepareSpongeRackCandidateAsync(result, CancellationToken.None);
            CadDocument source = prepared.Original;
            CadDocument candidate = prepared.Candidate;
            // Drops the new candidate if, during the await, the edit was replaced or applied, the
            // document moved again, or a different result took over.
            if (edit != _srkEdit || edit.IsApplied
                || !ReferenceEquals(source, _session.Document)
                || !ReferenceEquals(result, _srkResult))
            {
                return;
            }
            _srkCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Failures are reported only while the same edit is still open, so a closed or
            // replaced editor gets no status.
            if (edit == _srkEdit)
            {
                _srkPanel?.SetFailureStatus(ex);
            }
        }
    }

    /// <summary>
    /// Commits the prepared candidate with no previous instance, so no automatic version is created
    /// and the body note is cleared. It then marks the panel applied and selects the first output
    /// item.
    /// </summary>
    private void ApplySpongeRack()
    {
        if (_srkCandidate is null || _srkTicket is null || _srkEdit is null)
        {
            return;
        }

        CadPartSetTemplateInstance result = _srkEdit.RequireCurrentResult(false);
        CommitSpongeRack(result, _srkCandidate, _srkTicket, null);
        _srkPanel!.IsApplied = true;
        _srkEdit.EndEdit();
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateSpongeRackEligibility();
        RefreshSpongeRackPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Calls `CommitPartSet` with either a fresh GUID or the ticket's `EditIdentity`, plus a
    /// callback that reports whether the edit's current result is still usable.
    /// </summary>
    private void CommitSpongeRack(
        CadPartSetTemplateInstance result,
        CadDocument document,
        TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        _srkCommitting = true;
        try
        {
            // Which of the two identities is used depends on the values `E` returns for "style" in
            // the previous and new parameters; a first commit (previous null) always uses the
            // ticket identity.
            bool createAutomaticVersion = previous is not null
                && SpongeRackParameterResolver.E(previous.Parameters, "style")
                    != SpongeRackParameterResolver.E(result.Parameters, "style");
            _session.CommitPartSet(
                result,
                document,
                createAutomaticVersion ? Guid.NewGuid() : ticket.EditIdentity,
                () => _srkEdit?.CanUseCurrentResult == true);
            _srkEdit!.ConfirmCommitted(result);
            _srkResultVersion = result.ResultVersion;
            _srkBodyNote = previous is null
                ? null
                : SpongeRackBodyNote(previous, result);
        }
        finally
        {
            // Runs even when the commit throws. `RefreshDeskPlateItemCard` below is skipped in
            // that case, because the exception leaves the method.
            _srkObservedDocument = _session.Document;
            _srkCommitting = false;
        }

        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Builds the body status text lazily: `UiTexts.Format` runs only when the returned function is
    /// invoked.
    /// </summary>
    internal static Func<string>? SpongeRackBodyNote(
        CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        CadPartSetTemplateOutput? old = before.Output("body");
        CadPartSetTemplateOutput? current = after.Output("body");
        // Geometry fingerprints are compared when both exist, otherwise mesh fingerprints. For
        // example, geometry "g1" against null falls back to the mesh pair. If either body output
        // is missing, the body counts as changed.
        bool same = old is not null && current is not null
            && (old.GeometryFingerprint is not null
                && current.GeometryFingerprint is not null
                ? old.GeometryFingerprint == current.GeometryFingerprint
                : old.MeshFingerprint == current.MeshFingerprint);
        // The revision shown in the text falls back to 1 when there is no current body output.
        int revision = current?.Revision ?? 1;
        return () => UiTexts.Format(same
            ? "SpongeRack.Host.Body.Same"
            : "SpongeRack.Host.Body.Changed", revision);
    }

    /// <summary>
    /// Abandons queued and deferred steps: it bumps the queue generation, empties the queue and
    /// discards every deferred draft on the panel.
    /// </summary>
    private void DropSpongeRackPendingSteps()
    {
        _srkQueueGeneration++;
        _srkQueuedSteps.Clear();
        _srkStepQueue = null;
        _srkLastStepStructural = false;
        // Copies the keys first, because the dictionary is cleared before the panel drafts are
        // discarded.
        string[] controls = [.. _srkDeferredDrafts.Keys];
        _srkDeferredDrafts.Clear();
        if (controls.Length == 0
            || _srkPanel is not { } vm)
        {
            return;
        }

        _srkUpdating = true;
        try
        {
            foreach (string control in controls)
                vm.DiscardDraft(control);
        }
        finally
        {
            _srkUpdating = false;
        }
    }

    /// <summary>
    /// Does nothing unless a committed instance and a panel both exist; otherwise pending steps are
    /// dropped before the reload.
    /// </summary>
    public void RevertSpongeRackToCommitted()
    {
        if (_srkEdit?.Committed is not { } committed
            || _srkPanel is null)
        {
            return;
        }

        DropSpongeRackPendingSteps();
        ReloadSpongeRackFrom(committed, "Template.Host.DraftDiscarded");
    }

    /// <summary>
    /// With a committed instance the draft is reverted; with none there is nothing to fall back to,
    /// so the editor closes.
    /// </summary>
    private void DiscardSpongeRackDraft()
    {
        if (_srkEdit?.Committed is not null)
        {
            RevertSpongeRackToCommitted();
            return;
        }
        CloseSpongeRack();
    }

    /// <summary>
    /// Resets the editor to a given instance without rebuilding it. The instance is fed through
    /// `BeginBuild`, `TryAccept` and `ConfirmCommitted` as its own result, so the session reports
    /// it as both current and committed.
    /// </summary>
    private void ReloadSpongeRackFrom(
        CadPartSetTemplateInstance instance,
        string statusResourceKey)
    {
        if (_srkEdit is not { } edit
            || _srkPanel is not { } vm)
        {
            return;
        }

        // Cancels any debounced build so that it cannot overwrite the reloaded values.
        _srkDelay?.Cancel();
        edit.Invalidate();
        SetSpongeRackValues(instance.Parameters);
        _srkUpdating = true;
        try
        {
            // Iterates a copy of the keys, so the loop never enumerates `DraftErrors` while
            // `ResolveDraft` acts on it.
            foreach (string control in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(control);
                vm.DiscardDraft(control);
            }
        }
        finally
        {
            _srkUpdating = false;
        }
        TemplateBuildTicket ticket = edit.BeginBuild(
            instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _srkResult = instance;
        _srkResultVersion = instance.ResultVersion;
        // Keeps the previous item id when the instance has no body output.
        _srkItemId = instance.Output("body")?.ItemId ?? _srkItemId;
        _srkCandidate = null;
        _srkTicket = null;
        _srkBlocked = null;
        _srkFailure = null;
        _srkDiagnostic = null;
        // Read back from the panel after `SetSpongeRackValues`, so the prior input matches what
        // the panel now holds.
        _srkPriorInput = SpongeRackValues();
        NormalizeSpongeRackView(instance);
        FillSpongeRackStyleChoices(vm);
        RefreshSpongeRackGroupLabels(vm);
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        vm.SetStatusResource(
            statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        UpdateSpongeRackEligibility();
        RefreshSpongeRackPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Returns null unless the open edit belongs to `instanceId` and cannot produce output yet.
    /// </summary>
    private string? SpongeRackReadinessReason(Guid instanceId)
    {
        if (_srkEdit is not { } edit
            || edit.InstanceId != instanceId
            || edit.CanOutput)
        {
            return null;
        }

        return CadTexts.Format(
            "Template.Host.NotReadyReason",
            _srkName);
    }

    /// <summary>
    /// Returns true (history may proceed) unless an applied edit has pending changes that block
    /// output. In that case only "discard-undo" or "discard-redo" reverts and proceeds; any other
    /// answer, or an edit replaced during the dialog, returns false.
    /// </summary>
    private async Task<bool> ConfirmSpongeRackDraftBeforeHistoryAsync(bool undo)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _srkEdit;
        CadPartSetTemplateInstance? committed = edit?.Committed;
        if (edit is not { IsApplied: true, CanOutput: false }
            || committed is null || _srkPanel is null)
        {
            return true;
        }

        string action = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.SpongeRack",
            _srkName,
            committed.ResultVersion,
            undo);
        if ((action != "discard-undo" && action != "discard-redo")
            || edit != _srkEdit)
        {
            return false;
        }
        RevertSpongeRackToCommitted();
        return true;
    }

    /// <summary>
    /// Requires an output-capable edit with a committed instance. It copies that instance under the
    /// next free default name and opens the copy for editing.
    /// </summary>
    private async Task DuplicateSpongeRackAsync()
    {
        if (_srkEdit is not { CanOutput: true }
            || _srkEdit.Committed is not { } committed)
        {
            return;
        }

        try
        {
            CadPartSetTemplateInstance copy = await _session.CopyPartSetAsync(
                committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.SpongeRack"]),
                CancellationToken.None);
            await EditSpongeRackAsync(copy, CancellationToken.None);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "SpongeRack.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Reports on whichever panel is open when the failure surfaces.
            _srkPanel?.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// Completes editing. It waits out queued steps, jumps to the first draft error if any remain,
    /// and rebuilds if needed. It then applies and closes, but only when the edit can produce
    /// output.
    /// </summary>
    private async Task FinishSpongeRackAsync()
    {
        if (_srkEdit is not { } edit || _srkPanel is not { } vm)
        {
            return;
        }

        // Re-reads `_srkStepQueue` after each await, because a step may queue another one; the
        // wait stops once the editor changes.
        while (_srkStepQueue is { IsCompleted: false } queued
            && edit == _srkEdit && vm == _srkPanel)
        {
            await queued;
        }
        if (edit != _srkEdit || vm != _srkPanel)
        {
            return;
        }

        if (edit.DraftErrors.Count > 0)
        {
            SpongeRackLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // `CloseSpongeRack` or another finish call bumps this counter, which makes the check after
        // the rebuild abandon this call.
        long request = ++_srkFinishRequest;
        long revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
                await RebuildSpongeRackAsync();
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        // Any edit revision made during the rebuild also cancels the finish, so the draft the user
        // changed is not applied.
        if (request != _srkFinishRequest || edit != _srkEdit || edit.Revision != revision)
        {
            return;
        }

        if (!edit.CanUseCurrentResult)
        {
            return;
        }
        if (!edit.IsApplied)
            ApplySpongeRack();
        if (edit.CanOutput)
        {
            // Captured before `CloseSpongeRack`, which sets `_srkBodyNote` to null.
            Func<string>? note = _srkBodyNote;
            CloseSpongeRack();
            if (note is not null)
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Raw(note()!));
        }
    }

    /// <summary>
    /// Maps a field to its base name and ignores names the panel does not have.
    /// </summary>
    private void SpongeRackLocate(string field)
    {
        field = SpongeRackTemplateDefinition.BaseOf(field);
        if (_srkPanel is not { } vm || !vm.Fields.ContainsKey(field))
        {
            return;
        }
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshSpongeRackPanel();
    }

    /// <summary>
    /// Applies a correction action to the panel values. It resolves draft errors only on base
    /// fields whose values actually change, then records the change as a "correction" step against
    /// the earlier values.
    /// </summary>
    private void CorrectSpongeRack(string? action)
    {
        if (action is null || _srkPanel is not { } vm
            || _srkEdit is not { } edit)
        {
            return;
        }
        try
        {
            Dictionary<string, TemplateParameterValue> clickBefore
                = SpongeRackValues();
            Dictionary<string, TemplateParameterValue> corrected
                = SpongeRackCorrect(clickBefore, action);
            // Keys missing before (such as a newly set flag from `SetId`) count as changed,
            // because `GetValueOrDefault` yields null for them.
            string[] changed = [.. corrected.Keys.Where(
                k => !Equals(
                    clickBefore.GetValueOrDefault(k), corrected[k])) ];
            _srkUpdating = true;
            try
            {
                foreach (string field in changed.Select(
                    SpongeRackTemplateDefinition.BaseOf)
                    .Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(field);
                    vm.DiscardDraft(field);
                }
            }
            finally
            {
                _srkUpdating = false;
            }

            SetSpongeRackValues(corrected);
            SpongeRackStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (
            ex is NotSupportedException or FormatException
                or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(ex, false);
        }
    }
    /// <summary>
    /// Parses actions of the form "set:key=value;key=value". Each new value keeps the type of the
    /// existing value, for example Number 10 with "set:width=12.5" gives Number 12.5. "set:" alone
    /// returns an unchanged copy.
    /// </summary>
    internal static Dictionary<string , TemplateParameterValue> SpongeRackCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }

        Dictionary<string, TemplateParameterValue> corrected
            = new(values, StringComparer.Ordinal);
        foreach (string assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 2 keeps any further '=' inside the value; a missing '=' or an unknown
            // key throws `FormatException`.
            string[] parts = assignment.Split('=', 2);
            if (parts.Length != 2
                || !corrected.TryGetValue(parts[0], out TemplateParameterValue? current))
            {
                throw new FormatException("修正动作格式无效。");
            }

            corrected[parts[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(
                    double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(
                    int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Setting an optional key also sets the key from `SetId` to true. A later assignment
            // in the same action can then target that key, since it now exists.
            if (SpongeRackTemplateDefinition.OptionalKeys.Contains(parts[0]))
            {
                corrected[SpongeRackTemplateDefinition.SetId(parts[0])]
                    = new TemplateBooleanValue(true);
            }
        }
        return corrected;
    }

    /// <summary>
    /// Tears down the editor. It cancels pending delays, evaluations, fixes and any open
    /// confirmation dialog, and bumps the finish and confirm counters so that in-flight async
    /// continuations stop. It unhooks and disposes the panel, then clears all cached results.
    /// </summary>
    private void CloseSpongeRack()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _srkEdit;
        if (edit is not null)
        {
            _session.ForgetAutomaticTemplateName(edit.InstanceId);
        }
        _srkFinishRequest++;
        _srkFailure = null;
        _srkQueuedSteps.Clear();
        _srkStepQueue = null;
        _srkDeferredDrafts.Clear();
        _srkLastStepStructural = false;
        _srkDelay?.Cancel();
        _srkDelay?.Dispose();
        _srkDelay = null;
        _srkEvalCancel?.Cancel();
        _srkEvalCancel = null;
        _srkEvalKey = null;
        _srkFixCancel?.Cancel();
        _srkFixCancel = null;
        _srkConfirmSerial++;
        _srkConfirming = false;
        if (_srkConfirmTask is { IsCompleted: false })
        {
            DeskPlateDialog.Cancel();
        }
        _srkConfirmTask = null;
        _srkEdit?.Dispose();
        _srkEdit = null;
        // Handlers are detached before `Dispose`, so the disposed panel cannot call back into this
        // view model.
        if (_srkPanel is { } vm)
        {
            vm.FieldChanged -= SpongeRackFieldChanged;
            vm.DraftChanged -= SpongeRackDraftChanged;
            vm.EditEnded -= SpongeRackEditEnded;
            vm.PropertyChanged -= SpongeRackPanelPropertyChanged;
            vm.Dispose();
        }
        // Clears `TemplateSettings` only if it still shows this panel.
        if (TemplateSettings == _srkPanel)
        {
            TemplateSettings = null;
        }
        _srkPanel = null;
        _srkCandidate = null;
        _srkTicket = null;
        _srkResult = null;
        _srkPriorInput = null;
        _srkBodyNote = null;
        _srkLastModel = null;
        _srkFixes = null;
        _srkDiagnostic = null;
        ResetSpongeRackView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsSpongeRackOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Recomputes output eligibility and the panel button states, then raises change notifications
    /// for the dependent properties.
    /// </summary>
    private void UpdateSpongeRackEligibility()
    {
        // Matches only an open edit that cannot output; a null edit gives null, not false. The
        // nameplate output epoch is then cancelled and replaced.
        if (_srkEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new();
            if (IsCadOutputPreviewOpen)
            {
                // The open output preview becomes stale and unconfirmable when there are no output
                // item ids, or when `EnsureSelectedTemplateDraftAllowed` throws for them; if the
                // check passes, the preview is left alone.
                bool allowed = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(
                            _cadOutputItemIds.ToHashSet());
                        allowed = false;
                    }
                    catch (InvalidOperationException) { }
                }
                if (allowed)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_srkPanel is { } vm && _srkEdit is { } edit)
        {
            vm.CanApply = edit.CanUseCurrentResult;
            vm.CanDuplicate = edit.CanOutput;
            bool finish = vm.CanFinishAfterBuild(edit);
            // Finish is offered when the current result can be applied now or when the panel says
            // it can finish after a build.
            vm.CanFinish = vm.CanApply || finish;
            vm.FinishLabel = CadTexts[vm.IsApplied
                ? "Template.Settings.CompleteEdit"
                : "Template.Settings.ApplyEnd"];
            vm.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsSpongeRackOpen));
    }
}
