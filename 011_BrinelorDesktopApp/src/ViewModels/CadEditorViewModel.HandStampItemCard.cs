/*
 * Builds the property card for a hand-stamp suite member, runs the suite actions offered on it
 * (copy, coupon, detach, delete), handles deletes that hit suite members, and composes the
 * per-item output note. Each mutating action first goes through EnsureHandStampReadyAsync, which
 * checks any open edit session (_hstEdit) on the same suite and keeps it, reverts it to its
 * committed state, or closes it. Detach and delete also close that session before calling
 * _session, so nothing stays open on a suite that has been removed. Successful actions end by
 * refreshing the object tree, preview and card.
 */
using System.Linq;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Content;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Commands left null render the action disabled. Edit and confirm-identity depend on canAct,
    /// while output and the suite actions depend mainly on CanModifyFormalDocument.
    /// </summary>
    private DeskPlateItemCardViewModel HandStampItemCard(CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        // A block reason from the session becomes display text. When present, it disables editing
        // and replaces the finish-session text passed to the edit and confirm actions.
        var block = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason
            ? PartSetBlockText(reason, "B-LOCKED-MEMBER") : null;
        // Single throws unless exactly one output of the instance carries this item's id, so the
        // item must be a member of the instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = HandStampIdentityOf(instance);
        // The role line shows the first 8 hex digits of the "N" form of the id (32 digits, no
        // hyphens). A null revision is shown as 1.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("Design.HandStamp.Card.SourceValue",
                    HandStampDetail(instance)), "Design.HandStamp.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("Design.HandStamp.Card.RoleValue",
                    item.Id.ToString("N")[..8], HandStampRoleName(instance, output.Role),
                    output.Revision ?? 1), "Design.HandStamp.Card.Role")
        };
        // Only the newest migration record is shown. A null RuleFrom is named as rule 0.
        if (HandStampParameterResolver.MigrationLog(instance.Parameters).Records is { Count: > 0 } log)
        {
            var entry = log[^1];
            lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Card.Migration"],
                CadTexts.Format("Design.HandStamp.Card.MigrationValue",
                    HandStampRuleName(entry.RuleFrom ?? 0), HandStampRuleName(entry.RuleTo),
                    entry.InstanceFrom, entry.InstanceTo), "Design.HandStamp.Card.Migration"));
        }
        // Warming is started only when no saved model exists. The summary lines are read straight
        // afterwards either way.
        if (HandStampSavedModel(instance) is null)
            WarmHandStamp(instance);
        lines.AddRange(HandStampSummaryLines(instance));
        // The same flag controls both the coupons line here and the coupon action inserted into
        // the suite actions below.
        var coupons = HandStampCouponOffered(instance);
        if (coupons)
            lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Card.Coupons"],
                CadTexts.Format("Design.HandStamp.Card.CouponsValue",
                    HandStampCouponItems(instance.InstanceId).Count),
                "Design.HandStamp.Card.Coupons"));
        var lastOutput = HandStampLastOutput(instance.InstanceId, item.Id);
        if (lastOutput is not null)
            lines.Add(new DeskPlateLine(CadTexts["Design.HandStamp.Card.LastOutput"],
                lastOutput, "Design.HandStamp.Card.LastOutput"));
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8], "Design.HandStamp.Card.ItemId"));
        // Editing also needs the template settings to be closed. A blocked suite disables editing
        // regardless of document permissions.
        var canAct = block is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (block is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, block,
                "Design.HandStamp.Card.Blocked"));
        // Notice severity: an identity in the "invalid" state is Danger, any other not-ready state
        // is Warning. The current problem text wins over the generic identity text when it exists.
        if (!identity.Ready)
        {
            notices.Add(new DeskPlateNotice(
                identity.State == "invalid"
                    ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                HandStampCurrentProblemText(instance) is { } problem
                    ? problem : HandStampIdentityText(identity),
                "Design.HandStamp.Card.Identity"));
        }
        // This info notice is added on every card, ready or not.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            HandStampPhraseText("realUnverified", []),
            "Design.HandStamp.Card.RealUnverified"));
        var primaryActions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"], canAct
                ? new AsyncRelayCommand(() => EditHandStampAsync(instance, output.Role)) : null,
                "Design.HandStamp.Card.EditTemplate", "soft",
                block ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["Design.HandStamp.Card.Output"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Output.Pick.All", "soft")
        };
        // The confirm action goes to index 0 so it comes before Edit. It needs both canAct and
        // CanModifyFormalDocument.
        if (HandStampNeedsMigration(identity))
            primaryActions.Insert(0, new DeskPlateAction(
                CadTexts["Design.HandStamp.Identity.ConfirmAction"],
                canAct && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => ConfirmHandStampIdentityFromCardAsync(instance))
                    : null,
                "Design.HandStamp.Card.ConfirmIdentity", "soft",
                block ?? CadTexts["Template.Card.FinishSessionFirst"]));
        var suiteActions = new List<DeskPlateAction>
        {
            new(CadTexts["Design.HandStamp.Card.Copy"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => RunHandStampActionAsync("copy", instance, item.Id)) : null,
                "Design.HandStamp.Card.Copy", "ghost"),
            new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => RunHandStampActionAsync("detach", instance, item.Id)) : null,
                "Design.HandStamp.Card.Detach", "ghost"),
            new(CadTexts["Design.HandStamp.Card.Delete"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => RunHandStampActionAsync("delete", instance, item.Id)) : null,
                "Design.HandStamp.Card.Delete", "danger")
        };
        // The coupon action goes to index 1, between Copy and Detach. It stays disabled until the
        // identity is ready, and its last argument carries the current problem text or an empty
        // string.
        if (coupons)
            suiteActions.Insert(1, new DeskPlateAction(
                CadTexts["Design.HandStamp.Card.Coupon"],
                CanModifyFormalDocument && identity.Ready
                    ? new AsyncRelayCommand(() => RunHandStampActionAsync("coupon", instance, item.Id)) : null,
                "Design.HandStamp.Card.Coupon", "ghost",
                HandStampCurrentProblemText(instance) ?? ""));
        // Each output becomes a chip. The chip for the card's own item has no command and is
        // marked current; every other chip selects its item.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Design.HandStamp.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(
                HandStampRoleName(instance, o.Role), "v" + (o.Revision ?? 1),
                "Design.HandStamp.Card.Member." + o.Role,
                o.ItemId == item.Id
                    ? null
                    : new RelayCommand(() => SelectDesignItems([o.ItemId])),
                o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = primaryActions,
            SuiteActions = suiteActions
        };
    }

    /// <summary>
    /// The session match is checked again after opening, because EditHandStampAsync may leave no
    /// session for this instance. Confirmation runs only when one is open.
    /// </summary>
    private async Task ConfirmHandStampIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        if (_hstEdit?.InstanceId != instance.InstanceId)
            await EditHandStampAsync(instance);
        if (_hstEdit?.InstanceId == instance.InstanceId)
            await ConfirmHandStampIdentityAsync();
    }

    /// False when the person turned back, or when the preview was discarded
    /// because nothing had been committed yet.
    private async Task<bool> EnsureHandStampReadyAsync(Guid instanceId, string action)
    {
        // With no open edit on this suite there is nothing to gate, so the action may proceed.
        if (_hstEdit is not { } edit || edit.InstanceId != instanceId) return true;
        // The edit session may be replaced or closed while the gate dialog awaits. ReferenceEquals
        // aborts in that case instead of acting on a stale session.
        if (!await PassHandStampLifecycleGateAsync(action) || !ReferenceEquals(edit, _hstEdit))
            return false;
        // An outputtable session needs no further question.
        if (edit.CanOutput) return true;
        var revert = CadTexts["Design.HandStamp.Card.NotReadyTitle"];
        // Any answer except "revert" cancels. The revert button reads as discarding the preview
        // when nothing is committed, otherwise as reverting to the committed result version.
        if (await DeskPlateDialog.AskAsync(revert,
                CadTexts.Format("Design.HandStamp.Card.NotReadyBody", action),
                "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
                [("revert", edit.Committed is null
                    ? CadTexts["Template.Host.DiscardPreview"]
                    : CadTexts.Format("DoorSign.Card.RevertAndContinue",
                        edit.Committed.ResultVersion), "danger")]) != "revert")
            return false;
        // Nothing is committed, so discarding means closing the session, and the action does not
        // continue.
        if (edit.Committed is null)
        {
            CloseHandStamp();
            return false;
        }
        RevertHandStampToCommitted();
        // After reverting, proceed only if the restored state can output. If the session vanished,
        // nothing blocks the action.
        return _hstEdit?.CanOutput ?? true;
    }

    private async Task RunHandStampActionAsync(string action,
        CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The action key is turned into the text used in the readiness dialog. Any unknown key
            // falls back to the copy text.
            var suite = CadTexts[action switch
            {
                "delete" => "Design.HandStamp.Card.Action.Delete",
                "detach" => "Template.Card.DetachConfirm",
                "coupon" => "Design.HandStamp.Card.Action.Coupon",
                _ => "DeskPlate.Card.Action.Copy"
            }];
            // Nothing else runs and nothing is refreshed when the person backs out at the
            // readiness gate.
            if (!await EnsureHandStampReadyAsync(instance.InstanceId, suite)) return;
            // The instance is re-read from the session because the gate may have reverted it. The
            // passed instance is used only if the suite is no longer listed.
            instance = _session.PartSets.FirstOrDefault(
                    x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    // The copy gets the next free default suite name. Its first output is then
                    // selected.
                    var copy = await _session.CopyPartSetAsync(
                        instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Design.HandStamp.DefaultName"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Design.HandStamp.Card.Copied", copy.SuiteName));
                    break;
                case "coupon":
                    await GenerateHandStampCouponsAsync(instance);
                    break;
                case "detach":
                    // A freeze block only sets a status and returns, so the refresh steps after
                    // the switch are skipped.
                    var freeze = HandStampFreezeBlock(instance);
                    if (freeze is not null)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(freeze));
                        return;
                    }
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("Design.HandStamp.Card.DetachBody", instance.SuiteName),
                            "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                        return;
                    // Closing the edit session first keeps it from pointing at the suite being
                    // detached.
                    if (_hstEdit?.InstanceId == instance.InstanceId) CloseHandStamp();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["Design.HandStamp.Card.DeleteTitle"],
                            CadTexts.Format("Design.HandStamp.Card.DeleteBody", instance.SuiteName),
                            "suite", CadTexts["Design.HandStamp.Card.Delete"], []) != "suite")
                        return;
                    // Same order as detach: the session is closed first, then the suite is
                    // deleted, then the selection is cleared because its items are gone.
                    if (_hstEdit?.InstanceId == instance.InstanceId) CloseHandStamp();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Design.HandStamp.Card.Deleted"));
                    break;
            }
            // These refreshes run only when the switch completes normally. Declined dialogs and
            // early returns skip them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException blocked)
        {
            // Block exceptions are reported with their own code through the same text builder used
            // for block reasons on the card.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                PartSetBlockText(blocked.Message, blocked.Code)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
                                       or ArgumentException)
        {
            // Only these exception types are turned into a status message; any others propagate to
            // the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
        }
    }

    /// <returns>True when hand-stamp suites are involved and their deletion was
    /// handled or declined here; false leaves the deletion with the caller.
    /// </returns>
    private async Task<bool> InterceptHandStampMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Items are mapped to their owning hand-stamp suites, one entry per instance. For example,
        // deleting two members of the same suite asks only once.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "craft.hand-stamp")
            .DistinctBy(i => i.InstanceId).ToArray();
        // No hand-stamp suite is involved, so the caller performs the ordinary delete.
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // A failed readiness gate stops the whole loop and returns true. Remaining suites are
            // untouched and no refresh happens.
            if (!await EnsureHandStampReadyAsync(suite.InstanceId,
                    CadTexts["Design.HandStamp.Card.Action.Delete"]))
                return true;
            // Declining skips only this suite; the loop moves on to the next one.
            if (await DeskPlateDialog.AskAsync(
                    CadTexts["Design.HandStamp.Card.DeleteTitle"],
                    CadTexts.Format("Design.HandStamp.Card.DeleteBody", suite.SuiteName),
                    "suite", CadTexts["Design.HandStamp.Card.Delete"], []) != "suite") continue;
            // Unlike RunHandStampActionAsync, ArgumentException is not caught here. A failure in
            // one suite is reported and the loop continues.
            try
            {
                if (_hstEdit?.InstanceId == suite.InstanceId) CloseHandStamp();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Design.HandStamp.Card.Deleted"));
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // The refresh runs once after the loop, even if every suite was declined. Returning true
        // keeps the caller from deleting the items itself.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>
    /// The localized pose name is looked up first, with the definition's name as fallback.
    /// </summary>
    private static string HandStampPoseName(string pose) =>
        HandStampResolve(HandStampParameterResolver.ResourceKey("pose." + pose),
            HandStampTemplateDefinition.PoseName(pose));

    /// <summary>
    /// A member's pose is derived from its role together with the suite-level pose parameter.
    /// </summary>
    private static string HandStampMemberPose(CadPartSetTemplateInstance instance,
        string role) =>
        HandStampTemplateDefinition.PoseOf(role, HandStampParameterResolver.Pose(instance.Parameters));

    internal static string HandStampOutputPoseKey(CadPartSetTemplateInstance instance, string role) =>
        HandStampParameterResolver.ResourceKey("pose." +
                                               HandStampMemberPose(instance, role));

    private string HandStampPoseText(CadPartSetTemplateInstance instance,
        string role = "body")
    {
        // Measurement keys are built as "<role>.print.x/y/z". Missing keys fall back to the value
        // type's default.
        var measurements = instance.Measurements;
        var dir = HandStampParameterResolver.R(
            HandStampParameterResolver.N(instance.Parameters, "out.rot"), 2);
        return CadTexts.Format("Design.HandStamp.Pose.Value",
            HandStampPoseName(HandStampMemberPose(instance, role)), dir,
            HstT3([measurements.GetValueOrDefault(role + ".print.x"),
                measurements.GetValueOrDefault(role + ".print.y"),
                measurements.GetValueOrDefault(role + ".print.z")]));
    }

    internal string HandStampOutputNote(CadDocument document, Guid itemId)
    {
        // Historic invalid geometry short-circuits to its own text before any suite lookup.
        if (HandStampHistoricGeometryInvalid(document, itemId))
            return HandStampHistoricText();
        var aux = document.Items?.FirstOrDefault(i => i.Id == itemId)?.Auxiliary;
        // Coupon items are recognised by their auxiliary source template and get a separate note.
        if (aux is { SourceTemplateId: "craft.hand-stamp" })
            return HandStampCouponOutputNote(aux);
        var suite = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "craft.hand-stamp" &&
                                 x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        // Items belonging to no hand-stamp suite get no note.
        if (suite is null) return null;
        var output = suite.Outputs.First(o => o.ItemId == itemId);
        string shortHash;
        // The geometry fingerprint's first 8 characters are preferred. Otherwise up to 8
        // characters of the mesh fingerprint are used, so a 5-character mesh fingerprint is shown
        // whole.
        if (output.GeometryFingerprint is { Length: >= 8 } gf) shortHash = gf[..8];
        else shortHash = output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var device = HandStampOutputDevice();
        // Only a cached evaluation is read here. On a miss, warming is started and the note shows
        // pending text for status and evidence.
        var model = HandStampEvaluator.TryCached(HandStampSavedInputs(suite), device);
        if (model is null) WarmHandStamp(suite, device);
        var evidencePending = CadTexts["Design.HandStamp.Output.EvidencePending"];
        var notarized = model?.Status is { } status
            ? HandStampOutputStatusLine(document, status, itemId)
            : evidencePending;
        // Evidence appears in EvidenceKinds order, skipping kinds the model has no entry for.
        var evidence = model is null
            ? evidencePending
            : string.Join(CadTexts["Design.HandStamp.Arg.ClauseSeparator"],
                HandStampTemplateDefinition.EvidenceKinds
                    .Select(k => model.Evidence.GetValueOrDefault(k))
                    .Where(r => r is not null)
                    .Select(r => HandStampEvidenceText(r!, true)));
        // The recommended print pose is shown only when that option is on and output use is
        // manufacturing. Otherwise the note names the actual pose source and still mentions the
        // recommended pose.
        var pose = UseRecommendedPrintPose
              && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? HandStampPoseText(suite, output.Role)
            : CadTexts.Format("Design.HandStamp.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly"
                    : "Design.Item.Pose.Edit"],
                HandStampPoseName(HandStampMemberPose(suite, output.Role)));
        var note = CadTexts.Format("Design.HandStamp.Output.Member",
            HandStampRoleName(suite, output.Role), output.Revision ?? 1, shortHash,
            HandStampRuleName(suite.GeneratorVersion), pose, notarized, evidence);
        // Advice is appended only for drawable models.
        if (model is { Drawable: true } &&
            HandStampAdviceText(model, output.Role) is { } advice)
            note += CadTexts["Design.HandStamp.Arg.ClauseSeparator"] + advice;
        // The hole-bridge remark applies only to the body member.
        if (output.Role == "body" && model is { Drawable: true } &&
            HandStampHoleBridgeText(model) is { } bridge)
            note += CadTexts["Design.HandStamp.Arg.ClauseSeparator"] + bridge;
        // Suites with more than one output add a split note.
        if (suite.Outputs.Count > 1)
            note += CadTexts["Design.HandStamp.Arg.ClauseSeparator"] +
                    CadTexts["Design.HandStamp.Output.SplitNote"];
        note += CadTexts["Design.HandStamp.Arg.ClauseSeparator"] +
                HandStampDetail(suite) + CadTexts["Design.HandStamp.Arg.ClauseSeparator"] +
                CadTexts["Design.HandStamp.Output.RefsNotOutput"];
        // The last recorded output is appended when there is one.
        return HandStampLastOutput(suite.InstanceId, output.ItemId) is { } last
            ? note + CadTexts["Design.HandStamp.Arg.ClauseSeparator"] + last
            : note;
    }

    internal string HandStampAdviceText(HandStampEvaluation model,
        string role = "body")
    {
        // The handle role uses its own advice. Every other role takes the first recommended entry,
        // and when none exists the method returns null.
        var pick = role == "handle"
            ? HandStampOutput.HandleAdvice(model)
            : HandStampOutput.Advice(model).FirstOrDefault(a => a.Recommended);
        return pick is null ? null
            : CadTexts.Format("Design.HandStamp.Output.Advice",
                HandStampPoseName(pick.Pose), HstMm(pick.Overhang), HstMm(pick.Bed));
    }
}
