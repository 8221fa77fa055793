/*
 * Builds the bushing-suite parts of the CAD editor's UI: the identity block in template settings,
 * item cards for live and frozen members, object-tree tag keys, the member-delete interception,
 * and the lock-block dialog and status text. State comes from `_session` (document, lock blocks,
 * block reasons) and from the current edit session `_bshEdit` and awaiting draft `_bshAwait`. It
 * is turned into DeskPlate notices, lines and actions, each with an automation ID. Card actions
 * that change the document are disabled when `CanModifyFormalDocument` is false, and deletion
 * first passes through `EnsureBushingReadyAsync`. Lock-dialog callbacks take the edit session they
 * were opened for and do nothing further once it is no longer `_bshEdit`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cached lock block. It is filled by `BushingLockDialogClosed` only while it is still null and
    /// the member is locked, and cleared by `RequestBushingUnlockFromBlock` once the session
    /// reports no member lock.
    /// </summary>
    private BushingLockBlock? _bshLockBlock;
    /// <summary>
    /// Created lazily by the `BushingLockDialog` property, so one dialog model is shared for the
    /// lifetime of this view model.
    /// </summary>
    private BearingHousingLockDialogViewModel? _bshLockDialog;

    /// <summary>
    /// Shows the identity block only when the edit session is applied, has a committed instance,
    /// and that instance has a current problem text; in every other case the block is removed by
    /// passing null.
    /// </summary>
    private void RefreshBushingIdentityBlock(TemplateSettingsViewModel vm)
    {
        // dirty 阶段不展示 committed ID（影子可变作废声明）。
        var committed = _bshEdit is { IsApplied: true, Committed: { } c } ? c : null;
        if (committed is null || BushingCurrentProblemText(committed) is not { } banner)
        {
            vm.SetBlock("identity", null);
            return;
        }

        // Identity is derived from the committed instance rather than the draft, so unapplied
        // edits never change what this block reports.
        var identity = BushingIdentityOf(committed);
        // The block is cleared before it is refilled, so notices and actions from an earlier
        // refresh do not carry over.
        var block = BshBlock("identity");
        BshClear(block, false);
        // An invalid or ready identity raises the banner to Warning and uses the current-rule
        // text; a pending identity stays Info and uses the banner-rule text.
        var notices = new List<DeskPlateNotice>
        {
            new DeskPlateNotice(
                identity.State == "invalid" || identity.Ready
                    ? PpNoticeKind.Warning : PpNoticeKind.Info,
                banner, "Design.Bushing.Identity.Banner"),
            new DeskPlateNotice(
                PpNoticeKind.Info,
                BshT(identity.State == "invalid" || identity.Ready
                    ? "Design.Bushing.Identity.CurrentRule"
                    : "Design.Bushing.Identity.BannerRule"),
                "Design.Bushing.Identity.Rule"),
        };

        // A draft waiting to be confirmed adds a third notice.
        if (_bshAwait is not null)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info, BshT("Design.Bushing.Identity.DraftAwaiting"),
                "Design.Bushing.Identity.Draft"));
        }
        block.Notices = notices;

        // The confirm action appears only when migration is needed and the identity is migratable
        // or a draft is awaiting. Otherwise an empty array is assigned, so a stale confirm button
        // is not left in place.
        block.Actions = BushingNeedsMigration(identity) &&
                        (identity.Migratable || _bshAwait is not null)
            ? [new DeskPlateAction(BshT("Design.Bushing.Identity.ConfirmAction"),
                new AsyncRelayCommand(ConfirmBushingIdentityAsync),
                "Design.Bushing.Identity.Confirm", "soft", "")]
            : global::System.Array.Empty<DeskPlateAction>();
        vm.SetBlock("identity", block);
    }

    // 冻结痕迹（history-preservation-and-tool-extraction §三「历史不重算」）：

    internal static bool BushingHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        // A null `Items` list or an unknown `itemId` yields a null tag, and the method then
        // returns false.
        var tag = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        // Only frozen bushing-template items in the bushing role with a well-formed geometry
        // fingerprint are checked; anything else counts as valid.
        if (tag is not { TemplateId: "engineering-parts.bushing", Role: "bushing"
                        } || !BushingParameterResolver.IsFingerprint(tag.GeometryFingerprint))
        {
            return false;
        }
        // The item is invalid if any of its meshes fails the generator's mesh gate; an item with
        // no meshes is never invalid. The check runs with a default token and cannot be cancelled.
        return document.Objects.Where(
                o => o.ItemId == itemId && o.MeshData is not null).ToArray()
            .Select(o => o.MeshData!)
            .Any(mesh => !BushingGenerator.MeshPassesGate(
                mesh, default(CancellationToken)));
    }

    private static string BushingHistoricText() =>
        BshT("Design.Bushing.Frozen.Banner");

    /// <summary>
    /// Returns null unless the frozen geometry fails the gate, so callers can fall back to another
    /// card for valid items.
    /// </summary>
    internal DeskPlateItemCardViewModel? BushingFrozenItemCard(
        CadDocument document, CadDesignItem item)
    {
        if (!BushingHistoricGeometryInvalid(document, item.Id))
        {
            return null;
        }
        // The null-forgiving access holds because the check above returns true only when the item
        // has a frozen tag.
        var tag = item.FrozenTemplate!;
        // The source line shows the rule name for the tag's generator version and the first eight
        // characters of the fingerprint; the item ID is the first eight hex digits of its "N"
        // (hyphen-free) form.
        return new DeskPlateItemCardViewModel
        {
            Title = BshF("Design.Bushing.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    BshF("Design.Bushing.Frozen.SourceValue",
                        BushingRuleName(tag.GeneratorVersion),
                        tag.GeometryFingerprint[..8]),
                    "Design.Bushing.Frozen.Source"),
                new DeskPlateLine(BshT("Design.Bushing.Frozen.State"),
                    BshT("Design.Bushing.Tree.Tag.HistoricInvalid"),
                    "Design.Bushing.Frozen.StateValue"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8], "Design.Bushing.Frozen.ItemId"),
            ],
            Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Danger, BushingHistoricText(),
                    "Design.Bushing.Frozen.Notice"),
            ],
        };
    }

    /// <summary>
    /// The frozen banner is shown only for a single selected design item; with zero or several
    /// selected it returns null.
    /// </summary>
    internal string? BushingFrozenBanner()
    {
        if (_selectedDesignItemIds is { Length: 1 } ids
            && BushingHistoricGeometryInvalid(_session.Document, ids[0]))
        {
            return BushingHistoricText();
        }
        return null;
    }

    /// <summary>
    /// Produces one output block per selected item whose frozen geometry fails the gate, using the
    /// same historic text for both message arguments. A null item list gives an empty result.
    /// </summary>
    internal IReadOnlyList<TemplateOutputBlock> BushingFrozenOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = BushingHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        blocks.AddRange(
            (document.Items ?? global::System.Array.Empty<CadDesignItem>())
            .Where(i => selected.Contains(i.Id)
                        && BushingHistoricGeometryInvalid(document, i.Id))
            .Select(i => BushingOutputBlockFor(
                i.Id, i.Name, null, cause, cause, false)));
        return [.. blocks];
    }

    internal DeskPlateItemCardViewModel BushingItemCard(
        CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A session block reason, if any, is wrapped with the "B-LOCKED-MEMBER" code for display
        // and is reused below as the read-only explanation.
        var problem = _session.GetPartSetBlockReason(instance.InstanceId);
        var presentationProblem = problem is null
            ? null : PartSetBlockText(BushingArgumentText(problem), "B-LOCKED-MEMBER");
        // `Single` throws unless the item is exactly one output of this instance, so callers must
        // pass a matching item and instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = BushingIdentityOf(instance);
        var structure = BushingParameterResolver.Structure(instance.Parameters);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                BshF("Design.Bushing.Card.SourceValue",
                    BushingDetail(instance)),
                "Design.Bushing.Card.Source")
            { WrapLabel = true },
            new(CadTexts["DeskPlate.Card.Role"],
                BshF("Design.Bushing.Card.RoleValue",
                    item.Id.ToString("N")[..8], BushingRoleName(structure),
                    output.Revision ?? 1),
                "Design.Bushing.Card.Role")
            { WrapLabel = true },
        };
        // Warms the model when none is saved; the lambda below checks again, so the J status line
        // picks up a model that warming produced.
        if (BushingSavedModel(instance) is null)
        {
            WarmBushing(instance);
        }
        // Only the line with automation ID "Design.Bushing.Status.J" is replaced, and only when a
        // saved model exists; it then shows the J01 property text. All other summary lines pass
        // through unchanged.
        lines.AddRange(BushingSummaryLines(instance, true).Select(
            l => l.AutomationId != "Design.Bushing.Status.J"
                || BushingSavedModel(instance) is not { } bm
                ? l
                : l with
                {
                    Value = BushingArgumentText(
                        BushingStatusBuilder.PropertyJ01(bm.J01)),
                }));
        lines.AddRange(BushingItemObservationLines(instance));
        if (BushingLastOutput(instance, item.Id) is { } last)
        {
            lines.Add(new DeskPlateLine(
                BshT("Design.Bushing.Card.LastOutput"), last,
                "Design.Bushing.Card.LastOutput") { WrapLabel = true });
        }
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8], "Design.Bushing.Card.ItemId"));

        // Editing needs both a non-read-only project and a closed template-settings panel. The
        // read-only reason is offered only for project read-only; otherwise the disabled actions
        // explain that a session must be finished first.
        var block = _session.GetBushingLockBlock(instance.InstanceId);
        var readOnly = block?.ProjectReadOnly == true;
        var editable = !readOnly && !IsTemplateSettingsOpen;
        var whyReadOnly = readOnly ? presentationProblem : null;
        var notices = new List<DeskPlateNotice>();
        // A member lock (without project read-only) takes precedence; the generic block-reason
        // notice is added only when there is no such lock, so at most one of the two appears.
        if (block is { ProjectReadOnly: false, MemberLocked: true } body)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                BshF("Design.Bushing.Card.LockedMember",
                    body.Name, body.Number),
                "Design.Bushing.Card.Locked"));
        }
        else if (problem is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                presentationProblem!, "Design.Bushing.Card.Blocked"));
        }
        // The identity notice uses the same severity rule as the settings identity block: Warning
        // when invalid or ready, Info otherwise.
        if (BushingCurrentProblemText(instance) is { } idProblem)
        {
            notices.Add(new DeskPlateNotice(
                identity.State == "invalid" || identity.Ready
                    ? PpNoticeKind.Warning : PpNoticeKind.Info,
                idProblem, "Design.Bushing.Card.Identity"));
        }
        // These two Info notices are added to every live bushing card.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            BshT("Design.Bushing.Card.RealUnverified"),
            "Design.Bushing.Card.RealUnverified"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            BshT("Design.Bushing.Card.LayerSingle"), "Design.Bushing.Card.Layer"));

        // A null command leaves the action disabled. Edit follows `editable`, while output depends
        // only on `CanModifyFormalDocument`.
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                editable ? new AsyncRelayCommand(
                    () => EditBushingAsync(instance)) : null,
                "Design.Bushing.Card.EditTemplate", "soft",
                whyReadOnly ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(BshT("Design.Bushing.Card.Output"),
                CanModifyFormalDocument ? new AsyncRelayCommand(
                    () => OpenDeskPlateOutputAsync([item.Id]))
                    : null, "Output.Pick.All", "soft"),
        };
        // When migration is needed, confirm-identity is inserted ahead of the other primary
        // actions and requires both `editable` and `CanModifyFormalDocument`.
        if (BushingNeedsMigration(identity))
        {
            primary.Insert(0, new DeskPlateAction(
                BshT("Design.Bushing.Identity.ConfirmAction"),
                editable && CanModifyFormalDocument
                    ? new AsyncRelayCommand(
                        () => ConfirmBushingIdentityFromCardAsync(instance))
                    : null,
                "Design.Bushing.Card.ConfirmIdentity", "soft",
                whyReadOnly ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // Every suite action goes through `RunBushingActionAsync` with an action name: "copy",
        // "copy-geometry", "detach" or "delete".
        List<DeskPlateAction> suite =
        [
            new(BshT("Design.Bushing.Card.Copy"), CanModifyFormalDocument
                    ? new AsyncRelayCommand(
                        () => RunBushingActionAsync("copy", instance, item.Id))
                    : null, "Design.Bushing.Card.Copy", "ghost"),
            new(CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                CanModifyFormalDocument ? new AsyncRelayCommand(
                    () => RunBushingActionAsync("copy-geometry", instance,
                        item.Id)) : null,
                "Design.Bushing.Card.CopyGeometry", "ghost"),
            new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument
                    ? new AsyncRelayCommand(
                        () => RunBushingActionAsync("detach", instance,
                            item.Id)) : null,
                "Design.Bushing.Card.Detach", "ghost"),
            new(BshT("Design.Bushing.Card.Delete"), CanModifyFormalDocument
                    ? new AsyncRelayCommand(
                        () => RunBushingActionAsync("delete", instance,
                            item.Id)) : null,
                "Design.Bushing.Card.Delete", "danger"),
        ];
        return new DeskPlateItemCardViewModel
        {
            Title = BshF("Design.Bushing.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. BushingObservationChips(instance)],
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions = suite,
        };
    }

    /// <summary>
    /// Opens the edit session for this instance if needed, then confirms only when the session
    /// really targets this instance afterwards.
    /// </summary>
    private async Task ConfirmBushingIdentityFromCardAsync(
        CadPartSetTemplateInstance instance)
    {
        // 先打开只读查看材料 → 再确认（排序不可跳，不把 draft 的 ID 当已加盖）。
        if (_bshEdit?.InstanceId != instance.InstanceId)
        {
            await EditBushingAsync(instance);
        }
        // Opening can fail to switch the session, for example if the user cancels, so the instance
        // is checked again before confirming.
        if (_bshEdit?.InstanceId != instance.InstanceId)
        {
            return;
        }
        await ConfirmBushingIdentityAsync();
    }

    /// <summary>编辑态卡片/树动作的脏草稿预检（58b 同构）：
    /// 要求检视，或确认即来则一键返回基线（交卡第六律·07:59 复现的根）。</summary>
    private async Task<bool> EnsureBushingReadyAsync(Guid instanceId, string action)
    {
        if (_bshEdit is not { } edit || edit.InstanceId != instanceId)
        {
            return true;
        }
        if (edit.CanOutput)
        {
            return true;
        }
        // ask-only second channel: stop background build before modal
        StopBushingBuildForAsk(edit);
        // "continue" is the default answer. The revert button says discard-preview when nothing is
        // committed, and otherwise names the committed `ResultVersion`.
        var choice = await AskBushingAsync(
            BshT("Design.Bushing.Card.NotReadyTitle"),
            BshF("Design.Bushing.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null
                ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format(
                    "DoorSign.Card.RevertAndContinue",
                    edit.Committed.ResultVersion), "danger")]);
        if (choice != "revert")
        {
            return false;
        }
        if (edit.Committed is null)
        {
            CloseBushing();
            return false;
        }
        RevertBushingToCommitted();
        return _bshEdit?.CanOutput ?? true;
    }

    /// <summary>删除确认拦截「只保留套装派生体」（macros-plan「删成员飞行约束」）。</summary>
    internal async Task<bool> InterceptBushingMemberDeleteAsync(
        IReadOnlyCollection<Guid> itemIds)
    {
        // Items map to their owning bushing suites and are de-duplicated by `InstanceId`, so
        // selecting two members of one suite asks only once.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "engineering-parts.bushing")
            .DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0)
        {
            return false;
        }

        foreach (var suite in suites)
        {
            // If any suite's draft is not ready, the whole request stops and returns true; later
            // suites are skipped and the refreshes at the end do not run.
            if (!await EnsureBushingReadyAsync(
                    suite.InstanceId,
                    BshT("Design.Bushing.Card.Action.Delete")))
            {
                return true;
            }
            // The only offered choice is "suite"; any other result is treated as cancel for this
            // suite only.
            var choice = await DeskPlateDialog.AskAsync(
                BshT("Design.Bushing.Card.DeleteTitle"),
                BshF("Design.Bushing.Card.DeleteBody",
                    suite.SuiteName),
                "suite",
                BshT("Design.Bushing.Card.Delete"),
                global::System.Array.Empty<(string, string, string)>());
            if (choice == "suite")
            {
                try
                {
                    // An edit session on this suite is closed before the suite is deleted, so it
                    // never refers to a removed instance.
                    if (_bshEdit?.InstanceId == suite.InstanceId)
                    {
                        CloseBushing();
                    }
                    await _session.DeletePartSetAsync(
                        suite.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(BshT(
                        "Design.Bushing.Card.Deleted")));
                }
                catch (Exception exception) when (exception is
                        InvalidOperationException or InvalidDataException)
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "Cad.Status.OperationFailed",
                        DesktopErrorPresentation.CreateMessage(exception)),
                        true);
                }
            }
            // 其它结果全都是「取消」——不改派生物、不拆套装。
        }
        // Tree, preview and card are refreshed once after all suites are handled.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    // 套装节点标签（tree-semantic-alignment「结果物必须带出账入读缺失态」·语义表行 1）：

    /// <summary>树「派生关系」：直系成员 →「成员」（§11.1）。</summary>
    internal static string? BushingTreeMemberText(
        CadPartSetTemplateInstance instance, Guid itemId, string itemTitle) =>
        instance.Outputs.All(o => o.ItemId != itemId)
            ? null // 衍生成员：交给通用「派生自 …」注解。
            : BshF("Design.Bushing.Tree.MemberSingle",
                itemTitle, instance.ResultVersion);


    /// <summary>最小树标签（ui-engineering-alignment-plan 实施修正 T6.5/白板页 3.2）。</summary>
    // 57b 方案文件「决定件七 A」：历史文件非法 → 成员节点「已失效」（替换通用失效图标），
    // 文字与成员树标签同源唯一词「签名不符」（用户实证）。
    internal static string? BushingTreeTagKey(
        CadDocument document, CadPartSetTemplateInstance? instance, Guid itemId)
    {
        if (instance is null)
        {
            return BushingHistoricGeometryInvalid(document, itemId)
                ? "Design.Bushing.Tree.Tag.HistoricInvalid" : null;
        }
        if (instance.TemplateId != "engineering-parts.bushing")
        {
            return null;
        }
        if (Cad.CadDesignSession.BushingMemberProblem(document, instance) is not null)
        {
            return "Design.Bushing.Tree.Tag.MemberMissing";
        }
        var identity = BushingIdentityOf(instance);
        if (identity.Ready)
        {
            return null;
        }
        return identity.Reason == "id.why.mismatch"
            ? "Design.Bushing.Tree.Tag.SigMismatch"
            : identity.State switch
            {
                "pending" => "Design.Bushing.Tree.Tag.Pending",
                "invalid" => "Design.Bushing.Tree.Tag.Invalid",
                _ => "Design.Bushing.Tree.Tag.Unknown",
            };
    }

    // ------------------------------------------------------------------
    // 锁定说明交卡（description-dialog-policy §二：body-lock 两形态真值地）
    // ------------------------------------------------------------------

    /// <summary>锁定说明交卡模型：形态②「始终交卡」（⑩号厂判语）。</summary>
    public BearingHousingLockDialogViewModel BushingLockDialog =>
        _bshLockDialog ??= new BearingHousingLockDialogViewModel();

    /// <summary>「成员是数 N 的轴承座」（义01可读名单一词）。</summary>
    internal static string BushingLockedName(BushingLockBlock block) =>
        BshF("Design.Bushing.LockBlock.TitleMember", block.Name, block.Number);

    /// <summary>块标题文案——导航摘要/交卡标题**唯一词**（耦合义04 BEH-59）：
    /// 人名只在可读消费侧现形，状态绝无下划线。</summary>
    internal static string BushingLockBlockTitle(BushingLockBlock block)
    {
        // The member-specific title is used only for a member lock without project read-only;
        // every other block uses its `TitleKey` phrase with no hosts.
        ArgumentNullException.ThrowIfNull(block);
        return block is not { ProjectReadOnly: false, MemberLocked: true }
            ? BushingPhraseFormat(block.TitleKey, [])
            : BshF("Design.Bushing.LockBlock.Title",
                BushingLockedName(block));
    }

    /// <summary>块正文行——交卡（形态②）完整正文唯一词，交卡/导航共用：
    /// 项目层「全员只读交查看（本质原因落地）」；局部锁「卡片操作被原因禁用并可改为查看」。</summary>
    internal static IReadOnlyList<string> BushingLockLines(BushingLockBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        var lines = new List<string>();
        // Each line key is formatted with its own host list, in the block's order.
        lines.AddRange(block.LineKeys.Select(
            l => BushingPhraseFormat(l.Key, l.Hosts)));
        return [.. lines];
    }

    /// <summary>固定对话框正文 = （会话横幅键 +）块行拼接。</summary>
    internal static string BushingLockMessageText(BushingLockBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Always starts with the `TitleKey` phrase, even for member locks, and joins it to the
        // lines with the reading separator.
        return string.Join(
            BshT("Design.Bushing.Arg.ReadingSeparator"),
            new[] { BushingPhraseFormat(block.TitleKey, []) }
                .Concat(BushingLockLines(block)));
    }

    /// <summary>
    /// Ignores requests from a session that is no longer current or when no panel is open.
    /// </summary>
    private void RequestBushingUnlockFromBlock(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit != _bshEdit || _bshPanel is null)
        {
            return;
        }
        var latest = _session.GetBushingLockBlock(edit.InstanceId);
        // If the latest block no longer reports a member lock, the cache is cleared, "none" is
        // written to the status bar and then the panel, and the footer is refreshed. Otherwise the
        // unlock dialog opens with the fresh block rather than the cached one.
        if (latest is not { MemberLocked: true })
        {
            // 与通知行同序：一次性可读名词（义01·E1），先翻再写状态栏。
            _bshLockBlock = null;
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                BshT("Design.Bushing.Unlock.None")));
            _bshPanel.SetLocalizedStatus(
                () => BshT("Design.Bushing.Unlock.None"));
            RefreshBushingFooter(_bshPanel);
            return;
        }
        OpenBushingUnlockDialog(latest);
    }

    private void UnlockBushingFromDialog(
        TemplateEditSession<CadPartSetTemplateInstance> edit, Guid itemId)
    {
        // For a stale session, every lock dialog is closed and nothing is unlocked.
        if (edit != _bshEdit)
        {
            BushingLockDialog.CloseAll();
            return; // 会话已失效：已由会话退出吸收支路解锁（不重复消费）。
        }
        UnlockBushingMemberFromHost(itemId);
    }

    /// <summary>
    /// `key` is a text resource formatted with the locked member's name, or "—" when the member is
    /// no longer locked. The same formatted text goes to both the status bar and the panel.
    /// </summary>
    private void BushingLockDialogClosed(
        TemplateEditSession<CadPartSetTemplateInstance> edit, string key)
    {
        if (edit != _bshEdit || _bshPanel is null)
        {
            return;
        }
        var latest = _session.GetBushingLockBlock(edit.InstanceId);
        // Caches the latest locked block only if nothing is cached yet; an existing cached block
        // is kept.
        if (latest is { MemberLocked: true } && _bshLockBlock is null)
        {
            _bshLockBlock = latest;
        }
        var name = latest is { MemberLocked: true } ? BushingLockedName(latest) : "—";
        var text = BshF(key, name);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(text));
        _bshPanel.SetLocalizedStatus(() => text);
        RefreshBushingFooter(_bshPanel);
    }
}
