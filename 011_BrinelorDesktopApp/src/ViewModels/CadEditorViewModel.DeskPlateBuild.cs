/*
 * Runs the desk plate template editing session in the CAD editor. It resolves fonts, debounces
 * rebuilds and loads text outlines and patterns for a candidate document, then commits,
 * duplicates, finishes or closes the edit. A field edit calls ScheduleDeskPlateBuild, which waits
 * 400 ms before RebuildDeskPlateAsync. Shaping results are cached by face and text. The outlines
 * and patterns saved by CommitDeskPlate serve as fallbacks when a face or asset can no longer be
 * loaded. After each await, the code compares references to _deskEdit, _deskResult or the session
 * document and drops the work if any has changed. CloseDeskPlate unhooks the panel and clears all
 * session state.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using System.IO;
using System.Security.Cryptography;
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{
    private long _deskConfirmSerial;
    /// <summary>
    /// Pending confirmation dialog task. CloseDeskPlate cancels the dialog only while this task is
    /// still running, then clears the field.
    /// </summary>
    private Task<string>? _deskConfirmTask;
    /// <summary>
    /// Session document as it stood after the last commit. It is set in CommitDeskPlate's finally
    /// block, so it is updated even when the commit throws.
    /// </summary>
    private CadDocument? _deskObservedDocument;
    /// <summary>
    /// Last candidate tree note text. UpdateDeskPlateEligibility refreshes the object tree only
    /// when this value differs.
    /// </summary>
    private string? _deskCandidateTreeNote;
    #region Plate session

    /// <summary>
    /// For an existing instance, takes the font of the first title outline and the first subtitle
    /// outline and looks each up by its font. For a new instance, picks a face that fits all
    /// required slot texts joined together, or the sample "Alex" when that text is empty, and
    /// derives the subtitle face from it.
    /// </summary>
    private async Task<(DesktopTemplateFontFace? Main, DesktopTemplateFontFace? Sub)> ResolveDeskPlateFontsAsync(
        CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token)
    {
        // Loaded up front because DefaultSubFace needs the catalog in both branches.
        var catalog = await _nameplateFonts.GetCatalogAsync(token);
        if (existing != null)
        {
            var mainOutline = existing.TextOutlines.Where(p => !CadPartSetTemplateInstance.IsSubtitle(p.Key)).Select(p => p.Value).FirstOrDefault();
            var subOutline = existing.TextOutlines.Where(p => CadPartSetTemplateInstance.IsSubtitle(p.Key)).Select(p => p.Value).FirstOrDefault();
            var main = mainOutline == null ? null : await _nameplateFonts.FindAsync(mainOutline.Font, token);
            var sub = subOutline == null ? null : await _nameplateFonts.FindAsync(subOutline.Font, token);
            // An instance with no outlines at all is treated like a new one, using the sample
            // text.
            if (mainOutline == null && subOutline == null)
            {
                main = await ChooseTemplateFontAsync("Alex", token);
                sub = DefaultSubFace(catalog, main);
            }
            // The default subtitle face is filled in only when a main face exists and the instance
            // had no subtitle outline. If a subtitle outline existed but its font is no longer
            // found, sub stays null.
            sub ??= main == null || subOutline != null ? null : DefaultSubFace(catalog, main);
            return (main, sub);
        }
        var lines = string.Concat(DeskPlateParameterResolver.RequiredTextSlots(values).Select(slot => DeskPlateParameterResolver.T(values, slot)));
        var face = await ChooseTemplateFontAsync(lines.Length == 0 ? "Alex" : lines, token);
        return (face, DefaultSubFace(catalog, face));
    }

    private void RefreshDeskPlateFontFields(TemplateSettingsViewModel vm)
    {
        var main = vm.Fields["fontMain"];
        var sub = vm.Fields["fontSub"];
        // The flag is true only while the fields are assigned programmatically, and the finally
        // block resets it even if an assignment throws.
        _deskUpdating = true;
        try
        {
            main.SelectedFont = _deskMainFace;
            // Subtitle choices are limited to faces of the main face's family. With no main face
            // the list is empty, so the subtitle selection below becomes null.
            sub.FaceOptions = _deskMainFace == null ? [] : main.FontCatalog.Where(f => f.Family == _deskMainFace.Family).ToArray();
            sub.SelectedFace = sub.FaceOptions.FirstOrDefault(f => f == _deskSubFace);
        }
        finally { _deskUpdating = false; }
        main.SetFontSummary(_deskMainFace is { } chosen
            ? DesktopDisplayMessage.Raw(chosen.DisplayName)
            : DesktopDisplayMessage.Resource("Template.Host.FontMissingSummary"));
        main.RefreshResources();
        var candidateValues = DeskPlateValues();
        // Preview text is the first non-subtitle required slot whose text is not blank. It is an
        // empty string when there is none.
        var preview = DeskPlateParameterResolver.RequiredTextSlots(candidateValues)
            .Where(slot => !CadPartSetTemplateInstance.IsSubtitle(slot))
            .Select(slot => DeskPlateParameterResolver.T(candidateValues, slot))
            .FirstOrDefault(t => t.Trim().Length > 0) ?? "";
        RefreshFontPreviewAsync(main, _deskMainFace, preview);
    }

    private void ScheduleDeskPlateBuild()
    {
        // Each call cancels and disposes the previous delay, so only the last of several quick
        // edits within 400 ms reaches the rebuild.
        _deskDelay?.Cancel();
        _deskDelay?.Dispose();
        _deskDelay = new CancellationTokenSource();
        TemplateSettings?.RefreshResolution();
        // The status reads "waiting" when the resolved parameters are valid. Otherwise it says the
        // previous suite is kept because of a conflict.
        TemplateSettings?.SetStatusResource(TemplateSettings.Resolution.IsValid ? "Template.Host.WaitingSuite" : "Template.Host.ConflictKeptSuite");
        UpdateDeskPlateEligibility();
        RefreshDeskPlatePanel();
        _ = DelayedDeskPlateBuildAsync(_deskDelay.Token);
    }

    private async Task DelayedDeskPlateBuildAsync(CancellationToken token)
    {
        // Cancellation is swallowed only when this call's own token was cancelled, that is, when a
        // newer schedule or a close replaced it.
        try { await Task.Delay(400, token); await RebuildDeskPlateAsync(); } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// With a face selected, returns a cached outline or shapes the text. Without a face, reuses
    /// the outline saved at the last commit, but only if both its text and font key still match.
    /// Otherwise it reports a missing font on the matching font field.
    /// </summary>
    private async Task<TemplateTextOutline> DeskOutlineAsync(string slot, string text, bool subtitle, string fontKey, CancellationToken token)
    {
        var face = subtitle ? _deskSubFace : _deskMainFace;
        if (face != null)
        {
            if (_deskOutlineCache.TryGetValue((face, text), out var cached))
                return cached; // unchanged text — no re-shaping
            TemplateTextOutline outline;
            try
            {
                outline = await _nameplateFonts.ShapeAsync(face, text, token);
            }
            catch (TemplateFontException error) when (!token.IsCancellationRequested)
            {
                // A text problem is attached to the text slot. A font problem is attached to
                // fontSub or fontMain and offers the font cover correction when the failure is
                // coverable.
                throw new TemplateHostFailureException(
                    error.IsTextProblem ? slot : (subtitle ? "fontSub" : "fontMain"), error,
                    !error.IsTextProblem && IsCoverableFontFailure(error) ? FontCoverCorrection : null);
            }
            // Cached only after shaping succeeds. The key has no slot, so equal text in two slots
            // with the same face shares one outline.
            _deskOutlineCache[(face, text)] = outline;
            return outline;
        }
        if (_deskSavedOutlines.TryGetValue(slot, out var frozen) && frozen.Text == text && frozen.Font.Key == fontKey)
            return frozen;
        throw new TemplateHostFailureException(subtitle ? "fontSub" : "fontMain", "Template.Host.FontMissingError");
    }

    private async Task<(Dictionary<string, TemplateTextOutline> Texts, Dictionary<string, TemplateVectorRegion> Patterns)> LoadDeskPlateArtAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // Slots are shaped one at a time, and the first failure aborts the whole load.
        foreach (var slot in DeskPlateParameterResolver.RequiredTextSlots(values))
        {
            var subtitle = CadPartSetTemplateInstance.IsSubtitle(slot);
            texts[slot] = await DeskOutlineAsync(slot, DeskPlateParameterResolver.T(values, slot), subtitle,
                DeskPlateParameterResolver.T(values, subtitle ? "fontSub" : "fontMain"), token);
        }
        var patterns = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach (var (slot, assetId) in DeskPlateParameterResolver.RequiredPatterns(values))
        {
            TemplateVectorRegion loaded;
            // Patterns are looked up in this order: imported pattern, built-in library, then the
            // pattern saved at the last commit with the same asset id. The icon slot "qrIcon"
            // reports its error on the "qrIconPattern" field.
            if (DoorSignTemplateDefinition.ImportPatternIds.Contains(assetId))
                loaded = DeskImportedRegion(assetId) ?? throw new TemplateHostFailureException(slot, "Template.Host.ImportedPatternMissing");
            else if (NameplatePatternLibrary.IsAvailable(assetId))
                loaded = NameplatePatternLibrary.Load(assetId);
            else if (_deskSavedPatterns.TryGetValue(slot, out var frozenPattern) && frozenPattern.AssetId == assetId)
                loaded = frozenPattern;
            else
                throw new TemplateHostFailureException(slot == "qrIcon" ? "qrIconPattern" : slot, "Template.Host.PatternMissing");
            patterns[slot] = loaded;
        }
        return (texts, patterns);
    }

    private async Task<(CadDocument View, CadDocument Model)> PrepareDeskPlateCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Captures the session document before preparing. If the document changed during the
        // await, it retries. Attempts 0 to 2 may retry, and attempt 3 returns even if the document
        // changed again. The returned View is the document the candidate was prepared against, so
        // callers can check it is still current.
        for (var attempt = 0;; attempt++)
        {
            var active = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, false);
                if (!ReferenceEquals(active, _session.Document) && attempt < 3) continue;
                return (active, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(active, _session.Document) && attempt < 3 && !token.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Re-prepares the existing result against the current session document without reloading fonts
    /// or patterns, then shows it as the preview.
    /// </summary>
    private async Task ReanchorDeskPlatePreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _deskResult;
        if (result == null || _deskCandidate == null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, model) = await PrepareDeskPlateCandidateAsync(result, CancellationToken.None);
            // The new candidate is dropped if the edit was replaced or applied, the document
            // changed again, or a newer result arrived during the await.
            if (!ReferenceEquals(edit, _deskEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _deskResult)) return;
            _deskCandidate = model;
            _session.ShowPartSetPreview(result, model);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            // Failures are reported only while this edit is still the open one.
            if (ReferenceEquals(edit, _deskEdit)) _deskPanel?.SetFailureStatus(error, true);
        }
    }

    private static void ClearDeskPlateGeometryErrors(TemplateSettingsViewModel vm) => vm.ClearGenerationIssues();

    private void ApplyDeskPlate()
    {
        // Does nothing until a build has produced a candidate, a ticket and an edit.
        if (_deskCandidate == null || _deskTicket == null || _deskEdit == null) return;
        var result = _deskEdit.RequireCurrentResult(false);
        CommitDeskPlate(result, _deskCandidate, _deskTicket);
        TemplateSettings!.IsApplied = true;
        _deskEdit.EndEdit();
        // Selects only the first output item. If there are no outputs, nothing is selected.
        SelectDesignItems(result.Outputs.Select(o => o.ItemId).Take(1));
        UpdateDeskPlateEligibility(); RefreshDeskPlatePanel();
    }

    private void CommitDeskPlate(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket)
    {
        _deskCommitting = true;
        try
        {
            // The callback lets the commit check, when it runs, that the edit can still use its
            // current result.
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _deskEdit?.CanUseCurrentResult == true);
            _deskEdit!.ConfirmCommitted(result); _deskResultVersion = result.ResultVersion; _deskLastQr = result.QrCodes;
            // These become the fallbacks DeskOutlineAsync and LoadDeskPlateArtAsync use when a
            // face or pattern is unavailable later.
            _deskSavedOutlines = result.TextOutlines; _deskSavedPatterns = result.Patterns;
            MarkCouponsForRefresh();
        }
        finally { _deskObservedDocument = _session.Document; _deskCommitting = false; }
    }

    private async Task DuplicateDeskPlateAsync()
    {
        // Requires an edit that can output and already has a committed instance. A "use" value of
        // "qr" selects the QR stand default name.
        if (_deskEdit is not { CanOutput: true, Committed: { } source }) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(source.InstanceId,
                _session.NextPartSetName(CadTexts[DeskPlateParameterResolver.E(source.Parameters, "use") == "qr" ? "Template.DefaultName.QrStand" : "Template.DefaultName.DeskPlate"]));
            await EditDeskPlateAsync(copy, focusRole: _deskFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.CopiedInstance", copy.SuiteName), false);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { TemplateSettings?.SetFailureStatus(error, false); }
    }

    private async Task FinishDeskPlateAsync()
    {
        if (_deskEdit is not { } edit || _deskPanel is not { } vm) return;
        // Draft errors stop the finish and move focus to the first error.
        if (edit.DraftErrors.Count > 0) { vm.LocateError(edit.DraftErrors.Keys.First()); return; }
        if (HasPendingPatternDraft)
        {
            // After the dialog, the edit must still be the open one, since it may have been closed
            // while the user answered.
            if (!await AskDiscardPatternDraftAsync("Template.PatternDraft.FinishBody", "Template.PatternDraft.DiscardFinish") || !ReferenceEquals(edit, _deskEdit)) return;
            ClosePatternEditor(_doorImportEditor);
            RefreshPatternEditorBlock();
        }
        // CloseDeskPlate and later finish calls increment this counter. A close or a second finish
        // during the rebuild therefore makes the check below give up.
        var request = ++_deskFinishRequest; var revision = edit.Revision;
        vm.RequestErrorLocation();
        // Rebuilds only when the current result is unusable. The error-location request is
        // cancelled even if the rebuild throws.
        try { if (!edit.CanUseCurrentResult) await RebuildDeskPlateAsync(); } finally { vm.CancelErrorLocation(); }
        if (request != _deskFinishRequest || !ReferenceEquals(edit, _deskEdit) || edit.Revision != revision || !edit.CanUseCurrentResult) return;
        // Applies first if needed, and closes only once the edit can output.
        if (!edit.IsApplied) ApplyDeskPlate(); if (edit.CanOutput) CloseDeskPlate();
    }

    private void DiscardDeskPlateDraft() { CloseDeskPlate(); }

    private async Task CoverDeskPlateFontAsync(TemplateSettingsViewModel vm)
    {
        var values = DeskPlateValues();
        var text = string.Concat(DeskPlateParameterResolver.RequiredTextSlots(values).Select(slot => DeskPlateParameterResolver.T(values, slot)));
        var face = await FindCoveringFontAsync(text, _deskMainFace);
        if (!ReferenceEquals(vm, TemplateSettings)) return;
        // If the panel was replaced during the search, the result is discarded. With no covering
        // font, only a status is shown.
        if (face == null) { vm.SetStatusResource("Template.Font.NoCoveringFont"); return; }
        vm.Fields["fontMain"].SelectedFont = face;
    }

    private void CorrectDeskPlate(string action)
    {
        if (action == null || TemplateSettings == null) return;
        // The font cover action runs asynchronously. Every other action rewrites the values and is
        // reported as a field change named "correction".
        if (action == FontCoverCorrection) { _ = CoverDeskPlateFontAsync(TemplateSettings); return; }
        try
        {
            var corrected = DeskPlateParameterResolver.Correct(DeskPlateValues(), action);
            SetDeskPlateValues(corrected);
            DeskPlateFieldChanged(this, "correction");
        }
        catch (Exception error) when (error is NotSupportedException or FormatException or InvalidOperationException)
        { TemplateSettings.SetFailureStatus(error, false); }
    }

    private void CloseDeskPlate()
    {
        var edit = _deskEdit;
        if (edit != null) _session.ForgetAutomaticTemplateName(edit.InstanceId);
        _deskFinishRequest++;
        ResetPatternEditorState(_doorImportEditor);
        _deskPatternSources = new Dictionary<string, string>(StringComparer.Ordinal);
        // Stops any pending debounced build and marks earlier confirmations as superseded before
        // the edit is disposed.
        _deskDelay?.Cancel(); _deskDelay?.Dispose(); _deskDelay = null; _deskConfirmSerial++;
        _deskConfirming = false;
        if (_deskConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _deskConfirmTask = null;
        _deskEdit?.Dispose(); _deskEdit = null;
        var vm = _deskPanel;
        if (vm != null)
        {
            // Handlers are detached before Dispose so the disposed panel cannot call back into
            // this view model.
            vm.FieldChanged -= DeskPlateFieldChanged;
            vm.DraftChanged -= DeskPlateDraftChanged;
            vm.EditEnded -= DeskPlateEditEnded;
            vm.GraphicSelected -= DeskPlateGraphicSelected;
            vm.Fields["fontMain"].FontSelected -= DeskPlateMainFontSelected;
            vm.Fields["fontSub"].FaceSelected -= DeskPlateSubFaceSelected;
            vm.Dispose();
        }
        // TemplateSettings is cleared only if it still points at this panel.
        if (TemplateSettings == _deskPanel) TemplateSettings = null;
        _deskPanel = null; _deskCandidate = null; _deskTicket = null; _deskResult = null; _deskCandidateTreeNote = null; _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsDeskPlateOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput)); OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
    }

    private void UpdateDeskPlateEligibility()
    {
        // Skipped when no edit is open. When the edit cannot output, it replaces the output token
        // source, cancelling earlier output work. An open output preview stays valid only if its
        // selected items pass the draft check. Otherwise it is marked stale and can no longer be
        // confirmed.
        if (_deskEdit is { CanOutput: false })
        {
            _nameplateOutputEpoch.Cancel(); _nameplateOutputEpoch.Dispose(); _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var invalidate = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try { EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet()); invalidate = false; } catch (InvalidOperationException) { }
                }
                if (invalidate) { MarkCadOutputStale(); CanConfirmCadOutputPreview = false; }
            }
        }
        if (_deskPanel is { } vm && _deskEdit is { } edit)
        {
            vm.CanApply = edit.CanUseCurrentResult; vm.CanDuplicate = edit.CanOutput;
            var canFinishAfterBuild = vm.CanFinishAfterBuild(edit);
            // Finishing is allowed when the current result can be applied now, or when the panel
            // judges a rebuild would make it applicable.
            vm.CanFinish = vm.CanApply || canFinishAfterBuild;
            vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput)); OnPropertyChanged(nameof(CanSaveProject)); OnPropertyChanged(nameof(CanUseManufacturingOutput)); OnPropertyChanged(nameof(CanApplyTemplatePreview)); OnPropertyChanged(nameof(HasPendingTemplateChanges)); OnPropertyChanged(nameof(IsDeskPlateOpen));
        var candidateNote = DeskPlateCandidateTreeNote()?.StatusText;
        // The tree is refreshed only when the note text changes, which avoids a refresh on every
        // eligibility update.
        if (candidateNote != _deskCandidateTreeNote) { _deskCandidateTreeNote = candidateNote; RefreshObjectTree(); }
        RefreshViewportDimensions();
    }

    #endregion
}
