/*
 * Runs the napkin ring panel's preset and graphic switches, its evidence record link, relink and
 * unlink actions, and its raw draft input. Both switches follow one path. They refuse while any
 * draft input is pending and pass the 2D gate. The resolver then builds a plan on a worker thread,
 * and a plan whose canonical form equals the current values stops with a "same" status. Otherwise
 * the user confirms through AskNapkinRingAsync, the values are checked again for staleness, and
 * the plan's draft is written and reported through NapkinRingStepChanged. Confirmation dialogs
 * carry a serial number, and only the latest one to finish clears the confirming state and may
 * schedule a build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

// Napkin Ring parameter panel: preset and graphic switches, evidence records and draft input.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Produces the status note for the last accepted change; each successful switch or evidence
    /// action replaces it before calling NapkinRingStepChanged, so the text is built when invoked
    /// rather than when set.
    /// </summary>
    private Func<string?>? _nkrNote;

    /// <summary>
    /// Shows a confirmation dialog and returns the value it reports, for example "confirm". It
    /// marks the panel as confirming, cancels _nkrDelay and stores the dialog task; the finally
    /// block ends the confirmation with this call's serial even if the dialog throws.
    /// </summary>
    internal async Task<string> AskNapkinRingAsync(string title, string body, string confirmKey,
        string confirmText, IEnumerable<(string Value, string Key, string Content)> options,
        IEnumerable<DeskPlateLine>? details = null, bool confirmEnabled = true, string? cancel = null)
    {
        // With overlapping dialogs, the first gets serial 1 and the second serial 2; when the
        // first ends, 1 no longer matches, so the state set for the second is left alone.
        var serial = _nkrConfirmSerial + 1;
        _nkrConfirmSerial = serial;
        _nkrConfirming = true;
        _nkrDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details,
            cancel, confirmEnabled, null);
        _nkrConfirmTask = task;
        try
        {
            return await task;
        }
        finally
        {
            EndNapkinRingConfirm(serial);
        }
    }

    /// <summary>
    /// Ignores any dialog but the latest. The edit counts as settled only with no draft errors, no
    /// deferred drafts, an idle queue and a Draft or Stale state.
    /// </summary>
    private void EndNapkinRingConfirm(long serial)
    {
        if (serial != _nkrConfirmSerial) return;
        _nkrConfirming = false;
        _nkrConfirmTask = null;
        if (_nkrEdit is not { } edit || _nkrPanel is not { } panel) return;
        var settled = edit.DraftErrors.Count == 0 && _nkrDeferredDrafts.Count == 0 && !NapkinRingQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (settled)
        {
            // An applied edit whose values still match the committed parameters is restored in
            // place, with no rebuild. An unapplied or changed edit schedules a build and returns
            // before RefreshNapkinRingPanel.
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, NapkinRingValues(), edit.Committed?.Parameters))
            {
                panel.IsBuilding = false;
                NkrStatus(panel, "Design.NapkinRing.Host.SameInput", edit.Committed.ResultVersion);
                UpdateNapkinRingEligibility();
            }
            else
            {
                ScheduleNapkinRingBuild();
                return;
            }
        }
        RefreshNapkinRingPanel();
    }

    /// <summary>
    /// Each await is followed by a check that the edit session and panel are still the same
    /// objects, because either can be replaced while the dialog or worker runs.
    /// </summary>
    public async Task ChangeNapkinRingPresetAsync(string presetId)
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm || !NapkinRingTemplateDefinition.PresetIds.Contains(presetId)) return;
        var pending = NapkinRingPendingInput(edit);
        // A pending draft input is located for the user instead of being overwritten by the
        // preset.
        if (pending is not null) { NapkinRingLocate(pending); return; }
        if (!await PassNapkinRing2DGateAsync(NkrT("Design.NapkinRing.Target.Preset"))
            || edit != _nkrEdit) return;
        var before = NapkinRingValues();
        // The current values and the preset's values both go through NapkinRingTextAsync before
        // the resolver runs.
        await NapkinRingTextAsync(before, CancellationToken.None);
        await NapkinRingTextAsync(
            NapkinRingTemplateDefinition.CreatePreset(presetId), CancellationToken.None);
        // The plan is resolved on a worker thread; the import, 2D and evaluation callbacks are
        // handed to the resolver.
        var plan = await Task.Run(() => NapkinRingParameterResolver.PresetSwitch(before, presetId,
            IsNapkinRingImportPending, NapkinRing2DIsOpen, NapkinRingSwitchEvaluate));
        if (edit != _nkrEdit || !ReferenceEquals(vm, _nkrPanel)) return;
        // A plan that would leave the values canonically unchanged shows a status and opens no
        // dialog.
        if (NapkinRingParameterResolver.Canonical(plan.Draft)
            == NapkinRingParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Preset.Same")); return;
        }
        // Each plan line gets an indexed key, so the third line is keyed
        // "Design.NapkinRing.Preset.Line.2".
        var result = await AskNapkinRingAsync(NapkinRingArgumentText(plan.Title),
            NkrF("Design.NapkinRing.Preset.Body", _nkrName), "confirm",
            NapkinRingArgumentText(plan.Confirm),
            [],
            plan.Lines.Select((line, i) => new DeskPlateLine(NkrT("Design.NapkinRing.Preset.Line"),
                NapkinRingArgumentText(line), "Design.NapkinRing.Preset.Line." + i))
                .ToArray());
        if (result != "confirm" || edit != _nkrEdit || !ReferenceEquals(vm, _nkrPanel)) return;
        // The plan was built from the values captured before the dialog; if they changed meanwhile
        // or a draft became pending, the plan is dropped as stale.
        if (NapkinRingPendingInput(edit) is not null
            || NapkinRingParameterResolver.Canonical(NapkinRingValues())
            != NapkinRingParameterResolver.Canonical(before))
        { vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Preset.Stale")); return; }
        // The plan's draft is applied only after the import state is invalidated, and the step is
        // reported against the pre-switch values.
        InvalidateNapkinRingImport();
        SetNapkinRingValues(plan.Draft);
        vm.RefreshResolution();
        _nkrNote = () => NkrF("Design.NapkinRing.Host.PresetChanged",
            NapkinRingPresetName(presetId));
        NapkinRingStepChanged("preset", before);
    }

    public async Task ChangeNapkinRingGraphicAsync(string graphicKey)
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm || NapkinRingTemplateDefinition.Graphic(graphicKey) is null) return;
        var pending = NapkinRingPendingInput(edit);
        if (pending is not null) { NapkinRingLocate(pending); return; }
        if (!await PassNapkinRing2DGateAsync(NkrT("Design.NapkinRing.Target.Graphic"))
            || edit != _nkrEdit) return;
        // The basis differs from before only in forcing the source to the library and turning the
        // graphic on; the resolver plans from the basis, while the staleness checks still compare
        // against before.
        var before = NapkinRingValues();
        // The graphic is picked from the library and shown, whatever the source was before.
        var basis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
        {
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true),
        };
        await NapkinRingTextAsync(before, CancellationToken.None);
        // Items in the "draw" namespace are collected so the adopter can carry them into the new
        // graphic; a missing item list counts as empty.
        var drawn = (NapkinRingParameterResolver.Items(before) ?? [])
            .Where(item => item.Namespace == "draw").ToList();
        var adopter = NapkinRingKeepDrawn(NapkinRingContent.Adopter(null), drawn);
        var plan = await Task.Run(() => NapkinRingParameterResolver.DimensionSwitch(basis, "i.lib", graphicKey,
            NapkinRingSwitchEvaluate, adopter));
        if (edit != _nkrEdit || !ReferenceEquals(vm, _nkrPanel)) return;
        if (NapkinRingParameterResolver.Canonical(plan.Draft)
            == NapkinRingParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Graphic.Same")); return;
        }
        var lines = plan.Lines.ToList();
        // Each extra line is inserted at index 0. When both source and visibility change, the
        // visibility line ends up first, then the source line, then the plan's own lines.
        if (NapkinRingParameterResolver.ArtSource(before) != "lib")
            lines.Insert(0, NapkinRingParameterResolver.DimensionSwitch(before, "i.src", "lib", null, null).Title);
        if (!NapkinRingParameterResolver.ArtOn(before))
            lines.Insert(0, NapkinRingParameterResolver.DimensionSwitch(before, "i.on", "true", null, null).Title);
        // The count of kept drawn items is appended, for example 2 gives one final line built from
        // that number.
        if (drawn.Count > 0)
            lines.Add(NkrF("Design.NapkinRing.Graphic.KeepDrawn", drawn.Count));
        var result = await AskNapkinRingAsync(NapkinRingArgumentText(plan.Title),
            NkrF("Design.NapkinRing.Graphic.Body", _nkrName), "confirm",
            NapkinRingArgumentText(plan.Confirm),
            [],
            lines.Select((line, i) => new DeskPlateLine(NkrT("Design.NapkinRing.Switch.Line"),
                NapkinRingArgumentText(line), "Design.NapkinRing.Graphic.Line." + i))
                .ToArray());
        if (result != "confirm" || edit != _nkrEdit || !ReferenceEquals(vm, _nkrPanel)) return;
        if (NapkinRingPendingInput(edit) is not null
            || NapkinRingParameterResolver.Canonical(NapkinRingValues())
            != NapkinRingParameterResolver.Canonical(before))
        { vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Preset.Stale")); return; }
        InvalidateNapkinRingImport();
        SetNapkinRingValues(plan.Draft);
        vm.RefreshResolution();
        _nkrNote = () => NkrF("Design.NapkinRing.Host.GraphicChanged",
            NapkinRingGraphicName(graphicKey));
        NapkinRingStepChanged("graphic", before);
    }

    // Keeps the operator's drawn items in front of whatever items the adopted graphic brings.
    private static NapkinRingGraphicAdopter NapkinRingKeepDrawn(NapkinRingGraphicAdopter adopter,
        IReadOnlyList<CookieCutterItem> drawn)
    {
        // Mutates and returns the dictionary the wrapped adopter produced. A null result, or an
        // empty drawn list, passes through untouched.
        return (values, key) =>
        {
            var adopted = adopter(values, key);
            if (adopted is null || drawn.Count == 0) return adopted;
            // Drawn items come first; 2 drawn plus 3 adopted items give a list of 5 with the drawn
            // pair leading.
            adopted["i.items"] = new TemplateTextValue(NapkinRingParameterResolver.FormatItems(
                drawn.Concat(NapkinRingParameterResolver.Items(adopted) ?? [])));
            return adopted;
        };
    }

    /// <summary>
    /// Only InvalidOperationException and ArgumentException become an empty evaluation; any other
    /// exception reaches the resolver's caller.
    /// </summary>
    private NapkinRingSwitchEvaluation NapkinRingSwitchEvaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            return NapkinRingEvaluator.SwitchEvaluation(NapkinRingInputsSync(values),
                NapkinRingCurrentDevice(), CancellationToken.None);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Not admissible is not an error: the plan is then built on an empty evaluation.
            return new NapkinRingSwitchEvaluation(null, [], null);
        }
    }

    /// <summary>
    /// Plans a single-key switch. The key must exist in prior, since prior[key] throws otherwise.
    /// </summary>
    private async Task<NapkinRingSwitchPlan> NapkinRingSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior, string key, string to)
    {
        await NapkinRingTextAsync(prior, CancellationToken.None);
        var draft = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // The new value takes the type of the old one. For a boolean, only "true" gives true, so
        // "yes" gives false; a text value keeps the string as text, and every other type becomes
        // an enum value.
        draft[key] = (TemplateParameterValue)(prior[key] is TemplateBooleanValue
            ? new TemplateBooleanValue(to == "true")
            : prior[key] is TemplateTextValue ? new TemplateTextValue(to) : new TemplateEnumValue(to));
        // The draft is resolved against prior only to feed NapkinRingTextAsync; the plan itself is
        // built from prior.
        var resolved = NapkinRingParameterResolver.Apply(prior, draft);
        await NapkinRingTextAsync(resolved, CancellationToken.None);
        return await Task.Run(() => NapkinRingParameterResolver.DimensionSwitch(prior, key, to,
            NapkinRingSwitchEvaluate));
    }

    /// <summary>
    /// Builds a one-line tag such as "inst=1a2b3c4d;body=5e6f7a8b;bodyfp=&lt;first 16 fingerprint
    /// chars&gt;;at=&lt;UTC seconds&gt;". A fingerprint shorter than 16 characters or an unknown
    /// body id leaves its field empty, and with no edit session the inst field is empty.
    /// </summary>
    private string NapkinRingLinkInfo()
    {
        var fingerprint = _nkrEdit?.Committed?.Output("body")?.GeometryFingerprint;
        var bodyFingerprint = fingerprint is not null && fingerprint.Length >= 16 ? fingerprint.Substring(0, 16) : "";
        var bodyId = _nkrItemIds.TryGetValue("body", out var id) ? id.ToString("N").Substring(0, 8) : "";
        return "inst=" + _nkrEdit?.InstanceId.ToString("N").Substring(0, 8)
            + ";body=" + bodyId
            + ";bodyfp=" + bodyFingerprint
            + ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns a key with a draft error first, else a deferred draft key; null means no input is
    /// pending.
    /// </summary>
    private string? NapkinRingPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => edit.DraftErrors.Keys.FirstOrDefault() ?? _nkrDeferredDrafts.Keys.FirstOrDefault();

    /// <summary>
    /// Returns the committed body fingerprint only when the committed identity needs migration;
    /// otherwise null.
    /// </summary>
    private string? NapkinRingOfficialGeometry()
    {
        var committed = _nkrEdit?.Committed;
        if (committed is null || !NapkinRingNeedsMigration(NapkinRingIdentityOf(committed))) return null;
        return committed.Output("body")?.GeometryFingerprint;
    }

    private NapkinRingEvaluation? NapkinRingCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Uses cached inputs and a cached evaluation only, so this can return null even for
        // admissible values.
        var inputs = NapkinRingInputsCached(values);
        if (inputs is null) return null;   // Not admissible: no model, nothing is judged.
        return NapkinRingEvaluator.TryCached(inputs, NapkinRingCurrentDevice());
    }

    private static string NapkinRingCheckSummary(NapkinRingEvaluation model)
        => model.Status.Line(NapkinRingParameterResolver.CheckSummaryLayers);

    /// <summary>
    /// Refuses while any draft error exists. A missing model, or a resolver that builds no record,
    /// shows the no-geometry status and changes nothing.
    /// </summary>
    public void LinkNapkinRingRecord(string kind)
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm
            || !NapkinRingTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Host.EvidenceDraft"));
            return;
        }
        var values = NapkinRingValues();
        var geometry = NapkinRingOfficialGeometry();
        var model = NapkinRingCurrentModel(values);
        if (model is null || NapkinRingParameterResolver.RecordLink(values, model.Facts, kind,
            NapkinRingLinkInfo(), null, geometry, NapkinRingCheckSummary(model)) is not { } draft)
        { vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Host.EvidenceNoGeometry")); return; }
        SetNapkinRingValues(draft);
        vm.RefreshResolution();
        _nkrNote = () => NkrT("Design.NapkinRing.Host.Linked");
        NapkinRingStepChanged("evidence", values);
    }

    /// <summary>
    /// Mirrors linking, but asks the resolver for a relink and reports a different status when none
    /// can be made.
    /// </summary>
    public void RelinkNapkinRingRecord(string kind)
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm
            || !NapkinRingTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Host.EvidenceDraft"));
            return;
        }
        var values = NapkinRingValues();
        var geometry = NapkinRingOfficialGeometry();
        var model = NapkinRingCurrentModel(values);
        if (model is null || NapkinRingParameterResolver.RecordRelink(values, model.Facts, kind,
            NapkinRingLinkInfo(), null, geometry, NapkinRingCheckSummary(model)) is not { } draft)
        { vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Host.EvidenceRelinkNone")); return; }
        SetNapkinRingValues(draft);
        vm.RefreshResolution();
        _nkrNote = () => NkrT("Design.NapkinRing.Host.Relinked");
        NapkinRingStepChanged("evidence", values);
    }

    /// <summary>
    /// Unlike linking, runs even with draft errors pending. The written values come from
    /// RecordUnlink(kind) alone, not from the current values.
    /// </summary>
    public void UnlinkNapkinRingRecord(string kind)
    {
        if (_nkrEdit is null || _nkrPanel is not { } vm || !NapkinRingTemplateDefinition.EvidenceKinds.Contains(kind))
            return;
        var values = NapkinRingValues();
        // Nothing linked, nothing to unlink.
        if (ChoiceText(values, kind + ".st") is "none" or "")
            return;
        SetNapkinRingValues(NapkinRingParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _nkrNote = () => NkrT("Design.NapkinRing.Host.Unlinked");
        NapkinRingStepChanged("evidence", values);
    }

    /// <summary>
    /// Ignored while values are being written programmatically.
    /// </summary>
    private void NapkinRingDraftChanged(object? sender, (string Key, bool IsDraft, string Text) draft)
    {
        if (_nkrUpdating || _nkrEdit is not { } edit) return;
        if (draft.IsDraft)
        {
            // A key already deferred only has its latest text updated.
            if (_nkrDeferredDrafts.ContainsKey(draft.Key))
            {
                _nkrDeferredDrafts[draft.Key] = draft.Text;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Key)
                && NapkinRingStepPending(edit, NapkinRingValues()))
            {
                _nkrDeferredDrafts[draft.Key] = draft.Text;
                DeferNapkinRingDraftAsync(edit, draft.Key);
            }
            else
            {
                // Otherwise the raw text goes to the session, any delayed build is cancelled and
                // the building flag is cleared while the last valid result is shown.
                edit.ChangeDraft(draft.Key, draft.Text);
                _nkrDelay?.Cancel();
                if (_nkrPanel is { } panel) panel.IsBuilding = false;
                ShowNapkinRingLastValidForRawInput(edit);
            }
        }
        else if (!_nkrDeferredDrafts.Remove(draft.Key) && edit.DraftErrors.ContainsKey(draft.Key))
        {
            edit.ResolveDraft(draft.Key);
            if (!RestoreCommittedIfUnchanged(edit, NapkinRingValues(), edit.Committed?.Parameters))
                ScheduleNapkinRingBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        // These refreshes run for every handled event, draft or final.
        UpdateNapkinRingEligibility();
        RefreshNapkinRingPanel();
        RefreshObjectTree();
    }
}
