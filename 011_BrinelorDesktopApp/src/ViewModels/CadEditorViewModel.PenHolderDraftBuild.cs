/*
 * Drives the pen-holder template editor: it turns switch-report lines into localized sentences,
 * reacts to tab changes, draft edits, font picks and the end of an edit, and runs a debounced
 * rebuild. A rebuild shapes text outlines and loads vector patterns for the current values,
 * falling back to the art saved at the last commit when a font face or pattern asset is
 * unavailable. A candidate document is prepared from the session's document, prepared again if
 * that document changed meanwhile, shown as a preview, and then committed. Commit stores outlines,
 * patterns and the region/target context for later edits. State shared across handlers lives in
 * the _pen fields, and _penUpdating blocks feedback from field updates made in code.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Maps a switch line's Code to a localized message, reading its Args by position for each
    /// code; an unknown code is returned as raw text. For example "size-cross" takes the old group
    /// and value from a[0] and a[2], the new ones from a[3] and a[4], and both share the basis in
    /// a[1].
    /// </summary>
    private string PenHolderSwitchLineText(PenHolderSwitchLine line)
    {
        var sep = CadTexts["StorageLabel.Rules.NameSeparator"];
        // Group "dm" means diameter, "s" means flats, and any other group means width-depth; basis
        // "inner" picks the inner variant. Outer flats pack two numbers as "a|b", so "12|3" gives
        // "12" and "3", while "12" alone gives "12" and an empty second argument.
        string Size(string group, string basis, string value) => group switch
        {
            "dm" => CadTexts.Format(basis == "inner" ? "PenHolder.Host.Size.InnerDiameter" : "PenHolder.Host.Size.Diameter", value),
            "s" => basis == "inner"
                ? CadTexts.Format("PenHolder.Host.Size.InnerFlats", value)
                : CadTexts.Format("PenHolder.Host.Size.Flats", value.Split('|')[0], value.Split('|').ElementAtOrDefault(1) ?? ""),
            _ => CadTexts.Format(basis == "inner" ? "PenHolder.Host.Size.InnerWidthDepth" : "PenHolder.Host.Size.WidthDepth", value),
        };
        // Turns a pipe-joined list such as "a||b" into "a" sep "b"; empty entries are dropped, so
        // an empty input yields an empty string.
        string List(string joined) => string.Join(sep, joined.Split('|', StringSplitOptions.RemoveEmptyEntries));
        string Label(string summary)
        {
            // A label summary is "mode|text|pattern"; text and pattern are optional, and empty
            // pieces are left out of the joined result, so "x|Hi|" yields only the mode name and
            // the formatted text.
            var parts = summary.Split('|');
            // Split always returns at least one element, so parts[0] exists even for an empty
            // summary.
            var mode = PenHolderChoiceName("lab.S01-front.mode", parts[0]);
            var text = parts.Length > 1 && parts[1].Length > 0 ? CadTexts.Format("PenHolder.Panel.Label.Text", parts[1]) : "";
            var pattern = parts.Length > 2 && parts[2].Length > 0 ? TemplateGraphicText.PatternLabel(parts[2]) : "";
            return string.Join(" ", new[] { mode, text, pattern }.Where(s => s.Length > 0));
        }
        var a = line.Args;
        return line.Code switch
        {
            "struct" => CadTexts.Format("PenHolder.Host.Switch.Struct", PenHolderStructureName(a[0]), PenHolderStructureName(a[1])),
            "shape" => CadTexts.Format("PenHolder.Host.Switch.Shape", PenHolderShapeName(a[0]), PenHolderShapeName(a[1])),
            "size-same" => CadTexts.Format("PenHolder.Host.Switch.SizeSame", Size(a[0], a[1], a[2])),
            "size-cross" => CadTexts.Format("PenHolder.Host.Switch.SizeCross", Size(a[0], a[1], a[2]), Size(a[3], a[1], a[4])),
            "dormant-shape" => CadTexts.Format("PenHolder.Host.Switch.DormantShape", PenHolderShapeName(a[0]), a[1]),
            "dormant-regions" => a[2].Length > 0
                ? CadTexts.Format("PenHolder.Host.Switch.DormantRegionsLocked", PenHolderStructureName(a[0]), List(a[1]), List(a[2]))
                : CadTexts.Format("PenHolder.Host.Switch.DormantRegions", PenHolderStructureName(a[0]), List(a[1])),
            "adopt-shape" => CadTexts.Format("PenHolder.Host.Switch.AdoptShape", PenHolderShapeName(a[0]), a[1]),
            "adopt-regions" => CadTexts.Format("PenHolder.Host.Switch.AdoptRegions", PenHolderStructureName(a[0]), List(a[1])),
            "labels-dormant" => CadTexts.Format("PenHolder.Host.Switch.LabelsDormant", PenHolderTargetName(a[0]), Label(a[1])),
            "labels-restore" => CadTexts.Format("PenHolder.Host.Switch.LabelsRestore", PenHolderTargetName(a[0]), Label(a[1])),
            "look-kept" => CadTexts["PenHolder.Host.Switch.LookKept"],
            "label-retarget" => CadTexts.Format(a[2] == "pad" ? "PenHolder.Host.Switch.RetargetPad" : "PenHolder.Host.Switch.RetargetFace", Label(a[0])),
            "count" => CadTexts.Format("PenHolder.Host.Switch.Count", PenRowText(a[0]), List(a[1]), List(a[2])),
            "count-gone" => CadTexts.Format("PenHolder.Host.Switch.CountGone", a[0], a[1],
                (a[2].Length > 0 ? CadTexts.Format("PenHolder.Host.Switch.LockPart", a[2]) : "") +
                (a[3].Length > 0 ? CadTexts.Format("PenHolder.Host.Switch.LabelPart", Label(a[3])) : "")),
            "count-back" => CadTexts.Format("PenHolder.Host.Switch.CountBack", a[0], a[1],
                (a[2].Length > 0 ? CadTexts.Format("PenHolder.Host.Switch.LockPart", a[2]) : "") +
                (a[3].Length > 0 ? CadTexts.Format("PenHolder.Host.Switch.LabelPart", Label(a[3])) : "")),
            "count-rebalance" => CadTexts["PenHolder.Host.Switch.CountRebalance"],
            "row-same-equal" => CadTexts.Format("PenHolder.Host.Switch.RowSameEqual", PenRowText(a[0]), a[1]),
            "row-same-differ" => CadTexts.Format("PenHolder.Host.Switch.RowSameDiffer", PenRowText(a[0]), List(a[1])),
            "row-same-pick" => a[1].Length > 0
                ? CadTexts.Format("PenHolder.Host.Switch.RowSamePickSelected", a[0], a[1], List(a[2]))
                : CadTexts.Format("PenHolder.Host.Switch.RowSamePickMax", a[0], List(a[2])),
            "row-same-dormant" => CadTexts["PenHolder.Host.Switch.RowSameDormant"],
            "row-each-equal" => CadTexts.Format("PenHolder.Host.Switch.RowEachEqual", a[0]),
            "row-each-differ" => CadTexts.Format("PenHolder.Host.Switch.RowEachDiffer", PenRowText(a[0]), a[1]),
            "row-each-choice" => CadTexts.Format("PenHolder.Host.Switch.RowEachChoice", List(a[0]), a[1]),
            _ => line.Code,
        };
    }

    /// <summary>
    /// A tab id maps to the field group it edits: "cells" to region, "look" to label, and any other
    /// id to overall.
    /// </summary>
    private static string PenHolderTabGroup(string tab) => tab switch
    {
        "cells" => "region",
        "look" => "label",
        _ => "overall",
    };

    /// <summary>
    /// Arms are tested in order, so the listed "s4.nt…" ids land in structure even though the later
    /// "s4." prefix arm would make them region.
    /// </summary>
    private static string PenHolderFieldGroup(string field) => field switch
    {
        "td" or "tw" or "s4.ntOn" or "s4.ntW" or "s4.ntD" or "s4.ntOff" or "surf" or "ribW" or "ribE" or "ribP" or "rimK" or "rim" => "structure",
        _ when field.StartsWith("lab.", StringComparison.Ordinal) => "label",
        _ when field.StartsWith("s2.", StringComparison.Ordinal) || field.StartsWith("s3.", StringComparison.Ordinal) || field.StartsWith("s4.", StringComparison.Ordinal) => "region",
        _ => "overall",
    };

    private void PenHolderPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a SelectedTab change on the current panel with a selected tab counts; other
        // properties, stale panels and a null tab are ignored.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) ||
            sender != _penPanel ||
            _penPanel?.SelectedTab is not { } tab)
        {
            return;
        }

        // Records the group of the chosen tab before the viewport dimensions are refreshed.
        _penLastFieldGroup = PenHolderTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Draft is (slot, whether the text was accepted, raw text). It is ignored while fields are
    /// updated in code or when no edit is open.
    /// </summary>
    private void PenHolderDraftChanged(object? sender, (string Slot, bool Accepted, string Text) draft)
    {
        if (_penUpdating || _penEdit is not { } edit)
        {
            return;
        }

        if (draft.Accepted)
        {
            // A slot already queued only gets its queued text replaced, so only the latest text is
            // held for that slot.
            if (_penDeferredDrafts.ContainsKey(draft.Slot))
            {
                _penDeferredDrafts[draft.Slot] = draft.Text;
            }
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Slot) && PenHolderStepPending(edit, PenHolderValues()))
            {
                // The draft is queued instead of applied when the edit is applied, the slot has no
                // error and a step is still pending for the current values.
                _penDeferredDrafts[draft.Slot] = draft.Text;
                DeferPenHolderDraftAsync(edit, draft.Slot);
            }
            else
            {
                // Otherwise the draft goes straight into the edit, and any delayed build is
                // cancelled with the panel's building flag cleared.
                edit.ChangeDraft(draft.Slot, draft.Text);
                _penDelay?.Cancel();
                if (_penPanel is not null) _penPanel.IsBuilding = false;
            }
        }
        else if (!_penDeferredDrafts.Remove(draft.Slot))
        {
            {
                // A rejected draft for a queued slot only drops the queued text. Without a queue
                // entry, an erroring slot is resolved and the committed state is restored when the
                // model input is unchanged; if not, a rebuild is scheduled.
                if (edit.DraftErrors.ContainsKey(draft.Slot))
                {
                    edit.ResolveDraft(draft.Slot);
                    if (!RestoreCommittedIfUnchanged(edit, PenHolderModelInput(PenHolderValues(), edit.Committed?.Parameters), edit.Committed?.Parameters))
                    {
                        SchedulePenHolderBuild();
                    }
                }
            }
        }

        // Runs for every draft that got past the guard, including queued ones.
        UpdatePenHolderEligibility();
        RefreshPenHolderPanel();
    }

    /// <summary>
    /// When the edit ends with no draft errors and a Draft or Stale state, a rebuild starts at once
    /// without the 400 ms delay; EndEdit is called in every case that gets past the guard.
    /// </summary>
    private void PenHolderEditEnded(object? sender, EventArgs args)
    {
        if (_penEdit is not { } edit)
        {
            return;
        }

        if (edit.DraftErrors.Count == 0 &&
            (edit.State is TemplateEditState.Draft or TemplateEditState.Stale))
        {
            RebuildPenHolderAsync();
        }

        edit.EndEdit();
    }

    private void PenHolderFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        // Only picks made by the user on a field view model count, with both panel and edit open.
        if (_penUpdating || _penPanel is not { } vm || _penEdit is not { } edit || sender is not TemplateSettingsFieldViewModel label)
        {
            return;
        }

        var slot = label.Parameter.Id;
        // The face is stored before the field refresh so the font fields show the new choice.
        _penFaces[slot] = face;
        RememberTemplateFont(face);

        RefreshPenHolderFontFields(vm);
        edit.ChangeDraft(slot, null);
        UpdatePenHolderEligibility();
        // Each pick gets a unique request number. A placeholder entry is registered before the
        // apply starts, so the apply's own check can see the request.
        var request = ++_penFontRequestSeed;
        _penFontRequests[slot] = (request, Task.CompletedTask);
        var applying = ApplyPenHolderFontAsync(slot, face, vm, edit, request);
        // The running task is stored only if the entry still belongs to this request; an apply
        // that finished without awaiting has already removed its entry, and nothing is re-added.
        if (_penFontRequests.TryGetValue(slot, out var pending) && pending.Item1 == request)
        {
            _penFontRequests[slot] = (request, applying);
        }
    }

    // Only the newest request for a slot may store its result.
    private async Task ApplyPenHolderFontAsync(string slot, DesktopTemplateFontFace face, TemplateSettingsViewModel vm, TemplateEditSession<CadPartSetTemplateInstance> edit, long request)
    {
        // Everything may change during this await. A pick of request 5 whose key arrives after
        // request 6 was registered finds 6 in the entry and returns without storing.
        var copy = await _nameplateFonts.IdentityKeyAsync(face);
        if (edit != _penEdit || vm != _penPanel || !_penFontRequests.TryGetValue(slot, out var pending) || pending.Item1 != request || !ReferenceEquals(face, _penFaces.GetValueOrDefault(slot)))
        {
            return;
        }

        // The winning request removes its entry so later picks start from a clean slot.
        _penFontRequests.Remove(slot);
        if (copy is not null)
        {
            var recorded = PenHolderParameterResolver.T(PenHolderValues(), slot);
            // The value is written only when the identity key differs from the recorded one. A
            // null key writes nothing, but the field-changed notice below is raised either way.
            if (copy != recorded)
            {
                SetPenHolderValues(new Dictionary<string, TemplateParameterValue> { [slot] = new TemplateTextValue(copy) });
            }
        }

        PenHolderFieldChanged(this, slot);
    }

    /// <summary>
    /// Clears all faces, then resolves the font of each label target one after another, so a
    /// cancelled token stops midway with only earlier targets filled.
    /// </summary>
    private async Task ResolvePenHolderFontsAsync(CadPartSetTemplateInstance? existing, IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        _penFaces.Clear();
        foreach (var label in PenHolderTemplateDefinition.LabelTargets)
        {
            _penFaces[PenHolderTemplateDefinition.LabelId(label, "font")] = await ResolvePenHolderFontAsync(existing, values, label, token);
        }
    }

    private void RefreshPenHolderFontFields(TemplateSettingsViewModel vm)
    {
        var field = PenHolderValues();
        foreach (var target in PenHolderTemplateDefinition.LabelTargets)
        {
            var slot = PenHolderTemplateDefinition.LabelId(target, "font");
            var label = vm.Fields[slot];
            var face = _penFaces.GetValueOrDefault(slot);
            // The flag makes PenHolderFontSelected ignore the event raised by setting
            // SelectedFont, and finally resets it even if the setter throws.
            _penUpdating = true;
            try
            {
                label.SelectedFont = face;
            }
            finally
            {
                _penUpdating = false;
            }

            var needed = PenHolderParameterResolver.LabelNeedsFont(field, target);
            // Shows the face name. Without a face the summary says whether the missing font is
            // needed or the label is dormant.
            label.SetFontSummary(face is not null ? DesktopDisplayMessage.Raw(face.DisplayName) : DesktopDisplayMessage.Resource(needed ? "PenHolder.Host.FontMissingSummary" : "PenHolder.Host.FontMissingDormant"));
            label.RefreshResources();
            // Only the current target's label gets a preview of its text in its face.
            if (target == _penTarget)
            {
                RefreshFontPreviewAsync(label, face, PenHolderParameterResolver.T(field, PenHolderTemplateDefinition.LabelId(target, "text")));
            }
        }
    }

    /// <summary>
    /// Debounces rebuilds: the previous token is cancelled and disposed, and a new one starts a
    /// fresh delayed build. The status shows waiting while the resolution is valid, otherwise that
    /// the conflicting state is kept.
    /// </summary>
    private void SchedulePenHolderBuild()
    {
        _penDelay?.Cancel();
        _penDelay?.Dispose();
        _penDelay = new CancellationTokenSource();
        _penPanel?.RefreshResolution();
        if (_penPanel is { } waiting)
        {
            waiting.SetStatusResource(waiting.Resolution.IsValid ? "Template.Host.Waiting.PenHolder" : "Template.Host.ConflictKept");
        }
        UpdatePenHolderEligibility();
        RefreshPenHolderPanel();
        DelayedPenHolderBuildAsync(_penDelay.Token);
    }

    private async Task DelayedPenHolderBuildAsync(CancellationToken token)
    {
        try
        {
            // A new schedule within 400 ms cancels this one, so a burst of edits leads to one
            // rebuild. Only cancellation of this token is swallowed; other failures propagate.
            await Task.Delay(400, token);
            await RebuildPenHolderAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    // Shapes a slot's text with the font its sibling names. Without a face the stored outline is
    // reused, but only while it still carries the same text and font.
    private async Task<TemplateTextOutline> PenHolderOutlineAsync(string textSlot, string fontSlot, string text, string fontKey, CancellationToken token)
    {
        if (_penFaces.GetValueOrDefault(fontSlot) is { } face)
        {
            // Outlines are cached per face and text; failed shaping is never cached, so it is
            // tried again next time.
            if (_penOutlineCache.TryGetValue((face, text), out var cached))
            {
                return cached;
            }

            try
            {
                var outline = await _nameplateFonts.ShapeAsync(face, text, token);
                _penOutlineCache[(face, text)] = outline;
                return outline;
            }
            catch (TemplateFontException exception) when (!token.IsCancellationRequested)
            {
                // A text problem is blamed on the text slot, any other on the font slot. Only
                // coverable font failures carry the cover correction. Cancelled shaping skips this
                // and surfaces as cancellation.
                var slot = exception.IsTextProblem ? textSlot : fontSlot;
                throw new TemplateHostFailureException(slot, exception, exception is { IsTextProblem: false } coverable && IsCoverableFontFailure(coverable) ? FontCoverCorrection : null);
            }
        }

        // With no face, a saved outline is reused only if both text and font key match; changing
        // "A" to "B" falls through to the error on the font slot.
        if (_penSavedOutlines.TryGetValue(textSlot, out var saved) && saved.Text == text && saved.Font.Key == fontKey)
        {
            return saved;
        }

        throw new TemplateHostFailureException(fontSlot, "PenHolder.Host.FontMissingError");
    }

    private async Task<(Dictionary<string, TemplateTextOutline> Texts, Dictionary<string, TemplateVectorRegion> Patterns)> LoadPenHolderArtAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        // Outlines and patterns are loaded one slot at a time, and the first failure aborts the
        // whole load.
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        foreach (var (textSlot, fontSlot) in PenHolderParameterResolver.RequiredTextSlots(values))
        {
            texts[textSlot] = await PenHolderOutlineAsync(textSlot, fontSlot, PenHolderParameterResolver.T(values, textSlot), PenHolderParameterResolver.T(values, fontSlot), token);
        }

        var patterns = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach (var (patternSlot, assetId) in PenHolderParameterResolver.RequiredPatterns(values))
        {
            // The library asset is preferred; failing that, the committed pattern is reused only
            // for the same asset id, else the pattern slot gets a failure.
            patterns[patternSlot] = NameplatePatternLibrary.IsAvailable(assetId)
                ? NameplatePatternLibrary.Load(assetId)
                : _penSavedPatterns.TryGetValue(patternSlot, out var saved) && saved.AssetId == assetId
                    ? saved
                    : throw new TemplateHostFailureException(patternSlot, "Template.Host.PatternMissing");
        }

        return (texts, patterns);
    }

    private bool NeedsPenHolderPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // Prior values need committing only when the edit is applied, error-free and has a
        // committed result that differs from them, and they still resolve validly for the current
        // region and target; the costly resolve runs last.
        return edit.IsApplied
               && edit.DraftErrors.Count == 0
               && edit.Committed is { } committed
               && !PenHolderSameInput(prior, committed)
               && PenHolderParameterResolver.Resolve(prior, _penRegion, _penTarget).IsValid;
    }

    /// <summary>
    /// Equal counts plus every input key found with an equal value means both sides hold exactly
    /// the same keys and values.
    /// </summary>
    private static bool PenHolderSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed) =>
        PenHolderModelInput(values, committed.Parameters) is var input
        && input.Count == committed.Parameters.Count
        && input.All(p => committed.Parameters.TryGetValue(p.Key, out var other) && Equals(p.Value, other));

    private async Task<(CadDocument Source, CadDocument Candidate)> PreparePenHolderCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        // L1: a prepared candidate describes the source it was cloned from; if the document moved
        // on while it was shaped, preparing again is the only honest answer.
        for (var attempt = 0; ; attempt++)
        {
            // The source is captured before preparing so a document swap during the await can be
            // detected.
            var source = _session.Document!;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token);
                // Attempts run 0 to 3, so preparation happens at most four times. The last attempt
                // is returned even if the document moved, and with it the source it was cloned
                // from. An InvalidOperationException is retried only while attempts remain,
                // nothing is cancelled and the document changed; otherwise it propagates.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                {
                    return (source, candidate);
                }
            }
            catch (InvalidOperationException) when (attempt < 3 && !token.IsCancellationRequested && !ReferenceEquals(source, _session.Document))
            {
            }
        }
    }

    private async Task ReanchorPenHolderPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Re-anchoring needs a result, a candidate and an edit that may still use its current
        // result.
        if (_penResult is not { } result || _penCandidate is null || !edit.CanUseCurrentResult)
        {
            return;
        }

        try
        {
            var preview = await PreparePenHolderCandidateAsync(result, CancellationToken.None);
            // The fresh candidate replaces the preview only if, after the await, the edit is still
            // current and unapplied, the document is the source it came from, and the result is
            // unchanged.
            if (ReferenceEquals(edit, _penEdit) && !edit.IsApplied && ReferenceEquals(preview.Source, _session.Document) && ReferenceEquals(_penResult, result))
            {
                _penCandidate = preview.Candidate;
                _session.ShowPartSetPreview(result, preview.Candidate);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // A failure is shown as a status only while the same edit is still open.
            if (ReferenceEquals(edit, _penEdit) && _penPanel is { } vm)
            {
                vm.SetFailureStatus(exception, true);
            }
        }
    }

    private void ApplyPenHolder()
    {
        if (_penCandidate is not { } prepared || _penTicket is not { } ticket || _penEdit is not { } edit)
        {
            return;
        }

        // Commit comes before marking the panel applied and ending the edit. Outputs must have at
        // least one entry, because the first output's item is selected afterwards.
        var result = edit.RequireCurrentResult(false);
        CommitPenHolder(result, prepared, ticket);
        _penPanel!.IsApplied = true;
        edit.EndEdit();
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdatePenHolderEligibility();
        RefreshPenHolderPanel();
        RefreshViewportDimensions();
    }

    private void CommitPenHolder(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket)
    {
        // The committing flag is cleared in finally, even if the commit throws.
        _penCommitting = true;
        try
        {
            // The callback lets the commit check, while it runs, that the open edit can still use
            // its current result.
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _penEdit?.CanUseCurrentResult == true);
            _penEdit!.ConfirmCommitted(result);
            _penResultVersion = result.ResultVersion;
            // These become the fallbacks that PenHolderOutlineAsync and LoadPenHolderArtAsync use
            // when a face or pattern asset is unavailable.
            _penSavedOutlines = result.TextOutlines;
            _penSavedPatterns = result.Patterns;
            // The region and target in use are remembered per instance and result version.
            _penContexts[(result.InstanceId, result.ResultVersion)] = (_penRegion, _penTarget);
        }
        finally
        {
            // Runs even on failure, so the observed document always matches the session
            // afterwards.
            _penObservedDocument = _session.Document;
            _penCommitting = false;
        }
        // Reached only when the commit succeeded, since an exception skips it.
        RefreshDeskPlateItemCard();
    }
}
