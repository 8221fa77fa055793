/*
 * Hosts the cookie-cutter template editor inside the CAD view model: it links, relinks and unlinks
 * evidence records, routes field drafts into the edit session or a deferred queue, and debounces
 * rebuilds. A built result is prepared against the current document as a candidate, shown as a
 * preview, and then committed through the session. The fields below carry state shared across
 * these steps: the latest result, the candidate document, the build ticket, the pending delay
 * token and the step queue. Handlers re-check that the same edit session is still current after
 * every await, so late results are dropped.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private CadPartSetTemplateInstance? _ccsResult;
    private CadDocument? _ccsCandidate;
    private TemplateBuildTicket? _ccsTicket;
    private CancellationTokenSource? _ccsDelay;
    private Task? _ccsStepQueue;
    private bool _ccsLastStepStructural;
    /// <summary>
    /// Set while drafts are discarded programmatically, so CookieCutterDraftChanged ignores the
    /// events this raises and does not re-enter itself.
    /// </summary>
    private bool _ccsUpdating;
    private Func<string>? _ccsNote;
    private Func<string>? _ccsMembersNote;

    // The committed output's geometry fingerprint for a role, cut to 16 digits (HandStampRoleFingerprint form).
    private string CookieCutterRoleFingerprint(string role)
    {
        var f = _ccsEdit?.Committed?.Output(role)?.GeometryFingerprint;
        // A missing fingerprint, or one shorter than 16 characters, gives an empty string rather
        // than a partial prefix.
        return f is { Length: >= 16 } ? f[..16] : "";
    }

    private string CookieCutterLinkInfo()
    {
        // Builds "inst=<8 hex>", then for each item ";role=<8 hex>;rolefp=<16 chars>", then
        // ";at=<UTC time>". Roles are sorted ordinally, so for items stamp and cutter, cutter
        // always comes first. With no edit session the instance part is just "inst=".
        return "inst=" + _ccsEdit?.InstanceId.ToString("N")[..8]
            + string.Concat(_ccsItemIds.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
                ";" + p.Key + "=" + p.Value.ToString("N")[..8] + ";" + p.Key + "fp=" + CookieCutterRoleFingerprint(p.Key)))
            + ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    // 仍在路上（内部草稿 / 所选草稿从未通过面生命周期门）时，输入面要显示的那条；没有就是 null。
    private string? CookieCutterPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.DraftErrors.Keys.FirstOrDefault() ?? _ccsDeferredDrafts.Keys.FirstOrDefault();

    private (string Cutter, string Stamp)? CookieCutterOfficialGeometry()
    {
        CadPartSetTemplateInstance? committed = _ccsEdit?.Committed;
        // Geometry is reported only for a committed instance whose identity still needs migration;
        // any other case returns null.
        if (committed is null || !CookieCutterNeedsMigration(CookieCutterIdentityOf(committed)))
            return null;
        // The null-forgiving operator only silences the tuple warning, so either fingerprint can
        // still be null.
        return (committed.Output("cutter")?.GeometryFingerprint, committed.Output("stamp")?.GeometryFingerprint)!;
    }

    private CookieCutterEvaluation? CookieCutterCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Null when the values cannot be turned into inputs; otherwise the evaluation is taken
        // from the cache for the current device.
        CookieCutterInputs? inputs = CookieCutterInputsCached(values); return inputs is null ? null : CookieCutterEvaluator.TryCached(inputs, CookieCutterCurrentDevice());
    }

    public void LinkCookieCutterRecord(string kind)
    {
        if (_ccsEdit is not { } edit || _ccsPanel is null || !CookieCutterTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        // Linking is refused while any field holds an unaccepted draft, because the record would
        // capture values that are not the ones being shown.
        if (edit.DraftErrors.Count > 0) { _ccsPanel.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Host.EvidenceDraft"]); return; }
        Dictionary<string, TemplateParameterValue> values = CookieCutterValues();
        CookieCutterEvaluation? model = CookieCutterCurrentModel(values);
        // A null result means there is no evaluable model or the resolver declined the link; both
        // cases end with the no-geometry status.
        Dictionary<string, TemplateParameterValue>? updated = model is null ? null : CookieCutterParameterResolver.RecordLink(values, model.Facts, kind, CookieCutterLinkInfo(), null, CookieCutterOfficialGeometry(), CookieCutterStatusBuilder.CheckSummary(model));
        if (updated is null)
        {
            _ccsPanel.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Host.EvidenceNoGeometry"]);
            return;
        }

        SetCookieCutterValues(updated);
        _ccsPanel.RefreshResolution();
        _ccsNote = () => CadTexts["Design.CookieCutter.Host.Linked"];
        // The values captured before the update are passed on, not the updated ones.
        CookieCutterStepChanged("evidence", values);
    }

    public void RelinkCookieCutterRecord(string kind)
    {
        if (_ccsEdit is not { } edit || _ccsPanel is null || !CookieCutterTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        if (edit.DraftErrors.Count > 0) { _ccsPanel.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Host.EvidenceDraft"]); return; }
        Dictionary<string, TemplateParameterValue> values = CookieCutterValues();
        CookieCutterEvaluation? model = CookieCutterCurrentModel(values);
        // The same flow as linking, except that the resolver's relink path runs and a null result
        // shows the relink-none status.
        Dictionary<string, TemplateParameterValue>? updated = model is null ? null : CookieCutterParameterResolver.RecordRelink(values, model.Facts, kind, CookieCutterLinkInfo(), null, CookieCutterOfficialGeometry(), CookieCutterStatusBuilder.CheckSummary(model));
        if (updated is null)
        {
            _ccsPanel.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Host.EvidenceRelinkNone"]);
            return;
        }

        SetCookieCutterValues(updated);
        _ccsPanel.RefreshResolution();
        _ccsNote = () => CadTexts["Design.CookieCutter.Host.Relinked"];
        CookieCutterStepChanged("evidence", values);
    }

    public void UnlinkCookieCutterRecord(string kind)
    {
        // Unlike link and relink, there is no draft-error guard here.
        if (_ccsEdit is null || _ccsPanel is null || !CookieCutterTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        Dictionary<string, TemplateParameterValue> values = CookieCutterValues();
        // A record whose ".st" choice is "none" or empty has nothing to unlink, so nothing
        // changes.
        if (ChoiceText(values, kind + ".st") is "none" or "")
            return;
        SetCookieCutterValues(CookieCutterParameterResolver.RecordUnlink(kind));
        _ccsPanel.RefreshResolution();
        _ccsNote = () => CadTexts["Design.CookieCutter.Host.Unlinked"];
        CookieCutterStepChanged("evidence", values);
    }

    private void CookieCutterDraftChanged(object? sender, (string Key, bool Accepted, string Text) draft)
    {
        if (_ccsUpdating || _ccsEdit is not { } edit)
            return;
        if (draft.Accepted)
        {
            // A field that is already deferred only has its stored text replaced, so the latest
            // keystroke wins when the deferral resolves.
            if (_ccsDeferredDrafts.ContainsKey(draft.Key))
            {
                _ccsDeferredDrafts[draft.Key] = draft.Text;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Key)
                                   && CookieCutterStepPending(edit, CookieCutterValues()))
            {
                // While the session is applied and a step is still pending, a new accepted draft
                // is held back rather than pushed into the session.
                _ccsDeferredDrafts[draft.Key] = draft.Text;
                DeferCookieCutterDraftAsync(edit, draft.Key);
            }
            else
            {
                edit.ChangeDraft(draft.Key, draft.Text);
                // Cancels any 400 ms rebuild started by ScheduleCookieCutterBuild, so it does not
                // fire over a draft the user is still editing.
                _ccsDelay?.Cancel();
                if (_ccsPanel is not null)
                    _ccsPanel.IsBuilding = false;
                ShowCookieCutterLastValidForRawInput(edit);
            }
        }
        else if (!_ccsDeferredDrafts.Remove(draft.Key) && edit.DraftErrors.ContainsKey(draft.Key))
        {
            edit.ResolveDraft(draft.Key);
            // A rebuild is scheduled only when the values differ from the committed parameters.
            if (!RestoreCommittedIfUnchanged(edit, CookieCutterValues(), edit.Committed?.Parameters))
            {
                ScheduleCookieCutterBuild();
            }
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateCookieCutterEligibility();
        RefreshCookieCutterPanel();
        RefreshObjectTree();
    }

    private void ShowCookieCutterLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Drafts from a session that has since been replaced are ignored.
        if (!ReferenceEquals(edit, _ccsEdit))
            return;
        if (_ccsDiagnostic is not null)
        {
            _ccsDiagnostic = null;
            NormalizeCookieCutterView();
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void CookieCutterEditEnded(object? sender, EventArgs args)
    {
        if (_ccsEdit is not { } edit)
            return;
        // The "is Draft or Stale" pattern binds to State, so this reads: no draft errors and a
        // state of Draft or Stale.
        bool pending = edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (pending)
            RebuildCookieCutterAsync();
        edit.EndEdit();
    }

    private void ScheduleCookieCutterBuild()
    {
        // Debounce: each call cancels the previous timer, so edits at 0 ms and 300 ms give a
        // single build at about 700 ms.
        _ccsDelay?.Cancel();
        _ccsDelay?.Dispose();
        _ccsDelay = new CancellationTokenSource();
        _ccsPanel?.RefreshResolution();
        // An invalid resolution shows the conflict-kept status instead of waiting, but the build
        // is still scheduled.
        _ccsPanel?.SetStatusResource(_ccsPanel.Resolution.IsValid
            ? "Design.CookieCutter.Host.Waiting"
            : "Template.Host.ConflictKept");
        UpdateCookieCutterEligibility();
        RefreshCookieCutterPanel();
        DelayedCookieCutterBuildAsync(_ccsDelay.Token);
    }

    private async Task DelayedCookieCutterBuildAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            await RebuildCookieCutterAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private bool NeedsCookieCutterPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // A prior commit is needed only for an applied session with no draft errors and an
        // existing committed result.
        if (!edit.IsApplied || edit.DraftErrors.Count > 0 || edit.Committed is not { } predecessor) return false;
        if (CookieCutterSameInput(prior, predecessor)) return false;
        // An evaluation that exists but is invalid gives false; one that cannot be evaluated at
        // all gives true.
        CookieCutterEvaluation? current = CookieCutterCurrentModel(prior); return current is null || current.IsValid;
    }

    private static bool CookieCutterSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed) =>
        CookieCutterParameterResolver.Canonical(values, null) == CookieCutterParameterResolver.Canonical(committed.Parameters, null);

    private static IReadOnlyDictionary<string, CadMeshData>? CookieCutterDiagnosticMeshes(CookieCutterEvaluation model, CancellationToken token)
    {
        try
        {
            // Each member's mesh is moved into its template frame and keyed ordinally by role; one
            // failing member makes the whole result null.
            return model.Members.ToDictionary(r => r,
                r => DeskPlateGeometryKit.Transform(CookieCutterGenerator.BuildMember(model, r, token), CookieCutterGenerator.TemplateFrame(model, r)),
                StringComparer.Ordinal);
        }
        catch (CookieCutterGenerationException)
        {
            return null;
        }
    }

    private async Task<(CadDocument BaseDocument, CadDocument Candidate)> PrepareCookieCutterCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Up to four preparations run (attempts 0 to 3). From attempt 3 on, the candidate is
        // returned even if the document changed meanwhile, so callers must compare BaseDocument
        // with the current document.
        int attempt = 0;
        while (true)
        {
            CadDocument source = _session.Document;
            try
            {
                CadDocument candidate = await _session.PreparePartSetAsync(
                    result, token);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                    return (source, candidate);
            }
            catch (InvalidOperationException)
                when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
            // 准备期间文档被换过：按当前文档重准备。
            attempt++;
        }
    }

    private async Task ReanchorCookieCutterPreviewAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Re-preparing is only worth doing while an unapplied, still-usable result and candidate
        // exist.
        if (_ccsResult is not { } result || _ccsCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            (CadDocument source, CadDocument candidate) = await PrepareCookieCutterCandidateAsync(result, CancellationToken.None);
            // Each check guards a different race during the await: the session was replaced, the
            // result was applied, the document changed again, or a newer result arrived.
            if (!ReferenceEquals(edit, _ccsEdit) || edit.IsApplied
                || !ReferenceEquals(source, _session.Document)
                || !ReferenceEquals(result, _ccsResult))
                return;
            _ccsCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                              or InvalidDataException)
        {
            // Failures of a replaced session are not shown on the panel.
            if (ReferenceEquals(edit, _ccsEdit))
                _ccsPanel?.SetFailureStatus(exception, true);
        }
    }

    private async Task ApplyCookieCutterAfterLifecycleAsync()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _ccsEdit;
        // The lifecycle gate awaits, so the session identity and result usability are checked
        // again afterwards.
        if (edit is null || !await PassCookieCutterLifecycleGateAsync(
            CadTexts["Design.CookieCutter.Target.Apply"]) || !ReferenceEquals(edit, _ccsEdit)
            || !edit.CanUseCurrentResult)
        {
            return;
        }
        ApplyCookieCutter();
    }

    private void ApplyCookieCutter()
    {
        if (_ccsCandidate is null || _ccsTicket is null || _ccsEdit is not { } edit)
            return;
        CadPartSetTemplateInstance result = edit.RequireCurrentResult(false);
        // Passing no previous instance makes the structural and logic checks false, so the
        // ticket's edit identity is kept and no member note is produced.
        CommitCookieCutter(result, _ccsCandidate, _ccsTicket, null);
        _ccsPanel!.IsApplied = true;
        _ccsEdit.EndEdit();
        // Selects the focus role's item, falling back to the first output when that role has no
        // output.
        SelectDesignItems([result.Output(_ccsFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdateCookieCutterEligibility();
        RefreshCookieCutterPanel();
        RefreshViewportDimensions();
    }

    private void CommitCookieCutter(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        // Marks the commit as in progress; it is cleared in finally even if CommitPartSet throws.
        _ccsCommitting = true;
        try
        {
            // Changing the "mt" or "o.src" choice counts as structural.
            bool structural = previous is not null && (ChoiceText(previous.Parameters, "mt") != ChoiceText(result.Parameters, "mt")
                || ChoiceText(previous.Parameters, "o.src") != ChoiceText(result.Parameters, "o.src"));
            bool logicChanged = previous is not null && (previous.GeneratorVersion != result.GeneratorVersion || !Equals(previous.Parameters.GetValueOrDefault("id.log"),
                    result.Parameters.GetValueOrDefault("id.log")));
            // A structural or logic change gets a fresh edit identity instead of the ticket's. The
            // callback reads the session's usability at the time it is called, not now.
            _session.CommitPartSet(result, document, structural || logicChanged ? Guid.NewGuid() : ticket.EditIdentity, () => _ccsEdit?.CanUseCurrentResult == true);
            _ccsEdit!.ConfirmCommitted(result);
            _ccsResultVersion = result.ResultVersion;
            _ccsMembersNote = previous is null ? null : CookieCutterMembersNote(previous, result);
        }
        finally
        {
            // Records the document as it stands after the commit, so the result of this commit is
            // known as already observed.
            _ccsObservedDocument = _session.Document;
            _ccsCommitting = false;
        }
        // Runs only after a successful commit; an exception skips it.
        RefreshDeskPlateItemCard();
    }

    // "已创建成员"速览：按角色逐一对比前后提交的成员。
    internal static Func<string> CookieCutterMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var parts = new List<Func<string>>();
        foreach (CadPartSetTemplateOutput entry in after.Outputs)
        {
            CadPartSetTemplateOutput? old = before.Output(entry.Role);
            string role = CookieCutterRoleName(entry.Role);
            // A missing revision counts as 1, both here and for the old output.
            int revision = entry.Revision ?? 1;
            if (old is null)
                parts.Add(() => UiTexts.Format(
                    "Design.CookieCutter.Host.Member.Added", role, revision));
            else if (old.GeometryFingerprint is { } oldFp && entry.GeometryFingerprint is { } newFp
                ? oldFp != newFp
                : old.MeshFingerprint != entry.MeshFingerprint)
                parts.Add(() => UiTexts.Format(
                    "Design.CookieCutter.Host.Member.Changed", role, revision));
            else if (revision > old.Revision.GetValueOrDefault(1))
                parts.Add(() => UiTexts.Format(
                    "Design.CookieCutter.Host.Member.IdentityOnly", role, revision));
        }
            // Roles present before but absent after are reported as retired.
            foreach (CadPartSetTemplateOutput gone in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            string role = CookieCutterRoleName(gone.Role);
            parts.Add(() => UiTexts.Format(
                "Design.CookieCutter.Host.Member.Retired", role));
        }

        int version = after.ResultVersion;
        // Role names are resolved now, but the texts are formatted only when the function is
        // called, so a change of UI language is picked up.
        return () => parts.Count > 0
            ? string.Join(UiTexts["Design.CookieCutter.Arg.ClauseSeparator"], parts.Select(p => p()))
            : UiTexts.Format("Design.CookieCutter.Host.Member.Same", version);
    }

    private void DropCookieCutterPendingSteps()
    {
        // Bumps the queue generation, then forgets the queued steps and the queue task.
        _ccsQueueGeneration++;
        _ccsQueuedSteps.Clear();
        _ccsStepQueue = null;
        _ccsLastStepStructural = false;
        // The keys are copied before clearing, because the panel discards those fields afterwards.
        string[] deferredFields = [.. _ccsDeferredDrafts.Keys];
        _ccsDeferredDrafts.Clear();
        if (deferredFields.Length == 0 || _ccsPanel is not { } panel)
            return;
        _ccsUpdating = true;
        try
        {
            foreach (string field in deferredFields)
                panel.DiscardDraft(field);
        }
        finally
        {
            _ccsUpdating = false;
        }
    }

    public void RevertCookieCutterToCommitted()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _ccsEdit;
        if (edit?.Committed is not { } committed || _ccsPanel is null)
            return;
        // Pending steps are dropped before reloading, so nothing queued can apply on top of the
        // committed values.
        DropCookieCutterPendingSteps();
        EndCookieCutter2DSession();
        ReloadCookieCutterFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
        RefreshCookieCutterSavedState();
    }

    private void DiscardCookieCutterDraft()
    {
        // With no committed result there is nothing to revert to, so the editor closes instead.
        if (_ccsEdit?.Committed is not null)
            RevertCookieCutterToCommitted();
        else
            CloseCookieCutter();
    }

    private void NormalizeCookieCutterView() { RefreshCookieCutterObservation(); SchedulePreviewRefresh(true); }
}
