/*
 * Builds the bearing-housing panels in the CAD editor: the selected item's card, the
 * frozen-geometry banner, the output blocks, and the copy, detach and delete actions. Frozen items
 * whose stored meshes fail the generator's mesh gate get a reduced danger card, a banner and
 * blocked output entries. For live template instances, BearingHousingItemCard gathers lines,
 * notices, member chips and actions from session state. Card actions run through
 * RunBearingHousingActionAsync, which first asks EnsureBearingHousingReadyAsync to settle an open,
 * non-outputtable edit session for the same instance. The card, object tree, preview and viewport
 * dimensions are refreshed only after an action completes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.HostContracts;
using TorviNia.Importing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// An item counts as historic-invalid only when its frozen marker names the bearing-housing
    /// template, carries a known role and a valid fingerprint, and at least one of its meshes fails
    /// the gate.
    /// </summary>
    internal static bool BearingHousingHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        // A missing Items list, an unknown id or an item without a frozen template all give a null
        // marker, so the template-id test below fails and the result is false.
        var marker = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        if (marker?.TemplateId != "engineering-parts.bearing-housing" ||
            !BearingHousingTemplateDefinition.Roles.Contains(marker.Role) ||
            !BearingHousingParameterResolver.IsFingerprint(marker.GeometryFingerprint))
            return false;
        // Only objects owned by this item that carry mesh data are checked; objects without a mesh
        // are ignored.
        var meshes = document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!).ToArray();
        // With no meshes, Any returns false, so a frozen item with no mesh data is not reported as
        // invalid.
        return meshes.Any(mesh => !BearingHousingGenerator.MeshPassesGate(mesh));
    }

    private static string BearingHousingHistoricText() =>
        BrhT("Design.BearingHousing.Frozen.Banner");

    /// <summary>
    /// Returns null for items that are not historic-invalid, so callers can fall back to another
    /// card.
    /// </summary>
    private DeskPlateItemCardViewModel? BearingHousingFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        if (!BearingHousingHistoricGeometryInvalid(document, item.Id)) return null;
        // The check above guarantees FrozenTemplate is set and its fingerprint passed
        // IsFingerprint.
        var marker = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = BrhF("Design.BearingHousing.Card.Title", item.Name),
            Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    BrhF("Design.BearingHousing.Frozen.SourceValue",
                        BearingHousingRuleName(marker.GeneratorVersion),
                        marker.GeometryFingerprint[..8]),
                    "Design.BearingHousing.Frozen.Source"),
                new DeskPlateLine(BrhT("Design.BearingHousing.Frozen.State"),
                    BrhT("Design.BearingHousing.Tree.Tag.HistoricInvalid"),
                    "Design.BearingHousing.Frozen.StateValue"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8], "Design.BearingHousing.Frozen.ItemId")
            },
            Notices = new[] { new DeskPlateNotice(Controls.PpNoticeKind.Danger,
                BearingHousingHistoricText(), "Design.BearingHousing.Frozen.Notice") }
        };
    }

    /// <summary>
    /// The list pattern matches only when exactly one design item is selected; with zero or several
    /// selected, no banner is shown.
    /// </summary>
    private string? BearingHousingFrozenBanner()
        => _selectedDesignItemIds is [{ } itemId] &&
           BearingHousingHistoricGeometryInvalid(_session.Document, itemId)
            ? BearingHousingHistoricText()
            : null;

    /// <summary>
    /// Yields one output block per selected item whose frozen geometry is invalid, reusing the
    /// banner text as the cause.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock>? BearingHousingFrozenOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = BearingHousingHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        // A null Items list is treated as empty; items that are not selected or not invalid are
        // skipped.
        blocks.AddRange((document.Items ?? Array.Empty<CadDesignItem>()).Where(i => selected.Contains(i.Id) &&
                BearingHousingHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "BearingHousing",
                null, cause, cause, false)));
        // Returns an empty list, not null, when nothing selected is invalid.
        return blocks;
    }

    /// <summary>
    /// Builds the card for one member item of a bearing-housing instance: identity lines, summary
    /// and observation lines, notices in priority order, output actions and suite-wide actions.
    /// </summary>
    private DeskPlateItemCardViewModel BearingHousingItemCard(
        CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        var blockedReason = _session.GetPartSetBlockReason(instance.InstanceId);
        // The block text is built only when the session reports a block reason for this instance.
        var blocked = blockedReason is null ? null : PartSetBlockText(BearingHousingArgumentText(blockedReason), "B-LOCKED-MEMBER");
        // Single requires exactly one output whose ItemId matches this item and throws otherwise.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = BearingHousingIdentityOf(instance);
        var structure = BearingHousingParameterResolver.Structure(instance.Parameters);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                BrhF("Design.BearingHousing.Card.SourceValue", BearingHousingDetail(instance)),
                "Design.BearingHousing.Card.Source") { WrapLabel = true },
            new(CadTexts["DeskPlate.Card.Role"],
                BrhF("Design.BearingHousing.Card.RoleValue",
                    item.Id.ToString("N")[..8], BearingHousingRoleName(output.Role, structure),
                    output.Revision ?? 1),
                "Design.BearingHousing.Card.Role") { WrapLabel = true }
        };
        // When no saved model exists yet, WarmBearingHousing is called before the summary lines
        // are built.
        if (BearingHousingSavedModel(instance) is null) WarmBearingHousing(instance);
        // The saved model is read again here, so one produced by the warm call is used; only the J
        // status line is replaced with the saved J03 value, and if there is still no saved model
        // the line stays as generated.
        lines.AddRange(BearingHousingSummaryLines(instance, true).Select(line =>
            line.AutomationId != "Design.BearingHousing.Status.J" ||
            BearingHousingSavedModel(instance) is not { } saved
                ? line
                : line with
                {
                    Value = BearingHousingArgumentText(
                        BearingHousingStatusBuilder.PropertyJ03(saved.J03))
                }));
        lines.AddRange(BearingHousingItemObservationLines(instance));
        // The last-output line is added only when BearingHousingLastOutput returns a value.
        var lastOutput = BearingHousingLastOutput(instance, item.Id);
        if (lastOutput is not null)
            lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Card.LastOutput"), lastOutput,
                "Design.BearingHousing.Card.LastOutput") { WrapLabel = true });
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8],
            "Design.BearingHousing.Card.ItemId"));
        var lockBlock = _session.GetBearingHousingLockBlock(instance.InstanceId);
        // The card is read-only when the lock block marks the project read-only, or when the block
        // text contains a fixed marker, compared ordinally.
        var readOnly = lockBlock?.ProjectReadOnly == true ||
                       (blocked is not null && blocked.Contains("只读", StringComparison.Ordinal));
        // Editing is also blocked while template settings are open, but the read-only reason is
        // passed only in the read-only case; otherwise the buttons fall back to the
        // finish-session-first text.
        var editBlocked = readOnly || IsTemplateSettingsOpen;
        var editBlockedReason = readOnly ? blocked : null;
        var notices = new List<DeskPlateNotice>();
        // A lock that is not project-wide and names members produces a warning that lists each
        // locked member's role and number; only when there is no such lock is the plain block text
        // shown.
        if (lockBlock is { ProjectReadOnly: false, Members.Count: > 0 } mergeLock)
            notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Warning,
                BrhF("Design.BearingHousing.Card.LockedMembers",
                    string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"),
                        mergeLock.Members.Select(m => BrhF("Design.BearingHousing.Card.LockedMember",
                            m.RoleName, m.Number)))),
                "Design.BearingHousing.Card.Locked"));
        else if (blocked is not null)
            notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Warning, blocked,
                "Design.BearingHousing.Card.Blocked"));
        var currentProblem = BearingHousingCurrentProblemText(instance);
        // The problem notice is a danger when the identity state is "invalid" or the identity is
        // ready, and a warning otherwise.
        if (currentProblem is not null)
            notices.Add(new DeskPlateNotice(
                identity.State == "invalid" || identity.Ready
                    ? Controls.PpNoticeKind.Danger : Controls.PpNoticeKind.Warning,
                currentProblem, "Design.BearingHousing.Card.Identity"));
        // The unverified notice and the layer notice are added to every card.
        notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Info,
            BrhT("Design.BearingHousing.Card.RealUnverified"),
            "Design.BearingHousing.Card.RealUnverified"));
        // More than one output selects the suite text; a single output selects the single-layer
        // text.
        notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Info, BrhT(instance.Outputs.Count > 1
            ? "Design.BearingHousing.Card.LayerSuite" : "Design.BearingHousing.Card.LayerSingle"),
            "Design.BearingHousing.Card.Layer"));
        // A null command disables the action, and the last argument is the text shown for the
        // disabled case.
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                editBlocked ? null : new AsyncRelayCommand(() =>
                    EditBearingHousingAsync(instance)),
                "Design.BearingHousing.Card.EditTemplate", "soft",
                editBlockedReason ?? CadTexts["Template.Card.FinishSessionFirst"])
        };
        // A suite with several outputs gets an output-all action plus one action per member; a
        // single output gets only one output action.
        if (instance.Outputs.Count > 1)
        {
            primary.Add(new(BrhT("Design.BearingHousing.Card.OutputSuite"),
                CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                    OpenDeskPlateOutputAsync([.. instance.Outputs.Select(o => o.ItemId)])) : null,
                "Output.Pick.All", "soft", ""));
            foreach (var member in instance.Outputs)
                primary.Add(new(BrhF("Design.BearingHousing.Card.OutputMember",
                        BearingHousingRoleName(member.Role, structure)),
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        OpenDeskPlateOutputAsync(new[] { member.ItemId })) : null,
                    "Design.BearingHousing.Card.OutputMember." + member.Role, "soft", ""));
        }
        else
        {
            primary.Add(new(BrhT("Design.BearingHousing.Card.Output"),
                CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                    OpenDeskPlateOutputAsync([item.Id])) : null,
                "Output.Pick.All", "soft", ""));
        }
        // Inserting at index 0 places the identity-confirm action before every other primary
        // action.
        if (BearingHousingNeedsMigration(identity))
            primary.Insert(0, new(BrhT("Design.BearingHousing.Identity.ConfirmAction"),
                !editBlocked && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => ConfirmBearingHousingIdentityFromCardAsync(instance)) : null,
                "Design.BearingHousing.Card.ConfirmIdentity", "soft",
                editBlockedReason ?? CadTexts["Template.Card.FinishSessionFirst"]));
        return new DeskPlateItemCardViewModel
        {
            Title = BrhF("Design.BearingHousing.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Count <= 1 ? Array.Empty<DeskPlateChip>()
                : instance.Outputs.Select(o => new DeskPlateChip(
                    BearingHousingRoleName(o.Role, structure),
                    "v" + (o.Revision ?? 1), "Design.BearingHousing.Card.Member." + o.Role,
                    o.ItemId == item.Id ? null : new RelayCommand(
                        () => SelectDesignItems([o.ItemId])), o.ItemId == item.Id)),
                .. BearingHousingObservationChips(instance)],
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions = new[]
            {
                new DeskPlateAction(BrhT("Design.BearingHousing.Card.Copy"),
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        RunBearingHousingActionAsync("copy", instance, item.Id)) : null,
                    "Design.BearingHousing.Card.Copy", "ghost", ""),
                new DeskPlateAction(CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        RunBearingHousingActionAsync("copy-geometry", instance, item.Id)) : null,
                    "Design.BearingHousing.Card.CopyGeometry", "ghost", ""),
                new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        RunBearingHousingActionAsync("detach", instance, item.Id)) : null,
                    "Design.BearingHousing.Card.Detach", "ghost", ""),
                new DeskPlateAction(BrhT("Design.BearingHousing.Card.Delete"),
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        RunBearingHousingActionAsync("delete", instance, item.Id)) : null,
                    "Design.BearingHousing.Card.Delete", "danger", "")
            }
        };
    }

    /// <summary>
    /// Opens the edit session for this instance first when a different one, or none, is active.
    /// </summary>
    private async Task ConfirmBearingHousingIdentityFromCardAsync(
        CadPartSetTemplateInstance instance)
    {
        if (_brhEdit?.InstanceId != instance.InstanceId)
            await EditBearingHousingAsync(instance);
        // If the session is still not open for this instance after the edit attempt, nothing is
        // confirmed.
        if (_brhEdit?.InstanceId != instance.InstanceId) return;
        await ConfirmBearingHousingIdentityAsync();
    }

    /// <summary>
    /// Returns true when the action may go ahead: when no edit session for this instance is open,
    /// or when that session can output.
    /// </summary>
    private async Task<bool> EnsureBearingHousingReadyAsync(Guid instanceId, string action)
    {
        var edit = _brhEdit;
        if (edit is null || edit.InstanceId != instanceId) return true;
        if (edit.CanOutput) return true;
        // The build is stopped before the question is asked.
        StopBearingHousingBuildForAsk(edit);
        // The second choice reverts to the committed version, or discards the preview when nothing
        // was committed.
        var reply = await AskBearingHousingAsync(BrhT("Design.BearingHousing.Card.NotReadyTitle"),
            BrhF("Design.BearingHousing.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        // Any reply other than "revert" cancels the action.
        if (reply != "revert") return false;
        // Without a committed version the session is closed and the action is still cancelled.
        if (edit.Committed is null) { CloseBearingHousing(); return false; }
        RevertBearingHousingToCommitted();
        // After reverting, the action proceeds if the session can output, or if the session no
        // longer exists.
        return _brhEdit?.CanOutput ?? true;
    }

    private async Task RunBearingHousingActionAsync(
        string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // "copy-geometry" and any other unlisted action use the copy label in the readiness
            // prompt.
            if (!await EnsureBearingHousingReadyAsync(instance.InstanceId, BrhT(action switch
            {
                "delete" => "Design.BearingHousing.Card.Action.Delete",
                "detach" => "Design.BearingHousing.Card.Action.Detach",
                _ => "Design.BearingHousing.Card.Action.Copy"
            }))) return;
            // The instance is looked up again because the readiness step may have reverted or
            // closed the edit session; if the session no longer lists it, the passed instance is
            // kept.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                       ?? instance;
            switch (action)
            {
                case "copy":
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId,
                        _session.NextPartSetName(BrhT("Design.BearingHousing.DefaultName")));
                    // The first output of the new copy is selected.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                        BrhF("Design.BearingHousing.Card.Copied", copy.SuiteName)), true);
                    break;
                case "copy-geometry":
                    // A freeze block stops copy-as-geometry and detach before any change, and its
                    // text goes to the status bar.
                    if (BearingHousingFreezeBlock(instance) is { } copyBlock)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(copyBlock), true);
                        return;
                    }
                    var copiedItem = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([copiedItem]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Template.Card.CopiedGeometry"), true);
                    break;
                case "detach":
                    if (BearingHousingFreezeBlock(instance) is { } detachBlock)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(detachBlock), true);
                        return;
                    }
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                            BrhF("Design.BearingHousing.Card.DetachBody", instance.SuiteName),
                            "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    // An open edit session for this instance is closed before it is detached or
                    // deleted.
                    if (_brhEdit?.InstanceId == instance.InstanceId) CloseBearingHousing();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "DeskPlate.Card.Detached"), true);
                    break;
                case "delete":
                    // Only the "suite" reply deletes; the details list the members that go and the
                    // text on what is kept.
                    var suiteChoice = await DeskPlateDialog.AskAsync(
                        BrhT("Design.BearingHousing.Card.DeleteTitle"),
                        BrhF("Design.BearingHousing.Card.DeleteBody", instance.SuiteName),
                        "suite", BrhT("Design.BearingHousing.Card.Delete"), [],
                        BearingHousingDeleteDetails(instance));
                    if (suiteChoice != "suite") return;
                    if (_brhEdit?.InstanceId == instance.InstanceId) CloseBearingHousing();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                        BrhT("Design.BearingHousing.Card.Deleted")), true);
                    break;
            }
            // Refreshes run only after a case breaks normally; early returns and exceptions skip
            // them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException exception)
        {
            // Blocked part-set operations show the block text together with the exception's code.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                PartSetBlockText(BearingHousingArgumentText(exception.Message), exception.Code)), true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(exception)), true);
        }
    }

    /// <summary>
    /// Builds the detail lines for the delete dialog: each member as its role name plus an
    /// eight-character item id, joined with the list separator, followed by the keeps line.
    /// </summary>
    private IReadOnlyList<DeskPlateLine> BearingHousingDeleteDetails(
        CadPartSetTemplateInstance instance)
    {
        var structure = BearingHousingParameterResolver.Structure(instance.Parameters);
        return
        [
            new(BrhT("Design.BearingHousing.Card.DeleteMembers"), string.Join(
                BrhT("Design.BearingHousing.Arg.ListSeparator"),
                instance.Outputs.Select(o => BearingHousingRoleName(o.Role, structure) + " "
                                             + o.ItemId.ToString("N")[..8])),
                "Design.BearingHousing.Card.DeleteMembers") { WrapLabel = true },
            new(BrhT("Design.BearingHousing.Card.DeleteKeeps"),
                BrhT("Design.BearingHousing.Card.DeleteKeepsValue"),
                "Design.BearingHousing.Card.DeleteKeeps") { WrapLabel = true }
        ];
    }
}
