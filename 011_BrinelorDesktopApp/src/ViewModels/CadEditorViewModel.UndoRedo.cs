/*
 * Holds the history and selection-editing commands of the CAD editor view model. Undo and redo
 * first give six 2D tool histories a chance to take the step, then ask about every open case
 * draft, and only then step the session's own stack before refreshing the object tree and the
 * preview. Most selection commands check an edit guard, build a CadOperation with a fixed Id and
 * Kind, and pass it with the ordered selected ids to PreviewOperationAsync. Visibility, lock,
 * group collapse and workplane changes act on _session or on view model state directly instead.
 * All of these commands share _session, _collapsedGroupIds, GizmoMode and the array settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Undo runs in three stages whose order matters. First, any 2D tool history that claims the
    /// step ends the command, and the session stack is left alone. Second, each open draft is
    /// confirmed, and a refusal ends the command. Third, the session undoes the step and the view
    /// is refreshed.
    /// </summary>
    [RelayCommand]
    private async Task UndoCadAsync(CancellationToken cancellationToken)
    {
        // The routes are tried in a fixed order, and the first one that returns true wins, so a
        // later route never sees the step.
        if (RouteCookieCutterHistoryTo2D(undo: true))
        {
            return;
        }
        if (RouteHandStampHistoryTo2D(undo: true))
        {
            return;
        }
        if (RouteStencilHistoryTo2D(undo: true))
        {
            return;
        }
        if (RouteEmbossToolHistoryTo2D(undo: true))
        {
            return;
        }
        if (RouteNapkinRingHistoryTo2D(undo: true))
        {
            return;
        }
        if (RouteBookmarkHistoryTo2D(undo: true))
        {
            return;
        }
        // This check runs before any confirmation dialog, so an empty or busy history reports a
        // status and never prompts about drafts.
        if (!CanUndo)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.UndoBusy"), false);
            return;
        }

        // Confirm in-flight case drafts before the session's undo stack
        // handles the step; a declined confirmation blocks the step.
        if (!await ConfirmNameplateDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmDeskPlateDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmDoorSignDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmStorageLabelDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmStorageBoxDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmDeskTrayDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmPenHolderDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmLiddedBoxDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmDeviceStandDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmCableOrganizerDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmCableWinderDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmHeadphoneStandDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmSoapDishDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmSpongeRackDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmToothbrushRackDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmBagClipDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmLightHookDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmKnobPullDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmTubeCapDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmShimWedgeDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmPlantLabelDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmPlanterDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmPlantClipDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmFlowerFrogDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmPictureFrameDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmHolidayPendantDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmPatternCoasterDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmPhotoPlaqueDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmCookieCutterDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmHandStampDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmStencilDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmEmbossToolDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmNapkinRingDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmBookmarkDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        // These last three draft kinds have no 2D routing step above, so for them only the
        // confirmation stage applies.
        if (!await ConfirmBearingHousingDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmBushingDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        if (!await ConfirmSplitCollarDraftBeforeHistoryAsync(undo: true))
        {
            return;
        }
        // Confirmations are awaited, so CanUndo is read again after them. If it has become false,
        // the command stops quietly, without the busy message.
        if (!CanUndo)
        {
            return;
        }

        // The view is refreshed only when Undo returns true. The mode is restored before the tree
        // is rebuilt, and the preview is refreshed after the tree.
        if (_session.Undo())
        {
            RestoreModeAfterConversionUndo();
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken);
            // The wording reports whether the undone step belonged to the template preview or to a
            // normal edit.
            SetCadDisplayStatus(
                IsTemplatePreviewActive
                    ? DesktopDisplayMessage.Resource("Cad.Status.UndidPreview")
                    : DesktopDisplayMessage.Resource("Cad.Status.UndidEdit"),
                true);
        }
    }

    /// <summary>
    /// Redo follows the same three stages as UndoCadAsync, with undo set to false and the RedoBusy
    /// message. Unlike undo, it does not call RestoreModeAfterConversionUndo after a successful
    /// step.
    /// </summary>
    [RelayCommand]
    private async Task RedoCadAsync(CancellationToken cancellationToken)
    {
        if (RouteCookieCutterHistoryTo2D(undo: false))
        {
            return;
        }
        if (RouteHandStampHistoryTo2D(undo: false))
        {
            return;
        }
        if (RouteStencilHistoryTo2D(undo: false))
        {
            return;
        }
        if (RouteEmbossToolHistoryTo2D(undo: false))
        {
            return;
        }
        if (RouteNapkinRingHistoryTo2D(undo: false))
        {
            return;
        }
        if (RouteBookmarkHistoryTo2D(undo: false))
        {
            return;
        }
        if (!CanRedo)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.RedoBusy"), false);
            return;
        }

        // Confirm in-flight case drafts before the session's redo stack
        // handles the step; a declined confirmation blocks the step.
        if (!await ConfirmNameplateDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmDeskPlateDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmDoorSignDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmStorageLabelDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmStorageBoxDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmDeskTrayDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmPenHolderDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmLiddedBoxDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmDeviceStandDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmCableOrganizerDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmCableWinderDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmHeadphoneStandDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmSoapDishDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmSpongeRackDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmToothbrushRackDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmBagClipDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmLightHookDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmKnobPullDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmTubeCapDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmShimWedgeDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmPlantLabelDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmPlanterDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmPlantClipDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmFlowerFrogDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmPictureFrameDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmHolidayPendantDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmPatternCoasterDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmPhotoPlaqueDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmCookieCutterDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmHandStampDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmStencilDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmEmbossToolDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmNapkinRingDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmBookmarkDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmBearingHousingDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmBushingDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        if (!await ConfirmSplitCollarDraftBeforeHistoryAsync(undo: false))
        {
            return;
        }
        // CanRedo is checked again because the awaited confirmations above may have changed the
        // session state.
        if (!CanRedo)
        {
            return;
        }

        // On success only the tree and the preview are refreshed; the mode is not changed.
        if (_session.Redo())
        {
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken);
            SetCadDisplayStatus(
                IsTemplatePreviewActive
                    ? DesktopDisplayMessage.Resource("Cad.Status.RedidPreview")
                    : DesktopDisplayMessage.Resource("Cad.Status.RedidEdit"),
                true);
        }
    }

    /// <summary>
    /// Duplicates the current selection, in selection order, through the "duplicate" operation.
    /// Without an editable selection it reports that unlocked objects must be selected.
    /// </summary>
    [RelayCommand]
    private async Task DuplicateCadObjectAsync(CancellationToken cancellationToken)
    {
        if (!CanEditSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"), false);
            return;
        }

        await PreviewOperationAsync(new CadOperation { Id = "duplicate", Kind = CadOperationKind.DuplicateSelection }, GetOrderedSelectedObjectIds(), cancellationToken);
    }

    /// <summary>
    /// The CanExecute binding already disables this command when CanEditSelection is false. The
    /// body checks again because the command can still be invoked while that state is stale.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditSelection))]
    private async Task DeleteCadObjectAsync(CancellationToken cancellationToken)
    {
        if (!CanEditSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"), false);
            return;
        }

        var selectedIds = GetOrderedSelectedObjectIds();
        // If deleting the selected ids would affect any procedural node in the session document,
        // the command calls PreviewRetainInputsAsync instead of building the plain delete
        // operation.
        if (CadProceduralSourceImpact.AffectedNodes(_session.Document, selectedIds).Count > 0)
        {
            await PreviewRetainInputsAsync(selectedIds, cancellationToken);
            return;
        }

        await PreviewOperationAsync(new CadOperation { Id = "delete", Kind = CadOperationKind.Delete }, selectedIds, cancellationToken);
    }

    /// <summary>
    /// Flips visibility of the single SelectedObject only, not of the whole selection. The change
    /// goes straight to the session, then the tree and the preview are refreshed. The guard is
    /// CanEditSelected, not CanEditSelection.
    /// </summary>
    [RelayCommand]
    private async Task ToggleCadVisibilityAsync(CancellationToken cancellationToken)
    {
        if (!CanEditSelected || SelectedObject is null)
        {
            return;
        }

        _session.SetVisible(SelectedObject.Id, !SelectedObject.IsVisible);
        RefreshObjectTree();
        await RefreshPreviewAsync(cancellationToken);
    }

    /// <summary>
    /// Flips the lock on SelectedObject directly in the session. Only the object tree is refreshed,
    /// since the preview is not refreshed here.
    /// </summary>
    [RelayCommand]
    private void ToggleCadLock()
    {
        if (!CanToggleSelectedLock || SelectedObject is null)
        {
            return;
        }

        _session.SetLocked(SelectedObject.Id, !SelectedObject.IsLocked);
        RefreshObjectTree();
    }

    /// <summary>
    /// Toggles whether a group appears collapsed in the object tree. This state lives only in
    /// _collapsedGroupIds, so the document and the undo history are not touched.
    /// </summary>
    public void ToggleCadGroupExpanded(Guid groupId)
    {
        // Ids that match no group in the preview document are ignored. With no groups at all, All
        // returns true, so every id is ignored.
        if (_session.PreviewDocument.Groups.All(group => group.Id != groupId))
        {
            return;
        }

        // HashSet.Add returns false when the id is already present; in that case it is removed. So
        // one call collapses the group and the next call expands it.
        if (!_collapsedGroupIds.Add(groupId))
        {
            _collapsedGroupIds.Remove(groupId);
        }

        RefreshObjectTree();
        // The message is chosen after the toggle, so it describes the new state.
        SetCadDisplayStatus(
            _collapsedGroupIds.Contains(groupId)
                ? DesktopDisplayMessage.Resource("Cad.Status.GroupCollapsed")
                : DesktopDisplayMessage.Resource("Cad.Status.GroupExpanded"),
            false);
    }

    /// <summary>
    /// Selects only the visible objects of the editable document; hidden objects are left out of
    /// the selection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectActiveDocument))]
    private void SelectAllCadObjects()
    {
        SelectObjects(_session.EditableDocument.Objects.Where(item => item.IsVisible).Select(item => item.Id));
    }

    /// <summary>
    /// Groups the ordered selection under a fresh default name. The guard message says at least two
    /// ungrouped objects are needed.
    /// </summary>
    [RelayCommand]
    private async Task GroupCadSelectionAsync(CancellationToken cancellationToken)
    {
        if (!CanGroupSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectTwoUngrouped"), false);
            return;
        }

        await PreviewOperationAsync(
            new CadOperation { Id = "group", Kind = CadOperationKind.Group, Name = NextCadGroupName() },
            GetOrderedSelectedObjectIds(),
            cancellationToken);
    }

    /// <summary>
    /// Builds a default group name that no existing group already uses, with names compared
    /// ordinally (case-sensitive). Numbering starts at the group count plus one. Example: two
    /// groups named with the formatted names for 1 and 3 start the count at 3; that name is taken,
    /// so 4 is tried and returned. It reads the session Document, not the preview document.
    /// </summary>
    private string NextCadGroupName()
    {
        var existingNames = _session.Document.Groups.Select(group => group.Name).ToHashSet(StringComparer.Ordinal);
        var number = _session.Document.Groups.Count + 1;
        string candidate;
        // The candidate is assigned inside the loop condition, so after the loop it holds the
        // first free name.
        while (existingNames.Contains(candidate = CadTexts.Format("Design.Group.DefaultName", number)))
        {
            number++;
        }
        return candidate;
    }

    [RelayCommand]
    private async Task UngroupCadSelectionAsync(CancellationToken cancellationToken)
    {
        if (!CanUngroupSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectionNotGrouped"), false);
            return;
        }

        // Ungroup works on the ordered selection. CanUngroupSelection decides whether the
        // selection counts as grouped.
        await PreviewOperationAsync(new CadOperation { Id = "ungroup", Kind = CadOperationKind.Ungroup }, GetOrderedSelectedObjectIds(), cancellationToken);
    }

    /// <summary>
    /// Duplicates every member of the active group, using its MemberObjectIds instead of the
    /// current selection. A missing or locked group is rejected.
    /// </summary>
    [RelayCommand]
    private async Task DuplicateCadGroupAsync(CancellationToken cancellationToken)
    {
        var group = ActiveGroup;
        if (group is null || group.IsLocked)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlockedGroup"), false);
            return;
        }

        await PreviewOperationAsync(
            new CadOperation { Id = "duplicateGroup", Kind = CadOperationKind.DuplicateSelection },
            group.MemberObjectIds,
            cancellationToken);
    }

    /// <summary>
    /// Unlike most commands here, this one sends the lock change through RunCadEditAsync rather
    /// than PreviewOperationAsync. The status message is chosen from the lock state before the
    /// toggle: a locked group reports GroupUnlocked.
    /// </summary>
    [RelayCommand]
    private async Task ToggleCadGroupLockAsync(CancellationToken cancellationToken)
    {
        var group = ActiveGroup;
        if (group is null)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectCompleteGroup"), false);
            return;
        }

        await RunCadEditAsync(
            () => _session.SetGroupLocked(group.Id, !group.IsLocked),
            DesktopDisplayMessage.Resource(group.IsLocked ? "Cad.Status.GroupUnlocked" : "Cad.Status.GroupLocked"),
            cancellationToken,
            false);
    }

    /// <summary>
    /// Renames the active group to the trimmed GroupName text. The edit guard and an unchanged name
    /// both return silently, without a status message.
    /// </summary>
    [RelayCommand]
    private async Task RenameCadGroupAsync(CancellationToken cancellationToken)
    {
        if (!CanEditSelection)
        {
            return;
        }

        var group = ActiveGroup;
        var requestedName = GroupName.Trim();
        // This check runs before the null test. When group is null, group?.Name is null and does
        // not match the trimmed text, so the next check then reports the error.
        if (group?.Name == requestedName)
        {
            return;
        }

        // A missing group, a locked group, or a name that is empty after trimming all show the
        // same "name required" message.
        if (group is null || group.IsLocked || string.IsNullOrWhiteSpace(requestedName))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.GroupNameRequired"), false);
            return;
        }

        await PreviewOperationAsync(
            new CadOperation { Id = "renameGroup", Kind = CadOperationKind.RenameGroup, Name = requestedName },
            group.MemberObjectIds,
            cancellationToken);
    }

    /// <summary>
    /// Either an editable selection or CanPreviewManualCommand is enough to pass the guard, and the
    /// specification must parse into an axis and an alignment. Whether the selection bounds are the
    /// reference depends on the current AlignToPrimary setting.
    /// </summary>
    [RelayCommand]
    private async Task AlignCadSelectionAsync(string? specification, CancellationToken cancellationToken)
    {
        if ((!CanEditSelection && !CanPreviewManualCommand) || !TryParseAlignment(specification, out var axis, out var alignment))
        {
            return;
        }

        await PreviewOperationAsync(
            new CadOperation { Id = "align", Kind = CadOperationKind.Align, Axis = axis, Alignment = alignment, AlignSelectionBounds = !AlignToPrimary },
            GetOrderedSelectedObjectIds(),
            cancellationToken);
    }

    /// <summary>
    /// Sets AlignToPrimary to true and keeps it set, so later AlignCadSelectionAsync calls also
    /// align to the primary object. AlignSelectionBounds is left unset on this operation.
    /// </summary>
    [RelayCommand]
    private async Task AlignCadToPrimaryAsync(string? specification, CancellationToken cancellationToken)
    {
        if ((!CanEditSelection && !CanPreviewManualCommand) || !TryParseAlignment(specification, out var axis, out var alignment))
        {
            return;
        }

        AlignToPrimary = true;
        await PreviewOperationAsync(
            new CadOperation { Id = "align", Kind = CadOperationKind.Align, Axis = axis, Alignment = alignment },
            GetOrderedSelectedObjectIds(),
            cancellationToken);
    }

    [RelayCommand]
    private async Task MirrorCadSelectionAsync(string? axisName, CancellationToken cancellationToken)
    {
        // Enum.TryParse also accepts numeric strings, so "7" parses to an undefined TransformAxis
        // value. Enum.IsDefined rejects such values before the operation is built.
        if ((!CanEditSelection && !CanPreviewManualCommand) ||
            !Enum.TryParse<TransformAxis>(axisName, ignoreCase: true, out var axis) ||
            !Enum.IsDefined(axis))
        {
            return;
        }

        await PreviewOperationAsync(
            new CadOperation { Id = "mirror", Kind = CadOperationKind.Mirror, Axis = axis },
            GetOrderedSelectedObjectIds(),
            cancellationToken);
    }

    /// <summary>
    /// The session builds the repeat operation from its last transform, passing false. A null
    /// result means there is nothing to repeat, and the command reports that instead.
    /// </summary>
    [RelayCommand]
    private async Task RepeatCadTransformAsync(CancellationToken cancellationToken)
    {
        if (!CanEditSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"), false);
            return;
        }

        var operation = _session.CreateRepeatTransformOperation(false);
        if (operation is not null)
        {
            await PreviewOperationAsync(operation, GetOrderedSelectedObjectIds(), cancellationToken);
        }
        else
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.NoRepeatTransform"), false);
        }
    }

    /// <summary>
    /// Same as RepeatCadTransformAsync, except that it passes true to
    /// CreateRepeatTransformOperation.
    /// </summary>
    [RelayCommand]
    private async Task DuplicateAndRepeatCadTransformAsync(CancellationToken cancellationToken)
    {
        if (!CanEditSelection)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectUnlocked"), false);
            return;
        }

        var operation = _session.CreateRepeatTransformOperation(true);
        if (operation is not null)
        {
            await PreviewOperationAsync(operation, GetOrderedSelectedObjectIds(), cancellationToken);
        }
        else
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.NoRepeatTransform"), false);
        }
    }

    /// <summary>
    /// This method applies no guard of its own: the "snapBelow" operation is always sent with the
    /// ordered selection.
    /// </summary>
    [RelayCommand]
    private async Task SnapCadSelectionBelowAsync(CancellationToken cancellationToken)
    {
        await PreviewOperationAsync(
            new CadOperation { Id = "snapBelow", Kind = CadOperationKind.SnapBelow },
            GetOrderedSelectedObjectIds(),
            cancellationToken);
    }

    /// <summary>
    /// Role changes are allowed only in the simple editor with an editable selection. IsDefined
    /// rejects numeric role strings that parse to values the enum does not define.
    /// </summary>
    [RelayCommand]
    private async Task SetCadSelectionRoleAsync(string? roleName, CancellationToken cancellationToken)
    {
        if (!IsSimpleEditor ||
            !CanEditSelection ||
            !Enum.TryParse<CadObjectRole>(roleName, ignoreCase: true, out var role) ||
            !Enum.IsDefined(role))
        {
            return;
        }

        await PreviewOperationAsync(
            new CadOperation { Id = "role", Kind = CadOperationKind.SetRole, Role = role },
            GetOrderedSelectedObjectIds(),
            cancellationToken);
    }

    /// <summary>
    /// Builds a linear array along the parsed axis. Any guard or parse failure shows the same
    /// "select array source" message.
    /// </summary>
    [RelayCommand]
    private async Task CreateCadLinearArrayAsync(string? axisName, CancellationToken cancellationToken)
    {
        if ((!CanEditSelection && !CanPreviewManualCommand) ||
            !Enum.TryParse<TransformAxis>(axisName, ignoreCase: true, out var axis))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.SelectArraySource"), false);
            return;
        }

        // The count uses Math.Round's default to-even rounding, so 2.5 becomes 2 and 3.5 becomes
        // 4. The checked cast throws OverflowException if the rounded value is outside the int
        // range.
        await PreviewOperationAsync(new CadOperation
        {
            Id = "array",
            Kind = CadOperationKind.CreateLinearArray,
            Axis = axis,
            Count = checked((int)Math.Round(ArrayCount)),
            Spacing = ArraySpacing
        }, GetOrderedSelectedObjectIds(), cancellationToken);
    }

    [RelayCommand]
    private async Task CreateCadCircularArrayAsync(CancellationToken cancellationToken)
    {
        // The circular array always turns about Z around the stored array center. The step angle
        // divides 360 by the rounded count, but never by less than 2. For example, a count of 6
        // gives 60 degrees, while a count of 1 keeps Count at 1 and gives 180.
        await PreviewOperationAsync(new CadOperation
        {
            Id = "array",
            Kind = CadOperationKind.CreateCircularArray,
            Axis = TransformAxis.Z,
            Count = checked((int)Math.Round(ArrayCount)),
            AngleDegrees = 360 / Math.Max(2, Math.Round(ArrayCount)),
            Center = new CadVector3(ArrayCenterX, ArrayCenterY, ArrayCenterZ)
        }, GetOrderedSelectedObjectIds(), cancellationToken);
    }

    [RelayCommand]
    private async Task CreateCadGridArrayAsync(CancellationToken cancellationToken)
    {
        // The grid array takes its X and Y counts and spacings from separate properties. Each
        // count is rounded and checked the same way as the linear array count.
        await PreviewOperationAsync(new CadOperation
        {
            Id = "array",
            Kind = CadOperationKind.CreateGridArray,
            Count = checked((int)Math.Round(ArrayCountX)),
            CountY = checked((int)Math.Round(ArrayCountY)),
            Spacing = ArraySpacingX,
            SpacingY = ArraySpacingY
        }, GetOrderedSelectedObjectIds(), cancellationToken);
    }

    /// <summary>
    /// Enters workplane picking mode by switching the gizmo and asking for a pick. ApplyWorkplane
    /// completes the step once a position and normal are supplied.
    /// </summary>
    [RelayCommand]
    private void UseCadWorkplaneTool()
    {
        if (!CanEditActiveDocument)
        {
            return;
        }

        GizmoMode = WorkspaceGizmoMode.Workplane;
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.WorkplanePick"), false);
    }

    /// <summary>
    /// Builds the workplane from the picked position and normal, then returns the gizmo to Select.
    /// The array center moves to the picked point, so a later circular array is centered there. The
    /// status message shows the point's X, Y and Z.
    /// </summary>
    public void ApplyWorkplane(CadVector3 position, CadVector3 normal)
    {
        if (!CanEditActiveDocument)
        {
            return;
        }

        _session.SetWorkplane(CadWorkplaneService.Create(position, normal));
        GizmoMode = WorkspaceGizmoMode.Select;
        SetArrayCenter(position);
        RefreshObjectTree();
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.WorkplaneSet", position.X, position.Y, position.Z), false);
    }

    [RelayCommand]
    private void ResetCadWorkplane()
    {
        if (!CanEditActiveDocument)
        {
            return;
        }

        // The session workplane is reset before its Origin is read, so the array center moves to
        // the reset origin rather than the old one.
        _session.ResetWorkplane();
        GizmoMode = WorkspaceGizmoMode.Select;
        SetArrayCenter(_session.Workplane.Origin);
        RefreshObjectTree();
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.WorkplaneReset"), false);
    }
}
