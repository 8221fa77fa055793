/*
 * Handles the bearing-housing side of the CAD editor view model. It intercepts deletion of housing
 * members so the whole suite is confirmed and deleted together, builds object-tree labels and tag
 * keys for suites and their members, and drives the lock and unlock dialogs. Lock state comes from
 * _session.GetBearingHousingLockBlock, queried with the members resolved from the current form
 * values. The last block shown is cached in _brhLockBlock for the panel footer. Every dialog
 * callback captures the edit session that was current when the dialog opened and compares it with
 * _brhEdit before acting, so a callback from a replaced session does nothing or only closes the
 * dialogs. After a lock change, the status bar, the panel status and the footer's unlock action
 * are refreshed together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Checked and cleared only when an unlock runs. A non-null value, together with an Invalid
    /// edit and no remaining lock block, lets that unlock lift the failure.
    /// </summary>
    private string? _brhBlocked;
    /// <summary>
    /// Title, lazily built body and action labels of a failure. It is cleared together with
    /// _brhBlocked when unlocking removes the last lock of an invalid edit.
    /// </summary>
    private (string Title, Func<string> Body, IReadOnlyList<string> Actions)? _brhFailure;
    /// <summary>
    /// Created on first read of BearingHousingLockDialog. CloseBearingHousingLockDialogs uses a
    /// null-conditional call, so closing never creates it.
    /// </summary>
    private BearingHousingLockDialogViewModel? _brhLockDialog;
    // Session an open lock dialog belongs to, so a dialog orphaned by closing the session
    // closes its modals instead of running against the next session's state.
    private TemplateEditSession<CadPartSetTemplateInstance>? _brhLockDialogEdit;

    /// <summary>
    /// Returns false only when no selected item belongs to a bearing-housing suite. Otherwise it
    /// returns true, even if the user declines every suite. For example, three ids where two are
    /// members of one suite and one is unrelated yield a single suite after DistinctBy, so only one
    /// confirmation is shown.
    /// </summary>
    private async Task<bool> InterceptBearingHousingMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "engineering-parts.bearing-housing")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        // No housing members were selected, so the caller's ordinary delete path applies.
        if (suites.Length == 0)
        {
            return false;
        }

        // The same editor suite can own two selected members.  Acquire this command's
        // ownership fact once and let it flow through the complete deletion transaction.
        foreach (var suite in suites)
        {
            // A suite that is not ready ends the whole command at once. Later suites are not
            // asked, and the tree and preview refresh at the end is skipped.
            if (!await EnsureBearingHousingReadyAsync(suite.InstanceId,
                BrhT("Design.BearingHousing.Card.Action.Delete")))
            {
                return true;
            }
            var choice = await DeskPlateDialog.AskAsync(
                BrhT("Design.BearingHousing.Card.DeleteTitle"),
                BrhF(
                    "Design.BearingHousing.Card.DeleteBody",
                    suite.SuiteName),
                "suite",
                BrhT("Design.BearingHousing.Card.Delete"),
                Array.Empty<(string, string, string)>(),
                BearingHousingDeleteDetails(suite),
                null,
                true,
                null);
            // Any answer other than "suite" skips just this suite; the loop goes on to the next
            // one.
            if (!string.Equals(choice, "suite", StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                // Closes the editor first when it is editing this suite, so the open form is not
                // left bound to a deleted instance.
                if (_brhEdit?.InstanceId == suite.InstanceId)
                {
                    CloseBearingHousing();
                }

                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Raw(
                        BrhT("Design.BearingHousing.Card.Deleted")));
            }
            catch (Exception error)
                when (error is InvalidOperationException or InvalidDataException)
            {
                // Only these two exception types are reported here, and the loop then continues
                // with the next suite. Any other exception propagates out of the command.
                SetCadDisplayStatus(
                    DesktopDisplayMessage.Resource(
                        "Cad.Status.OperationFailed",
                        DesktopErrorPresentation.CreateMessage(error)));
            }
        }

        // Runs once after all suites, whether or not anything was deleted.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>
    /// Label built from the suite name, its structure's display name, the result version and the
    /// number of output members.
    /// </summary>
    internal static string BearingHousingTreeSuiteText(CadPartSetTemplateInstance instance) =>
        BrhF(
            "Design.BearingHousing.Tree.Suite",
            instance.SuiteName,
            BearingHousingStructureName(BearingHousingParameterResolver.StructureKey(instance.Parameters)),
            instance.ResultVersion,
            instance.Outputs.Count);

    /// <summary>
    /// Returns null for an item that is not one of the suite's outputs. A suite with at most one
    /// output shows the item's title and the suite version. Otherwise the label shows the member's
    /// role name and its revision, which defaults to 1 when none is recorded.
    /// </summary>
    internal static string? BearingHousingTreeMemberText(
        CadPartSetTemplateInstance instance, Guid itemId, string itemTitle)
    {
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == itemId);
        if (output is null)
        {
            return null;
        }
        if (instance.Outputs.Count <= 1)
        {
            return BrhF("Design.BearingHousing.Tree.MemberSingle", itemTitle, instance.ResultVersion);
        }
        return BrhF(
            "Design.BearingHousing.Tree.Member",
            BearingHousingRoleName(output.Role, BearingHousingParameterResolver.Structure(instance.Parameters)),
            output.Revision ?? 1);
    }

    // The member row's tag key, shared names only. A finished housing whose members no longer
    // carry its own signed identity reads as a signature mismatch, and a member set that
    // disagrees with the suite as incomplete.
    internal static string? BearingHousingTreeTagKey(
        CadDocument document, CadPartSetTemplateInstance? instance, Guid itemId)
    {
        // An item outside any suite gets a tag only if its historic geometry is invalid.
        if (instance is null)
        {
            return BearingHousingHistoricGeometryInvalid(document, itemId)
                ? "Design.BearingHousing.Tree.Tag.HistoricInvalid" : null;
        }
        if (instance.TemplateId != "engineering-parts.bearing-housing")
        {
            return null;
        }
        // Completeness is checked before identity, so a member set that is both incomplete and
        // mismatched reads as incomplete.
        if (CadDesignSession.BearingHousingMemberProblem(document, instance) is not null)
        {
            return "Design.BearingHousing.Tree.Tag.MembersIncomplete";
        }
        var identity = BearingHousingIdentityOf(instance);
        if (identity.Ready)
        {
            return null;
        }
        if (identity.MismatchRole is not null)
        {
            return "Design.BearingHousing.Tree.Tag.SigMismatch";
        }
        // Any state other than "pending" or "invalid", including null, falls to the Unknown tag.
        return identity.State switch
        {
            "pending" => "Design.BearingHousing.Tree.Tag.Pending",
            "invalid" => "Design.BearingHousing.Tree.Tag.Invalid",
            _ => "Design.BearingHousing.Tree.Tag.Unknown",
        };
    }

    public BearingHousingLockDialogViewModel BearingHousingLockDialog =>
        _brhLockDialog ??= new BearingHousingLockDialogViewModel();

    private string BearingHousingLockedName(BearingHousingLockedMember member) =>
        BrhF("Design.BearingHousing.LockBlock.TitleMember", BearingHousingLockMemberRole(member), member.Number);

    private static string BearingHousingLockMemberRole(BearingHousingLockedMember member) =>
        BearingHousingArgumentText(member.RoleName);

    /// <summary>
    /// A read-only project, or a block with no locked members, uses the block's own title text.
    /// Otherwise every locked member's role and number are listed, joined by the localized list
    /// separator.
    /// </summary>
    internal string BearingHousingLockBlockTitle(BearingHousingLockBlock block) =>
        block.ProjectReadOnly || block.Members.Count == 0
            ? BearingHousingArgumentText(block.Title)
            : BrhF(
                "Design.BearingHousing.LockBlock.Title",
                string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"), block.Members.Select(BearingHousingLockedName)));

    /// <summary>
    /// Does nothing without an open edit, because both dialog callbacks need a session to capture.
    /// </summary>
    private void OpenBearingHousingLockBlockDialog(BearingHousingLockBlock block)
    {
        if (_brhEdit is not { } captured)
        {
            return;
        }

        _brhLockDialogEdit = captured;
        // The automation id suffix is the line's index, so the second block line gets ".Body.1".
        var lines = block.Lines
            .Select((line, index) => new BearingHousingDialogLine(
                BearingHousingArgumentText(line),
                false,
                "Design.BearingHousing.LockBlock.Body." + index.ToString(CultureInfo.InvariantCulture)))
            .ToList();
        if (!block.Unlockable)
        {
            lines.Add(new BearingHousingDialogLine(
                BrhT("Design.BearingHousing.Unlock.NotUnlockable"), true,
                "Design.BearingHousing.LockBlock.Body.NotUnlockable"));
        }
        // The unlock button is enabled only when block.Unlockable is true. Both callbacks carry
        // the captured edit so they can detect a replaced session.
        BearingHousingLockDialog.ShowBlock(
            BearingHousingLockBlockTitle(block),
            lines,
            BrhT("Design.BearingHousing.LockBlock.Close"),
            BrhT("Design.BearingHousing.LockBlock.Unlock"),
            block.Unlockable,
            () => RequestBearingHousingUnlockFromBlock(captured),
            () => BearingHousingLockDialogClosed(captured, "Design.BearingHousing.LockBlock.Closed"));
    }

    /// <summary>
    /// Called from the block dialog's unlock button. It re-queries the lock block from the current
    /// form values rather than reusing the block the dialog was opened with.
    /// </summary>
    private void RequestBearingHousingUnlockFromBlock(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit != _brhEdit || _brhPanel is not { } panel)
        {
            return;
        }

        var block = _session.GetBearingHousingLockBlock(
            edit.InstanceId, BearingHousingParameterResolver.Members(BearingHousingValues()));
        if (block is null || block.Members.Count == 0)
        {
            // Clearing the cache lets the footer refresh re-query and drop its unlock action.
            _brhLockBlock = null;
            const string message = "Design.BearingHousing.Unlock.None";
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(BrhT(message)));
            panel.SetLocalizedStatus(() => BrhT(message));
            RefreshBearingHousingFooter(panel);
            return;
        }

        OpenBearingHousingUnlockDialog(block);
    }

    /// <summary>
    /// Lists every locked member, but offers an unlock button only for members whose item itself is
    /// locked.
    /// </summary>
    private void OpenBearingHousingUnlockDialog(BearingHousingLockBlock block)
    {
        if (_brhEdit is not { } captured)
        {
            return;
        }

        _brhLockDialogEdit = captured;
        var lines = new List<BearingHousingDialogLine>
        {
            new(BrhT("Design.BearingHousing.Unlock.Body"), false, "Design.BearingHousing.Unlock.Body.Intro")
        };
        var actions = new List<DeskPlateAction>();
        foreach (var member in block.Members)
        {
            var role = BearingHousingLockMemberRole(member);
            // A member whose content is locked gets its own wording; the automation id is keyed by
            // role.
            lines.Add(new BearingHousingDialogLine(
                BrhF(
                    member.ContentLocked ? "Design.BearingHousing.Unlock.MemberContent"
                    : "Design.BearingHousing.Unlock.MemberLine", role, member.Number),
                true, "Design.BearingHousing.Unlock.Line." + member.Role));
            // Members that are not item-locked are only listed and get no action.
            if (!member.ItemLocked)
            {
                continue;
            }

            // Each command captures its own member's id.
            var itemId = member.ItemId;
            actions.Add(new DeskPlateAction(
                BrhF(
                    "Design.BearingHousing.Unlock.Member", role, member.Number),
                block.ProjectReadOnly
                    ? null
                    : new RelayCommand(() => UnlockBearingHousingFromDialog(captured, itemId)),
                "Design.BearingHousing.Unlock.Member." + member.Role,
                "soft", BrhT("Design.BearingHousing.Unlock.NotUnlockable")));
        }
        BearingHousingLockDialog.ShowUnlock(
            BrhT("Design.BearingHousing.Unlock.Title"), lines, actions,
            BrhT("Design.BearingHousing.Unlock.Cancel"),
            () => BearingHousingLockDialogClosed(captured, "Design.BearingHousing.Unlock.Cancelled"));
    }

    // A dialog that outlived its session would apply the flip to whatever session is
    // retained now, so it only closes the dialogs.
    private void UnlockBearingHousingFromDialog(TemplateEditSession<CadPartSetTemplateInstance> edit, Guid itemId)
    {
        if (edit != _brhEdit)
        {
            BearingHousingLockDialog.CloseAll();
            return;
        }

        UnlockBearingHousingMemberFromHost(itemId);
    }

    /// <summary>
    /// Runs when either dialog closes. It reports which members are still locked, using the
    /// localized key passed in.
    /// </summary>
    private void BearingHousingLockDialogClosed(TemplateEditSession<CadPartSetTemplateInstance> edit, string key)
    {
        if (edit != _brhEdit || _brhPanel is not { } panel)
        {
            return;
        }

        var block = _session.GetBearingHousingLockBlock(
            edit.InstanceId, BearingHousingParameterResolver.Members(BearingHousingValues()));
        // Fills the cache only when it is empty. An existing cached block is kept, and an empty
        // result does not clear it.
        if (block is { Members.Count: > 0 } && _brhLockBlock is null)
        {
            _brhLockBlock = block;
        }

        // Shows "—" when no locked members remain.
        var unlocked = block is { Members.Count: > 0 }
            ? string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"),
                block.Members.Select(BearingHousingLockedName))
            : "—";
        var message = BrhF(key, unlocked);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(message));
        panel.SetLocalizedStatus(() => message);
        RefreshBearingHousingFooter(panel);
    }

    private void CloseBearingHousingLockDialogs()
    {
        // The owner is cleared before closing, so no session stays recorded for a dialog that is
        // gone.
        _brhLockDialogEdit = null;
        _brhLockDialog?.CloseAll();
    }

    /// <summary>
    /// Entry point for lock blocks raised elsewhere. All work is synchronous, and a completed task
    /// is returned.
    /// </summary>
    internal Task ShowBearingHousingLockBlockAsync(BearingHousingLockBlock block, BearingHousingLockTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Blocks for another instance, or arriving with no open edit, are ignored without changing
        // the cache.
        if (_brhEdit is not { } edit || block.InstanceId != edit.InstanceId)
        {
            return Task.CompletedTask;
        }

        _brhLockBlock = block;
        var members = string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"),
            block.Members.Select(m => BrhF("Design.BearingHousing.Lock.Member", BearingHousingLockMemberRole(m), m.Number)));
        // With no locked members, the block's own message is shown instead of a member list.
        var message = block.Members.Count == 0
            ? BearingHousingArgumentText(block.Message)
            : BrhF("Design.BearingHousing.Lock.Status", members);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(message));
        _brhPanel?.SetLocalizedStatus(() => message);
        // Finish opens the block dialog and Footer opens the unlock dialog; any other trigger only
        // updates the status.
        if (trigger == BearingHousingLockTrigger.Finish)
        {
            OpenBearingHousingLockBlockDialog(block);
        }
        else if (trigger == BearingHousingLockTrigger.Footer)
        {
            OpenBearingHousingUnlockDialog(block);
        }
        if (_brhPanel is not null)
        {
            RefreshBearingHousingFooter(_brhPanel);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns whether the session actually unlocked the member; false also covers no open edit and
    /// a refused call.
    /// </summary>
    internal bool UnlockBearingHousingMemberFromHost(Guid itemId)
    {
        if (_brhEdit is not { } edit)
        {
            return false;
        }

        // Dialogs are closed before the flip, because their lines and actions would be stale
        // afterwards.
        CloseBearingHousingLockDialogs();
        // Read before unlocking, since the member can drop out of the block afterwards and its
        // role name is still needed for the message.
        var originalBlock = _session.GetBearingHousingLockBlock(
            edit.InstanceId, BearingHousingParameterResolver.Members(BearingHousingValues()));
        var member = originalBlock?.Members.FirstOrDefault(m => m.ItemId == itemId);
        bool flipped;
        try
        {
            // The session refuses for a protected or otherwise stale suite, so a host call can
            // never detach a member of a locked housing that was not the one shown.
            flipped = _session.UnlockBearingHousingMember(edit.InstanceId, itemId);
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(BearingHousingArgumentText(error.Message)));
            // The refusal text is shown, and the cache, footer and panel are left unchanged.
            return false;
        }

        if (edit != _brhEdit)
        {
            return flipped; // The session was replaced while the user was deciding.
        }

        var block = _session.GetBearingHousingLockBlock(
            edit.InstanceId, BearingHousingParameterResolver.Members(BearingHousingValues()));
        // The cache is replaced with the fresh result, which becomes null once nothing is locked.
        _brhLockBlock = block;
        // Unlocking every member of a failed edit lifts the lock too: the failure is cleared and
        // the retained edit is invalidated so the form is not left stranded.
        if (block is null && _brhBlocked is not null && edit.State == TemplateEditState.Invalid)
        {
            _brhBlocked = null;
            _brhFailure = null;
            edit.Invalidate();
            if (_brhPanel is not null)
            {
                _brhPanel.IsBuilding = false;
            }
        }
        // Name fallback: the member's role from the earlier block, else the item's name, else the
        // first 8 of the 32 hex digits of the id in "N" format.
        var member2 = member is null
            ? _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? itemId.ToString("N")[..8]
            : BearingHousingLockMemberRole(member);
        // UnlockedAll is chosen when no lock block remains after the flip.
        var message = BrhF(
            block is null ? "Design.BearingHousing.Lock.UnlockedAll"
                : "Design.BearingHousing.Lock.UnlockedOne",
            member2, itemId.ToString("N")[..8]);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(message));
        if (_brhPanel is { } panel)
        {
            panel.SetLocalizedStatus(() => message);
            RefreshBearingHousingFooter(panel);
        }
        // Eligibility and the panel are refreshed last, after the lock and failure state above
        // have settled.
        UpdateBearingHousingEligibility();
        RefreshBearingHousingPanel();
        return flipped;
    }

    /// <summary>
    /// Keeps the footer's unlock action in step with the lock block. It shows the action only for
    /// the active panel of an applied edit.
    /// </summary>
    private void RefreshBearingHousingFooter(TemplateSettingsViewModel vm)
    {
        if (vm == _brhPanel)
        {
            // The base is recorded only for the active panel.
            BearingHousingRecordBase();
        }
        // Any other view model, or an edit that is not applied, loses its footer action entirely.
        if (vm != _brhPanel || _brhEdit is not { IsApplied: true } edit)
        {
            vm.FooterAction = null;
            return;
        }

        // The cached block wins over a fresh query, so a block shown earlier stays on the footer
        // until the cache is cleared or replaced.
        var block = _brhLockBlock ?? _session.GetBearingHousingLockBlock(
            edit.InstanceId, BearingHousingParameterResolver.Members(BearingHousingValues()));
        if (block is null || block.Members.Count == 0)
        {
            // Removes only its own unlock action; a different footer action is left in place.
            if (vm.FooterAction?.AutomationId == "Design.BearingHousing.Unlock.Open")
            {
                vm.FooterAction = null;
            }
            return;
        }

        var note = BrhF(
            "Design.BearingHousing.Unlock.FooterNote",
            string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"),
                block.Members.Select(m => BrhF("Design.BearingHousing.Lock.Member", BearingHousingLockMemberRole(m), m.Number))));
        // An identical action is kept as is rather than rebuilt with a new command.
        if (vm.FooterAction is { AutomationId: "Design.BearingHousing.Unlock.Open" } existing
            && existing.IsEnabled == block.Unlockable
            && existing.Note == note)
        {
            return;
        }

        vm.FooterAction = new DeskPlateAction(
            BrhT("Design.BearingHousing.Unlock.Open"),
            block.Unlockable ? new AsyncRelayCommand(OpenBearingHousingUnlockAsync) : null,
            "Design.BearingHousing.Unlock.Open", "soft",
            BrhT("Design.BearingHousing.Unlock.NotUnlockable")) { Note = note };
    }

    /// <summary>
    /// Bound to the footer action. It queries afresh, ignoring the cache, and routes a non-empty
    /// block through the Footer trigger.
    /// </summary>
    internal async Task OpenBearingHousingUnlockAsync()
    {
        if (_brhEdit is not { } edit || _brhPanel is not { } panel)
        {
            return;
        }

        if (_session.GetBearingHousingLockBlock(
            edit.InstanceId, BearingHousingParameterResolver.Members(BearingHousingValues())) is not { Members.Count: > 0 } block)
        {
            // Nothing is locked any more, so the cache is cleared and the footer refresh removes
            // the action.
            _brhLockBlock = null;
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(BrhT("Design.BearingHousing.Unlock.None")));
            RefreshBearingHousingFooter(panel);
            return;
        }
        await ShowBearingHousingLockBlockAsync(block, BearingHousingLockTrigger.Footer);
    }

    /// <summary>
    /// Used when the edit session ends. It closes any lock dialogs before forgetting the recorded
    /// session.
    /// </summary>
    private void EndBearingHousingLockSession()
    {
        CloseBearingHousingLockDialogs();
        ForgetBearingHousingRecordSession();
    }
}
