/*
 * Runs the storage-box template editor inside the CAD editor view model. Field edits schedule a
 * debounced rebuild. The rebuild shapes text and loads patterns, falling back to the art saved at
 * the last commit. It then prepares a candidate document against the session's current document,
 * and apply commits that candidate. The methods share the edit session `_boxEdit`, the settings
 * panel `_boxPanel`, the candidate and ticket fields, and the saved outlines and patterns. A
 * commit or a reload refreshes that saved art, which later builds fall back on when a font or
 * pattern asset can't be loaded.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using SkiaSharp;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel {
    /// <summary>
    /// Id of the first output item of the instance last reloaded; output blocking and error
    /// location match items against it.
    /// </summary>
    private Guid _boxItemId;
    /// <summary>
    /// Prepared document waiting to be applied; apply does nothing while it is null, and reload and
    /// close clear it.
    /// </summary>
    private CadDocument? _boxCandidate;
    /// <summary>
    /// Build ticket whose EditIdentity is passed to the commit; apply also needs it to be non-null.
    /// </summary>
    private TemplateBuildTicket? _boxTicket;
    /// <summary>
    /// True only while CommitStorageBox runs; the finally block resets it even when the commit
    /// throws.
    /// </summary>
    private bool _boxCommitting;
    /// <summary>
    /// If this task is still running when the editor closes, the open desk-plate dialog is
    /// cancelled.
    /// </summary>
    private Task<string?>? _boxConfirmTask;
    /// <summary>
    /// Set in the commit's finally block, so it records the session document even after a failed
    /// commit.
    /// </summary>
    private CadDocument? _boxObservedDocument;

    /// <summary>
    /// Cancels and disposes the previous delay source so only the latest schedule leads to a
    /// rebuild. The status reads "waiting" when the resolved parameters are valid, otherwise
    /// "conflict kept".
    /// </summary>
    private void ScheduleStorageBoxBuild() {
        _boxDelay?.Cancel(); _boxDelay?.Dispose(); _boxDelay = new();
        _boxPanel?.RefreshResolution();
        _boxPanel?.SetStatusResource(_boxPanel.Resolution.IsValid ? "Template.Host.Waiting.StorageBox" : "Template.Host.ConflictKept");
        UpdateStorageBoxEligibility(); RefreshStorageBoxPanel();
        _ = DelayedStorageBoxBuildAsync(_boxDelay.Token);
    }
    /// <summary>
    /// A 400 ms debounce; a cancellation is swallowed only when this token caused it, so other
    /// failures still fault the discarded task.
    /// </summary>
    private async Task DelayedStorageBoxBuildAsync(CancellationToken token) {
        try { await Task.Delay(400, token); await RebuildStorageBoxAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// With a loaded face, outlines come from a cache keyed by (face, text) and are shaped on a
    /// miss. Without a face, the only fallback is the "lbText" outline saved at the last commit,
    /// and only if both its text and font key match.
    /// </summary>
    private async Task<TemplateTextOutline> StorageBoxOutlineAsync(string text, string fontKey, CancellationToken token) {
        var face = _boxFace;
        if (face is not null) {
            if (_boxOutlineCache.TryGetValue((face, text), out var cached)) return cached;
            try { var outline = await _nameplateFonts.ShapeAsync(face, text, token); _boxOutlineCache[(face, text)] = outline; return outline; }
            catch (TemplateFontException ex) when (!token.IsCancellationRequested) {
                var coverable = ex is { IsTextProblem: false } && IsCoverableFontFailure(ex);
                throw new TemplateHostFailureException(ex.IsTextProblem ? "lbText" : "font", ex, coverable ? FontCoverCorrection : null);
            }
        }
        if (_boxSavedOutlines.TryGetValue("lbText", out var saved) && saved.Text == text && saved.Font.Key == fontKey) return saved;
        throw new TemplateHostFailureException("font", "StorageBox.Host.FontMissingError");
    }
    /// <summary>
    /// Shapes every required text slot one after another with the single "font" parameter, then
    /// resolves each required pattern region; both maps use ordinal keys.
    /// </summary>
    private async Task<(Dictionary<string, TemplateTextOutline> Texts, Dictionary<string, TemplateVectorRegion> Patterns)> LoadStorageBoxArtAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token) {
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        foreach (var name in StorageBoxParameterResolver.RequiredTextSlots(values)) texts[name] = await StorageBoxOutlineAsync(StorageBoxParameterResolver.T(values, name), StorageBoxParameterResolver.T(values, "font"), token);
        var patterns = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach (var (region, assetId) in StorageBoxParameterResolver.RequiredPatterns(values)) {
            // The pattern library wins when it has the asset. Otherwise the saved pattern for the
            // region is reused only if its asset id matches; failing that, the region name becomes
            // the failing field.
            patterns[region] = NameplatePatternLibrary.IsAvailable(assetId) ? NameplatePatternLibrary.Load(assetId)
                : _boxSavedPatterns.TryGetValue(region, out var saved) && saved.AssetId == assetId ? saved : throw new TemplateHostFailureException(region, "Template.Host.PatternMissing");
        }
        return (texts, patterns);
    }
    /// <summary>
    /// Snapshots the session document before each attempt and retries when the document changed
    /// during the await. Attempts run from 0 to 3, and the last one returns even if the document
    /// moved. Example: the document changes during attempts 0 and 1 and holds during attempt 2, so
    /// attempt 2's result is returned.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Prepared)> PrepareStorageBoxCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token) {
        for (var attempt = 0; ; attempt++) {
            var source = _session.Document;
            try {
                var prepared = await _session.PreparePartSetAsync(result, token, false);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, prepared);
            } catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested) { }
        }
    }
    /// <summary>
    /// Re-prepares the current result against the current document after it changed. The new
    /// candidate is dropped if the edit was replaced or applied, the document moved again, or the
    /// result was replaced while awaiting.
    /// </summary>
    private async Task ReanchorStorageBoxPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit) {
        if (_boxResult is not { } result || _boxCandidate is null || !edit.CanUseCurrentResult) return;
        try {
            var (source, candidate) = await PrepareStorageBoxCandidateAsync(result, CancellationToken.None);
            if (!ReferenceEquals(edit, _boxEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _boxResult)) return;
            _boxCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        } catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) {
            // A failure from an edit that has since been replaced is ignored.
            if (!ReferenceEquals(edit, _boxEdit)) return;
            _boxPanel?.SetFailureStatus(ex, true);
        }
    }
    private static void ClearStorageBoxGeometryErrors(TemplateSettingsViewModel vm) {
        vm.ClearGenerationIssues();
    }
    /// <summary>
    /// Commits first, then marks the panel applied, ends the edit and selects the first output
    /// item.
    /// </summary>
    private void ApplyStorageBox() {
        if (_boxCandidate is null || _boxTicket is null || _boxEdit is null) return;
        var result = _boxEdit.RequireCurrentResult(false);
        CommitStorageBox(result, _boxCandidate, _boxTicket);
        _boxPanel!.IsApplied = true; _boxEdit.EndEdit();
        SelectDesignItems([result.Outputs[0].ItemId]);
        UpdateStorageBoxEligibility(); RefreshStorageBoxPanel(); RefreshViewportDimensions();
    }
    private void CommitStorageBox(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket) {
        _boxCommitting = true;
        try {
            // The callback lets the session check, at commit time, that the edit's current result
            // is still usable.
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _boxEdit?.CanUseCurrentResult == true);
            _boxEdit!.ConfirmCommitted(result);
            _boxResultVersion = result.ResultVersion;
            // The saved art is updated only after a successful commit; later builds fall back on
            // it when an asset is unavailable.
            _boxSavedOutlines = result.TextOutlines; _boxSavedPatterns = result.Patterns;
        } finally { _boxObservedDocument = _session.Document; _boxCommitting = false; }
        // Not reached if the commit throws, because it sits after the finally block.
        RefreshDeskPlateItemCard();
    }
    /// <summary>
    /// Needs both a committed instance and an open panel.
    /// </summary>
    public void RevertStorageBoxToCommitted() {
        if (_boxEdit?.Committed is not { } instance || _boxPanel is null) return;
        ReloadStorageBoxFrom(instance, "Template.Host.DraftDiscarded");
    }
    private void DiscardStorageBoxDraft() {
        // With no committed version to fall back to, discarding the draft closes the editor.
        if (_boxEdit?.Committed is not null) RevertStorageBoxToCommitted(); else CloseStorageBox();
    }
    /// <summary>
    /// Resets the edit to the committed instance. The font comparison must run before
    /// SetStorageBoxValues overwrites the current values.
    /// </summary>
    private void ReloadStorageBoxFrom(CadPartSetTemplateInstance instance, string statusResourceKey) {
        if (_boxEdit is not { } edit || _boxPanel is not { } vm) return;
        _boxDelay?.Cancel();
        edit.Invalidate();
        var fontChanged = StorageBoxParameterResolver.T(StorageBoxValues(), "font") != StorageBoxParameterResolver.T(instance.Parameters, "font");
        SetStorageBoxValues(instance.Parameters);
        // _boxUpdating is set while draft errors are resolved and cleared in the finally block,
        // even on failure.
        _boxUpdating = true;
        try { foreach (var key in edit.DraftErrors.Keys.ToArray()) { edit.ResolveDraft(key); vm.NotifyDraft(key, false, null); } }
        finally { _boxUpdating = false; }
        // Begins a build with the committed fingerprint and accepts the committed instance as its
        // result, so the edit's state matches the committed version.
        var boundary = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(boundary, instance, true, new(true, true));
        edit.ConfirmCommitted(instance);
        _boxResult = instance; _boxResultVersion = instance.ResultVersion; _boxSavedOutlines = instance.TextOutlines; _boxSavedPatterns = instance.Patterns;
        _boxItemId = instance.Outputs[0].ItemId;
        _boxCandidate = null; _boxTicket = null; _boxBlocked = null; _boxFailure = null; _boxBefore = StorageBoxValues();
        KeepStorageBoxRegion(_boxBefore);
        vm.IsApplied = true; vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        vm.SetStatusResource(statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution(); ClearStorageBoxGeometryErrors(vm);
        // A font change invalidates the loaded face; it is restored in the background.
        if (fontChanged) {
            _boxFace = null;
            RefreshStorageBoxFontField(vm);
            _ = RestoreStorageBoxFontAsync(edit, instance);
        }
        UpdateStorageBoxEligibility(); RefreshStorageBoxPanel(); RefreshViewportDimensions();
    }
    private async Task RestoreStorageBoxFontAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, CadPartSetTemplateInstance instance) {
        var restored = await ResolveStorageBoxFontAsync(instance, instance.Parameters, CancellationToken.None);
        // The restored face is discarded if the edit was replaced, the panel closed, a face was
        // set meanwhile, or the font parameter no longer matches the instance.
        if (!ReferenceEquals(edit, _boxEdit) || _boxPanel is not { } vm || _boxFace is not null || StorageBoxParameterResolver.T(StorageBoxValues(), "font") != StorageBoxParameterResolver.T(instance.Parameters, "font")) return;
        _boxFace = restored;
        RefreshStorageBoxFontField(vm);
        UpdateStorageBoxEligibility();
    }
    private string? StorageBoxReadinessReason(Guid instanceId) {
        // Returns null when there is no edit, the id is for another instance, or the edit can
        // already output.
        if (_boxEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) return null;
        return CadTexts.Format("Template.Host.NotReadyReason", _boxName);
    }
    /// <summary>
    /// Returns true when history may proceed: nothing pending, or the user chose discard and the
    /// same edit is still open, which is then reverted. Any other reply returns false.
    /// </summary>
    private async Task<bool> ConfirmStorageBoxDraftBeforeHistoryAsync(bool undo) {
        if (_boxEdit is not { } edit || !edit.IsApplied || edit.CanOutput || edit.Committed is not { } instance || _boxPanel is null) return true;
        var reply = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.StorageBox", _boxName, instance.ResultVersion, undo);
        if (reply is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _boxEdit)) return false;
        RevertStorageBoxToCommitted();
        return true;
    }
    private async Task DuplicateStorageBoxAsync() {
        if (_boxEdit is not { CanOutput: true, Committed: { } instance }) return;
        // Copies the committed part set under the next free default name and opens the copy in the
        // editor.
        try { var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.StorageBox"])); await EditStorageBoxAsync(copy); SetCadDisplayStatus(DesktopDisplayMessage.Resource("StorageBox.Host.Copied", copy.SuiteName)); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { _boxPanel?.SetFailureStatus(ex); }
    }
    private async Task FinishStorageBoxAsync() {
        if (_boxEdit is not { } edit || _boxPanel is not { } vm) return;
        // Unresolved draft errors stop finishing; the first error is located instead.
        if (edit.DraftErrors.Count > 0) { vm.LocateError(edit.DraftErrors.Keys.First()); return; }
        // The request counter and revision detect a newer finish, a close (which bumps the
        // counter) or further edits during the awaited rebuild.
        var request = ++_boxFinishRequest; var revision = edit.Revision;
        vm.RequestErrorLocation();
        try { if (!edit.CanUseCurrentResult) await RebuildStorageBoxAsync(); }
        finally { vm.CancelErrorLocation(); }
        if (request != _boxFinishRequest || !ReferenceEquals(edit, _boxEdit) || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        // Applies only if still unapplied, and closes only once the edit can output.
        if (!edit.IsApplied) ApplyStorageBox();
        if (edit.CanOutput) CloseStorageBox();
    }
    private async Task CoverStorageBoxFontAsync(TemplateSettingsViewModel vm) {
        // Searches for a font that covers the current "lbText" text, starting from the current
        // face. The result is ignored if the panel was replaced meanwhile.
        var face = await FindCoveringFontAsync(StorageBoxParameterResolver.T(StorageBoxValues(), "lbText"), _boxFace);
        if (!ReferenceEquals(vm, _boxPanel)) return;
        if (face is null) { vm.SetStatusResource("Template.Font.NoCoveringFont"); return; }
        vm.Fields["font"].SelectedFont = face;
    }
    private void CorrectStorageBox(string? action) {
        if (action is null || _boxPanel is null) return;
        // The font-cover action runs asynchronously. Other actions rewrite the values through the
        // resolver and then go through the same path as a field change.
        if (action == FontCoverCorrection) { _ = CoverStorageBoxFontAsync(_boxPanel); return; }
        try {
            var values = StorageBoxParameterResolver.Correct(StorageBoxValues(), action);
            SetStorageBoxValues(values);
            StorageBoxFieldChanged(this, "correction");
        } catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException) { _boxPanel.SetFailureStatus(ex); }
    }
    private void CloseStorageBox() {
        if (_boxEdit is not null) _session.ForgetAutomaticTemplateName(_boxEdit.InstanceId);
        // Bumping the finish and confirm counters makes any pending finish or confirmation stop
        // when it resumes.
        _boxFinishRequest++; _boxFailure = null; _boxDelay?.Cancel(); _boxDelay?.Dispose(); _boxDelay = null;
        _boxConfirmSerial++; _boxConfirming = false;
        if (_boxConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _boxConfirmTask = null;
        _boxEdit?.Dispose(); _boxEdit = null;
        if (_boxPanel is { } vm) {
            // Handlers are detached before the panel is disposed so it raises no events into this
            // class afterwards.
            vm.FieldChanged -= StorageBoxFieldChanged; vm.DraftChanged -= StorageBoxDraftChanged; vm.EditEnded -= StorageBoxEditEnded; vm.PropertyChanged -= StorageBoxPanelPropertyChanged;
            vm.Fields["font"].FontSelected -= StorageBoxFontSelected; vm.Dispose();
        }
        if (ReferenceEquals(TemplateSettings, _boxPanel)) TemplateSettings = null;
        _boxPanel = null; _boxCandidate = null; _boxTicket = null; _boxResult = null; _boxBefore = null; _boxRefusal = null;
        _session.TemplateOutputEligibility = null; _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsStorageBoxOpen)); OnPropertyChanged(nameof(CanUseDocumentOutput)); OnPropertyChanged(nameof(CanUseManufacturingOutput)); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
    }
    /// <summary>
    /// When the edit can't output, the output epoch is replaced so that work tied to the old token
    /// is cancelled.
    /// </summary>
    private void UpdateStorageBoxEligibility() {
        if (_boxEdit is { CanOutput: false }) {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen) {
                var mayRemainPublished = true;
                // With no output ids, or when EnsureSelectedTemplateDraftAllowed throws, an open
                // output preview is marked stale and its confirm is disabled. If the check passes,
                // the preview is left as it is.
                if (_cadOutputItemIds is { Length: > 0 }) {
                    try {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        mayRemainPublished = false;
                    } catch (InvalidOperationException) { }
                }
                if (mayRemainPublished) {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        // Finish stays enabled when apply is possible or the panel allows finishing after a build.
        // The label switches between "complete edit" and "apply and end".
        if (_boxPanel is { } vm && _boxEdit is { } edit) { vm.CanApply = edit.CanUseCurrentResult; vm.CanDuplicate = edit.CanOutput; var canFinish = vm.CanFinishAfterBuild(edit); vm.CanFinish = vm.CanApply || canFinish; vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"]; }
        OnPropertyChanged(nameof(CanUseDocumentOutput)); OnPropertyChanged(nameof(CanSaveProject)); OnPropertyChanged(nameof(CanUseManufacturingOutput)); OnPropertyChanged(nameof(CanApplyTemplatePreview)); OnPropertyChanged(nameof(HasPendingTemplateChanges)); OnPropertyChanged(nameof(IsStorageBoxOpen));
    }
    /// <summary>
    /// Blocks output only while the edit can't output, and only for an output of the session's
    /// instance or for _boxItemId. The cause is picked in order: no committed version; draft
    /// errors; a recorded failure while invalid; then building or not generated.
    /// </summary>
    private TemplateOutputBlock? StorageBoxOutputBlock(Guid itemId) {
        if (_boxEdit is not { } edit || edit.CanOutput || _boxPanel is null) return null;
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (!((instance is not null && instance.Outputs.Any(o => o.ItemId == itemId)) || itemId == _boxItemId)) return null;
        var itemName = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _boxName;
        string cause; bool localizable = false;
        var errors = edit.DraftErrors.ToArray();
        if (edit.Committed is null || instance is null) cause = CadTexts["StorageBox.Host.OutputNoSaved"];
        else if (errors.Length > 0) { cause = TemplateDraftCauses(_boxPanel, errors); localizable = errors[0].Key is not null; }
        else if (edit.State == TemplateEditState.Invalid && _boxFailure is { } failure) { cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format("Template.Host.OutputBlock.FieldCause", StorageBoxFieldPlace(failure.Field), TemplateTrimSentence(failure.Message!.Invoke()))); localizable = failure.Field is not null; }
        else cause = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(itemId, itemName, "StorageBox", edit.Committed?.ResultVersion, cause, cause, localizable);
    }
    private string StorageBoxFieldPlace(string field) => TemplateFieldPlace(_boxPanel, field);
    private static string StorageBoxLayoutName(string layout) => TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.StorageBox", "layout", layout), StorageBoxTemplateDefinition.LayoutName(layout));
    private static string StorageBoxBasisName(string basis) => TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.StorageBox", "basis", basis), StorageBoxTemplateDefinition.BasisName(basis));
    /// <summary>
    /// Returns true for the storage-box item even when no field is found. The first draft error
    /// wins, then the failure field while invalid, and a field is located only if the panel has it.
    /// </summary>
    private bool LocateStorageBoxOutputProblem(Guid itemId) {
        if (_boxEdit is not { } edit || _boxPanel is not { } vm || itemId != _boxItemId) return false;
        var field = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _boxFailure?.Field : null);
        if (field is not null && vm.Fields.ContainsKey(field)) vm.LocateError(field);
        return true;
    }
}
