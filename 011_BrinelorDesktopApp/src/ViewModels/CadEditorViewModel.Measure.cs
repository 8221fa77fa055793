/*
 * Manages design items in the CAD editor: revision-checked deletion, visibility and lock toggles,
 * purpose, renaming, and resizing, mirroring and placing items on the platform. Each edit checks
 * CanModifyFormalDocument and the selection, then calls the session. Afterwards it refreshes
 * property notifications, the object tree and, where visibility or geometry changed, the preview.
 * Single-item geometry edits share RunDesignItemGeometryAsync, which holds
 * IsDesignItemGeometryBusy and turns expected exceptions into DesignItemGeometryError.
 * Measurements are cached under a JSON key of the item's objects and groups, and geometry editing
 * requires a valid measurement. ApplyDesignItemVisibility filters a workspace snapshot so that
 * objects of hidden items are not shown.
 */
using System.IO;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public async Task ConfirmDeleteDesignItemAsync()
    {
        // A no-op unless a delete preview is pending. If the document revision changed since the
        // preview, it throws instead, so the affected set must be confirmed again.
        if (_deleteDesignItemId is null) return;
        if (_session.Document.Revision != _deleteDesignItemRevision)
            throw new InvalidOperationException("删除预览后工程已变化，请重新确认影响范围。");
        // Deletes the whole previewed id set, not just _deleteDesignItemId. Pending state is
        // cleared only after the await succeeds.
        await _session.DeleteItemsAsync(_deleteDesignItemIds, CancellationToken.None);
        _deleteDesignItemId = null;
        _deleteDesignItemIds = [];
        IsDeleteDesignItemOpen = false;
        ClearDesignItemSelection();
        OnPropertyChanged(nameof(ActiveDesignItemSummary));
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    public void CancelDeleteDesignItem()
    {
        // Drops the pending preview without touching the document.
        _deleteDesignItemId = null;
        _deleteDesignItemIds = [];
        IsDeleteDesignItemOpen = false;
    }

    [RelayCommand]
    private void ToggleDesignItemVisibility()
    {
        if (!CanModifyFormalDocument || SelectedDesignItem is null) return;
        try
        {
            // Hides all selected items when every one is visible, otherwise shows them all. With
            // two selected and one hidden, All is false, so both become visible. If no session
            // item matches the selection, All is vacuously true and the call hides.
            _session.SetItemsVisible(_selectedDesignItemIds, !_session.Items
                .Where(x => _selectedDesignItemIds.Contains(x.Id))
                .All(x => x.IsVisible));
            NotifySelectedDesignItemProperties();
            SchedulePreviewRefresh(true);
            RefreshObjectTree();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    [RelayCommand]
    private void ToggleDesignItemLock()
    {
        if (!CanModifyFormalDocument || SelectedDesignItem is null) return;
        try
        {
            // Uses the same all-or-nothing rule as visibility, but no preview refresh is scheduled
            // here.
            _session.SetItemsLocked(_selectedDesignItemIds, !_session.Items
                .Where(x => _selectedDesignItemIds.Contains(x.Id))
                .All(x => x.IsLocked));
            NotifySelectedDesignItemProperties();
            RefreshObjectTree();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    [RelayCommand]
    private void SetDesignItemPurpose(string? purposeKey)
    {
        if (!CanModifyFormalDocument || SelectedDesignItem is null) return;
        try
        {
            // TryParse also accepts numeric strings, so IsDefined rejects numbers outside the
            // enum, such as "99". A null key fails TryParse and ends in the same status message.
            if (!Enum.TryParse<CadPartPurpose>(purposeKey, out var purpose)
                || !Enum.IsDefined(purpose))
                throw new InvalidOperationException("物品用途未知。");
            _session.SetItemsPurpose(_selectedDesignItemIds, purpose);
            NotifySelectedDesignItemProperties();
            RefreshObjectTree();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    private static ModelWorkspaceSnapshot ApplyDesignItemVisibility(
        CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        // Returns the snapshot unchanged when there are no items or all are visible.
        if (document.Items is null
            || document.Items.All(x => x.IsVisible)) return snapshot;
        var visible = document.Items
            .Where(x => x.IsVisible)
            .Select(x => x.Id).ToHashSet();
        // Objects without an ItemId never enter this set, so once any item is hidden, they are
        // hidden too.
        var objectIds = document.Objects
            .Where(x => x.ItemId is { } id && visible.Contains(id))
            .Select(x => x.Id).ToHashSet();
        // Objects stay in the list with IsVisible cleared, while triangles and meshes of filtered
        // objects are removed. Triangles map by index into the unfiltered object list, which keeps
        // its order, and out-of-range indexes are dropped; meshes map by ObjectId.
        return snapshot with
        {
            Objects = snapshot.Objects
                .Select(x => x with { IsVisible = x.IsVisible && objectIds.Contains(x.Id) })
                .ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles
                .Where(x => x.ObjectIndex >= 0
                    && x.ObjectIndex < snapshot.Objects.Count
                    && objectIds.Contains(snapshot.Objects[x.ObjectIndex].Id))
                .ToArray(),
            RenderMeshes = snapshot.RenderMeshes
                .Where(x => objectIds.Contains(x.ObjectId))
                .ToArray()
        };
    }

    public bool IsSingleDesignItemSelected => _selectedDesignItemIds.Length == 1;

    /// <summary>
    /// Needs exactly one unlocked item, no running geometry operation, a valid measurement and no
    /// part set owning the item.
    /// </summary>
    public bool CanEditDesignItemGeometry
        => IsSingleDesignItemSelected
           && CanModifyFormalDocument
           && SelectedDesignItem is { IsLocked: false } item
           && !IsDesignItemGeometryBusy
           && _designItemMeasurementValid
           && _session.FindPartSetByItem(item.Id, false) is null;

    public Task RefreshDesignItemDimensionsAsync()
    {
        // Without a single selection, the cache key is reset so the next selection always measures
        // afresh.
        if (!IsSingleDesignItemSelected || SelectedDesignItem is not { } item)
        {
            _designItemMeasurementKey = null;
            _designItemMeasurementValid = false;
            OnPropertyChanged(nameof(CanEditDesignItemGeometry));
            return Task.CompletedTask;
        }
        var document = _session.Document;
        var objects = document.Objects.Where(x => x.ItemId == item.Id).ToArray();
        var ids = objects.Select(x => x.Id).ToHashSet();
        // The key covers the project, the item, its source frame, its objects and every group
        // containing one of them; a change to any of these yields a new key and a new measurement.
        var key = System.Text.Json.JsonSerializer.Serialize(new
        {
            document.ProjectId, item.Id, item.SourceFrame, objects,
            Groups = document.Groups.Where(x => x.MemberObjectIds.Any(ids.Contains)).ToArray()
        });
        // A matching key returns the existing task, running or finished, so repeated refreshes
        // share one measurement.
        if (key == _designItemMeasurementKey)
        {
            OnPropertyChanged(nameof(CanEditDesignItemGeometry));
            return _designItemMeasurementTask;
        }
        _designItemMeasurementKey = key;
        _designItemMeasurementTask = MeasureDesignItemAsync();
        return _designItemMeasurementTask;
    }

    [RelayCommand]
    private void RenameDesignItem()
    {
        if (!CanModifyFormalDocument || !IsSingleDesignItemSelected
            || SelectedDesignItemId is not { } id) return;
        try
        {
            _session.RenameItem(id, DesignItemName);
            RefreshObjectTree();
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Rename failures appear in DesignItemGeometryError rather than in the display status
            // used by the toggles.
            DesignItemGeometryError = DesktopErrorPresentation.Format(
                exception, CadTexts);
        }
    }

    [RelayCommand] private Task ResizeDesignItemAsync() => RunDesignItemGeometryAsync(async id =>
    {
        // shown is the size from the last measurement, read before re-measuring. With shown X 20,
        // a field of 20 and a fresh X of 20.0004, the result is 20.0004; a field of 25 gives 25;
        // with no shown size, every field is used as typed.
        var shown = _designItemMeasuredSize;
        var measured = (await _session.MeasureItemAsync(id)).Size;
        await _session.ResizeItemAsync(id, new CadVector3(
            Stabilized(DesignItemSizeX, shown?.X, measured.X),
            Stabilized(DesignItemSizeY, shown?.Y, measured.Y),
            Stabilized(DesignItemSizeZ, shown?.Z, measured.Z)));
    });

    [RelayCommand]
    private Task MirrorDesignItemAsync(string axis)
        => RunDesignItemGeometryAsync(id => _session.MirrorItemAsync(id, axis));

    private async Task RunDesignItemGeometryAsync(Func<Guid, Task> action)
    {
        // Re-entry is blocked, since CanEditDesignItemGeometry is false while
        // IsDesignItemGeometryBusy is set.
        if (!CanEditDesignItemGeometry || SelectedDesignItemId is not { } id) return;
        IsDesignItemGeometryBusy = true;
        DesignItemGeometryError = string.Empty;
        try
        {
            await action(id);
            // Clears the session selection only if the same item is still selected after the
            // await.
            if (SelectedDesignItemId == id) _session.Select([]);
            RefreshObjectTree();
            // Re-measures so the shown size and measurement validity match the changed geometry.
            await RefreshDesignItemDimensionsAsync();
            SchedulePreviewRefresh(true);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException or ArgumentException)
        {
            DesignItemGeometryError = DesktopErrorPresentation.Format(
                exception, CadTexts);
        }
        finally
        {
            // Reset in finally so that any exception, caught or not, does not leave the editor
            // busy.
            IsDesignItemGeometryBusy = false;
        }
    }

    [RelayCommand]
    private async Task PlaceDesignItemsAsync(string placement)
    {
        if (!CanModifyFormalDocument || IsDesignItemGeometryBusy
            || _selectedDesignItemIds.Length == 0) return;
        IsDesignItemGeometryBusy = true;
        DesignItemGeometryError = string.Empty;
        try
        {
            // Copied before the await, and the same items are reselected afterwards. Any placement
            // other than "center" passes false.
            var ids = _selectedDesignItemIds.ToArray();
            await _session.PlaceItemsOnPlatformAsync(ids, placement == "center");
            SelectDesignItems(ids);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException or ArgumentException)
        {
            DesignItemGeometryError = DesktopErrorPresentation.Format(
                exception, CadTexts);
        }
        finally
        {
            IsDesignItemGeometryBusy = false;
        }
    }

    // A field still showing the measured size was not edited, so the fresh measurement stands;
    // an edited field keeps the typed size.
    private static double Stabilized(double field, double? shown, double measured)
        => shown is { } value && field == value ? measured : field;
}
