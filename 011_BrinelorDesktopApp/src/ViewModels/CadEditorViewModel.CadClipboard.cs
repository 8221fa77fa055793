/*
 * Copy turns the selected objects into a detached snapshot on a background task and stores it in
 * _copiedObjects. Paste waits for a copy that is still running, gives the fragment new ids, shifts
 * it by a growing offset and sends it to the import preview; _cadPasteSequence counts pastes since
 * the last copy. The file also holds the dock and command tab state and the readiness checks for
 * manual commands. It also holds the two import previews: they stage an "ImportInputs" command
 * draft on the session, set _suppressSessionPreviewRefresh while they run, and close a draft they
 * did not finish.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A second copy is refused while _copyCadTask is still running, so a running snapshot is never
    /// replaced.
    /// </summary>
    public bool CanCopyCadSelection =>
        CanSelectActiveDocument && !IsAnyPreviewActive && SelectionCount > 0 &&
        _copyCadTask is not { IsCompleted: false };

    /// <summary>
    /// Paste is enabled as soon as a copy starts, not only once it ends; the paste then awaits that
    /// task.
    /// </summary>
    public bool CanPasteCadSelection =>
        CanModifyFormalDocument && CanEditActiveDocument &&
        (_copiedObjects is not null || _copyCadTask is { IsCompleted: false });

    [RelayCommand(CanExecute = nameof(CanCopyCadSelection))]
    public async Task CopyCadSelectionAsync(CancellationToken cancellationToken = default)
    {
        // The guard is checked again because this public method can be called without going
        // through the command's CanExecute.
        if (!CanCopyCadSelection)
            return;
        var source = _session.Document;
        var selected = source.SelectedObjectIds.ToArray();
        // The old clipboard and the paste offset are reset before anything can fail, so a refused
        // or failed copy leaves nothing to paste.
        _copiedObjects = null;
        _cadPasteSequence = 0;
        // If a selected object has a restricted owner, the copy stops and the status names that
        // owner. An empty restriction list chooses the engineering (policy-only) message over the
        // manufacturing one.
        if (_session.ManufacturingRestrictedOwner(selected) is var denied and not null)
        {
            ReportManufacturingRestrictedCopy(denied.Value.Name, denied.Value.Restrictions.Count == 0);
            NotifyCadClipboardState();
            return;
        }
        // Normalization copies every mesh or surface payload.  Keep that work
        // outside the UI thread, whether it was requested by a button or by a
        // dispatched keyboard command.
        _copyCadTask = Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = CustomShapeStore.CreateNormalizedSnapshot(source, selected);
            // Transforms come from the source document, so each copied object keeps its placement
            // in the document rather than the one in the normalized snapshot. ToDictionary throws
            // on duplicate ids.
            var transforms = source.Objects.ToDictionary(item => item.Id, item => item.Transform);
            // GeneratedSource is cleared on every copied object, and the result is made a detached
            // snapshot so it shares nothing with the live document.
            var copy = normalized
                .ReplaceObjects(normalized.Objects.Select(item =>
                    item with { GeneratedSource = null, Transform = transforms[item.Id] }))
                .CreateDetachedSnapshot();
            cancellationToken.ThrowIfCancellationRequested();
            return copy;
        }, cancellationToken);
        // Notified right after the task starts, so the copy button disables and paste becomes
        // available while the snapshot is still being built.
        NotifyCadClipboardState();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the field write and the
            // status calls that follow run there.
            _copiedObjects = await _copyCadTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the command unchanged; _copiedObjects stays null.
            throw;
        }
        catch (CadFrozenRestrictionException error)
        {
            // A restriction found during normalization gives the same status as the pre-check
            // above.
            ReportManufacturingRestrictedCopy(error.ItemName, error.PolicyOnly);
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or InvalidDataException
            or ArgumentException)
        {
            // Other expected failures become a status message. _copiedObjects stays null, so once
            // the task ends paste is disabled again.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed", GetCadFailureDetail(error)), false);
        }
        finally { NotifyCadClipboardState(); }
    }

    [RelayCommand(CanExecute = nameof(CanPasteCadSelection))]
    private async Task PasteCadSelectionAsync(CancellationToken cancellationToken)
    {
        if (!CanPasteCadSelection)
            return;
        // A true result from RejectOrdinaryGeometry ends the paste before anything is awaited.
        if (RejectOrdinaryGeometry())
            return;
        CadDocument? source;
        try
        {
            var pending = _copyCadTask;
            // A fast paste immediately after copy should wait for the snapshot.
            source = pending is null ? _copiedObjects : await pending.WaitAsync(cancellationToken).ConfigureAwait(true);
            // Checked again after the await, because the document state may have changed while the
            // copy was finishing.
            if (!CanModifyFormalDocument || !CanEditActiveDocument || source is null)
                return;
            cancellationToken.ThrowIfCancellationRequested();
            // EnsureImportAllowed signals refusal by throwing InvalidOperationException; the paste
            // then ends without a status message.
            try { EnsureImportAllowed(); }
            catch (InvalidOperationException) { return; }
            // New ids come from a detached copy of the clipboard, so the stored snapshot is never
            // changed and can be pasted any number of times.
            var fragment = CustomShapeStore.RehydrateWithNewIds(source.CreateDetachedSnapshot());
            // checked throws OverflowException instead of wrapping. The first paste after a copy
            // uses sequence 1 and an offset of (5, 5, 0); the second uses (10, 10, 0).
            var sequence = checked(_cadPasteSequence + 1);
            var offset = new CadVector3(sequence * 5, sequence * 5, 0);
            fragment = fragment.ReplaceObjects(fragment.Objects.Select(item =>
                item with { Transform = item.Transform with { Position = item.Position + offset } }));
            await PreviewImportedFragmentAsync(fragment, cancellationToken).ConfigureAwait(true);
            // The sequence only advances once the preview succeeds, so a failed or cancelled paste
            // leaves the next paste at the same offset.
            _cadPasteSequence = sequence;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or InvalidDataException
            or ArgumentException or TimeoutException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed", GetCadFailureDetail(error)), false);
        }
    }
    /// <summary>
    /// The restriction message is nested as the argument of OperationFailed; policyOnly chooses
    /// between its engineering and manufacturing wording.
    /// </summary>
    private void ReportManufacturingRestrictedCopy(string itemName, bool policyOnly)
        => SetCadDisplayStatus(DesktopDisplayMessage.Resource(
            "Cad.Status.OperationFailed", DesktopDisplayMessage.Resource(
                policyOnly ? "Cad.Status.EngineeringRestrictedCopy" : "Cad.Status.ManufacturingRestrictedCopy", itemName)), true);

    /// <summary>
    /// Both the properties and the commands' CanExecute are raised, because bindings and commands
    /// read them separately.
    /// </summary>
    private void NotifyCadClipboardState()
    {
        OnPropertyChanged(nameof(CanCopyCadSelection));
        OnPropertyChanged(nameof(CanPasteCadSelection));
        CopyCadSelectionCommand.NotifyCanExecuteChanged();
        PasteCadSelectionCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Picks these five definitions from s_shapeOptions in this order; Single throws if an id is
    /// missing or appears twice. Each copy gets an AutomationId such as
    /// "Design.Native.Create.basic.box".
    /// </summary>
    private static IReadOnlyList<CadShapeOption> CreateCommandShapeOptions()
        => new[] { "basic.box", "basic.cylinder", "basic.sphere", "basic.cone", "basic.text" }
            .Select(id => s_shapeOptions.Single(item => item.DefinitionId == id) with
            {
                AutomationId = string.Concat("Design.Native.Create.", id)
            })
            .ToArray();

    public IReadOnlyList<CadShapeOption> CommandShapeOptions => s_commandShapeOptions.Value;

    public bool IsNativeCommandCardOpen => IsManualReviewOpen || IsArrayInteractionMode;

    public bool HasNativeViewportCommand =>
        IsNativeCommandCardOpen || (IsFeatureEditorOpen && UsesFeatureManualPreview);

    public bool HasNativeViewportApplyStep =>
        IsBatchImportPending || IsInspectorCommand || (IsFeatureEditorOpen && UsesFeatureManualPreview);

    public string NativeViewportCommandTitle => IsArrayInteractionMode
        ? CadTexts["Design.Array"]
        : IsFeatureEditorOpen ? CadTexts["Feature.Title"] : ManualCommandName;

    public string NativeSendToSliceText =>
        CadTexts[IsNativeCommandsCompact ? "Navigation.Slice" : "Design.SendToSlice"];

    public bool ShowReferenceDetails =>
        IsReferenceDetailsExpanded || HasReferenceMismatch || RequiresLegacyCoordinateInterpretation;

    [RelayCommand]
    private void ToggleNativeLibrary() => IsNativeLibraryExpanded = !IsNativeLibraryExpanded;

    [RelayCommand]
    private void ToggleReferenceDetails() => IsReferenceDetailsExpanded = !IsReferenceDetailsExpanded;

    /// <summary>
    /// With online AI off, only the first dock tab is offered. With it on, the local codex tab is
    /// appended when it is available.
    /// </summary>
    public IReadOnlyList<PpTabItem> DockTabs => DesktopDistributionPolicy.OnlineAiEnabled
        ? IsLocalCodexAvailable ? [.. _dockTabs, _localCodexTab] : _dockTabs
        : [_dockTabs[0]];
    public PpTabItem SelectedDockTab
    {
        // The local codex tab wins when it is open. Otherwise _dockTabs[1] is shown while the AI
        // dock is open, else _dockTabs[0].
        get => IsLocalCodexDockOpen ? _localCodexTab : _dockTabs[_isAiCadDockOpen ? 1 : 0];
        set
        {
            // Values that are not strings are ignored. Both flags are set from the name, so
            // picking any other tab closes the AI and local codex docks.
            if (value?.Value is not string name) return;
            if (name == "LocalCodex" && !IsLocalCodexAvailable) return;
            IsLocalCodexDockOpen = name == "LocalCodex";
            IsAiCadDockOpen = name == "AiCad";
        }
    }
    public bool HasAiCadDock => DesktopDistributionPolicy.OnlineAiEnabled && (AiCad is not null || IsProfessionalEditor || IsLocalCodexAvailable);

    public bool IsAiCadDockOpen
    {
        get => _isAiCadDockOpen;
        set
        {
            // Opening is refused while online AI is off; closing is always allowed.
            if (value && !DesktopDistributionPolicy.OnlineAiEnabled)
                return;
            // The side effects below run only when the value really changes.
            if (!SetProperty(ref _isAiCadDockOpen, value))
                return;
            if (value) IsLocalCodexDockOpen = false;
            OnPropertyChanged(nameof(SelectedDockTab));
            if (value) AiCad?.OnDockShownAsync();
            if (!value)
            {
                // On close, the shown AI candidate is cleared before the dock is told it is
                // hidden.
                ShowAiCandidate(null);
                AiCad?.OnDockHidden();
            }
        }
    }

    /// <summary>
    /// The "Ai" tab is filtered out when online AI is off.
    /// </summary>
    public IReadOnlyList<PpTabItem> CommandTabs => DesktopDistributionPolicy.OnlineAiEnabled
        ? _commandTabs
        : _commandTabs.Where(tab => (tab.Value as string) is not "Ai").ToArray();

    /// <summary>
    /// Transform counts as selected when no tab is selected.
    /// </summary>
    public bool IsTransformCommands => SelectedCommandTab?.Value is "Transform" or null;
    public bool IsCreateCommands => SelectedCommandTab?.Value as string == "Create";
    public bool IsModifyCommands => SelectedCommandTab?.Value as string == "Modify";
    public bool IsCombineCommands => SelectedCommandTab?.Value as string == "Combine";
    public bool IsGenerateCommands => SelectedCommandTab?.Value as string == "Generate";
    public bool IsSurfaceCommands => SelectedCommandTab?.Value as string == "Surface";
    public bool IsInspectCommands => SelectedCommandTab?.Value as string == "Inspect";
    public bool IsAiCommands => DesktopDistributionPolicy.OnlineAiEnabled && SelectedCommandTab?.Value as string == "Ai";

    private void RefreshCommandTabLabels()
    {
        OnPropertyChanged(nameof(NativeSendToSliceText));
        foreach (var tab in CommandTabs)
            tab.UpdateDisplayLabel(CadTexts["Design.Commands." + tab.Value?.ToString()]);
        // Index 0 of _dockTabs gets the properties label and index 1 the AI label, matching the
        // order SelectedDockTab reads them in.
        _dockTabs[0].UpdateDisplayLabel(CadTexts["Cad.Tab.Properties"]);
        _dockTabs[1].UpdateDisplayLabel(CadTexts["AiCad.Design.Title"]);
        _localCodexTab.UpdateDisplayLabel(CadTexts["LocalCodex.Title"]);
    }

    [RelayCommand]
    private void ShowLibrary(string category)
    {
        // Tabs are matched by the string form of their value; an unknown category changes nothing.
        var item = _leftTabOptions.FirstOrDefault(item => item.Value?.ToString() == category);
        if (item is not null)
        {
            SelectedLeftTabOption = item;
            IsNativeLibraryExpanded = true;
            IsObjectTreeCollapsed = false;
        }
    }

    [RelayCommand]
    private async Task OpenAdvancedKindAsync(string name, CancellationToken cancellationToken)
    {
        // IsDefined rejects numeric strings that parse but name no member, such as "99".
        if (!Enum.TryParse<CadAdvancedGeometryKind>(name, out var kind) || !Enum.IsDefined(kind))
            return;
        if (!CanEditActiveDocument || IsManualCommandActive)
            return;
        await OpenAdvancedCommandAsync(cancellationToken).ConfigureAwait(true);
        // The kind is chosen only when the chooser is available after opening. First throws if
        // AdvancedCommands has no entry for that kind.
        if (CanChooseAdvancedCommand)
        {
            SelectedAdvancedCommand = AdvancedCommands.First(item => item.Value == kind);
        }
    }

    /// <summary>
    /// A batch counts as pending only once its fragments are staged and the session draft has
    /// reached Ready.
    /// </summary>
    public bool IsBatchImportPending => _manualImportBatchFragments is not null &&
        _session.CommandDraft?.GetSnapshot().State == CadCommandDraftState.Ready;

    /// <summary>
    /// At most five names are shown; for seven files the text is the first five joined by commas,
    /// followed by an ellipsis.
    /// </summary>
    public string BatchImportSummary =>
        string.Join(", ", _manualImportBatchFileNames.Take(5)) + (_manualImportBatchFileNames.Count > 5 ? "…" : string.Empty);

    public bool IsManualReviewOpen =>
        IsAdvancedCommandOpen || (IsManualCommandActive && !IsFeatureEditorOpen && !IsArrayInteractionMode);

    public string ManualCommandName => IsAdvancedCommandOpen
        ? SelectedAdvancedCommand?.Label ?? ""
        : _session.CommandDraft?.Descriptor.Id == "ImportInputs"
            ? CadTexts["Design.ImportModel"]
            : _session.CommandDraft?.Descriptor.Id ?? "";

    public bool IsManualCommandActive => _session.CommandDraft is not null;
    public bool CanPreviewManualCommand =>
        !IsBusy
        && !IsBooleanRunning
        && (IsFeatureEditorOpen || (IsAdvancedCommandOpen && _session.CommandDraft is null)
            || _session.CommandDraft?.GetSnapshot().State is CadCommandDraftState.InputRequired or CadCommandDraftState.Editing or CadCommandDraftState.Ready);
    /// <summary>
    /// Apply needs the inputs to be unchanged since the last successful preview: the signature
    /// stored then must equal the current one.
    /// </summary>
    public bool CanApplyManualCommand => CanPreviewManualCommand &&
        _manualInputSignature is not null && _manualInputSignature == CurrentManualInputSignature() &&
        _session.CanApplyCommand;

    public event Action<bool> ManualCommandFinished;

    /// <summary>
    /// The invariant culture and the "R" format make the same values give the same text under any
    /// locale, so the comparison depends only on the values.
    /// </summary>
    private string ArrayInputSignature() =>
        FormattableString.Invariant(
            $"{ResolveArrayMode()}:{ArrayCount:R}:{ArrayCountX:R}:{ArrayCountY:R}:{ArraySpacing:R}:{ArraySpacingX:R}:{ArraySpacingY:R}:{ArrayCenterX:R}:{ArrayCenterY:R}:{ArrayCenterZ:R}");

    /// <summary>
    /// The operation is serialized after CurrentManualOperation adds the live align and boolean
    /// choices, so changing those choices changes the signature.
    /// </summary>
    private string OperationInputSignature() =>
        JsonSerializer.Serialize(CurrentManualOperation());

    /// <summary>
    /// Adds the current UI choices to the staged operation: Align uses selection bounds unless
    /// aligning to the primary, and Boolean takes the selected boolean option. A null operation
    /// stays null.
    /// </summary>
    private CadOperation CurrentManualOperation() => _manualOperation?.Kind switch
    {
        CadOperationKind.Align => _manualOperation with
        {
            AlignSelectionBounds = !AlignToPrimary
        },
        CadOperationKind.Boolean => _manualOperation with
        {
            BooleanOperation = SelectedBooleanOperationOption.Operation
        },
        _ => _manualOperation
    };

    public bool IsManualBoolean => _manualOperation?.Kind == CadOperationKind.Boolean;
    /// <summary>
    /// The order of checks sets priority: advanced command, inspector, retained inputs, batch
    /// import, single import, then the staged operation. With none of these it returns a completed
    /// task.
    /// </summary>
    [RelayCommand]
    private Task RebuildManualOperationAsync(CancellationToken cancellationToken) =>
        IsAdvancedCommandOpen
            ? PreviewAdvancedCommandAsync(cancellationToken)
            : IsInspectorCommand
                ? PreviewInspectorAsync(cancellationToken)
                : IsManualRetainInputs
                    ? PreviewRetainInputsAsync(null, cancellationToken)
                : _manualImportBatchFragments is not null
                    ? PreviewImportedBatchAsync(_manualImportBatchFragments, _manualImportBatchFileNames, cancellationToken)
                    : _manualImportFragment is not null
                    ? PreviewImportedFragmentAsync(_manualImportFragment, cancellationToken, _manualImportAssets, _manualImportCreateNewItem)
                    : CurrentManualOperation() is not { } operation
                        ? Task.CompletedTask
                        : PreviewOperationAsync(operation, cancellationToken: cancellationToken);

    private async Task PreviewImportedBatchAsync(
        IReadOnlyList<CadDocument> fragments,
        IReadOnlyList<string> fileNames,
        CancellationToken cancellationToken)
    {
        // Batch import owns the staged command. Do not let the generic command
        // path replace the operation reference and leave that draft unclosed.
        if (_session.CommandDraft is { Descriptor: { } descriptor } && descriptor.Id != "ImportInputs")
            throw new InvalidOperationException("请先完成当前命令。");

        // ownedDraft remembers the draft used here so finally can close it. ready is set only
        // after every step has succeeded.
        CadCommandDraft? ownedDraft = null;
        var ready = false;
        _suppressSessionPreviewRefresh = true;
        try
        {
            _manualImportBatchFragments = fragments;
            _manualImportBatchFileNames = fileNames.ToArray();
            _manualInputSignature = null;
            // An open ImportInputs draft is reused; otherwise a new one is begun.
            var draft = _session.CommandDraft ?? _session.BeginCommand("ImportInputs");
            ownedDraft = draft;
            draft.ContinueEditing();
            IsBusy = true;
            NotifyManualCommandState();
            var receipt = await draft.PreviewImportBatchAsync(fragments, fileNames, cancellationToken);
            // A failed receipt is thrown, so the finally block treats it like any other failure.
            if (!receipt.Succeeded) throw receipt.ToException();
            // The signature is taken only after a successful preview, which is what enables apply.
            _manualInputSignature = CurrentManualInputSignature();
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, requestCameraFit: true);
            ready = true;
        }
        finally
        {
            // On failure or cancellation, the batch fields are emptied and the draft is closed, so
            // IsBatchImportPending becomes false.
            if (!ready)
            {
                _manualImportBatchFragments = null;
                _manualImportBatchFileNames = Array.Empty<string>();
                await ClearUncommittedHandCommandAsync(ownedDraft);
            }
            _suppressSessionPreviewRefresh = false;
            IsBusy = false;
            NotifyStateProperties();
            NotifyManualCommandState();
        }
    }

    private async Task PreviewImportedFragmentAsync(
        CadDocument fragment,
        CancellationToken cancellationToken,
        IReadOnlyList<CadProceduralInputAsset>? inputAssets = null,
        bool createNewItem = false,
        bool placeNewItemInFreeSpace = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A replacement source changes an existing item in place.  Never fall
        // through to create another object while the explicit edit lock is held.
        if (_replacingFeatureSource is not null)
        {
            await ReplaceImportedFeatureSourceAsync(fragment, inputAssets ?? Array.Empty<CadProceduralInputAsset>(), cancellationToken);
            return;
        }
        if (_session.CommandDraft is { Descriptor: { } descriptor } && descriptor.Id != "ImportInputs")
            throw new InvalidOperationException("请先完成当前命令。");
        if (RejectOrdinaryGeometry())
            throw new CadOrdinaryGeometryBlockedException();
        if (fragment.Procedural is not null)
            throw new InvalidDataException("CAD_IMPORT_NESTED_PROGRAM");
        // The fragment is passed through a document-scoped native draft, and its snapshot is what
        // gets previewed and what any later call receives.
        var frozen = new CadNativeDraft(fragment, CadNativeScope.Document)
            .GetSnapshot().Document;
        // A JSON round trip gives this call its own copy of the assets; null becomes an empty
        // array.
        var assets = JsonSerializer.Deserialize<CadProceduralInputAsset[]>(
            JsonSerializer.Serialize(inputAssets ?? []))!;
        // When no draft is open and no new item is asked for, ResolveAddItemTarget picks the
        // target. Its callback calls this method again with the snapshot, the same assets and the
        // chosen new-item flag. A false result ends this call.
        if (!createNewItem && _session.CommandDraft is null
            && !ResolveAddItemTarget((newItem, token) => PreviewImportedFragmentAsync(
                frozen, token, assets, newItem, placeNewItemInFreeSpace)))
        {
            return;
        }
        // Free-space placement applies only when a new item is created.
        if (createNewItem && placeNewItemInFreeSpace)
            frozen = PlaceImportedFragmentInFreeSpace(frozen);
        // Clearing _manualOperation and storing the import fields makes
        // RebuildManualOperationAsync send later rebuilds back to this method.
        _manualOperation = null;
        _manualImportFragment = frozen;
        _manualImportAssets = assets;
        _manualImportCreateNewItem = createNewItem;
        _manualInputSignature = null;
        _suppressSessionPreviewRefresh = true;
        CadCommandDraft? ownedDraft = null;
        try
        {
            var draft = _session.CommandDraft ?? _session.BeginCommand("ImportInputs");
            ownedDraft = draft;
            IsBusy = true;
            NotifyManualCommandState();
            var importReceipt = await draft.PreviewImportAsync(
                frozen, assets, createNewItem, cancellationToken);
            if (!importReceipt.Succeeded) throw importReceipt.ToException();
            await CompleteHandCommandAsync(cancellationToken);
        }
        catch (CadOrdinaryGeometryBlockedException)
        {
            // The call is repeated for its effects, and its result is ignored, before the
            // exception is rethrown.
            RejectOrdinaryGeometry();
            throw;
        }
        finally
        {
            // Runs on every path, including after CompleteHandCommandAsync, with the draft this
            // call used.
            await ClearUncommittedHandCommandAsync(ownedDraft);
            _suppressSessionPreviewRefresh = false;
            IsBusy = false;
            NotifyStateProperties();
        }
    }
}
