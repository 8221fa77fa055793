/*
 * Drives the door sign template editor: it picks the main and subtitle fonts, debounces rebuilds,
 * shapes text outlines and loads pattern regions, prepares a candidate document, and commits,
 * duplicates, finishes or closes the edit. Shared fields carry the state between steps:
 * `_doorEdit` and `_doorPanel` hold the open session and its settings panel, `_doorCandidate`,
 * `_doorTicket` and `_doorResult` hold the latest build, and `_doorSavedOutlines` and
 * `_doorSavedPatterns` keep the last committed art as a fallback. `_doorUpdating` stops the
 * panel's font events from echoing back while fields are written from code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// `_doorUpdating` is true only while RefreshDoorSignFontFields writes the font fields, so the
    /// selection handlers ignore those writes. `_doorCommitting` is true only inside
    /// CommitDoorSign's try block.
    /// </summary>
    private bool _doorUpdating, _doorCommitting;
    /// <summary>
    /// CloseDoorSign clears this flag and increments the serial below.
    /// </summary>
    private bool _doorConfirming;
    private long _doorConfirmSerial;
    /// <summary>
    /// Set in CommitDoorSign's finally block to the session document as it stands after the commit,
    /// whether the commit succeeded or threw.
    /// </summary>
    private CadDocument? _doorObservedDocument;

    /// <summary>
    /// If editing ends with no draft errors but the last build is Invalid or Stale, a rebuild
    /// starts (not awaited) before the edit is ended.
    /// </summary>
    private void DoorSignEditEnded(object? sender, EventArgs args)
    {
        var edit = _doorEdit; if (edit == null) return;
        if (edit.DraftErrors.Count == 0 && (edit.State == TemplateEditState.Invalid || edit.State == TemplateEditState.Stale))
            _ = RebuildDoorSignAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Returns early during programmatic refreshes or when no settings panel is open. Otherwise it
    /// stores and remembers the face, keeps the subtitle face compatible, refreshes the fields and
    /// reports a fontMain change.
    /// </summary>
    private void DoorSignMainFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        if (_doorUpdating || TemplateSettings is not { } vm) return; _doorMainFace = face; RememberTemplateFont(face);
        // The subtitle face is replaced only on a family change. Picking another face of the same
        // family keeps the current subtitle face. Picking a face from a different family swaps in
        // that family's default subtitle face.
        if (_doorSubFace?.Family != face.Family) _doorSubFace = DefaultSubFace(vm.Fields["fontMain"].FontCatalog, face);
        RefreshDoorSignFontFields(vm);
        DoorSignFieldChanged(this, "fontMain");
    }

    private void DoorSignSubFaceSelected(object? sender, DesktopTemplateFontFace face)
    {
        if (_doorUpdating) return; _doorSubFace = face;
        DoorSignFieldChanged(this, "fontSub");
    }

    /// <summary>
    /// For an existing instance, the fonts come from its stored outlines: the first non-subtitle
    /// outline gives the main font and the first subtitle outline gives the subtitle font. A new
    /// instance instead chooses a font that suits its own text.
    /// </summary>
    private async Task<(DesktopTemplateFontFace? Main, DesktopTemplateFontFace? Sub)> ResolveDoorSignFontsAsync(
        CadPartSetTemplateInstance? existing, IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        var catalog = await _nameplateFonts.GetCatalogAsync(token);
        if (existing != null)
        {
            var mainOutline = existing.TextOutlines.Where(p => !CadPartSetTemplateInstance.IsSubtitle(p.Key)).Select(p => p.Value).FirstOrDefault();
            var subOutline = existing.TextOutlines.Where(p => CadPartSetTemplateInstance.IsSubtitle(p.Key)).Select(p => p.Value).FirstOrDefault();
            var main = mainOutline == null ? null : await _nameplateFonts.FindAsync(mainOutline.Font, token);
            var sub = subOutline == null ? null : await _nameplateFonts.FindAsync(subOutline.Font, token);
            // When the instance has no outlines at all, both fonts are chosen as for a new sign,
            // using the fixed sample string.
            if (mainOutline == null && subOutline == null)
            {
                main = await ChooseTemplateFontAsync("302 书房", token);
                sub = DefaultSubFace(catalog, main);
            }
            // A default subtitle face is derived only when the instance never had a subtitle
            // outline. If a subtitle outline exists but its font cannot be found, sub stays null.
            if (main != null && sub == null && subOutline == null) sub = DefaultSubFace(catalog, main);
            return (main, sub);
        }
        // The sample joins front title, front subtitle, back title and back subtitle in that
        // order. For example, "A", "B", "C" and "" give "ABC". An all-empty result falls back to
        // the fixed sample string.
        var sample = string.Concat(new[] { "front", "back" }.SelectMany(f => new[]
        { DoorSignParameterResolver.T(values, f + "Title"), DoorSignParameterResolver.T(values, f + "Subtitle") }));
        var selected = await ChooseTemplateFontAsync(sample.Length == 0 ? "302 书房" : sample, token);
        return (selected, DefaultSubFace(catalog, selected));
    }

    /// <summary>
    /// Writes the panel's font fields from `_doorMainFace` and `_doorSubFace` under the
    /// `_doorUpdating` guard. After the guard it updates the summary, resources and preview.
    /// </summary>
    private void RefreshDoorSignFontFields(TemplateSettingsViewModel vm)
    {
        var mainField = vm.Fields["fontMain"]; var subField = vm.Fields["fontSub"];
        _doorUpdating = true;
        try
        {
            mainField.SelectedFont = _doorMainFace;
            // Subtitle choices are limited to catalog faces of the main face's family, or none
            // when no main face is set.
            subField.FaceOptions = _doorMainFace == null ? [] : [.. mainField.FontCatalog.Where(f => f.Family == _doorMainFace.Family)];
            // If the stored subtitle face is not among those options, the selection becomes null.
            subField.SelectedFace = subField.FaceOptions.FirstOrDefault(f => f == _doorSubFace);
        }
        finally { _doorUpdating = false; }
        mainField.SetFontSummary(_doorMainFace is { } selected ? DesktopDisplayMessage.Raw(selected.DisplayName) : DesktopDisplayMessage.Resource("Template.Host.FontMissingSummary"));
        mainField.RefreshResources();
        // The preview renders the front title in the main face.
        RefreshFontPreviewAsync(mainField, _doorMainFace, DoorSignParameterResolver.T(DoorSignValues(), "frontTitle"));
    }

    /// <summary>
    /// Debounce: each call cancels the previous pending build and starts a new 400 ms wait. Only
    /// the last call in a burst reaches RebuildDoorSignAsync. Status and panel are refreshed right
    /// away.
    /// </summary>
    private void ScheduleDoorSignBuild()
    {
        _doorDelay?.Cancel(); _doorDelay?.Dispose(); _doorDelay = new();
        TemplateSettings?.RefreshResolution();
        TemplateSettings?.SetStatusResource(TemplateSettings.Resolution.IsValid ? "Template.Host.Waiting.DoorSign" : "Template.Host.ConflictKept.DoorSign");
        UpdateDoorSignEligibility(); RefreshDoorSignPanel(); _ = DelayedDoorSignBuildAsync(_doorDelay.Token);
    }

    private async Task DelayedDoorSignBuildAsync(CancellationToken token)
    {
        // The exception is swallowed only when this token was cancelled, meaning a newer schedule
        // or a close superseded it. Other cancellations propagate.
        try { await Task.Delay(400, token); await RebuildDoorSignAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// With a selected face, the outline is shaped and cached by (face, text). Without one, the
    /// outline saved at the last commit is reused, but only if both its text and its font key still
    /// match.
    /// </summary>
    private async Task<TemplateTextOutline> DoorOutlineAsync(string slot, string text, bool subtitle, string fontKey, CancellationToken token)
    {
        var face = subtitle ? _doorSubFace : _doorMainFace;
        if (face != null)
        {
            // Only successful shapes are cached, so a failed text is shaped again on the next
            // build.
            if (_doorOutlineCache.TryGetValue((face, text), out var cached)) return cached;
            try
            {
                var outline = await _nameplateFonts.ShapeAsync(face, text, token);
                _doorOutlineCache[(face, text)] = outline;
                return outline;
            }
            catch (TemplateFontException exception) when (!token.IsCancellationRequested)
            {
                // Text problems are reported on the text slot itself. Font problems are reported
                // on fontSub or fontMain, with the cover-font correction offered when the failure
                // is coverable.
                throw new TemplateHostFailureException(exception.IsTextProblem ? slot : subtitle ? "fontSub" : "fontMain", exception,
                    !exception.IsTextProblem && IsCoverableFontFailure(exception) ? FontCoverCorrection : null);
            }
        }
        // For example, if the title changed after the font went missing, the saved outline's text
        // differs and the build fails on the font field.
        return _doorSavedOutlines.TryGetValue(slot, out var saved) && saved.Text == text && saved.Font.Key == fontKey ? saved
            : throw new TemplateHostFailureException(subtitle ? "fontSub" : "fontMain", "Template.Host.FontMissingError");
    }

    /// <summary>
    /// Builds the art for one parameter set: one outline per required text slot, shaped one after
    /// another, and one region per required pattern slot. The first failure aborts the whole load.
    /// </summary>
    private async Task<(Dictionary<string, TemplateTextOutline> Texts, Dictionary<string, TemplateVectorRegion> Patterns)>
        LoadDoorSignArtAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        foreach (var slot in DoorSignParameterResolver.RequiredTextSlots(values))
        {
            var subtitle = CadPartSetTemplateInstance.IsSubtitle(slot);
            // The font key passed along is the fontSub or fontMain parameter value, which
            // DoorOutlineAsync compares with the saved outline's key.
            texts[slot] = await DoorOutlineAsync(slot, DoorSignParameterResolver.T(values, slot), subtitle,
                DoorSignParameterResolver.T(values, subtitle ? "fontSub" : "fontMain"), token);
        }
        var patterns = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach (var (slot, assetId) in DoorSignParameterResolver.RequiredPatterns(values))
            if (DoorSignTemplateDefinition.ImportPatternIds.Contains(assetId))
            {
                var source = DoorSignParameterResolver.ImportedSource(values, assetId) ??
                    throw new TemplateHostFailureException(slot, "Template.Host.ImportedPatternEmpty");
                patterns[slot] = DoorSignPatternRegion.Build(source, assetId);
            }
            else patterns[slot] = NameplatePatternLibrary.IsAvailable(assetId) ? NameplatePatternLibrary.Load(assetId)
                : _doorSavedPatterns.TryGetValue(slot, out var saved) && saved.AssetId == assetId ? saved
                : throw new TemplateHostFailureException(slot, "Template.Host.PatternMissing");
        return (texts, patterns);
    }

    /// <summary>
    /// Prepares a candidate against the current session document and retries when that document is
    /// replaced during preparation. Attempts 0 to 2 retry on a change. Attempt 3 returns whatever
    /// it got, even if the source is already stale.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareDoorSignCandidateAsync(
        CadPartSetTemplateInstance result,
        CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token);
                // A stale result is accepted only at attempt 3.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, candidate);
            }
            catch (InvalidOperationException)
                when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Rebuilds the candidate for the existing result against the current document without building
    /// again.
    /// </summary>
    private async Task ReanchorDoorSignPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_doorResult is not { } result || _doorCandidate == null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, candidate) = await PrepareDoorSignCandidateAsync(result, CancellationToken.None);
            // The new candidate is used only if nothing moved during the await: the same edit, not
            // yet applied, the same source document and the same result.
            if (edit != _doorEdit || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _doorResult)) return;
            _doorCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // Failures are shown only if the edit that started the re-anchor is still open.
            if (edit == _doorEdit)
                _doorPanel?.SetFailureStatus(exception, true);
        }
    }

    private static void ClearDoorSignGeometryErrors(TemplateSettingsViewModel vm)
    {
        vm.ClearGenerationIssues();
    }

    /// <summary>
    /// Does nothing unless a candidate, a ticket and an edit all exist. After committing, it marks
    /// the panel applied, ends the edit and selects the first output's item.
    /// </summary>
    private void ApplyDoorSign()
    {
        if (_doorCandidate == null || _doorTicket == null || _doorEdit == null) return;
        var result = _doorEdit.RequireCurrentResult(false);
        CommitDoorSign(result, _doorCandidate, _doorTicket);
        TemplateSettings!.IsApplied = true; _doorEdit.EndEdit();
        SelectDesignItems(new[] { result.Outputs[0].ItemId });
        UpdateDoorSignEligibility(); RefreshDoorSignPanel(); RefreshViewportDimensions();
    }

    /// <summary>
    /// Commits the candidate document. The callback lets the session re-check that the edit can
    /// still use its current result.
    /// </summary>
    private void CommitDoorSign(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket)
    {
        _doorCommitting = true;
        try
        {
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _doorEdit?.CanUseCurrentResult == true);
            _doorEdit!.ConfirmCommitted(result);
            _doorResultVersion = result.ResultVersion;
            // These committed outlines and patterns become the fallbacks that DoorOutlineAsync and
            // LoadDoorSignArtAsync use when a font or library pattern is unavailable.
            _doorSavedOutlines = result.TextOutlines;
            _doorSavedPatterns = result.Patterns;
        }
        finally { _doorObservedDocument = _session.Document; _doorCommitting = false; }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Runs only when the edit can output and has a committed instance. The copy receives the next
    /// free name based on the default door sign name, then opens for editing.
    /// </summary>
    private async Task DuplicateDoorSignAsync()
    {
        if (_doorEdit is not { CanOutput: true, Committed: { } source }) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(source.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.DoorSign"]), default);
            await EditDoorSignAsync(copy); SetCadDisplayStatus(DesktopDisplayMessage.Resource("DoorSign.Host.Copied", copy.SuiteName));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        { if (TemplateSettings != null) TemplateSettings.SetFailureStatus(exception); }
    }

    /// <summary>
    /// Stops at the first draft error and moves the panel to it. A pending pattern draft must be
    /// discarded explicitly, and the edit must still be current once the dialog closes.
    /// </summary>
    private async Task FinishDoorSignAsync()
    {
        if (_doorEdit is not { } edit || _doorPanel is not { } vm) return;
        if (edit.DraftErrors.Count > 0) { vm.LocateError(edit.DraftErrors.Keys.First()); return; }
        if (HasPendingPatternDraft)
        {
            var discard = "discard";
            var action = await DeskPlateDialog.AskAsync(
                CadTexts["Template.PatternDraft.Title"],
                CadTexts["Template.PatternDraft.FinishBody"],
                "continue", CadTexts["Template.PatternDraft.Continue"],
                [(discard, CadTexts["Template.PatternDraft.DiscardFinish"], "danger")]);
            if (action != discard || edit != _doorEdit) return;
            ClosePatternEditor(_doorImportEditor);
            RefreshPatternEditorBlock();
        }
        // CloseDoorSign also increments `_doorFinishRequest`, so closing or finishing again during
        // the rebuild invalidates this request.
        var request = ++_doorFinishRequest; var revision = edit.Revision;
        vm.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) await RebuildDoorSignAsync(); }
        finally { vm.CancelErrorLocation(); }
        // Any newer finish, replaced edit or new revision since the rebuild started abandons this
        // finish.
        if (request != _doorFinishRequest || edit != _doorEdit || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        // Applying happens before closing, and closing happens only once the edit can output.
        if (!edit.IsApplied) ApplyDoorSign();
        if (edit.CanOutput) CloseDoorSign();
    }

    /// <summary>
    /// Searches for a face that covers all four title and subtitle texts together, starting from
    /// the current main face.
    /// </summary>
    private async Task CoverDoorSignFontAsync(TemplateSettingsViewModel vm)
    {
        var values = DoorSignValues();
        var worstCase = string.Concat(new[] { "front", "back" }.SelectMany(f => new[]
        { DoorSignParameterResolver.T(values, f + "Title"), DoorSignParameterResolver.T(values, f + "Subtitle") }));
        var face = await FindCoveringFontAsync(worstCase, _doorMainFace);
        // The result is dropped if a different settings panel opened during the search.
        if (vm != TemplateSettings) return;
        if (face == null) { vm.SetStatusResource("Template.Font.NoCoveringFont"); return; }
        vm.Fields["fontMain"].SelectedFont = face;
    }

    /// <summary>
    /// The font-cover action runs asynchronously. Any other action rewrites the parameter values
    /// through the resolver and reports the change as the correction field.
    /// </summary>
    private void CorrectDoorSign(string action)
    {
        if (action == null || TemplateSettings == null) return;
        if (action == FontCoverCorrection) { _ = CoverDoorSignFontAsync(TemplateSettings); return; }
        try { var values = DoorSignParameterResolver.Correct(DoorSignValues(), action); SetDoorSignValues(values); DoorSignFieldChanged(this, "correction"); }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException) { TemplateSettings.SetFailureStatus(ex); }
    }

    /// <summary>
    /// Tears the editor down. It invalidates pending finishes, delayed builds and confirmations
    /// first, then disposes the edit. Event handlers are detached before the panel is disposed.
    /// </summary>
    private void CloseDoorSign()
    {
        if (_doorEdit is { } edit) _session.ForgetAutomaticTemplateName(edit.InstanceId); _doorFinishRequest++;
        _doorDelay?.Cancel(); _doorDelay?.Dispose(); _doorDelay = null; _doorConfirmSerial++; _doorConfirming = false;
        // Any confirmation dialog still open is cancelled.
        if (_doorConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel(); _doorConfirmTask = null;
        _doorEdit?.Dispose(); _doorEdit = null; ResetPatternEditorState(_doorImportEditor);
        if (_doorPanel is { } panel)
        {
            panel.FieldChanged -= DoorSignFieldChanged; panel.DraftChanged -= DoorSignDraftChanged; panel.EditEnded -= DoorSignEditEnded;
            panel.Fields["fontMain"].FontSelected -= DoorSignMainFontSelected; panel.Fields["fontSub"].FaceSelected -= DoorSignSubFaceSelected;
            panel.Dispose(); }
        // TemplateSettings is cleared only if it still points at this panel.
        if (ReferenceEquals(TemplateSettings, _doorPanel)) TemplateSettings = null;
        _doorPanel = null; _doorCandidate = null; _doorTicket = null; _doorResult = null; _session.TemplateOutputEligibility = null; _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsDoorSignOpen)); OnPropertyChanged(nameof(CanUseDocumentOutput)); OnPropertyChanged(nameof(CanUseManufacturingOutput)); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
    }

    /// <summary>
    /// If the edit cannot output, the output epoch is renewed. An open output preview is marked
    /// stale, with confirmation disabled, unless the selected items pass
    /// EnsureSelectedTemplateDraftAllowed. A null edit skips this block.
    /// </summary>
    private void UpdateDoorSignEligibility()
    {
        // EnsureSelectedTemplateDraftAllowed throwing InvalidOperationException leaves `requested`
        // true, which marks the preview stale.
        if (_doorEdit?.CanOutput == false) { _nameplateOutputEpoch.Cancel(); _nameplateOutputEpoch.Dispose(); _nameplateOutputEpoch = new(); if (IsCadOutputPreviewOpen) { var requested = true; if (_cadOutputItemIds is { Length: > 0 }) { try { EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds!.ToHashSet()); requested = false; } catch (InvalidOperationException) { } } if (requested) { MarkCadOutputStale(); CanConfirmCadOutputPreview = false; } } }
        if (_doorPanel is { } panel && _doorEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult; panel.CanDuplicate = edit.CanOutput;
            var finishWillUseCurrentResult = panel.CanFinishAfterBuild(edit);
            // Finish is enabled when the current result can be applied now or when a build started
            // by finishing would produce one.
            panel.CanFinish = panel.CanApply || finishWillUseCurrentResult;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput)); OnPropertyChanged(nameof(CanSaveProject)); OnPropertyChanged(nameof(CanUseManufacturingOutput)); OnPropertyChanged(nameof(CanApplyTemplatePreview)); OnPropertyChanged(nameof(HasPendingTemplateChanges)); OnPropertyChanged(nameof(IsDoorSignOpen));
    }
}
