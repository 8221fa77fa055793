/*
 * Runs the storage-label template editor's font choice, delayed rebuilding, artwork loading,
 * preview re-anchoring, committing and reverting. An edit calls ScheduleStorageLabelBuild, which
 * restarts a 400 ms delay that ends in RebuildStorageLabelAsync; text outlines and patterns come
 * from the font service and pattern library, falling back to the outlines and patterns saved at
 * the last commit. A prepared candidate document is shown as the preview, and ApplyStorageLabel
 * commits it through the session. ReloadStorageLabelFrom resets the edit session, panel, item ids
 * and fonts to a committed instance. _labelUpdating is raised while this code writes panel fields
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.StorageLabel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Faces used to shape the main slots and the subtitle slot; while a face is null, outlines can
    /// only come from the saved outlines of the last commit.
    /// </summary>
    private DesktopTemplateFontFace? _labelMainFace;
    private DesktopTemplateFontFace? _labelSubFace;
    /// <summary>
    /// Prepared document for the current result; ApplyStorageLabel does nothing unless this and
    /// _labelTicket are both set.
    /// </summary>
    private CadDocument? _labelCandidate;
    private TemplateBuildTicket? _labelTicket;
    /// <summary>
    /// Delay token for the pending rebuild; each schedule cancels, disposes and replaces it.
    /// </summary>
    private CancellationTokenSource? _labelDelay;
    private bool _labelUpdating;
    /// <summary>
    /// Session document as it stood after the last commit attempt, set even when the commit throws.
    /// </summary>
    private CadDocument? _labelObservedDocument;
    /// <summary>
    /// Appended to the sample text when picking a template default font, so the chosen face also
    /// covers these common label words.
    /// </summary>
    private const string DefaultLabelGlyphs = "收纳标签线材文具零件冬季衣物螺丝笔盒工具电池药品玩具书本数据线充电器";

    /// <summary>
    /// With saved outlines, the main face comes from the first outline not keyed "subtitle" and the
    /// sub face from the "subtitle" outline. A missing main slot falls back to a default picked for
    /// the sample, or for a fixed placeholder when title, subtitle and number are all empty; a
    /// missing sub slot falls back to DefaultSubFace of the main face, or null if no main face was
    /// found. Without saved outlines the main face is picked from sample plus DefaultLabelGlyphs.
    /// Example: title "A", subtitle "", number "1" gives sample "A1".
    /// </summary>
    private async Task<(DesktopTemplateFontFace Main, DesktopTemplateFontFace? Sub)> ResolveStorageLabelFontsAsync(CadPartSetTemplateInstance? existing, IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        var catalog = await _nameplateFonts.GetCatalogAsync(token);
        var sample = StorageLabelParameterResolver.T(values, "title") + StorageLabelParameterResolver.T(values, "subtitle") + StorageLabelParameterResolver.T(values, "number");
        if (existing is { TextOutlines.Count: > 0 })
        {
            var mainSlot = existing.TextOutlines.Where(p => p.Key != "subtitle").Select(p => p.Value).FirstOrDefault();
            var subSlot = existing.TextOutlines.GetValueOrDefault("subtitle");
            var main = mainSlot is not null ? await _nameplateFonts.FindAsync(mainSlot.Font, token) : await _nameplateFonts.ChooseDefaultAsync(sample.Length == 0 ? "标签" : sample, token);
            var sub = subSlot is not null ? await _nameplateFonts.FindAsync(subSlot.Font, token) : main is null ? null : DefaultSubFace(catalog, main);
            return (main, sub);
        }
        var selectedMain = await _nameplateFonts.ChooseTemplateDefaultAsync($"{sample}{DefaultLabelGlyphs}", PreferredLabelFamilies, token);
        return (selectedMain, DefaultSubFace(catalog, selectedMain));
    }
    private static IReadOnlyList<string> PreferredLabelFamilies => DesktopTemplateFontService.PreferredChineseFamilies;

    /// <summary>
    /// The subtitle choices are limited to faces of the main face's family from the main field's
    /// catalog, so a _labelSubFace from another family leaves nothing selected. The font summary
    /// shows the main face's display name or the missing-font message, and the preview renders the
    /// current title.
    /// </summary>
    private void RefreshStorageLabelFontFields(TemplateSettingsViewModel vm)
    {
        var main = vm.Fields["fontMain"];
        var sub = vm.Fields["fontSub"];
        _labelUpdating = true;
        try
        {
            main.SelectedFont = _labelMainFace;
            sub.FaceOptions = _labelMainFace is null ? Array.Empty<DesktopTemplateFontFace>() : [.. main.FontCatalog.Where(f => f.Family == _labelMainFace.Family)];
            sub.SelectedFace = sub.FaceOptions.FirstOrDefault(f => f == _labelSubFace);
        }
        finally { _labelUpdating = false; }
        main.SetFontSummary(_labelMainFace is { } selected ? DesktopDisplayMessage.Raw(selected.DisplayName) : DesktopDisplayMessage.Resource("Template.Host.FontMissingSummary"));
        main.RefreshResources();
        RefreshFontPreviewAsync(main, _labelMainFace, StorageLabelParameterResolver.T(StorageLabelValues(), "title"));
    }

    /// <summary>
    /// The status says "waiting" only when the current resolution is valid; otherwise it reports
    /// that the conflicting value was kept.
    /// </summary>
    private void ScheduleStorageLabelBuild()
    {
        _labelDelay?.Cancel();
        _labelDelay?.Dispose();
        _labelDelay = new CancellationTokenSource();
        _labelPanel?.RefreshResolution();
        _labelPanel?.SetStatusResource(_labelPanel.Resolution.IsValid ? "Template.Host.Waiting.StorageLabel" : "Template.Host.ConflictKept");
        UpdateStorageLabelEligibility();
        RefreshStorageLabelPanel();
        _ = DelayedStorageLabelBuildAsync(_labelDelay.Token);
    }

    private async Task DelayedStorageLabelBuildAsync(CancellationToken token)
    {
        try
        {
            // A newer schedule cancels this token during the delay, so only the last edit of a
            // burst rebuilds; once the delay has passed, the rebuild runs without the token.
            await Task.Delay(400, token);
            await RebuildStorageLabelAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// The subtitle slot is shaped with the sub face and every other slot with the main face;
    /// results are cached per (face, text).
    /// </summary>
    private async Task<TemplateTextOutline> StorageLabelOutlineAsync(string slot, string text, string fontKey, CancellationToken token)
    {
        var face = slot == "subtitle" ? _labelSubFace : _labelMainFace;
        if (face is not null)
        {
            if (_labelOutlineCache.TryGetValue((face, text), out var cached)) return cached;
            try
            {
                var outline = await _nameplateFonts.ShapeAsync(face, text, token);
                _labelOutlineCache[(face, text)] = outline;
                return outline;
            }
            catch (TemplateFontException error) when (!token.IsCancellationRequested)
            {
                var parameter = error.IsTextProblem ? slot : StorageLabelParameterResolver.FontParameter(slot);
                throw new TemplateHostFailureException(parameter, error, error is { IsTextProblem: false } fontError && IsCoverableFontFailure(fontError) ? FontCoverCorrection : null);
            }
        }
        // Without a face, a saved outline is reused only if both its text and font key still
        // match.
        if (_labelSavedOutlines.TryGetValue(slot, out var saved) && saved.Text == text && saved.Font.Key == fontKey) return saved;
        throw new TemplateHostFailureException(StorageLabelParameterResolver.FontParameter(slot), "Template.Host.FontMissingErrorStrict");
    }

    /// <summary>
    /// Every required text slot must shape or the whole load fails. For paper labels the content
    /// slots are optional: generation and host failures leave that slot absent, though cancellation
    /// still propagates.
    /// </summary>
    private async Task<(Dictionary<string, TemplateTextOutline> Texts, Dictionary<string, TemplateVectorRegion> Patterns)> LoadStorageLabelArtAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        foreach (var slot in StorageLabelParameterResolver.RequiredTextSlots(values))
            texts[slot] = await StorageLabelOutlineAsync(slot, StorageLabelParameterResolver.T(values, slot), StorageLabelParameterResolver.T(values, StorageLabelParameterResolver.FontParameter(slot)), token);
        if (StorageLabelParameterResolver.IsPaper(values))
            foreach (var slot in StorageLabelParameterResolver.ContentTextSlots(values))
            {
                try { texts[slot] = await StorageLabelOutlineAsync(slot, StorageLabelParameterResolver.T(values, slot), StorageLabelParameterResolver.T(values, StorageLabelParameterResolver.FontParameter(slot)), token); }
                catch (StorageLabelGenerationException) { }
                catch (TemplateHostFailureException) { }
            }
        var patterns = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        foreach (var (parameter, assetId) in StorageLabelParameterResolver.RequiredPatterns(values))
        {
            // Imported patterns are built from the stored source, and builder errors are rethrown
            // as storage-label errors tied to the parameter.
            if (StorageLabelTemplateDefinition.ImportPatternIds.Contains(assetId))
            {
                var source = StorageLabelParameterResolver.ImportedSource(values, assetId) ?? throw new TemplateHostFailureException(parameter, "Template.Host.ImportedPatternEmpty");
                try { patterns[parameter] = TorviNia.Geometry.Templates.DoorSign.DoorSignPatternRegion.Build(source, assetId); }
                catch (TorviNia.Geometry.Templates.DoorSign.DoorSignGenerationException error) { throw new StorageLabelGenerationException(parameter, error.Code, error.Message); }
                continue;
            }
            // A library asset wins; otherwise the saved pattern is used only if it has the same
            // asset id.
            patterns[parameter] = NameplatePatternLibrary.IsAvailable(assetId) ? NameplatePatternLibrary.Load(assetId) : _labelSavedPatterns.TryGetValue(parameter, out var saved) && saved.AssetId == assetId ? saved : throw new TemplateHostFailureException(parameter, "Template.Host.PatternMissing");
        }
        return (texts, patterns);
    }

    /// <summary>
    /// TryAdd keeps an existing id, so each role keeps the same item Guid across rebuilds.
    /// </summary>
    private Dictionary<string, Guid> StorageLabelRoleIds(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        foreach (var role in StorageLabelParameterResolver.Roles(values))
            _labelItemIds.TryAdd(role, Guid.NewGuid());
        return StorageLabelParameterResolver.Roles(values).ToDictionary(r => r, r => _labelItemIds[r], StringComparer.Ordinal);
    }

    private Dictionary<string, string> StorageLabelMemberNames(IReadOnlyDictionary<string, Guid> ids)
    {
        var items = _session.PreviewDocument.Items ?? Array.Empty<CadDesignItem>();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (role, id) in ids)
            result[role] = items.FirstOrDefault(i => i.Id == id)?.Name ?? _labelName + (ids.Count > 1 ? " · " + StorageLabelRole(role) : "");
        return result;
    }

    /// <summary>
    /// The document is captured before each preparation. If it changes meanwhile, preparation is
    /// retried, up to four runs in total: when attempts 0 to 2 see a change they retry, and attempt
    /// 3 returns even if the document changed.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Prepared)> PrepareStorageLabelCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        var attempt = 0;
        while (true)
        {
            var source = _session.Document;
            try
            {
                var prepared = await _session.PreparePartSetAsync(result, token);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                    return (source, prepared);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested) { }
            attempt++;
        }
    }

    /// <summary>
    /// Re-prepares the current result against the latest document.
    /// </summary>
    private async Task ReanchorStorageLabelPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_labelResult is not { } result || _labelCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            (var source, var prepared) = await PrepareStorageLabelCandidateAsync(result, CancellationToken.None);
            // The re-prepared preview is dropped if the edit was replaced or applied, the document
            // changed again, or a newer result arrived.
            if (!ReferenceEquals(edit, _labelEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) || !ReferenceEquals(result, _labelResult)) return;
            _labelCandidate = prepared;
            _session.ShowPartSetPreview(result, prepared);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            // Failures are shown only while this edit is still the active one.
            if (ReferenceEquals(edit, _labelEdit))
                _labelPanel?.SetFailureStatus(error, true);
        }
    }
    private static void ClearStorageLabelGeometryErrors(TemplateSettingsViewModel vm) => vm.ClearGenerationIssues();

    private void ApplyStorageLabel()
    {
        if (_labelCandidate is not { } document || _labelTicket is null || _labelEdit is null)
            return;
        var result = _labelEdit.RequireCurrentResult(false);
        CommitStorageLabel(result, document, _labelTicket);
        _labelPanel!.IsApplied = true;
        _labelEdit.EndEdit();
        // Selects the output of the focused role, or else the first output.
        SelectDesignItems([result.Outputs.FirstOrDefault(o => o.Role == _labelFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdateStorageLabelEligibility();
        RefreshStorageLabelPanel();
        RefreshViewportDimensions();
    }

    private void CommitStorageLabel(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket)
    {
        // _labelCommitting is set for the duration of the commit.
        _labelCommitting = true;
        try
        {
            // The commit goes ahead only while the edit can still use its current result.
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _labelEdit?.CanUseCurrentResult == true);
            _labelEdit!.ConfirmCommitted(result);
            _labelResultVersion = result.ResultVersion;
            // The committed outlines and patterns become the fallback for later builds that lack a
            // face or a pattern asset.
            _labelSavedOutlines = result.TextOutlines;
            _labelSavedPatterns = result.Patterns;
        }
        finally { _labelObservedDocument = _session.Document; _labelCommitting = false; }
        RefreshDeskPlateItemCard();
    }

    public void RevertStorageLabelToCommitted()
    {
        if (_labelEdit?.Committed is not { } committed || _labelPanel is null) return;
        ReloadStorageLabelFrom(committed, "Template.Host.DraftDiscarded");
    }

    private void DiscardStorageLabelDraft()
    {
        // Without a committed version there is nothing to revert to, so the editor closes.
        if (_labelEdit?.Committed is not null) RevertStorageLabelToCommitted();
        else CloseStorageLabel();
    }

    private void ReloadStorageLabelFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_labelEdit is not { } edit || _labelPanel is not { } panel) return;
        // Cancels any pending rebuild so it cannot overwrite the reloaded state.
        _labelDelay?.Cancel();
        edit.Invalidate();
        // Must be computed before SetStorageLabelValues, after which both sides would match.
        var refreshFonts = !SameStorageLabelFonts(StorageLabelValues(), instance.Parameters);
        SetStorageLabelValues(instance.Parameters);
        _labelUpdating = true;
        // Clears every draft error on the edit and the panel while _labelUpdating is raised.
        try { foreach (var parameter in edit.DraftErrors.Keys.ToArray()) { edit.ResolveDraft(parameter); panel.NotifyDraft(parameter, false, null, null); } }
        finally { _labelUpdating = false; }
        // Begins a build with the instance's own fingerprint and accepts the instance as its
        // result, so the edit treats it as both current and committed without rebuilding.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true, new(true, true));
        edit.ConfirmCommitted(instance);
        _labelResult = instance;
        _labelResultVersion = instance.ResultVersion;
        _labelSavedOutlines = instance.TextOutlines;
        _labelSavedPatterns = instance.Patterns;
        // Later builds reuse the committed item ids for each role.
        foreach (var output in instance.Outputs) _labelItemIds[output.Role] = output.ItemId;
        _labelCandidate = null;
        _labelTicket = null;
        _labelBlocked = null;
        _labelFailure = null;
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, [instance.ResultVersion]);
        ClearStorageLabelGeometryErrors(panel);
        FocusStorageLabelRole(_labelFocusRole, false);
        if (refreshFonts)
        {
            // Faces are cleared first so the fields show no font until
            // RestoreStorageLabelFontsAsync finishes.
            _labelMainFace = null; _labelSubFace = null;
            RefreshStorageLabelFontFields(panel);
            _ = RestoreStorageLabelFontsAsync(edit, instance);
        }
        UpdateStorageLabelEligibility();
        RefreshStorageLabelPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Compares only the fontMain and fontSub parameter text.
    /// </summary>
    private static bool SameStorageLabelFonts(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b) =>
        StorageLabelParameterResolver.T(a, "fontMain") == StorageLabelParameterResolver.T(b, "fontMain") && StorageLabelParameterResolver.T(a, "fontSub") == StorageLabelParameterResolver.T(b, "fontSub");

    private async Task RestoreStorageLabelFontsAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, CadPartSetTemplateInstance instance)
    {
        var selected = await ResolveStorageLabelFontsAsync(instance, instance.Parameters, CancellationToken.None);
        // The resolved faces are dropped if the edit was replaced, the panel closed, a face was
        // set meanwhile, or the font parameters changed during resolution.
        if (!ReferenceEquals(edit, _labelEdit) || _labelPanel is not { } panel || _labelMainFace is not null || _labelSubFace is not null || !SameStorageLabelFonts(StorageLabelValues(), instance.Parameters)) return;
        _labelMainFace = selected.Main; _labelSubFace = selected.Sub;
        RefreshStorageLabelFontFields(panel);
        UpdateStorageLabelEligibility();
    }

    private string? StorageLabelReadinessReason(Guid instanceId) =>
        _labelEdit is { } edit && edit.InstanceId == instanceId && !edit.CanOutput ? CadTexts.Format("Template.Host.NotReadyReasonCoupon", _labelName) : null;

    private async Task<bool> ConfirmStorageLabelDraftBeforeHistoryAsync(bool undo)
    {
        // True lets the history step go ahead; the user is asked only when an applied edit with a
        // committed version cannot output.
        if (_labelEdit is not { IsApplied: true, CanOutput: false } edit || edit.Committed is not { } committed || _labelPanel is null) return true;
        var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.StorageLabel", _labelName, committed.ResultVersion, undo);
        // Only a discard choice reverts and allows the step; any other choice, or an edit replaced
        // during the dialog, blocks it.
        if ((choice != "discard-undo" && choice != "discard-redo") || !ReferenceEquals(edit, _labelEdit)) return false;
        RevertStorageLabelToCommitted();
        return true;
    }

    private async Task DuplicateStorageLabelAsync()
    {
        // Only a committed label whose edit can output is duplicated.
        if (_labelEdit is not { CanOutput: true } || _labelEdit.Committed is not { } source) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(source.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.StorageLabel"]));
            // The editor switches to the copy, keeping the same focused role.
            await EditStorageLabelAsync(copy, _labelFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("StorageLabel.Host.Copied", copy.SuiteName), false);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            _labelPanel?.SetFailureStatus(error, false);
        }
    }
}
