/*
 * Runs the stencil template edit lifecycle inside the CAD editor: it builds candidate documents
 * for a result, commits them to the session, and can revert to the last committed instance. It
 * also duplicates and finishes edits, and locates or applies corrections for field errors. A
 * result from the edit session (_stcEdit) becomes a candidate document through
 * PrepareStencilCandidateAsync, and CommitStencil writes it to the session. After each await, the
 * edit, panel, document or result is compared by reference with the value captured before, and the
 * work is dropped if any has changed. While panel drafts are discarded programmatically,
 * _stcUpdating is held true.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Candidate document prepared for the current result; ApplyStencil does nothing while it is
    /// null, and ReloadStencilFrom clears it.
    /// </summary>
    private CadDocument? _stcCandidate;
    /// <summary>
    /// Build ticket paired with the candidate; CommitStencil uses its EditIdentity unless the
    /// switch fields or the schema changed.
    /// </summary>
    private TemplateBuildTicket? _stcTicket;
    /// <summary>
    /// True only while CommitStencil runs; the finally block resets it even when the commit throws.
    /// </summary>
    private bool _stcCommitting;
    /// <summary>
    /// Session document as seen right after the last commit attempt, recorded in a finally block so
    /// a failed commit records it too.
    /// </summary>
    private CadDocument? _stcObservedDocument;
    private string? _stcBlocked;
    /// <summary>
    /// Deferred producer of the member-change summary; a first commit (previous null) sets it to
    /// null, and FinishStencilAsync shows it after closing.
    /// </summary>
    private Func<string>? _stcMembersNote;

    #region 版筒版模板编辑

    /// <summary>
    /// Builds the body member, moves it into the template frame and returns it under the key
    /// "body"; a StencilGenerationException yields null, and any other exception propagates.
    /// </summary>
    internal static IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData>? StencilDiagnosticMeshes(StencilEvaluation model, CancellationToken token)
    {
        try { return new Dictionary<string, CadMeshData>(StringComparer.Ordinal)
            { ["body"] = DeskPlateGeometryKit.Transform(StencilGenerator.BuildMember(model, token), StencilGenerator.TemplateFrame(model)) };
        } catch (StencilGenerationException) { return null; }
    }
    /// <summary>
    /// Each pass snapshots the session document before awaiting preparation. If the document was
    /// replaced meanwhile, the pass retries while attempt &lt; 3. For example, a change seen on
    /// attempt 0 retries, but one seen on attempt 3 returns with the stale source, which callers
    /// must compare themselves.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareStencilCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token);
                if (!ReferenceEquals(source, _session.Document) && attempt < 3) continue;
                return (source, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested) { continue; }
        }
    }
    /// <summary>
    /// Rebuilds the candidate against the current document without a cancellation token. The result
    /// is kept only if, after the await, the edit is still current and unapplied, and both the
    /// document and the result are unchanged.
    /// </summary>
    private async Task ReanchorStencilPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _stcResult;
        if (result is null || _stcCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, candidate) = await PrepareStencilCandidateAsync(result, token: default);
            if (!ReferenceEquals(edit, _stcEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _stcResult)) return;
            _stcCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException)
        {
            // A failure is shown only for the edit that started this work, so a stale failure
            // never marks a newer edit.
            if (ReferenceEquals(edit, _stcEdit)) _stcPanel?.SetFailureStatus(e, true);
        }
    }
    /// <summary>
    /// The edit is captured before the gate and rechecked afterwards, because the gate awaits and
    /// the user may switch or change the edit meanwhile.
    /// </summary>
    private async Task ApplyStencilAfterLifecycleAsync()
    {
        var edit = _stcEdit;
        if (edit is null || !await PassStencilLifecycleGateAsync(CadTexts["Design.Stencil.Target.Apply"]) ||
            !ReferenceEquals(edit, _stcEdit) || !edit.CanUseCurrentResult) return;
        ApplyStencil();
    }
    /// <summary>
    /// Requires a candidate, a ticket and an edit. It commits first, then marks the panel applied
    /// and ends the edit, then selects the first output item. Passing previous: null keeps the
    /// ticket's identity and clears the members note.
    /// </summary>
    private void ApplyStencil()
    {
        if (_stcCandidate is null || _stcTicket is null || _stcEdit is null) return;
        var result = _stcEdit.RequireCurrentResult(false);
        CommitStencil(result, _stcCandidate, _stcTicket, previous: null);
        _stcPanel!.IsApplied = true;
        _stcEdit.EndEdit();
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateStencilEligibility();
        RefreshStencilPanel();
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Chooses the edit identity. A new Guid is used when any switch field differs from the
    /// previous instance, or when the generator version or the "id.log" parameter differs; for
    /// example, generator version 2 to 3 gives a new identity. Otherwise ticket.EditIdentity is
    /// kept. The callback lets the session check later whether the result is still usable.
    /// </summary>
    private void CommitStencil(CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        _stcCommitting = true;
        try
        {
            var switched = previous is not null && StencilSwitchFields.Any(k =>
                !Equals(previous.Parameters.GetValueOrDefault(k), result.Parameters.GetValueOrDefault(k)));
            var schemaChanged = previous is not null && (previous.GeneratorVersion != result.GeneratorVersion ||
                !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            _session.CommitPartSet(result, document,
                switched || schemaChanged ? Guid.NewGuid() : ticket.EditIdentity, () => _stcEdit?.CanUseCurrentResult == true);
            _stcEdit!.ConfirmCommitted(result);
            _stcResultVersion = result.ResultVersion;
            _stcMembersNote = previous is null ? null : StencilMembersNote(previous, result);
        }
        finally { _stcObservedDocument = _session.Document; _stcCommitting = false; }
        // Runs only after a successful commit; an exception leaves the method before this point.
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Compares each output of after with the output of the same role in before, and treats a null
    /// Revision as 1. A missing old output is reported as Added. Geometry fingerprints are compared
    /// when both exist, otherwise mesh fingerprints. A higher revision with equal fingerprints,
    /// such as null to 2, is reported as IdentityOnly. Roles present only in before are not
    /// reported.
    /// </summary>
    internal static Func<string> StencilMembersNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        foreach (var output in after.Outputs)
        {
            var old = before.Output(output.Role);
            var role = StencilRoleName(output.Role);
            var revision = output.Revision ?? 1;
            if (old is null) parts.Add(() => UiTexts.Format("Design.Stencil.Host.Member.Added", role, revision));
            else if ((old.GeometryFingerprint is not null && output.GeometryFingerprint is not null
                ? old.GeometryFingerprint != output.GeometryFingerprint
                : old.MeshFingerprint != output.MeshFingerprint))
                parts.Add(() => UiTexts.Format("Design.Stencil.Host.Member.Changed", role, revision));
            else if (revision > (old.Revision ?? 1)) parts.Add(() => UiTexts.Format("Design.Stencil.Host.Member.IdentityOnly", role, revision));
        }
        var version = after.ResultVersion;
        // Returns a delegate so texts are formatted when shown; with no clauses it reports Same
        // with the result version.
        return () => parts.Count == 0 ? UiTexts.Format("Design.Stencil.Host.Member.Same", version)
            : string.Join(UiTexts["Design.Stencil.Arg.ClauseSeparator"], parts.Select(p => p()));
    }
    private void DropStencilPendingSteps()
    {
        // 先屏障（令已排队步骤自弃）、再清空队列，免竞态。
        _stcQueueGeneration++;
        _stcQueuedSteps.Clear();
        _stcStepQueue = null;
        _stcLastStepStructural = false;
        // The keys are copied before clearing so the matching panel drafts can still be discarded
        // below.
        var deferred = _stcDeferredDrafts.Keys.ToArray();
        _stcDeferredDrafts.Clear();
        if (deferred.Length > 0 && _stcPanel is { } panel)
        {
            // 撤销被弃步骤字段的待定草稿。
            _stcUpdating = true;
            try { foreach (var field in deferred) panel.DiscardDraft(field); }
            finally { _stcUpdating = false; }
        }
    }
    /// <summary>
    /// Needs a committed instance and a panel. Queued steps are dropped before reloading so that
    /// none of them can apply over the restored values.
    /// </summary>
    public void RevertStencilToCommitted()
    {
        if (_stcEdit is not { Committed: { } committed } || _stcPanel is null) return;
        DropStencilPendingSteps();
        EndStencil2DSession();
        ReloadStencilFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
        RefreshStencilSavedState();
    }
    private void DiscardStencilDraft()
    {
        if (_stcEdit?.Committed is not null) RevertStencilToCommitted(); else CloseStencil();
    }
    /// <summary>
    /// Cancels the pending delay and invalidates the edit before loading values, so no earlier
    /// build can land on the restored state.
    /// </summary>
    private void ReloadStencilFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_stcEdit is not { } edit || _stcPanel is not { } panel) return;
        _stcDelay?.Cancel();
        edit.Invalidate();
        InvalidateStencilImport();
        LoadStencilResources(instance, keepSession: true);
        SetStencilValues(instance.Parameters);
        _stcUpdating = true;
        try
        {
            // 带进的草稿错误逐字段撤销。
            foreach (var field in edit.DraftErrors.Keys.ToArray()) { edit.ResolveDraft(field); panel.DiscardDraft(field); }
        }
        finally { _stcUpdating = false; }
        DiscardStencilElementDrafts();
        // Starts a build with the instance's own input fingerprint and accepts the instance as its
        // result, so the edit treats it as both current and committed.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _stcResult = instance;
        _stcResultVersion = instance.ResultVersion;
        _stcItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // Clearing the candidate and ticket makes ApplyStencil a no-op until a new build provides
        // them.
        _stcCandidate = null;
        _stcTicket = null;
        _stcBlocked = null;
        _stcFailure = null;
        _stcDiagnostic = null;
        _stcAwait = null;
        // The prior input and the rebase base both start from the values that were just loaded.
        _stcPriorInput = StencilValues();
        _stcRebaseBase = _stcPriorInput;
        NormalizeStencilView();
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateStencilEligibility();
        RefreshStencilPanel();
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Returns null for any other instance. Otherwise the first applicable reason wins, in this
    /// order: pending import, 2D content, not ready.
    /// </summary>
    private string? StencilReadinessReason(Guid instanceId)
    {
        if (_stcEdit is not { } edit || edit.InstanceId != instanceId) return null;
        if (IsStencilImportPending) return CadTexts.Format("Design.Stencil.Host.ImportPendingReason", _stcName!);
        if (Stencil2DHasContent) return CadTexts.Format("Design.Stencil.Host.Edit2DPendingReason", _stcName!);
        if (!edit.CanOutput) return CadTexts.Format("Template.Host.NotReadyReason", _stcName!);
        return null;
    }
    /// <summary>
    /// Returns true to let undo or redo continue. It asks only when the edit is applied, has a
    /// committed instance and cannot output. It continues only for a discard choice while the same
    /// edit is open, reverting to the committed instance first.
    /// </summary>
    private async Task<bool> ConfirmStencilDraftBeforeHistoryAsync(bool undo)
    {
        if (_stcEdit is not { IsApplied: true, CanOutput: false, Committed: { } committed } edit || _stcPanel is null) return true;
        var action = await AskTemplateHistoryDraftAsync("Design.Stencil.PendingTitle", _stcName!, committed.ResultVersion, undo);
        if (action is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _stcEdit)) return false;
        RevertStencilToCommitted();
        return true;
    }
    /// <summary>
    /// Copies the committed instance, not the draft. CanOutput is checked again after the awaited
    /// gate, then the copy is opened for editing.
    /// </summary>
    private async Task DuplicateStencilAsync()
    {
        if (_stcEdit is not { CanOutput: true, Committed: { } source }) return;
        if (!await PassStencilLifecycleGateAsync(CadTexts["Design.Stencil.Target.Copy"]) ||
            _stcEdit is not { CanOutput: true }) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(source.InstanceId, _session.NextPartSetName(CadTexts["Design.Stencil.DefaultName"]));
            await EditStencilAsync(copy);
            SetCadDisplayStatus(Services.DesktopDisplayMessage.Resource("Design.Stencil.Host.Copied", copy.SuiteName), false);
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException)
        { _stcPanel?.SetFailureStatus(e, false); }
    }
    private async Task FinishStencilAsync()
    {
        if (_stcEdit is not { } edit || _stcPanel is not { } vm) return;
        // The queue field is re-read after each await because new steps may be queued while
        // waiting; the loop stops if the edit or panel changed.
        for (Task? queue; (queue = _stcStepQueue) is { IsCompleted: false }; )
        {
            await queue;
            if (!ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel)) return;
        }
        var gateKey = edit.IsApplied ? "Design.Stencil.Target.Finish" : "Template.Settings.ApplyEnd";
        if (!await PassStencilLifecycleGateAsync(CadTexts[gateKey]) || !ReferenceEquals(_stcEdit, edit) || !ReferenceEquals(_stcPanel, vm)) return;
        // Pending draft errors stop the finish and locate the first one instead.
        if (edit.DraftErrors.Count > 0) { StencilLocate(edit.DraftErrors.Keys.First()); return; }
        // The counter and the revision snapshot detect a newer finish request or any edit made
        // during the rebuild, and this call gives up in either case.
        var request = ++_stcFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) await RebuildStencilAsync(); }
        finally { vm.CancelErrorLocation(); }
        if (request != _stcFinishRequest || !ReferenceEquals(edit, _stcEdit) || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        if (Stencil2DHasContent)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Host.Edit2DChangedDuringFinish"]);
            return;
        }
        // Asks for migration confirmation only when the pending migration belongs to the current
        // candidate; a refusal, a switched edit or lost output stops the finish.
        if (edit.IsApplied && _stcAwait is { } pending && ReferenceEquals(edit.Candidate, pending.Item1) &&
            (!await ConfirmStencilMigrationAsync("edit", pending.Item4) ||
            !ReferenceEquals(edit, _stcEdit) || !edit.CanOutput)) return;
        if (!edit.IsApplied) ApplyStencil();
        if (edit.CanOutput)
        {
            // The note and the migration check are read before CloseStencil; the migration message
            // takes precedence over the note.
            var note = _stcMembersNote;
            var migrationChanged = edit.Committed is { } committedInstance && StencilNeedsMigration(StencilIdentityOf(committedInstance));
            CloseStencil();
            if (migrationChanged)
                SetCadDisplayStatus(Services.DesktopDisplayMessage.Resource("Design.Stencil.Identity.UnchangedPending"), false);
            else if (note is not null)
                SetCadDisplayStatus(Services.DesktopDisplayMessage.Raw(note()), false);
        }
    }
    /// <summary>
    /// Element fields go to the element locator. Other fields are reduced to their base field and
    /// located only if the panel has that field.
    /// </summary>
    private void StencilLocate(string field)
    {
        if (StencilTemplateDefinition.ElementKey(field) is { } key) { LocateStencilElement(key); return; }
        field = StencilTemplateDefinition.BaseOf(field);
        if (_stcPanel is not { } panel || !panel.Fields.ContainsKey(field)) return;
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshStencilPanel();
    }
    private async Task CorrectStencilLocateAsync(string field)
    {
        // 结果与轮廓属于二维事务；先提交/丢弃它，再定位三维字段。
        if (!await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.Locate"])) return;
        StencilLocate(field);
    }
    private async Task CorrectStencilIssueAsync(StencilIssue issue)
    {
        if (!await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.Locate"])) return;
        LocateStencilIssue(issue);
    }
    /// <summary>
    /// Stores the bridge, hole or island named by the issue so the panel can show it. A raw place
    /// of "rec" is passed on as the token "ck".
    /// </summary>
    internal void LocateStencilIssue(StencilIssue issue)
    {
        if (_stcPanel is not { } panel) return;
        if (issue.Bridge is { } bridge) _stcSelectedBridge = bridge;
        if (issue.Hole is { } hole) _stcSelectedHole = hole;
        if (issue.Island is { } island) _stcSelectedIsland = island;
        var (key, raw) = issue.Place;
        var token = raw == "rec" ? "ck" : raw;
        // A non-element field known to the panel is located as a field; anything else reveals the
        // group named by the place key.
        if (issue.Field is { Length: > 0 } field &&
            StencilTemplateDefinition.ElementKey(field) is null && panel.Fields.ContainsKey(StencilTemplateDefinition.BaseOf(field)))
            StencilLocate(field);
        else
        {
            RefreshStencilPanel();
            RevealStencilGroup(key, token);
        }
    }
    /// <summary>
    /// Computes the corrected values and the keys whose values changed. It discards drafts only for
    /// base groups that have draft errors, then records the step with the pre-click values.
    /// </summary>
    private void CorrectStencil(string? action)
    {
        if (action is null || _stcPanel is not { } panel || _stcEdit is not { } edit) return;
        try
        {
            var clickBefore = StencilValues();
            var corrected = StencilCorrect(clickBefore, action);
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            // 集体改值前，先撤销受影响字段的面板草稿。
            _stcUpdating = true;
            try
            {
                foreach (var group in changed.Select(StencilTemplateDefinition.BaseOf).Distinct().Where(edit.DraftErrors.ContainsKey))
                { edit.ResolveDraft(group); panel.DiscardDraft(group); }
            }
            finally { _stcUpdating = false; }
            SetStencilValues(corrected);
            StencilStepChanged("correction", clickBefore);
        }
        catch (Exception e) when (e is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        { panel.SetFailureStatus(e, false); }
    }
    /// <summary>
    /// Parses an action such as "set:a=1.5;b=true", applying entries left to right. Element keys go
    /// through the resolver with a number, so later entries see values it derived. Other keys must
    /// already exist and are parsed by their current value type, with invariant culture.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> StencilCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未知的修正动作。");
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var pair in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var item = pair.Split('=', 2);
            if (item.Length == 2 && StencilTemplateDefinition.ElementKey(item[0]) is not null)
                next = StencilParameterResolver.Apply(next, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                { [item[0]] = new TemplateNumberValue(double.Parse(item[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)) });
            else if (item.Length == 2 && next.TryGetValue(item[0], out var current))
            {
                next[item[0]] = current switch
                {
                    TemplateNumberValue => new TemplateNumberValue(double.Parse(item[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)),
                    TemplateIntegerValue => new TemplateIntegerValue(int.Parse(item[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture)),
                    TemplateEnumValue => new TemplateEnumValue(item[1]),
                    TemplateBooleanValue => new TemplateBooleanValue(item[1] == "true"),
                    TemplateTextValue => new TemplateTextValue(Uri.UnescapeDataString(item[1])),
                    _ => throw new FormatException("修正动作参数类型无效。"),
                };
                // Setting an optional field also turns on its set flag, so the new value is not
                // ignored.
                if (StencilTemplateDefinition.IsOptional(item[0])) next[StencilTemplateDefinition.SetId(item[0])] = new TemplateBooleanValue(true);
            }
            else throw new FormatException("修正动作格式无效。");
        }
        return next;
    }
    #endregion
}
