/*
 * Builds and maintains the item choices in the CAD output preview: which items can be picked and
 * how they are labelled, plus the STL mode, pose source and placement selections. It also decides
 * whether an already frozen output still matches the document. UpdateCadOutputItemChoices rebuilds
 * the choice list and hooks each choice to CadOutputChoiceChanged, which re-prepares the preview
 * when a checkbox flips. The _updatingCadOutputItems flag is shared by the rebuild methods, the
 * selection setters and that handler. While it is set, programmatic changes neither mark the
 * preview stale nor trigger a new preview. IsFrozenItemOutputSourceCurrent reruns the preflight
 * with the frozen ids, scope and options, and compares the new source hash with the stored one.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When non-empty, this takes precedence over the design selection on a reset rebuild, and it
    /// also turns off the part-set expansion.
    /// </summary>
    private Guid[]? _pendingOutputSelection;
    private TorviNia.Core.Procedural.CadProceduralProgram? _featureProgram;
    private CadDocument? _cadOutputLabelSource;
    private bool _cadOutputTemplateBlocked;
    private DesktopItemOutputScope? _cadOutputItemScope;
    private string? _cadOutputEffectiveSha256;
    /// <summary>
    /// Kept with the frozen hash so that the currency check recomputes placement with the same
    /// options that produced it.
    /// </summary>
    private (bool GroundOnPlatform, bool AutoPose) _cadOutputEffectiveOptions;
    private bool _updatingCadOutputItems;
    private CadItemPoseChoice? _selectedCadItemPoseSource;
    private CadItemStlMode? _selectedCadItemStlMode;
    /// <summary>
    /// Becomes true only through the setter outside an update, so a mode set by a rebuild does not
    /// count as chosen.
    /// </summary>
    private bool _cadItemStlModeChosen;
    private CadItemPlacementChoice? _selectedCadItemPlacement;
    private CadProjectAuthoringContext? _cadOutputSourceAuthoringContext;
    /// <summary>
    /// Returns at once when there is no unsettled feature input. Otherwise it requires every
    /// feature node related to the selected items to be unchanged between the committed program and
    /// the pending input, and throws if any node differs.
    /// </summary>
    private void EnsureSelectedFeatureDraftAllowed(IReadOnlySet<Guid> selected)
    {
        if (!HasUnsettledFeatureInput) return;
        var document = _session.Document;
        var state = document.Procedural;
        // Independence cannot be checked when text is uncommitted, when there is no procedural
        // state, or when the edited program is not the document's program, so all three cases
        // throw.
        if (_featureHasUncommittedText || state is null || _featureProgram?.Id != state.Program.Id)
            throw new InvalidOperationException("未完成的特征输入尚不能证明与所选物品独立。");
        var pending = BuildFeatureInput();
        // Only selected ids that belong to at least one object in the document reach the
        // related-node lookup.
        var related = DesktopItemOutputEligibility.RelatedFeatureNodeIds(
            document,
            document.Objects.Where(cadObject => cadObject.ItemId is not null && selected.Contains(cadObject.ItemId.Value)).Select(cadObject => cadObject.ItemId!.Value).ToHashSet());
        var values = TorviNia.Core.Procedural.CadProceduralGraph.ResolveParameters(state.Program);
        var pendingValues = TorviNia.Core.Procedural.CadProceduralGraph.ResolveParameters(pending);
        foreach (var node in state.Program.Nodes.Where(candidate => related.Contains(candidate.Id)))
        {
            var committed = pending.Nodes.SingleOrDefault(candidate => candidate.Id == node.Id);
            // A node that is missing from the pending program, or that serializes differently,
            // skips this block and throws below.
            if (committed is not null && System.Text.Json.JsonSerializer.Serialize(node) == System.Text.Json.JsonSerializer.Serialize(committed))
            {
                // Parameters are compared as resolved values, input assets as the programs' asset
                // records (id, name, kind, revision).
                var changedParameter = TorviNia.Core.Procedural.CadProceduralGraph.ReferencedParameters(node).Any(name => pendingValues.GetValueOrDefault(name) != values.GetValueOrDefault(name));
                // An identical node can still change output through its inputs. For example, a
                // referenced parameter that resolves to 10 in the committed program and to 12 in
                // the pending one leads to the throw.
                if (!changedParameter && !TorviNia.Core.Procedural.CadProceduralInputs.ReferencedAssetIds(node).Any(id => pending.Inputs.FirstOrDefault(asset => asset.Id == id) != state.Program.Inputs.FirstOrDefault(asset => asset.Id == id))) continue;
            }
            throw new InvalidOperationException("所选物品依赖尚未完成或失败的特征输入，不能输出旧结果。");
        }
    }

    /// <summary>
    /// Auto-posed ids exist only when grounding is on and the use is Download; they are the ids
    /// with a recommended print pose. For example, 3 ids of which 2 have a pose give 2 auto ids and
    /// a true flag. Under Manufacturing the set is empty and the flag equals AutoPose.
    /// </summary>
    private DesktopItemOutputPlacement EffectiveOutputPlacement(CadDocument document, IReadOnlyList<Guid> ids, (bool GroundOnPlatform, bool AutoPose) options)
    {
        var autoIds = options.GroundOnPlatform && ItemOutputUse == DesktopItemOutputUse.Download
            ? ids.Where(id => RecommendedPrintPose(document, id) is not null).ToHashSet()
            : [];
        return new(autoIds, autoIds.Count > 0 || options.AutoPose);
    }

    private bool IsFrozenItemOutputSourceCurrent()
    {
        var ids = _cadOutputItemIds;
        var scope = _cadOutputItemScope;
        var previousSha = _cadOutputEffectiveSha256;
        // Missing frozen data, a different project or a changed authoring context all mean the
        // frozen output is not current.
        if (ids is not { Length: > 0 } || scope is null || previousSha is null || scope.ProjectId != _session.Document.ProjectId || _session.AuthoringContext != _cadOutputSourceAuthoringContext) return false;
        try
        {
            EnsureSelectedTemplateDraftAllowed(ids.ToHashSet());
            var document = _session.Document;
            var placement = EffectiveOutputPlacement(document, ids, _cadOutputEffectiveOptions);
            var proposed = DesktopItemOutputEligibility.Preflight(document, ids, scope.PoseSource, ItemOutputUse, placement);
            return string.Equals(proposed.RelevantSourceSha256, previousSha, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// PrintThisItem and SendToSlice count as manufacturing; every other intent is a download.
    /// </summary>
    private DesktopItemOutputUse ItemOutputUse => CurrentCadOutputIntent is CadOutputIntent.PrintThisItem or CadOutputIntent.SendToSlice ? DesktopItemOutputUse.Manufacturing : DesktopItemOutputUse.Download;

    /// <summary>
    /// Joins a device part with the build volume width, depth and height using '|'. The device part
    /// is the slicing target's source id for SendToSlice, or the literal "reference" otherwise. The
    /// numbers use round-trip formatting in invariant culture, so the key is stable across locales.
    /// </summary>
    private string CadOutputDeviceKey => string.Create(CultureInfo.InvariantCulture, $"{(CurrentCadOutputIntent == CadOutputIntent.SendToSlice ? _currentSlicingTarget?.SourceId ?? "" : "reference")}|{CadOutputBuildVolume.Width:R}|{CadOutputBuildVolume.Depth:R}|{CadOutputBuildVolume.Height:R}");

    /// <summary>
    /// Assembly output always qualifies when multi-item; slicing qualifies only with more than one
    /// frozen item id.
    /// </summary>
    public bool IsMultiItemStlExport => IsMultiItemOutput && (CurrentCadOutputIntent == CadOutputIntent.AssemblyOutput ||
        (CurrentCadOutputIntent == CadOutputIntent.SendToSlice && _cadOutputItemIds is { Length: > 1 }));

    private bool IsSeparateFileOutput(CadOutputIntent intent, string? modeKey) => modeKey == "separate" && (intent == CadOutputIntent.AssemblyOutput || (intent == CadOutputIntent.SendToSlice && _cadOutputItemIds is { Length: > 1 }));

    /// <summary>
    /// Recreates the choice lists with the current CadTexts, then reselects the entries by their
    /// saved key or source so selections survive a language change. The flag keeps the reselection
    /// from marking the preview stale or recording a user choice.
    /// </summary>
    private void RefreshMultiItemOutputLanguage()
    {
        var mode = SelectedCadItemStlMode?.Key;
        var pose = SelectedCadItemPoseSource?.Source;
        var placement = SelectedCadItemPlacement?.Key;
        _updatingCadOutputItems = true;
        try
        {
            CadItemStlModes = [
                new("separate", CadTexts["Design.Item.Mode.Separate"]),
                new("merged", CadTexts["Design.Item.Mode.Merged"])];
            CadItemPoseSources = [
                new(DesktopItemPoseSource.Edit, CadTexts["Design.Item.Pose.Edit"]),
                new(DesktopItemPoseSource.Assembly, CadTexts["Design.Item.Pose.Assembly"])];
            OnPropertyChanged(nameof(CadItemStlModes));
            OnPropertyChanged(nameof(CadItemPoseSources));
            if (mode is not null) SelectedCadItemStlMode = CadItemStlModes.Single(x => x.Key == mode);
            if (pose is not null) SelectedCadItemPoseSource = CadItemPoseSources.Single(x => x.Source == pose);
            RefreshPlacementChoices(placement);
        }
        finally { _updatingCadOutputItems = false; }
    }

    private void RefreshCadOutputChoiceLabels()
    {
        // Passing resetSelection false keeps the current ticks; the summary then lists the
        // selected labels one per line.
        if (!IsCadOutputPreviewOpen || _cadOutputLabelSource is not { } document) return;
        UpdateCadOutputItemChoices(document, resetSelection: false);
        AssemblyOutputSummary = string.Join("\n", _cadOutputChoices.Where(x => x.IsSelected).Select(x => x.Label));
    }

    private void RefreshCadOutputPreviewLanguage()
    {
        if (!IsCadOutputPreviewOpen || _cadOutputItemIds is null || _cadOutputLabelSource is null) return;
        RefreshCadOutputChoiceLabels();
        // With no items the no-selection texts apply. When blocked, the template check is rerun
        // only so that its blocked summary and error text are regenerated in the current language.
        if (_cadOutputItemIds.Length == 0) ApplyCadOutputNoSelectionTexts();
        else if (_cadOutputTemplateBlocked)
        {
            try { EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet()); }
            catch (TemplateOutputBlockedException ex) { SetCadOutputBlockedSummary(DesktopDisplayMessage.Raw(ex.Summary)); SetCadOutputPreviewErrorText(DesktopErrorPresentation.CreateMessage(ex)); }
        }
        NotifyCadOutputColorChoice();
    }

    private void ApplyCadOutputNoSelectionTexts()
    {
        SetCadOutputBlockedSummary(DesktopDisplayMessage.Resource("Cad.Output.Eligibility.NoSelection"));
        SetDesignOutputRequestSummary(CadTexts["Cad.Output.Eligibility.NoSelection"]);
        SetCadOutputPreviewMessage(DesktopDisplayMessage.Raw(CadTexts["Cad.Output.Eligibility.NoSelection"]));
        // The error text starts with the no-selection message and then lists the labels of choices
        // that cannot be selected, one per line.
        SetCadOutputPreviewErrorText(DesktopDisplayMessage.Raw(CadTexts["Cad.Output.Eligibility.NoSelection"] + "\n" + string.Join("\n", _cadOutputChoices.Where(x => !x.CanSelect).Select(x => x.Label))));
    }

    private void RefreshPlacementChoices(string? preserveKey)
    {
        // Only assembly output in separate mode counts as separate; that changes the center label
        // and makes "center" the default when no key is preserved.
        var separate = CurrentCadOutputIntent == CadOutputIntent.AssemblyOutput && SelectedCadItemStlMode?.Key == "separate";
        // The previous flag value is restored instead of false, because
        // RefreshMultiItemOutputLanguage calls this while the flag is already set.
        var wasUpdating = _updatingCadOutputItems;
        _updatingCadOutputItems = true;
        try
        {
            CadItemPlacementChoices =
            [
                new CadItemPlacementChoice("keep", CadTexts["Design.Item.Placement.Keep"]),
                new CadItemPlacementChoice("center", CadTexts[separate ? "Design.Item.Placement.IndependentCenter" : "Design.Item.Placement.GroupCenter"])
            ];
            OnPropertyChanged(nameof(CadItemPlacementChoices));
            SelectedCadItemPlacement = CadItemPlacementChoices.Single(x => x.Key == (preserveKey ?? (separate ? "center" : "keep")));
        }
        finally { _updatingCadOutputItems = wasUpdating; }
    }

    public CadItemPoseChoice? SelectedCadItemPoseSource
    {
        get => _selectedCadItemPoseSource;
        // Only a user change, made while the preview is open and an output scope is frozen, marks
        // the output stale.
        set { if (!SetProperty(ref _selectedCadItemPoseSource, value)) return; if (!_updatingCadOutputItems && IsCadOutputPreviewOpen && _cadOutputItemScope is not null) MarkCadOutputStale(); }
    }
    public CadItemStlMode? SelectedCadItemStlMode
    {
        get => _selectedCadItemStlMode;
        // A user change of mode records that a mode was chosen and resets placement to the default
        // for the new mode. The color choice is notified even during programmatic updates.
        set { if (!SetProperty(ref _selectedCadItemStlMode, value)) return; if (!_updatingCadOutputItems) _cadItemStlModeChosen = true; if (!_updatingCadOutputItems) RefreshPlacementChoices(null); NotifyCadOutputColorChoice(); if (!_updatingCadOutputItems && IsCadOutputPreviewOpen && _cadOutputItemScope is not null) MarkCadOutputStale(); }
    }
    public CadItemPlacementChoice? SelectedCadItemPlacement
    {
        get => _selectedCadItemPlacement;
        set { if (!SetProperty(ref _selectedCadItemPlacement, value)) return; if (!_updatingCadOutputItems && IsCadOutputPreviewOpen && _cadOutputItemScope is not null) MarkCadOutputStale(); }
    }
    private bool UseItemOutput(CadDocument document) => document.Items is not null;

    private void UpdateCadOutputItemChoices(CadDocument document, bool resetSelection)
    {
        // Output roots are object ids; an item is a root when one of its objects is.
        var roots = TorviNia.Core.Editing.CadAssemblyService.OutputRoots(document).Select(id => document.GetRequiredObject(id).ItemId).ToHashSet();
        // An item is selectable only if it is an output root and its eligibility allows it as a
        // template root.
        var evaluated = document.Items.Select(item => { var eligibility = EvaluateCadOutputItem(document, item.Id); return (Item: item, CanSelect: roots.Contains(item.Id) && eligibility.CanBeTemplateRoot, Reason: eligibility.Reason); }).ToArray();
        // When not resetting and every stored (id, label, selectable, detail) tuple matches the
        // freshly evaluated one, the existing choices and their handlers are kept.
        if (!resetSelection &&
            _cadOutputChoices.Select(x => (x.Id, x.Label, x.CanSelect, x.Detail)).SequenceEqual(
                evaluated.Select(x => (x.Item.Id, FormatCadOutputItemChoiceLabel(x.Item, x.Reason), x.CanSelect, FormatCadOutputItemChoiceDetail(x.Item))))) return;
        // Unhooks the discarded choices so they can no longer trigger previews.
        foreach (var previousChoice in _cadOutputChoices) previousChoice.PropertyChanged -= CadOutputChoiceChanged;
        var choices = new List<CadOutputItemChoice>(evaluated.Length);
        _updatingCadOutputItems = true;
        // On a reset the sources are tried in order: the pending selection, then every item that
        // owns an object if nothing is selected in the design, then the design selection. Without
        // a reset the currently ticked ids are kept.
        var selectedItems = resetSelection
            ? _pendingOutputSelection is { Length: > 0 } pending ? pending.ToHashSet() : _selectedDesignItemIds.Length == 0 ? document.Objects.Where(item => item.ItemId.HasValue).Select(item => item.ItemId!.Value).ToHashSet() : _selectedDesignItemIds.ToHashSet()
            : _cadOutputChoices.Where(x => x.IsSelected).Select(x => x.Id).ToHashSet();
        if (resetSelection && selectedItems.Count == 0 && SelectedAssemblyPart is { } selectedPart) selectedItems.Add(selectedPart.Id);
        // Widens the selection to whole part sets. If a set's outputs are A and B and only A is
        // selected, B is added as well.
        if (resetSelection && _pendingOutputSelection is not { Length: > 0 })
            foreach (var location in CadDesignSession.LocatePartSets(document).Where(partSet => partSet.Instance.Outputs.Any(o => selectedItems.Contains(o.ItemId))).ToArray()) selectedItems.UnionWith(location.Instance.Outputs.Select(o => o.ItemId));
        foreach (var item in evaluated)
        {
            var current = item.Item;
            var choice = new CadOutputItemChoice(current.Id, FormatCadOutputItemChoiceLabel(current, item.Reason) + (current.Auxiliary is null ? "" : CadTexts["Cad.Output.Item.AuxiliarySuffix"]), item.CanSelect, FormatCadOutputItemChoiceDetail(current), OutputConditionKindOf(document, current.Id))
                { IsSelected = item.CanSelect && ((resetSelection && selectedItems.Count == 0 && current.Auxiliary is null) || selectedItems.Contains(current.Id)) };
            choice.PropertyChanged += CadOutputChoiceChanged;
            choices.Add(choice);
        }
        _cadOutputChoices = choices;
        _updatingCadOutputItems = false;
        OnPropertyChanged(nameof(CadOutputItemChoices));
    }

    /// <summary>
    /// Async void, so exceptions are caught here and shown as error text instead of escaping to the
    /// caller's context. Changes made while the flag is set, changes to other properties and
    /// changes while the preview is closed are ignored.
    /// </summary>
    private async void CadOutputChoiceChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (_updatingCadOutputItems || args.PropertyName != nameof(CadOutputItemChoice.IsSelected) || !IsCadOutputPreviewOpen) return;
        try { await PrepareCadOutputPreviewAsync(CurrentCadOutputIntent); }
        catch (Exception exception) { SetCadOutputPreviewErrorText(DesktopErrorPresentation.CreateMessage(exception)); }
    }
}
