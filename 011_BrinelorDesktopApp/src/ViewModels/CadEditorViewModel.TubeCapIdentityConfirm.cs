/*
 * Manages the structure identity of tube end cap part-set instances inside the CAD editor view
 * model. It turns an identity state into display text, blocks detaching a cap whose identity is
 * not ready, and builds the settings block and item card that offer an identity-confirm action.
 * Both the card and the edit panel route confirmation into ConfirmTubeCapIdentityAsync. That
 * method either migrates the committed values directly, or first rebuilds the draft and then
 * migrates the awaited frame's values. Card actions (copy, detach, delete) and member-deletion
 * interception first pass EnsureTubeCapReadyAsync, which may close or revert the open edit. Shared
 * state is `_tcapEdit`, `_tcapPanel` and `_tcapAwait`, and several steps recheck these after each
 * await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>身份状态的说明文字：就绪时给规则名，否则给状态、原因、实例规则与当前规则。</summary>
    internal static string TubeCapIdentityText(TubeCapIdentityState state)
    {
        // A ready identity short-circuits to the rule name alone; state, reason and the current
        // rule are only shown for non-ready states.
        if (state.Ready)
        {
            return UiTexts.Format("TubeCap.Identity.NormalValue", TubeCapRuleName(state.Rule));
        }
        // The reason text is looked up as "TubeCap.Arg." plus state.Reason. Only for an unknown
        // state whose structure is also invalid, the separator and the invalid-why clause are
        // appended. A pending state never gets that clause, even with StructureInvalid set.
        var reason = UiTexts["TubeCap.Arg." + state.Reason]
                     + (state.State == "unknown" && state.StructureInvalid ? UiTexts["TubeCap.Arg.ClauseSeparator"] + UiTexts["TubeCap.Arg.id.why.invalid"] : "");
        // Only the "invalid" state uses the InvalidValue template; pending and unknown both use
        // BlockedValue. Both templates receive four arguments: state name, reason, the instance's
        // rule and the current rule.
        return UiTexts.Format(state.State == "invalid" ? "TubeCap.Identity.InvalidValue" : "TubeCap.Identity.BlockedValue", TubeCapIdentityStateName(state), reason, TubeCapRuleName(state.Rule), TubeCapRuleName(TubeCapGeometryRules.Current));
    }

    /// <summary>脱离套件前的身份检查·仅对圆管成品帽；身份未就绪时返回阻断文案，否则为 null。</summary>
    private string TubeCapFreezeBlock(CadPartSetTemplateInstance instance)
    {
        // Instances of any other template are never blocked by this check.
        if (instance.TemplateId != "home-hardware.tube-end-cap")
        {
            return null;
        }
        var identity = TubeCapIdentityOf(instance);
        // A non-ready identity yields a message naming the suite; the detach branch of
        // RunTubeCapActionAsync shows it as raw status and stops before asking.
        if (!identity.Ready)
        {
            return UiTexts.Format("TubeCap.Identity.FreezeBlocked", instance.SuiteName, TubeCapIdentityText(identity));
        }
        return null;
    }

    /// <summary>确认身份迁移的入口(编辑区按钮与成品卡共用)；草稿有错时定位到出错参数。</summary>
    public async Task ConfirmTubeCapIdentityAsync()
    {
        var edit = _tcapEdit;
        // Confirmation needs an applied edit that has a committed instance, plus an open panel;
        // otherwise the call does nothing.
        if (edit is not { IsApplied: true, Committed: { } committed } || _tcapPanel == null)
        {
            return;
        }
        // The committed instance's identity decides, not the draft's. A normal state, or an
        // invalid one already on the current rule, needs no migration, so the call returns.
        if (!TubeCapNeedsMigration(TubeCapIdentityOf(committed)))
        {
            return;
        }
        // Draft errors stop the migration and move focus to the first erroneous parameter key.
        if (edit.DraftErrors.Count > 0)
        {
            TubeCapLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // When the panel values equal the committed input, no rebuild is needed and the committed
        // values are migrated as-is (null values, "confirm" mode).
        if (TubeCapSameInput(TubeCapValues(), committed))
        {
            await MigrateTubeCapAsync(null, false, "confirm");
            return;
        }
        // Changed values need a usable result first, so a rebuild runs only when the current
        // result can't be used.
        if (!edit.CanUseCurrentResult)
        {
            await RebuildTubeCapAsync();
        }
        // After the awaits the edit may have been replaced, no frame may be awaiting, or the frame
        // may belong to another candidate; any of these aborts so stale values are never migrated.
        if (!ReferenceEquals(edit, _tcapEdit)
            || _tcapAwait is not { } frame
            || !ReferenceEquals(edit.Candidate, frame.Instance))
        {
            return;
        }
        // The awaited frame's values are migrated in "edit" mode.
        await MigrateTubeCapAsync(frame.Values, false, "edit");
    }

    /// <summary>指纹缩写为前 8 位；为空时显示"—"。</summary>
    private static string Short(string fingerprint) => fingerprint is { Length: >= 8 } ? fingerprint[..8] : fingerprint ?? "—";

    /// <summary>两份参数字典的深等：键数相同且逐键值相等。</summary>
    private static bool TubeCapSameValues(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b)
    {
        // With equal counts and every key of a found in b, both key sets match. Values compare
        // through their own Equals, and two empty dictionaries count as equal.
        return a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var q) && Equals(p.Value, q));
    }

    /// <summary>
    /// Keeps the "identity" block of the settings view in step with the committed instance. The
    /// block is removed when there is no applied committed edit or when the identity is ready.
    /// </summary>
    private void RefreshTubeCapIdentityBlock(TemplateSettingsViewModel vm)
    {
        if (_tcapEdit is not { IsApplied: true, Committed: { } committed })
        {
            vm.SetBlock("identity", null);
            return;
        }
        var identity = TubeCapIdentityOf(committed);
        if (identity.Ready)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var block = TcapBlock("identity");
        TcapClear(block);
        // Invalid identities get a Danger notice and pending or unknown ones a Warning, the same
        // severity rule the item card uses; a rule info notice always follows.
        block.Notices = new[]
        {
            new DeskPlateNotice(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                TubeCapIdentityText(identity), "Design.TubeCap.Identity.Banner"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["TubeCap.Identity.BannerRule"], "Design.TubeCap.Identity.Rule"),
        };
        // A third info notice is appended only while a rebuilt frame is awaiting confirmation.
        if (_tcapAwait.HasValue)
        {
            block.Notices = [.. block.Notices, new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["TubeCap.Identity.DraftAwaiting"], "Design.TubeCap.Identity.Draft")];
        }
        // The confirm action appears when the identity is migratable or a frame is awaiting;
        // otherwise the block carries an empty action list.
        block.Actions = identity is { Migratable: true }
                     || _tcapAwait.HasValue
            ? new[] { new DeskPlateAction(CadTexts["TubeCap.Identity.ConfirmAction"], new AsyncRelayCommand(ConfirmTubeCapIdentityAsync),
                "Design.TubeCap.Identity.Confirm", "soft") }
            : Array.Empty<DeskPlateAction>();
        vm.SetBlock("identity", block);
    }

    private DeskPlateItemCardViewModel TubeCapItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A session block reason becomes the blocked text. It disables the edit and confirm
        // actions through settingsOpen and is passed as their last argument in place of the
        // finish-session text.
        var blockReason = _session.GetPartSetBlockReason(instance.InstanceId);
        var blocked = blockReason != null
                    ? PartSetBlockText(blockReason, "B-LOCKED-MEMBER")
                    : null;
        // Single requires the item to be exactly one output of this instance; zero or several
        // matches throw.
        var member = instance.Outputs.Single(o => o.ItemId == item.Id);
        var style = TubeCapStyleOf(instance);
        var identity = TubeCapIdentityOf(instance);
        // The role line shows the first 8 characters of the item id in "N" format, and a missing
        // revision reads as 1.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("TubeCap.Card.SourceValue", TubeCapDetail(instance)), "Design.TubeCap.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("TubeCap.Card.RoleValue", item.Id.ToString("N")[..8], TubeCapRoleName(style), member.Revision ?? 1),
                "Design.TubeCap.Card.Role"),
        };
        // Only the last entry of the migration log is shown. A null RuleFrom is passed as 0, which
        // TubeCapRuleName renders as the missing-rule text.
        if (TubeCapParameterResolver.MigrationLog(instance.Parameters).Item1 is { Count: > 0 } migrations)
        {
            var last = migrations[^1];
            lines.Add(new DeskPlateLine(CadTexts["TubeCap.Card.Migration"],
                CadTexts.Format("TubeCap.Card.MigrationValue",
                    TubeCapRuleName(last.RuleFrom ?? 0),
                    TubeCapRuleName(last.RuleTo), last.InstanceFrom, last.InstanceTo, last.BodyFrom, last.BodyTo),
                "Design.TubeCap.Card.Migration"));
        }
        // A null cached result means the geometry is not yet available. WarmTubeCap is called and
        // the fit and tube lines are left out of this card build.
        var geometry = TubeCapParameterResolver.TryCached(instance.Parameters);
        if (geometry == null)
        {
            WarmTubeCap(instance.Parameters);
        }
        else if (geometry.HasGeometry && geometry.Fit is { } fit)
        {
            // Fit and tube lines are added only when the cached result has geometry and a fit
            // value.
            lines.Add(new DeskPlateLine(CadTexts["TubeCap.Card.Fit"],
                CadTexts.Format("TubeCap.Card.FitValue", TubeCapFitPart(geometry), fit.Text(),
                    TubeCapChoiceName("fit.by", geometry.FitBasis)), "Design.TubeCap.Card.Fit"));
            // With the tube in use, each of the outer and inner values falls back to the
            // not-entered text when absent; with it off, a single off text is shown.
            lines.Add(new DeskPlateLine(CadTexts["TubeCap.Card.Tube"],
                geometry.Tube.Use
                    ? CadTexts.Format("TubeCap.Card.TubeValue", TubeCapChoiceName("t.src", geometry.Tube.Source),
                        geometry.Tube.Out?.Text() ?? CadTexts["TubeCap.Panel.NotEntered"],
                        geometry.Tube.In?.Text() ?? CadTexts["TubeCap.Panel.NotEntered"])
                    : CadTexts["TubeCap.Card.TubeOff"],
                "Design.TubeCap.Card.Tube"));
        }
        lines.AddRange(TubeCapSummaryLines(instance));
        // The trial count comes from TubeCapTrialItems, which matches on the auxiliary source
        // instance id.
        var trials = TubeCapTrialItems(instance.InstanceId).Count;
        lines.Add(new DeskPlateLine(CadTexts["TubeCap.Card.Trials"],
            CadTexts.Format("TubeCap.Card.TrialsValue", trials), "Design.TubeCap.Card.Trials"));
        if (TubeCapLastOutput(instance.InstanceId, item.Id) is { } lastOutput)
        {
            lines.Add(new DeskPlateLine(CadTexts["TubeCap.Card.LastOutput"], lastOutput, "Design.TubeCap.Card.LastOutput"));
        }
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.TubeCap.Card.ItemId"));
        // Editing is offered only when the suite is not blocked and template settings are not
        // already open.
        var settingsOpen = blocked == null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked != null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blocked, "Design.TubeCap.Card.Blocked"));
        }
        // A non-ready identity adds a notice with the same Danger/Warning split as the settings
        // block.
        if (!identity.Ready)
        {
            notices.Add(new DeskPlateNotice(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                TubeCapIdentityText(identity), "Design.TubeCap.Card.Identity"));
        }
        // The output action needs CanModifyFormalDocument and outputs just this item.
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                settingsOpen ? new AsyncRelayCommand(() => EditTubeCapAsync(instance)) : null,
                "Design.TubeCap.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["TubeCap.Card.Output"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Output.Pick.All", "soft"),
        };
        // The confirm action is put first when migration is needed and is enabled only when
        // settings can open and the formal document can be modified.
        if (TubeCapNeedsMigration(identity))
        {
            primary.Insert(0, new DeskPlateAction(CadTexts["TubeCap.Identity.ConfirmAction"],
                settingsOpen && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmTubeCapIdentityFromCardAsync(instance)) : null,
                "Design.TubeCap.Card.ConfirmIdentity", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // One member chip is built per output, all labelled with the same style role name; the
        // version defaults to "v1", and the last flag marks the chip of this card's item.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("TubeCap.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = instance.Outputs.Select(o => new DeskPlateChip(TubeCapRoleName(style), "v" + (o.Revision ?? 1),
                    "Design.TubeCap.Card.Member." + o.Role, null, o.ItemId == item.Id)).ToArray(),
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions = new[]
            {
                new DeskPlateAction(CadTexts["TubeCap.Card.Copy"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunTubeCapActionAsync("copy", instance, item.Id)) : null, "Design.TubeCap.Card.Copy", "ghost"),
                new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunTubeCapActionAsync("detach", instance, item.Id)) : null, "Design.TubeCap.Card.Detach", "ghost"),
                new DeskPlateAction(CadTexts["TubeCap.Card.Delete"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunTubeCapActionAsync("delete", instance, item.Id)) : null, "Design.TubeCap.Card.Delete", "danger"),
            },
        };
    }

    /// <summary>成品卡上的确认身份：先打开该套件的编辑区，再走同一确认入口。</summary>
    private async Task ConfirmTubeCapIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        // The edit area is switched to this suite first. The check is then repeated, because the
        // switch may not take effect, and in that case nothing is confirmed.
        if (_tcapEdit?.InstanceId != instance.InstanceId)
        {
            await EditTubeCapAsync(instance);
        }
        if (_tcapEdit?.InstanceId != instance.InstanceId)
        {
            return;
        }
        await ConfirmTubeCapIdentityAsync();
    }

    /// <summary>成品块动作前检查编辑区能否输出；不能时询问继续或退回。</summary>
    private async Task<bool> EnsureTubeCapReadyAsync(Guid instanceId, string action)
    {
        // The action may proceed with no prompt when there is no edit, the edit belongs to another
        // instance, or it can already output.
        var edit = _tcapEdit;
        if (edit == null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }
        // The revert label depends on whether a committed version exists; if one does, its result
        // version is shown.
        var choice = await DeskPlateDialog.AskAsync(CadTexts["TubeCap.Card.NotReadyTitle"],
            CadTexts.Format("TubeCap.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed == null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        // Any answer other than "revert", including "continue", returns false, and the caller
        // abandons its action.
        if (choice != "revert")
        {
            return false;
        }
        // 无已提交版本则关闭编辑·有则退回已提交版本。
        if (edit.Committed == null)
        {
            CloseTubeCap();
            return false;
        }
        // After reverting, the action proceeds only if the edit can now output; a null edit counts
        // as able.
        RevertTubeCapToCommitted();
        return _tcapEdit?.CanOutput ?? true;
    }

    private async Task RunTubeCapActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The key only picks the action name used in the readiness prompt; any action other
            // than delete or detach uses the copy text.
            var actionKey = action switch
            {
                "delete" => "TubeCap.Card.Action.Delete",
                "detach" => "Template.Card.DetachConfirm",
                _ => "DeskPlate.Card.Action.Copy",
            };
            if (!await EnsureTubeCapReadyAsync(instance.InstanceId, CadTexts[actionKey]))
            {
                return;
            }
            // 确认后按会话中的最新实例复取。
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                    // The copy is named from the session's next part-set name for the default tube
                    // cap name, and its first output is selected.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.TubeCap"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("TubeCap.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    // Detaching is refused while the cap's identity is not ready, before any
                    // confirmation dialog.
                    var frozen = TubeCapFreezeBlock(instance);
                    if (frozen != null)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(frozen));
                        return;
                    }
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"], CadTexts.Format("TubeCap.Card.DetachBody", instance.SuiteName),
                            "detach", CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }
                    // An open edit of the same suite is closed before detaching so it doesn't keep
                    // working on a detached instance; delete does the same.
                    if (_tcapEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseTubeCap();
                    }
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["TubeCap.Card.DeleteTitle"], CadTexts.Format("TubeCap.Card.DeleteBody", instance.SuiteName),
                            "suite", CadTexts["TubeCap.Card.Delete"], []) != "suite")
                    {
                        return;
                    }
                    if (_tcapEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseTubeCap();
                    }
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("TubeCap.Card.Deleted"));
                    break;
            }
            // These refreshes run only after a branch completes; early returns and caught
            // exceptions skip them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException ex)
        {
            // Blocked operations report their message together with the exception's code.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(ex.Message, ex.Code)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types are reported as failures; any other exception
            // propagates to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(ex)));
        }
    }

    /// <summary>
    /// Returns false only when none of the items belongs to a tube-cap suite. Otherwise it returns
    /// true, even when the user declined every prompt.
    /// </summary>
    private async Task<bool> InterceptTubeCapMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Items map to their suites; non-members and other templates are dropped, and duplicates
        // are removed by instance id, so two members of one suite give one prompt.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "home-hardware.tube-end-cap")
            .DistinctBy(i => i.InstanceId).ToArray();
        if (suites.Length == 0)
        {
            return false;
        }
        // 逐个套件先确认可输出，再确认整套删除。
        foreach (var suite in suites)
        {
            // A declined readiness check ends the whole loop at once. Later suites are untouched
            // and the refreshes below are skipped.
            if (!await EnsureTubeCapReadyAsync(suite.InstanceId, CadTexts["TubeCap.Card.Action.Delete"]))
            {
                return true;
            }
            // Declining one suite's deletion only skips that suite; the loop goes on to the next.
            if (await DeskPlateDialog.AskAsync(CadTexts["TubeCap.Card.DeleteTitle"], CadTexts.Format("TubeCap.Card.DeleteBody", suite.SuiteName),
                    "suite", CadTexts["TubeCap.Card.Delete"], []) != "suite")
            {
                continue;
            }
            try
            {
                if (_tcapEdit?.InstanceId == suite.InstanceId)
                {
                    CloseTubeCap();        // 正在编辑该套件时先关闭编辑区
                }
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("TubeCap.Card.Deleted"));
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                // A failed deletion is reported and the loop continues with the remaining suites.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // Refreshes run once after all suites, unlike the per-action refresh in
        // RunTubeCapActionAsync, and without the viewport dimension refresh.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>按辅助信息中的来源模板与来源实例筛出某圆管成品帽套件的试做件。</summary>
    internal System.Collections.Generic.IReadOnlyList<(TorviNia.Core.Models.CadDesignItem Item, TorviNia.Core.Models.CadAuxiliaryItemInfo? Mark)> TubeCapTrialItems(System.Guid instanceId)
    {
        // A null item list reads as empty. Items match when their auxiliary info names this
        // template and instance, and each is returned paired with that info.
        return new[] { _session.Document.Items ?? System.Array.Empty<TorviNia.Core.Models.CadDesignItem>() }
            .SelectMany(x => x ?? Enumerable.Empty<CadDesignItem>()).Where(i => i.Auxiliary is { } a && a.SourceTemplateId == "home-hardware.tube-end-cap" && a.SourceInstanceId == instanceId).Select(i => (i, i.Auxiliary!)).ToArray();
    }

    /// <summary>
    /// Parts of other templates read as normal with no reason; tube caps get the generator's
    /// read-only structure identity.
    /// </summary>
    internal TubeCapIdentityState TubeCapIdentityOf(CadPartSetTemplateInstance instance)
        => instance.TemplateId != TubeCapTemplateDefinition.TemplateId
            ? new TubeCapIdentityState("normal", instance.GeneratorVersion, "", false, null, null, null)
            : _tcapGenerator.Identity(instance);

    /// <summary>
    /// Pending and unknown states always need migration; an invalid part only when its rule is
    /// not the current one.
    /// </summary>
    internal static bool TubeCapNeedsMigration(TubeCapIdentityState state) =>
        state.State is "pending" or "unknown" ||
        (state.State is "invalid" && state.Rule != TubeCapGeometryRules.Current);

    /// <summary>
    /// Rules of zero or below read as missing, known rules show their number, and any other
    /// positive rule shows as unknown; for example rule 0 gives the missing text.
    /// </summary>
    private static string TubeCapRuleName(int rule) => rule switch
    {
        <= 0 => UiTexts["TubeCap.Identity.RuleMissing"],
        _ when TubeCapGeometryRules.IsKnown(rule) => UiTexts.Format("TubeCap.Identity.Rule", rule),
        _ => UiTexts.Format("TubeCap.Identity.RuleUnknown", rule),
    };

    /// <summary>Any state other than the three named ones reads as normal.</summary>
    internal static string TubeCapIdentityStateName(TubeCapIdentityState state) =>
        UiTexts["TubeCap.Identity.State." + state.State switch
        {
            "pending" => "pending",
            "unknown" => "unknown",
            "invalid" => "invalid",
            _ => "normal",
        }];
}
