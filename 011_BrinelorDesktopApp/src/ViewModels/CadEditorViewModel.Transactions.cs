/*
 * Handles the sponge rack part-set in the editor. It warms a background cache of parameter
 * evaluation, builds wireframe prisms as 3D polylines, and assembles the item card with its lines,
 * member chips and actions. It also runs copy, detach and delete on the whole suite. Before a
 * suite action, EnsureSpongeRackReadyAsync checks the open edit held in _srkEdit and may revert or
 * close it. Each action then re-reads the instance from _session, mutates it there, and refreshes
 * the object tree, preview, item card and viewport dimensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>菜单栏承载的异步衔接、编辑器事务流与剖切面板动作。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>后台预热参数求值缓存；Key 仍为当前预热键时才清除，过期任务不覆盖新任务。</summary>
    private async System.Threading.Tasks.Task WarmSpongeRackAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        // Evaluation runs on a thread-pool task. The listed exception types are swallowed, so a
        // failed evaluation still reaches the key clearing and refreshes below.
        try
        {
            await System.Threading.Tasks.Task.Run(() => SpongeRackParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
        }
        // A newer warm-up may have replaced _srkWarmKey while this one ran; comparing against this
        // call's key keeps a stale task from clearing the newer one.
        if (_srkWarmKey == key)
        {
            _srkWarmKey = null;
        }
        // These refreshes run whether evaluation succeeded or failed.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        if (_srkEdit is not null)
        {
            SchedulePreviewRefresh(true);
        }

        // The panel is rebuilt only when an edit is open and the cache now holds a result for
        // these exact parameters.
        if (_srkEdit is not null && SpongeRackParameterResolver.TryCached(parameters) is not null)
        {
            RefreshSpongeRackPanel();
        }
    }
    /// <summary>
    /// Yields a wireframe prism: the ring at z0 carrying the label, the same ring at z1 with no
    /// label, then four vertical edges. Enumeration is lazy, so an empty ring only fails, with an
    /// index error, once the edges are reached.
    /// </summary>
    private static IEnumerable<(CadVector3[] Pts, bool Closed, string Label, bool Danger)> SrkBox(
        IReadOnlyList<CadVector2> ring, double z0, double z1, string? label, bool danger)
    {
        yield return (ring.Select(q => new CadVector3(q.X, q.Y, z0)).ToArray(), true, label!, danger);
        yield return (ring.Select(q => new CadVector3(q.X, q.Y, z1)).ToArray(), true, null!, danger);
        for (var i = 0; i < 4; i++)
        {
            // Integer division spreads the four edge picks around the ring. A 10-point ring gives
            // indices 0, 2, 5 and 7; with fewer than four points some indices repeat.
            var q = ring[i * ring.Count / 4];
            yield return ([new CadVector3(q.X, q.Y, z0), new CadVector3(q.X, q.Y, z1)], false, null!, danger);
        }
    }
    /// <summary>
    /// Same prism shape, but the section lies in the YZ plane (section X becomes Y, section Y
    /// becomes Z) and is extruded from x0 to x1.
    /// </summary>
    private static IEnumerable<(CadVector3[] Pts, bool Closed, string Label, bool Danger)> SrkAlongX(
        IReadOnlyList<CadVector2> section, double x0, double x1, string label, bool danger)
    {
        yield return (section.Select(q => new CadVector3(x0, q.X, q.Y)).ToArray(), true, label, danger);
        yield return (section.Select(q => new CadVector3(x1, q.X, q.Y)).ToArray(), true, null!, danger);
        for (var i = 0; i < 4; i++)
        {
            var q = section[i * section.Count / 4];
            yield return ([new CadVector3(x0, q.X, q.Y), new CadVector3(x1, q.X, q.Y)], false, null!, danger);
        }
    }
    /// <summary>
    /// Same again with the section's X kept as X and its Y mapped to Z, extruded along Y from y0 to
    /// y1.
    /// </summary>
    private static IEnumerable<(CadVector3[] Pts, bool Closed, string Label, bool Danger)> SrkAlongY(
        IReadOnlyList<CadVector2> section, double y0, double y1, string label, bool danger)
    {
        yield return (section.Select(q => new CadVector3(q.X, y0, q.Y)).ToArray(), true, label, danger);
        yield return (section.Select(q => new CadVector3(q.X, y1, q.Y)).ToArray(), true, null!, danger);
        for (var i = 0; i < 4; i++)
        {
            var q = section[i * section.Count / 4];
            yield return ([new CadVector3(q.X, y0, q.Y), new CadVector3(q.X, y1, q.Y)], false, null!, danger);
        }
    }
    /// <summary>
    /// Builds the card for one member item of a suite. Single throws unless the item appears
    /// exactly once among the instance outputs.
    /// </summary>
    private DeskPlateItemCardViewModel SpongeRackItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A block reason becomes text; a non-null value disables editing and adds a warning notice
        // below.
        var block = _session.GetPartSetBlockReason(instance.InstanceId) is { } why ? PartSetBlockText(why, "B-LOCKED-MEMBER") : null;
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("SpongeRack.Card.SourceValue", SpongeRackDetail(instance)),
                "Design.SpongeRack.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("SpongeRack.Card.RoleValue",
                SpongeRackRoleName(output.Role),
                output.Revision ?? 1), "Design.SpongeRack.Card.Role")
        };
        // On a cache miss the summary lines below are built from whatever is available now, and a
        // warm-up is started. Its completion calls RefreshDeskPlateItemCard, which rebuilds this
        // card.
        if (SpongeRackParameterResolver.TryCached(instance.Parameters) is null)
        {
            WarmSpongeRack(instance.Parameters);
        }

        lines.AddRange(SpongeRackSummaryLines(instance));
        // The "N" format is 32 hex digits without hyphens, so the card shows the first 8 of them.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.SpongeRack.Card.ItemId"));
        // Editing needs both no block and closed template settings.
        var editAvailable = block is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (block is not null)
        {
            notices.Add(new(PpNoticeKind.Warning, block, "Design.SpongeRack.Card.Blocked"));
        }
        // A disabled action gets a null command. The last text argument is passed even when
        // enabled: the block reason, or the finish-session hint when only open template settings
        // disable editing.
        var actions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                editAvailable ? new AsyncRelayCommand(() => EditSpongeRackAsync(instance)) : null,
                "Design.SpongeRack.Card.EditTemplate", "soft",
                block ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["SpongeRack.Card.Output"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                    OpenDeskPlateOutputAsync([item.Id])) : null, "Output.Pick.All", "soft")
        };
        // Members gets one chip per output, labelled "v" plus the revision (1 when missing); the
        // final flag marks the chip of the item this card shows.
        return new()
        {
            Title = CadTexts.Format("SpongeRack.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(SpongeRackRoleName(o.Role),
                "v" + (o.Revision ?? 1), "Design.SpongeRack.Card.Member." + o.Role, null, o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = actions,
            SuiteActions =
            [
                new(CadTexts["SpongeRack.Card.Copy"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        RunSpongeRackActionAsync("copy", instance, item.Id)) : null,
                    "Design.SpongeRack.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        RunSpongeRackActionAsync("detach", instance, item.Id)) : null,
                    "Design.SpongeRack.Card.Detach", "ghost"),
                new(CadTexts["SpongeRack.Card.Delete"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        RunSpongeRackActionAsync("delete", instance, item.Id)) : null,
                    "Design.SpongeRack.Card.Delete", "danger")
            ]
        };
    }
    /// <summary>未完成的编辑不能带着它的仅预览尺寸退出；有快照就回正式版本，否则先处理再退出。</summary>
    private async Task<bool> EnsureSpongeRackReadyAsync(Guid instanceId, string action)
    {
        // Returns true when no edit is open, the edit belongs to another instance, or it can
        // already output. Otherwise the dialog decides, and any answer but "revert" cancels the
        // action.
        var edit = _srkEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }
        if (await DeskPlateDialog.AskAsync(CadTexts["SpongeRack.Card.NotReadyTitle"],
               CadTexts.Format("SpongeRack.Card.NotReadyBody", action), "continue",
               CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
               [("revert", edit.Committed is null
                   ? CadTexts["Template.Host.DiscardPreview"]
                   : CadTexts.Format("DoorSign.Card.RevertAndContinue",
                       edit.Committed.ResultVersion), "danger")]) != "revert")
        {
            return false;
        }
        // With no committed version there is nothing to revert to. The preview-only edit is closed
        // and the action still cancels.
        if (edit.Committed is null)
        {
            CloseSpongeRack();
            return false;
        }

        RevertSpongeRackToCommitted();
        // After reverting, the action may proceed if the edit is gone or can now output.
        return _srkEdit?.CanOutput ?? true;
    }
    private async Task RunSpongeRackActionAsync(
        string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            var instanceId = instance.InstanceId;
            // The action name picks the wording shown in the not-ready dialog; any name other than
            // delete or detach uses the copy wording.
            if (!await EnsureSpongeRackReadyAsync(
                    instanceId, CadTexts[action switch
                    {
                        "delete" => "SpongeRack.Card.Action.Delete",
                        "detach" => "Template.Card.DetachConfirm",
                        _ => "DeskPlate.Card.Action.Copy"
                    }]))
            {
                return;
            }

            // The dialog or a revert may have replaced the instance, so the current one is looked
            // up again, keeping the passed one when it is not found.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                ?? instance;
            switch (action)
            {
                case "copy":
                    var copied = await _session.CopyPartSetAsync(
                        instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.SpongeRack"]));
                    // The first output of the copy becomes the selection. An empty output list
                    // would raise ArgumentOutOfRangeException, which the ArgumentException filter
                    // below catches.
                    SelectDesignItems([copied.Outputs[0].ItemId]);
                    SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("SpongeRack.Card.Copied", copied.SuiteName), false);
                    break;
                case "detach":
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("SpongeRack.Card.DetachBody", instance.SuiteName), "detach",
                            CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }

                    // An open edit of this suite is closed before the session detaches the
                    // instance it points at.
                    if (_srkEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseSpongeRack();
                    }

                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["SpongeRack.Card.DeleteTitle"],
                            CadTexts.Format("SpongeRack.Card.DeleteBody", instance.SuiteName), "suite",
                            CadTexts["SpongeRack.Card.Delete"], []) != "suite")
                    {
                        return;
                    }

                    // Same ordering for delete: the edit is closed before the suite is removed.
                    if (_srkEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseSpongeRack();
                    }

                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("SpongeRack.Card.Deleted"), false);
                    // 套装已整组删除；兄弟零件不能再显示死按钮。
                    break;
            }

            // These refreshes run only after a completed action; a declined dialog or a caught
            // exception returns before them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a status message; any other propagates out
            // of the command.
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(ex)), false);
        }
    }
    private async Task<bool> InterceptSpongeRackMemberDeleteAsync(
        IReadOnlyCollection<Guid> itemIds)
    {
        // Selected ids are mapped to their sponge rack suites, deduplicated by instance so that
        // two members of one suite prompt only once.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "kitchen-bath.sponge-rack")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        // Returning false lets the caller carry on with its ordinary delete; true means this
        // method handled the sponge rack members.
        if (suites.Length == 0)
        {
            return false;
        }

        foreach (var suite in suites)
        {
            if (!await EnsureSpongeRackReadyAsync(
                    suite.InstanceId, CadTexts["SpongeRack.Card.Action.Delete"]))
            {
                // If the user cancels at the ready check, the remaining suites are skipped and
                // true is returned without the refresh at the end.
                return true;
            }
            // Declining this dialog skips only this suite; the loop goes on to the next one.
            if (await DeskPlateDialog.AskAsync(CadTexts["SpongeRack.Card.DeleteTitle"],
                    CadTexts.Format("SpongeRack.Card.DeleteBody", suite.SuiteName), "suite",
                    CadTexts["SpongeRack.Card.Delete"], []) == "suite")
            {
                try
                {
                    if (_srkEdit?.InstanceId == suite.InstanceId)
                    {
                        CloseSpongeRack();
                    }

                    await _session.DeletePartSetAsync(suite.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("SpongeRack.Card.Deleted"), false);
                }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
                {
                    // Unlike RunSpongeRackActionAsync, ArgumentException is not caught here.
                    SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(ex)), false);
                }
            }
        }

        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    internal string? SpongeRackOutputNote(CadDocument document, Guid itemId)
    {
        // Searches the given document rather than the live session, and returns null when the item
        // is not a member of a sponge rack suite.
        var instance = CadDesignSession.LocatePartSets(document).FirstOrDefault(
            x => x.Instance.TemplateId == "kitchen-bath.sponge-rack"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null)
        {
            return null;
        }

        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Takes the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise up to 8 of the mesh fingerprint: a 3-character geometry value falls back to
        // the mesh one.
        var fingerprint = output.GeometryFingerprint is { Length: >= 8 } f
            ? f[..8] : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        return CadTexts.Format("SpongeRack.Output.Member",
            SpongeRackRoleName(output.Role),
            output.Revision ?? 1, fingerprint,
            SpongeRackPoseText(instance, output));
    }
    /// <summary>
    /// Creates each block once per id, named "srk." plus the id, and reuses it on later calls.
    /// </summary>
    private DeskPlateBlockViewModel SrkBlock(string id)
        => _srkBlocks.TryGetValue(id, out var b) ? b : _srkBlocks[id] = new("srk." + id);
    /// <summary>
    /// Resets every display field so a reused block shows nothing from its previous content.
    /// </summary>
    private static void SrkClear(DeskPlateBlockViewModel block)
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
    /// Uses the static UiTexts, not the instance CadTexts, and reports the style choice name,
    /// output count and result version.
    /// </summary>
    internal static string SpongeRackDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("SpongeRack.Card.Detail",
            SpongeRackChoiceName("style", SpongeRackParameterResolver.E(instance.Parameters, "style")), instance.Outputs.Count, instance.ResultVersion);
    /// <summary>
    /// A missing print pose counts as base-down. back-down maps to the hang-back key except for
    /// style S03, and every unlisted pose maps to the bottom key.
    /// </summary>
    internal static string SpongeRackOutputPoseKey(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
        => (output.PrintPose ?? "base-down") switch
        {
            "top-down" => "Design.Output.Pose.HeadphoneTop",
            "back-down" when SpongeRackParameterResolver.E(instance.Parameters, "style") != "S03" => "SpongeRack.Pose.HangBack",
            "back-down" => "Design.Output.Pose.HeadphoneBack",
            _ => "Design.Output.Pose.HeadphoneBottom"
        };
    private string SpongeRackPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        var pose = output.PrintPose ?? "base-down";
        // Looks up the measurement role.overhang.pose. A missing value reads as 0 and so shows the
        // minor text; 5 or more shows the area, passed through R with 0.
        var overhang = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
        return CadTexts[SpongeRackOutputPoseKey(instance, output)] + (overhang < 5
            ? CadTexts["SpongeRack.Pose.Minor"]
            : CadTexts.Format("SpongeRack.Pose.Area", SpongeRackParameterResolver.R(overhang, 0)));
    }
    /// <summary>
    /// Builds the base text from kind and value and appends the reasons when there are any. For
    /// kind "Fit", value "Ok" and reason "gap", the keys are SpongeRack.Status.Fit.Ok and
    /// SpongeRack.Status.FitWhy.gap.
    /// </summary>
    private string SpongeRackStatusText(string kind, string value, IReadOnlyList<string> why)
        => CadTexts[$"SpongeRack.Status.{kind}.{value}"] + (why.Count > 0
            ? CadTexts.Format("SpongeRack.Status.Why",
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], why.Select(w => CadTexts[$"SpongeRack.Status.{kind}Why.{w}"]))) : "");
}
