/*
 * Keeps an open bearing housing template edit in step with the host CAD session and handles
 * leaving that edit. SynchronizeBearingHousingSession compares the session document with the last
 * one it saw. Depending on whether the edit is applied, whether its part-set instance still exists
 * and whether the result matches the committed one, it then refreshes, rebuilds the preview,
 * closes the edit or reloads it. The leave paths share one prompt that always offers discard and
 * continue, and offers finish only when finishing is allowed; any running build is stopped before
 * the prompt. Quick panel resolution validates values against the template definition, marks the
 * visible keys active and reads evaluations from a cache of at most 24 entries. Fit profiles are
 * looked up once per reference and stored.
 */
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.HostContracts;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Passed as the preview origin when the preview is rebuilt after its part set disappears.
    /// </summary>
    private CadVector3 _brhOrigin;
    /// <summary>
    /// The last preview instance. The rebuild compares it before and after its await to detect that
    /// another result replaced it.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _brhResult;
    private BearingHousingCandidate? _brhCandidate;
    /// <summary>
    /// While set, synchronization returns at once, so the session's own changes during a commit are
    /// not treated as outside changes.
    /// </summary>
    private bool _brhCommitting;
    /// <summary>
    /// The last session document seen by synchronization. Documents are compared by reference, so a
    /// repeated call with the same document does nothing.
    /// </summary>
    private TorviNia.Core.Models.CadDocument? _brhObservedDocument;
    /// <summary>
    /// The instance that version checks start from. It is replaced whenever the current result is
    /// not the same or the next version of it.
    /// </summary>
    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _brhVersionBase;

    private void SynchronizeBearingHousingSession()
    {
        if (_brhCommitting || _brhEdit is null || _brhPanel is null) return;
        TorviNia.Core.Models.CadDocument document = _session.Document;
        // A document from another project means the edit no longer belongs to it, so the edit is
        // closed instead of synchronized.
        if (document.ProjectId != _brhEdit.ProjectId) { CloseBearingHousing(); return; }
        if (ReferenceEquals(document, _brhObservedDocument)) return;
        TorviNia.Core.Models.CadDocument? previousDocument = _brhObservedDocument;
        _brhObservedDocument = document;
        // If objects, procedural data and items are the same references as before, only
        // non-geometry parts changed, and refreshing dimensions is enough.
        if (previousDocument is not null
            && ReferenceEquals(previousDocument.Objects, document.Objects)
            && ReferenceEquals(previousDocument.Procedural, document.Procedural)
            && ReferenceEquals(previousDocument.Items, document.Items))
        { RefreshViewportDimensions(); return; }
        TorviNia.Core.Templates.CadPartSetTemplateInstance? current = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == _brhEdit.InstanceId)?.Instance;
        // An unapplied edit is only a preview. If its instance has left the part sets, the preview
        // is rebuilt in the background and the result is not awaited.
        if (!_brhEdit.IsApplied)
        {
            if (current is null) _ = ReanchorBearingHousingPreviewAsync(_brhEdit);
            return;
        }
        // The applied instance was removed from the session. CanOutput is read before closing so
        // the message can say whether pending changes were lost.
        if (current is null)
        {
            bool discarded = !_brhEdit.CanOutput;
            CloseBearingHousing();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(discarded ? BrhT("Design.BearingHousing.Host.RemovedPending") : BrhT("Design.BearingHousing.Host.Removed")), true);
            return;
        }
        TorviNia.Core.Templates.CadPartSetTemplateInstance? committed = _brhEdit.Committed;
        // Same fingerprint and version as the committed result means nothing changed outside. A
        // lock block is cleared once the session no longer reports one for the current members.
        if (committed is not null && current.InputFingerprint == committed.InputFingerprint && current.ResultVersion == committed.ResultVersion)
        {
            if (_brhLockBlock is not null && _session.GetBearingHousingLockBlock(_brhEdit.InstanceId, BearingHousingParameterResolver.Members(BearingHousingValues())) is null)
                _brhLockBlock = null;
            UpdateBearingHousingEligibility();
            RefreshBearingHousingPanel();
            RefreshViewportDimensions();
            return;
        }
        // Captured before pending steps are dropped, because dropping them changes what CanOutput
        // reports.
        bool discardedPending = !_brhEdit.CanOutput;
        DropBearingHousingPendingSteps();
        // For example, with a base at version 4, a current version 5 with no separate step keeps
        // the base, while version 6, version 3 or another instance replaces it.
        if (_brhVersionBase is null || current.InstanceId != _brhVersionBase.InstanceId
            || current.ResultVersion < _brhVersionBase.ResultVersion || current.ResultVersion > _brhVersionBase.ResultVersion + 1
            || BearingHousingSeparateStep(_brhVersionBase.Parameters, current.Parameters, _brhVersionBase.Outputs.Select(o => o.Role), current.Outputs.Select(o => o.Role)))
            _brhVersionBase = current;
        ReloadBearingHousingFrom(current, discardedPending ? "Design.BearingHousing.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    private async Task ReanchorBearingHousingPreviewAsync(TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        // Captured so that a newer result arriving during the await makes this rebuild stand down.
        TorviNia.Core.Templates.CadPartSetTemplateInstance? result = _brhResult;
        if (result is null || _brhCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            Dictionary<string, TemplateParameterValue> values = BearingHousingValues();
            BearingHousingCandidate restored = await _session.PrepareBearingHousingAsync(new BearingHousingUpdate(
                edit.InstanceId, values, edit.Revision)
            { SuiteName = _brhName, MemberNames = BearingHousingMemberNames(values), Origin = _brhOrigin,
              PreviewMemberIds = _brhItemIds, FitProfile = _brhProfiles.GetValueOrDefault(BearingHousingParameterResolver.T(values, "j03.ref")),
              FitService = _brhFitSource.Status });
            // Any change during the await discards this result: a different edit, an edit applied
            // in the meantime, a replaced result, or a candidate without a document.
            if (edit != _brhEdit || edit.IsApplied || result != _brhResult || restored.Document is null) return;
            _brhCandidate = restored;
            _brhResult = restored.Instance;
            // A build ticket keyed by the hash of the current values is opened and accepted at
            // once, so the restored instance becomes the edit's current result without a new
            // build.
            TemplateBuildTicket ticket = edit.BeginBuild(TorviNia.Core.Templates.CadTemplateInstance.Hash(values)).Ticket;
            edit.TryAccept(ticket, restored.Instance, true, new TemplateResultCapabilities(true, true));
            _brhTicket = ticket;
            _session.ShowPartSetPreview(restored.Instance, restored.Document);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Failures are shown only while this edit is still the open one.
            if (edit == _brhEdit) _brhPanel?.SetFailureStatus(ex, true);
        }
    }

    /// <summary>
    /// Returns true when selection may move to the given items now; false means the switch is
    /// blocked or waits for the user's answer.
    /// </summary>
    private bool TryLeaveBearingHousingForItems(IReadOnlyCollection<Guid> itemIds)
    {
        TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit = _brhEdit;
        if (edit is null) return true;
        // A selection made entirely of this preview's own items stays inside the edit. An empty
        // selection does not count and goes on to the checks below.
        if (itemIds.Count > 0 && itemIds.All(_brhItemIds.ContainsValue)) return true;
        if (!edit.IsApplied) { BrhStatus(_brhPanel, "Design.BearingHousing.Host.PreviewSwitchBlocked"); return false; }
        if (edit.CanOutput) { CloseBearingHousing(); return true; }
        // The prompt runs without being awaited, and the caller gets false. Any later leave
        // happens in AskLeaveBearingHousingAsync.
        _ = AskLeaveBearingHousingAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveBearingHousingAsync(Guid[] targetItems)
    {
        TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit = _brhEdit;
        if (edit is null) return;
        var actions = new System.Collections.Generic.List<(string Id, string Label, string Tone)>
        { ("discard", CadTexts["Template.Host.DiscardSwitch"], "danger") };
        if (BearingHousingCanFinishThenLeave(edit)) actions.Add(("finish", BrhF("Design.BearingHousing.Host.FinishAnd", BrhT("Design.BearingHousing.Target.Switch")), "soft"));
        StopBearingHousingBuildForAsk(edit);
        string choice = await AskBearingHousingAsync(BrhT("Design.BearingHousing.PendingTitle"), BrhT("Design.BearingHousing.Host.SwitchBody"), "continue", CadTexts["Template.Host.ContinueFix"], actions);
        // If another edit opened or this one closed while the prompt was open, the answer no
        // longer applies.
        if (edit != _brhEdit) return;
        if (choice == "finish")
        {
            await FinishBearingHousingAsync();
            // Finishing closes the edit only when it succeeds, so the selection moves only if no
            // edit remains.
            if (_brhEdit is null) SelectAfterBearingHousingLeave(targetItems);
            return;
        }
        // Any other answer, including continue, keeps the user in the edit.
        if (choice != "discard") return;
        CloseBearingHousing();
        SelectAfterBearingHousingLeave(targetItems);
    }

    /// <summary>
    /// Finish is offered only for an applied edit with a valid panel resolution, no draft errors,
    /// no deferred drafts, a state other than Invalid and no lock block.
    /// </summary>
    private bool BearingHousingCanFinishThenLeave(TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
        => edit.IsApplied && _brhPanel?.Resolution is { IsValid: true } && edit.DraftErrors.Count == 0
           && _brhDeferredDrafts.Count == 0 && edit.State != TemplateEditState.Invalid && _brhLockBlock is null;

    /// <summary>
    /// Invalidates a running build so that it is not left half-done while the user decides.
    /// </summary>
    private void StopBearingHousingBuildForAsk(TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit)
    {
        if (edit.State != TemplateEditState.Building) return;
        edit.Invalidate();
        if (_brhPanel is not null) _brhPanel.IsBuilding = false;
    }

    /// <summary>
    /// Target items are selected only if every one still exists in the session; otherwise the
    /// selection is cleared.
    /// </summary>
    private void SelectAfterBearingHousingLeave(Guid[] targetItems)
    {
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true when the edit was left, so the caller may continue to the target.
    /// </summary>
    private async Task<bool> LeaveBearingHousingAsync(string target)
    {
        TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit = _brhEdit;
        // With nothing pending, or no panel, the edit closes at once without a prompt.
        if (edit is null || edit.CanOutput || _brhPanel is null) { CloseBearingHousing(); return true; }
        string body = CadTexts.Format("Template.Host.LeaveBody", _brhName, TemplatePendingText(edit),
            edit.Committed is { } committed ? BrhF("Design.BearingHousing.Kept", committed.ResultVersion) : CadTexts["Template.Host.Kept.FirstPreview"], target);
        var actions = new System.Collections.Generic.List<(string Id, string Label, string Tone)> {
            ("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger") };
        if (BearingHousingCanFinishThenLeave(edit))
            actions.Add(("finish", BrhF("Design.BearingHousing.Host.FinishAnd", target), "soft"));
        StopBearingHousingBuildForAsk(edit);
        string choice = await AskBearingHousingAsync(BrhT("Design.BearingHousing.PendingTitle"), body, "continue", CadTexts["Template.Host.ContinueFix"], actions);
        // If the edit changed during the prompt, the result just reports whether any edit is still
        // open.
        if (edit != _brhEdit) return _brhEdit is null;
        if (choice == "finish")
        {
            await FinishBearingHousingAsync();
            return _brhEdit is null;
        }
        if (choice != "discard") return false;
        CloseBearingHousing();
        return true;
    }

    /// <summary>
    /// Only the "seat" tab maps to the mount group; every other tab id maps to bore.
    /// </summary>
    private static string BearingHousingTabGroup(string tab) => tab == "seat" ? "mount" : "bore";

    /// <summary>
    /// For example, "fl.x" maps to mount, "fit.mode" to bore and "out.cap" to out. Shared fields
    /// such as "tolerance" and unmatched ids keep the current group.
    /// </summary>
    private static string BearingHousingFieldGroup(string field, string current) => field switch
    {
        "out.body" or "out.ret" or "out.cap" => "out",
        "evidence" or "structure" or "dimension" or "tolerance"
        or "preset" or "device" or "scene" or "correction" => current,
        _ when field.StartsWith("base.", StringComparison.Ordinal) || field.StartsWith("fl.", StringComparison.Ordinal)
            || field.StartsWith("mnt.", StringComparison.Ordinal) || field.StartsWith("sp.", StringComparison.Ordinal)
            || field.StartsWith("env.", StringComparison.Ordinal) || field == "hw.tool" => "mount",
        _ when field.StartsWith("brg.", StringComparison.Ordinal) || field.StartsWith("seat.", StringComparison.Ordinal)
            || field.StartsWith("sh.", StringComparison.Ordinal) || field.StartsWith("fs.", StringComparison.Ordinal) || field.StartsWith("ret.", StringComparison.Ordinal)
            || field.StartsWith("fit.", StringComparison.Ordinal) || field == "fr.mode" => "bore",
        _ => current
    };

    /// <summary>
    /// Reacts only to tab changes on the active panel and remembers that tab's group for automatic
    /// dimensions.
    /// </summary>
    private void BearingHousingPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _brhPanel)
            || _brhPanel?.SelectedTab is not { } tab) return;
        _brhLastFieldGroup = BearingHousingTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    internal string BearingHousingAutoGroup => _brhLastFieldGroup;

    /// <summary>
    /// Resolves panel values without a new evaluation. Field activity and issues come only from the
    /// definition and cached evaluations.
    /// </summary>
    private TemplateParameterResolution BearingHousingResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> panel)
    {
        Dictionary<string, TemplateParameterValue> values = panel.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        ParametricTemplateDefinition definition = BearingHousingTemplateDefinition.Definition;
        Dictionary<string, TemplateResolvedField> fields = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        IReadOnlyList<TemplateValidationIssue> primaryIssues = TemplateParameterValidator.Validate(definition, values).Issues;
        IReadOnlyDictionary<string, string?> errors = new ReadOnlyDictionary<string, string?>(new Dictionary<string, string?>());
        // Missing parameters, or structural issues (allowlist, unknown, type, or non-finite values
        // on non-number keys), return the validator's issues with every field still inactive.
        if (definition.Parameters.Any(p => !values.ContainsKey(p.Id)) || primaryIssues.Any(i => i.Code is "allowlist" or "unknown" or "type"
            || (i.Code == "finite" && !BearingHousingTemplateDefinition.NumberKeys.Contains(i.ParameterId))))
            return new TemplateParameterResolution(values, fields, primaryIssues.ToArray(), errors);
        IReadOnlyDictionary<string, TemplateParameterValue> candidate = BearingHousingFromPanel(values);
        foreach (string key in BearingHousingVisibleKeys(candidate))
            if (fields.TryGetValue(key, out TemplateResolvedField? field))
                fields[key] = field with { IsActive = true };
        // A cache miss reports no issues rather than guessing; the cached evaluation supplies the
        // issues once it exists.
        BearingHousingEvaluation? model = BearingHousingCachedEvaluation(candidate);
        if (model is null)
            return new TemplateParameterResolution(values, fields, Array.Empty<TemplateValidationIssue>(), errors);
        return new TemplateParameterResolution(values, fields, [.. BearingHousingValidation(model)], errors);
    }

    /// <summary>
    /// Yields the keys shown for the given values: the resolver's active keys, then fixed and
    /// conditional keys. A key can appear more than once.
    /// </summary>
    internal static IEnumerable<string> BearingHousingVisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        BearingHousingStructure structure = BearingHousingParameterResolver.Structure(values);
        bool spec = BearingHousingParameterResolver.SpecMode(values);
        IReadOnlyList<string> members = BearingHousingParameterResolver.Members(values);
        foreach (string key in BearingHousingParameterResolver.ActiveKeys(values, null))
            if (!BearingHousingTemplateDefinition.OptionalNumberKeys.Contains(key) || BearingHousingParameterResolver.Known(values, key, null)) yield return key;
        yield return "structure";
        yield return "spec.mode";
        if (!spec)
        {
            yield return "brg.src";
            yield return "brg.note";
            yield return "brg.meas";
            yield return "brg.cr.src";
            yield return "brg.cf.src";
            // Each bearing output field appears only when its source is a known one.
            if (BearingHousingParameterResolver.SourceKnown(BearingHousingParameterResolver.Source(values, "brg.cr.src"))) yield return "brg.cr.out";
            if (BearingHousingParameterResolver.SourceKnown(BearingHousingParameterResolver.Source(values, "brg.cf.src"))) yield return "brg.cf.out";
        }
        // The S03 structure has no frame mode and no seat lip.
        if (structure != BearingHousingStructure.S03) yield return "fr.mode";
        if (structure != BearingHousingStructure.S03) yield return "seat.lip.on";
        // The S02 structure uses a flange pattern; the other structures use a mount pattern.
        yield return structure == BearingHousingStructure.S02 ? "fl.pat" : "mnt.pat";
        yield return "hw.tool";
        yield return "env.mount";
        if (BearingHousingParameterResolver.T(values, "env.mount") == "out") yield return "env.mountWhy";
        yield return "env.shaft.use";
        if (BearingHousingParameterResolver.Flag(values, "env.shaft.use", false)) yield return "env.shaft.prod";
        yield return "fit.mode";
        yield return "proc.mat";
        yield return "out.body";
        if (members.Contains("ret")) yield return "out.ret";
        if (members.Contains("cap")) yield return "out.cap";
        foreach (string key in BearingHousingTemplateDefinition.RecordTextKeys) yield return key;
    }

    private BearingHousingInputs BearingHousingInputsFor(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw, BearingHousingFitProfile? profile)
        => new(values, raw) { FitProfile = profile, FitService = _brhFitSource.Status };

    /// <summary>
    /// For example, canonical values, then "|j03=" with the profile key (empty without a profile),
    /// then "|svc=1" when the fit service can read. Empty raw input is keyed the same as no raw
    /// input.
    /// </summary>
    private string BearingHousingEvalKey(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw, BearingHousingFitProfile? profile)
        => BearingHousingParameterResolver.Canonical(values, raw is { Count: > 0 } ? raw : null) + "|j03=" + profile?.Key + "|svc=" + (_brhFitSource.Status.CanRead ? "1" : "0");

    /// <summary>
    /// First-in, first-out eviction. A key is queued only when first stored, so overwriting it does
    /// not renew it, and the 25th distinct key removes the oldest one.
    /// </summary>
    private void RememberBearingHousingEvaluation(string key, BearingHousingEvaluation model)
    {
        if (!_brhEvalCache.ContainsKey(key)) _brhEvalOrder.Enqueue(key);
        _brhEvalCache[key] = model;
        while (_brhEvalOrder.Count > 24 && _brhEvalOrder.TryDequeue(out string? old)) _brhEvalCache.Remove(old);
    }

    private BearingHousingEvaluation? BearingHousingCachedEvaluation(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        // When a reference is set but its profile has not been looked up, this returns null
        // instead of using an evaluation keyed without the profile.
        string reference = BearingHousingParameterResolver.T(values, "j03.ref");
        if (reference.Length > 0 && !_brhProfiles.ContainsKey(reference)) return null;
        return _brhEvalCache.GetValueOrDefault(BearingHousingEvalKey(values, raw, _brhProfiles.GetValueOrDefault(reference)));
    }

    /// <summary>
    /// Empty references give null without a lookup. Lookup errors of the caught types become null.
    /// </summary>
    private async Task<BearingHousingFitProfile?> BearingHousingProfileAsync(string reference, CancellationToken token)
    {
        if (reference.Length == 0) return null;
        if (_brhProfiles.TryGetValue(reference, out BearingHousingFitProfile? cached)) return cached;
        IBearingFitProfileSource source = _brhFitSource;
        BearingHousingFitProfile? profile;
        try { profile = await source.FindAsync(reference, token); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException) { profile = null; }
        // The result is stored, null included, only if the source was not replaced during the
        // await. A stored null is returned later without a new lookup.
        if (ReferenceEquals(source, _brhFitSource)) _brhProfiles[reference] = profile;
        return profile;
    }
}
