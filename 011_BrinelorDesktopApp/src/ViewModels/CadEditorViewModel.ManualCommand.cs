/*
 * Runs the CAD editor's manual command lifecycle and its cookie cutter template editing.
 * Completing or applying a command first picks the objects to select, because that must happen
 * before the command is applied. It then commits the draft's preview revision, resets the
 * per-command import fields and reselects the result, choosing a whole group when the objects form
 * one. Discarding rolls the draft back and puts back any pending generated scribble draft, and
 * each path ends in NotifyManualCommandState so bound enablement properties re-evaluate. Cookie
 * cutter values are pushed into panel fields while `_ccsUpdating` is set, which makes field-change
 * handlers ignore programmatic writes; user edits are then handled asynchronously, and failures
 * are reported on the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.SceneNodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The fragment's objects are moved onto a throwaway probe item inside a scratch document, the
    /// session is asked for an offset that clears the probe, and every fragment object is shifted
    /// by it. Example: an offset of (10,0,0) moves an object at (5,5,0) to (15,5,0). The fragment
    /// comes back unchanged when the document has no item list or the fragment is empty.
    /// </summary>
    CadDocument PlaceImportedFragmentInFreeSpace(CadDocument fragment)
    {
        var document = _session.Document;
        if (document.Items is null || fragment.Objects.Count == 0)
        {
            return fragment;
        }

        // A fresh Guid keeps the probe from matching any existing item; the scratch document is
        // only passed to the offset search, and the session document is not replaced here.
        var probe = Guid.NewGuid();
        var document2D = document with
        {
            Items = [
                ..document.Items,
                new CadDesignItem(probe, "probe", CadPartPurpose.Reference, CadRigidPose.Identity)
            ],
            Objects = [
                ..document.Objects,
                ..fragment.Objects.Select(o => o with { ItemId = probe })
            ]
        };
        var offset = _session.FindFreePlacementOffset(document2D, new[] { probe });
        // A zero offset means the fragment already sits in free space, so no copy is built.
        return offset == CadVector3.Zero
            ? fragment
            : fragment.ReplaceObjects(fragment.Objects.Select(o => o with
            {
                Transform = o.Transform with { Position = o.Transform.Position + offset }
            }));
    }

    /// <summary>
    /// After this the stored input signature is null and cannot match any later input, and the
    /// notification re-evaluates the dependent command state.
    /// </summary>
    public void InvalidateManualCommandInput()
    {
        _manualInputSignature = null;
        NotifyManualCommandState();
    }


    /// <summary>
    /// The ids to select are collected before ApplyCommand because afterwards the session document
    /// already contains the new objects, so the "not in the current document" filter would match
    /// nothing. Import previews select the newly added objects, and Move and Boolean select their
    /// frozen targets.
    /// </summary>
    private async Task CompleteHandCommandAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Completing requires an open draft; without one this throws before any state changes.
        var draft = _session.CommandDraft ?? throw new InvalidOperationException("缺少手工命令事务。");
        var snapshot = draft.GetSnapshot();
        var importPreview = draft.Descriptor.Id == "ImportInputs";
        var selectIds = importPreview
            ? snapshot.Document.Objects
                .Where(item => _session.Document.Objects.All(source => source.Id != item.Id))
                .Select(item => item.Id).ToArray()
            : draft.Descriptor.Kind is CadOperationKind.Move or CadOperationKind.Boolean
                ? [.. snapshot.FrozenTargetIds]
                : [.. snapshot.Document.SelectedObjectIds];
        // The per-command fields are reset only after the commit, so a throwing ApplyCommand
        // leaves them intact.
        _session.ApplyCommand(snapshot.PreviewRevision);
        _pendingGeneratedScribble = null;
        _manualOperation = null;
        _manualImportFragment = null;
        _manualImportAssets = [];
        _manualImportCreateNewItem = false;
        _manualImportBatchFragments = null;
        _manualImportBatchFileNames = [];
        _manualInputSignature = null;
        IsAdvancedCommandOpen = false;
        SetInteractionMode(CadViewportInteractionMode.Default);
        // Reselection happens only for imports and Move or Boolean; other kinds keep whatever
        // selection the applied document carries.
        if (importPreview || draft.Descriptor.Kind is CadOperationKind.Move or CadOperationKind.Boolean)
        {
            var group = CadGroupHierarchy.FindWholeGroup(_session.Document, selectIds);
            if (group is not null) _session.SelectGroup(group.Id);
            else _session.Select(selectIds);
        }
        RefreshObjectTree();
        // The refresh uses CancellationToken.None so cancellation cannot stop it once the command
        // is committed. Display failures become a status message, so ManualCommandFinished(true)
        // still fires; any other exception propagates and skips the event.
        try
        {
            await RefreshPreviewAsync(CancellationToken.None);
        }
        catch (Exception previewFailure) when (IsDirectEditDisplayFailure(previewFailure))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.PropertiesAppliedPreviewFailed",
                GetCadFailureDetail(previewFailure)));
        }
        ManualCommandFinished?.Invoke(true);
    }


    /// <summary>
    /// The discard happens only when the session's draft is still the exact instance the caller
    /// owns, so a newer draft started in the meantime is left alone. Nothing happens while the
    /// feature manual preview is in use.
    /// </summary>
    private async Task ClearUncommittedHandCommandAsync(CadCommandDraft? ownedDraft)
    {
        if (ownedDraft is not null && ReferenceEquals(_session.CommandDraft, ownedDraft)
            && !UsesFeatureManualPreview)
        {
            await _session.DiscardCommandAsync();
            _manualOperation = null;
            _manualImportFragment = null;
            _manualImportAssets = [];
            _manualImportCreateNewItem = false;
            _manualImportBatchFragments = null;
            _manualImportBatchFileNames = [];
            _manualInputSignature = null;
            RefreshObjectTree();
        }
    }

    /// <summary>
    /// The `applied` flag makes ManualCommandFinished(true) fire only if ApplyCommand succeeded,
    /// while the state notification in finally runs on every path. An InvalidOperationException,
    /// including one thrown by the refresh after the commit, is shown as a failure status and does
    /// not undo the commit.
    /// </summary>
    [RelayCommand]
    async Task ApplyManualCommandAsync(CancellationToken cancellationToken)
    {
        if (!CanApplyManualCommand) return;
        var applied = false;
        try
        {
            var draft = _session.CommandDraft!;
            var importCommit = draft.Descriptor.Id == "ImportInputs";
            // As in CompleteHandCommandAsync, the new-object ids must be taken before applying,
            // while the session document still lacks them.
            var selectIds = importCommit
                ? draft.GetSnapshot().Document.Objects
                    .Where(item => _session.Document.Objects.All(source => source.Id != item.Id))
                    .Select(item => item.Id).ToArray()
                : [.. draft.GetSnapshot().FrozenTargetIds];
            _session.ApplyCommand(_session.CommandDraft!.GetSnapshot().PreviewRevision);
            applied = true;
            _pendingGeneratedScribble = null;
            IsFeatureEditorOpen = false;
            IsAdvancedCommandOpen = false;
            _manualOperation = null;
            _manualImportFragment = null;
            _manualImportAssets = [];
            _manualImportCreateNewItem = false;
            _manualImportBatchFragments = null;
            _manualImportBatchFileNames = [];
            _inspectorCommandSource = null;
            _manualInputSignature = null;
            SetInteractionMode(CadViewportInteractionMode.Default);
            if (draft.Descriptor.Kind is CadOperationKind.Move or CadOperationKind.Boolean || draft.Descriptor.Id == "ImportInputs")
            {
                var group = CadGroupHierarchy.FindWholeGroup(_session.Document, selectIds);
                if (group is not null) _session.SelectGroup(group.Id);
                else _session.Select(selectIds);
            }
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                GetCadFailureDetail(exception)),
                true);
        }
        finally
        {
            NotifyManualCommandState();
            if (applied) ManualCommandFinished?.Invoke(true);
        }
    }


    [RelayCommand]
    async Task DiscardManualCommandAsync()
    {
        // The feature rebuild is paused before the draft is discarded.
        await PauseFeatureRebuildAsync(false);
        // The preview state is captured before the discard. A missing draft yields null, which
        // compares as false, so no refresh follows.
        var hadPreview = _session.CommandDraft?.GetSnapshot().PreviewRevision > 0;
        await _session.DiscardCommandAsync();
        _manualInputSignature = null;
        _featureBuildFailure = null;
        ClearFeatureRebuildErrors();
        // A scribble draft set aside for a generated command goes back into the draft table as
        // DraftReady, keyed by Item1, so the user can use it again.
        if (_pendingGeneratedScribble is { } generatedScribble)
        {
            _scribbleDrafts[generatedScribble.Item1] = generatedScribble.Item2;
            _scribbleDraftStates[generatedScribble.Item1] = ScribbleDraftState.DraftReady;
            _pendingGeneratedScribble = null;
            NotifyScribbleStateChanged();
        }
        IsFeatureEditorOpen = false;
        IsAdvancedCommandOpen = false;
        _manualOperation = null;
        _manualImportFragment = null;
        _manualImportAssets = [];
        _manualImportCreateNewItem = false;
        _manualImportBatchFragments = null;
        _manualImportBatchFileNames = [];
        _inspectorCommandSource = null;
        SetInteractionMode(CadViewportInteractionMode.Default);
        RefreshObjectTree();
        // The viewport is refreshed only if the discarded draft had produced a preview revision
        // above zero; otherwise it already shows the committed document.
        if (hadPreview) await RefreshPreviewAsync(CancellationToken.None);
        NotifyManualCommandState();
        // Raises false, whereas the apply paths raise true.
        ManualCommandFinished?.Invoke(false);
    }

    /// <summary>Let command enablement follow the batch import state immediately.</summary>
    void NotifyManualCommandState()
    {
        // Every property derived from draft or import state must appear in this list, or its
        // bindings will not refresh after a command starts, applies or is discarded.
        NotifyTopologyState();
        OnPropertyChanged(nameof(IsManualCommandActive));
        OnPropertyChanged(nameof(CanPreviewManualCommand));
        OnPropertyChanged(nameof(IsManualReviewOpen));
        OnPropertyChanged(nameof(ManualCommandName));
        OnPropertyChanged(nameof(IsBatchImportPending));
        OnPropertyChanged(nameof(BatchImportSummary));
        OnPropertyChanged(nameof(IsNativeCommandCardOpen));
        OnPropertyChanged(nameof(HasNativeViewportCommand));
        OnPropertyChanged(nameof(NativeViewportCommandTitle));
        OnPropertyChanged(nameof(HasNativeViewportApplyStep));
        OnPropertyChanged(nameof(ShowReferenceDetails));
        OnPropertyChanged(nameof(IsManualBoolean));
        OnPropertyChanged(nameof(CanChooseAdvancedCommand));
        OnPropertyChanged(nameof(IsManualRetainInputs));
        OnPropertyChanged(nameof(SourceImpactNames));
        OnPropertyChanged(nameof(CanRestoreArchivedInput));
        OnPropertyChanged(nameof(IsInspectorCommand));
        OnPropertyChanged(nameof(CanEditInspector));
        OnPropertyChanged(nameof(InspectorActionKey));
        OnPropertyChanged(nameof(InspectorActionLabel));
        OnPropertyChanged(nameof(CanApplyManualCommand));
        OnPropertyChanged(nameof(CanCreateCurrentArray));
        OnPropertyChanged(nameof(HasProceduralProgram));
        OnPropertyChanged(nameof(CanOpenFeatureEditor));
        OnPropertyChanged(nameof(CanOpenTreeFeatureEditor));
        OnPropertyChanged(nameof(CanReplaceFeatureSource));
        OnPropertyChanged(nameof(CanSaveCompatibilityCopy));
        NotifyFeatureActions();
    }

    /// <summary>
    /// Cookie cutter editing counts as open exactly while `_ccsEdit` is set; the instance id is
    /// null otherwise.
    /// </summary>
    public bool IsCookieCutterOpen => _ccsEdit is not null;
    public Guid? CookieCutterInstanceId => _ccsEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid> CookieCutterItemIds => _ccsItemIds;
    public string? CookieCutterFocusRole => _ccsFocusRole;

    /// <summary>
    /// The embedded asset is looked up under an "App/" prefix, and null is returned when it is
    /// absent; otherwise the bytes are decoded as UTF-8.
    /// </summary>
    internal static string? CookieCutterAssetText(string fileName)
    {
        var bytes = TorviNia.Geometry.Templates.CookieCutter.CookieCutterAssetStore.ReadEmbeddedBytes("App/" + fileName);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }


    /// <summary>
    /// An unknown preset id falls back to "F29-A". A new preset starts with no existing instance
    /// and no focus role.
    /// </summary>
    public Task StartCookieCutterAsync(string preset, CancellationToken token = default)
        => StartCookieCutterCoreAsync(CookieCutterTemplateDefinition.CreatePreset(CookieCutterTemplateDefinition.PresetIds.Contains(preset) ? preset : "F29-A", CookieCutterAssetText), null, null, token);

    /// <summary>
    /// Editing starts from an existing instance instead of a preset definition, optionally focused
    /// on a role.
    /// </summary>
    public Task EditCookieCutterAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default)
        => StartCookieCutterCoreAsync(null, instance, role, token);

    /// <summary>
    /// Takes the panel's current values keyed by ordinal field name; the panel must exist.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> CookieCutterValues()
        => _ccsPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// Raw text is kept only for fields that currently have draft errors and unparsed text, so
    /// invalid user input survives. The result is empty when editing is closed.
    /// </summary>
    private Dictionary<string, string> CookieCutterRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_ccsEdit is null || _ccsPanel is null) return raw;
        foreach (var field in _ccsEdit.DraftErrors.Keys)
        {
            if (!_ccsPanel.Fields.TryGetValue(field, out var view)) continue;
            if (view.RawDraftText is { } text) raw[field] = text;
        }
        return raw;
    }

    /// <summary>
    /// Field-change handlers return early while `_ccsUpdating` is true, so these programmatic
    /// writes queue no edits; finally clears the flag even if a setter throws. Each write is
    /// skipped when the value is equal, keys missing from the panel are ignored, and integer values
    /// go into NumericValue like numbers.
    /// </summary>
    private void SetCookieCutterValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _ccsUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                if (!_ccsPanel!.Fields.TryGetValue(key, out var view)) continue;
                var parameter = view.Parameter;
                switch (value)
                {
                    case TorviNia.Core.Templates.TemplateNumberValue number:
                        if (parameter.NumericValue != number.Value)
                            parameter.NumericValue = number.Value;
                        break;
                    case TorviNia.Core.Templates.TemplateIntegerValue integer:
                        if (parameter.NumericValue != integer.Value)
                            parameter.NumericValue = integer.Value;
                        break;
                    case TorviNia.Core.Templates.TemplateTextValue text:
                        if (parameter.TextValue != text.Value)
                            parameter.TextValue = text.Value;
                        break;
                    case TorviNia.Core.Templates.TemplateEnumValue enumeration:
                        if (parameter.SelectedOption != enumeration.Value)
                            parameter.SelectedOption = enumeration.Value;
                        break;
                    case TorviNia.Core.Templates.TemplateBooleanValue boolean:
                        if (parameter.BooleanValue != boolean.Value)
                            parameter.BooleanValue = boolean.Value;
                        break;
                }
            }
        }
        finally { _ccsUpdating = false; }
        // The resolution refresh and the rebase run once for the whole batch, after the guard is
        // cleared.
        _ccsPanel!.RefreshResolution();
        RebaseCookieCutter2DIfClean();
    }

    private void CookieCutterFieldChanged(object? sender, string field)
    {
        if (_ccsUpdating || _ccsEdit is null || _ccsPanel is null) return;
        // The task is deliberately not awaited; the handler catches its expected exception types
        // itself.
        _ = HandleCookieCutterFieldChangedAsync(field);
    }

    private void CookieCutterStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_ccsUpdating || _ccsEdit is null || _ccsPanel is null) return;
        // Step changes also pass the values from before the click, which lets the handler know the
        // prior input.
        _ = HandleCookieCutterFieldChangedAsync(field, before);
    }

    /// <summary>
    /// Only invalid-operation, invalid-data, argument and not-supported exceptions are caught and
    /// shown on the panel as a failure status; any other exception faults the discarded task.
    /// </summary>
    private async Task HandleCookieCutterFieldChangedAsync(
        string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try { await HandleCookieCutterFieldCoreAsync(field, clickBefore); }
        catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _ccsPanel?.SetFailureStatus(exception, false);
        }
    }

    /// <summary>
    /// Only "mt" and "o.src" qualify, and both also appear in the structural list below.
    /// </summary>
    private static bool CookieCutterSwitchMayConfirm(string field)
        => field is "mt" or "o.src";

    /// <summary>
    /// Every other field name, including unknown ones, counts as non-structural. Every name in the
    /// multi-field list below is also structural.
    /// </summary>
    internal static bool IsCookieCutterStructuralField(string field)
        => field switch
        {
            "mt" or "o.src" or "i.src" or "m.src" or "o.lib" or "i.set" or "m.use"
                or "o.lock" or "sp.use" or "ob.use" or "hd.use" or "tr.use"
                or "sp.src" or "ob.src" or "import" or "pr.who" or "pr.mat"
                or "preset" or "t.f" or "m.Bauto" or "tr.keep" or "library" or "content"
                or "out.cpose" or "out.spose" or "evidence" or "correction" => true,
            _ => false
        };

    private static bool IsCookieCutterMultiField(string field)
        => field is "correction" or "evidence" or "preset" or "library" or "content" or "import";

    /// <summary>
    /// Starts from `_ccsPriorInput`, or the current values if there is none, and overlays each
    /// queued step's values in queue order, so later steps win. Example: a prior input of {a=1,b=2}
    /// with queued steps {a=3} and then {a=4} gives {a=4,b=2}. With no queued steps the basis
    /// itself is returned, not a copy.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> CookieCutterInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        var basis = _ccsPriorInput ?? values;
        if (_ccsQueuedSteps.Count == 0) return basis;
        var merged = new Dictionary<string, TemplateParameterValue>(basis, StringComparer.Ordinal);
        foreach (var step in _ccsQueuedSteps)
            foreach (var (key, value) in step.Item4) merged[key] = value;
        return merged;
    }

    /// <summary>
    /// A null step-queue task counts as idle; a task that has not completed, or any queued step,
    /// counts as busy.
    /// </summary>
    private bool CookieCutterQueueBusy
        => _ccsQueuedSteps.Count > 0 || _ccsStepQueue is { IsCompleted: false };

    /// <summary>
    /// A step is pending while the queue is busy, or when the last step was structural and a prior
    /// commit is still needed for these values.
    /// </summary>
    private bool CookieCutterStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => CookieCutterQueueBusy
           || (_ccsLastStepStructural && NeedsCookieCutterPriorCommit(edit, before));
}
