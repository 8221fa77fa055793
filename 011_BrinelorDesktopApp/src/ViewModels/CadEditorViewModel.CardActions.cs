/*
 * Each method first awaits the template's readiness check with an action label and stops when it
 * returns false. It then reloads the instance from _session.PartSets by InstanceId and falls back
 * to the passed instance when none is found. Detach and delete first ask for confirmation, then
 * close that template's editor if it shows the same instance. Every path that runs to the end
 * refreshes the tree, preview, item card and viewport dimensions, and expected exceptions become a
 * failure status.
 */
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// Card actions (copy, copy-geometry, swap, detach, delete) of the bookmark, bushing and split-collar
// cards, in the form of the other templates' Run<T>ActionAsync (CadEditorViewModel.SoapDish.ItemCard.cs, CadEditorViewModel.EmbossToolItemCard.cs): the readiness
// check first, then the action on the set as it now stands in the session.
public sealed partial class CadEditorViewModel
{
    private async Task RunBookmarkActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // For the bookmark, only the delete label comes from bookmark texts; detach and copy
            // labels use shared CadTexts keys, and swap and copy-geometry use the copy label.
            if (!await EnsureBookmarkReadyAsync(instance.InstanceId, action == "delete" ? BmkT("Design.Bookmark.Card.Action.Delete")
                    : CadTexts[action == "detach" ? "Template.Card.DetachConfirm" : "DeskPlate.Card.Action.Copy"])) return;
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    // The copy gets the session's next part-set name, and its first output item is
                    // selected.
                    var copied = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(BmkT("Design.Bookmark.DefaultName")));
                    SelectDesignItems([copied.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(BmkF("Design.Bookmark.Card.Copied", copied.SuiteName)));
                    break;
                case "copy-geometry":
                    SelectDesignItems([await _session.CopyPartSetMemberAsGeometryAsync(itemId)]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                case "detach":
                    // AskAsync returns the chosen key; any other answer, including a dismissed
                    // dialog, returns before the refresh below.
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], BmkF("Design.Bookmark.Card.DetachBody", instance.SuiteName),
                        "detach", CadTexts["Template.Card.DetachConfirm"], [], BookmarkDetachDetails()) != "detach") return;
                    // The bookmark editor is closed first when it shows this instance.
                    if (_bmkEdit?.InstanceId == instance.InstanceId) CloseBookmark();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(BmkT("Design.Bookmark.Card.DeleteTitle"), BmkF("Design.Bookmark.Card.DeleteBody", instance.SuiteName),
                        "suite", BmkT("Design.Bookmark.Card.Delete"), [], BookmarkDeleteDetails(instance)) != "suite") return;
                    if (_bmkEdit?.InstanceId == instance.InstanceId) CloseBookmark();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    // Selection is cleared because the deleted items no longer exist.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(BmkT("Design.Bookmark.Card.Deleted")));
                    break;
            }
            // Skipped when a dialog is declined; an unknown action matches no case but still
            // refreshes.
            RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception))); }
    }

    private async Task RunBushingActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The bushing labels all come from bushing texts, and its dialogs pass no detail list.
            if (!await EnsureBushingReadyAsync(instance.InstanceId, BshT(action switch
                { "delete" => "Design.Bushing.Card.Action.Delete", "detach" => "Design.Bushing.Card.Action.Detach", _ => "Design.Bushing.Card.Action.Copy" }))) return;
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    var copied = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(BshT("Design.Bushing.DefaultName")));
                    SelectDesignItems([copied.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(BshF("Design.Bushing.Card.Copied", copied.SuiteName)));
                    break;
                case "copy-geometry":
                    SelectDesignItems([await _session.CopyPartSetMemberAsGeometryAsync(itemId)]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                case "detach":
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], BshF("Design.Bushing.Card.DetachBody", instance.SuiteName),
                        "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    if (_bshEdit?.InstanceId == instance.InstanceId) CloseBushing();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(BshT("Design.Bushing.Card.DeleteTitle"), BshF("Design.Bushing.Card.DeleteBody", instance.SuiteName),
                        "suite", BshT("Design.Bushing.Card.Delete"), []) != "suite") return;
                    if (_bshEdit?.InstanceId == instance.InstanceId) CloseBushing();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(BshT("Design.Bushing.Card.Deleted")));
                    break;
            }
            RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception))); }
    }

    private async Task RunSplitCollarActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // Swap has its own readiness label; every action not listed uses the copy label.
            if (!await EnsureSplitCollarReadyAsync(instance.InstanceId, SclT(action switch
                {
                    "delete" => "Design.SplitCollar.Card.Action.Delete", "detach" => "Design.SplitCollar.Card.Action.Detach",
                    "swap" => "Design.SplitCollar.Card.Action.Swap", _ => "Design.SplitCollar.Card.Action.Copy",
                }))) return;
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    var copied = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(SclT("Design.SplitCollar.DefaultName")));
                    SelectDesignItems([copied.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(SclF("Design.SplitCollar.Card.Copied", copied.SuiteName)));
                    break;
                case "copy-geometry":
                    SelectDesignItems([await _session.CopyPartSetMemberAsGeometryAsync(itemId)]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                case "swap":
                    // The two halves trade print layouts; roles, ids, versions and output eligibility stay.
                    _session.SwapSplitCollarHalves(instance.InstanceId);
                    // The name comes from the instance reloaded above.
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(SclF("Design.SplitCollar.Card.Swapped", instance.SuiteName)));
                    break;
                case "detach":
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], SclF("Design.SplitCollar.Card.DetachBody", instance.SuiteName),
                        "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                    if (_sclEdit?.InstanceId == instance.InstanceId) CloseSplitCollar();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    // Only delete passes a detail list for the split collar.
                    if (await DeskPlateDialog.AskAsync(SclT("Design.SplitCollar.Card.DeleteTitle"), SclF("Design.SplitCollar.Card.DeleteBody", instance.SuiteName),
                        "suite", SclT("Design.SplitCollar.Card.Delete"), [], SplitCollarDeleteDetails(instance)) != "suite") return;
                    if (_sclEdit?.InstanceId == instance.InstanceId) CloseSplitCollar();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(SclT("Design.SplitCollar.Card.Deleted")));
                    break;
            }
            RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception))); }
    }
}
