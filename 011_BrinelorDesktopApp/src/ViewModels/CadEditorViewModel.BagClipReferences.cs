/*
 * Serves the bag clip part sets in the CAD editor: it builds the viewport guide outlines, builds
 * the member card with its output, copy, detach and delete commands, confirms member deletes, and
 * writes output notes. When a card is built and the parameter cache has no entry, it asks
 * WarmBagClip to evaluate. WarmBagClipAsync later refreshes dimensions, the card and the preview.
 * Each destructive command first passes EnsureBagClipReadyAsync against the open edit in _bgcEdit,
 * then calls _session, then refreshes the object tree, preview and card. The fields _bgcEdit,
 * _bgcWarmKey and _bgcBlocks are shared across these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using TorviNia.Core.Templates;
namespace Brinelor.Desktop.App.ViewModels;

/// <summary>创意 CAD 的应用侧状态和命令入口。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Key of the pending warm-up. WarmBagClipAsync clears it only when it still equals that run's
    /// key, so a key that has been replaced in the meantime is left in place.
    /// </summary>
    string? _bgcWarmKey;
    /// <summary>
    /// The bag clip guide outlines: the bag band over the bag span, then every part's two end
    /// sections (a cone part its rings). Parts named by a conflict or a crossing are danger
    /// outlines, the moving member's parts strong ones. The print view draws nothing.
    /// </summary>
    internal static IEnumerable<(CadVector3[] Path, bool Closed, string? Label, bool Danger, bool Strong)> BagClipReferences(BagClipModel model, string viewMode, int progress, double thicken)
    {
        // The print view gets no outlines at all, not even the bag band.
        if (viewMode == "print") yield break;
        // The band needs the bag in use, a span and a finite thickness. A NaN or infinite T skips
        // the band, but the parts are still drawn.
        if (model.Bag.Use && model.BagSpan is { } span && double.IsFinite(model.Bag.T))
        {
            // The stack is drawn thicken times its real thickness (1 real, 10 thick); S02 carries
            // it on top of the base, the other styles centred on Z = 0 like the bag dimensions.
            var t = model.Bag.T * thicken;
            // Example: T = 2 and thicken = 10 give t = 20. S02 spans Z 0..20, and any other style
            // spans Z -10..10.
            var z0 = model.Style == "S02" ? 0.0 : -t / 2;
            // A closed rectangle in the XZ plane at Y = 0, always strong. It is a danger outline
            // only when the status reports the bag as "bad".
            yield return ([new CadVector3(span.x0, 0, z0), new CadVector3(span.x1, 0, z0), new CadVector3(span.x1, 0, z0 + t), new CadVector3(span.x0, 0, z0 + t)],
                true, UiTexts["BagClip.Ref.Bag"], model.Status?.Bag == "bad", true);
        }
        // Both ends of every conflict and crossing go into one set, so a part named several times
        // is counted once. OfType drops ends that are not BagClipPart.
        var hit = model.Conflicts.SelectMany(c => new[] { c.A, c.B }).Concat(model.Cross.SelectMany(c => new[] { c.A, c.B })).OfType<BagClipPart>().ToHashSet();
        // With an ordinal comparer, roles that differ only in case count as separate members.
        var labelled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in model.Parts)
        {
            // The first part of each member carries the member's name.
            var label = labelled.Add(part.Role) ? BagClipRoleName(part.Role) : null;
            var danger = hit.Contains(part);
            // A cone part ('c') is drawn as one circle per ring at its x, centred on the X axis.
            // Only the first ring keeps the label.
            if (part.Axis == 'c')
            {
                foreach (var (x, r) in part.Rings)
                {
                    yield return (BagClipCircle(x, 0, 0, r), true, label, danger, part.Moving);
                    label = null;
                }
                continue;
            }
            // A profile with fewer than two points cannot form a section and is skipped.
            if (part.Outline.Length < 2) continue;
            // The 2D profile is placed at each end coordinate along the part's axis. Example: axis
            // 'y', a = 5 and q = (3, 4) give (3, 5, 4).
            foreach (var a in new[] { part.A0, part.A1 })
            {
                yield return (part.Outline.Select(q => part.Axis switch
                {
                    'x' => new CadVector3(a, q.X, q.Y),
                    'y' => new CadVector3(q.X, a, q.Y),
                    _ => new CadVector3(q.X, q.Y, a),
                }).ToArray(), true, label, danger, part.Moving);
                // Only the first end section carries the member label.
                label = null;
            }
        }
    }
    /// <summary>吧台夹成员的卡片: 来源/角色行、提示、输出命令与整套命令。</summary>
    DeskPlateItemCardViewModel BagClipItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // When the session reports a block reason for this instance, its text both disables
        // editing and becomes a warning notice.
        var block = _session.GetPartSetBlockReason(instance.InstanceId) is { } wb
            ? PartSetBlockText(wb, "B-LOCKED-MEMBER") : null;
        // Single throws if the item is not exactly one output of the instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("BagClip.Card.SourceValue", BagClipDetail(instance)), "Design.BagClip.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("BagClip.Card.RoleValue", BagClipRoleName(output.Role), output.Revision ?? 1), "Design.BagClip.Card.Role"),
        };
        // On a cache miss, the summary lines below are built from what is available now, and the
        // warm-up refreshes the card once evaluation finishes.
        if (BagClipParameterResolver.TryCached(instance.Parameters) is null)
        {
            WarmBagClip(instance.Parameters);
        }
        lines.AddRange(BagClipSummaryLines(instance));
        // The first 8 hex digits of the id in "N" format serve as a short id.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.BagClip.Card.ItemId"));
        // Editing is offered only without a block and while template settings are closed.
        // Otherwise the tooltip shows the block text or the finish-session text.
        var ready = block is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (block is not null)
        {
            notices.Add(new(PpNoticeKind.Warning, block, "Design.BagClip.Card.Blocked"));
        }
        if (BagClipParameterResolver.E(instance.Parameters, "style") == "S03")
        {
            notices.Add(new(PpNoticeKind.Info, CadTexts["BagClip.Card.Candidate"], "Design.BagClip.Card.Candidate"));
        }
        // With more than one output, the card offers a whole-suite output plus one output per
        // member. A single output offers just this item.
        var pair = instance.Outputs.Count > 1;
        var actions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"], ready
                ? new AsyncRelayCommand(() => EditBagClipAsync(instance, output.Role))
                : null, "Design.BagClip.Card.EditTemplate", "soft", block ?? CadTexts["Template.Card.FinishSessionFirst"]),
        };
        if (pair)
        {
            actions.Add(new(CadTexts["BagClip.Card.OutputSuite"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                    OpenDeskPlateOutputAsync(instance.Outputs.Select(o => o.ItemId).ToArray())) : null,
                "Output.Pick.All", "soft", ""));
            foreach (var member in instance.Outputs)
            {
                actions.Add(new(CadTexts.Format("BagClip.Card.OutputMember", BagClipRoleName(member.Role)),
                    CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                        OpenDeskPlateOutputAsync([member.ItemId])) : null,
                    "Output.Pick." + (member.Role switch { "rod" => "RodOnly", "sleeve" => "SleeveOnly", "base" => "BaseOnly", _ => "SliderOnly" }), "soft", ""));
            }
        }
        else
        {
            actions.Add(new(CadTexts["BagClip.Card.Output"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Output.Pick.All", "soft", ""));
        }
        // Commands are created only if CanModifyFormalDocument holds when the card is built.
        // Otherwise the button carries a null command.
        var suite = new List<DeskPlateAction>
        {
            new(CadTexts["BagClip.Card.CopySuite"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => RunBagClipActionAsync("copy", instance, item.Id)) : null,
                "Design.BagClip.Card.Copy", "ghost"),
        };
        if (pair)
        {
            suite.Add(new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => RunBagClipActionAsync("copy-geometry", instance, item.Id)) : null,
                "Design.BagClip.Card.CopyGeometry", "ghost"));
        }
        suite.Add(new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument
            ? new AsyncRelayCommand(() => RunBagClipActionAsync("detach", instance, item.Id)) : null,
            "Design.BagClip.Card.Detach", "ghost"));
        suite.Add(new(CadTexts["BagClip.Card.DeleteSuite"], CanModifyFormalDocument
            ? new AsyncRelayCommand(() => RunBagClipActionAsync("delete", instance, item.Id)) : null,
            "Design.BagClip.Card.Delete", "danger"));
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("BagClip.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(BagClipRoleName(o.Role), $"v{o.Revision ?? 1}",
                $"Design.BagClip.Card.Member.{o.Role}", pair ? new RelayCommand(() =>
                {
                    // Clicking a chip selects that member and then refreshes the tree, the preview
                    // and the card, so the card is rebuilt for the new member.
                    SelectDesignItems([o.ItemId]);
                    RefreshObjectTree();
                    SchedulePreviewRefresh(true);
                    RefreshDeskPlateItemCard();
                }) : null, o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = actions,
            SuiteActions = suite,
        };
    }
    /// <summary>破坏性命令共用的脏态闸门(plan_52 R2-6);返回 false 即已调和或取消,调用方直接 return。</summary>
    async Task<bool> EnsureBagClipReadyAsync(Guid instanceId, string action)
    {
        var edit = _bgcEdit;
        // The gate passes when there is no open edit, when the edit belongs to another instance,
        // or when the edit can already output.
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }
        // The revert option reads "discard preview" when nothing is committed, and otherwise names
        // the committed result version.
        var pick = await DeskPlateDialog.AskAsync(
            CadTexts["BagClip.Card.NotReadyTitle"],
            CadTexts.Format("BagClip.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"], [
                ("revert", edit.Committed is null
                    ? CadTexts["Template.Host.DiscardPreview"]
                    : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        // Any answer other than revert, including "continue", returns false, and the caller stops.
        if (pick != "revert")
        {
            return false;
        }
        // With nothing committed, reverting means closing the editor. The gate still returns
        // false, so the command does not run.
        if (edit.Committed is null)
        {
            CloseBagClip();
            return false;
        }
        RevertBagClipToCommitted();
        // After the revert, the gate passes if the edit can now output or the editor has gone
        // away.
        return _bgcEdit?.CanOutput ?? true;
    }
    /// <summary>成员卡命令:复制整套 / 复制单成员独立 / 拆回普通几何 / 删除整套。</summary>
    async Task RunBagClipActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // copy and copy-geometry share the copy label in the gate dialog.
            if (!await EnsureBagClipReadyAsync(instance.InstanceId,
                    CadTexts[action switch { "delete" => "BagClip.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }]))
            {
                return;
            }
            // The instance is reloaded from the session, because the gate may have reverted it. If
            // it is no longer found, the passed instance is used.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    // The copy takes the next free suite name from the default bag clip name, and
                    // its first output is selected.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.BagClip"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("BagClip.Host.Copied", copy.SuiteName));
                    break;
                case "copy-geometry":
                    var g = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([g]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                case "detach":
                    // Declining the confirmation returns before the refresh steps below.
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                        CadTexts.Format("BagClip.Card.DetachBody", instance.SuiteName),
                        "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }
                    // The open editor for this instance is closed before the session detaches it.
                    if (_bgcEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseBagClip();
                    }
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["BagClip.Card.DeleteTitle"],
                        CadTexts.Format("BagClip.Card.DeleteBody", instance.SuiteName),
                        "suite", CadTexts["BagClip.Card.DeleteSuite"], []) != "suite")
                    {
                        return;
                    }
                    if (_bgcEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseBagClip();
                    }
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("BagClip.Card.Deleted"));
                    break;
            }
            // These refreshes run after every branch that completes, including an unknown action
            // string.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a status message; any other exception
            // propagates.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
        }
    }
    /// <summary>拦截对吧台夹成员的删除(plan_52 R5-15, 对齐门板的 InterceptDoorSignDelete)。不拦
    /// 就静默落空又被刷新"复活"(S12) — 现在给两种明确选择: 删整套(联动 EditSession, 同拆回)
    /// 或仅删成员(拆回普通几何, 去掉成员卡)。返回 false = 非吧台夹成员, 调用方继续普通删除。</summary>
    async Task<bool> InterceptBagClipMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Selected ids are mapped to their bag clip instances, one entry per instance.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "kitchen-bath.bag-clip")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        // With no bag clip member selected, false lets the caller run its normal delete.
        if (suites.Length == 0)
        {
            return false;
        }
        foreach (var suite in suites)
        {
            // The delete counts as whole when every output of the suite is selected. Whole deletes
            // ask for confirmation, and partial ones offer keep, delete suite or detach.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // 脏态闸门(plan_52 R2-6):删除/拆回是破坏性的——不问直接删就吞掉用户的未提交编辑。
            if (!await EnsureBagClipReadyAsync(suite.InstanceId, CadTexts["BagClip.Card.Action.Delete"]))
            {
                // A refused gate returns true at once. The remaining suites are skipped, and the
                // refresh below does not run.
                return true;
            }
            // Only the first selected member's role appears in the partial-delete message.
            var role = BagClipRoleName(suite.Outputs.First(o => itemIds.Contains(o.ItemId)).Role);
            var pick = whole
                ? await DeskPlateDialog.AskAsync(CadTexts["BagClip.Card.DeleteTitle"],
                    CadTexts.Format("BagClip.Card.DeleteBody", suite.SuiteName),
                    "suite", CadTexts["BagClip.Card.DeleteSuite"], [])
                : await DeskPlateDialog.AskAsync(CadTexts["BagClip.Card.DeleteMemberTitle"],
                    CadTexts.Format("BagClip.Card.DeleteMemberBody", suite.SuiteName, role),
                    "keep", CadTexts["DeskPlate.Card.Keep"],
                    [("suite", CadTexts["BagClip.Card.DeleteSuite"], "danger"),
                        ("detach", CadTexts["BagClip.Card.DetachEllipsis"], "soft")]);
            try
            {
                // keep, or any other answer, leaves this suite untouched.
                if (pick == "suite")
                {
                    if (_bgcEdit?.InstanceId == suite.InstanceId)
                    {
                        CloseBagClip();
                    }
                    await _session.DeletePartSetAsync(suite.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("BagClip.Card.Deleted"));
                }
                else if (pick == "detach")
                {
                    // Detach goes through RunBagClipActionAsync, which runs the gate again and
                    // asks its own detach confirmation. It uses the first selected id that belongs
                    // to this suite.
                    await RunBagClipActionAsync("detach", suite, itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // Only these two exception types become a status message here; any other exception
                // propagates to the caller.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // The refresh runs once after all suites. Returning true tells the caller not to run its
        // normal delete.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }
    /// <summary>
    /// Builds the output note for an item from the given document, not the session. It returns null
    /// when the item is not a bag clip member.
    /// </summary>
    internal string? BagClipOutputNote(CadDocument document, Guid itemId)
    {
        var instance = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(e => e.Instance.TemplateId == "kitchen-bath.bag-clip" && e.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null)
        {
            return null;
        }
        var member = instance.Outputs.First(o => o.ItemId == itemId);
        // The state shows the first 8 characters of the geometry fingerprint when it has at least
        // 8, otherwise at most 8 of the mesh fingerprint. Example: a geometry fingerprint "abc"
        // falls back to the mesh one.
        var state = member.GeometryFingerprint is { Length: >= 8 } g ? g[..8] : member.MeshFingerprint[..Math.Min(8, member.MeshFingerprint.Length)];
        var text = CadTexts.Format("BagClip.Output.Member", BagClipRoleName(member.Role), member.Revision ?? 1, state, BagClipPoseText(instance, member));
        // For a pair, the note adds the other member's role and revision, where null counts as 1.
        var other = instance.Outputs.FirstOrDefault(o => o.ItemId != itemId);
        if (other is not null)
        {
            text += CadTexts.Format("BagClip.Output.Pair", BagClipRoleName(other.Role), other.Revision ?? 1);
        }
        // The body role also gets the candidate note.
        if (member.Role == "body")
        {
            text += CadTexts["BagClip.Output.Candidate"];
        }
        return text;
    }
    /// <summary>后台求值吧台夹模型, 完成后刷新尺寸、卡片和预览。</summary>
    async Task WarmBagClipAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        try
        {
            // Evaluation runs on the thread pool. The listed exceptions are swallowed, so the
            // refreshes below still run after a failed evaluation.
            await System.Threading.Tasks.Task.Run(() => BagClipParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
        }
        if (_bgcWarmKey == key)
        {
            _bgcWarmKey = null;
        }
        // Dimensions and the card are refreshed whether or not evaluation succeeded.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        if (_bgcEdit is not null)
        {
            SchedulePreviewRefresh(true);
        }
        // The panel is refreshed only while editing and only if evaluation left a cached result.
        if (_bgcEdit is not null && BagClipParameterResolver.TryCached(parameters) is not null)
        {
            RefreshBagClipPanel();
        }
    }
    /// <summary>按 id 取得或新建吧台夹卡片的块视图模型。</summary>
    DeskPlateBlockViewModel BgcBlock(string id) => _bgcBlocks.TryGetValue(id, out var block) ? block : _bgcBlocks[id] = new("bgc." + id);
}
