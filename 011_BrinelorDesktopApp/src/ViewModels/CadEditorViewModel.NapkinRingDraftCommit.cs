/*
 * Runs the napkin-ring template editing session inside the CAD editor view model. Field changes
 * trigger a debounced rebuild. A built result is turned into a candidate document against the
 * current session document, then committed or shown as a preview. The session can also be
 * reverted, closed or left. Async paths check `ReferenceEquals(edit, _nkrEdit)` again after each
 * await, because the session may be closed or replaced while they wait. `CloseNapkinRing` tears
 * down all per-session state, while `ReloadNapkinRingFrom` resets a live edit to a committed
 * instance without running the generator.
 */
using System.IO;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Jobs;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Document prepared from `_nkrResult` that `ApplyNapkinRing` commits; it is paired with
    /// `_nkrCandidateSource`, the session document it was prepared from, so a stale candidate can
    /// be detected when the document is replaced.
    /// </summary>
    private CadDocument? _nkrCandidate;
    private CadDocument? _nkrCandidateSource;
    /// <summary>
    /// Build ticket that `ApplyNapkinRing` requires; its `EditIdentity` is reused on commit unless
    /// a fresh identity is needed.
    /// </summary>
    private TemplateBuildTicket? _nkrTicket;
    private bool _nkrLastStepStructural;
    /// <summary>
    /// Resource key, a lazily localized reason and optional error list; cleared on close and on
    /// reload.
    /// </summary>
    private (string Key, Func<string> Reason, IReadOnlyList<string>? Errors)? _nkrFailure;
    /// <summary>
    /// Held as a `Func&lt;string&gt;` so the text is produced in the current language when shown;
    /// null after a first commit with no previous result.
    /// </summary>
    private Func<string>? _nkrMembersNote;

    private void ShowNapkinRingLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Callbacks from an edit that has since been replaced or closed are ignored.
        if (!ReferenceEquals(edit, _nkrEdit)) return;
        // The view is normalized again only when a diagnostic was actually showing.
        if (_nkrDiagnostic.HasValue)
        {
            _nkrDiagnostic = null;
            NormalizeNapkinRingView();
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void NapkinRingEditEnded(object? sender, EventArgs args)
    {
        if (_nkrEdit is not { } edit) return;
        // A rebuild starts only when no draft field has errors and the edit holds unbuilt or stale
        // input; the rebuild task is not awaited, and `EndEdit` runs in every case.
        if (edit.DraftErrors.Count == 0 &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildNapkinRingAsync();
        edit.EndEdit();
    }

    private void ScheduleNapkinRingBuild()
    {
        // Debounce: each call cancels and disposes the previous delay, so only the last of a burst
        // of changes builds.
        _nkrDelay?.Cancel();
        _nkrDelay?.Dispose();
        _nkrDelay = new CancellationTokenSource();
        _nkrPanel?.RefreshResolution();
        if (_nkrPanel is { } vm)
            NkrStatus(vm, vm.Resolution.IsValid ? "Design.NapkinRing.Host.Waiting" : "Template.Host.ConflictKept");
        UpdateNapkinRingEligibility();
        RefreshNapkinRingPanel();
        _ = DelayedNapkinRingBuildAsync(_nkrDelay.Token);
    }

    private async Task DelayedNapkinRingBuildAsync(CancellationToken token)
    {
        try
        {
            // Example: edits at 0, 100 and 200 ms cancel the first two delays, so one rebuild
            // starts at about 600 ms.
            await Task.Delay(400, token);
            await RebuildNapkinRingAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// True only when an applied, error-free edit has a committed result, the prior values differ
    /// from it, and the prior model is either valid or could not be built at all.
    /// </summary>
    private bool NeedsNapkinRingPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed) return false;
        if (NapkinRingSameInput(prior, committed)) return false;
        var model = NapkinRingCurrentModel(prior);
        return model is null || model.IsValid;
    }

    /// <summary>
    /// Compares the canonical forms of both parameter sets rather than the raw dictionaries.
    /// </summary>
    private static bool NapkinRingSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) =>
        NapkinRingParameterResolver.Canonical(values, null) ==
        NapkinRingParameterResolver.Canonical(committed.Parameters, null);

    private void RetryNapkinRingAfterReload(TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateBuildTicket ticket)
    {
        // A retry is skipped if the edit was replaced or a newer build revision started after this
        // ticket was issued.
        if (!ReferenceEquals(edit, _nkrEdit) || edit.Revision != ticket.Revision) return;
        edit.Invalidate();
        // Clears the building flag so the panel does not stay busy during the debounce delay.
        if (_nkrPanel is { } vm) vm.IsBuilding = false;
        ScheduleNapkinRingBuild();
    }

    internal static IReadOnlyDictionary<string, CadMeshData>? NapkinRingDiagnosticMeshes(
        NapkinRingModel model, CancellationToken token)
    {
        try
        {
            // Returns a single "body" mesh, built by the generator and moved into the template
            // frame.
            return new Dictionary<string, CadMeshData>(StringComparer.Ordinal)
            {
                ["body"] = DeskPlateGeometryKit.Transform(
                    NapkinRingGenerator.BuildMember(model, token),
                    NapkinRingGenerator.TemplateFrame(model)),
            };
        }
        catch (NapkinRingGenerationException)
        {
            // A generation failure yields null instead of throwing; cancellation through the token
            // is not caught here and still propagates.
            return null;
        }
    }

    /// <summary>按当前文档准备候补；准备期间文档被替换时最多重试三次。</summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareNapkinRingCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Attempts run from 0 to 3. An unchanged document returns at once. A replaced document
        // loops, except that attempt 3 returns the stale pair anyway, which is why callers compare
        // `Source` with `_session.Document`. An `InvalidOperationException` is swallowed only when
        // the document changed, fewer than three attempts ran and the token is not cancelled;
        // otherwise it propagates.
        for (var attempt = 0; ; attempt++)
        {
            // The source is captured before the await so a replacement during preparation can be
            // detected.
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, candidate);
            }
            catch (InvalidOperationException) when (
                !ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Only an unapplied edit has a preview to re-anchor; otherwise nothing is done.
    /// </summary>
    internal Task RebuildNapkinRingPreviewAsync() =>
        _nkrEdit is { IsApplied: false } edit ? ReanchorNapkinRingPreviewAsync(edit) : Task.CompletedTask;

    private async Task ReanchorNapkinRingPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _nkrResult;
        // Without an existing candidate there is no preview to move onto the new document.
        if (result is null || _nkrCandidate is null || !edit.CanUseCurrentResult) return;

        try
        {
            var prepared = await PrepareNapkinRingCandidateAsync(result, CancellationToken.None);
            // The prepared pair is dropped if, during the await, the edit was replaced or applied,
            // the document changed again, or a newer result arrived.
            if (!ReferenceEquals(edit, _nkrEdit) || edit.IsApplied ||
                !ReferenceEquals(prepared.Source, _session.Document) ||
                !ReferenceEquals(result, _nkrResult)) return;

            _nkrCandidate = prepared.Candidate;
            _nkrCandidateSource = prepared.Source;
            _session.ShowPartSetPreview(result, prepared.Candidate);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            // Failures are reported only to the panel of the edit that started the work.
            if (ReferenceEquals(edit, _nkrEdit)) _nkrPanel?.SetFailureStatus(error, true);
        }
    }

    /// <summary>等待批次提交结束后，按当前文档重新准备仅用于预览的候补。</summary>
    private async Task<bool> RefreshNapkinRingPreviewCandidateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Waiting for the batch commit makes the candidate reflect the document the batch
        // produced.
        if (_nkrBatchCommitting) await _nkrBatchCommitDone;
        if (!ReferenceEquals(edit, _nkrEdit)) return false;
        // Returns true without preparing when the edit is already applied or the candidate already
        // came from the current document.
        if (edit.IsApplied || ReferenceEquals(_nkrCandidateSource, _session.Document)) return true;

        var result = _nkrResult;
        if (result is null || !edit.CanUseCurrentResult) return false;

        try
        {
            var prepared = await PrepareNapkinRingCandidateAsync(result, CancellationToken.None);
            // Unlike the re-anchor path, this also rejects a result the edit can no longer use,
            // because `ApplyNapkinRing` commits it right after.
            if (!ReferenceEquals(edit, _nkrEdit) || edit.IsApplied ||
                !ReferenceEquals(prepared.Source, _session.Document) ||
                !ReferenceEquals(result, _nkrResult) ||
                !edit.CanUseCurrentResult) return false;

            _nkrCandidate = prepared.Candidate;
            _nkrCandidateSource = prepared.Source;
            _session.ShowPartSetPreview(result, prepared.Candidate);
            return true;
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            if (ReferenceEquals(edit, _nkrEdit)) _nkrPanel?.SetFailureStatus(error, true);
            return false;
        }
    }

    /// <summary>先通过生命周期门，再刷新仅用于预览的候补并应用。</summary>
    private async Task ApplyNapkinRingAfterLifecycleAsync()
    {
        var edit = _nkrEdit;
        // Waits for any batch commit before the lifecycle gate runs.
        if (_nkrBatchCommitting) await _nkrBatchCommitDone;
        if (edit is null ||
            !await PassNapkinRingLifecycleGateAsync(NkrT("Design.NapkinRing.Target.Apply"))) return;
        // Checked again because the gate awaited and the edit or its result may have changed.
        if (!ReferenceEquals(edit, _nkrEdit) || !edit.CanUseCurrentResult) return;
        if (!await RefreshNapkinRingPreviewCandidateAsync(edit)) return;
        ApplyNapkinRing();
    }

    private void ApplyNapkinRing()
    {
        // Without a candidate, ticket or edit the apply is silently skipped.
        if (_nkrCandidate is null || _nkrTicket is null || _nkrEdit is null) return;
        var result = _nkrEdit.RequireCurrentResult(false);
        CommitNapkinRing(result, _nkrCandidate, _nkrTicket);
        _nkrPanel!.IsApplied = true;
        _nkrEdit.EndEdit();
        // Selection moves to the first output item of the committed result.
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateNapkinRingEligibility();
        RefreshNapkinRingPanel();
        RefreshViewportDimensions();
    }

    private void CommitNapkinRing(
        CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous = null)
    {
        // `_nkrCommitting` stays set for the whole commit and is reset in `finally`, even when the
        // commit throws.
        _nkrCommitting = true;
        try
        {
            // 结构开关、生成器版本或 id.log 变化时，以新的编辑身份提交。
            var needsReanchor = previous is not null && NapkinRingSwitchFields.Any(
                k => !Equals(previous.Parameters.GetValueOrDefault(k),
                             result.Parameters.GetValueOrDefault(k)));
            // With no previous instance this is always false, so a first commit reuses the
            // ticket's identity; otherwise it is true when a switch field, the generator version
            // or `id.log` differs, and a new `Guid` is used.
            var keepIdentity = needsReanchor || previous is not null &&
                (previous.GeneratorVersion != result.GeneratorVersion ||
                 !Equals(previous.Parameters.GetValueOrDefault("id.log"),
                         result.Parameters.GetValueOrDefault("id.log")));
            // The callback lets the session ask, at commit time, whether the edit can still use
            // its current result.
            _session.CommitPartSet(result, document,
                keepIdentity ? Guid.NewGuid() : ticket.EditIdentity,
                () => _nkrEdit?.CanUseCurrentResult ?? false);
            _nkrEdit!.ConfirmCommitted(result);
            _nkrResultVersion = result.ResultVersion;
            _nkrMembersNote = previous is null ? null : NapkinRingMembersNote(previous, result);
        }
        finally
        {
            // 本插件自有的提交，不是外来编辑；随后的 bus 推送不会重温 dock 或撤销通知。
            _nkrObservedDocument = _session.Document;
            _nkrCommitting = false;
        }

        // Reached only when the commit did not throw.
        RefreshDeskPlateItemCard();
    }

    /// <summary>逐项描述新增、几何变更或仅身份变化的成员。</summary>
    internal static Func<string> NapkinRingMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // Each output member is matched to the prior member with the same role. Geometry
        // fingerprints are compared when both exist, otherwise mesh fingerprints. A missing
        // revision counts as 1. Roles that exist only in `before` are not reported.
        var parts = new List<Func<string>>();
        foreach (var member in after.Outputs)
        {
            var prior = before.Output(member.Role);
            var role = NapkinRingRoleName(member.Role);
            var rev = member.Revision ?? 1;
            // The role name and revision are captured now, but the sentence is formatted only when
            // the note is read.
            if (prior is null) parts.Add(() => NkrF("Design.NapkinRing.Host.Member.Added", role, rev));
            else if (!(prior.GeometryFingerprint is { } was && member.GeometryFingerprint is { } now
                         ? was == now
                         : prior.MeshFingerprint == member.MeshFingerprint))
                parts.Add(() => NkrF("Design.NapkinRing.Host.Member.Changed", role, rev));
            else if (rev > (prior.Revision ?? 1))
                parts.Add(() => NkrF("Design.NapkinRing.Host.Member.IdentityOnly", role, rev));
        }

        var version = after.ResultVersion;
        // Example: two changed members give two clauses joined by the separator; with no clauses
        // the note reports the result version as unchanged.
        return () => parts.Count > 0
            ? string.Join(NkrT("Design.NapkinRing.Arg.ClauseSeparator"), parts.Select(p => p()))
            : NkrF("Design.NapkinRing.Host.Member.Same", version);
    }

    private void DropNapkinRingPendingSteps()
    {
        // Bumping the generation and clearing the queue drops every queued step.
        _nkrQueueGeneration++;
        _nkrQueuedSteps.Clear();
        _nkrStepQueue = null;
        _nkrLastStepStructural = false;
        var keys = _nkrDeferredDrafts.Keys.ToArray();
        _nkrDeferredDrafts.Clear();
        if (keys.Length == 0 || _nkrPanel is not { } vm) return;
        // Panel drafts are discarded with `_nkrUpdating` set; `finally` resets it even if a
        // discard throws.
        _nkrUpdating = true;
        try { foreach (var key in keys) vm.DiscardDraft(key); }
        finally { _nkrUpdating = false; }
    }

    /// <summary>回到最后一次提交的状态，丢弃未提交的草稿。</summary>
    public void RevertNapkinRingToCommitted()
    {
        // Requires a committed result and an open panel.
        if (_nkrEdit is not { Committed: { } committed } || _nkrPanel is null) return;
        // Pending steps and the 2D session end before the reload, so none of them can act on the
        // reloaded values.
        DropNapkinRingPendingSteps();
        EndNapkinRing2DSession();
        ReloadNapkinRingFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
        RefreshNapkinRingSavedState();
    }

    /// <summary>放弃草稿但保持编辑打开：回到 committed；首次尚未提交则关闭。</summary>
    private void DiscardNapkinRingDraft()
    {
        // With no committed result there is nothing to return to, so the session closes.
        if (_nkrEdit?.Committed is not null) RevertNapkinRingToCommitted();
        else CloseNapkinRing();
    }

    /// <summary>Ends the napkin-ring session before switching to other items; false means the
    /// switch is blocked or waits for the user.</summary>
    private bool TryLeaveNapkinRingForItems(IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _nkrEdit;
        if (edit is null) return true;
        // Selecting only this ring's own items keeps the session open.
        if (itemIds.Count > 0 && itemIds.All(_nkrItemIds.ContainsValue)) return true;
        // An unapplied preview blocks the switch outright.
        if (!edit.IsApplied)
        {
            _nkrPanel.SetStatusResource("Design.NapkinRing.Host.PreviewSwitchBlocked");
            return false;
        }
        // Returns false now; the async path closes the session and selects the targets later if
        // the gate passes.
        if (NapkinRingLifecyclePending)
        {
            _ = AskLeaveNapkinRingForLifecycleAsync(itemIds.ToArray());
            return false;
        }
        // A session that can output is closed without asking.
        if (edit.CanOutput)
        {
            CloseNapkinRing();
            return true;
        }
        _ = AskLeaveNapkinRingAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveNapkinRingForLifecycleAsync(Guid[] targetItems)
    {
        var edit = _nkrEdit;
        if (!await PassNapkinRingLifecycleGateAsync(NkrT("Design.NapkinRing.Target.Switch"))
            || edit is null || !ReferenceEquals(edit, _nkrEdit)) return;
        // If the edit still cannot output after the gate, the user is asked whether to discard.
        if (!edit.CanOutput) { await AskLeaveNapkinRingAsync(targetItems); return; }
        CloseNapkinRing();
        SelectAfterNapkinRingLeave(targetItems);
    }

    private async Task AskLeaveNapkinRingAsync(Guid[] targetItems)
    {
        var answer = await DeskPlateDialog.AskAsync(NkrT("Design.NapkinRing.PendingTitle"),
            NkrT("Design.NapkinRing.Host.SwitchBody"),
            "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Only the explicit discard answer leaves; continuing or dismissing keeps the session.
        if (answer != "discard") return;
        CloseNapkinRing();
        SelectAfterNapkinRingLeave(targetItems);
    }

    private void CloseNapkinRing()
    {
        // Cancellation sources are cancelled and queued steps dropped before the edit is disposed.
        if (_nkrEdit is not null) _session.ForgetAutomaticTemplateName(_nkrEdit.InstanceId);
        _nkrFinishRequest++;
        _nkrFailure = null;
        DropNapkinRingPendingSteps();
        _nkrDelay?.Cancel(); _nkrDelay?.Dispose(); _nkrDelay = null;
        _nkrEvalCancel?.Cancel(); _nkrEvalCancel = null; _nkrEvalKey = null;
        _nkrFixCancel?.Cancel(); _nkrFixCancel = null;
        InvalidateNapkinRingImport();
        EndNapkinRing2DSession();
        _nkrConfirmSerial++;
        _nkrConfirming = false;
        // A confirmation dialog that is still open is dismissed.
        if (_nkrConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _nkrConfirmTask = null;
        _nkrEdit?.Dispose(); _nkrEdit = null;
        if (_nkrPanel is { } panel)
        {
            // Panel handlers are detached before the panel is disposed, so none of them runs
            // during teardown.
            panel.FieldChanged -= NapkinRingFieldChanged;
            panel.DraftChanged -= NapkinRingDraftChanged;
            panel.EditEnded -= NapkinRingEditEnded;
            panel.PropertyChanged -= NapkinRingPanelPropertyChanged;
            panel.Dispose();
        }
        // `TemplateSettings` is cleared only while it still shows this panel.
        if (ReferenceEquals(TemplateSettings, _nkrPanel)) TemplateSettings = null;
        _nkrPanel = null!; _nkrCandidate = null; _nkrCandidateSource = null; _nkrTicket = null; _nkrResult = null;
        _nkrMembersNote = null; _nkrFixes = null; _nkrDiagnostic = null; _nkrAwait = null; _nkrBlocked = null;
        ClearNapkinRingResources();
        ResetNapkinRingView();
        // The session's output eligibility and template proposal are cleared along with the ring.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsNapkinRingOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private void ReloadNapkinRingFrom(CadPartSetTemplateInstance instance,
        string statusResourceKey, bool keepImport = false)
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm) return;
        // The pending debounce is cancelled so it cannot rebuild over the reloaded values.
        _nkrDelay?.Cancel();
        edit.Invalidate();
        if (!keepImport) InvalidateNapkinRingImport();
        LoadNapkinRingResources(instance, keepSession: false);
        // Snapshots the displayed fields, so they are applied again after the instance parameters
        // and win over them.
        var importFields = NapkinRingTemplateDefinition.ShowKeys
            .Where(vm.Fields.ContainsKey)
            .ToDictionary(k => k, k => vm.Fields[k].Parameter.ToContractValue(),
                StringComparer.Ordinal);
        SetNapkinRingValues(instance.Parameters);
        if (importFields.Count > 0) SetNapkinRingValues(importFields);
        _nkrUpdating = true;
        try
        {
            // Keys are copied first because resolving a draft changes `DraftErrors`.
            foreach (var key in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(key);
                vm.DiscardDraft(key);
            }
        }
        finally
        {
            _nkrUpdating = false;
        }
        // Starts a build with the instance's fingerprint and accepts the instance as its passing
        // result, then confirms it. This makes the instance both current and committed without
        // running the generator.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, checksPassed: true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _nkrResult = instance;
        _nkrResultVersion = instance.ResultVersion;
        // Maps each output role to its item id.
        _nkrItemIds = instance.Outputs.ToDictionary(
            o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        _nkrCandidate = null;
        _nkrCandidateSource = null;
        _nkrTicket = null;
        _nkrBlocked = null;
        _nkrFailure = null;
        _nkrDiagnostic = null;
        _nkrAwait = null;
        // The prior input is taken after the values are set, so it matches the reloaded state.
        _nkrPriorInput = NapkinRingValues();
        NormalizeNapkinRingView();
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        NkrStatus(vm, statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        UpdateNapkinRingEligibility();
        RefreshNapkinRingPanel();
        RefreshViewportDimensions();
    }

    /// <summary>就绪闸原因：未 committed 放不进文档，绝不能收录。</summary>
    private string? NapkinRingReadinessReason(Guid instanceId)
    {
        var edit = _nkrEdit;
        // Null means no objection; other instances are not judged here.
        if (edit is null || edit.InstanceId != instanceId) return null;
        // Checks run in order: pending import, then 2D content, then output readiness.
        if (IsNapkinRingImportPending)
            return NkrF("Design.NapkinRing.Host.ImportPendingReason", _nkrName!);
        if (NapkinRing2DHasContent)
            return NkrF("Design.NapkinRing.Host.Edit2DPendingReason", _nkrName!);
        return edit.CanOutput
            ? null
            : CadTexts.Format("Template.Host.NotReadyReason", _nkrName!);
    }

    /// <summary>Undo/Redo 历史前询问未提交草稿的去向。</summary>
    private async Task<bool> ConfirmNapkinRingDraftBeforeHistoryAsync(bool undo)
    {
        // The user is asked only when an applied edit with a committed result cannot output;
        // otherwise history proceeds.
        if (_nkrEdit is not { IsApplied: true, CanOutput: false, Committed: { } committed } edit || _nkrPanel is null)
            return true;
        // Any running build is stopped before the dialog opens.
        StopNapkinRingBuildForAsk(edit);
        var choice = await AskNapkinRingAsync(
            NkrT("Design.NapkinRing.PendingTitle"),
            CadTexts.Format(undo ? "Template.Host.HistoryBody.Undo" : "Template.Host.HistoryBody.Redo",
                _nkrName!, committed.ResultVersion),
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard-" + (undo ? "undo" : "redo"),
                CadTexts[undo ? "Template.Host.HistoryDiscard.Undo" : "Template.Host.HistoryDiscard.Redo"], "danger")]);
        // Continuing, dismissing, or an edit replaced during the dialog all block the undo or
        // redo.
        if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _nkrEdit)) return false;
        RevertNapkinRingToCommitted();
        return true;
    }

    /// <summary>通过各道门后复制已提交的部件集并编辑副本。</summary>
    private async Task DuplicateNapkinRingAsync()
    {
        // Only an output-ready edit with a committed source can be duplicated.
        if (_nkrEdit is not { CanOutput: true, Committed: { } source }) return;
        if (!await PassNapkinRingLifecycleGateAsync(NkrT("Design.NapkinRing.Target.Copy"))) return;
        // Checked again because the lifecycle gate awaited.
        if (_nkrEdit is not { CanOutput: true }) return;
        if (!await PassNapkinRingBatchGateAsync(NkrT("Design.NapkinRing.Target.Copy"), true)) return;
        if (!await PassBookmarkBatchGateAsync(BmkT("Design.Bookmark.Target.Copy"), true)) return;
        try
        {
            // The copy gets the next free part-set name built from the default name.
            var copy = await _session.CopyPartSetAsync(source.InstanceId, _session.NextPartSetName(NkrT("Design.NapkinRing.DefaultName")));
            await EditNapkinRingAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(NkrF("Design.NapkinRing.Host.Copied", copy.SuiteName)), false);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            // By this point the panel may belong to the copy if `EditNapkinRingAsync` had already
            // opened it.
            _nkrPanel?.SetFailureStatus(error, false);
        }
    }
}
