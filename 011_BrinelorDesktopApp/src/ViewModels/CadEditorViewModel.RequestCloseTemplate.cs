/*
 * Closes whichever CAD template edit session is active, and tears down or resynchronises the
 * nameplate session. RequestCloseActiveTemplate checks the session fields in a fixed order and
 * acts on the first non-null one. It closes the session when it can output, or first routes
 * through a pattern-draft prompt, lifecycle gate, import gate or lock dialog where that session
 * has one. Otherwise it puts a blocked status and a discard offer on the session's panel, and with
 * no other session open it falls through to the nameplate close request. The nameplate methods
 * share _nameplateEdit, _nameplatePanel and the observed document: CloseNameplate clears them,
 * UpdateNameplateEligibility refreshes panel and output flags from the edit, and
 * SynchronizeNameplateSession compares the published document with the committed instance to
 * decide between doing nothing, reloading and closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Procedural;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // CAD templates remain closable while an edit session itself can still output. A session that cannot output is not closed here:
    // the host reports why closing is blocked and offers an explicit discard instead.
    private void RequestCloseActiveTemplate()
    {
        // Only the first non-null session field is handled per call, because every branch ends in
        // return, so any later field stays open until another request. The desk plate reports
        // through TemplateSettings rather than a dedicated panel field.
        if (_deskEdit is { } desk)
        {
            // The pattern-draft prompt exists only for the desk, label, lid and door sessions, and
            // only when they can output. A blocked session goes straight to the blocked status
            // even with a draft pending.
            if (desk.CanOutput && HasPendingPatternDraft)
            {
                // The task is discarded so this method returns at once. The close runs later
                // inside AskClosePatternDraftAsync, depending on the dialog answers.
                _ = AskClosePatternDraftAsync(desk, CloseDeskPlate);
                return;
            }

            if (desk.CanOutput) CloseDeskPlate();
            else
            {
                var panel = TemplateSettings;
                // Applied and preview sessions get different blocked-status resources, so the
                // message depends on whether the session has been applied.
                panel?.SetStatusResource(desk.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                // Offer an explicit discard once the session is blocked. Blocked sessions only: while output is allowed the working
                // session sits one step ahead of the committed document by design.
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_labelEdit is { } label)
        {
            if (label.CanOutput && HasPendingPatternDraft)
            {
                _ = AskClosePatternDraftAsync(label, CloseStorageLabel);
                return;
            }

            if (label.CanOutput) CloseStorageLabel();
            else
            {
                var panel = _labelPanel;
                panel?.SetStatusResource(label.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_boxEdit is { } box)
        {
            if (box.CanOutput) CloseStorageBox();
            else
            {
                var panel = _boxPanel;
                panel?.SetStatusResource(box.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_trayEdit is { } tray)
        {
            if (tray.CanOutput) CloseDeskTray();
            else
            {
                var panel = _trayPanel;
                panel?.SetStatusResource(tray.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_penEdit is { } pen)
        {
            if (pen.CanOutput) ClosePenHolder();
            else
            {
                var panel = _penPanel;
                panel?.SetStatusResource(pen.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_lidEdit is { } lid)
        {
            if (lid.CanOutput && HasPendingPatternDraft)
            {
                _ = AskClosePatternDraftAsync(lid, CloseLiddedBox);
                return;
            }

            if (lid.CanOutput) CloseLiddedBox();
            else
            {
                var panel = _lidPanel;
                panel?.SetStatusResource(lid.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_standEdit is { } stand)
        {
            if (stand.CanOutput) CloseDeviceStand();
            else
            {
                var panel = _standPanel;
                panel?.SetStatusResource(stand.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_clipEdit is { } clip)
        {
            if (clip.CanOutput) CloseCableOrganizer();
            else
            {
                var panel = _clipPanel;
                panel?.SetStatusResource(clip.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                // The cable organizer adds a second status line while its count is pending. The
                // text is passed as a delegate rather than a finished string, so the panel decides
                // when it is formatted.
                if (CableOrganizerCountPending)
                    panel?.AppendLocalizedStatus(() => CadTexts.Format("CableOrganizer.Host.CountStatus", CableOrganizerCountReason()));
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_windEdit is { } wind)
        {
            if (wind.CanOutput) CloseCableWinder();
            else
            {
                var panel = _windPanel;
                panel?.SetStatusResource(wind.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_hphEdit is { } hph)
        {
            if (hph.CanOutput) CloseHeadphoneStand();
            else
            {
                var panel = _hphPanel;
                panel?.SetStatusResource(hph.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_sdhEdit is { } sdh)
        {
            if (sdh.CanOutput) CloseSoapDish();
            else
            {
                var panel = _sdhPanel;
                panel?.SetStatusResource(sdh.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_srkEdit is { } srk)
        {
            if (srk.CanOutput) CloseSpongeRack();
            else
            {
                var panel = _srkPanel;
                panel?.SetStatusResource(srk.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_tbrEdit is { } tbr)
        {
            if (tbr.CanOutput) CloseToothbrushRack();
            else
            {
                var panel = _tbrPanel;
                panel?.SetStatusResource(tbr.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_bgcEdit is { } bgc)
        {
            if (bgc.CanOutput) CloseBagClip();
            else
            {
                var panel = _bgcPanel;
                panel?.SetStatusResource(bgc.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_lhkEdit is { } lhk)
        {
            if (lhk.CanOutput) CloseLightHook();
            else
            {
                var panel = _lhkPanel;
                panel?.SetStatusResource(lhk.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_kplEdit is { } kpl)
        {
            if (kpl.CanOutput) CloseKnobPull();
            else
            {
                var panel = _kplPanel;
                panel?.SetStatusResource(kpl.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_tcapEdit is { } tcap)
        {
            if (tcap.CanOutput) CloseTubeCap();
            else
            {
                var panel = _tcapPanel;
                panel?.SetStatusResource(tcap.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_shwEdit is { } shw)
        {
            if (shw.CanOutput) CloseShimWedge();
            else
            {
                var panel = _shwPanel;
                panel?.SetStatusResource(shw.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        // Plant branch — three independent sessions: the plant label, the planter body and the plant clip each close on their own.
        if (_pltEdit is { } plt)
        {
            if (plt.CanOutput) ClosePlantLabel();
            else
            {
                var panel = _pltPanel;
                panel?.SetStatusResource(plt.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_plnEdit is { } pln)
        {
            if (pln.CanOutput) ClosePlanter();
            else
            {
                var panel = _plnPanel;
                panel?.SetStatusResource(pln.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_pclEdit is { } pcl)
        {
            if (pcl.CanOutput) ClosePlantClip();
            else
            {
                var panel = _pclPanel;
                panel?.SetStatusResource(pcl.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_ffgEdit is { } ffg)
        {
            if (ffg.CanOutput) CloseFlowerFrog();
            else
            {
                var panel = _ffgPanel;
                panel?.SetStatusResource(ffg.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_pfrEdit is { } pfr)
        {
            if (pfr.CanOutput) ClosePictureFrame();
            else
            {
                var panel = _pfrPanel;
                panel?.SetStatusResource(pfr.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_hpdEdit is { } hpd)
        {
            if (hpd.CanOutput) CloseHolidayPendant();
            else
            {
                var panel = _hpdPanel;
                panel?.SetStatusResource(hpd.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_pcoEdit is { } pco)
        {
            if (pco.CanOutput) ClosePatternCoaster();
            else
            {
                var panel = _pcoPanel;
                panel?.SetStatusResource(pco.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_hstEdit is { } hst)
        {
            // The lifecycle check comes before CanOutput, so a pending lifecycle routes through
            // the gate whether or not the session can output at that moment.
            if (HandStampLifecyclePending) { CloseHandStampAfterLifecycleGateAsync(hst); return; }
            if (hst.CanOutput) CloseHandStamp();
            else
            {
                var panel = _hstPanel;
                panel?.SetStatusResource(hst.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_emtEdit is { } emt)
        {
            if (EmbossToolLifecyclePending) { CloseEmbossToolAfterLifecycleGateAsync(emt); return; }
            // The emboss tool, napkin ring and bookmark close through KeepingShow variants that
            // receive the session object itself, where most other branches call a parameterless
            // close.
            if (emt.CanOutput) CloseEmbossToolKeepingShow(emt);
            else
            {
                var panel = _emtPanel;
                panel?.SetStatusResource(emt.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_nkrEdit is { } nkr)
        {
            // Close has no force path: while the lifecycle is pending, the host closes after the lifecycle gate rather than cancelling now.
            if (NapkinRingLifecyclePending) { CloseNapkinRingAfterLifecycleGateAsync(nkr); return; }
            if (nkr.CanOutput) CloseNapkinRingKeepingShow(nkr);
            else
            {
                var panel = _nkrPanel;
                panel?.SetStatusResource(nkr.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_bmkEdit is { } bmk)
        {
            // Close has no force path: while the lifecycle is pending, the host closes after the lifecycle gate rather than cancelling now.
            if (BookmarkLifecyclePending) { CloseBookmarkAfterLifecycleGateAsync(bmk); return; }
            if (bmk.CanOutput) CloseBookmarkKeepingShow(bmk);
            else
            {
                var panel = _bmkPanel;
                panel?.SetStatusResource(bmk.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_brhEdit is { } brh)
        {
            // Close has no force path. A running lock on an applied session is reported through its lock dialog instead of the blocked status.
            if (brh.CanOutput) CloseBearingHousing();
            else
            {
                // The lock query runs only for an applied session with a panel; a preview session
                // or a missing panel yields null and falls through to the blocked status. The
                // bearing housing passes its resolved Members along with the instance id.
                var lockBlock = brh.IsApplied && _brhPanel is not null
                    ? _session.GetBearingHousingLockBlock(brh.InstanceId,
                        BearingHousingParameterResolver.Members(BearingHousingValues()))
                    : null;
                if (lockBlock is not null)
                    _ = ShowBearingHousingLockBlockAsync(
                        lockBlock, BearingHousingLockTrigger.Finish);
                else
                {
                    var panel = _brhPanel;
                    panel?.SetStatusResource(brh.IsApplied
                        ? "Template.Host.CloseBlocked.Applied"
                        : "Template.Host.CloseBlocked.Preview");
                    panel?.ShowDiscardDraft = true;
                }
            }
            return;
        }
        if (_bshEdit is { } bsh)
        {
            // Close has no force path. A running lock on an applied session is reported through its lock dialog instead of the blocked status.
            if (bsh.CanOutput) CloseBushing();
            else
            {
                // Unlike the bearing housing and the split collar, the bushing lock query takes
                // only the instance id.
                var lockBlock = bsh.IsApplied && _bshPanel is not null
                    ? _session.GetBushingLockBlock(bsh.InstanceId)
                    : null;
                if (lockBlock is not null)
                    _ = ShowBushingLockBlockAsync(lockBlock, BushingLockTrigger.Finish);
                else
                {
                    var panel = _bshPanel;
                    panel?.SetStatusResource(bsh.IsApplied
                        ? "Template.Host.CloseBlocked.Applied"
                        : "Template.Host.CloseBlocked.Preview");
                    panel?.ShowDiscardDraft = true;
                }
            }
            return;
        }
        if (_sclEdit is { } scl)
        {
            // Close has no force path. A running lock on an applied session is reported through its lock dialog instead of the blocked status.
            if (scl.CanOutput) CloseSplitCollar();
            else
            {
                // The split collar passes PrintMembers of its values, where the bearing housing
                // passes Members.
                var lockBlock = scl.IsApplied && _sclPanel is not null
                    ? _session.GetSplitCollarLockBlock(scl.InstanceId,
                        SplitCollarParameterResolver.PrintMembers(SplitCollarValues()))
                    : null;
                if (lockBlock is not null)
                    _ = ShowSplitCollarLockBlockAsync(
                        lockBlock, SplitCollarLockTrigger.Finish);
                else
                {
                    var panel = _sclPanel;
                    panel?.SetStatusResource(scl.IsApplied
                        ? "Template.Host.CloseBlocked.Applied"
                        : "Template.Host.CloseBlocked.Preview");
                    panel?.ShowDiscardDraft = true;
                }
            }
            return;
        }

        if (_stcEdit is { } stc)
        {
            // Close has no force path: while the lifecycle is pending, the host closes after the lifecycle gate rather than cancelling now.
            if (StencilLifecyclePending) { CloseStencilAfterLifecycleGateAsync(stc); return; }
            if (stc.CanOutput) CloseStencil();
            else
            {
                var panel = _stcPanel;
                panel?.SetStatusResource(stc.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }
        if (_ccsEdit is { } ccs)
        {
            if (CookieCutterLifecyclePending) { CloseCookieCutterAfterLifecycleGateAsync(ccs); return; }
            if (ccs.CanOutput) CloseCookieCutter();
            else
            {
                var panel = _ccsPanel;
                panel?.SetStatusResource(ccs.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_plqEdit is { } plq)
        {
            // Any one of the three photo-plaque states (importing, adopt pending or cropping)
            // defers the close to the import gate, and this is checked before CanOutput.
            if (IsPhotoPlaqueImporting || IsPhotoPlaqueAdoptPending || IsPhotoPlaqueCropping)
            {
                ClosePhotoPlaqueAfterImportGateAsync(plq);
                return;
            }

            if (plq.CanOutput) ClosePhotoPlaque();
            else
            {
                var panel = _plqPanel;
                panel?.SetStatusResource(plq.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        if (_doorEdit is { } door)
        {
            if (door.CanOutput && HasPendingPatternDraft)
            {
                _ = AskClosePatternDraftAsync(door, CloseDoorSign);
                return;
            }

            if (door.CanOutput) CloseDoorSign();
            else
            {
                // Like the desk plate, the door sign reports through TemplateSettings rather than
                // a dedicated panel.
                var panel = TemplateSettings;
                panel?.SetStatusResource(door.IsApplied ? "Template.Host.CloseBlocked.Applied" : "Template.Host.CloseBlocked.Preview");
                panel?.ShowDiscardDraft = true;
            }
            return;
        }

        // Reached only when every session field checked above is null.
        RequestCloseNameplate();
    }

    /// <summary>
    /// The edit parameter is typed as object because it stands for any of the four pattern-draft
    /// sessions. It is only ever compared by reference.
    /// </summary>
    private async Task AskClosePatternDraftAsync(object edit, Action close)
    {
        var discard = await AskDiscardPatternDraftAsync("Template.PatternDraft.CloseBody", "Template.PatternDraft.CloseDiscard");
        // While the dialog was open the session may have been closed or replaced. If edit is no
        // longer any of the four current session fields, the answer is dropped, so close cannot
        // act on a different session.
        if (!ReferenceEquals(_deskEdit, edit) && !ReferenceEquals(_labelEdit, edit)
            && !ReferenceEquals(_lidEdit, edit) && !ReferenceEquals(_doorEdit, edit))
            return;

        // A discard answer in the first dialog closes at once; a continue answer leads to the
        // second question below.
        if (discard)
        {
            close();
            return;
        }

        // Continuing only abandons this close intention. Keeping the called result here would leave the draft blocked.
        var continued = await AskDiscardPatternDraftAsync("Template.PatternDraft.ContinueBody", "Template.PatternDraft.ContinueDiscard");
        // The same reference check is repeated because the second dialog is another await during
        // which the session can change.
        if (!ReferenceEquals(_deskEdit, edit) && !ReferenceEquals(_labelEdit, edit)
            && !ReferenceEquals(_lidEdit, edit) && !ReferenceEquals(_doorEdit, edit))
            return;
        // Only a discard answer in the second dialog closes; continue leaves the session open with
        // its draft.
        if (continued)
            close();
    }

    private async Task<bool> AskDiscardPatternDraftAsync(string bodyKey, string discardKey)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        // Returns true only when the dialog answer equals "discard"; "continue" or any other
        // answer yields false. Texts are looked up on each call, and the discard button carries
        // the danger style.
        return await DeskPlateDialog.AskAsync(texts["Template.PatternDraft.Title"], texts[bodyKey],
            "continue", texts["Template.PatternDraft.Continue"],
            [("discard", texts[discardKey], "danger")]) == "discard";
    }

    private void CloseNameplate()
    {
        // TemplateInstanceId and the latest committed record remain in the document. The session leaves no editable working body in its
        // internal record and no public preview, so every command that needed an edit target becomes disabled.
        if (_nameplateEdit is { } finished)
        {
            // Remove every unattached automatic-naming intermediate of this session before the edit object disappears: once `_nameplateEdit` is
            // dropped below, no later cancel or close path can reach the record again.
            _session.ForgetAutomaticTemplateName(finished.InstanceId);
        }
        // Incrementing the counter makes any value captured before this close differ from the
        // current one, so a comparison against an earlier captured value fails.
        _nameplateFinishRequest++;
        // Clear all resettable pattern editor state so an aborted, finished, or replaced session can neither inherit a pending draft nor
        // leak its resource caches across sessions.
        ResetPatternEditorState(_doorImportEditor);
        // A new ordinal-keyed map replaces the pattern source table instead of clearing it, so
        // anything still holding the old instance keeps its contents.
        _nameplatePatternSources = new Dictionary<string, string>(StringComparer.Ordinal);
        // The pending delay is cancelled before it is disposed. The null-conditional calls make
        // both steps no-ops when no delay exists, and nulling it keeps a later close from reaching
        // a disposed object.
        _nameplateDelay?.Cancel();
        _nameplateDelay?.Dispose();
        _nameplateDelay = null;
        // The edit is disposed only after ForgetAutomaticTemplateName above has used its
        // InstanceId.
        _nameplateEdit?.Dispose();
        _nameplateEdit = null;

        if (_nameplatePanel is { } panel)
        {
            // Handlers are detached before the panel is disposed, so its events no longer call
            // into this view model. The font handler sits on the fontIdentity field rather than on
            // the panel itself.
            panel.FieldChanged -= NameplateFieldChanged;
            panel.DraftChanged -= NameplateDraftChanged;
            panel.EditEnded -= NameplateEditEnded;
            panel.GraphicSelected -= NameplateGraphicSelected;
            panel.Fields["fontIdentity"].FontSelected -= NameplateFontSelected;
            panel.Dispose();
        }

        // TemplateSettings is cleared only while it still points at the nameplate panel, so
        // another template's panel shown there stays in place.
        if (ReferenceEquals(TemplateSettings, _nameplatePanel)) TemplateSettings = null;
        _nameplatePanel = null;
        _nameplateCandidate = null;
        _nameplateTicket = null;
        // Output eligibility and the template proposal are dropped from the session. The output
        // properties are then re-raised so bound controls read them again without the nameplate.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
    }

    private void UpdateNameplateEligibility()
    {
        // Once the edit can no longer output, every outbound output in flight is cancelled. Nothing here restores CanOutput.
        if (_nameplateEdit is { CanOutput: false })
        {
            // Cancelling and replacing the epoch source means outputs holding the old token see
            // cancellation, while later outputs start with a fresh, uncancelled one. This repeats
            // on every call while CanOutput stays false.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new();
        }
        // With the output preview open, the selection counts as stale unless it is non-empty and
        // EnsureSelectedTemplateDraftAllowed returns without an InvalidOperationException. For
        // example, a null or empty _cadOutputItemIds leaves stale true.
        if (_nameplateEdit is { CanOutput: false } && IsCadOutputPreviewOpen)
        {
            var stale = true;
            if (_cadOutputItemIds is not [] and { } selected)
                try
                {
                    EnsureSelectedTemplateDraftAllowed(selected.ToHashSet());
                    stale = false;
                }
                catch (InvalidOperationException)
                {
                }
            if (stale)
            {
                // A stale preview is marked and its confirm action is disabled; nothing in this
                // method re-enables it.
                MarkCadOutputStale();
                CanConfirmCadOutputPreview = false;
            }
        }

        if (_nameplatePanel is { } panel && _nameplateEdit is not null)
        {
            // Panel flags follow the edit: apply needs a usable current result, duplicate needs
            // output, and finish is allowed when apply is, or when the panel reports it can finish
            // after a build.
            panel.CanApply = _nameplateEdit?.CanUseCurrentResult ?? false;
            panel.CanDuplicate = _nameplateEdit?.CanOutput ?? false;
            panel.CanFinish = panel.CanApply | (_nameplateEdit is { } current && panel.CanFinishAfterBuild(current));
            // The finish label switches on whether the panel is already applied.
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            var field = panel.Fields["pattern"];
            // A missing selection is treated as "none", which never offers a resource update.
            var selection = field.Parameter.SelectedOption ?? "none";
            // An update action appears only when the selected pattern is available in the library,
            // the loaded vector has that same asset id, and the library hash differs from the
            // loaded one. For example, vector x loaded with hash H1 while the library now holds H2
            // for x gives the action; equal hashes or another asset id give a null command.
            var sourceChanged = selection is not "none" && NameplatePatternLibrary.IsAvailable(selection)
                && _nameplatePattern is { } vector
                && vector.AssetId == selection
                && NameplatePatternLibrary.Load(selection).ContentSha256 != vector.ContentSha256;
            var textValues = ControlLanguageSubscription.ResolveTexts();
            field.ResourceActionLabel = textValues["Nameplate.Ui.UpdateResource"];
            field.ResourceActionCommand = sourceChanged
                ? new RelayCommand(() =>
                {
                    // Running the command reloads the pattern from the library and reports it as a
                    // patternResource change through the same handler that panel field edits use.
                    _nameplatePattern = NameplatePatternLibrary.Load(selection);
                    NameplateFieldChanged(this, "patternResource");
                })
                : null;
        }

        // These notifications and the viewport refresh run even when there is no panel or edit, so
        // bindings also settle after a close.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(CanEditTemplateInstance));
        RefreshViewportDimensions();
    }

    private void SynchronizeNameplateSession()
    {
        // CanEditTemplateInstance is re-raised before the early exits, so it updates on every
        // call.
        OnPropertyChanged(nameof(CanEditTemplateInstance));
        // Nothing is synchronised while a commit is running, or when there is no edit or no
        // TemplateSettings panel to reload into.
        if (_nameplateCommitting || _nameplateEdit is not { } edit || TemplateSettings is not { } panel)
            return;

        var document = _session.Document;
        // A document from a different project ends the session outright, before any of the cheaper
        // reference comparisons.
        if (document.ProjectId != edit.ProjectId)
        {
            CloseNameplate();
            return;
        }
        // A document republished without a change to its objects or procedural state needs no reload; both are compared by reference
        // before any lookup of the template instance.
        if (ReferenceEquals(document, _nameplateObservedDocument)) return;
        var previous = _nameplateObservedDocument;
        // The new document is recorded before the Objects and Procedural comparison, so the next
        // call compares against it even when this call returns early.
        _nameplateObservedDocument = document;
        if (previous is not null
            && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural))
            return;
        // The instance is found by InstanceId among the procedural program nodes; a document
        // without procedural state or without that node closes the session.
        var instance = document.Procedural?.Program.Nodes
            .FirstOrDefault(n => n.Template?.InstanceId == edit.InstanceId)?.Template;
        if (instance is null)
        {
            CloseNameplate();
            return;
        }
        // There is no reload when the committed record is the same object as the document's
        // instance, or has the same input fingerprint and the same pattern sources. Any other
        // difference reloads the panel from the document instance.
        var committed = edit.Committed;
        if (committed is not null
            && (ReferenceEquals(committed, instance)
                || (committed.InputFingerprint == instance.InputFingerprint
                    && SamePatternSources(committed.PatternSources, instance.PatternSources))))
            return;
        ReloadNameplateFrom(edit, panel, instance);
    }
}
