/*
 * Commits the pattern-coaster template editor's results into the CAD session, and also reverts,
 * finishes and corrects them. A build result becomes a candidate document prepared against the
 * session's current document. ApplyPatternCoaster then hands it to CommitPatternCoaster, which
 * calls the session's CommitPartSet and records a member-change note. FinishPatternCoasterAsync
 * drives the whole path: it drains queued field steps, rebuilds if the result is stale, asks for
 * migration confirmation, applies, and closes. Reverting clears pending steps, then
 * ReloadPatternCoasterFrom resets the edit session to the committed instance without building. The
 * shared _pco fields carry state between these calls, and _pcoUpdating is raised while drafts are
 * discarded on the panel.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.AiClient;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using Avalonia.Threading;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Modeling;
using Brinelor.Desktop.Localization;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Document prepared for the current result; commit writes it into the session, and a reload
    /// clears it.
    /// </summary>
    private CadDocument? _pcoCandidate;
    /// <summary>
    /// Build ticket for the candidate; its EditIdentity is kept on commit unless the dimensions or
    /// structure changed.
    /// </summary>
    private TemplateBuildTicket? _pcoTicket;
    /// <summary>
    /// Pending delayed work, cancelled when the editor reloads from an instance.
    /// </summary>
    private System.Threading.CancellationTokenSource? _pcoDelay;
    /// <summary>
    /// Incremented each time pending steps are dropped.
    /// </summary>
    private long _pcoQueueGeneration;
    /// <summary>
    /// True only while CommitPatternCoaster runs; the finally block resets it even if the commit
    /// throws.
    /// </summary>
    private bool _pcoCommitting;
    /// <summary>
    /// Each FinishPatternCoasterAsync call takes the next value, so an older call can see that a
    /// newer one started and stop.
    /// </summary>
    private long _pcoFinishRequest;
    /// <summary>
    /// Session document as seen right after the latest commit attempt.
    /// </summary>
    private CadDocument? _pcoObservedDocument;
    private (string Message, Func<string>? Detail, IReadOnlyList<string> Locations)? _pcoFailure;
    /// <summary>
    /// Parameter values at the last reload, compared by ordinal key.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> _pcoPriorInput = new(StringComparer.Ordinal);
    /// <summary>
    /// Lazily formatted summary of member changes from the last commit that had a previous
    /// instance; shown when finishing.
    /// </summary>
    private Func<string>? _pcoMembersNote;
    /// <summary>
    /// Set while an applied candidate still needs migration confirmation; FinishPatternCoasterAsync
    /// matches it against edit.Candidate.
    /// </summary>
    private (CadPartSetTemplateInstance Instance, CadDocument Candidate, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> PriorInput)? _pcoAwait;

    /// <summary>
    /// True only when the edit is applied, has no draft errors, has a committed result whose
    /// parameters differ from prior, and prior either has no model or a valid one.
    /// </summary>
    private bool NeedsPatternCoasterPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count != 0 || edit.Committed is not { } committed)
        {
            return false;
        }
        if (PatternCoasterSameInput(prior, committed))
        {
            return false;
        }
        var model = PatternCoasterCurrentModel(prior);
        return model is null || model.IsValid;
    }

    /// <summary>
    /// The count check plus a per-key match means exact equality of both key sets and values; for
    /// example, the same keys with one changed value gives false.
    /// </summary>
    private static bool PatternCoasterSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count && values.All(p => committed.Parameters.TryGetValue(p.Key, out var value) && Equals(p.Value, value));

    /// <summary>
    /// Retries while the session document changes under the await, making up to four prepare calls
    /// (attempts 0 to 3). On the last attempt it returns even if the document moved.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PreparePatternCoasterCandidateAsync(CadPartSetTemplateInstance result, System.Threading.CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                // An unchanged document means the candidate is anchored to source; otherwise the
                // loop prepares again against the new document.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                {
                    return (source, candidate);
                }
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
                // 文档在锚定确认与流程请求之间变化时，按当前文档重新锚定。
            }
        }
    }

    /// <summary>
    /// Rebuilds the preview candidate against the current document for an unapplied result, using
    /// no cancellation.
    /// </summary>
    private async Task ReanchorPatternCoasterPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_pcoResult is not { } result || _pcoCandidate is null || !edit.CanUseCurrentResult)
        {
            return;
        }
        try
        {
            var (source, candidate) = await PreparePatternCoasterCandidateAsync(result, System.Threading.CancellationToken.None);
            // The candidate is dropped if, during the await, the edit was replaced or applied, the
            // document changed again, or a new result arrived.
            if (!ReferenceEquals(edit, _pcoEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _pcoResult))
            {
                return;
            }
            _pcoCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // Failures are reported only while this edit is still the active one.
            if (ReferenceEquals(edit, _pcoEdit))
            {
                _pcoPanel?.SetFailureStatus(exception, true);
            }
        }
    }

    /// <summary>
    /// Commits with no previous instance, so the ticket's EditIdentity is reused and no member note
    /// is made.
    /// </summary>
    private void ApplyPatternCoaster()
    {
        if (_pcoCandidate is null || _pcoTicket is null || _pcoEdit is null)
        {
            return;
        }
        var result = _pcoEdit.RequireCurrentResult(false);
        CommitPatternCoaster(result, _pcoCandidate, _pcoTicket, previous: null);
        _pcoPanel!.IsApplied = true;
        _pcoEdit.EndEdit();
        // Selects the focus role's output item, or the first output when the focus role has none.
        SelectDesignItems([result.Output(_pcoFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdatePatternCoasterEligibility();
        RefreshPatternCoasterPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Writes the result into the session under a chosen edit identity and confirms it on the edit
    /// session.
    /// </summary>
    private void CommitPatternCoaster(
        CadPartSetTemplateInstance result,
        CadDocument document,
        TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        _pcoCommitting = true;
        try
        {
            // Rebind is needed when any dimension key has a different value between the previous
            // and new parameters.
            var rebind = previous is not null && PatternCoasterParameterResolver.DimensionKeys
                .Any(k => PatternCoasterParameterResolver.E(previous.Parameters, k) != PatternCoasterParameterResolver
                .E(result.Parameters, k));
            // Restructure is needed when the generator version or the "id.log" parameter changed;
            // either case gets a fresh Guid instead of the ticket identity.
            var restructure = previous is not null && (previous.GeneratorVersion != result.GeneratorVersion
                || !Equals(previous.Parameters.GetValueOrDefault("id.log"),
                    result.Parameters.GetValueOrDefault("id.log")));
            _session.CommitPartSet(result, document, rebind || restructure
                ? Guid.NewGuid() : ticket.EditIdentity,
                () => _pcoEdit?.CanUseCurrentResult == true);
            _pcoEdit!.ConfirmCommitted(result);
            _pcoResultVersion = result.ResultVersion;
            _pcoMembersNote = previous is null ? null
                : PatternCoasterMembersNote(previous, result);
        }
        finally
        {
            // Runs even if the commit throws, so the observed document and the flag always end up
            // current.
            _pcoObservedDocument = _session.Document;
            _pcoCommitting = false;
        }
        // Runs only after a commit that did not throw.
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Each output in after is matched by role against before. A missing role is Added. A role is
    /// Changed when both geometry fingerprints exist and differ, or otherwise when the mesh
    /// fingerprints differ. It is IdentityOnly when only the revision rose; a missing revision
    /// counts as 1, so revision 1 → 2 with equal fingerprints gives IdentityOnly.
    /// </summary>
    internal static Func<string>? PatternCoasterMembersNote(
        CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        var host = "C";
        var high = "C";
        var parts = new List<Func<string>>();
        foreach (var output in after.Outputs)
        {
            var previous = before.Output(output.Role);
            var role = PatternCoasterRoleName(output.Role, host);
            var revision = output.Revision ?? 1;
            if (previous is null)
            {
                parts.Add(() => UiTexts.Format("PatternCoaster.Host.Member.Added", role, revision));
            }
            else if (previous.GeometryFingerprint is { } a && output.GeometryFingerprint is { } geometry
                ? a != geometry : previous.MeshFingerprint != output.MeshFingerprint)
            {
                parts.Add(() => UiTexts.Format("PatternCoaster.Host.Member.Changed", role, revision));
            }
            else if (revision > previous.Revision.GetValueOrDefault(1))
            {
                parts.Add(() => UiTexts.Format("PatternCoaster.Host.Member.IdentityOnly", role, revision));
            }
        }
        // Roles present before but absent after are reported as Retired.
        foreach (var removed in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            var role = PatternCoasterRoleName(removed.Role, high);
            parts.Add(() => UiTexts.Format("PatternCoaster.Host.Member.Retired", role));
        }
        var version = after.ResultVersion;
        // The clauses are formatted only when the delegate is called; with no clauses the text
        // reports the result version as unchanged.
        return () => parts.Count > 0
            ? string.Join(UiTexts["PatternCoaster.Arg.ClauseSeparator"], parts.Select(p => p()))
            : UiTexts.Format("PatternCoaster.Host.Member.Same", version);
    }

    /// <summary>
    /// Clears the step queue and the deferred drafts, and removes those drafts from the panel.
    /// </summary>
    private void DropPatternCoasterPendingSteps()
    {
        _pcoQueueGeneration++;
        _pcoQueuedSteps.Clear();
        _pcoStepQueue = null;
        _pcoLastStepStructural = false;
        var unconfirmed = _pcoDeferredDrafts.Keys.ToArray();
        _pcoDeferredDrafts.Clear();
        if (unconfirmed.Length == 0 || _pcoPanel is not { } panel)
        {
            return;
        }
        // The panel discards drafts while _pcoUpdating is true; the finally block resets it even
        // if a discard throws.
        _pcoUpdating = true;
        try
        {
            foreach (var name in unconfirmed)
            {
                panel.DiscardDraft(name);
            }
        }
        finally
        {
            _pcoUpdating = false;
        }
    }
    /// <summary>
    /// Does nothing without a committed result and a panel. Pending steps are cleared before the
    /// committed values are reloaded, so no queued step is left over afterwards.
    /// </summary>
    public void RevertPatternCoasterToCommitted()
    {
        if (_pcoEdit is not { Committed: { } committed } || _pcoPanel is null)
        {
            return;
        }
        DropPatternCoasterPendingSteps();
        ReloadPatternCoasterFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    /// <summary>
    /// With nothing committed there is nothing to revert to, so the editor closes instead.
    /// </summary>
    private void DiscardPatternCoasterDraft()
    {
        if (_pcoEdit?.Committed is { } committed)
        {
            RevertPatternCoasterToCommitted();
        }
        else
        {
            ClosePatternCoaster();
        }
    }

    /// <summary>
    /// Turns the edit session and panel back to a given instance without running a build. Pending
    /// delay, import state and draft errors are cleared before the instance's values are loaded.
    /// </summary>
    private void ReloadPatternCoasterFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_pcoEdit is not { } edit || _pcoPanel is not { } panel)
        {
            return;
        }
        _pcoDelay?.Cancel();
        edit.Invalidate();
        InvalidatePatternCoasterImport();
        _pcoImportNote = null;
        LoadPatternCoasterResources(instance);
        SetPatternCoasterValues(instance.Parameters);
        _pcoUpdating = true;
        try
        {
            foreach (var name in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(name);
                panel.DiscardDraft(name);
            }
        }
        finally
        {
            _pcoUpdating = false;
        }
        // Runs a synthetic build cycle: a ticket for the instance's fingerprint, acceptance as
        // passing checks, then confirmation, so the instance becomes the accepted and committed
        // result.
        var acceptedTicket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(acceptedTicket, instance, checksPassed: true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _pcoResult = instance;
        _pcoResultVersion = instance.ResultVersion;
        _pcoItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        // Falls back to the "body" role when the current focus role has no output in this
        // instance.
        if (!_pcoItemIds.ContainsKey(_pcoFocusRole))
        {
            _pcoFocusRole = "body";
            OnPropertyChanged(nameof(PatternCoasterFocusRole));
        }
        _pcoCandidate = null;
        _pcoTicket = null;
        _pcoBlocked = null;
        _pcoFailure = null;
        _pcoDiagnostic = null;
        _pcoAwait = null;
        _pcoPriorInput = PatternCoasterValues();
        NormalizePatternCoasterView(instance);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdatePatternCoasterEligibility();
        RefreshPatternCoasterPanel();
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Gives a reason text only when the given instance is the one being edited and it cannot
    /// output yet; otherwise null.
    /// </summary>
    private string? PatternCoasterReadinessReason(Guid instanceId)
    {
        if (_pcoEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return null;
        }
        return CadTexts.Format("Template.Host.NotReadyReason", _pcoName);
    }
    /// <summary>
    /// A true return lets the undo/redo go ahead. Only an applied edit that cannot output and has a
    /// committed result triggers the prompt.
    /// </summary>
    private async Task<bool> ConfirmPatternCoasterDraftBeforeHistoryAsync(bool undo)
    {
        if (_pcoEdit is not { IsApplied: true, CanOutput: false } edit
            || edit.Committed is not { } committed || _pcoPanel is null)
        {
            return true;
        }
        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.PatternCoaster", _pcoName, committed.ResultVersion, undo);
        // Any other choice, or the edit being replaced while the dialog was open, cancels the
        // history step.
        if (choice is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _pcoEdit))
        {
            return false;
        }
        RevertPatternCoasterToCommitted();
        return true;
    }
    /// <summary>
    /// Copies the committed instance under the next free default name and opens the copy for
    /// editing.
    /// </summary>
    private async Task DuplicatePatternCoasterAsync()
    {
        if (_pcoEdit is not { CanOutput: true, Committed: { } committed })
        {
            return;
        }
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.PatternCoaster"]), System.Threading.CancellationToken.None);
            await EditPatternCoasterAsync(copy, _pcoFocusRole, System.Threading.CancellationToken.None);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("PatternCoaster.Host.Copied", copy.SuiteName), false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            _pcoPanel?.SetFailureStatus(exception, false);
        }
    }

    private async Task FinishPatternCoasterAsync()
    {
        if (_pcoEdit is not { } edit || _pcoPanel is not { } panel)
        {
            return;
        }
        // 完成必须作用于当前构建产物，而不是启动按钮时的旧快照。
        // 先等待已排队的字段更改，然后在需要提升时作为新请求进行重建。
        while (_pcoStepQueue is { IsCompleted: false } queued)
        {
            await queued;
            if (!ReferenceEquals(edit, _pcoEdit) || !ReferenceEquals(panel, _pcoPanel))
            {
                return;
            }
        }
        if (edit.DraftErrors.Count != 0)
        {
            // 定制值从未被采纳，不能入库（包括已提交结果上的冲突字段）：
            // 在操作处拒绝「应用」并定位到第一个字段，而不是带着旧结果关闭。
            PatternCoasterLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // The request number and revision are taken before the rebuild so that later checks can
        // detect a newer finish or user edits made during it.
        var request = ++_pcoFinishRequest;
        var revision = edit.Revision;
        panel.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await RebuildPatternCoasterAsync();
            }
        }
        finally
        {
            panel.CancelErrorLocation();
        }
        // Gives up if another finish started, the edit was replaced, or its revision moved while
        // rebuilding.
        if (request != _pcoFinishRequest || !ReferenceEquals(edit, _pcoEdit) || edit.Revision != revision)
        {
            return;
        }
        if (!edit.CanUseCurrentResult)
        {
            return;
        }
        // An applied candidate still waiting for migration needs confirmation first; declining, or
        // losing the ability to output, leaves the editor open.
        if (edit.IsApplied && _pcoAwait is { } awaited && ReferenceEquals(edit.Candidate, awaited.Instance))
        {
            if (!await ConfirmPatternCoasterMigrationAsync("edit", awaited.PriorInput, false)
                || !ReferenceEquals(edit, _pcoEdit) || !edit.CanOutput)
            {
                return;
            }
        }
        if (!edit.IsApplied)
        {
            ApplyPatternCoaster();
        }
        if (edit.CanOutput)
        {
            // The note and previous instance are read before ClosePatternCoaster runs.
            var note = _pcoMembersNote;
            var previous = edit.Committed;
            var pending = previous is not null && PatternCoasterNeedsMigration(
                PatternCoasterIdentityOf(previous));
            ClosePatternCoaster();
            // A pending identity migration message takes the place of the member note.
            if (pending)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "PatternCoaster.Identity.UnchangedPending"), false);
            }
            else if (note != null)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()), false);
            }
        }
    }

    /// <summary>将编辑器滚动到并高亮显示出现问题（或失效）的字段。</summary>
    private void PatternCoasterLocate(string field)
    {
        // Sub-field names are reduced to their base field; unknown fields are ignored.
        field = PatternCoasterTemplateDefinition.BaseOf(field);
        if (_pcoPanel is not { } panel || !panel.Fields.ContainsKey(field))
        {
            return;
        }
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshPatternCoasterPanel();
    }

    /// <summary>执行模板错误里带的机器可读修正动作。</summary>
    private void CorrectPatternCoaster(string action)
    {
        // Applies a correction action to the current values, resolving draft errors only on the
        // fields it changes.
        if (action == null || _pcoPanel is not { } panel || _pcoEdit is not { } edit)
        {
            return;
        }
        try
        {
            var clickBefore = PatternCoasterValues();
            var corrected = PatternCoasterCorrect(clickBefore, action);
            // Only keys whose values actually differ from the values before the click are treated
            // as changed.
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            _pcoUpdating = true;
            try
            {
                foreach (var name in changed.Select(PatternCoasterTemplateDefinition.BaseOf).Distinct().Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(name);
                    panel.DiscardDraft(name);
                }
            }
            finally
            {
                _pcoUpdating = false;
            }
            SetPatternCoasterValues(corrected);
            // Records the correction as a step, passing the values from before the click.
            PatternCoasterStepChanged("correction", clickBefore);
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Parse and format errors from the action are shown as panel status instead of
            // propagating.
            panel.SetFailureStatus(exception, false);
        }
    }

    /// <summary>
    /// Expects "set:" followed by semicolon-separated name=value pairs, for example
    /// "set:a=2.5;b=true". Each name must already exist, and the value is parsed by the current
    /// value's type using invariant culture. An empty list returns an unchanged copy; the input
    /// dictionary is not modified.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> PatternCoasterCorrect(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var assignment in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits only at the first '=', so a value may itself contain '='.
            var pair = assignment.Split('=', 2);
            if (pair.Length != 2 || !corrected.TryGetValue(pair[0], out var current))
            {
                throw new FormatException("修正动作格式无效。");
            }
            // A boolean becomes true only for exactly "true"; any other text gives false.
            corrected[pair[0]] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(pair[1]),
                TemplateBooleanValue => new TemplateBooleanValue(pair[1] == "true"),
                TemplateTextValue => new TemplateTextValue(pair[1]),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Setting an optional parameter also turns on its matching SetId flag.
            if (PatternCoasterTemplateDefinition.IsOptional(pair[0]))
            {
                corrected[PatternCoasterTemplateDefinition.SetId(pair[0])] = new TemplateBooleanValue(true);
            }
        }
        return corrected;
    }
}
