/*
 * Builds the object-list card for an item that belongs to a flower-frog part set, runs the
 * suite-level actions offered on that card, and writes the credential line on the output card.
 * FlowerFrogItemCard turns session state into card lines, notices and commands. Copy, detach and
 * delete go through RunFlowerFrogActionAsync, and batch deletes go through
 * InterceptFlowerFrogMemberDeleteAsync. Both first call EnsureFlowerFrogReadyAsync, so that an
 * edit session (_ffgEdit) open on the same suite that cannot output is dealt with before the
 * document changes. FlowerFrogOutputNote reads only cached evaluation results, plus a fit cache
 * whose signature comes from FlowerFrogOutputFitKey. After a change, the object tree, preview and
 * card are refreshed.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    // 对象列表项的套件卡片。
    private DeskPlateItemCardViewModel FlowerFrogItemCard(
        CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A block reason from the session has three effects: it disables editing, it becomes a
        // warning notice, and it is the hint text on the disabled edit and confirm actions.
        var blocked = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason
            ? PartSetBlockText(reason, "B-LOCKED-MEMBER")
            : null;
        // Single throws unless the item is exactly one of this instance's outputs, so the card can
        // only be built for a real member of the suite.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = FlowerFrogIdentityOf(instance);
        var style = FlowerFrogStyleOf(instance);
        // The source and role lines always come first. The role line shows the first 8 of the 32
        // hex digits that format "N" gives for the item id, plus the role name in the current
        // style and the revision, which counts as 1 when none is recorded.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format(
                    "FlowerFrog.Card.SourceValue", FlowerFrogDetail(instance)),
                "Design.FlowerFrog.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format(
                    "FlowerFrog.Card.RoleValue",
                    item.Id.ToString("N")[..8], FlowerFrogRoleName(output.Role, style),
                    output.Revision ?? 1),
                "Design.FlowerFrog.Card.Role"),
        };
        // 迁移历史（15.4.2）：显示最近一次迁移——规则从哪版迁到哪版、实例版本
        // 与各成员的变化；未迁移的套件没有这一行。
        if (FlowerFrogParameterResolver.MigrationLog(instance.Parameters).Item1
                is { Count: >= 1 } migrations)
        {
            // Only the latest migration step is shown. A missing RuleFrom is passed as rule 0.
            // Each member is given by its role name and the Item4 and Item5 values of its entry,
            // and the members are joined with the list separator.
            var step = migrations[^1];
            lines.Add(new DeskPlateLine(CadTexts["FlowerFrog.Card.Migration"], CadTexts.Format(
                    "FlowerFrog.Card.MigrationValue",
                    FlowerFrogRuleName(step.RuleFrom ?? 0), FlowerFrogRuleName(step.RuleTo),
                    step.InstanceFrom, step.InstanceTo,
                    string.Join(CadTexts["Template.Host.ListSeparator"],
                        step.Members.Select(m => CadTexts.Format(
                            "FlowerFrog.Card.MigrationMember", FlowerFrogRoleName(m.Key, style),
                            m.Value.Item4, m.Value.Item5)))),
                "Design.FlowerFrog.Card.Migration"));
        }
        // 形状概要：只读已保存的模型，这里不求值；没有模型时留空并预热缓存。
        if (FlowerFrogSavedModel(instance) is { } shapeModel)
        {
            // The shape line appears only when a saved model exists, so building the card never
            // starts an evaluation.
            lines.Add(new DeskPlateLine(CadTexts["FlowerFrog.Card.Shape"], CadTexts.Format(
                "FlowerFrog.Card.ShapeValue", FlowerFrogStyleName(style),
                FlowerFrogShapeSummary(shapeModel)), "Design.FlowerFrog.Card.Shape"));
        }
        else
        {
            // Without a saved model, the card starts warming the cache and leaves out the shape
            // line.
            WarmFlowerFrog(instance);
        }
        // Summary lines sit after the source, role, migration and shape lines and before the
        // last-output and item-id lines.
        lines.AddRange(FlowerFrogSummaryLines(instance));
        if (FlowerFrogLastOutput(instance.InstanceId, item.Id) is { } lastOutput)
        {
            lines.Add(new(CadTexts["FlowerFrog.Card.LastOutput"], lastOutput,
                "Design.FlowerFrog.Card.LastOutput"));
        }
        // The short item id is always the last line.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
            "Design.FlowerFrog.Card.ItemId"));

        // Editing needs both no block and closed template settings. This flag gates only the edit
        // and identity-confirm actions. Output, copy, detach and delete depend only on
        // CanModifyFormalDocument.
        var editable = blocked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked is not null)
        {
            notices.Add(new(PpNoticeKind.Warning, blocked, "Design.FlowerFrog.Card.Blocked"));
        }
        // An identity in state "invalid" raises a danger notice. Any other not-ready state raises
        // a warning.
        if (!identity.Ready)
        {
            notices.Add(new(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                FlowerFrogIdentityText(identity), "Design.FlowerFrog.Card.Identity"));
        }
        // A null command leaves the action with nothing to invoke. The last argument is its hint,
        // which prefers the block reason over the generic finish-session text. Edit passes this
        // item's role so the editor opens on this member.
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                editable ? new AsyncRelayCommand(() => EditFlowerFrogAsync(instance, output.Role)) : null,
                "Design.FlowerFrog.Card.EditTemplate", "soft",
                blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["FlowerFrog.Card.Output"],
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id]))
                    : null,
                "Output.Pick.All", "soft", ""),
        };
        // Insert at index 0 puts the confirm-identity action before edit and output. It needs both
        // an editable card and permission to change the formal document.
        if (FlowerFrogNeedsMigration(identity))
        {
            primary.Insert(0, new DeskPlateAction(
                CadTexts["FlowerFrog.Identity.ConfirmAction"],
                editable && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => ConfirmFlowerFrogIdentityFromCardAsync(instance))
                    : null,
                "Design.FlowerFrog.Card.ConfirmIdentity", "soft",
                blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // There is one member chip per output, labelled "v" plus the revision (default 1). The
        // chip for this item has no command and is flagged as current. Every other chip selects
        // its own item.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("FlowerFrog.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(
                FlowerFrogRoleName(o.Role, style),
                "v" + (o.Revision ?? 1),
                "Design.FlowerFrog.Card.Member." + o.Role,
                o.ItemId == item.Id ? null : new RelayCommand(() =>
                    SelectDesignItems(new[] { o.ItemId })),
                o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions =
            [
                new DeskPlateAction(CadTexts["FlowerFrog.Card.Copy"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunFlowerFrogActionAsync("copy", instance, item.Id))
                        : null, "Design.FlowerFrog.Card.Copy", "ghost", ""),
                new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunFlowerFrogActionAsync("detach", instance, item.Id))
                        : null, "Design.FlowerFrog.Card.Detach", "ghost", ""),
                new DeskPlateAction(CadTexts["FlowerFrog.Card.Delete"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunFlowerFrogActionAsync("delete", instance, item.Id))
                        : null, "Design.FlowerFrog.Card.Delete", "danger", ""),
            ],
        };
    }
    /// <summary>形状概要行：圆/方板尺寸、孔数、围合、倒角。</summary>
    private string FlowerFrogShapeSummary(TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogModel model)
    {
        // With no plate, nothing is added and the join returns an empty string.
        var parts = new List<string>();
        if (model.Plate is { } plate)
        {
            // Diameter and thickness are formatted through FgMm, and the text key depends on
            // whether the plate is square or round.
            parts.Add(CadTexts.Format(plate.Square ? "FlowerFrog.Card.PlateSquare" : "FlowerFrog.Card.PlateRound",
                FgMm(plate.D), FgMm(plate.T)));
            parts.Add(CadTexts.Format("FlowerFrog.Card.Holes", plate.Holes.Count));
            // The ring entry is always present, either with GD and Gh or as the no-ring text. So a
            // plate yields three parts, or four with a chamfer.
            parts.Add(plate.RingOn
                ? CadTexts.Format("FlowerFrog.Card.Ring", FgMm(plate.GD), FgMm(plate.Gh))
                : CadTexts["FlowerFrog.Card.NoRing"]);
            if (plate.ChamferOn)
            {
                // The chamfer size is added only when chamfering is on.
                parts.Add(CadTexts.Format("FlowerFrog.Card.Chamfer", FgMm(plate.Ch)));
            }
        }
        return string.Join(CadTexts["Template.Host.ListSeparator"], parts);
    }
    /// <summary>卡片「确认为本模板产品」：尚未进入本套件的编辑会话则先进入，
    /// 再执行确认。</summary>
    private async Task ConfirmFlowerFrogIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        // Enters this suite's edit session first, with no role, unless the session already belongs
        // to it.
        if (_ffgEdit?.InstanceId != instance.InstanceId)
        {
            await EditFlowerFrogAsync(instance, null);
        }
        // A second check covers the case where the session still belongs to another suite or to
        // none after that call. Confirmation is then skipped without a message.
        if (_ffgEdit?.InstanceId != instance.InstanceId)
        {
            return;     // 没能进入本套件的编辑会话
        }
        await ConfirmFlowerFrogIdentityAsync();
    }

    /// <summary>操作前确认本套件的编辑会话可输出；不可输出时询问继续编辑还是
    /// 回退到已提交版本（没有已提交版本则弃置预览）。
    /// false = 操作不继续。</summary>
    private async Task<bool> EnsureFlowerFrogReadyAsync(Guid instanceId, string action)
    {
        // Takes a snapshot of the session. There is nothing to resolve when no session exists,
        // when it belongs to another suite, or when it can output, and the caller proceeds.
        var active = _ffgEdit;
        if (active is not { } edit || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }
        // The revert option's label names the committed result version when there is one.
        // Otherwise it offers to discard the preview.
        var back = edit.Committed == null
            ? CadTexts["Template.Host.DiscardPreview"]
            : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion);
        // The default answer is "continue". "revert" is the only extra choice and is styled as
        // danger.
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["FlowerFrog.Card.NotReadyTitle"],
            CadTexts.Format("FlowerFrog.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"], [("revert", back, "danger")]);
        // Any answer other than "revert" stops the operation and keeps the session as it is.
        if (choice != "revert")
        {
            return false;
        }
        // 没有已提交版本可退回：只能放下会话，操作不继续。
        if (edit.Committed == null)
        {
            // Closing the session discards the uncommitted preview. Even so, the requested
            // operation does not run.
            CloseFlowerFrog();
            return false;
        }
        // After reverting, the operation continues only if the restored session can output. If no
        // session remains, the ?? makes the result true.
        RevertFlowerFrogToCommitted();
        return _ffgEdit?.CanOutput ?? true;
    }


    private async Task RunFlowerFrogActionAsync(
        string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        // The action name picks the text shown in the not-ready dialog. Any string other than
        // "delete" or "detach" uses the copy text.
        try
        {
            // 操作前先确保本套件的编辑会话处于可输出状态。
            if (!await EnsureFlowerFrogReadyAsync(
                    instance.InstanceId, CadTexts[action switch
                    {
                        "delete" => "FlowerFrog.Card.Action.Delete",
                        "detach" => "Template.Card.DetachConfirm",
                        _ => "DeskPlate.Card.Action.Copy",
                    }]))
            {
                return;
            }
            // Fetches the instance again from the session, because the readiness step may have
            // reverted or closed the session. If the instance is not found, the passed-in one is
            // kept.
            instance = _session.PartSets.FirstOrDefault(
                x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    // The copy gets the next free name based on the default flower-frog name. The
                    // copy's first output is then selected.
                    var copy = await _session.CopyPartSetAsync(
                        instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.FlowerFrog"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "FlowerFrog.Card.Copied", copy.SuiteName), false);
                    break;
                case "detach":
                    // A freeze block stops detaching with a status message and returns before any
                    // refresh.
                    if (FlowerFrogFreezeBlock(instance) is { } blockedMessage)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(blockedMessage), false);
                        return;
                    }
                    // Cancelling the detach dialog returns without changing or refreshing
                    // anything.
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("FlowerFrog.Card.DetachBody", instance.SuiteName), "detach",
                            CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }
                    // The edit session on this suite is closed before the suite is detached, so
                    // the editor is not left on a suite that no longer exists as a template
                    // instance.
                    if (_ffgEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseFlowerFrog();
                    }
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["FlowerFrog.Card.DeleteTitle"],
                            CadTexts.Format("FlowerFrog.Card.DeleteBody", instance.SuiteName), "suite",
                            CadTexts["FlowerFrog.Card.Delete"], []) != "suite")
                    {
                        return;
                    }
                    // The same rule holds for delete: close this suite's session first, then
                    // delete and clear the selection.
                    if (_ffgEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseFlowerFrog();
                    }
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("FlowerFrog.Card.Deleted"), false);
                    break;
            }
            // These refreshes run only when a case completed. A return inside a case skips them,
            // and an unmatched action string reaches them with no change made.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException exception)
        {
            // A blocked part set reports its message with its code. Exception types other than the
            // caught ones propagate to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                PartSetBlockText(exception.Message, exception.Code)), false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Invalid-operation, invalid-data and argument errors become a generic failure status.
            // Nothing is rethrown.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
        }
    }

    /// <summary>批量删除拦截：选中图元含套件成员时逐套件确认并整套删除，套件不会被拆散。</summary>
    private async Task<bool> InterceptFlowerFrogMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Maps each selected item to its part set, keeps only flower-frog instances, and removes
        // duplicates by instance id. For example, two members of suite A plus one plain item give
        // [A].
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "garden.flower-frog")
            .DistinctBy(i => i.InstanceId).ToArray();
        // false tells the caller that nothing was intercepted.
        if (suites.Length == 0)
        {
            return false;
        }
        foreach (var suite in suites)
        {
            // If the readiness step is declined, the whole loop ends with true. Later suites are
            // not asked about, and the refreshes below are skipped.
            if (!await EnsureFlowerFrogReadyAsync(suite.InstanceId, CadTexts["FlowerFrog.Card.Action.Delete"]))
            {
                return true;
            }
            if (await DeskPlateDialog.AskAsync(CadTexts["FlowerFrog.Card.DeleteTitle"],
                    CadTexts.Format("FlowerFrog.Card.DeleteBody", suite.SuiteName), "suite",
                    CadTexts["FlowerFrog.Card.Delete"], []) != "suite")
            {
                // Declining one suite's dialog skips only that suite and moves on to the next.
                continue;
            }
            try
            {
                if (_ffgEdit?.InstanceId == suite.InstanceId)
                {
                    CloseFlowerFrog();
                }
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("FlowerFrog.Card.Deleted"), false);
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
            }
        }
        // These refreshes run after the loop even if every suite was declined. true is returned as
        // long as at least one suite was found.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }
    /// <summary>输出卡片的「作品凭据」行（规格 C-UI-07 / 15.8）。</summary>
    internal string? FlowerFrogOutputNote(CadDocument document, Guid itemId)
    {
        // Geometry marked as historic-invalid returns its fixed text before any part set is looked
        // up.
        if (FlowerFrogHistoricGeometryInvalid(document, itemId))
        {
            return FlowerFrogHistoricText();
        }
        // Looks up part sets directly in the given document and takes the first flower-frog
        // instance that lists the item among its outputs. If there is none, there is no note.
        var instance = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "garden.flower-frog"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance == null)
        {
            return null;
        }
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise it uses the mesh fingerprint, cut to at most 8, so a 5-character mesh
        // fingerprint is used whole.
        var hash = output.GeometryFingerprint is { Length: >= 8 } geometryFingerprint
            ? geometryFingerprint[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        var device = FlowerFrogOutputDevice();
        // Reads only the cache for these parameters and the output device, and never evaluates
        // here.
        var model = FlowerFrogEvaluator.TryCached(instance.Parameters, device);
        if (model == null)
        {
            // 凭据只读缓存：没有现成模型时后台预热，再次查询便有严重度与证据。
            WarmFlowerFrog(instance, device);
        }
        var style = FlowerFrogStyleOf(instance);
        // Recommended-pose text is used only when the recommended print pose is on and output is
        // for manufacturing. Otherwise the note names the current pose source (assembly or edit)
        // and this role's pose key.
        var pose = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? FlowerFrogPoseText(instance, output)
            : CadTexts.Format("FlowerFrog.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly" : "Design.Item.Pose.Edit"],
                CadTexts[FlowerFrogOutputPoseKey(instance, output.Role)]);
        // With no cached model, both status and evidence show the pending text.
        var status = model?.Status is { } modelStatus
            ? FlowerFrogOutputStatusLine(document, modelStatus, itemId)
            : CadTexts["FlowerFrog.Output.EvidencePending"];
        // Evidence follows the order of EvidenceKinds. Missing records and records in state "na"
        // are dropped, and the rest are joined with the clause separator.
        var evidence = model == null ? CadTexts["FlowerFrog.Output.EvidencePending"]
            : string.Join(CadTexts["FlowerFrog.Arg.ClauseSeparator"], FlowerFrogTemplateDefinition.EvidenceKinds
                .Select(k => model.Records.GetValueOrDefault(k))
                .Where(r => r != null && r.State != "na")
                .Select(r => FlowerFrogEvidenceText(r!, full: true)));
        var line = CadTexts.Format("FlowerFrog.Output.Member",
            FlowerFrogRoleName(output.Role, style), output.Revision ?? 1, hash,
            FlowerFrogRuleName(instance.GeneratorVersion), pose, status, evidence);
        // When a last-output line exists for this member, it is appended after a clause separator.
        return FlowerFrogLastOutput(instance.InstanceId, itemId) is { } last
            ? line + CadTexts["FlowerFrog.Arg.ClauseSeparator"] + last : line;
    }

    /// <summary>输出凭据的状态行：有当前输出设置下的实测适框结果时以它为准，
    /// 否则按推荐打印姿态下的制造层状态给出。</summary>
    private string FlowerFrogOutputStatusLine(
        CadDocument document, FlowerFrogStatus status, Guid itemId)
    {
        // Under the recommended manufacturing pose, the default state is the model's manufacturing
        // status. In any other setup it is unknown.
        var state = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
            ? FlowerFrogStatusText(status, "mfg")
            : UiTexts["FlowerFrog.Arg.state.unknown"];
        // A cached fit overrides that state only when the cache signature matches the current key
        // and the cache holds an entry for this item.
        if (_cadOutputFlowerFrogFits is { } fitCache && fitCache.Signature == FlowerFrogOutputFitKey(document)
            && fitCache.Fits.TryGetValue(itemId, out var fit))
        {
            state = UiTexts[fit.Fits ? "FlowerFrog.Arg.state.ok" : "FlowerFrog.Arg.state.bad"];
        }
        // Joins the model's status line and the manufacturing reading with the reading separator.
        return FlowerFrogStatusLine(status, FlowerFrogOutputLineKeys) + UiTexts["FlowerFrog.Arg.ReadingSeparator"] +
            UiTexts.Format("FlowerFrog.Arg.status.item", UiTexts["FlowerFrog.Arg.layer.mfg"], state);
    }

    /// <summary>
    /// The key joins project id, document revision, pose flag, output use, pose source and
    /// build-volume sizes, so a change to any of them invalidates cached fits. Sizes use round-trip
    /// invariant formatting, so equal doubles give equal text. A null pose source becomes an empty
    /// segment.
    /// </summary>
    private string FlowerFrogOutputFitKey(CadDocument document) =>
        string.Join("|", document.ProjectId.ToString("N"),
            document.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source,
            CadOutputBuildVolume.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Depth.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
}
