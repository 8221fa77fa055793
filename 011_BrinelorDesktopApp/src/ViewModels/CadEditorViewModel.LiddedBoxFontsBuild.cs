/*
 * Backs the lidded box settings panel in the CAD editor. It turns switch records into localized
 * sentences, sorts tabs and fields into the groups "fit", "lid" and "body", and applies panel
 * drafts to the edit session in _lidEdit. Drafts entered behind a pending step are held back for a
 * short pause. Font picks are stored in _lidFaces at once and turned into library keys in the
 * background, and a request number lets the newest pick win. Geometry rebuilds are debounced
 * through _lidDelay, and a build loads its text outlines and pattern regions, falling back to
 * saved ones when a face or asset is gone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DoorSign;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
    /// <summary>
    /// The panel currently shown; async work compares its captured panel with this one and drops
    /// its result if the panel was replaced.
    /// </summary>
    private TemplateSettingsViewModel? _lidPanel;
    /// <summary>
    /// Cancellation source for the pending debounced build; it is replaced on each schedule and
    /// cancelled when a draft is applied directly.
    /// </summary>
    private CancellationTokenSource? _lidDelay;
    /// <summary>
    /// True while this code writes a field itself, so the draft and font events that write raises
    /// are ignored instead of being taken as user edits.
    /// </summary>
    private bool _lidUpdating;
    /// <summary>
    /// Counts up once per font pick, so each pick gets a unique number that ApplyLiddedBoxFontAsync
    /// checks before writing its result.
    /// </summary>
    private long _lidFontRequestSeed;

    // Explains a switch in plain language.
    private string LiddedBoxSwitchLineText(LiddedBoxSwitchLine line) {
        // Joins the pipe-separated name lists that List formats.
        var separator = CadTexts["StorageLabel.Rules.NameSeparator"];
        // Splits on '|', drops empty entries and rejoins them, so "a||b" becomes "a", separator,
        // "b".
        string List(string joined) => string.Join(separator, joined.Split('|', StringSplitOptions.RemoveEmptyEntries));
        // The basis "inner" selects the inner variant of each resource. A heart value carries two
        // parts split on '|', with the second defaulting to empty. Any unlisted shape is worded as
        // width and depth.
        string Size(string shape, string basis, string value) => shape switch {
            "circle" => CadTexts.Format(basis == "inner" ? "LiddedBox.Host.Size.InnerDiameter" : "LiddedBox.Host.Size.Diameter", value),
            "square" => CadTexts.Format(basis == "inner" ? "LiddedBox.Host.Size.InnerSide" : "LiddedBox.Host.Size.Side", value),
            "heart" => CadTexts.Format(basis == "inner" ? "LiddedBox.Host.Size.InnerHeart" : "LiddedBox.Host.Size.Heart", value.Split('|')[0], value.Split('|').ElementAtOrDefault(1) ?? ""),
            _ => CadTexts.Format(basis == "inner" ? "LiddedBox.Host.Size.InnerWidthDepth" : "LiddedBox.Host.Size.WidthDepth", value)
        };
        var args = line.Args;
        // Args are read by position, so each code's producer must supply at least that many. For
        // "size", args[1] is the basis shared by the old shape and value (args[0], args[2]) and
        // the new ones (args[3], args[4]). "count-gone" uses the locked wording only when args[1]
        // is non-empty. An unknown code is returned as its raw text.
        return line.Code switch {
            "usage" => CadTexts.Format("LiddedBox.Host.Switch.Usage", LiddedBoxChoiceName("usage", args[0]), LiddedBoxChoiceName("usage", args[1])),
            "usage-square" => CadTexts.Format("LiddedBox.Host.Switch.UsageSquare", args[0]),
            "usage-need-shape" => CadTexts.Format("LiddedBox.Host.Switch.UsageNeedShape", LiddedBoxChoiceName("shape", args[0])),
            "usage-keep-gift" => CadTexts["LiddedBox.Host.Switch.UsageKeepGift"],
            "usage-gift-open" => CadTexts["LiddedBox.Host.Switch.UsageGiftOpen"],
            "shape" => CadTexts.Format("LiddedBox.Host.Switch.Shape", LiddedBoxChoiceName("shape", args[0]), LiddedBoxChoiceName("shape", args[1])),
            "size" => CadTexts.Format("LiddedBox.Host.Switch.Size", Size(args[0], args[1], args[2]), Size(args[3], args[1], args[4])),
            "shape-need-lid" => CadTexts.Format("LiddedBox.Host.Switch.ShapeNeedLid", LiddedBoxChoiceName("lid", args[0]), LiddedBoxChoiceName("shape", args[1]), string.Join(separator, args[2].Split('|').Select(l => LiddedBoxChoiceName("lid", l)))),
            "shape-partition-dormant" => CadTexts.Format("LiddedBox.Host.Switch.PartitionDormant", args[0]),
            "shape-front-pad" => CadTexts.Format("LiddedBox.Host.Switch.FrontPad", args[0]),
            "shape-front-face" => CadTexts["LiddedBox.Host.Switch.FrontFace"],
            "shape-top-text" => CadTexts.Format("LiddedBox.Host.Switch.TopText", args[0]),
            "lid" => CadTexts.Format("LiddedBox.Host.Switch.Lid", LiddedBoxChoiceName("lid", args[0]), LiddedBoxChoiceName("lid", args[1])),
            "lid-net-down" => CadTexts.Format("LiddedBox.Host.Switch.NetDown", args[0], args[1], args[2]),
            "lid-net-up" => CadTexts.Format("LiddedBox.Host.Switch.NetUp", args[0], args[1], args[2]),
            "lid-height" => CadTexts.Format("LiddedBox.Host.Switch.Height", args[0], args[1]),
            "lid-forbid" => CadTexts.Format("LiddedBox.Host.Switch.Forbid", args[0]),
            "lid-rail" => CadTexts.Format("LiddedBox.Host.Switch.Rail", args[0]),
            "lid-thread" => CadTexts.Format("LiddedBox.Host.Switch.Thread", args[0]),
            "lid-divider" => CadTexts.Format("LiddedBox.Host.Switch.Divider", args[0]),
            "lid-divider-plug" => CadTexts.Format("LiddedBox.Host.Switch.DividerPlug", args[0]),
            "lid-grip" => CadTexts.Format("LiddedBox.Host.Switch.Grip", LiddedBoxChoiceName(LiddedBoxTemplateDefinition.GripKey(args[0]), args[1]), LiddedBoxChoiceName(LiddedBoxTemplateDefinition.GripKey(args[2]), args[3])),
            "lid-fit" => CadTexts["LiddedBox.Host.Switch.Fit"],
            "count" => CadTexts.Format("LiddedBox.Host.Switch.Count", args[0], args[1]),
            "count-gone" => args[1].Length > 0
                ? CadTexts.Format("LiddedBox.Host.Switch.CountGoneLocked", List(args[0]), List(args[1]))
                : CadTexts.Format("LiddedBox.Host.Switch.CountGone", List(args[0])),
            "count-back" => CadTexts.Format("LiddedBox.Host.Switch.CountBack", List(args[0])),
            _ => line.Code
        };
    }


    /// <summary>
    /// Tab ids do not match group names one to one: the "lid" tab belongs to "fit", the "look" tab
    /// to "lid", and every other tab to "body".
    /// </summary>
    private static string LiddedBoxTabGroup(string tab) => tab switch { "lid" => "fit", "look" => "lid", _ => "body" };

    /// <summary>
    /// Fields in the first list are "fit" and fields in the second are "lid". Fields beginning with
    /// "txt.top.", "deco.top." or "border." are also "lid", so "txt.top.size" is "lid", and
    /// anything else is "body".
    /// </summary>
    private static string LiddedBoxFieldGroup(string field) => field is "Lo" or "Li" or "ts" or "cn" or "cl" or "ca" or "tp" or "Le" or "cr" or "cf" or "ts2" or "tro" or "trw" or "thd" or "lid" or "tlip" or "P" or "c"
        ? "fit"
        : field is "tL" or "tT" or "kd" or "kh" or "nW" or "nH" or "tabL" or "tabW" or "slotW" or "gRibW" or "slotD" or "gRibE" or "gRibP" or "grip1" or "grip2" or "grip3" or "grip4"
            ? "lid"
            : field.StartsWith("txt.top.", StringComparison.Ordinal) || field.StartsWith("deco.top.", StringComparison.Ordinal) || field.StartsWith("border.", StringComparison.Ordinal) ? "lid" : "body";

    private void LiddedBoxPanelPropertyChanged(object? sender, PropertyChangedEventArgs args) {
        // Only a tab change on the current panel counts; the group it maps to is remembered and
        // the viewport dimensions are recomputed for it.
        if (args.PropertyName == nameof(TemplateSettingsViewModel.SelectedTab) && sender == _lidPanel && _lidPanel?.SelectedTab is { } tab) {
            _lidLastFieldGroup = LiddedBoxTabGroup(tab.Id);
            RefreshViewportDimensions();
        }
    }

    private void LiddedBoxDraftChanged(object? sender, (string Field, bool Commit, string? Text) draft) {
        // Ignores echoes of this code's own field writes and any event that arrives with no edit
        // session open.
        if (_lidUpdating || _lidEdit is not { } edit) return;
        if (draft.Commit) {
            // Every explicit edit is applied where the user made it. A step behind the committed save is the one
            // exception: it keeps its draft, and the late release that completes it is what commits the field.
            if (_lidDeferredDrafts.ContainsKey(draft.Field)) {
                // A draft already held back is overwritten, so only the latest text for that field
                // is applied when the pause ends.
                _lidDeferredDrafts[draft.Field] = draft.Text;
            } else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) && LiddedBoxStepPending(edit, LiddedBoxValues())) {
                // The edit is applied, the field has no error and a step is pending, so the text
                // is held and a pause is started; the task is not awaited.
                _lidDeferredDrafts[draft.Field] = draft.Text;
                DeferLiddedBoxDraftAsync(edit, draft.Field);
            } else {
                // Applied at once, and any waiting build is cancelled, because the panel change
                // itself now drives what happens next.
                edit.ChangeDraft(draft.Field, draft.Text);
                _lidDelay?.Cancel();
                if (_lidPanel is not null) _lidPanel.IsBuilding = false;
            }
        } else if (!_lidDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field)) {
            // An Enter that made no change still settles its value; that may complete a stopped step.
            edit.ResolveDraft(draft.Field);
            // Reached on a release without a commit: the field had an error and no held draft, so
            // it was just resolved.
            var committed = edit.Committed;
            // Rebuilds if the pattern sources now differ from the committed ones. Otherwise it
            // rebuilds only when the committed model cannot be restored for these values; when the
            // sources already differ, the restore is not attempted.
            if ((committed is not null && !SamePatternSources(LiddedPatternSourcesSnapshot(), committed.PatternSources)) || !RestoreCommittedIfUnchanged(edit, LiddedBoxModelInput(LiddedBoxValues(), edit.Committed?.Parameters), edit.Committed?.Parameters)) ScheduleLiddedBoxBuild();
        }
        // Runs on every path past the guard, so eligibility and the panel always reflect the draft
        // state just set.
        UpdateLiddedBoxEligibility();
        RefreshLiddedBoxPanel();
    }

    // A value set behind a pending step is applied after a short pause. New input wins over a stale deferred draft
    // for the same field.
    private async Task DeferLiddedBoxDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field) {
        try {
            // The held draft waits 330 ms before it is applied.
            await Task.Delay(330);
        } catch (OperationCanceledException) {
            return;
        }
        // Gives up if the session was replaced or the held draft was already taken, for example by
        // a release without commit removing it.
        if (edit != _lidEdit || !this._lidDeferredDrafts.Remove(field, out var deferred)) return;
        edit.ChangeDraft(field, deferred);
        // A draft that left an error on its field is applied but does not start a build.
        if (!edit.DraftErrors.ContainsKey(field)) ScheduleLiddedBoxBuild();
    }

    private void LiddedBoxEditEnded(object? sender, EventArgs args) {
        if (_lidEdit is not { } edit) return;
        // A clean draft or stale edit is rebuilt immediately rather than debounced; the rebuild is
        // started, not awaited, before the edit ends.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale) RebuildLiddedBoxAsync();
        edit.EndEdit();
    }

    // A choice is committed on its own edit, like a step change.
    private void LiddedBoxFontSelected(object? sender, DesktopTemplateFontFace face) {
        if (_lidUpdating || _lidPanel is not { } vm || _lidEdit is not { } edit || sender is not TemplateSettingsFieldViewModel field) return;
        var slot = field.Parameter.Id;
        // The face is stored and shown before its key is known, so the field reflects the pick at
        // once.
        _lidFaces[slot] = face;
        RememberTemplateFont(face);
        RefreshLiddedBoxFontFields(vm);
        // Clears any typed draft for the slot; the value itself is written once the key resolves.
        edit.ChangeDraft(slot, null);
        UpdateLiddedBoxEligibility();
        // Each pick records its number beside its task, so an older lookup that finishes late sees
        // a different number and discards itself.
        var request = _lidFontRequestSeed + 1;
        _lidFontRequestSeed = request;
        _lidFontRequests[slot] = (request, ApplyLiddedBoxFontAsync(slot, face, vm, edit, request));
    }

    private async Task ApplyLiddedBoxFontAsync(string slot, DesktopTemplateFontFace face, TemplateSettingsViewModel vm, TemplateEditSession<CadPartSetTemplateInstance> edit, long request) {
        var key = await _nameplateFonts.IdentityKeyAsync(face);
        // Discards the result if the session or panel changed, a newer pick replaced this request,
        // or the slot now holds another face.
        if (edit != _lidEdit || vm != _lidPanel || !_lidFontRequests.TryGetValue(slot, out var pending) || pending.Item1 != request || !ReferenceEquals(face, _lidFaces.GetValueOrDefault(slot))) return;
        _lidFontRequests.Remove(slot);
        // Writes the key only when it exists and differs from the stored value, but the
        // field-changed handling runs in either case.
        if (key is not null && key != LiddedBoxParameterResolver.T(LiddedBoxValues(), slot)) SetLiddedBoxValues(new Dictionary<string, TemplateParameterValue> { [slot] = new TemplateTextValue(key) });
        LiddedBoxFieldChanged(this, slot);
    }

    private async Task ResolveLiddedBoxFontsAsync(CadPartSetTemplateInstance? existing, IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token) {
        // Rebuilt from scratch, one target at a time in definition order, each awaiting its own
        // lookup.
        _lidFaces.Clear();
        foreach (var target in LiddedBoxTemplateDefinition.Targets)
            _lidFaces[LiddedBoxTemplateDefinition.TextId(target, "font")] = await ResolveLiddedBoxFontAsync(existing, values, target, token);
    }

    // A slot's choice may point at a face that has been uninstalled or replaced since the model was saved, and a choice made on
    // screen carries the face's own library identity. Either way the face is asked for by that identity alone. An identity no
    // face satisfies is handed back as a null face, so the box shows its resolution failure.
    private async Task<DesktopTemplateFontFace?> ResolveLiddedBoxFontAsync(CadPartSetTemplateInstance? existing, IReadOnlyDictionary<string, TemplateParameterValue> values, string target, CancellationToken token) {
        var slot = LiddedBoxTemplateDefinition.TextId(target, "font");
        // A non-empty stored key is looked up directly. A font failure yields a null face, unless
        // the token was cancelled, in which case the exception propagates.
        if (values.TryGetValue(slot, out var value) && value is TemplateTextValue { Value: not "" } text) {
            try {
                return await _nameplateFonts.FindByKeyAsync(text.Value, null, token);
            } catch (TemplateFontException) when (!token.IsCancellationRequested) {
                return null;
            }
        }
        // The saved label's face is the font of the first outline this slot's lines were drawn
        // with; with none saved, the default face covering the text (the PenHolder/StorageBox form).
        var saved = existing is null ? null : LiddedBoxParameterResolver.RequiredTextSlots(existing.Parameters)
            .Where(line => line.FontId == slot)
            .Select(line => existing.TextOutlines.GetValueOrDefault(line.Slot))
            .FirstOrDefault(outline => outline is not null)?.Font;
        // With a saved outline the face is found from its font; otherwise a default is chosen for
        // the target's text from the preferred label families. Failures again become null unless
        // cancelled.
        try {
            return saved is not null
                ? await _nameplateFonts.FindAsync(saved, token)
                : await _nameplateFonts.ChooseTemplateDefaultAsync(
                    LiddedBoxParameterResolver.T(values, LiddedBoxTemplateDefinition.TextId(target, "text")), PreferredLabelFamilies, token);
        } catch (TemplateFontException) when (!token.IsCancellationRequested) {
            return null;
        }
    }

    private void RefreshLiddedBoxFontFields(TemplateSettingsViewModel vm) {
        var values = LiddedBoxValues();
        foreach (var target in LiddedBoxTemplateDefinition.Targets) {
            var slot = LiddedBoxTemplateDefinition.TextId(target, "font");
            // Every target must have its font field in the panel's Fields, or the indexer throws.
            var field = vm.Fields[slot];
            var face = _lidFaces.GetValueOrDefault(slot);
            // The flag stops the SelectedFont change from re-entering LiddedBoxFontSelected;
            // finally clears it even if the setter throws.
            _lidUpdating = true;
            try {
                field.SelectedFont = face;
            } finally {
                _lidUpdating = false;
            }
            var active = LiddedBoxParameterResolver.TextActive(values, target);
            // A missing face reads as an error when the target's text is active and as dormant
            // when it is not.
            field.SetFontSummary(face is null ? DesktopDisplayMessage.Resource(active ? "PenHolder.Host.FontMissingSummary" : "PenHolder.Host.FontMissingDormant") : DesktopDisplayMessage.Raw(face.DisplayName));
            field.RefreshResources();
            // The preview rides on the field, so a temporary switch has to be repainted on its own.
            if (target == _lidTarget) {
                // The preview shows the first paragraph of the target's text, or an empty string
                // when there is none.
                var paragraph = LiddedBoxParameterResolver.Paragraphs(LiddedBoxParameterResolver.T(values, LiddedBoxTemplateDefinition.TextId(target, "text")))
                    .FirstOrDefault() ?? "";
                RefreshFontPreviewAsync(field, face, paragraph);
            }
        }
    }

    // The resolution panel sees the draft at once while the geometry waits.
    private void ScheduleLiddedBoxBuild() {
        // The previous wait is cancelled and its source disposed before a new one replaces it, so
        // only the latest schedule can reach the build.
        _lidDelay?.Cancel();
        _lidDelay?.Dispose();
        _lidDelay = new CancellationTokenSource();
        // Resolution and status update now; the status tells whether the build is waiting or the
        // last model is kept because of a conflict.
        _lidPanel?.RefreshResolution();
        // While the draft is invalid the box keeps the model the values last produced and says so.
        _lidPanel?.SetStatusResource(_lidPanel.Resolution.IsValid ? "Template.Host.Waiting.LiddedBox" : "Template.Host.ConflictKept");
        UpdateLiddedBoxEligibility();
        RefreshLiddedBoxPanel();
        // Started without awaiting; the caller returns while the pause runs.
        DelayedLiddedBoxBuildAsync(_lidDelay.Token);
    }

    private async Task DelayedLiddedBoxBuildAsync(CancellationToken token) {
        try {
            // The build starts 400 ms after the last schedule. A cancellation is swallowed only
            // when it came from this token, so other failures still surface.
            await Task.Delay(400, token);
            await RebuildLiddedBoxAsync();
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        }
    }

    // A changed face brings a changed shape; an unchanged one reuses what already drew it, keyed by the face and the text.
    private async Task<TemplateTextOutline> LiddedBoxOutlineAsync(string slot, string fontSlot, string text, string fontKey, CancellationToken token) {
        var textField = LiddedBoxTemplateDefinition.TextId(LiddedTargetOf(slot), "text");
        var face = _lidFaces.GetValueOrDefault(fontSlot);
        if (face is not null) {
            // The cache key is the face together with the text, so the same text in a new face is
            // shaped again.
            if (_lidOutlineCache.TryGetValue((face, text), out var cached)) return cached;
            try {
                var outline = await _nameplateFonts.ShapeAsync(face, text, 160, token);
                _lidOutlineCache[(face, text)] = outline;
                return outline;
            } catch (TemplateFontException failure) when (!token.IsCancellationRequested) {
                // A text problem is shown on the text field, any other on the font field.
                var problemField = failure.IsTextProblem ? textField : fontSlot;
                // The text field gets text problems and the font field gets the rest; a coverable
                // font failure also carries a correction.
                throw new TemplateHostFailureException(problemField, failure, !failure.IsTextProblem && IsCoverableFontFailure(failure) ? FontCoverCorrection : null);
            }
        }
        // Without a face, a saved outline is reused only if both its text and its font key still
        // match the current values.
        if (_lidSavedOutlines.TryGetValue(slot, out var saved) && saved.Text == text && saved.Font.Key == fontKey) return saved;
        throw new TemplateHostFailureException(fontSlot, "LiddedBox.Host.FontMissingError");
    }

    // An imported source that fails to decode yields no region.
    private TemplateVectorRegion? LiddedImportedRegion(string slot) {
        try {
            var source = DoorSignParameterResolver.ImportedSource(LiddedPatternValues(), slot);
            // No imported source gives no region; a decoding or generation failure also gives no
            // region instead of throwing.
            return source is null ? null : DoorSignPatternRegion.Build(source, slot);
        } catch (Exception exception) when (exception is InvalidDataException or DoorSignGenerationException) {
            return null;
        }
    }

    private async Task<(Dictionary<string, TemplateTextOutline> Outlines, Dictionary<string, TemplateVectorRegion> Regions)> LoadLiddedBoxArtAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token) {
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // Each required text slot is shaped or fetched in turn and stored under its target.
        foreach (var (target, fontField, textField) in LiddedBoxParameterResolver.RequiredTextSlots(values))
            texts[target] = await LiddedBoxOutlineAsync(target, fontField, textField, LiddedBoxParameterResolver.T(values, fontField), token);
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        // Imported patterns are built from their sources, and library ones are loaded when
        // available. Either way a saved region with the same asset id is the fallback, and with
        // none the build fails on that target.
        foreach (var (target, assetId) in LiddedBoxParameterResolver.RequiredPatterns(values))
            if (LiddedBoxTemplateDefinition.ImportPatternIds.Contains(assetId))
                regions[target] = LiddedImportedRegion(assetId) ?? (_lidSavedPatterns.TryGetValue(target, out var saved) && saved.AssetId == assetId ? saved : throw new TemplateHostFailureException(target, "Template.Host.PatternMissing"));
            else
                regions[target] = NameplatePatternLibrary.IsAvailable(assetId) ? NameplatePatternLibrary.Load(assetId) : _lidSavedPatterns.TryGetValue(target, out var saved) && saved.AssetId == assetId ? saved : throw new TemplateHostFailureException(target, "Template.Host.PatternMissing");
        return (texts, regions);
    }

    // Only while the committed model differs from the prior values, and only while those values can still be resolved.
    private bool NeedsLiddedBoxPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior) {
        // False when the edit is not applied, has errors or has no committed model, or when the
        // prior values would produce the same input as that model.
        if (!edit.IsApplied || edit.DraftErrors.Count > 0 || edit.Committed is not { } saved || LiddedBoxSameInput(prior, saved)) return false;
        return LiddedBoxParameterResolver.Resolve(prior, _lidTarget).IsValid;
    }

    private bool LiddedBoxSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed) {
        var input = LiddedBoxModelInput(values, committed.Parameters);
        // Same only when parameter counts match, every value equals its saved counterpart and the
        // pattern sources agree.
        return input.Count == committed.Parameters.Count && input.All(p => committed.Parameters.TryGetValue(p.Key, out var saved) && Equals(p.Value, saved)) && SamePatternSources(LiddedPatternSourcesSnapshot(), committed.PatternSources);
    }

    /// <summary>
    /// Null when there are no sources, otherwise a fresh ordinal copy of the current map.
    /// </summary>
    private IReadOnlyDictionary<string, string>? LiddedPatternSourcesSnapshot() => _lidPatternSources.Count == 0 ? null : new Dictionary<string, string>(_lidPatternSources, StringComparer.Ordinal);
}
