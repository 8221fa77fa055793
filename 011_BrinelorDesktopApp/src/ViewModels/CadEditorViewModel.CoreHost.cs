/*
 * Decides whether the user may leave the currently open template host, checking each host's edit
 * object and panel in a fixed order so that the first host with unsaved or in-flight work settles
 * the answer. Most hosts with pending work are prompted inline: only the answer "discard" closes
 * them, and only if the same edit object is still active after the prompt. The remaining hosts
 * hand off to their own leave methods, whose result is returned unchanged. When no host reports
 * pending work, whatever is active is closed and the leave succeeds.
 */
using Avalonia.Controls;
using TorviNia.Core.Ai;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Tries to leave the active template host. A host with pending edits asks first: the user either keeps
    /// editing or discards, in which case the host body is closed. Returns <c>false</c> when the user keeps
    /// editing (nothing is closed). The <paramref name="target"/> is passed along to the prompt.
    /// </summary>
    private async Task<bool> LeaveActiveTemplateAsync(string target)
    {
        // The unified pattern editor's edits live in a draft: leaving the host body first offers
        // to keep editing or discard it.
        if (HasPendingPatternDraft
            && ((_deskEdit is { CanOutput: true } && _deskPanel is not null)
                || (_nameplateEdit is { CanOutput: true } && _nameplatePanel is not null)))
        {
            // Records which host owns the draft before awaiting the prompt. The desk plate wins
            // when both edit objects are set, so the identity check after the prompt compares
            // against the same choice.
            var draftHost = (object?)_deskEdit ?? _nameplateEdit;
            // Resuming on the captured context keeps the later field reads and close calls on the
            // thread that started the leave. A false answer means keep editing. A changed host
            // means the prompt no longer applies to what is open.
            if (!await AskDiscardPatternDraftAsync(
                    "Template.PatternDraft.LeaveBody",
                    "Template.PatternDraft.DiscardLeave").ConfigureAwait(true)
                || !ReferenceEquals(draftHost, (object?)_deskEdit ?? _nameplateEdit))
            {
                // Both cases return false, so nothing is closed when the user keeps editing or
                // when another host became active while the prompt was shown.
                return false;
            }

            // Discard only closes when the same host body is still active after the prompt.
            CloseActiveTemplate();
            // Closes through the generic path rather than a host-specific close, because the draft
            // may belong to either the desk plate or the nameplate.
            return true;
        }

        // Only a desk plate whose edit cannot output is prompted here. A desk plate that can
        // output, with no pattern draft, falls through to the closing steps below.
        if (_deskEdit is { CanOutput: false } desk && _deskPanel is not null)
        {
            // Desk plate uses the shared draft text rather than TemplatePendingText, and shows
            // what stays committed via desk.Committed.
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.DeskPlate",
                _deskSuiteName,
                CadTexts["Template.Host.Pending.Draft"],
                TemplateKeptText("Template.Host.Kept.DeskPlate", desk.Committed),
                target).ConfigureAwait(true);
            // Any answer other than the exact string "discard" keeps the host open. Example: the
            // user picks discard, but _deskEdit was replaced during the prompt, so ReferenceEquals
            // fails and false is returned.
            if (outcome != "discard" || !ReferenceEquals(desk, _deskEdit))
            {
                return false;
            }

            // Closes the desk plate through its own close method, and the leave counts as done.
            CloseDeskPlate();
            return true;
        }

        // The door sign is also prompted when it can output but a pattern draft is pending. The
        // first block only catches drafts on the desk plate or nameplate, so a door-sign draft
        // reaches this check.
        if (_doorEdit is { } door && _doorPanel is not null
            && (!door.CanOutput || HasPendingPatternDraft))
        {
            // TemplatePendingText(door) builds the pending line from the door edit itself instead
            // of the shared draft text.
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.DoorSign",
                _doorName,
                TemplatePendingText(door),
                TemplateKeptText("Template.Host.Kept.DoorSign", door.Committed),
                target).ConfigureAwait(true);
            // Same guard as the desk plate: only "discard" on the still-active door edit lets the
            // close go ahead.
            if (outcome != "discard" || !ReferenceEquals(door, _doorEdit))
            {
                return false;
            }

            CloseDoorSign();
            return true;
        }

        // The storage label follows the door-sign rule: an edit that cannot output, or a pending
        // pattern draft, triggers the prompt.
        if (_labelEdit is { } label && _labelPanel is not null
            && (!label.CanOutput || HasPendingPatternDraft))
        {
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.StorageLabel",
                _labelName,
                TemplatePendingText(label),
                TemplateKeptText("Template.Host.Kept.StorageLabel", label.Committed),
                target).ConfigureAwait(true);
            // A storage label replaced while the prompt was open is left alone, and the leave is
            // refused.
            if (outcome != "discard" || !ReferenceEquals(label, _labelEdit))
            {
                return false;
            }

            CloseStorageLabel();
            return true;
        }

        // Storage box: pending edits ask before leaving; the prompt also carries the target.
        if (_boxEdit is { CanOutput: false } box && _boxPanel is not null)
        {
            // Storage box prompt mirrors the desk plate: shared draft text, the box's committed
            // state, and the target forwarded.
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.StorageBox",
                _boxName,
                CadTexts["Template.Host.Pending.Draft"],
                TemplateKeptText("Template.Host.Kept.StorageBox", box.Committed),
                target).ConfigureAwait(true);
            // Only "discard" against the same box edit reaches the close below.
            if (outcome != "discard" || !ReferenceEquals(box, _boxEdit))
            {
                return false;
            }

            CloseStorageBox();
            return true;
        }

        // Desk tray: pending edits ask before leaving; the prompt also carries the target.
        if (_trayEdit is { CanOutput: false } tray && _trayPanel is not null)
        {
            // Desk tray prompt, built the same way as the storage box prompt.
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.DeskTray",
                _trayName,
                CadTexts["Template.Host.Pending.Draft"],
                TemplateKeptText("Template.Host.Kept.DeskTray", tray.Committed),
                target).ConfigureAwait(true);
            // Any other answer, or a tray swapped during the prompt, keeps the tray open and
            // returns false.
            if (outcome != "discard" || !ReferenceEquals(tray, _trayEdit))
            {
                return false;
            }

            CloseDeskTray();
            return true;
        }

        // Pen holder: pending edits ask before leaving; the prompt also carries the target.
        if (_penEdit is { CanOutput: false } pen && _penPanel is not null)
        {
            // Pen holder prompt, built the same way as the storage box prompt.
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.PenHolder",
                _penName,
                CadTexts["Template.Host.Pending.Draft"],
                TemplateKeptText("Template.Host.Kept.PenHolder", pen.Committed),
                target).ConfigureAwait(true);
            // The pen holder closes only on "discard" for the same edit object.
            if (outcome != "discard" || !ReferenceEquals(pen, _penEdit))
            {
                return false;
            }

            ClosePenHolder();
            return true;
        }

        // Lidded box: an edited body or a drafted pattern edit asks before leaving.
        if (_lidEdit is { } lid
            && _lidPanel is not null
            && (!lid.CanOutput || HasPendingPatternDraft))
        {
            // Lidded box uses TemplatePendingText(lid), so a body edit and a drafted pattern edit
            // can be described differently in one prompt.
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.LiddedBox",
                _lidName,
                TemplatePendingText(lid),
                TemplateKeptText("Template.Host.Kept.LiddedBox", lid.Committed),
                target).ConfigureAwait(true);
            // A lid edit replaced during the prompt refuses the leave, so the new lid host is
            // never closed by an answer meant for the old one.
            if (outcome != "discard" || !ReferenceEquals(lid, _lidEdit))
            {
                return false;
            }

            CloseLiddedBox();
            return true;
        }

        // Device stand: an edited body asks before leaving ("discard" closes it).
        if (_standEdit is { CanOutput: false } stand && _standPanel is not null)
        {
            // Device stand is prompted only for an edit that cannot output; a pending pattern
            // draft alone does not stop it here.
            var outcome = await AskLeaveTemplateAsync(
                "Template.Host.PendingTitle.DeviceStand",
                _standName,
                TemplatePendingText(stand),
                TemplateKeptText("Template.Host.Kept.DeviceStand", stand.Committed),
                target).ConfigureAwait(true);
            // Only "discard" on the same stand edit closes it.
            if (outcome != "discard" || !ReferenceEquals(stand, _standEdit))
            {
                return false;
            }

            CloseDeviceStand();
            return true;
        }

        // The hosts below run their own leave prompt.
        if (_clipEdit is { CanOutput: false } && _clipPanel is not null)
        {
            // From here on, each host with an edit that cannot output is handed to its own leave
            // method. That method's boolean is the final answer, and no closing happens in this
            // method.
            return await LeaveCableOrganizerAsync(target).ConfigureAwait(true);
        }

        if (_windEdit is { CanOutput: false } && _windPanel is not null)
        {
            return await LeaveCableWinderAsync(target).ConfigureAwait(true);
        }

        if (_hphEdit is { CanOutput: false } && _hphPanel is not null)
        {
            return await LeaveHeadphoneStandAsync(target).ConfigureAwait(true);
        }

        if (_sdhEdit is { CanOutput: false } && _sdhPanel is not null)
        {
            return await LeaveSoapDishAsync(target).ConfigureAwait(true);
        }

        if (_srkEdit is { CanOutput: false } && _srkPanel is not null)
        {
            return await LeaveSpongeRackAsync(target).ConfigureAwait(true);
        }

        if (_tbrEdit is { CanOutput: false } && _tbrPanel is not null)
        {
            return await LeaveToothbrushRackAsync(target).ConfigureAwait(true);
        }

        if (_bgcEdit is { CanOutput: false } && _bgcPanel is not null)
        {
            return await LeaveBagClipAsync(target).ConfigureAwait(true);
        }

        if (_lhkEdit is { CanOutput: false } && _lhkPanel is not null)
        {
            return await LeaveLightHookAsync(target).ConfigureAwait(true);
        }

        if (_kplEdit is { CanOutput: false } && _kplPanel is not null)
        {
            return await LeaveKnobPullAsync(target).ConfigureAwait(true);
        }

        if (_tcapEdit is { CanOutput: false } && _tcapPanel is not null)
        {
            return await LeaveTubeCapAsync(target).ConfigureAwait(true);
        }

        if (_shwEdit is { CanOutput: false } && _shwPanel is not null)
        {
            return await LeaveShimWedgeAsync(target).ConfigureAwait(true);
        }

        if (_pltEdit is { CanOutput: false } && _pltPanel is not null)
        {
            return await LeavePlantLabelAsync(target).ConfigureAwait(true);
        }

        if (_plnEdit is { CanOutput: false } && _plnPanel is not null)
        {
            return await LeavePlanterAsync(target).ConfigureAwait(true);
        }

        if (_pclEdit is { CanOutput: false } && _pclPanel is not null)
        {
            return await LeavePlantClipAsync(target).ConfigureAwait(true);
        }

        if (_ffgEdit is { CanOutput: false } && _ffgPanel is not null)
        {
            return await LeaveFlowerFrogAsync(target).ConfigureAwait(true);
        }

        if (_pfrEdit is { CanOutput: false } && _pfrPanel is not null)
        {
            return await LeavePictureFrameAsync(target).ConfigureAwait(true);
        }

        if (_hpdEdit is { CanOutput: false } && _hpdPanel is not null)
        {
            return await LeaveHolidayPendantAsync(target).ConfigureAwait(true);
        }

        if (_pcoEdit is { CanOutput: false } && _pcoPanel is not null)
        {
            return await LeavePatternCoasterAsync(target).ConfigureAwait(true);
        }

        // Photo plaque: an edited body or a running import / adopt / crop goes through its own prompt.
        if (_plqEdit is not null && _plqPanel is not null
            && (!_plqEdit.CanOutput || IsPhotoPlaqueImporting || IsPhotoPlaqueAdoptPending || IsPhotoPlaqueCropping))
        {
            // The photo plaque is delegated not only for body edits but also while an import,
            // adopt or crop is still running.
            return await LeavePhotoPlaqueAsync(target).ConfigureAwait(true);
        }

        if (_ccsEdit is not null && _ccsPanel is not null
            && (!_ccsEdit.CanOutput || CookieCutterLifecyclePending))
        {
            // Cookie cutter, and the three hosts after it, also delegate while their lifecycle
            // flag reports pending work, even when the edit can output.
            return await LeaveCookieCutterAsync(target).ConfigureAwait(true);
        }

        if (_hstEdit is not null && _hstPanel is not null
            && (!_hstEdit.CanOutput || HandStampLifecyclePending))
        {
            return await LeaveHandStampAsync(target).ConfigureAwait(true);
        }

        if (_stcEdit is not null && _stcPanel is not null
            && (!_stcEdit.CanOutput || StencilLifecyclePending))
        {
            return await LeaveStencilAsync(target).ConfigureAwait(true);
        }

        if (_emtEdit is not null && _emtPanel is not null
            && (!_emtEdit.CanOutput || EmbossToolLifecyclePending))
        {
            return await LeaveEmbossToolAsync(target).ConfigureAwait(true);
        }

        if (_nkrEdit is not null && _nkrPanel is not null
            && (!_nkrEdit.CanOutput || NapkinRingLifecyclePending || NapkinRingShowDiffers(_nkrEdit)))
        {
            // Napkin ring and bookmark additionally delegate when their Show...Differs check
            // reports a difference for the current edit.
            return await LeaveNapkinRingAsync(target).ConfigureAwait(true);
        }

        if (_bmkEdit is not null && _bmkPanel is not null
            && (!_bmkEdit.CanOutput || BookmarkLifecyclePending || BookmarkShowDiffers(_bmkEdit)))
        {
            return await LeaveBookmarkAsync(target).ConfigureAwait(true);
        }

        if (_brhEdit is { CanOutput: false } && _brhPanel is not null)
        {
            // The bearing housing, bushing and split collar delegate only on edits that cannot
            // output.
            return await LeaveBearingHousingAsync(target).ConfigureAwait(true);
        }

        if (_bshEdit is { CanOutput: false } && _bshPanel is not null)
        {
            return await LeaveBushingAsync(target).ConfigureAwait(true);
        }

        if (_sclEdit is { CanOutput: false } && _sclPanel is not null)
        {
            return await LeaveSplitCollarAsync(target).ConfigureAwait(true);
        }

        if (_nameplateEdit is { CanOutput: false } && _nameplatePanel is not null)
        {
            // The nameplate is not closed here. A close is requested and false is returned, so the
            // caller treats the leave as not yet done.
            RequestCloseNameplate();
            return false;
        }

        // Reached when no host matched a pending condition, including hosts whose edit or panel is
        // null. The active template is closed, and leaving succeeds.
        CloseActiveTemplate();
        return true;
    }
}
