/*
 * Builds the CAD editor card for a design item that belongs to a soap-dish part set, and carries
 * out the card's suite actions. SoapDishItemCard reads the instance from the session and assembles
 * info lines, notices, member chips and actions. Its buttons lead to EditSoapDishAsync,
 * OpenDeskPlateOutputAsync or RunSoapDishActionAsync. Before a copy, detach or delete,
 * EnsureSoapDishReadyAsync checks the open soap-dish edit held in _sdhEdit and may revert or close
 * it. InterceptSoapDishMemberDeleteAsync turns a plain delete of soap-dish members into
 * suite-aware choices. The other helpers build output notes, pose text and blocks cached in
 * _sdhBlocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using PriraFen.Modeling;
using Microsoft.Extensions.Logging.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Builds the card for one design item of instance. Edit is offered only while the part set has
    /// no block reason and template settings are closed. Each output and suite action gets a null
    /// command whenever CanModifyFormalDocument is false.
    /// </summary>
    private DeskPlateItemCardViewModel SoapDishItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        var blockedReason = _session.GetPartSetBlockReason(instance.InstanceId);
        // A block reason becomes both the card's warning notice and the tooltip of the disabled
        // Edit action; null means editing is allowed.
        var blocked = blockedReason is null ? null : PartSetBlockText(blockedReason, "B-LOCKED-MEMBER");
        // Single throws unless exactly one output carries this item's id, so the item must be a
        // member of instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("SoapDish.Card.SourceValue", SoapDishDetail(instance)), "Design.SoapDish.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("SoapDish.Card.RoleValue", SoapDishRoleName(output.Role), output.Revision ?? 1), "Design.SoapDish.Card.Role")
        };
        // When TryCached returns null for these parameters, the resolver is warmed first, ahead of
        // building the summary lines.
        if (SoapDishParameterResolver.TryCached(instance.Parameters) is null) WarmSoapDish(instance.Parameters);
        lines.AddRange(SoapDishSummaryLines(instance));
        // The "N" format gives 32 hex digits without hyphens, and the slice keeps only the first
        // eight.
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.SoapDish.Card.ItemId"));
        var canEdit = blocked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked is not null) notices.Add(new(PpNoticeKind.Warning, blocked, "Design.SoapDish.Card.Blocked"));
        // With two or more outputs, the card offers a whole-suite pick plus one pick per member.
        // With a single output, it picks only this item.
        var outputExpanded = instance.Outputs.Count > 1;
        var primaryActions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"], canEdit ? new AsyncRelayCommand(() => EditSoapDishAsync(instance, output.Role)) : null, "Design.SoapDish.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"])
        };
        if (outputExpanded)
        {
            // The whole-suite pick passes the ItemId of every output in the instance.
            primaryActions.Add(new(CadTexts["SoapDish.Card.OutputSuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([.. instance.Outputs.Select(o => o.ItemId)])) : null, "Output.Pick.All", "soft"));
            // 套组展开时也能单独拾取其中一件：图元删除拦截按"单个 ItemId 是否全在 Bag 里"
            // 区分"删整套"与"只删这件"，拾取器必须能拆开选中才能触发第二条路径。
            foreach (var member in instance.Outputs)
            {
                var role = member.Role;
                var memberId = member.ItemId;
                // The automation id is Output.Pick.SupportOnly only for role "soapSupport". Every
                // other role maps to Output.Pick.TrayOnly.
                primaryActions.Add(new(CadTexts.Format("SoapDish.Card.OutputMember", SoapDishRoleName(role)), CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([memberId])) : null, role == "soapSupport" ? "Output.Pick.SupportOnly" : "Output.Pick.TrayOnly", "soft"));
            }
        }
        else
        {
            primaryActions.Add(new(CadTexts["SoapDish.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Output.Pick.All", "soft"));
        }
        // Each output gets a chip labelled with its role and "v" plus its revision (v1 when the
        // revision is null). Clicking a chip selects that output and refreshes the tree, preview
        // and card. The last chip argument marks the current item. Every suite action passes the
        // card's item id; copy-geometry acts on it, the others act on the whole instance.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("SoapDish.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(SoapDishRoleName(o.Role), "v" + (o.Revision ?? 1), "Design.SoapDish.Card.Member." + o.Role, new RelayCommand(() => { SelectDesignItems([o.ItemId]); RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); }), o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = primaryActions,
            SuiteActions =
            [
                new(CadTexts["SoapDish.Card.CopySuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunSoapDishActionAsync("copy", instance, item.Id)) : null, "Design.SoapDish.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunSoapDishActionAsync("copy-geometry", instance, item.Id)) : null, "Design.SoapDish.Card.CopyGeometry", "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunSoapDishActionAsync("detach", instance, item.Id)) : null, "Design.SoapDish.Card.Detach", "ghost"),
                new(CadTexts["SoapDish.Card.DeleteSuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunSoapDishActionAsync("delete", instance, item.Id)) : null, "Design.SoapDish.Card.Delete", "danger")
            ]
        };
    }

    /// <summary>
    /// Returns true when no edit is open for instanceId, or the open edit can already output.
    /// Otherwise the user is asked, and only "revert" lets the action go on.
    /// </summary>
    private async Task<bool> EnsureSoapDishReadyAsync(Guid instanceId, string action)
    {
        // A null _sdhEdit fails the pattern, so having no open edit counts as ready.
        if (_sdhEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) return true;
        var choice = await DeskPlateDialog.AskAsync(CadTexts["SoapDish.Card.NotReadyTitle"], CadTexts.Format("SoapDish.Card.NotReadyBody", action), "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        if (choice != "revert") return false;
        // With no committed result there is nothing to revert to: the preview is discarded by
        // closing the editor, and the caller's action is still cancelled.
        if (edit.Committed is null) { CloseSoapDish(); return false; }
        RevertSoapDishToCommitted();
        // After a revert, the answer is the reverted edit's CanOutput, or true if the edit is
        // gone.
        return _sdhEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Runs "copy", "copy-geometry", "detach" or "delete" on a suite. Any other string passes the
    /// readiness check, matches no case and only triggers the refresh. Copy and copy-geometry share
    /// the copy wording in the readiness dialog.
    /// </summary>
    private async Task RunSoapDishActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        // Only InvalidOperationException, InvalidDataException and ArgumentException, from the
        // readiness check, the dialogs or the session calls, become an OperationFailed status.
        // Other exceptions propagate.
        try
        {
            if (!await EnsureSoapDishReadyAsync(instance.InstanceId, CadTexts[action == "delete" ? "SoapDish.Card.Action.Delete" : action == "detach" ? "Template.Card.DetachConfirm" : "DeskPlate.Card.Action.Copy"])) return;
            // The session's current copy of the instance replaces the passed one, so later steps
            // see the state left by any revert. The passed instance is kept if the session no
            // longer lists it.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    var copied = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.SoapDish"]));
                    // After a copy, the first output of the new suite is selected.
                    SelectDesignItems([copied.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("SoapDish.Card.Copied", copied.SuiteName));
                    break;
                case "copy-geometry":
                    var copiedGeometryId = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([copiedGeometryId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                case "detach":
                    // Any answer other than "detach" returns early, which also skips the refresh
                    // at the end.
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], CadTexts.Format("SoapDish.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    // An editor open on this same suite is closed before the session detaches the
                    // suite.
                    if (_sdhEdit?.InstanceId == instance.InstanceId) CloseSoapDish();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["SoapDish.Card.DeleteTitle"], CadTexts.Format("SoapDish.Card.DeleteBody", instance.SuiteName), "suite", CadTexts["SoapDish.Card.DeleteSuite"], []) != "suite") return;
                    // As with detach, an editor open on this suite is closed before the suite is
                    // deleted and the selection is cleared.
                    if (_sdhEdit?.InstanceId == instance.InstanceId) CloseSoapDish();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("SoapDish.Card.Deleted"));
                    break;
            }
            // The refresh runs only after a completed action; a cancelled dialog returns before
            // reaching it.
            RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception))); }
    }

    /// <summary>
    /// Returns false when no id belongs to a part set with template "kitchen-bath.soap-dish",
    /// leaving the delete to the caller. Otherwise each affected suite is handled once and true
    /// means the delete was handled here. A failed readiness check returns true at once, which
    /// skips the remaining suites and the refresh.
    /// </summary>
    private async Task<bool> InterceptSoapDishMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance).OfType<CadPartSetTemplateInstance>().Where(i => i.TemplateId == "kitchen-bath.soap-dish").DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // whole is true only when every output of the suite is in itemIds. For example, a
            // suite of tray and support with only the tray selected gives false, so the member
            // dialog offers keep, delete suite or detach.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            if (!await EnsureSoapDishReadyAsync(suite.InstanceId, CadTexts["SoapDish.Card.Action.Delete"])) return true;
            // When several members of the suite are selected, the first one names the role shown
            // in the dialog.
            var memberRole = SoapDishRoleName(suite.Outputs.First(o => itemIds.Contains(o.ItemId)).Role);
            var choice = whole
                ? await DeskPlateDialog.AskAsync(CadTexts["SoapDish.Card.DeleteTitle"], CadTexts.Format("SoapDish.Card.DeleteBody", suite.SuiteName), "suite", CadTexts["SoapDish.Card.DeleteSuite"], [])
                : await DeskPlateDialog.AskAsync(CadTexts["SoapDish.Card.DeleteMemberTitle"], CadTexts.Format("SoapDish.Card.DeleteMemberBody", suite.SuiteName, memberRole), "keep", CadTexts["DeskPlate.Card.Keep"], [("suite", CadTexts["SoapDish.Card.DeleteSuite"], "danger"), ("detach", CadTexts["SoapDish.Card.DetachEllipsis"], "soft")]);
            try
            {
                // "suite" deletes the whole part set and moves to the next suite. "keep" and any
                // other answer delete nothing.
                if (choice == "suite") { if (_sdhEdit?.InstanceId == suite.InstanceId) CloseSoapDish(); await _session.DeletePartSetAsync(suite.InstanceId); ClearDesignItemSelection(); SetCadDisplayStatus(DesktopDisplayMessage.Resource("SoapDish.Card.Deleted")); continue; }
                // Detach goes through RunSoapDishActionAsync, which repeats the readiness check,
                // asks for detach confirmation again and refreshes on its own. It passes the first
                // selected id that belongs to this suite.
                if (choice == "detach") await RunSoapDishActionAsync("detach", suite, itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception))); }
        }
        RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); return true;
    }

    /// <summary>
    /// Returns null when itemId is not an output of any soap-dish part set in document. Otherwise
    /// the note holds the member's role, its revision (1 when null) and its pose text. A pair
    /// clause follows for the first other output, when one exists.
    /// </summary>
    internal string? SoapDishOutputNote(CadDocument document, Guid itemId)
    {
        var instance = CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.TemplateId == "kitchen-bath.soap-dish" && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null) return null;
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        var text = CadTexts.Format("SoapDish.Output.Member", SoapDishRoleName(output.Role), output.Revision ?? 1, SoapDishPoseText(instance, output));
        var pair = instance.Outputs.FirstOrDefault(o => o.ItemId != itemId);
        if (pair is not null) text += CadTexts.Format("SoapDish.Output.Pair", SoapDishRoleName(pair.Role), pair.Revision ?? 1);
        return text;
    }

    /// <summary>
    /// Creates a block on first use under the key "sdh.{id}" and stores it, so repeated calls with
    /// one id return the same instance.
    /// </summary>
    private DeskPlateBlockViewModel SdhBlock(string id) => _sdhBlocks.TryGetValue(id, out var v) ? v : _sdhBlocks[id] = new DeskPlateBlockViewModel($"sdh.{id}");
    /// <summary>
    /// Wipes the block, then leaves a single notice whose automation id ends with the block id.
    /// </summary>
    private DeskPlateBlockViewModel SdhNote(string id, PpNoticeKind kind, string message) { var b = SdhBlock(id); SdhClear(b); b.Notices = [new DeskPlateNotice(kind, message, "Design.SoapDish.Note." + id)]; return b; }
    /// <summary>
    /// Resets every content property, so a reused block keeps no figure, lines or notices from its
    /// previous use.
    /// </summary>
    private static void SdhClear(DeskPlateBlockViewModel block) { block.Lines = []; block.Chips = []; block.Actions = []; block.Figure = null; block.FigureAccent = null; block.FigureCaption = ""; block.Caption = ""; block.Statuses = []; block.Notices = []; }
    /// <summary>
    /// The detail names the style choice and gives the output count and the instance's result
    /// version.
    /// </summary>
    internal static string SoapDishDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("SoapDish.Card.Detail", SoapDishChoiceName("style", SoapDishParameterResolver.E(instance.Parameters, "style")), instance.Outputs.Count, instance.ResultVersion);
    /// <summary>
    /// Only the pose "top-down" selects a top key; any other pose, null included, selects the base
    /// key. Role "soapSupport" has its own pair of keys.
    /// </summary>
    internal static string SoapDishOutputPoseKey(CadPartSetTemplateOutput output) => output.Role == "soapSupport"
        ? output.PrintPose switch
        {
            "top-down" => "Design.Output.Pose.SoapSupportTop",
            _ => "Design.Output.Pose.SoapSupportBase"
        }
        : output.PrintPose switch
        {
            "top-down" => "Design.Output.Pose.TopDown",
            _ => "Design.Output.Pose.BaseDown"
        };
    private string SoapDishPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // The measurement key is role, ".overhang." and pose, with the pose defaulting to
        // "base-down", for example "soapSupport.overhang.base-down".
        var overhang = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + (output.PrintPose ?? "base-down"));
        // An overhang below 5 appends the minor text. Otherwise the value is shown with zero
        // decimals: 4.2 gives the minor text, 12 gives the area text with 12.
        return CadTexts[SoapDishOutputPoseKey(output)] + (overhang < 5 ? CadTexts["SoapDish.Pose.Minor"] : CadTexts.Format("SoapDish.Pose.Area", SdhNumber(overhang, 0)));
    }
}
