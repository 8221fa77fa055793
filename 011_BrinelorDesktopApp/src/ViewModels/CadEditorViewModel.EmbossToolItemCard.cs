/*
 * Builds the desk-plate item card for one member of an emboss-tool part set and runs the actions
 * that card offers. EmbossToolItemCard reads the instance, its outputs and the session's block
 * reason to assemble the card's lines, notices, action buttons and member chips, and its commands
 * call back into the async methods below. Card actions and viewport deletes both pass through
 * EnsureEmbossToolReadyAsync first, which only intervenes when the open edit (_emtEdit) belongs to
 * the same instance. After a change, the object tree, preview and card are refreshed. The pose
 * helpers turn resolver output into resource keys and display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

    /// <summary>把一件坯料的手艺卡打包成甲板卡（<see cref="DeskPlateItemCardViewModel"/>）。</summary>
    private DeskPlateItemCardViewModel EmbossToolItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A block reason from the session becomes display text under code "B-LOCKED-MEMBER". A
        // null result means the set is unblocked; this value later decides canEdit and supplies
        // the edit button's disabled reason.
        string? blocked = _session.GetPartSetBlockReason(instance.InstanceId) is { } r ? PartSetBlockText(r, "B-LOCKED-MEMBER") : null;
        // Single throws unless exactly one output carries this item id, so the item must be a
        // member of the instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = EmbossToolIdentityOf(instance);
        // The role line shows the first 8 hex digits of the item id ("N" gives 32 digits with no
        // hyphens) and shows revision 1 when Revision is null.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], EmtF("Design.EmbossTool.Card.SourceValue", EmbossToolDetail(instance)), "Design.EmbossTool.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], EmtF("Design.EmbossTool.Card.RoleValue", item.Id.ToString("N")[..8], EmbossToolRoleName(output.Role), output.Revision ?? 1), "Design.EmbossTool.Card.Role")
        };
        // Only the first tuple element of the migration log is read. When it has entries, only the
        // last one ([^1]) is shown, and a missing RuleFrom falls back to its default value.
        if (TorviNia.Core.Templates.EmbossToolParameterResolver.MigrationLog(instance.Parameters).Item1 is { Count: > 0 } migrations)
        {
            var migrationLatest = migrations[^1];
            lines.Add(new(EmtT("Design.EmbossTool.Card.Migration"),
                EmtF("Design.EmbossTool.Card.MigrationValue", EmbossToolRuleName(migrationLatest.RuleFrom.GetValueOrDefault()), EmbossToolRuleName(migrationLatest.RuleTo),
                    migrationLatest.InstanceFrom, migrationLatest.InstanceTo),
                "Design.EmbossTool.Card.Migration"));
        }
        bool idle = EmbossToolSavedModel(instance) is null; // 已经算过就复用
        if (idle) WarmEmbossTool(instance);                 // 给卡片一份按当前配方算出来的读数
        // These builders run after the warm-up above, so the card reads the values the warm-up
        // produced.
        lines.AddRange(BuildEmbossToolCardLines(instance));
        lines.AddRange(EmbossToolSummaryLines(instance));
        lines.AddRange(EmbossToolItemCardReadings(instance));// 这颗坯料现在的实测
        if (EmbossToolLastOutput(instance.InstanceId, item.Id) is { } last)
            lines.Add(new(EmtT("Design.EmbossTool.Card.LastOutput"), last, "Design.EmbossTool.Card.LastOutput"));
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.EmbossTool.Card.ItemId"));
        // Editing needs both no block and closed template settings. The button is still built with
        // a null command, so its disabled reason is shown instead.
        bool canEdit = blocked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked is not null) notices.Add(new(Controls.PpNoticeKind.Warning, blocked, "Design.EmbossTool.Card.Blocked"));
        // The identity notice is a Warning only for state "invalid" and Info otherwise. Its text
        // prefers the current problem text and falls back to the identity text.
        if (!identity.Ready) notices.Add(new(identity.State == "invalid" ? Controls.PpNoticeKind.Warning : Controls.PpNoticeKind.Info,
            EmbossToolCurrentProblemText(instance) ?? EmbossToolIdentityText(identity),
            "Design.EmbossTool.Card.Identity"));
        // This unverified notice is added to every card, whatever the identity or block state.
        notices.Add(new(Controls.PpNoticeKind.Info, EmbossToolPhraseText("realUnverified", []), "Design.EmbossTool.Card.RealUnverified"));
        // A set with more than one output gets the roller layer text; a single output gets the
        // plate text.
        var layer = EmtT(instance.Outputs.Count > 1 ? "Design.EmbossTool.Card.LayerRoller" : "Design.EmbossTool.Card.LayerPlate");
        notices.Add(new(Controls.PpNoticeKind.Info, layer, "Design.EmbossTool.Card.Layer"));
        var primary = new List<DeskPlateAction>
        {
            // 停用时仍显示入口：不可用原因在卡片上可见，而不是让按钮消失。
            new(CadTexts["Template.Card.EditTemplate"], canEdit ? new AsyncRelayCommand(() => EditEmbossToolAsync(instance)) : null, "Design.EmbossTool.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"])
        };
        if (instance.Outputs.Count > 1)
        {
            // 两块坯料：既可整套输出，也可分别输出。
            primary.Add(new(EmtT("Design.EmbossTool.Card.OutputSuite"), CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([.. instance.Outputs.Select(o => o.ItemId)])) : null, "Output.Pick.All", "soft", ""));
            // Each member gets its own output button. Role "roller" maps to RollerOnly, and every
            // other role maps to YokeOnly.
            foreach (var member in instance.Outputs)
                primary.Add(new(EmtF("Design.EmbossTool.Card.OutputMember", EmbossToolRoleName(member.Role)),
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([member.ItemId])) : null,
                    member.Role == "roller" ? "Output.Pick.RollerOnly" : "Output.Pick.YokeOnly", "soft", ""));
        }
        else
        {
            primary.Add(new(EmtT("Design.EmbossTool.Card.Output"), CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Output.Pick.All", "soft", ""));
        }
        // Insert(0) places identity confirmation ahead of the edit button. It needs both canEdit
        // and CanModifyFormalDocument, and reuses the same disabled reason as edit.
        if (EmbossToolNeedsMigration(identity))
        {
            primary.Insert(0, new(EmtT("Design.EmbossTool.Identity.ConfirmAction"),
                canEdit && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmEmbossToolIdentityFromCardAsync(instance)) : null,
                "Design.EmbossTool.Card.ConfirmIdentity", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // The suite buttons share one rule: their command is null whenever the formal document
        // can't be modified. Only delete gets the "danger" style.
        var suite = new List<DeskPlateAction>
        {
            // 套件级动作：复制整套 / 只复制本件几何 / 拆开作品 / 整套删除。
            new(EmtT("Design.EmbossTool.Card.Copy"), CanModifyFormalDocument ? new AsyncRelayCommand(() => RunEmbossToolActionAsync("copy", instance, item.Id)) : null, "Design.EmbossTool.Card.Copy", "ghost", ""),
            new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunEmbossToolActionAsync("copy-geometry", instance, item.Id)) : null, "Design.EmbossTool.Card.CopyGeometry", "ghost", ""),
            new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunEmbossToolActionAsync("detach", instance, item.Id)) : null, "Design.EmbossTool.Card.Detach", "ghost", ""),
            new(EmtT("Design.EmbossTool.Card.Delete"), CanModifyFormalDocument ? new AsyncRelayCommand(() => RunEmbossToolActionAsync("delete", instance, item.Id)) : null, "Design.EmbossTool.Card.Delete", "danger", "")
        };
        // Member chips appear only for multi-output sets. The current item's chip has no command
        // and is flagged current. Observation chips are appended in both cases.
        return new DeskPlateItemCardViewModel
        {
            Title = EmtF("Design.EmbossTool.Card.Title", instance.SuiteName),
            Lines = lines,
            Members =
            [
                // 选中的一端标为当前，点另一端才移动选区。
                .. instance.Outputs.Count > 1
                    ? instance.Outputs.Select(o => new DeskPlateChip(EmbossToolRoleName(o.Role), "v" + (o.Revision ?? 1),
                        "Design.EmbossTool.Card.Member." + o.Role,
                        o.ItemId == item.Id ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])), o.ItemId == item.Id))
                    : Array.Empty<DeskPlateChip>(),
                .. EmbossToolObservationChips(instance)
            ],
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions = suite
        };
    }

    /// <summary>卡片上的身份确认：必要时先打开编辑，再确认身份。</summary>
    private async Task ConfirmEmbossToolIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        // If the edit open for this instance is not this one, it is opened first.
        if (_emtEdit?.InstanceId != instance.InstanceId)
            await EditEmbossToolAsync(instance);
        // Opening can end without this instance's edit being open, so the check is repeated before
        // confirming.
        if (_emtEdit?.InstanceId != instance.InstanceId) return;
        await ConfirmEmbossToolIdentityAsync();
    }

    /// <summary>
    /// 入口兜底：先过生命周期关口；若编辑仍不可输出，就只问是否还原到已提交。
    /// </summary>
    private async Task<bool> EnsureEmbossToolReadyAsync(Guid instanceId, string action)
    {
        // The edit is captured locally so that, after the await below, the code can tell whether
        // _emtEdit was replaced.
        var edit = _emtEdit;
        // With no open edit for this instance there is nothing to guard, and the action may
        // proceed.
        if (edit is null || edit.InstanceId != instanceId) return true;
        // The action aborts if the lifecycle gate refuses, or if a different edit took over during
        // the gate.
        if (!await PassEmbossToolLifecycleGateAsync(action) || !ReferenceEquals(edit, _emtEdit)) return false;
        if (edit.CanOutput) return true;
        // The edit can't output, so its build is stopped before the question is shown.
        StopEmbossToolBuildForAsk(edit);
        // Only "revert" lets the action go on; "continue" and a dismissal both return false. The
        // revert label names the committed result version when one exists, and otherwise offers to
        // discard the preview.
        var choice = await AskEmbossToolAsync(EmtT("Design.EmbossTool.Card.NotReadyTitle"),
            EmtF("Design.EmbossTool.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is not null ? CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion) : CadTexts["Template.Host.DiscardPreview"], "danger")]);
        if (choice != "revert") return false;
        // With nothing committed, reverting means closing the editor, and the action still does
        // not run.
        if (edit.Committed is null) { CloseEmbossTool(); return false; }
        RevertEmbossToolToCommitted();
        // The action proceeds only if the reverted edit can output. If no edit remains, ?? true
        // lets it proceed.
        return _emtEdit?.CanOutput ?? true;
    }

    /// <summary>手艺卡自己的动作钮入口：先守入口，再按动作执行。</summary>
    private async Task RunEmbossToolActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            var instanceId = instance.InstanceId;
            // The gate's label is the delete text, the detach text, or the copy text for any other
            // action.
            if (!await EnsureEmbossToolReadyAsync(instanceId, EmtT(action switch { "delete" => "Design.EmbossTool.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" })))
                return;
            // The instance is re-read from the session, because the gate's awaits may have
            // reverted or replaced it. If the set is no longer found, the passed instance is kept.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    {
                        var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(EmtT("Design.EmbossTool.DefaultName")));
                        // A copy can have several outputs; only its first one is selected.
                        SelectDesignItems([copy.Outputs[0].ItemId]);
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(EmtF("Design.EmbossTool.Card.Copied", copy.SuiteName)));
                        break;
                    }
                case "copy-geometry":
                    {
                        // When the freeze check returns text, the text is shown and the method
                        // returns, which skips the refreshes below.
                        var block = EmbossToolFreezeBlock(instance);
                        if (block is not null) { SetCadDisplayStatus(DesktopDisplayMessage.Raw(block)); return; }
                        var copy = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                        SelectDesignItems([copy]);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                        break;
                    }
                case "detach":
                    {
                        var block = EmbossToolFreezeBlock(instance);
                        if (block is not null) { SetCadDisplayStatus(DesktopDisplayMessage.Raw(block)); return; }
                        if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                            EmtF("Design.EmbossTool.Card.DetachBody", instance.SuiteName),
                            "detach", CadTexts["Template.Card.DetachConfirm"], [], details: EmbossToolDetachDetails()) != "detach")
                            return;
                        // An editor open on this set is closed before the set is detached, so the
                        // edit is not left on a set that has changed.
                        if (_emtEdit?.InstanceId == instance.InstanceId) CloseEmbossTool();
                        await _session.DetachPartSetAsync(instance.InstanceId);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                        break;
                    }
                case "delete":
                    {
                        var details = EmbossToolDeleteDetails(instance);
                        if (await DeskPlateDialog.AskAsync(EmtT("Design.EmbossTool.Card.DeleteTitle"),
                            EmtF("Design.EmbossTool.Card.DeleteBody", instance.SuiteName), "suite", EmtT("Design.EmbossTool.Card.Delete"), [], details: details) != "suite")
                            return;
                        // As with detach, an editor open on this set is closed before the set is
                        // deleted.
                        if (_emtEdit?.InstanceId == instance.InstanceId) CloseEmbossTool();
                        await _session.DeletePartSetAsync(instance.InstanceId);
                        ClearDesignItemSelection();
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(EmtT("Design.EmbossTool.Card.Deleted")));
                        break;
                    }
            }
            // The refreshes run only when a case ends with break; returns from gates, cancelled
            // dialogs or freeze blocks skip them. An unknown action string matches no case and
            // still reaches the refreshes.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException ex)
        {
            // Block exceptions are shown through the same block text formatter, using their
            // message and code.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(ex.Message, ex.Code)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only InvalidOperationException, InvalidDataException and ArgumentException reach
            // this status message; any other exception propagates.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
        }
    }

    /// <summary>
    /// 直接在视口里删了 emboss 坯料：先问是不是要删整颗作品；要是就连包装一起删。
    /// </summary>
    private async Task<bool> InterceptEmbossToolMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Ids map to their part sets, and only "craft.emboss-tool" instances are kept. DistinctBy
        // means deleting both members of one set asks only once.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>().Where(i => i.TemplateId == "craft.emboss-tool")
            .DistinctBy(i => i.InstanceId).ToArray();
        // False means the delete is not taken over here, because no emboss-tool set was involved.
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // A failed gate returns true for the whole batch, so later sets are neither asked
            // about nor deleted, and the refreshes are skipped.
            if (!await EnsureEmbossToolReadyAsync(suite.InstanceId, EmtT("Design.EmbossTool.Card.Action.Delete"))) return true;
            // Declining skips only this set; the loop moves on to the next one.
            if (await DeskPlateDialog.AskAsync(EmtT("Design.EmbossTool.Card.DeleteTitle"),
                EmtF("Design.EmbossTool.Card.DeleteBody", suite.SuiteName), "suite", EmtT("Design.EmbossTool.Card.Delete"), [],
                details: EmbossToolDeleteDetails(suite)) != "suite") continue;
            try
            {
                // This catch handles only two exception types, unlike the card actions, so an
                // ArgumentException from the delete escapes here.
                if (_emtEdit?.InstanceId == suite.InstanceId) CloseEmbossTool();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(EmtT("Design.EmbossTool.Card.Deleted")));
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // These refreshes and the true result follow even if the user declined every set.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>某个角色的成员姿态。</summary>
    private static string EmbossToolMemberPose(CadPartSetTemplateInstance instance, string role)
        => TorviNia.Core.Templates.EmbossToolParameterResolver.Pose(instance.Parameters, role);

    /// <summary>
    /// 成员输出姿态的资源键。
    /// </summary>
    internal static string EmbossToolOutputPoseKey(CadPartSetTemplateInstance instance, string role)
        => TorviNia.Core.Templates.EmbossToolParameterResolver.ResourceKey(
            "pose." + role + "." + EmbossToolMemberPose(instance, role));

    /// <summary>
    /// Combines the localized pose name, the "out.rot" parameter rounded to 2 places by the
    /// resolver, and the member's three print coordinates. A missing measurement key gives its
    /// default value.
    /// </summary>
    private string EmbossToolPoseText(CadPartSetTemplateInstance instance, string role)
    {
        // The role prefixes the measurement keys; for example, role "roller" reads
        // "roller.print.x", "roller.print.y" and "roller.print.z".
        var p = instance.Parameters; var m = instance.Measurements;
        return EmtF("Design.EmbossTool.Pose.Value", EmbossToolPoseName(role, EmbossToolMemberPose(instance, role)),
            TorviNia.Core.Templates.EmbossToolParameterResolver.R(TorviNia.Core.Templates.EmbossToolParameterResolver.N(p, "out.rot"), 2),
            EmtT3([m.GetValueOrDefault(role + ".print.x"), m.GetValueOrDefault(role + ".print.y"), m.GetValueOrDefault(role + ".print.z")]));
    }
}
