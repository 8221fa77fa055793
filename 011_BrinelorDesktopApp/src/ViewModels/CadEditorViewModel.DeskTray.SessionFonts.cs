/*
 * Runs the desk tray template editor. It resolves and applies fonts for the floor and front text,
 * schedules a debounced rebuild and loads text outlines and patterns for that build. When a font
 * face or pattern asset is unavailable, it falls back to the artwork saved at the last commit. It
 * also prepares a preview against the session document, then applies, commits, reverts, finishes
 * or closes the edit. All methods share the `_tray*` fields for the open edit session, panel,
 * faces, pending font requests and caches. After each await they compare references against those
 * fields and drop results that belong to a replaced edit, panel, request or document.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Applies a looked-up font identity key to a font slot. The key is written only if, after the
    /// await, the same edit, panel, chosen face and request number are still current; a newer
    /// request for the slot or a closed tray silently drops this one.
    /// </summary>
    private async Task ApplyDeskTrayFontAsync(
        string slot,
        DesktopTemplateFontFace face,
        TemplateSettingsViewModel vm,
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        long request)
    {
        string? actual = await _nameplateFonts.IdentityKeyAsync(face);
        // Item1 of the pending entry is the request number. The face check picks the floor face
        // for "flFont" and the front face for any other slot.
        if (!ReferenceEquals(edit, _trayEdit) ||
            !ReferenceEquals(vm, _trayPanel) ||
            !(_trayFontRequests.TryGetValue(slot, out var active) && active.Item1 == request) ||
            !ReferenceEquals(face, slot == "flFont"
                ? _trayFloorFace
                : _trayFrontFace))
            return;
        // Removing the entry marks the request done, which shrinks the set that
        // FinishDeskTrayAsync waits on.
        _trayFontRequests.Remove(slot);
        // A null key leaves the value untouched, and an equal key skips the write. The
        // field-changed notification below still fires in both cases.
        if (actual is not null && actual != DeskTrayParameterResolver.T(DeskTrayValues(), slot))
            SetDeskTrayValues(new Dictionary<string, TemplateParameterValue>
            {
                [slot] = new TemplateTextValue(actual)
            });
        DeskTrayFieldChanged(this, slot);
    }

    /// <summary>
    /// Resolves the floor face first and the front face second, each from its own text and font
    /// slots.
    /// </summary>
    private async Task ResolveDeskTrayFontsAsync(
        CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        _trayFloorFace = await ResolveTrayFontAsync(
            existing,
            "flText",
            "flFont",
            values,
            token);
        _trayFrontFace = await ResolveTrayFontAsync(
            existing,
            "frText",
            "frFont",
            values,
            token);
    }

    /// <summary>
    /// Pushes each current face into its panel field, with `_trayUpdating` raised only around the
    /// assignment. If there is no face, the summary says the font is missing when the resolver
    /// reports the text needs one, and shows a dormant message otherwise.
    /// </summary>
    private void RefreshDeskTrayFontFields(TemplateSettingsViewModel vm)
    {
        Dictionary<string, TemplateParameterValue> values = DeskTrayValues();
        foreach ((string slot, DesktopTemplateFontFace? face, bool needed, string textSlot) in new[]
        {
            ("flFont", _trayFloorFace,
                DeskTrayParameterResolver.FloorNeedsFont(values),
                "flText"),
            ("frFont", _trayFrontFace,
                DeskTrayParameterResolver.FrontNeedsFont(values),
                "frText")
        })
        {
            TemplateSettingsFieldViewModel field = vm.Fields[slot];
            _trayUpdating = true;
            try { field.SelectedFont = face; }
            finally { _trayUpdating = false; }
            field.SetFontSummary(face is not null
                ? DesktopDisplayMessage.Raw(face.DisplayName)
                : DesktopDisplayMessage.Resource(needed
                    ? "DeskTray.Host.FontMissingSummary"
                    : "DeskTray.Host.FontMissingDormant"));
            field.RefreshResources();
            // Not awaited. The preview is rendered for the paired text slot's current value.
            RefreshFontPreviewAsync(field, face, DeskTrayParameterResolver.T(values, textSlot));
        }
    }
    /// <summary>
    /// Debounces rebuilds. Each call cancels and disposes the previous delay source, so only the
    /// last call in a burst reaches RebuildDeskTrayAsync. Status, eligibility and panel state still
    /// update immediately on every call.
    /// </summary>
    private void ScheduleDeskTrayBuild()
    {
        _trayDelay?.Cancel();
        _trayDelay?.Dispose();
        _trayDelay = new CancellationTokenSource();
        _trayPanel?.RefreshResolution();
        // Shows "waiting" when the panel's resolution is valid; otherwise it keeps the conflict
        // status.
        _trayPanel?.SetStatusResource(_trayPanel.Resolution.IsValid
            ? "Template.Host.Waiting.DeskTray"
            : "Template.Host.ConflictKept");
        UpdateDeskTrayEligibility(); RefreshDeskTrayPanel();
        DelayedDeskTrayBuildAsync(_trayDelay.Token);
    }

    /// <summary>
    /// Example: calls at 0 ms and 150 ms cancel the first delay, and the rebuild starts 400 ms
    /// after the second call. Cancellation is swallowed only when this token was cancelled; other
    /// cancellations propagate.
    /// </summary>
    private async Task DelayedDeskTrayBuildAsync(CancellationToken token)
    {
        try { await Task.Delay(400, token); await RebuildDeskTrayAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Produces the outline for one text slot. With a loaded face it shapes the text, using a cache
    /// keyed on (face, text). Without a face it reuses the committed outline, but only when both
    /// its text and its font key match the current values.
    /// </summary>
    private async Task<TemplateTextOutline> DeskTrayOutlineAsync(
        string textSlot,
        string fontSlot,
        string? text,
        string? fontKey,
        CancellationToken token)
    {
        DesktopTemplateFontFace? face = fontSlot == "flFont"
            ? _trayFloorFace
            : _trayFrontFace;
        if (face is not null)
        {
            // Only successful shapes are cached, so a failed text is reshaped on the next build.
            if (_trayOutlineCache.TryGetValue((face, text), out TemplateTextOutline? cached))
                return cached;
            try
            {
                TemplateTextOutline outline = await _nameplateFonts.ShapeAsync(
                    face,
                    text,
                    token);
                _trayOutlineCache[(face, text)] = outline;
                return outline;
            }
            catch (TemplateFontException exception) when (!token.IsCancellationRequested)
            {
                // Text problems are reported on the text slot and all other font errors on the
                // font slot. Only font-side failures that IsCoverableFontFailure accepts offer the
                // FontCoverCorrection action.
                string slot = exception.IsTextProblem ? textSlot : fontSlot;
                throw new TemplateHostFailureException(
                    slot,
                    exception,
                    exception is not null && !exception.IsTextProblem && IsCoverableFontFailure(exception)
                        ? FontCoverCorrection
                        : null);
            }
        }

        // Example: committed outline "Desk" with key K is reused only for text "Desk" and font K;
        // any change throws FontMissingError on the font slot.
        return _traySavedOutlines.TryGetValue(textSlot, out TemplateTextOutline? saved) &&
               saved.Text == text && saved.Font.Key == fontKey
            ? saved
            : throw new TemplateHostFailureException(
                fontSlot,
                "DeskTray.Host.FontMissingError");
    }

    /// <summary>
    /// Gathers every outline and pattern the resolver says the current values require, keyed
    /// ordinally by slot. Outlines are shaped one after another, and the first failure aborts the
    /// whole load.
    /// </summary>
    private async Task<(
        Dictionary<string, TemplateTextOutline> Texts,
        Dictionary<string, TemplateVectorRegion> Patterns)> LoadDeskTrayArtAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        foreach ((string textSlot, string fontSlot) in DeskTrayParameterResolver.RequiredTextSlots(values))
            texts[textSlot] = await DeskTrayOutlineAsync(
                textSlot,
                fontSlot,
                DeskTrayParameterResolver.T(values, textSlot),
                DeskTrayParameterResolver.T(values, fontSlot),
                token);

        var patterns = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach ((string slot, string assetId) in DeskTrayParameterResolver.RequiredPatterns(values))
        {
            // Prefers the pattern library. Otherwise it uses the committed pattern for that slot
            // only if its asset id matches, and throws PatternMissing on that slot if neither
            // applies.
            patterns[slot] = NameplatePatternLibrary.IsAvailable(assetId)
                ? NameplatePatternLibrary.Load(assetId)
                : _traySavedPatterns.TryGetValue(slot, out TemplateVectorRegion? saved) &&
                  saved.AssetId == assetId
                    ? saved
                    : throw new TemplateHostFailureException(
                        slot,
                        "Template.Host.PatternMissing");
        }
        return (texts, patterns);
    }


    /// <summary>
    /// Prepares a candidate while the session document may be replaced underneath. If the document
    /// changed during preparation, it tries again, up to four attempts (0–3). The fourth result is
    /// returned even if it is stale.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareDeskTrayCandidateAsync(
        CadPartSetTemplateInstance result,
        CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            CadDocument source = _session.Document;
            try
            {
                CadDocument candidate = await _session.PreparePartSetAsync(result, token);
                // Example: the document changes during attempt 0, so the loop runs attempt 1
                // against the new document; if that one finishes unchanged, it returns.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                    return (source, candidate);
            }
            catch (InvalidOperationException) when (
                !ReferenceEquals(source, _session.Document) && attempt < 3 &&
                !token.IsCancellationRequested)
            {
            }
        }
    }


    /// <summary>
    /// Rebuilds the preview candidate from the existing result against the current document. It
    /// does nothing without a result or candidate, or when the result is no longer usable.
    /// </summary>
    private async Task ReanchorDeskTrayPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        CadPartSetTemplateInstance? result = _trayResult;
        if (result is null || _trayCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            (CadDocument source, CadDocument candidate) =
                await PrepareDeskTrayCandidateAsync(result, CancellationToken.None);
            // Drops the candidate if, during preparation, the edit was replaced or applied, the
            // document moved again, or a new result arrived.
            if (!ReferenceEquals(edit, _trayEdit) || edit.IsApplied ||
                !ReferenceEquals(source, _session.Document) ||
                !ReferenceEquals(result, _trayResult))
                return;
            _trayCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException)
        {
            // Only the edit that started this call reports its failure.
            if (ReferenceEquals(edit, _trayEdit))
                _trayPanel?.SetFailureStatus(e, true);
        }
    }

    /// <summary>
    /// Needs a prepared candidate, build ticket and edit. It commits, ends the edit, and selects
    /// the first output item, so the result must have at least one output.
    /// </summary>
    private void ApplyDeskTray()
    {
        if (_trayCandidate is null || _trayTicket is null || _trayEdit is null)
            return;
        CadPartSetTemplateInstance result = _trayEdit.RequireCurrentResult(false);
        CommitDeskTray(result, _trayCandidate, _trayTicket);
        _trayPanel!.IsApplied = true;
        _trayEdit.EndEdit();
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateDeskTrayEligibility(); RefreshDeskTrayPanel(); RefreshViewportDimensions();
    }

    /// <summary>
    /// `_trayCommitting` brackets the session commit. The finally block records the observed
    /// document and clears the flag even if the commit throws; only a successful commit refreshes
    /// the item card.
    /// </summary>
    private void CommitDeskTray(
        CadPartSetTemplateInstance result,
        CadDocument document,
        TemplateBuildTicket ticket)
    {
        _trayCommitting = true;
        try
        {
            _session.CommitPartSet(
                result,
                document,
                ticket.EditIdentity,
                () => _trayEdit?.CanUseCurrentResult ?? false);
            _trayEdit!.ConfirmCommitted(result);
            _trayResultVersion = result.ResultVersion;
            // The committed outlines and patterns become the fallback used by DeskTrayOutlineAsync
            // and LoadDeskTrayArtAsync.
            _traySavedOutlines = result.TextOutlines;
            _traySavedPatterns = result.Patterns;
        }
        finally
        {
            _trayObservedDocument = _session.Document;
            _trayCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Does nothing without a committed instance or an open panel.
    /// </summary>
    public void RevertDeskTrayToCommitted()
    {
        if (_trayEdit is not { Committed: { } instance } || _trayPanel is null)
            return;
        ReloadDeskTrayFrom(instance, "Template.Host.DraftDiscarded");
    }

    /// <summary>
    /// Reverts to the committed instance when one exists; otherwise there is nothing to return to,
    /// so the tray closes.
    /// </summary>
    private void DiscardDeskTrayDraft()
    {
        if (_trayEdit is { Committed: not null })
            RevertDeskTrayToCommitted();
        else
            CloseDeskTray();
    }

    /// <summary>
    /// Restores the edit and panel to a committed instance. It cancels the pending delayed build,
    /// resets draft errors, re-accepts the instance as the built result and clears all transient
    /// build state.
    /// </summary>
    private void ReloadDeskTrayFrom(
        CadPartSetTemplateInstance instance,
        string statusResourceKey)
    {
        if (_trayEdit is not { } edit || _trayPanel is not { } vm)
            return;
        _trayDelay?.Cancel();
        edit.Invalidate();
        Dictionary<string, TemplateParameterValue> shown = DeskTrayValues();
        // Must run before the requests are cleared. A slot is refetched when its shown font
        // differs from the instance or a font lookup was still pending. Example: shown "A",
        // committed "B" refetches flFont.
        var refetch = new[]
        {
            "flFont",
            "frFont"
        }.Where(slot =>
                DeskTrayParameterResolver.T(shown, slot) !=
                    DeskTrayParameterResolver.T(instance.Parameters, slot) ||
                _trayFontRequests.ContainsKey(slot)).ToArray();
        // Clearing pending requests makes any in-flight ApplyDeskTrayFontAsync drop its result.
        _trayFontRequests.Clear();
        SetDeskTrayValues(instance.Parameters);
        if (_trayReferences.TryGetValue(instance.InstanceId, out string? destination))
            SetDeskTrayValues(new Dictionary<string, TemplateParameterValue>
            {
                ["refKind"] = new TemplateEnumValue(destination)
            });
        _trayUpdating = true;
        try
        {
            foreach (string textSlot in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(textSlot);
                vm.NotifyDraft(textSlot, false, null, null);
            }
        }
        finally { _trayUpdating = false; }
        // A ticket taken from the instance's own fingerprint lets TryAccept and ConfirmCommitted
        // bring the session back into step with the restored values.
        TemplateBuildTicket ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _trayResult = instance;
        _trayResultVersion = instance.ResultVersion;
        _traySavedOutlines = instance.TextOutlines;
        _traySavedPatterns = instance.Patterns;
        _trayItemId = instance.Outputs[0].ItemId;
        _trayCandidate = null;
        _trayTicket = null;
        _trayBlocked = null;
        _trayFailure = null;
        _trayBefore = DeskTrayValues();
        KeepDeskTrayRegion(_trayBefore);
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        vm.SetStatusResource(statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        // The refetched faces are cleared first, so the fields show missing summaries until
        // RestoreDeskTrayFontsAsync, which is not awaited, fills them in.
        if (refetch.Length > 0)
        {
            if (refetch.Contains("flFont"))
                _trayFloorFace = null;
            if (refetch.Contains("frFont"))
                _trayFrontFace = null;
            RefreshDeskTrayFontFields(vm);
            _ = RestoreDeskTrayFontsAsync(edit, instance, refetch);
        }
        UpdateDeskTrayEligibility(); RefreshDeskTrayPanel(); RefreshViewportDimensions();
    }

    /// <summary>
    /// Resolves committed fonts slot by slot without cancellation. After each await, the face is
    /// skipped if the edit was replaced, the panel closed, a new request for the slot started, or
    /// the shown font no longer matches the instance.
    /// </summary>
    private async Task RestoreDeskTrayFontsAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        CadPartSetTemplateInstance instance,
        IReadOnlyList<string> slots)
    {
        foreach (string slot in slots)
        {
            string textSlot = slot == "flFont"
                ? "flText"
                : "frText";
            DesktopTemplateFontFace? face = await ResolveTrayFontAsync(
                instance,
                textSlot,
                slot,
                instance.Parameters,
                CancellationToken.None);
            if (!ReferenceEquals(edit, _trayEdit) || _trayPanel is not { } vm ||
                _trayFontRequests.ContainsKey(slot) ||
                DeskTrayParameterResolver.T(DeskTrayValues(), slot) !=
                    DeskTrayParameterResolver.T(instance.Parameters, slot))
                continue;
            if (slot == "flFont")
                _trayFloorFace = face;
            else
                _trayFrontFace = face;
            RefreshDeskTrayFontFields(vm);
            UpdateDeskTrayEligibility();
        }
    }

    /// <summary>
    /// Returns null unless the open edit belongs to this instance and cannot yet output; in that
    /// case it returns the formatted not-ready reason.
    /// </summary>
    private string? DeskTrayReadinessReason(Guid instanceId)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _trayEdit;
        return edit is null || edit.InstanceId != instanceId || edit.CanOutput
            ? null
            : CadTexts.Format("Template.Host.NotReadyReason", _trayName);
    }


    /// <summary>
    /// Asks only when an applied edit with a committed instance cannot output. Every other state
    /// lets undo/redo proceed. Choosing discard reverts the draft and returns true, while any other
    /// answer, or a replaced edit, blocks the history step.
    /// </summary>
    private async Task<bool> ConfirmDeskTrayDraftBeforeHistoryAsync(bool undo)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _trayEdit;
        if (edit is not { IsApplied: true, CanOutput: false, Committed: { } instance } || _trayPanel is null)
            return true;
        string? action = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.DeskTray",
            _trayName,
            instance.ResultVersion,
            undo);
        if (action is not ("discard-undo" or "discard-redo") ||
            !ReferenceEquals(edit, _trayEdit))
            return false;

        RevertDeskTrayToCommitted();
        return true;
    }


    /// <summary>
    /// Only an outputable committed tray is copied. The copy gets the next free default name and is
    /// opened for editing.
    /// </summary>
    private async Task DuplicateDeskTrayAsync()
    {
        if (_trayEdit is not { CanOutput: true, Committed: { } instance })
            return;
        try
        {
            CadPartSetTemplateInstance copy = await _session.CopyPartSetAsync(
                instance.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.DeskTray"]));
            await EditDeskTrayAsync(copy);
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource("DeskTray.Host.Copied", copy.SuiteName));
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException)
        {
            _trayPanel?.SetFailureStatus(e);
        }
    }


    /// <summary>
    /// Waits for pending font lookups, then stops at the first draft error. Otherwise it rebuilds
    /// if needed, applies, and closes once output is possible.
    /// </summary>
    private async Task FinishDeskTrayAsync()
    {
        if (_trayEdit is not { } edit || _trayPanel is not { } vm)
            return;
        if (_trayFontRequests.Count > 0)
            await Task.WhenAll(_trayFontRequests.Values.Select(p => p.Item2));
        if (!ReferenceEquals(edit, _trayEdit) || !ReferenceEquals(vm, _trayPanel))
            return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.LocateError(edit.DraftErrors.Keys.First());
            return;
        }
        // The finish counter and revision detect a newer finish, a close (which bumps the counter)
        // or user edits made during the rebuild; any of these abandons this finish.
        long request = ++_trayFinishRequest, revision = edit.Revision;
        vm.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) await RebuildDeskTrayAsync(); }
        finally { vm.CancelErrorLocation(); }
        if (request != _trayFinishRequest || !ReferenceEquals(edit, _trayEdit) ||
            edit.Revision != revision)
            return;
        if (!edit.CanUseCurrentResult)
            return;
        if (!edit.IsApplied) ApplyDeskTray();
        if (edit.CanOutput) CloseDeskTray();
    }

    /// <summary>
    /// Front failures (frFont or frText) target frFont; any other failure, or none, targets flFont.
    /// It searches for a font that covers that slot's text, starting from the current face.
    /// </summary>
    private async Task CoverDeskTrayFontAsync(TemplateSettingsViewModel vm)
    {
        string slot = _trayFailure?.Field switch
        {
            "frFont" or "frText"
                => "frFont",
            _ => "flFont"
        };
        DesktopTemplateFontFace? face = await FindCoveringFontAsync(
            DeskTrayParameterResolver.T(
                DeskTrayValues(),
                slot == "flFont"
                    ? "flText"
                    : "frText"),
            slot == "flFont" ? _trayFloorFace : _trayFrontFace);
        // Drops the result if the panel was replaced during the search.
        if (!ReferenceEquals(vm, _trayPanel))
            return;
        if (face is null)
        {
            vm.SetStatusResource("Template.Font.NoCoveringFont");
            return;
        }
        vm.Fields[slot].SelectedFont = face;
    }

    /// <summary>
    /// Null actions and a closed panel are ignored. The font-cover action runs asynchronously and
    /// is not awaited; every other action goes through the resolver and is reported as a
    /// "correction" field change.
    /// </summary>
    private void CorrectDeskTray(string? action)
    {
        if (action is null || _trayPanel is null)
            return;
        if (action == FontCoverCorrection)
        {
            _ = CoverDeskTrayFontAsync(_trayPanel);
            return;
        }
        try
        {
            IReadOnlyDictionary<string, TemplateParameterValue> corrected =
                DeskTrayParameterResolver.Correct(DeskTrayValues(), action);
            SetDeskTrayValues(corrected);
            DeskTrayFieldChanged(this, "correction");
        }
        catch (Exception e) when (e is NotSupportedException or FormatException or InvalidOperationException)
        {
            _trayPanel.SetFailureStatus(e);
        }
    }


    /// <summary>
    /// Bumping the finish counter and clearing pending font requests makes in-flight finish and
    /// font tasks give up. Bumping the confirm serial and cancelling an unfinished dialog ends any
    /// pending confirmation.
    /// </summary>
    private void CloseDeskTray()
    {
        if (_trayEdit is { } activeEdit)
            _session.ForgetAutomaticTemplateName(activeEdit.InstanceId);
        _trayFinishRequest++; _trayFailure = null; _trayFontRequests.Clear();
        _trayDelay?.Cancel(); _trayDelay?.Dispose(); _trayDelay = null;
        _trayConfirmSerial++;
        _trayConfirming = false;
        if (_trayConfirmTask is not null && !_trayConfirmTask.IsCompleted)
            DeskPlateDialog.Cancel();
        _trayConfirmTask = null;
        _trayEdit?.Dispose(); _trayEdit = null;
        // Handlers are unhooked before disposal so the panel cannot call back into a closed tray.
        if (_trayPanel is { } vm)
        {
            vm.FieldChanged -= DeskTrayFieldChanged;
            vm.DraftChanged -= DeskTrayDraftChanged;
            vm.EditEnded -= DeskTrayEditEnded;
            vm.PropertyChanged -= DeskTrayPanelPropertyChanged;
            vm.Fields["flFont"].FontSelected -= DeskTrayFontSelected;
            vm.Fields["frFont"].FontSelected -= DeskTrayFontSelected;
            vm.Dispose();
        }
        // Clears TemplateSettings only when it still shows this tray's panel.
        if (ReferenceEquals(TemplateSettings, _trayPanel))
            TemplateSettings = null;
        _trayPanel = null; _trayCandidate = null; _trayTicket = null;
        _trayResult = null; _trayBefore = null; _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal(); OnPropertyChanged(nameof(IsDeskTrayOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
    }
}
