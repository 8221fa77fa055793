/*
 * Builds the item card for a part of a stencil part set, and runs the card's copy, detach and
 * delete actions. StencilItemCard takes the session's part-set instance and the editor fields
 * _stcEdit, _stcViewMode and _stcProgress, and turns them into lines, notices, view chips and
 * action buttons. An action that is not allowed gets a null command, so its button is disabled.
 * Before a copy, detach or delete, EnsureStencilReadyAsync checks any open edit of the same
 * instance and may ask the user to revert or discard it. After a change, the object tree, preview,
 * card and viewport dimensions are refreshed. StencilOutputNote builds a separate output summary
 * from the cached evaluation, the pose settings and the last output.
 */
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Slicing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{

    /// <summary>
    /// The item must be one of the instance's outputs. The card is rebuilt from current session and
    /// editor state on each call, so nothing here is cached between refreshes.
    /// </summary>
    private DeskPlateItemCardViewModel StencilItemCard(TorviNia.Core.Models.CadDesignItem item, TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        // A non-null block reason disables editing and is reused as the disabled-reason text of
        // the edit and confirm-identity buttons.
        string? memberBlock = _session.GetPartSetBlockReason(instance.InstanceId) is { } blocked
            ? PartSetBlockText(blocked, "B-LOCKED-MEMBER")
            : null;
        // Single throws if the item is not among the instance outputs or appears more than once.
        var member = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identityState = StencilIdentityOf(instance);
        // The role line shows the first 8 hex digits of the item id (the "N" format has no
        // hyphens) and the revision, with 1 used when the revision is null.
        var lines = new System.Collections.Generic.List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("Design.Stencil.Card.SourceValue", StencilDetail(instance)), "Design.Stencil.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("Design.Stencil.Card.RoleValue", item.Id.ToString("N")[..8], StencilRoleName(member.Role), member.Revision ?? 1), "Design.Stencil.Card.Role")
        };
        // Only the most recent migration entry is shown, and a null source rule is shown as rule
        // 0.
        if (TorviNia.Core.Templates.StencilParameterResolver.MigrationLog(instance.Parameters).Item1 is { Count: > 0 } migration)
        {
            var last = migration[migration.Count - 1];
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Card.Migration"], CadTexts.Format("Design.Stencil.Card.MigrationValue", StencilRuleName(last.RuleFrom ?? 0), StencilRuleName(last.RuleTo), last.InstanceFrom, last.InstanceTo), "Design.Stencil.Card.Migration"));
        }
        // When no saved model exists yet, warming is started so that a later refresh can show
        // summary and path details.
        if (StencilSavedModel(instance) is null)
        {
            WarmStencil(instance);
        }
        lines.AddRange(StencilSummaryLines(instance));
        // Path lines are shown only in "path" view with no edit session open. Progress is a
        // percentage turned into a fraction, so 40 becomes 0.4.
        if (_stcEdit is null && _stcViewMode == "path" && StencilSavedModel(instance)?.Relations is { } relationModel)
        {
            var at = TorviNia.Geometry.Templates.Stencil.StencilProcess.PathAt(relationModel, _stcProgress / 100.0);
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Path.Current"], StencilArgumentText(TorviNia.Geometry.Templates.Stencil.StencilProcess.PathAtText(at)), "Design.Stencil.Card.PathCurrent"));
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Path.Pose"], StencilPoseNow(at), "Design.Stencil.Card.PathPose"));
        }
        if (StencilLastOutput(instance.InstanceId, item.Id) is { } lastOutput)
        {
            lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Card.LastOutput"], lastOutput, "Design.Stencil.Card.LastOutput"));
        }
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.Stencil.Card.ItemId"));
        // Editing needs both no block on the part set and a closed template settings panel.
        var editEnabled = memberBlock is null && !IsTemplateSettingsOpen;
        var notices = new System.Collections.Generic.List<DeskPlateNotice>();
        if (memberBlock is not null)
        {
            notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Warning, memberBlock, "Design.Stencil.Card.Blocked"));
        }
        // An identity state of "invalid" raises a danger notice and any other non-ready state
        // raises a warning. The current problem text is preferred over the generic identity text.
        if (!identityState.Ready)
        {
            notices.Add(new DeskPlateNotice(identityState.State == "invalid" ? Controls.PpNoticeKind.Danger : Controls.PpNoticeKind.Warning, StencilCurrentProblemText(instance) ?? StencilIdentityText(identityState), "Design.Stencil.Card.Identity"));
        }
        // This informational notice is added on every card, whatever the block or identity state.
        notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Info, StencilPhraseText("realUnverified", []), "Design.Stencil.Card.RealUnverified"));
        // The fifth argument of the edit action is the reason shown while it is disabled. Output
        // depends only on CanModifyFormalDocument, not on the block state.
        var primary = new System.Collections.Generic.List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"], editEnabled ? new AsyncRelayCommand(() => EditStencilAsync(instance, default)) : null, "Design.Stencil.Card.EditTemplate", "soft", memberBlock ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["Design.Stencil.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { item.Id }, default)) : null, "Output.Pick.All", "soft")
        };
        // The confirm-identity action goes first, ahead of the edit action. It needs both
        // editEnabled and CanModifyFormalDocument.
        if (StencilNeedsMigration(identityState))
        {
            primary.Insert(0, new DeskPlateAction(CadTexts["Design.Stencil.Identity.ConfirmAction"], editEnabled && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmStencilIdentityFromCardAsync(instance)) : null, "Design.Stencil.Card.ConfirmIdentity", "soft", memberBlock ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // All three suite actions go through RunStencilActionAsync, keyed by an action string that
        // selects the switch branch there.
        var suite = new System.Collections.Generic.List<DeskPlateAction>
        {
            new(CadTexts["Design.Stencil.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStencilActionAsync("copy", instance, item.Id)) : null, "Design.Stencil.Card.Copy", "ghost"),
            new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStencilActionAsync("detach", instance, item.Id)) : null, "Design.Stencil.Card.Detach", "ghost"),
            new(CadTexts["Design.Stencil.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStencilActionAsync("delete", instance, item.Id)) : null, "Design.Stencil.Card.Delete", "danger")
        };
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Design.Stencil.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = StencilObservationChips(instance),
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions = suite
        };
    }
    /// <summary>
    /// There is one chip per view mode, and the chip for the current mode is marked selected. While
    /// an edit session is open the chips have no command and none is selected, so the view mode
    /// cannot change mid-edit.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<DeskPlateChip> StencilObservationChips(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        var chips = StencilViewModes.Select(mode => new DeskPlateChip(StencilViewName(mode), "", "Design.Stencil.Card.View." + mode, _stcEdit is null ? new RelayCommand(() => SetStencilViewMode(mode)) : null, _stcEdit is null && mode == _stcViewMode)).ToList();
        if (_stcEdit is null && _stcViewMode == "path" && StencilSavedModel(instance)?.Relations is { } model)
        {
            // In path view a chip is added per path step, labelled with its percentage. For
            // example a step at 50 reads "50%", sets progress to 50 and is selected when
            // _stcProgress equals 50.
            chips.AddRange(StencilPathActions(model).Select(a => new DeskPlateChip(CadTexts["Design.Stencil.Step." + a.Item1], a.Item2.ToString() + "%", "Design.Stencil.Card.Step." + a.Item1, new RelayCommand(() => SetStencilProgress(a.Item2)), _stcProgress == a.Item2)));
        }
        return chips;
    }
    /// <summary>
    /// Confirming identity needs an edit session on this instance, so one is opened first if
    /// another instance, or none, is being edited.
    /// </summary>
    private async System.Threading.Tasks.Task ConfirmStencilIdentityFromCardAsync(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        if (_stcEdit?.InstanceId != instance.InstanceId)
        {
            await EditStencilAsync(instance);
        }
        // The edit may still not be open after the await, for example if opening was refused, so
        // the check is repeated before confirming.
        if (_stcEdit?.InstanceId != instance.InstanceId)
        {
            return;
        }
        await ConfirmStencilIdentityAsync();
    }
    /// <summary>
    /// Returns true when the action may go ahead. An edit session on a different instance, or none
    /// at all, never blocks it.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureStencilReadyAsync(System.Guid instanceId, string action)
    {
        var edit = _stcEdit;
        if (edit is null || edit.InstanceId != instanceId)
        {
            return true;
        }
        // The reference check catches an edit session that was replaced or closed while the gate
        // was awaited, and cancels the action.
        if (!await PassStencilLifecycleGateAsync(action) || !ReferenceEquals(edit, _stcEdit))
        {
            return false;
        }
        if (edit.CanOutput)
        {
            return true;
        }
        // Only the "revert" answer continues. Its label depends on whether a committed result
        // exists to revert to or only a preview to discard.
        var reset = await DeskPlateDialog.AskAsync(CadTexts["Design.Stencil.Card.NotReadyTitle"], CadTexts.Format("Design.Stencil.Card.NotReadyBody", action), "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"], [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        if (reset != "revert")
        {
            return false;
        }
        // With nothing committed, the preview is discarded by closing the editor, but the action
        // is still cancelled.
        if (edit.Committed is null)
        {
            CloseStencil();
            return false;
        }
        RevertStencilToCommitted();
        // After reverting, the action goes ahead only if the reverted state can output. If the
        // edit is gone, it goes ahead.
        return _stcEdit?.CanOutput ?? true;
    }
    /// <summary>
    /// Blocked part sets and the listed exception types are reported as status messages. Other
    /// exceptions propagate to the caller.
    /// </summary>
    private async System.Threading.Tasks.Task RunStencilActionAsync(string action, TorviNia.Core.Templates.CadPartSetTemplateInstance instance, System.Guid itemId)
    {
        try
        {
            var gateId = instance.InstanceId;
            // The action string picks the wording for the readiness prompt. Any string other than
            // "delete" or "detach" uses the copy wording.
            if (!await EnsureStencilReadyAsync(gateId,
                    CadTexts[action switch { "delete" => "Design.Stencil.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }]))
            {
                return;
            }
            // The instance is re-read from the session because the readiness step may have
            // reverted it. The passed instance is kept if it is no longer found.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                {
                    // The new copy gets the next free default name, and its first output becomes
                    // the selection.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Design.Stencil.DefaultName"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Stencil.Card.Copied", copy.SuiteName), false);
                    break;
                }
                case "detach":
                    // A freeze block is shown as status and returns early, which also skips the
                    // refreshes at the end.
                    if (StencilFreezeBlock(instance) is { } blocked)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(blocked), false);
                        return;
                    }
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], CadTexts.Format("Design.Stencil.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }
                    // The editor is closed before detaching so that no edit session outlives its
                    // instance's link to the template.
                    if (_stcEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseStencil();
                    }
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["Design.Stencil.Card.DeleteTitle"], CadTexts.Format("Design.Stencil.Card.DeleteBody", instance.SuiteName), "suite", CadTexts["Design.Stencil.Card.Delete"], []) != "suite")
                    {
                        return;
                    }
                    // The editor is closed for the same reason before the part set is deleted.
                    if (_stcEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseStencil();
                    }
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Stencil.Card.Deleted"), false);
                    break;
            }
            // These refreshes run only when the switch completes. Any early return or exception
            // skips them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Brinelor.Desktop.Cad.PartSetBlockedException exception)
        {
            // A blocked part set is reported with its message and code, formatted the same way as
            // on the card.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(exception.Message, exception.Code)), false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // The listed exception types are reported as a failed operation. Any other exception
            // type propagates.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
        }
    }
    /// <summary>
    /// Returns false when the items touch no stencil part set, so the caller can go on with its
    /// normal delete. True means the deletion was handled here, including when it was cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> InterceptStencilMemberDeleteAsync(System.Collections.Generic.IReadOnlyCollection<System.Guid> itemIds)
    {
        // Duplicates are removed by instance, so selecting several members of one suite asks only
        // once for that suite.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance).OfType<TorviNia.Core.Templates.CadPartSetTemplateInstance>().Where(i => i.TemplateId == "craft.stencil").DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0)
        {
            return false;
        }
        foreach (var suite in suites)
        {
            // A refused readiness check stops the remaining suites and skips the refreshes, yet
            // still reports the delete as handled.
            if (!await EnsureStencilReadyAsync(suite.InstanceId, CadTexts["Design.Stencil.Card.Action.Delete"]))
            {
                return true;
            }
            // Declining this dialog skips only the current suite, and later suites are still
            // offered.
            if (await DeskPlateDialog.AskAsync(CadTexts["Design.Stencil.Card.DeleteTitle"], CadTexts.Format("Design.Stencil.Card.DeleteBody", suite.SuiteName), "suite", CadTexts["Design.Stencil.Card.Delete"], []) != "suite")
            {
                continue;
            }
            try
            {
                if (_stcEdit?.InstanceId == suite.InstanceId)
                {
                    CloseStencil();
                }
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Stencil.Card.Deleted"), false);
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
            }
        }
        // These refreshes run even when every suite was declined.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }
    /// <summary>
    /// The pose-specific resource key and the definition's pose name are both passed to
    /// StencilResolve.
    /// </summary>
    private static string StencilPoseName(string pose)
        => StencilResolve(TorviNia.Core.Templates.StencilParameterResolver.ResourceKey("pose." + pose), TorviNia.Core.Templates.StencilTemplateDefinition.PoseName(pose));
    /// <summary>
    /// The pose comes from the instance parameters alone, so all roles of one instance resolve to
    /// the same pose.
    /// </summary>
    private static string StencilMemberPose(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, string role)
        => TorviNia.Core.Templates.StencilParameterResolver.Pose(instance.Parameters);

    internal static string StencilOutputPoseKey(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, string role)
        => TorviNia.Core.Templates.StencilParameterResolver.ResourceKey("pose." + StencilMemberPose(instance, role));
    /// <summary>
    /// The print offsets come from the measurements "&lt;role&gt;.print.x/y/z". A missing key
    /// yields the value type's default.
    /// </summary>
    private string StencilPoseText(TorviNia.Core.Templates.CadPartSetTemplateInstance instance, string role = "body")
        => CadTexts.Format("Design.Stencil.Pose.Value", StencilPoseName(StencilMemberPose(instance, role)), TorviNia.Core.Templates.StencilParameterResolver.R(TorviNia.Core.Templates.StencilParameterResolver.N(instance.Parameters, "out.rot"), 2), StcT3([instance.Measurements.GetValueOrDefault(role + ".print.x"), instance.Measurements.GetValueOrDefault(role + ".print.y"), instance.Measurements.GetValueOrDefault(role + ".print.z")]));
    /// <summary>
    /// Returns the historic text when the stored geometry is invalid, and null when the item
    /// belongs to no stencil part set in the document.
    /// </summary>
    internal string StencilOutputNote(TorviNia.Core.Models.CadDocument document, System.Guid itemId)
    {
        if (StencilHistoricGeometryInvalid(document, itemId))
        {
            return StencilHistoricText();
        }
        var instance = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.TemplateId == "craft.stencil" && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null)
        {
            return null;
        }
        var member = instance.Outputs.First(o => o.ItemId == itemId);
        // The geometry fingerprint is preferred when it has at least 8 characters. Otherwise the
        // mesh fingerprint is cut to at most 8, so a 5-character mesh fingerprint is shown whole.
        var mesh = member.GeometryFingerprint is { Length: >= 8 } geometry
            ? geometry[..8]
            : member.MeshFingerprint[..System.Math.Min(8, member.MeshFingerprint.Length)];
        var device = StencilOutputDevice();
        // Only a cached evaluation is used. On a miss, warming starts and the status and rules
        // fall back to the pending text.
        var model = TorviNia.Geometry.Templates.Stencil.StencilEvaluator.TryCached(StencilSavedInputs(instance), device);
        if (model is null)
        {
            WarmStencil(instance, device);
        }
        var evidence = CadTexts["Design.Stencil.Output.EvidencePending"];
        var status = model?.Status is { } s ? StencilOutputStatusLine(document, s, itemId) : evidence;
        // Evidence appears in the order of EvidenceKinds, and kinds with no evidence are skipped
        // before joining.
        var rules = model is null ? evidence : string.Join(CadTexts["Design.Stencil.Arg.ClauseSeparator"], TorviNia.Core.Templates.StencilTemplateDefinition.EvidenceKinds.Select(k => model.Evidence.GetValueOrDefault(k)).Where(r => r is not null).Select(r => StencilEvidenceText(r)));
        // The recommended print pose is shown only for manufacturing use with the recommendation
        // enabled. Otherwise the text names the current pose source, assembly or edit, beside the
        // recommended pose.
        var pose = UseRecommendedPrintPose && ItemOutputUse == Brinelor.Desktop.Cad.DesktopItemOutputUse.Manufacturing
            ? StencilPoseText(instance, member.Role)
            : CadTexts.Format("Design.Stencil.Pose.NotRecommended", CadTexts[SelectedCadItemPoseSource?.Source == Brinelor.Desktop.Cad.DesktopItemPoseSource.Assembly ? "Design.Item.Pose.Assembly" : "Design.Item.Pose.Edit"], StencilPoseName(StencilMemberPose(instance, member.Role)));
        var text = CadTexts.Format("Design.Stencil.Output.Member", StencilRoleName(member.Role), member.Revision ?? 1, mesh, StencilRuleName(instance.GeneratorVersion), pose, status, rules);
        // Delivery advice is appended only for a drawable model that has a recommended option.
        if (model is not null && model.Drawable && StencilAdviceText(model) is { } deliveryAdvice)
        {
            text += CadTexts["Design.Stencil.Arg.ClauseSeparator"] + deliveryAdvice;
        }
        text += CadTexts["Design.Stencil.Arg.ClauseSeparator"] + StencilDetail(instance) + CadTexts["Design.Stencil.Arg.ClauseSeparator"] + CadTexts["Design.Stencil.Output.RefsNotOutput"];
        // The last output, when one exists, is always the final clause.
        return StencilLastOutput(instance.InstanceId, itemId) is { } output
            ? text + CadTexts["Design.Stencil.Arg.ClauseSeparator"] + output
            : text;
    }
    /// <summary>
    /// Uses the first recommended advice entry for overhang and bed values, and returns null when
    /// no entry is recommended.
    /// </summary>
    internal string StencilAdviceText(TorviNia.Geometry.Templates.Stencil.StencilEvaluation model)
    {
        var advice = TorviNia.Geometry.Templates.Stencil.StencilOutput.Advice(model);
        var best = advice.FirstOrDefault(a => a.Recommended);
        return best is null
            ? null
            : CadTexts.Format("Design.Stencil.Output.Advice", StencilArgumentText(TorviNia.Geometry.Templates.Stencil.StencilOutput.AdviceText(advice)), StcMm(best.Overhang), StcMm(best.Bed));
    }
}
