using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using Brinelor.Desktop.Workspace;
using TorviNia.Importing;
using Button = Avalonia.Controls.Button;
using TextBox = Avalonia.Controls.TextBox;

namespace Brinelor.Desktop.App.ViewModels;

using MeshData = TorviNia.Core.Models.CadMeshData;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private CadDocument? _pclCandidate;
    private TemplateBuildTicket? _pclTicket;
    private CancellationTokenSource? _pclDelay;
    private bool _pclCommitting;
    private CadDocument? _pclObservedDocument;
    private string? _pclBlocked;
    private (string Message, Func<string> Detail, IReadOnlyList<string> Fields)? _pclFailure;
    private Func<string>? _pclMembersNote;

    // A change that cannot change the body or any outlet still replays through the host only while
    // the parameter set is unchanged; adding or retiring a parameter means the new answers must be
    // chosen afresh rather than reconciled against an edit made under a different set.
    private static bool PlantClipSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) => values.Count == committed.Parameters.Count
        && values.All(p => committed.Parameters.TryGetValue(p.Key, out var old) && Equals(p.Value, old));

    /// <summary>
    /// Builds the preview candidate against a snapshot of the session document. Returns the
    /// snapshot paired with the candidate so callers can tell whether the document moved underneath
    /// the build.
    /// </summary>
    private async Task<(CadDocument Session, CadDocument Undo)> PreparePlantClipCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // The loop has no condition of its own. It ends by returning once the source is still
        // current or the fourth attempt is reached, or when the exception filter lets an error
        // escape.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                // After attempt 3 the candidate is returned even if the document moved. Callers
                // compare the returned source with the live document and discard a stale result
                // themselves.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                {
                    return (source, candidate);
                }
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document)
                && attempt < 3 && !token.IsCancellationRequested)
            {
                // Core's version gate refused to canonicalize a superseded source. Retry against the
                // replacement; if it is still superseded after a bounded number of races, let the
                // edit commit's own refusal own the final recovery decision.
            }
        }
    }

    /// <summary>
    /// Rebuilds the preview candidate after the document changed without the committed result
    /// changing. Every await is followed by a check that the edit, the document and the result are
    /// still the ones this call started from.
    /// </summary>
    private async Task ReanchorPlantClipPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _pclResult;
        if (result is null || _pclCandidate is null || !edit.CanUseCurrentResult)
        {
            return;
        }
        try
        {
            (var source, var candidate) = await PreparePlantClipCandidateAsync(result, CancellationToken.None);
            // Any of these changing during the await means a newer edit, an apply or another
            // document owns the preview. Writing this candidate then would show geometry built on
            // a source that is no longer current.
            if (!ReferenceEquals(edit, _pclEdit) || edit.IsApplied
                || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _pclResult))
            {
                return;
            }
            _pclCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException)
        {
            // The failure is reported only on the panel of the edit that asked. A replaced edit's
            // panel must not receive another session's error.
            if (ReferenceEquals(edit, _pclEdit))
            {
                _pclPanel?.SetFailureStatus(exception, true);
            }
        }
    }

    private void ApplyPlantClip()
    {
        if (_pclCandidate is null || _pclTicket is null || _pclEdit is null)
        {
            return;
        }
        // The commit must happen before the panel is marked applied and the edit is ended.
        // CommitPlantClip reads _pclEdit and calls ConfirmCommitted on it.
        var result = _pclEdit.RequireCurrentResult(false);
        CommitPlantClip(result, _pclCandidate, _pclTicket, null);
        _pclPanel!.IsApplied = true;
        _pclEdit.EndEdit();
        // Selection falls back to the first output when the focused role has no output in this
        // result. This assumes the result always publishes at least one output.
        SelectDesignItems([result.Output(_pclFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdatePlantClipEligibility();
        RefreshPlantClipPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Commits a built result to the document. A null previous means a first commit: no member note
    /// is made, and the edit identity from the ticket is kept.
    /// </summary>
    private void CommitPlantClip(
        CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        // While this flag is set, document-change handling can tell that the document change comes
        // from this commit rather than from an outside edit.
        _pclCommitting = true;
        try
        {
            // A different style, or a different set of output roles, counts as a member change.
            // The roles are sorted first, so the same roles in another order do not count.
            var membersChanged = previous is not null
                && (PlantClipParameterResolver.E(previous.Parameters, "style") != PlantClipParameterResolver.E(result.Parameters, "style")
                    || !previous.Outputs.Select(o => o.Role).Order().SequenceEqual(result.Outputs.Select(o => o.Role).Order()));
            // A new generator version or a different "id.log" value also forces a fresh edit
            // identity, the same as a member change.
            var identityChanged = previous is not null
                && (previous.GeneratorVersion != result.GeneratorVersion
                    || !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            // A fresh Guid separates this commit from the prior edit identity. Otherwise the
            // ticket's identity lets the commit continue the same edit.
            _session.CommitPartSet(result, document,
                membersChanged || identityChanged ? Guid.NewGuid() : ticket.EditIdentity,
                () => _pclEdit?.CanUseCurrentResult ?? false);
            _pclEdit!.ConfirmCommitted(result);
            _pclResultVersion = result.ResultVersion;
            _pclMembersNote = previous is null
                ? null : PlantClipMembersNote(previous, result);
        }
        finally
        {
            // Recorded in finally so that a commit which throws part-way still leaves the observed
            // document matching the session.
            _pclObservedDocument = _session.Document;
            _pclCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>What a committed edit did to the published members, named for the status line.
    /// A member whose revision is newer while its fingerprints did not move changed only its
    /// published identity.</summary>
    internal static Func<string> PlantClipMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var style = PlantClipParameterResolver.E(after.Parameters, "style");
        var retiredStyle = PlantClipParameterResolver.E(before.Parameters, "style");
        var parts = new List<Func<string>>();
        foreach (var output in after.Outputs)
        {
            var prior = before.Output(output.Role);
            var role = PlantClipRoleName(output.Role, style);
            // An output without a revision counts as revision 1, both here and for the prior
            // output below.
            var revision = output.Revision ?? 1;
            if (prior is null)
            {
                parts.Add(() => UiTexts.Format("PlantClip.Host.Member.Added", role, revision));
            }
            else if (prior.GeometryFingerprint is not null && output.GeometryFingerprint is not null
                ? prior.GeometryFingerprint != output.GeometryFingerprint
                : prior.MeshFingerprint != output.MeshFingerprint)
            {
                parts.Add(() => UiTexts.Format("PlantClip.Host.Member.Changed", role, revision));
            }
            else if (revision > (prior.Revision ?? 1))
            {
                parts.Add(() => UiTexts.Format("PlantClip.Host.Member.IdentityOnly", role, revision));
            }
        }
        foreach (var role in before.Outputs.Select(o => o.Role).Where(r => after.Output(r) is null))
        {
            // A retired member is named under the style it had before the edit, since the new
            // style may call that role differently.
            var name = PlantClipRoleName(role, retiredStyle);
            parts.Add(() => UiTexts.Format("PlantClip.Host.Member.Retired", name));
        }
        // Capture only what the announcement reads: the delayed status message must not keep the
        // whole committed result alive across a later edit.
        var version = after.ResultVersion;
        return () => parts.Count == 0
            ? UiTexts.Format("PlantClip.Host.Member.Same", version)
            : string.Join(UiTexts["PlantClip.Arg.ClauseSeparator"], parts.Select(part => part()));
    }

    private void DropPlantClipPendingSteps()
    {
        // Bumping the generation lets an in-flight step notice it was dropped after its next
        // await, even though the queue reference is cleared here.
        _pclQueueGeneration++;
        _pclQueuedSteps.Clear();
        _pclStepQueue = null;
        _pclLastStepStructural = false;
        var roles = _pclDeferredDrafts.Keys.ToArray();
        _pclDeferredDrafts.Clear();
        if (roles.Length == 0 || _pclPanel is not { } panel)
        {
            return;
        }
        // Guards DiscardDraft against re-entering the change handlers, which would otherwise treat
        // the discarded drafts as fresh user input.
        _pclUpdating = true;
        try
        {
            foreach (var role in roles)
            {
                panel.DiscardDraft(role);
            }
        }
        finally
        {
            _pclUpdating = false;
        }
    }

    /// <summary>Abandons the current draft and reloads the last committed result.</summary>
    public void RevertPlantClipToCommitted()
    {
        if (_pclEdit?.Committed is not { } instance || _pclPanel is null)
        {
            return;
        }
        // Pending steps are dropped first so that a queued rebuild cannot overwrite the reload
        // with a draft that belongs to the abandoned input.
        DropPlantClipPendingSteps();
        ReloadPlantClipFrom(instance, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }
    private void DiscardPlantClipDraft()
    {
        // With nothing committed there is nothing to revert to, so discarding the draft closes the
        // editor instead.
        if (_pclEdit?.Committed is not null) RevertPlantClipToCommitted(); else ClosePlantClip();
    }

    private void ReloadPlantClipFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_pclEdit is not { } edit || _pclPanel is not { } panel)
        {
            return;
        }
        // Cancels any debounced rebuild before the values are reset. A late rebuild would
        // otherwise build the draft being abandoned.
        _pclDelay?.Cancel();
        edit.Invalidate();
        SetPlantClipValues(instance.Parameters);
        _pclUpdating = true;
        try
        {
            // What the committed instance settled for an input its draft answer did not admit: the
            // same adoption a host migration applies, since re-opening must show what actually holds.
            foreach (var role in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(role);
                panel.DiscardDraft(role);
            }
        }
        finally
        {
            _pclUpdating = false;
        }
        (var ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _pclResult = instance;
        _pclResultVersion = instance.ResultVersion;
        _pclItemIds = instance.Outputs.ToDictionary(item => item.Role, item => item.ItemId, StringComparer.Ordinal);
        if (!_pclItemIds.ContainsKey(_pclFocusRole))
        {
            // The focus role falls back to "closure" when that output exists, and to "body"
            // otherwise.
            _pclFocusRole = _pclItemIds.ContainsKey("closure") ? "closure" : "body";
            OnPropertyChanged(nameof(PlantClipFocusRole));
        }
        _pclCandidate = null; _pclTicket = null; _pclBlocked = null;
        _pclFailure = null;
        _pclDiagnostic = null;
        _pclAwait = null;
        // Taken after SetPlantClipValues, so the next step is compared with the committed input
        // rather than the abandoned draft.
        _pclPriorInput = PlantClipValues();
        NormalizePlantClipView(instance);
        FillPlantClipStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdatePlantClipEligibility();
        RefreshPlantClipPanel();
        RefreshViewportDimensions();
    }

    private string? PlantClipReadinessReason(Guid instanceId)
    {
        if (_pclEdit?.InstanceId != instanceId || _pclEdit.CanOutput)
        {
            return null;
        }

        return CadTexts.Format("Template.Host.NotReadyReason", _pclName);
    }

    private async Task<bool> ConfirmPlantClipDraftBeforeHistoryAsync(bool undo)
    {
        // Only an applied edit that cannot output and has a committed result needs a decision
        // before undo or redo. Every other state proceeds at once.
        if (_pclEdit is not { IsApplied: true, CanOutput: false } edit
            || edit.Committed is not { } committed || _pclPanel is null)
        {
            return true;
        }

        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.PlantClip",
            _pclName, committed.ResultVersion, undo);
        // The edit is checked again after the dialog because it may have been replaced while the
        // question was open. A replaced edit must not be reverted.
        if ((choice != "discard-undo" && choice != "discard-redo") || edit != _pclEdit)
        {
            return false;
        }
        RevertPlantClipToCommitted();
        return true;
    }

    private async Task DuplicatePlantClipAsync()
    {
        if (_pclEdit is not { CanOutput: true, Committed: { } instance })
        {
            return;
        }

        try
        {
            var copy = await _session.CopyPartSetAsync(
                instance.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.PlantClip"]));
            // The copy becomes the active edit. A failure after the copy exists still reaches the
            // catch below.
            await EditPlantClipAsync(copy, _pclFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "PlantClip.Host.Copied",
                copy.SuiteName));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            _pclPanel?.SetFailureStatus(exception);
        }
    }

    private async Task FinishPlantClipAsync()
    {
        var edit = _pclEdit;
        var vm = _pclPanel;
        if (edit is null || vm is null)
        {
            return;
        }

        // A delayed rebuild owns the same TemplateEditSession. Wait only until no rebuild is pending;
        // a replacement that resolves an input error may make its own exit assessment current.

        while (_pclStepQueue is { IsCompleted: false } rebuild &&
            ReferenceEquals(edit, _pclEdit) && ReferenceEquals(vm, _pclPanel))
        {
            await rebuild;
        }
        if (!ReferenceEquals(edit, _pclEdit) || !ReferenceEquals(vm, _pclPanel))
        {
            return;
        }

        // Every stored non-empty draft owns a visible message, not merely drafts that happen to
        // refuse to number. The composite remains apply-disabled until the user corrects or discards
        // each affected input.
        if (edit.DraftErrors.Count != 0)
        {
            PlantClipLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // Each finish call takes a number. After the awaited rebuild, only the most recent call
        // with an unchanged revision may go on to apply.
        var request = ++_pclFinishRequest;
        var revision = edit.Revision;
        // Error location is requested only around the rebuild and is cancelled in finally, so a
        // thrown rebuild cannot leave the panel jumping to errors.
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await RebuildPlantClipAsync();
            }
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        if (request != _pclFinishRequest || !ReferenceEquals(edit, _pclEdit) || edit.Revision != revision)
        {
            return;
        }

        if (!edit.CanUseCurrentResult)
        {
            return;
        }

        // A result awaiting migration must be confirmed before finishing. A refusal, a replaced
        // edit or a result that lost its output ends here without closing.
        if (edit.IsApplied && _pclAwait is { Last: var awaited, Params: var awaitedValues }
            && ReferenceEquals(edit.Candidate, awaited))
        {
            if (!await ConfirmPlantClipMigrationAsync("edit", awaitedValues)
                || !ReferenceEquals(edit, _pclEdit)
                || !edit.CanOutput)
            {
                return;
            }
        }
        if (!edit.IsApplied)
        {
            ApplyPlantClip();
        }
        if (edit.CanOutput)
        {
            // A re-identity keeps the placement pose, but every consumer of the previous instance still
            // looks it up by id: the announcement must say the job restarts rather than that the members
            // "did not move", which is true and wrong in the same breath.
            var members = _pclMembersNote;
            // Read before ClosePlantClip, which may clear the edit state that these values come
            // from.
            var committed = edit.Committed;
            var retiredPending = committed is not null
                && PlantClipNeedsMigration(PlantClipIdentityOf(committed));
            ClosePlantClip();
            if (retiredPending)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "PlantClip.Identity.UnchangedPending"));
            }
            else if (members is not null)
            {
                // Raw: the accessor already translates now, and a delayed composition must not
                // rebuild the string in whatever the interface says by then.
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(members()));
            }
        }
    }

    private void PlantClipLocate(string field)
    {
        // A mesh error still anchors on its parameter row, and the advice above it names the where.
        field = PlantClipTemplateDefinition.BaseOf(field);
        if (_pclPanel is not { } panel || !panel.Fields.ContainsKey(field))
        {
            return;
        }
        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshPlantClipPanel();
    }

    private void CorrectPlantClip(string? action)
    {
        if (action is null || _pclPanel is not { } panel || _pclEdit is not { } edit)
        {
            return;
        }
        try
        {
            // The values before the correction are kept so the step can be judged against them and
            // only rewritten keys resolve their drafts.
            var clickBefore = PlantClipValues();
            var corrected = PlantClipCorrect(clickBefore, action);
            // Only a draft the correction actually rewrote has been conformed: a remedy that left a
            // number alone must keep its Enter prompt, or pressing Revert on a valid setting would
            // silently discard whatever the user was about to answer.
            var rewrote = corrected.Keys
                .Where(key => !Equals(clickBefore.GetValueOrDefault(key), corrected[key]))
                .ToArray();
            _pclUpdating = true;
            try
            {
                // Draft errors are stored under base roles, so rewritten keys are reduced to their
                // base and deduplicated before matching.
                foreach (var role in rewrote.Select(PlantClipTemplateDefinition.BaseOf).Distinct().Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(role!);
                    panel.DiscardDraft(role!);
                }
            }
            finally
            {
                _pclUpdating = false;
            }
            SetPlantClipValues(corrected);
            PlantClipStepChanged("correction", clickBefore);
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException
            or InvalidOperationException or ArgumentException)
        {
            panel.SetFailureStatus(exception);
        }
    }

    /// <summary>What a remedy would change, resolvable without the panel: the inspector names each
    /// setting it would touch before the forced value is typed in.</summary>
    internal static Dictionary<string, TemplateParameterValue> PlantClipCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // The payload is encoded invariant; localized field labels are never parsed back.
        foreach (var change in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Split with a count of 2, so everything after the first '=' stays part of the value.
            var parts = change.Split('=', 2);
            if (parts.Length != 2 || !corrected.TryGetValue(parts[0], out var old))
            {
                throw new FormatException("修正动作格式无效。");
            }
            corrected[parts[0]] = old switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Setting an optional parameter also switches on its companion boolean. Otherwise the
            // corrected value would be present but not in effect.
            if (PlantClipTemplateDefinition.IsOptional(parts[0]))
            {
                corrected[PlantClipTemplateDefinition.SetId(parts[0])] = (TemplateParameterValue)new TemplateBooleanValue(true);
            }
        }
        return corrected;
    }
}
