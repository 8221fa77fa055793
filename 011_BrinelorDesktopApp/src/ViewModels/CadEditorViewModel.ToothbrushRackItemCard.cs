/*
 * Builds the side-panel card for a toothbrush-rack part-set, which is a template instance with one
 * or more output members, and runs its suite commands: edit, output, copy, copy as geometry,
 * detach and delete. `EnsureToothbrushRackReadyAsync` runs first for copy, detach and delete, and
 * for Delete-key interception. It checks the open template edit session in `_tbrEdit` and can stop
 * the action or revert to the committed version. Suite commands re-read the instance from
 * `_session`, because the card's captured copy may be stale after dialogs, and then refresh the
 * object tree, preview and card. Helpers build export notes, pose and status texts, and cached
 * display blocks.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// The template edit session currently open for a toothbrush-rack instance, or null. Readiness
    /// checks and the detach and delete paths match it by `InstanceId` before touching a suite.
    /// </summary>
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _tbrEdit;

    /// <summary>
    /// The card shows source and role lines, summary lines and a short item id, with edit, output
    /// and suite actions. Every formal-document action gets a null command when
    /// `CanModifyFormalDocument` is false.
    /// </summary>
    private DeskPlateItemCardViewModel ToothbrushRackItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A block reason from the session becomes a warning notice and also disables editing
        // below.
        var notice = _session.GetPartSetBlockReason(instance.InstanceId) is { } blockReason ? PartSetBlockText(blockReason, "B-LOCKED-MEMBER") : null;
        // `Single` throws unless the item is exactly one of the instance's outputs, so callers
        // must pass a member of this instance.
        var role = instance.Outputs.Single(o => o.ItemId == item.Id);
        var lines = new List<DeskPlateLine> {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("ToothbrushRack.Card.SourceValue", ToothbrushRackDetail(instance)), "Design.ToothbrushRack.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("ToothbrushRack.Card.RoleValue", ToothbrushRackRoleName(role.Role), role.Revision ?? 1), "Design.ToothbrushRack.Card.Role")
        };
        // Warms the parameter resolver only on a cache miss, right before the summary lines are
        // added.
        if (ToothbrushRackParameterResolver.TryCached(instance.Parameters) is null) WarmToothbrushRack(instance.Parameters);
        lines.AddRange(ToothbrushRackSummaryLines(instance));
        // The "N" format gives 32 hex digits with no hyphens, and only the first 8 are shown.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.ToothbrushRack.Card.ItemId"));
        // Editing needs both no block reason and closed template settings. The disabled tooltip
        // falls back to the finish-session text when there is no notice.
        var canEdit = notice is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (notice is not null) notices.Add(new(PpNoticeKind.Warning, notice, "Design.ToothbrushRack.Card.Blocked"));
        // With more than one output the card offers whole-suite output plus one output action per
        // member, and clickable member chips.
        var pair = instance.Outputs.Count > 1;
        var actions = new List<DeskPlateAction> {
            new(CadTexts["Template.Card.EditTemplate"], canEdit ? new AsyncRelayCommand(() => EditToothbrushRackAsync(instance, role.Role)) : null, "Design.ToothbrushRack.Card.EditTemplate", "soft", notice ?? CadTexts["Template.Card.FinishSessionFirst"])
        };
        if (pair)
        {
            // 整件出图先于成员（局部三级的览势）
            actions.Add(new(CadTexts["ToothbrushRack.Card.OutputSuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(instance.Outputs.Select(o => o.ItemId).ToArray())) : null, "Output.Pick.All", "soft", ""));
            // A member whose role is "rack" maps to the rack-only output pick; any other role maps
            // to the drip-tray-only pick.
            foreach (var member in instance.Outputs) actions.Add(new(CadTexts.Format("ToothbrushRack.Card.OutputMember", ToothbrushRackRoleName(member.Role)), CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([member.ItemId])) : null, member.Role == "rack" ? "Output.Pick.RackOnly" : "Output.Pick.DripTrayOnly", "soft", ""));
        }
        else actions.Add(new(CadTexts["ToothbrushRack.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Output.Pick.All", "soft", ""));
        var suiteActions = new List<DeskPlateAction> {
            new(CadTexts["ToothbrushRack.Card.CopySuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunToothbrushRackActionAsync("copy", instance, item.Id)) : null, "Design.ToothbrushRack.Card.Copy", "ghost")
        };
        // Copy as geometry is offered only for multi-member suites and acts on this card's item,
        // not the whole suite.
        if (pair) suiteActions.Add(new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunToothbrushRackActionAsync("copy-geometry", instance, item.Id)) : null, "Design.ToothbrushRack.Card.CopyGeometry", "ghost"));
        suiteActions.Add(new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunToothbrushRackActionAsync("detach", instance, item.Id)) : null, "Design.ToothbrushRack.Card.Detach", "ghost"));
        suiteActions.Add(new(CadTexts["ToothbrushRack.Card.DeleteSuite"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunToothbrushRackActionAsync("delete", instance, item.Id)) : null, "Design.ToothbrushRack.Card.Delete", "danger"));
        // Each chip shows the member revision, defaulting to 1, and flags the card's own item. In
        // a pair, clicking a chip selects that member and refreshes the tree, preview and card.
        return new DeskPlateItemCardViewModel { Title = CadTexts.Format("ToothbrushRack.Card.Title", instance.SuiteName), Lines = lines, Members = [.. instance.Outputs.Select(o => new DeskPlateChip(ToothbrushRackRoleName(o.Role), "v" + (o.Revision ?? 1), "Design.ToothbrushRack.Card.Member." + o.Role, pair ? new RelayCommand(() => { SelectDesignItems([o.ItemId]); RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); }) : null, o.ItemId == item.Id))], Notices = notices, PrimaryActions = actions, SuiteActions = suiteActions };
    }

    // 履约前必经门（规范 1.3.5）：尊重未提交编辑，不沉默改变——复制/删除/分离与导出须循此门
    private async Task<bool> EnsureToothbrushRackReadyAsync(Guid instanceId, string action)
    {
        // Captured once so the checks and the dialog all use the same session object.
        var edit = _tbrEdit;
        // Passes straight through when no session is open, when the session edits another
        // instance, or when it can already output.
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput) return true;
        // Only an explicit "revert" lets the action proceed; the default "continue" or a dismissal
        // returns false. The revert label names the committed result version when one exists.
        var choice = await DeskPlateDialog.AskAsync(CadTexts["ToothbrushRack.Card.NotReadyTitle"], CadTexts.Format("ToothbrushRack.Card.NotReadyBody", action), "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        if (choice != "revert") return false;
        // With nothing committed, closing the session discards the preview, yet the action is
        // still cancelled.
        if (edit.Committed is null) { CloseToothbrushRack(); return false; }
        RevertToothbrushRackToCommitted();
        // After the revert, the action proceeds only if the session can now output, or if the
        // revert left no session open.
        return _tbrEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Runs one of "copy", "copy-geometry", "detach" or "delete" on a suite. Any other string skips
    /// the switch and only refreshes.
    /// </summary>
    private async Task RunToothbrushRackActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // Picks the verb shown in the readiness dialog: delete, detach, or the copy verb for
            // both copy variants.
            if (!await EnsureToothbrushRackReadyAsync(instance.InstanceId, CadTexts[action switch { "delete" => "ToothbrushRack.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }])) return;
            // Uses the session's current instance, because awaits may have changed the suite; it
            // falls back to the passed instance if the suite is gone.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                {
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.ToothbrushRack"]));
                    // Selects the first output of the new copy.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("ToothbrushRack.Host.Copied", copy.SuiteName), false);
                    break;
                }
                case "copy-geometry":
                {
                    var copyId = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([copyId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"), false);
                    break;
                }
                case "detach":
                {
                    var choice = await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], CadTexts.Format("ToothbrushRack.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []);
                    // A cancelled confirmation returns before the shared refresh.
                    if (choice != "detach") return;
                    // Closes the edit session for this instance before it is detached, so the
                    // session is no longer left open on it.
                    if (_tbrEdit?.InstanceId == instance.InstanceId) CloseToothbrushRack();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                }
                case "delete":
                {
                    var choice = await DeskPlateDialog.AskAsync(CadTexts["ToothbrushRack.Card.DeleteTitle"], CadTexts.Format("ToothbrushRack.Card.DeleteBody", instance.SuiteName), "suite", CadTexts["ToothbrushRack.Card.DeleteSuite"], []);
                    if (choice != "suite") return;
                    if (_tbrEdit?.InstanceId == instance.InstanceId) CloseToothbrushRack();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    // The deleted members may have been selected, so the selection is cleared.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("ToothbrushRack.Card.Deleted"), false);
                    break;
                }
            }
            // Runs after every completed case so the tree, preview, card and viewport dimensions
            // reflect the change.
            RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a status message; any other type propagates
            // to the command.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(error)), false);
        }
    }

    // "Delete"/"Del" 拦截（规范 1.9 · 问而非吞而非收）：台上被选物求在套内 → 整件/保留/分离三路；散件不拦截
    private async Task<bool> InterceptToothbrushRackMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Filters by template id and removes duplicates by instance, so a suite with both members
        // selected is asked about once.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id, false)?.Instance).OfType<CadPartSetTemplateInstance>().Where(i => i.TemplateId == "kitchen-bath.toothbrush-rack").DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0) return false;                        // 无套内成员 → 上级不拦截
        foreach (var suite in suites)
        {
            // The suite counts as whole when every output is selected; then only the whole-suite
            // confirmation is shown. A partial selection offers keep, delete suite or detach.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // A refused readiness check returns true at once, which consumes the delete and skips
            // any remaining suites.
            if (!await EnsureToothbrushRackReadyAsync(suite.InstanceId, CadTexts["ToothbrushRack.Card.Action.Delete"])) return true;
            var roleName = ToothbrushRackRoleName(suite.Outputs.First(o => itemIds.Contains(o.ItemId)).Role);
            var choice = whole
                ? await DeskPlateDialog.AskAsync(CadTexts["ToothbrushRack.Card.DeleteTitle"], CadTexts.Format("ToothbrushRack.Card.DeleteBody", suite.SuiteName), "suite", CadTexts["ToothbrushRack.Card.DeleteSuite"], [])
                : await DeskPlateDialog.AskAsync(CadTexts["ToothbrushRack.Card.DeleteMemberTitle"], CadTexts.Format("ToothbrushRack.Card.DeleteMemberBody", suite.SuiteName, roleName), "keep", CadTexts["DeskPlate.Card.Keep"],
                    [("suite", CadTexts["ToothbrushRack.Card.DeleteSuite"], "danger"), ("detach", CadTexts["ToothbrushRack.Card.DetachEllipsis"], "soft")]);
            try
            {
                if (choice == "suite")
                {
                    if (_tbrEdit?.InstanceId == suite.InstanceId) CloseToothbrushRack();
                    await _session.DeletePartSetAsync(suite.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("ToothbrushRack.Card.Deleted"), false);
                }
                else if (choice == "detach") await RunToothbrushRackActionAsync("detach", suite, itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
            }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(error)), false); }
        }
        RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard();
        return true;
    }

    // 导出成品备注（规范 1.6）：作准版本 + 零件配方指纹前 8 hex
    internal string? ToothbrushRackOutputNote(CadDocument document, Guid itemId)
    {
        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "kitchen-bath.toothbrush-rack" && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null) return null;
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise it takes up to 8 of the mesh fingerprint: a geometry value "abc" and a mesh
        // value "1a2b" give "1a2b".
        var fp = output.GeometryFingerprint is { Length: >= 8 } g ? g[..8] : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var note = CadTexts.Format("ToothbrushRack.Output.Member", ToothbrushRackRoleName(output.Role), output.Revision ?? 1, fp, ToothbrushRackPoseText(instance, output));
        var other = instance.Outputs.FirstOrDefault(o => o.ItemId != itemId);
        // For a pair, the note also names the other member and its revision, defaulting to 1.
        if (other is not null) note += CadTexts.Format("ToothbrushRack.Output.Pair", ToothbrushRackRoleName(other.Role), other.Revision ?? 1);
        return note;
    }

    /// <summary>
    /// Creates a block lazily with id "tbr." plus the key and caches it in `_tbrBlocks`, so later
    /// calls return the same instance.
    /// </summary>
    private DeskPlateBlockViewModel TbrBlock(string id) => _tbrBlocks.TryGetValue(id, out var block) ? block : _tbrBlocks[id] = new DeskPlateBlockViewModel("tbr." + id);

    private static void TbrClear(DeskPlateBlockViewModel block)
    {
        block.Lines = [];
        block.Chips = [];
        block.Actions = [];
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = [];
        block.Notices = [];
    }

    /// <summary>
    /// Combines the style choice name, the parameter count, the number of outputs and the
    /// instance's result version.
    /// </summary>
    internal static string ToothbrushRackDetail(CadPartSetTemplateInstance instance) => UiTexts.Format("ToothbrushRack.Card.Detail", ToothbrushRackChoiceName("style", ToothbrushRackParameterResolver.E(instance.Parameters, "style")), ToothbrushRackParameterResolver.Count(instance.Parameters), instance.Outputs.Count, instance.ResultVersion);

    /// <summary>
    /// A null or unrecognised pose falls through to the bottom-pose key, which matches the
    /// "base-down" default in `ToothbrushRackPoseText`.
    /// </summary>
    internal static string ToothbrushRackOutputPoseKey(CadPartSetTemplateOutput output) => output.PrintPose switch
    {
        "front-down" => "Design.Output.Pose.FrontDown",
        "top-down" => "Design.Output.Pose.HeadphoneTop",
        "side-down" => "Design.Output.Pose.HeadphoneSide",
        _ => "Design.Output.Pose.HeadphoneBottom"
    };

    private string ToothbrushRackPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // A null pose is treated as "base-down" when building the measurement key, for example
        // "rack.overhang.base-down".
        var pose = output.PrintPose ?? "base-down";
        var over = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
        // A missing measurement defaults to 0. Values below 5 give the minor text, so 3 is minor,
        // while 12 shows the area text built from `R(12, 0)`.
        return CadTexts[ToothbrushRackOutputPoseKey(output)] + (over < 5 ? CadTexts["ToothbrushRack.Pose.Minor"] : CadTexts.Format("ToothbrushRack.Pose.Area", ToothbrushRackParameterResolver.R(over, 0)));
    }

    /// <summary>
    /// The reasons are de-duplicated and each is mapped to a "kind" + "Why." + reason key, then
    /// joined with the localized separator. For example, why ["a", "a", "b"] yields two reason
    /// texts, and an empty list adds nothing.
    /// </summary>
    private string ToothbrushRackStatusText(string kind, string value, IReadOnlyList<string> why)
        => CadTexts["ToothbrushRack.Status." + kind + "." + value] + (why.Count > 0 ? CadTexts.Format("ToothbrushRack.Status.Why", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], why.Distinct().Select(w => CadTexts["ToothbrushRack.Status." + kind + "Why." + w]))) : "");

    /// <summary>
    /// Returns "Water" when the style parameter read by `E` is "S03", and "Drain" for any other
    /// style.
    /// </summary>
    private static string ToothbrushRackWaterKind(CadPartSetTemplateInstance instance) => ToothbrushRackParameterResolver.E(instance.Parameters, "style") == "S03" ? "Water" : "Drain";
}
