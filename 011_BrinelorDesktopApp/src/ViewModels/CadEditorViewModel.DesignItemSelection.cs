/*
 * Tracks which design items are selected in the CAD editor and derives the toolbar states and pose
 * draft that the view binds to. SelectDesignItems is the entry point. It filters the requested ids
 * against the preview document and asks any open specialised edit mode to let go. It then stores
 * the ids, raises change notifications, seeds the X/Y/Z draft from the average origin, clears the
 * session's object selection and refreshes the preview snapshot. The selection getters re-query
 * _session.Items on every read, so NotifySelectedDesignItemProperties has to run after each
 * selection change for bindings to pick up new values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Builds the localized delete-confirmation text for one item. Single throws unless exactly one
    /// session item has this id. The counts cover groups containing any of the item's objects,
    /// assembly connections where the item is parent or child, anchors, explosion steps targeting
    /// it, and print-layout placements of it. When Assembly is null, each of the assembly counts is
    /// 0.
    /// </summary>
    private string DeleteOrdinaryItemSummary(Guid id)
    {
        var document = _session.Document;
        var item = _session.Items.Single(x => x.Id == id);
        var objects = document.Objects.Where(x => x.ItemId == id).ToArray();
        var objectIds = objects.Select(x => x.Id).ToHashSet();
        var assembly = document.Assembly;
        // At most five object names are listed, and the rest are shown as a count; for example,
        // seven objects give "a, b, c, d, e +2".
        var names = string.Join(", ", objects.Take(5).Select(x => x.Name));
        if (objects.Length > 5)
        {
            names += $" +{objects.Length - 5}";
        }
        return CadTexts.Format(
            "Design.Item.DeleteSummary",
            item.Name,
            objects.Length,
            document.Groups.Count(x => x.MemberObjectIds.Any(objectIds.Contains)),
            assembly?.Connections.Count(x => x.ParentId == id || x.ChildId == id) ?? 0,
            assembly?.Anchors.Count(x => x.OccurrenceId == id) ?? 0,
            assembly?.ExplosionSteps.Count(x => x.Targets.Contains(id)) ?? 0,
            assembly?.PrintLayouts
                .SelectMany(x => x.Batches)
                .SelectMany(x => x.Placements)
                .Count(x => x.OccurrenceId == id) ?? 0,
            names);
    }

    public Guid? SelectedDesignItemId => _selectedDesignItemId;
    public IReadOnlyList<Guid> SelectedDesignItemIds => _selectedDesignItemIds;
    /// <summary>
    /// The stored primary id is resolved against the current session items, so this yields null
    /// once that item is gone, even though the id is still kept.
    /// </summary>
    private CadDesignItem? SelectedDesignItem => _selectedDesignItemId is { } id
        ? _session.Items.FirstOrDefault(x => x.Id == id)
        : null;

    /// <summary>
    /// Offers Show if any selected item is hidden, otherwise Hide; with an empty selection nothing
    /// matches, so Hide is shown.
    /// </summary>
    public string DesignItemVisibilityAction => CadTexts[_session.Items.Any(item =>
        _selectedDesignItemIds.Contains(item.Id) && !item.IsVisible)
        ? "Design.Item.Show"
        : "Design.Item.Hide"];

    public string DesignItemLockAction
    {
        get
        {
            // The length check is needed because All over an empty sequence is true; selected ids
            // missing from the session are simply ignored.
            var locked = _selectedDesignItemIds.Length > 0 &&
                         _session.Items
                             .Where(item => _selectedDesignItemIds.Contains(item.Id))
                             .All(item => item.IsLocked);
            return CadTexts[locked ? "Design.Item.Unlock" : "Design.Item.Lock"];
        }
    }

    public bool DesignItemsVisible
    {
        get => _selectedDesignItemIds.Length != 0 &&
               _session.Items.Where(x => _selectedDesignItemIds.Contains(x.Id)).All(x => x.IsVisible);
        set
        {
            // The toggle command runs only when the bound value differs from the computed state.
            // The notification is raised either way, so a binding that pushed a value the command
            // did not apply re-reads the real state.
            if (value != DesignItemsVisible) ToggleDesignItemVisibilityCommand.Execute(null);
            OnPropertyChanged(nameof(DesignItemsVisible));
        }
    }

    public bool DesignItemsLocked
    {
        get => _selectedDesignItemIds.Length != 0 &&
               _session.Items.Where(x => _selectedDesignItemIds.Contains(x.Id)).All(x => x.IsLocked);
        set
        {
            if (value != DesignItemsLocked) ToggleDesignItemLockCommand.Execute(null);
            OnPropertyChanged(nameof(DesignItemsLocked));
        }
    }

    /// <summary>
    /// Created once and cached. Each option's Value is the enum member name, which
    /// SelectedDesignItemPurposeOption compares with Purpose.ToString().
    /// </summary>
    public IReadOnlyList<Brinelor.Desktop.App.Controls.PpTabItem> DesignItemPurposeOptions =>
        _designItemPurposeOptions ??=
        [
            new(CadTexts["Design.Item.Purpose.Printed"], null, true, "Design.Item.Purpose.Printed", nameof(CadPartPurpose.Printed)),
            new(CadTexts["Design.Item.Purpose.Reference"], null, true, "Design.Item.Purpose.Reference", nameof(CadPartPurpose.Reference)),
            new(CadTexts["Design.Item.Purpose.Purchased"], null, true, "Design.Item.Purpose.Purchased", nameof(CadPartPurpose.Purchased))
        ];
    public bool CanChangeDesignItemPurpose => CanModifyFormalDocument && IsDesignItemSelected && !DesignItemsLocked;

    internal void RefreshDesignItemPurposeSelection()
        => OnPropertyChanged(nameof(SelectedDesignItemPurposeOption));

    public Brinelor.Desktop.App.Controls.PpTabItem? SelectedDesignItemPurposeOption
    {
        get
        {
            var item = SelectedDesignItem;
            // With several items selected, this reflects only the primary item's purpose; a
            // purpose not among the three options yields null.
            return item is null ? null : DesignItemPurposeOptions.FirstOrDefault(
                option => option.Value is string value && value == item.Purpose.ToString());
        }
    }

    /// <summary>
    /// No selection, or any purpose other than Reference or Purchased, shows the Printed text.
    /// </summary>
    public string DesignItemPurposeSummary => CadTexts[SelectedDesignItem?.Purpose switch
    {
        CadPartPurpose.Reference => "Design.Item.Purpose.Reference",
        CadPartPurpose.Purchased => "Design.Item.Purpose.Purchased",
        _ => "Design.Item.Purpose.Printed"
    }];

    /// <summary>
    /// The dependent panels (plate card, print pose, viewport dimensions) are refreshed first, then
    /// every selection-derived property is announced, since none of them raise notifications on
    /// their own.
    /// </summary>
    private void NotifySelectedDesignItemProperties()
    {
        RefreshDeskPlateItemCard();
        NotifyItemPrintPose();
        RefreshViewportDimensions();
        OnPropertyChanged(nameof(SelectedDesignItemId));
        OnPropertyChanged(nameof(SelectedDesignItemIds));
        OnPropertyChanged(nameof(IsDesignItemSelected));
        OnPropertyChanged(nameof(DesignItemVisibilityAction));
        OnPropertyChanged(nameof(DesignItemLockAction));
        OnPropertyChanged(nameof(DesignItemPurposeSummary));
        OnPropertyChanged(nameof(DesignItemsVisible));
        OnPropertyChanged(nameof(DesignItemsLocked));
        OnPropertyChanged(nameof(CanChangeDesignItemPurpose));
        OnPropertyChanged(nameof(SelectedDesignItemPurposeOption));
        OnPropertyChanged(nameof(IsSingleDesignItemSelected));
        OnPropertyChanged(nameof(CanEditDesignItemGeometry));
        OnPropertyChanged(nameof(CanTransformSelection));
        OnPropertyChanged(nameof(CanEditTemplateInstance));
        NotifyTemplateReeditProperties();
        NotifyDesignItemViewSelection();
    }
    /// <summary>
    /// Draft pose fields edited in the panel: SelectDesignItems seeds the translations from the
    /// average origin and resets the rotations to 0.
    /// </summary>
    public double DesignItemRotateX { get => _designItemRotateX; set => SetProperty(ref _designItemRotateX, value); }
    public double DesignItemRotateY { get => _designItemRotateY; set => SetProperty(ref _designItemRotateY, value); }
    public double DesignItemX { get => _designItemX; set => SetProperty(ref _designItemX, value); }
    public double DesignItemY { get => _designItemY; set => SetProperty(ref _designItemY, value); }
    public double DesignItemZ { get => _designItemZ; set => SetProperty(ref _designItemZ, value); }
    public double DesignItemRotateZ { get => _designItemRotateZ; set => SetProperty(ref _designItemRotateZ, value); }

    /// <summary>
    /// Shows the active item's name only outside item-selection context and when ActiveItemId
    /// matches an item; a null Items list falls through. Otherwise it shows a "none" text or the
    /// count of selected ids.
    /// </summary>
    public string ActiveDesignItemSummary
        => !IsItemSelectionContext && _session.Document.Items?
                .FirstOrDefault(x => x.Id == _session.Document.ActiveItemId) is { } active
            ? CadTexts.Format("Design.Item.EditingName", active.Name)
            : _selectedDesignItemIds.Length == 0
                ? CadTexts["Design.Item.NoActive"]
                : CadTexts.Format("Design.Item.SelectionCount", _selectedDesignItemIds.Length);

    public void SelectDesignItem(Guid itemId) => SelectDesignItems([itemId]);

    /// <summary>
    /// Reloads the draft only when the project or the selected items' ids, poses or names have
    /// changed since the last load. The key is the ProjectId followed by JSON of those fields, so
    /// repeated calls with nothing changed keep the user's unsaved draft edits.
    /// </summary>
    private void RefreshDesignItemPoseDraft()
    {
        var selected = _session.Items.Where(x => _selectedDesignItemIds.Contains(x.Id)).ToArray();
        var snapshot = _session.Document.ProjectId +
            System.Text.Json.JsonSerializer.Serialize(selected.Select(x => new { x.Id, x.EditPose, x.Name }));
        if (_designItemPoseDraftKey == snapshot) return;
        _designItemPoseDraftKey = snapshot;
        // Averages are taken over session items; an empty selection gives 0 instead of letting
        // Average throw.
        DesignItemX = selected.Length == 0 ? 0 : selected.Average(x => x.EditPose.Origin.X);
        DesignItemY = selected.Length == 0 ? 0 : selected.Average(x => x.EditPose.Origin.Y);
        DesignItemZ = selected.Length == 0 ? 0 : selected.Average(x => x.EditPose.Origin.Z);
        DesignItemRotateX = DesignItemRotateY = DesignItemRotateZ = 0;
        DesignItemName = SelectedDesignItem?.Name ?? string.Empty;
    }

    public void SelectDesignItems(IEnumerable<Guid> itemIds)
    {
        // Duplicates are dropped, and ids not present in the preview document are removed with a
        // failure status. A partial match continues with the remaining subset, but if every
        // requested id is missing the current selection stays untouched. An empty request passes
        // through and clears the selection.
        var requested = itemIds.Distinct().ToArray();
        var shown = _session.PreviewDocument.Items ?? [];
        var ids = requested.Where(id => shown.Any(item => item.Id == id)).ToArray();
        if (ids.Length < requested.Length)
        {
            SetCadDisplayStatus(Services.DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                Services.DesktopDisplayMessage.Resource("Cad.Status.ItemSelectionMissing")), false);
            if (ids.Length == 0) return;
        }
        // Only the first open edit mode in this chain is asked to leave, and a refusal abandons
        // the selection. With no mode open, the nameplate check runs and is given a callback that
        // repeats this selection with the filtered ids.
        if (_deskEdit is not null ? !TryLeaveDeskPlateForItems(ids) :
            _doorEdit is not null ? !TryLeaveDoorSignForItems(ids) :
            _labelEdit is not null ? !TryLeaveStorageLabelForItems(ids) :
            _boxEdit is not null ? !TryLeaveStorageBoxForItems(ids) :
            _trayEdit is not null ? !TryLeaveDeskTrayForItems(ids) :
            _penEdit is not null ? !TryLeavePenHolderForItems(ids) :
            _lidEdit is not null ? !TryLeaveLiddedBoxForItems(ids) :
            _standEdit is not null ? !TryLeaveDeviceStandForItems(ids) :
            _clipEdit is not null ? !TryLeaveCableOrganizerForItems(ids) :
            _windEdit is not null ? !TryLeaveCableWinderForItems(ids) :
            _hphEdit is not null ? !TryLeaveHeadphoneStandForItems(ids) :
            _sdhEdit is not null ? !TryLeaveSoapDishForItems(ids) :
            _srkEdit is not null ? !TryLeaveSpongeRackForItems(ids) :
            _tbrEdit is not null ? !TryLeaveToothbrushRackForItems(ids) :
            _bgcEdit is not null ? !TryLeaveBagClipForItems(ids) :
            _lhkEdit is not null ? !TryLeaveLightHookForItems(ids) :
            _kplEdit is not null ? !TryLeaveKnobPullForItems(ids) :
            _tcapEdit is not null ? !TryLeaveTubeCapForItems(ids) :
            _shwEdit is not null ? !TryLeaveShimWedgeForItems(ids) :
            _pltEdit is not null ? !TryLeavePlantLabelForItems(ids) :
            _plnEdit is not null ? !TryLeavePlanterForItems(ids) :
            _pclEdit is not null ? !TryLeavePlantClipForItems(ids) :
            _ffgEdit is not null ? !TryLeaveFlowerFrogForItems(ids) :
            _pfrEdit is not null ? !TryLeavePictureFrameForItems(ids) :
            _hpdEdit is not null ? !TryLeaveHolidayPendantForItems(ids) :
            _pcoEdit is not null ? !TryLeavePatternCoasterForItems(ids) :
            _plqEdit is not null ? !TryLeavePhotoPlaqueForItems(ids) :
            _ccsEdit is not null ? !TryLeaveCookieCutterForItems(ids) :
            _hstEdit is not null ? !TryLeaveHandStampForItems(ids) :
            _stcEdit is not null ? !TryLeaveStencilForItems(ids) :
            _emtEdit is not null ? !TryLeaveEmbossToolForItems(ids) :
            _nkrEdit is not null ? !TryLeaveNapkinRingForItems(ids) :
            _bmkEdit is not null ? !TryLeaveBookmarkForItems(ids) :
            _brhEdit is not null ? !TryLeaveBearingHousingForItems(ids) :
            _bshEdit is not null ? !TryLeaveBushingForItems(ids) :
            _sclEdit is not null ? !TryLeaveSplitCollarForItems(ids) :
            !TryLeaveNameplateForSelection([], () => SelectDesignItems(ids))) return;
        // Records which project the new selection belongs to.
        _itemSelectionContextDocumentId = _session.Document.ProjectId;
        _selectedDesignItemIds = ids;
        // The primary id is the first id in request order, or null when the selection is empty.
        _selectedDesignItemId = ids.Select(id => (Guid?)id).FirstOrDefault();
        NotifySelectedDesignItemProperties();
        // Origins are read from the preview document here; for example, two items at X 0 and X 10
        // give DesignItemX 5.
        var selected = shown.Where(item => ids.Contains(item.Id)).ToArray();
        OnPropertyChanged(nameof(ActiveDesignItemSummary));
        DesignItemX = selected.Length == 0 ? 0 : selected.Average(item => item.EditPose.Origin.X);
        DesignItemY = selected.Length == 0 ? 0 : selected.Average(item => item.EditPose.Origin.Y);
        DesignItemZ = selected.Length == 0 ? 0 : selected.Average(item => item.EditPose.Origin.Z);
        DesignItemRotateZ = 0;
        DesignItemRotateX = DesignItemRotateY = 0;
        DesignItemName = selected.FirstOrDefault(item => item.Id == _selectedDesignItemId)?.Name ?? string.Empty;
        // Clears the session's object-level selection whenever an item selection is applied.
        _session.Select([]);
        // Dimension refresh is started but not awaited, so the values arrive after this method
        // returns.
        RefreshDesignItemDimensionsAsync();
        var snapshot = PreviewSnapshot;
        // The preview snapshot is rebuilt with the new selection only if one already exists.
        if (snapshot is not null)
            PreviewSnapshot = ApplyDesignItemSelection(_session.PreviewDocument, snapshot);
    }
}
