/*
 * Coordinates how the CAD editor leaves or closes whichever template editor is open, based on
 * which `_xxxEdit` fields are non-null. A selection change first passes through
 * `TryLeaveNameplateForSelection`. It either hands the selected objects' item ids to the open
 * template's own leave method, or decides for the nameplate whether to allow the change, block it,
 * close the editor, or ask about a pending pattern draft. Undo and redo are gated by a similar
 * draft prompt. `CloseActiveTemplate` closes every template editor that is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Shared design session. `PreviewDocument` maps object ids to their item ids, and `Document`
    /// holds the current selection that the nameplate check compares against.
    /// </summary>
    private readonly Brinelor.Desktop.Cad.CadDesignSession _session = new();

    /// <summary>
    /// Returns true when the caller may apply the new selection now, and false when the change is
    /// refused or deferred to an asynchronous prompt. `resume` is carried into that prompt so the
    /// deferred action can be replayed.
    /// </summary>
    private bool TryLeaveNameplateForSelection(IEnumerable<Guid> selection, Action? resume = null)
    {
        // When any non-nameplate template is open, the nameplate rules below are skipped entirely
        // and the decision belongs to that template's own leave method.
        if (_deskEdit is not null || _doorEdit is not null || _labelEdit is not null || _boxEdit is not null || _trayEdit is not null || _penEdit is not null || _lidEdit is not null || _standEdit is not null || _clipEdit is not null || _windEdit is not null || _hphEdit is not null || _sdhEdit is not null || _srkEdit is not null || _tbrEdit is not null || _bgcEdit is not null || _lhkEdit is not null || _kplEdit is not null || _tcapEdit is not null || _shwEdit is not null || _pltEdit is not null || _plnEdit is not null || _pclEdit is not null || _ffgEdit is not null || _pfrEdit is not null || _hpdEdit is not null || _pcoEdit is not null || _plqEdit is not null || _ccsEdit is not null || _hstEdit is not null || _stcEdit is not null || _emtEdit is not null || _nkrEdit is not null || _bmkEdit is not null || _brhEdit is not null || _bshEdit is not null || _sclEdit is not null)
        {
            // Builds a set so each preview object's id is looked up quickly, and so the caller's
            // sequence is enumerated only once here.
            var objects = selection.ToHashSet();
            // Objects without an item id are dropped by `OfType<Guid>`. `Distinct` collapses
            // several objects of one item, so three selected objects from the same item yield one
            // id.
            var keep = _session.PreviewDocument.Objects.Where(o => objects.Contains(o.Id)).Select(o => o.ItemId).OfType<Guid>().Distinct().ToArray();
            // Checks run in a fixed order and the first open editor wins, so only one leave method
            // is called even if several fields were set.
            if (_deskEdit is not null) return TryLeaveDeskPlateForItems(keep);
            if (_doorEdit is not null) return TryLeaveDoorSignForItems(keep);
            if (_labelEdit is not null) return TryLeaveStorageLabelForItems(keep);
            if (_boxEdit is not null) return TryLeaveStorageBoxForItems(keep);
            if (_trayEdit is not null) return TryLeaveDeskTrayForItems(keep);
            if (_penEdit is not null) return TryLeavePenHolderForItems(keep);
            if (_lidEdit is not null) return TryLeaveLiddedBoxForItems(keep);
            if (_standEdit is not null) return TryLeaveDeviceStandForItems(keep);
            if (_clipEdit is not null) return TryLeaveCableOrganizerForItems(keep);
            if (_windEdit is not null) return TryLeaveCableWinderForItems(keep);
            if (_hphEdit is not null) return TryLeaveHeadphoneStandForItems(keep);
            if (_sdhEdit is not null) return TryLeaveSoapDishForItems(keep);
            if (_srkEdit is not null) return TryLeaveSpongeRackForItems(keep);
            if (_tbrEdit is not null) return TryLeaveToothbrushRackForItems(keep);
            if (_bgcEdit is not null) return TryLeaveBagClipForItems(keep);
            if (_lhkEdit is not null) return TryLeaveLightHookForItems(keep);
            if (_kplEdit is not null) return TryLeaveKnobPullForItems(keep);
            if (_tcapEdit is not null) return TryLeaveTubeCapForItems(keep);
            if (_shwEdit is not null) return TryLeaveShimWedgeForItems(keep);
            if (_pltEdit is not null) return TryLeavePlantLabelForItems(keep);
            if (_plnEdit is not null) return TryLeavePlanterForItems(keep);
            if (_pclEdit is not null) return TryLeavePlantClipForItems(keep);
            if (_ffgEdit is not null) return TryLeaveFlowerFrogForItems(keep);
            if (_pfrEdit is not null) return TryLeavePictureFrameForItems(keep);
            if (_hpdEdit is not null) return TryLeaveHolidayPendantForItems(keep);
            if (_pcoEdit is not null) return TryLeavePatternCoasterForItems(keep);
            if (_plqEdit is not null) return TryLeavePhotoPlaqueForItems(keep);
            if (_ccsEdit is not null) return TryLeaveCookieCutterForItems(keep);
            if (_hstEdit is not null) return TryLeaveHandStampForItems(keep);
            if (_stcEdit is not null) return TryLeaveStencilForItems(keep);
            if (_emtEdit is not null) return TryLeaveEmbossToolForItems(keep);
            if (_nkrEdit is not null) return TryLeaveNapkinRingForItems(keep);
            if (_bmkEdit is not null) return TryLeaveBookmarkForItems(keep);
            if (_brhEdit is not null) return TryLeaveBearingHousingForItems(keep);
            if (_bshEdit is not null) return TryLeaveBushingForItems(keep);
            // Reached only when `_sclEdit` is the one field left that can be non-null under the
            // condition above.
            return TryLeaveSplitCollarForItems(keep);
        }
        // Nothing to leave, or the nameplate is picking its own item, so the change proceeds
        // untouched.
        if (_nameplateEdit is null || _nameplateSelectingOwnItem) return true;
        // A nameplate that cannot produce output is asked to close, and this selection change is
        // refused.
        if (!_nameplateEdit.CanOutput) { RequestCloseNameplate(); return false; }
        // Reselecting exactly the current non-empty selection keeps the nameplate open. An empty
        // selection never matches here and falls through.
        if (_session.Document.SelectedObjectIds.SetEquals(selection) && selection.Any()) return true;
        // The prompt runs without being awaited and the change is refused for now. The selection
        // is copied to an array so the deferred continuation does not re-enumerate the caller's
        // sequence.
        if (HasPendingPatternDraft)
        {
            _ = AskLeaveNameplateForPatternAsync(_nameplateEdit, selection.ToArray(), resume);
            return false;
        }
        // Without a pattern draft, leaving silently closes the nameplate and lets the selection
        // apply.
        CloseNameplate();
        return true;
    }

    /// <summary>
    /// `edit` is the nameplate editor that was active when the prompt opened. It is compared after
    /// the await to detect that the editor changed meanwhile.
    /// </summary>
    private async Task AskLeaveNameplateForPatternAsync(
        object edit,
        Guid[] objects,
        Action? resume)
    {
        // Stops if the user keeps the draft, or if `_nameplateEdit` is no longer the same
        // reference. This avoids closing an editor that opened while the dialog was showing.
        if (!await AskDiscardPatternDraftAsync("Template.PatternDraft.LeaveBody", "Template.PatternDraft.DiscardLeave")
            || edit != _nameplateEdit)
            return;

        CloseNameplate();
        // A supplied `resume` takes precedence over reselecting. With neither a resume action nor
        // any objects, nothing is reselected.
        if (resume is not null)
            resume();
        else if (objects.Length > 0)
            SelectObjects(objects);
        // Refreshes the tree and preview after the close, so they reflect the state once the
        // nameplate is gone.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// A false result cancels the undo or redo. `undo` only selects which prompt text is shown.
    /// </summary>
    private async Task<bool> ConfirmNameplateDraftBeforeHistoryAsync(bool undo)
    {
        // The pattern-draft prompt applies only while the nameplate cannot output; a complete
        // nameplate needs no prompt.
        if (_nameplateEdit?.CanOutput != true && HasPendingPatternDraft)
        {
            // Picks the dialog body text by direction, while the discard button text is shared by
            // both.
            var key = undo ? "Template.PatternDraft.UndoBody" : "Template.PatternDraft.RedoBody";
            if (!await AskDiscardPatternDraftAsync(key, "Template.PatternDraft.DiscardHistory"))
            {
                return false;
            }
        }
        // The applied-but-unfinished draft is asked about in the built history-draft form
        // (ConfirmNameplateHistoryDraftAsync, the DeskPlate/DeskTray siblings' dialog).
        return await ConfirmNameplateHistoryDraftAsync(undo);
    }

    /// <summary>
    /// Unlike the dispatch above, each check is independent, so every open template editor is
    /// closed, not just the first.
    /// </summary>
    private void CloseActiveTemplate()
    {
        if (_deskEdit is not null) CloseDeskPlate();
        if (_doorEdit is not null) CloseDoorSign();
        if (_labelEdit is not null) CloseStorageLabel();
        if (_boxEdit is not null) CloseStorageBox();
        if (_trayEdit is not null) CloseDeskTray();
        if (_penEdit is not null) ClosePenHolder();
        if (_lidEdit is not null) CloseLiddedBox();
        if (_standEdit is not null) CloseDeviceStand();
        if (_clipEdit is not null) CloseCableOrganizer();
        if (_windEdit is not null) CloseCableWinder();
        if (_hphEdit is not null) CloseHeadphoneStand();
        if (_sdhEdit is not null) CloseSoapDish();
        if (_srkEdit is not null) CloseSpongeRack();
        if (_tbrEdit is not null) CloseToothbrushRack();
        if (_bgcEdit is not null) CloseBagClip();
        if (_lhkEdit is not null) CloseLightHook();
        if (_kplEdit is not null) CloseKnobPull();
        if (_tcapEdit is not null) CloseTubeCap();
        if (_shwEdit is not null) CloseShimWedge();
        if (_pltEdit is not null) ClosePlantLabel();
        if (_plnEdit is not null) ClosePlanter();
        if (_pclEdit is not null) ClosePlantClip();
        if (_ffgEdit is not null) CloseFlowerFrog();
        if (_pfrEdit is not null) ClosePictureFrame();
        if (_hpdEdit is not null) CloseHolidayPendant();
        if (_pcoEdit is not null) ClosePatternCoaster();
        if (_plqEdit is not null) ClosePhotoPlaque();
        if (_ccsEdit is not null) CloseCookieCutter();
        if (_hstEdit is not null) CloseHandStamp();
        if (_stcEdit is not null) CloseStencil();
        if (_emtEdit is not null) CloseEmbossTool();
        if (_nkrEdit is not null) CloseNapkinRing();
        if (_bmkEdit is not null) CloseBookmark();
        if (_brhEdit is not null) CloseBearingHousing();
        if (_bshEdit is not null) CloseBushing();
        if (_sclEdit is not null) CloseSplitCollar();
        // A remaining panel alone is enough to close the nameplate, even when its edit is already
        // null.
        if (_nameplateEdit is not null || _nameplatePanel is not null) CloseNameplate();
    }
}
