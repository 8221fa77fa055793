/*
 * Keeps the editor's viewport observation state in step with the session: a design-item picker
 * tied to the selection, use/parts view switching, solo selection and tree collapse.
 * ApplyDeskPlateObservation runs a snapshot through storage-label transforms, then every
 * template's observation in a fixed order, then a parts-view pull-out for panel/base suites, and
 * last a solo filter. The shared fields _selectedDesignItemIds and _soloItemIds tie these steps
 * together. The desk-tray members hold edit entry points, mapping between panel fields and
 * contract values, region choice and field-change dispatch, guarded by _trayUpdating.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using System.Numerics;
using System.IO;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>ユーザーオブジェクト編集のCAD固有状態を管理します。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Set while PickDesignItem runs, so notifications raised during the pick cannot re-enter the
    /// setter.
    /// </summary>
    private bool _pickingDesignItem;
    /// <summary>
    /// While set, the getter returns null so a bound control drops an option that is about to be
    /// removed.
    /// </summary>
    private bool _releasingDesignItemPicker;

    /// <summary>
    /// Null unless exactly one item is selected, and also null when that item has no picker option.
    /// </summary>
    public DesignItemPickerOption? DesignItemPickerSelection
    {
        get => _releasingDesignItemPicker || _selectedDesignItemIds.Length != 1
            ? null
            : DesignItemPickerOptions.FirstOrDefault(o => o.ItemId == _selectedDesignItemIds[0]);
        set
        {
            // Ignored for null, for a re-entrant set, or when the value is already the single
            // selection; [{ } selected] matches an array of exactly one element.
            if (_pickingDesignItem || value is null || _selectedDesignItemIds is [{ }selected] && selected == value.ItemId)
                return;
            _pickingDesignItem = true;
            try
            {
                PickDesignItem(value.ItemId);
            }
            finally
            {
                _pickingDesignItem = false;
            }

            // Raised after the guard is cleared, so a control reading back the property sees the
            // new selection.
            OnPropertyChanged(nameof(DesignItemPickerSelection));
        }
    }

    [RelayCommand]
    private void ShowUseEffectView() => IsPartsObservation = false;

    [RelayCommand]
    private void ShowPartsView()
    {
        if (CanObserveParts)
            IsPartsObservation = true;
    }

    [RelayCommand]
    private void ToggleSoloSelection()
    {
        // Turning solo on needs at least one target; turning it off always works.
        if (!IsSoloSelection && SoloTargets().Length == 0)
            return;
        IsSoloSelection = !IsSoloSelection;
    }

    [RelayCommand]
    private void ToggleObjectTreeCollapsed() => IsObjectTreeCollapsed = !IsObjectTreeCollapsed;

    private void PickDesignItem(Guid itemId)
    {
        // Ids not in the session are ignored.
        if (_session.Items.All(i => i.Id != itemId))
            return;
        SelectDesignItems([itemId]);
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    private void NotifyDesignItemViewSelection()
    {
        OnPropertyChanged(nameof(DesignItemPickerSelection));
        OnPropertyChanged(nameof(CanSoloSelection));
        OnPropertyChanged(nameof(HasViewportObservationControls));
        // While solo is on, a non-empty selection that differs from the solo set replaces it and
        // forces a preview refresh. An empty selection keeps the current solo set.
        if (IsSoloSelection && _selectedDesignItemIds.Length != 0 && !_soloItemIds.SequenceEqual(_selectedDesignItemIds))
        {
            _soloItemIds = [.. _selectedDesignItemIds];
            OnPropertyChanged(nameof(SoloSelectionText));
            SchedulePreviewRefresh(true);
        }
    }

    private void RefreshDeskPlateViewState()
    {
        var document = _session.Document;
        var suites = CadDesignSession.LocatePartSets(document);
        // Each item's option (title, per-template detail, tag, automation id) comes from the
        // fullest picker form (DesignItemPickerOptionOf, the closure of CadEditorViewModel.DeskTrayScopes.cs in plain form).
        var options = document.Items?.Select(item => DesignItemPickerOptionOf(suites, item)).ToArray() ?? [];
        // Options are compared element by element, and the list is only replaced when it changed.
        // If the old selection is not in the new list, a null selection is published first so the
        // control never holds a removed option.
        if (!options.SequenceEqual(DesignItemPickerOptions))
        {
            var previous = DesignItemPickerSelection;
            if (previous is not null && !options.Contains(previous))
            { _releasingDesignItemPicker = true; try { OnPropertyChanged(nameof(DesignItemPickerSelection)); } finally { _releasingDesignItemPicker = false; } }
            DesignItemPickerOptions = options;
            OnPropertyChanged(nameof(DesignItemPickerOptions));
        }
        OnPropertyChanged(nameof(DesignItemPickerSelection));
        if (IsSoloSelection)
        {
            var item = _session.Items.Select(i => i.Id).ToHashSet();
            // The solo set follows the selection only when every selected id still exists, and
            // then deleted ids are dropped. For example, with solo {A,B} and selection {B} after B
            // is deleted, the selection is not kept and solo shrinks to {A}. An empty result turns
            // solo off.
            if (_selectedDesignItemIds.Length != 0 && _selectedDesignItemIds.All(item.Contains))
                _soloItemIds = [.._selectedDesignItemIds];
            _soloItemIds = _soloItemIds.Where(item.Contains).ToArray();
            if (_soloItemIds.Length == 0)
                IsSoloSelection = false;
            else
            {
                OnPropertyChanged(nameof(SoloSelectionText));
                SchedulePreviewRefresh(false);
            }
        }
        // Parts view is switched off when parts can no longer be observed.
        if (IsPartsObservation && !CanObserveParts)
            IsPartsObservation = false;
        OnPropertyChanged(nameof(CanObserveParts));
        OnPropertyChanged(nameof(CanSoloSelection));
        OnPropertyChanged(nameof(HasViewportObservationControls));
    }

    internal ModelWorkspaceSnapshot ApplyDeskPlateObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        // The snapshot is returned unchanged in assembly view or when the document has no items
        // list. Each later step takes the previous step's output, so the order of the calls sets
        // which changes apply on top.
        if (AssemblyViewActive || document.Items is null)
            return snapshot;
        var storage = StorageLabelObservationTransforms(document);
        if (storage.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, storage) with { IsInteractionPreview = false };
        snapshot = ApplyLiddedBoxObservation(document, snapshot);
        snapshot = ApplyDeviceStandObservation(document, snapshot);
        snapshot = ApplyCableOrganizerObservation(document, snapshot);
        snapshot = ApplyCableWinderObservation(document, snapshot);
        snapshot = ApplyHeadphoneStandObservation(document, snapshot);
        snapshot = ApplySoapDishObservation(document, snapshot);
        snapshot = ApplySpongeRackObservation(document, snapshot);
        snapshot = ApplyToothbrushRackObservation(document, snapshot);
        snapshot = ApplyBagClipObservation(document, snapshot);
        snapshot = ApplyLightHookObservation(document, snapshot);
        snapshot = ApplyKnobPullObservation(document, snapshot);
        snapshot = ApplyTubeCapObservation(document, snapshot);
        snapshot = ApplyShimWedgeObservation(document, snapshot);
        snapshot = ApplyPlantLabelObservation(document, snapshot);
        snapshot = ApplyPlanterObservation(document, snapshot);
        snapshot = ApplyPlantClipObservation(document, snapshot);
        snapshot = ApplyFlowerFrogObservation(document, snapshot);
        snapshot = ApplyPictureFrameObservation(document, snapshot);
        snapshot = ApplyHolidayPendantObservation(document, snapshot);
        snapshot = ApplyPatternCoasterObservation(document, snapshot);
        snapshot = ApplyPhotoPlaqueObservation(document, snapshot);
        snapshot = ApplyCookieCutterObservation(document, snapshot);
        snapshot = ApplyHandStampObservation(document, snapshot);
        snapshot = ApplyStencilObservation(document, snapshot);
        snapshot = ApplyEmbossToolObservation(document, snapshot);
        snapshot = ApplyNapkinRingObservation(document, snapshot);
        snapshot = ApplyBookmarkObservation(document, snapshot);
        snapshot = ApplyBearingHousingObservation(document, snapshot);
        snapshot = ApplyBushingObservation(document, snapshot);
        snapshot = ApplySplitCollarObservation(document, snapshot);
        if (IsPartsObservation)
        {
            var transforms = new Dictionary<Guid, Matrix4x4>();
            var itemsById = document.Items.ToDictionary(i => i.Id);
            // For each panel/base suite, the panel's local +Y (through the inverse print frame) is
            // mapped to world space through the edit pose and the inverse source frame. The panel
            // is then moved by insertDepth + 6 along it, so insertDepth 8 moves it 14.
            foreach (var suite in CadDesignSession.LocatePartSets(document).Where(IsInsertSuite))
            {
                var panel = suite.Instance.Output("panel");
                // Suites whose panel item is missing from the document are skipped.
                if (!itemsById.TryGetValue(panel.ItemId, out var item)) continue;
                var local = panel.PrintFrame.Inverse().Direction(new CadVector3(0, 1, 0));
                var world = item.EditPose.Compose(item.SourceFrame.Inverse()).Direction(local);
                var distance = DeskPlateParameterResolver.N(suite.Instance.Parameters, "insertDepth") + 6d;
                var transform = Matrix4x4.CreateTranslation((float)(world.X * distance), (float)(world.Y * distance), (float)(world.Z * distance));
                // Every object of the panel item gets the same translation, keyed by object id.
                foreach (var cadObject in document.Objects.Where(o => o.ItemId == panel.ItemId)) transforms[cadObject.Id] = transform;
            }
            if (transforms.Count > 0)
                snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        }
        if (IsSoloSelection && _soloItemIds.Length != 0)
        {
            // Kept objects are those of solo items plus their template draft objects. Other
            // objects become invisible, and triangles and meshes of unkept objects are dropped.
            var keep = document.Objects.Where(o => o.ItemId is { } id && _soloItemIds.Contains(id)).Select(o => o.Id).ToHashSet();
            keep.UnionWith(TemplateDraftObjectIds(document, _soloItemIds));
            // Inside the with expression, snapshot still refers to the unfiltered snapshot.
            // Because Select keeps object order, each ObjectIndex still points at the same object,
            // and out-of-range indexes are dropped.
            snapshot = snapshot with
            {
                Objects = snapshot.Objects.Select(x => x with { IsVisible = x.IsVisible && keep.Contains(x.Id) }).ToArray(),
                PreviewTriangles = snapshot.PreviewTriangles.Where(x => x.ObjectIndex >= 0 && x.ObjectIndex < snapshot.Objects.Count && keep.Contains(snapshot.Objects[x.ObjectIndex].Id)).ToArray(),
                RenderMeshes = snapshot.RenderMeshes.Where(x => keep.Contains(x.ObjectId)).ToArray()
            };
        }
        return snapshot;
    }

    private (HashSet<Guid> Ids, string StatusText)? DeskPlateCandidateTreeNote()
    {
        // A note appears only for an applied edit with a committed instance and a panel whose
        // current result cannot be used. It is also skipped when the candidate structure equals
        // the committed one.
        if (_deskEdit is not { IsApplied: true, Committed: { } instance } || _deskPanel is null || _deskEdit.CanUseCurrentResult)
            return null;
        var candidate = DeskValue("structure");
        var structure = DeskPlateParameterResolver.E(instance.Parameters, "structure");
        if (candidate == structure)
            return null;
        // The count is how many roles the candidate structure would produce. The note marks every
        // committed output id.
        var added = DeskPlateGenerator.RolesFor(candidate).Count;
        return (instance.Outputs.Select(o => o.ItemId).ToHashSet(), CadTexts.Format("DeskPlate.Tree.Candidate", StructureName(candidate), added));
    }

    /// <summary>
    /// A suite counts only with exactly two outputs, named panel and base.
    /// ApplyDeskPlateObservation relies on this when it reads panel without a null check.
    /// </summary>
    private static bool IsInsertSuite(CadPartSetLocation location) => location.Instance.Outputs.Count == 2 && location.Instance.Output("panel") is not null && location.Instance.Output("base") is not null;

    /// <summary>トレイ配置編集の状態を管理します。</summary>
    public bool IsDeskTrayOpen => _trayEdit is not null;
    public Guid? DeskTrayInstanceId => _trayEdit?.InstanceId;
    /// <summary>
    /// The region is reported only while a tray edit is open.
    /// </summary>
    public string? DeskTrayRegion => _trayEdit is not null ? _trayRegion : null;

    public Task StartDeskTrayAsync(string preset, CancellationToken token = default) =>
        StartDeskTrayCoreAsync(TemplateExampleText.Localize(DeskTrayTemplateDefinition.CreatePreset(preset), TemplateExampleText.DeskTrayTextIds), null, null, token);

    public Task EditDeskTrayAsync(CadPartSetTemplateInstance instance, string? tab = null, CancellationToken token = default) =>
        StartDeskTrayCoreAsync(null, instance, tab, token);

    /// <summary>
    /// Each text outline needs its face: "flText" the floor face, "frText" the front face.
    /// </summary>
    private bool DeskTrayFontsAvailable(CadPartSetTemplateInstance instance) =>
        (!instance.TextOutlines.ContainsKey("flText") || _trayFloorFace is not null) &&
        (!instance.TextOutlines.ContainsKey("frText") || _trayFrontFace is not null);

    private Func<string>? DeskTrayMissingFontStatus(CadPartSetTemplateInstance instance)
    {
        // Any key other than "flText" is checked against the front face. Families are listed once
        // each, and the text is built only when the returned delegate is called.
        var missing = instance.TextOutlines
            .Where(p => p.Key == "flText" ? _trayFloorFace is null : _trayFrontFace is null)
            .Select(p => p.Value.Font.Family).Distinct().ToArray();
        if (missing.Length == 0)
            return null;
        var families = string.Join(CadTexts["Template.Host.ListSeparator"], missing);
        return () => CadTexts.Format("DeskTray.Host.FontMissingStatus", families);
    }

    private void SelectDeskTrayTab(string? tab)
    {
        if (_trayPanel is not { } panel)
            return;
        panel.RefreshLayout();
        // Tab falls back to "shape" and then to the first visible tab. First throws if none is
        // visible.
        panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == (tab ?? "shape")) ?? panel.VisibleTabs.First();
        RefreshDeskTrayPanel();
    }

    /// <summary>トレイの現在のパネル値を契約値へ変換します。</summary>
    private Dictionary<string, TemplateParameterValue> DeskTrayValues() =>
        _trayPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>契約値をプロパティパネルの表示値へ反映します。</summary>
    private void SetDeskTrayValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // While the flag is set, DeskTrayFieldChanged ignores the changes made here, and finally
        // clears it even if a setter throws. Only differing values are assigned, unknown ids and
        // value types are skipped, and the resolution is refreshed once at the end.
        _trayUpdating = true;
        try
        {
            foreach (var (id, value) in values)
                if (_trayPanel!.Fields.TryGetValue(id, out var field))
                {
                    var item = field.Parameter;
                    switch (value)
                    {
                        case TemplateNumberValue number:
                            if (item.NumericValue != number.Value) item.NumericValue = number.Value;
                            break;
                        case TemplateIntegerValue integer:
                            if (item.NumericValue != integer.Value) item.NumericValue = integer.Value;
                            break;
                        case TemplateTextValue text:
                            if (item.TextValue != text.Value) item.TextValue = text.Value;
                            break;
                        case TemplateEnumValue option:
                            if (item.SelectedOption != option.Value) item.SelectedOption = option.Value;
                            break;
                        case TemplateBooleanValue boolean:
                            if (item.BooleanValue != boolean.Value) item.BooleanValue = boolean.Value;
                            break;
                    }
                }
        }
        finally { _trayUpdating = false; }
        _trayPanel!.RefreshResolution();
    }

    /// <summary>選択中のトレイ配置領域を設定します。</summary>
    public void SelectDeskTrayRegion(string region)
    {
        // The region must be one of the ids derived from the current panel values; anything else
        // is ignored.
        if (_trayPanel is not { } panel || region is null ||
            !TorviNia.Core.Templates.DeskTrayParameterResolver.RegionIds(DeskTrayValues()).Contains(region))
            return;
        // Resolution is refreshed only on an actual change, but the field group, panel and
        // dimensions are refreshed every time.
        if (_trayRegion != region)
        {
            _trayRegion = region;
            panel.RefreshResolution();
        }
        _trayLastFieldGroup = "zone";
        RefreshDeskTrayPanel();
        RefreshViewportDimensions();
    }

    private void KeepDeskTrayRegion(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The current region is kept while still valid; otherwise the first id is used, or null
        // when there are none.
        var ids = TorviNia.Core.Templates.DeskTrayParameterResolver.RegionIds(values);
        if (_trayRegion is null || !ids.Contains(_trayRegion))
            _trayRegion = ids.FirstOrDefault();
    }

    private void DeskTrayFieldChanged(object? sender, string field)
    {
        if (_trayUpdating || _trayEdit is null || _trayPanel is null) return;
        // "refKind" is handled synchronously without regeneration. It is stored per instance,
        // mirrored into the before-values when present, and only the dimensions are refreshed.
        if (field == "refKind")
        {
            var kind = DeskTrayValues()["refKind"];
            _trayReferences[_trayEdit.InstanceId] = ((TemplateEnumValue)kind).Value;
            if (_trayBefore is not null) _trayBefore["refKind"] = kind;
            RefreshViewportDimensions();
            return;
        }
        // Other fields start the async handler without awaiting it, so its failures surface only
        // through the wrapper below.
        _ = HandleDeskTrayFieldChangedAsync(field);
    }

    private async Task HandleDeskTrayFieldChangedAsync(string field)
    {
        // Four exception types become a panel failure status. Any other exception faults the
        // discarded task.
        try { await HandleDeskTrayFieldCoreAsync(field); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        { _trayPanel?.SetFailureStatus(ex, false); }
    }
}
