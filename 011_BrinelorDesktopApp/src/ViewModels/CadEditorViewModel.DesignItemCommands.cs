/*
 * Keeps item-level selection in step with the CAD session and runs the commands that create,
 * enter, leave and delete design items. The selection lives in `_selectedDesignItemIds` and
 * `_selectedDesignItemId`. The commands write it, and `ApplyDesignItemSelection` reads it to
 * highlight the matching objects in a workspace snapshot. Each command changes the session first,
 * then raises property notifications and rebuilds the object tree. Delete requests pass through
 * several interception paths before a confirmation dialog opens.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using TorviNia.AiClient;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Holds the document revision taken when the delete confirmation is opened, stored next to the
    /// captured item ids.
    /// </summary>
    private long _deleteDesignItemRevision;

    /// <summary>
    /// Returns the snapshot untouched in the assembly editor or outside item-selection context.
    /// Otherwise it turns selected item ids into object ids and rewrites the selection flags on
    /// objects, render meshes and preview triangles. Example: objects A and B belong to item 1 and
    /// C to item 3; with item 1 selected, ids is {A, B}, so A and B are flagged and C is not.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyDesignItemSelection(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (IsAssemblyEditor || !IsItemSelectionContext) return snapshot;
        // The `is { } itemId` pattern skips objects that belong to no item, so they are never
        // selected here.
        var ids = document.Objects
            .Where(item => item.ItemId is { } itemId && _selectedDesignItemIds.Contains(itemId))
            .Select(item => item.Id)
            .ToHashSet();
        return snapshot with
        {
            SelectedObjectId = ids.Select(id => (Guid?)id).FirstOrDefault(),
            SelectedObjectIds = ids.ToArray(),
            Objects = snapshot.Objects.Select(item => item with { IsSelected = ids.Contains(item.Id) }).ToArray(),
            RenderMeshes = snapshot.RenderMeshes.Select(mesh => mesh with { Selected = ids.Contains(mesh.ObjectId) }).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(triangle => triangle with
            {
                Selected = triangle.ObjectIndex >= 0
                    && triangle.ObjectIndex < snapshot.Objects.Count
                    && ids.Contains(snapshot.Objects[triangle.ObjectIndex].Id)
            }).ToArray()
        };
    }

    /// <summary>
    /// Resets the multi-selection to an empty array rather than null, so the `Length` checks in
    /// `RequestDeleteDesignItem` stay valid, then notifies bound properties.
    /// </summary>
    private void ClearDesignItemSelection()
    {
        _selectedDesignItemIds = Array.Empty<Guid>();
        _selectedDesignItemId = null;
        NotifySelectedDesignItemProperties();
    }

    /// <summary>
    /// Creates an empty item and makes it the only selected item. The permission check throws
    /// instead of returning, so the refusal reaches the catch below and is shown as a status
    /// message.
    /// </summary>
    [RelayCommand]
    private void CreateDesignItem()
    {
        try
        {
            if (!CanModifyFormalDocument) throw new InvalidOperationException("当前工程不能新增物品。");
            var item = _session.CreateItem(null);
            _selectedDesignItemId = item.Id;
            // The single id and the id array are set together so that single-item and multi-item
            // consumers agree.
            _selectedDesignItemIds = new[] { item.Id };
            NotifySelectedDesignItemProperties();
            OnPropertyChanged(nameof(ActiveDesignItemSummary));
            RefreshObjectTree();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a failed-operation status; any other
            // exception propagates to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
        }
    }

    /// <summary>
    /// Makes the given item the active editing target and trims the current object selection to
    /// that item.
    /// </summary>
    [RelayCommand]
    private void EditDesignItem(Guid itemId)
    {
        try
        {
            // If leaving the nameplate state is refused, the command stops before the session is
            // touched.
            if (!TryLeaveNameplateForSelection(Array.Empty<Guid>(), null)) return;
            _session.ActivateItem(itemId);
            // Keeps only the already-selected objects that belong to the item being edited.
            // Example: with A (item 1) and C (item 3) selected, editing item 1 leaves only A
            // selected.
            _session.Select(_session.Document.Objects
                .Where(x => x.ItemId == itemId && _session.Document.SelectedObjectIds.Contains(x.Id))
                .Select(x => x.Id)
                .ToArray());
            // Clears the context document id; `EndDesignItemEdit` sets it back to the project id
            // when editing ends.
            _itemSelectionContextDocumentId = null;
            ClearDesignItemSelection();
            OnPropertyChanged(nameof(ActiveDesignItemSummary));
            RefreshObjectTree();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
        }
    }

    /// <summary>
    /// Deactivates the current item by passing null and stores the project id as the item-selection
    /// context. Unlike `EditDesignItem`, it leaves the design-item selection as it is.
    /// </summary>
    [RelayCommand]
    private void EndDesignItemEdit()
    {
        try
        {
            if (!TryLeaveNameplateForSelection(Array.Empty<Guid>(), null)) return;
            _session.ActivateItem(null);
            _itemSelectionContextDocumentId = _session.Document.ProjectId;
            OnPropertyChanged(nameof(ActiveDesignItemSummary));
            RefreshObjectTree();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)), false);
        }
    }

    /// <summary>
    /// Does nothing without modify permission or a primary selected item. Otherwise it picks
    /// exactly one delete path: a batch interception, a suite action, a template-specific member
    /// handler, or the generic confirmation dialog.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteDesignItem()
    {
        if (!CanModifyFormalDocument || _selectedDesignItemId is not { } selectedItemId) return;
        // The napkin-ring and bookmark batch checks run first and receive this method as the
        // resume callback. When one of them intercepts, the request returns now and can be
        // restarted through that callback.
        if (InterceptForNapkinRingBatch(NkrT("Design.NapkinRing.Card.Action.Delete"), allowKeep: true,
            resume: RequestDeleteDesignItem)) return;
        if (InterceptForBookmarkBatch(BmkT("Design.Bookmark.Card.Action.Delete"), allowKeep: true,
            resume: RequestDeleteDesignItem)) return;
        // A single selected item that belongs to a part set is deleted through the suite action.
        // The returned task is discarded, so this method does not wait for it.
        if (_selectedDesignItemIds.Length == 1 && _session.FindPartSetByItem(selectedItemId) is { } partSet)
        {
            _ = RunDeskPlateSuiteActionAsync("delete", partSet.Instance, selectedItemId);
            return;
        }

        // Each multi-selection branch needs every selected item to resolve to a part set with one
        // given template id. An item without a part set yields null and fails the test, as does a
        // mix of templates. Because all items must share one template, at most one of these
        // branches can match.
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "containers.lidded-box"))
        {
            // The handler gets a copy of the id array, so later changes to the selection do not
            // alter its input; like the other handlers below, it is called without being awaited.
            InterceptLiddedBoxMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "stands-holders.device-stand"))
        {
            InterceptDeviceStandMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "stands-holders.headphone-stand"))
        {
            InterceptHeadphoneStandMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "kitchen-bath.soap-dish"))
        {
            InterceptSoapDishMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "kitchen-bath.sponge-rack"))
        {
            InterceptSpongeRackMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "home-hardware.light-hook"))
        {
            InterceptLightHookMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "home-hardware.furniture-knob-pull"))
        {
            InterceptKnobPullMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "home-hardware.tube-end-cap"))
        {
            InterceptTubeCapMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "home-hardware.shim-wedge"))
        {
            InterceptShimWedgeMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "garden.plant-label"))
        {
            InterceptPlantLabelMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "garden.planter"))
        {
            InterceptPlanterMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "garden.plant-clip"))
        {
            InterceptPlantClipMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "garden.flower-frog"))
        {
            InterceptFlowerFrogMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "decor.picture-frame"))
        {
            InterceptPictureFrameMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "decor.holiday-pendant"))
        {
            InterceptHolidayPendantMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "decor.pattern-coaster"))
        {
            InterceptPatternCoasterMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "decor.photo-plaque"))
        {
            InterceptPhotoPlaqueMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "craft.cookie-cutter-stamp"))
        {
            InterceptCookieCutterMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "craft.hand-stamp"))
        {
            InterceptHandStampMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "craft.stencil"))
        {
            InterceptStencilMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "craft.emboss-tool"))
        {
            InterceptEmbossToolMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        // Napkin-ring and bookmark selections can still reach their member handlers here once the
        // batch checks above have let the request through.
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "kitchen-bath.napkin-ring"))
        {
            InterceptNapkinRingMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "decor.bookmark"))
        {
            InterceptBookmarkMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "engineering-parts.bearing-housing"))
        {
            InterceptBearingHousingMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "engineering-parts.bushing"))
        {
            InterceptBushingMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "engineering-parts.split-collar"))
        {
            InterceptSplitCollarMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "kitchen-bath.toothbrush-rack"))
        {
            InterceptToothbrushRackMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        // The last template-specific branch; a selection that matches none of the templates falls
        // through to the generic dialog.
        if (_selectedDesignItemIds.Length > 1 && _selectedDesignItemIds.All(item => _session.FindPartSetByItem(item)?.Instance.TemplateId == "kitchen-bath.bag-clip"))
        {
            InterceptBagClipMemberDeleteAsync(_selectedDesignItemIds.ToArray());
            return;
        }
        // The generic path captures the primary id, a copy of all selected ids and the current
        // document revision for the confirmation dialog.
        _deleteDesignItemId = selectedItemId;
        _deleteDesignItemIds = _selectedDesignItemIds.ToArray();
        _deleteDesignItemRevision = _session.Document.Revision;
        // The summary notification is raised before the dialog opens, so the dialog shows the
        // newly captured items.
        OnPropertyChanged(nameof(DeleteDesignItemSummary));
        IsDeleteDesignItemOpen = true;
    }
}
