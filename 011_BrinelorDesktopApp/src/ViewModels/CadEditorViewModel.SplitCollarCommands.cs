/*
 * Builds the desk-plate card and condition lines for items of a split-collar part set. It also
 * makes placeholder output blocks for selected items whose historic geometry is invalid, and runs
 * the lock and unlock dialogs for split-collar edits. The card's actions get a null command, which
 * leaves them disabled, when editing or formal document changes are not allowed. All lock dialogs
 * share one lazily created dialog view model, and each dialog's callbacks capture the edit session
 * that opened it. Every callback first checks by reference that this session is still `_sclEdit`,
 * so a dialog left over from a replaced session does nothing. `EnsureSplitCollarReadyAsync` lets
 * an action go ahead only when the current edit can output; otherwise it asks the user to continue
 * or revert.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Lock block remembered after a lock dialog closes with locked members. It is cleared when an
    /// unlock request finds no locked members.
    /// </summary>
    private SplitCollarLockBlock? _sclLockBlock;
    /// <summary>
    /// Created on first use through the `SplitCollarLockDialog` property and shared by the block
    /// and unlock dialogs.
    /// </summary>
    private BearingHousingLockDialogViewModel? _sclLockDialog;
    /// <summary>
    /// Edit session that last opened a lock dialog; `CloseSplitCollarLockDialogs` resets it to
    /// null.
    /// </summary>
    private TemplateEditSession<CadPartSetTemplateInstance>? _sclLockDialogEdit;

    #region SplitCollar: document sources

    /// <summary>
    /// Returns one placeholder block per selected document item whose historic geometry is invalid.
    /// Selected ids that are not in the document are ignored, and a null item list counts as empty.
    /// </summary>
    internal IReadOnlyList<TemplateOutputBlock> SplitCollarFrozenOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        // The historic text is computed once and used as both reason arguments of every block.
        var cause = SplitCollarHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        blocks.AddRange((document.Items ?? Array.Empty<CadDesignItem>()).Where(i => selected.Contains(i.Id)
            && SplitCollarHistoricGeometryInvalid(document, i.Id))
            .Select(i => SplitCollarOutputBlockFor(i.Id, i.Name, null, cause, cause, false)));
        return blocks;
    }

    internal DeskPlateItemCardViewModel SplitCollarItemCard(CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        // Null when the session reports no block reason for this instance; otherwise the reason is
        // formatted with the fixed code "B-LOCKED-MEMBER".
        var pieceBlocked = _session.GetPartSetBlockReason(instance.InstanceId)
            is { } pieceReason ? PartSetBlockText(SplitCollarArgumentText(pieceReason), "B-LOCKED-MEMBER") : null;
        // Precondition: the item must appear exactly once among the instance outputs, or `Single`
        // throws.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = SplitCollarIdentityOf(instance);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                SclF("Design.SplitCollar.Card.SourceValue", SplitCollarDetail(instance)),
                "Design.SplitCollar.Card.Source") { WrapLabel = true },
            new(CadTexts["DeskPlate.Card.Role"],
                SclF("Design.SplitCollar.Card.RoleValue",
                    TorviNia.Core.Templates.SplitCollarParameterResolver.ShortId(item.Id),
                    SplitCollarRoleName(output.Role),
                    output.Revision ?? 1),
                "Design.SplitCollar.Card.Role") { WrapLabel = true },
            new(SclT("Design.SplitCollar.Card.Members"),
                SplitCollarMemberListText(
                    Brinelor.Desktop.Cad.SplitCollarMemberSet.Of(instance)),
                "Design.SplitCollar.Card.Members") { WrapLabel = true },
        };
        // Warms the instance when no saved model exists yet, before the summary and condition
        // lines below read that model.
        if (SplitCollarSavedModel(instance) is null)
        {
            WarmSplitCollar(instance);
        }
        lines.AddRange(SplitCollarSummaryLines(instance, evidence: true));
        lines.AddRange(SplitCollarItemConditionLines(instance, output.Role));
        AddSplitCollarItemObservationLines(instance, lines);
        string? lastOutput = null;
        // The hook may set `lastOutput` through the ref; the card line is added only when it comes
        // back non-null.
        SplitCollarLastOutputHook(instance, item.Id, ref lastOutput);
        if (lastOutput is not null)
        {
            lines.Add(new(SclT("Design.SplitCollar.Card.LastOutput"), lastOutput,
                "Design.SplitCollar.Card.LastOutput") { WrapLabel = true });
        }
        // Shows the first eight hex digits of the id in "N" format, e.g. 1234abcd-5678-… becomes
        // "1234abcd".
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8], "Design.SplitCollar.Card.ItemId"));

        var lockBlock = _session.GetSplitCollarLockBlock(instance.InstanceId, null);
        var imported = lockBlock?.ProjectReadOnly ?? false;
        // Editing needs a project that is not read-only and a closed template settings panel.
        var canEdit = !imported && !IsTemplateSettingsOpen;
        // The block reason is used as the disabled text only for read-only projects; in other
        // cases the disabled text falls back to the "finish session first" message.
        var primaryBlocked = imported ? pieceBlocked : null;
        var notices = new List<DeskPlateNotice>();
        // A warning that lists locked members takes precedence over the plain block-reason
        // warning, so the card shows at most one of the two.
        if (lockBlock is { ProjectReadOnly: false, Members.Count: > 0 } lockedNow)
        {
            notices.Add(new(PpNoticeKind.Warning,
                SclF("Design.SplitCollar.Card.LockedMembers",
                    string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"),
                        lockedNow.Members.Select(member => SclF(
                            "Design.SplitCollar.Lock.Member",
                            SplitCollarRoleName(member.Role), member.Number)))),
                "Design.SplitCollar.Card.Locked"));
        }
        else if (pieceBlocked is not null)
        {
            notices.Add(new(PpNoticeKind.Warning, pieceBlocked,
                "Design.SplitCollar.Card.Blocked"));
        }

        // A save problem hides any current problem; only one identity notice is shown.
        var identityProblem = SplitCollarSaveProblemText(instance)
            ?? SplitCollarCurrentProblemText(instance);
        if (identityProblem is not null)
        {
            // The notice is raised to Danger when the identity state is "invalid" or the identity
            // is already ready; otherwise it is a Warning.
            notices.Add(new(
                identity.State == "invalid"
                    || identity.Ready
                    ? PpNoticeKind.Danger
                    : PpNoticeKind.Warning,
                identityProblem, "Design.SplitCollar.Card.Identity"));
        }

        // These two info notices are added on every card. The layer text depends on whether the
        // suite has more than one output.
        notices.Add(new(PpNoticeKind.Info,
            SclT("Design.SplitCollar.Card.RealUnverified"), "Design.SplitCollar.Card.RealUnverified"));
        notices.Add(new(PpNoticeKind.Info,
            SclT(instance.Outputs.Count > 1
                ? "Design.SplitCollar.Card.LayerSuite"
                : "Design.SplitCollar.Card.LayerSingle"),
            "Design.SplitCollar.Card.Layer"));

        var actions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                canEdit ? new AsyncRelayCommand(() => EditSplitCollarAsync(instance)) : null,
                "Design.SplitCollar.Card.EditTemplate", "soft",
                primaryBlocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
        };
        // Suites with several outputs get a suite output over every output item id plus an output
        // for this member alone. Single-output sets get one output action for this item.
        if (instance.Outputs.Count > 1)
        {
            actions.Add(new(SclT("Design.SplitCollar.Card.OutputSuite"),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(
                        instance.Outputs.Select(o => o.ItemId).ToArray()))
                    : null,
                "Output.Pick.All", "soft", ""));
            actions.Add(new(SclF("Design.SplitCollar.Card.OutputMember",
                    SplitCollarRoleName(output.Role)),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id]))
                    : null,
                "Design.SplitCollar.Card.OutputMember." + output.Role, "soft", ""));
        }
        else
        {
            actions.Add(new(SclT("Design.SplitCollar.Card.Output"),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id]))
                    : null,
                "Output.Pick.All", "soft", ""));
        }
        // Inserted at index 0 so the confirm action comes first. It is enabled only when editing
        // and formal document changes are both allowed.
        if (SplitCollarNeedsMigration(identity))
        {
            actions.Insert(0, new(
                SclT("Design.SplitCollar.Identity.ConfirmAction"),
                canEdit && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => ConfirmSplitCollarIdentityFromCardAsync(instance))
                    : null,
                "Design.SplitCollar.Card.ConfirmIdentity", "soft",
                primaryBlocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // Each suite action passes a verb string ("copy", "copy-geometry", "swap", "detach",
        // "delete") and this item's id to `RunSplitCollarActionAsync`.
        var suiteActions = new List<DeskPlateAction>
        {
            new(SclT("Design.SplitCollar.Card.Copy"),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunSplitCollarActionAsync("copy", instance, item.Id))
                    : null, "Design.SplitCollar.Card.Copy", "ghost"),
            new(CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunSplitCollarActionAsync("copy-geometry", instance, item.Id))
                    : null, "Design.SplitCollar.Card.CopyGeometry", "ghost"),
        };
        // Swap is offered only when the parameters satisfy `IsS02` and the instance has exactly
        // two outputs.
        if (TorviNia.Core.Templates.SplitCollarParameterResolver.IsS02(instance.Parameters)
            && instance.Outputs.Count == 2)
        {
            suiteActions.Add(new(SclT("Design.SplitCollar.Card.Swap"),
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunSplitCollarActionAsync("swap", instance, item.Id))
                    : null, "Design.SplitCollar.Card.Swap", "ghost"));
        }
        suiteActions.Add(new(CadTexts["DeskPlate.Card.Detach"],
            CanModifyFormalDocument
                ? new AsyncRelayCommand(() => RunSplitCollarActionAsync("detach", instance, item.Id))
                : null, "Design.SplitCollar.Card.Detach", "ghost"));
        suiteActions.Add(new(SclT("Design.SplitCollar.Card.Delete"),
            CanModifyFormalDocument
                ? new AsyncRelayCommand(() => RunSplitCollarActionAsync("delete", instance, item.Id))
                : null, "Design.SplitCollar.Card.Delete", "danger"));

        // Member chips exist only for suites with several outputs. The current item's chip is
        // selected and has no command; every other chip selects its own item. A missing revision
        // shows as "v1".
        var members = instance.Outputs.Count > 1
            ? instance.Outputs.Select(o => new DeskPlateChip(
                    SplitCollarRoleName(o.Role), "v" + (o.Revision ?? 1),
                    "Design.SplitCollar.Card.Member." + o.Role,
                    o.ItemId == item.Id
                        ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])),
                    isSelected: o.ItemId == item.Id)).ToList()
            : [];
        // Observation chips are appended even when the member list is empty.
        AddSplitCollarObservationChips(instance, members);
        return new()
        {
            Title = SclF("Design.SplitCollar.Card.Title", instance.SuiteName),
            Lines = lines, Members = members, Notices = notices,
            PrimaryActions = actions, SuiteActions = suiteActions,
        };
    }

    /// <summary>
    /// Builds the card lines for shaft, target, local fit, output pose, record kinds, device, and
    /// size policy. Lines that need the saved model show "—" when no model exists.
    /// </summary>
    internal IReadOnlyList<DeskPlateLine> SplitCollarItemConditionLines(
        CadPartSetTemplateInstance instance, string role)
    {
        var values = instance.Parameters;
        var model = SplitCollarSavedModel(instance);
        var lines = new List<DeskPlateLine>();

        // A shaft is shown if it is enabled or counted in the product. The scope text then depends
        // on the in-product flag alone.
        var shaft = TorviNia.Core.Templates.SplitCollarParameterResolver.Flag(values, "shaft.enabled", false)
            || TorviNia.Core.Templates.SplitCollarParameterResolver.Flag(values, "shaft.inProduct", false);
        // The shaft end is this start plus `shaft.length`; e.g. start 10 and length 25 give 35 as
        // the end argument.
        var startZ = TorviNia.Core.Templates.SplitCollarParameterResolver.N(values,
            "shaft.startZ");
        lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Card.Shaft"),
            shaft
                ? SclF("Design.SplitCollar.Card.ShaftValue",
                    TorviNia.Core.Templates.SplitCollarParameterResolver.R(
                        TorviNia.Core.Templates.SplitCollarParameterResolver.N(values, "shaft.diameter"), 4),
                    TorviNia.Core.Templates.SplitCollarParameterResolver.R(startZ, 3),
                    TorviNia.Core.Templates.SplitCollarParameterResolver.R(
                        startZ + TorviNia.Core.Templates.SplitCollarParameterResolver.N(values, "shaft.length"),
                        3),
                    SclT(TorviNia.Core.Templates.SplitCollarParameterResolver.Flag(values, "shaft.inProduct", false)
                        ? "Design.SplitCollar.Shaft.ScopeIn" : "Design.SplitCollar.Shaft.ScopeOut"))
                : SclT("Design.SplitCollar.Card.ShaftOff"),
            "Design.SplitCollar.Card.Shaft") { WrapLabel = true });
        var targetId = TorviNia.Core.Templates.SplitCollarParameterResolver.Target(values);
        lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Card.Target"),
            SplitCollarCatalogText("target." + targetId,
                TorviNia.Core.Templates.SplitCollarTemplateDefinition.TargetName(targetId)),
            "Design.SplitCollar.Card.Target") { WrapLabel = true });
        lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Card.LocalFit"),
            SplitCollarArgumentText(SplitCollarOutputContext.JState),
            "Design.SplitCollar.Card.LocalFit") { WrapLabel = true });
        // Null when there is no saved model; both the pose line and the device line then show "—".
        var pose = model?.PoseEnvelope(role);
        lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Card.OutputPose"),
            pose is null
                ? "—"
                : SclF("Design.SplitCollar.Card.OutputPoseValue",
                    SplitCollarPoseName(TorviNia.Core.Templates.SplitCollarParameterResolver.T(values,
                        "output.pose")),
                    string.Join(" × ", pose.Size.Select(SclMm3))),
            "Design.SplitCollar.Card.OutputPose") { WrapLabel = true });
        // Adds one line per record kind. The state comes from the saved model, or "—" when there
        // is none.
        foreach (var kind in TorviNia.Core.Templates.SplitCollarTemplateDefinition.RecordKinds)
        {
            lines.Add(new DeskPlateLine(
                SplitCollarCatalogText("recname." + kind,
                    TorviNia.Core.Templates.SplitCollarTemplateDefinition.RecordName(kind)),
                model is null
                    ? "—"
                    : SplitCollarArgumentText(
                        TorviNia.Core.Templates.SplitCollarParameterResolver.RecordLabel(
                            SplitCollarRecordStateOf(values, model, kind), false)),
                "Design.SplitCollar.Card.Record." + kind) { WrapLabel = true });
        }
        // The device line reports whether the pose size fits the device. An empty or null process
        // id falls back to the "unknown" text.
        var device = SplitCollarOutputDevice();
        lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Card.Device"),
            pose is null
                ? "—"
                : SclF(device.Fits(pose.Size) ? "Design.SplitCollar.Card.DeviceFits"
                    : "Design.SplitCollar.Card.DeviceNotFits",
                    device.Name,
                    device.ProcessId is { Length: > 0 } process
                        ? process : SclT("Design.SplitCollar.Card.ProcessUnknown")),
            "Design.SplitCollar.Card.Device") { WrapLabel = true });
        // The size policy line always formats the same fixed arguments.
        lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Card.SizePolicy"),
            SclF("Design.SplitCollar.Card.SizePolicyValue", "EJ-100", 1),
            "Design.SplitCollar.Card.SizePolicy") { WrapLabel = true });
        return lines;
    }

    /// <summary>
    /// Opens the editor for this instance if it is not already being edited. If no edit for it
    /// exists afterwards, the method returns without confirming.
    /// </summary>
    private async Task ConfirmSplitCollarIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        if (_sclEdit?.InstanceId != instance.InstanceId)
        {
            await EditSplitCollarAsync(instance);
        }
        if (_sclEdit?.InstanceId != instance.InstanceId)
        {
            return;
        }
        await ConfirmSplitCollarIdentityAsync();
    }

    /// <summary>
    /// Returns true when there is no edit for this instance, or that edit can already output.
    /// Otherwise it returns the user's choice outcome: false unless the revert leaves an
    /// outputtable edit.
    /// </summary>
    private async Task<bool> EnsureSplitCollarReadyAsync(Guid instanceId, string action)
    {
        var edit = _sclEdit;
        if (edit is null || edit.InstanceId != instanceId)
        {
            return true;
        }
        if (edit.CanOutput)
        {
            return true;
        }
        // Stops the running build before showing the prompt.
        StopSplitCollarBuildForAsk(edit);
        var choice = await AskSplitCollarAsync(
            SclT("Design.SplitCollar.Card.NotReadyTitle"),
            SclF("Design.SplitCollar.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [(
                "revert",
                edit.Committed is null
                    ? CadTexts["Template.Host.DiscardPreview"]
                    : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion),
                "danger")]
            );
        // Any answer other than "revert", including "continue", cancels the action.
        if (choice != "revert")
        {
            return false;
        }
        // With no committed result there is nothing to revert to, so the edit is closed and the
        // action is still cancelled.
        if (edit.Committed is null)
        {
            CloseSplitCollar();
            return false;
        }
        RevertSplitCollarToCommitted();
        // True when the revert left an outputtable edit, or when the revert removed the edit
        // altogether.
        return _sclEdit?.CanOutput ?? true;
    }

    #endregion

    #region SplitCollar: lock dialogs

    public BearingHousingLockDialogViewModel SplitCollarLockDialog =>
        _sclLockDialog ??= new BearingHousingLockDialogViewModel();

    private static string SplitCollarLockedName(SplitCollarLockedMember member) =>
        SclF("Design.SplitCollar.LockBlock.TitleMember", SplitCollarRoleName(member.Role), member.Number);

    /// <summary>
    /// Lists the locked members when the project is writable and has some. Otherwise it uses the
    /// block's title key with no arguments. Throws on a null block.
    /// </summary>
    internal static string SplitCollarLockBlockTitle(SplitCollarLockBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        if (!block.ProjectReadOnly && block.Members.Count != 0)
        {
            return SclF("Design.SplitCollar.LockBlock.Title",
                string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"),
                    block.Members.Select(SplitCollarLockedName)));
        }
        return SplitCollarPhraseFormat(block.TitleKey, []);
    }

    /// <summary>
    /// Does nothing without an active edit. Body lines are keyed by their index, and blocks that
    /// cannot be unlocked get an extra emphasized line.
    /// </summary>
    private void OpenSplitCollarLockBlockDialog(SplitCollarLockBlock block)
    {
        var edit = _sclEdit;
        if (edit is null)
        {
            return;
        }
        _sclLockDialogEdit = edit;
        var lines = SplitCollarLockLines(block)
            .Select((line, i) => new BearingHousingDialogLine(line, false,
                "Design.SplitCollar.LockBlock.Body." + i.ToString(CultureInfo.InvariantCulture)))
            .ToList();
        if (!block.Unlockable)
        {
            lines.Add(new BearingHousingDialogLine(SclT("Design.SplitCollar.Unlock.NotUnlockable"), true,
                "Design.SplitCollar.LockBlock.Body.NotUnlockable"));
        }
        // The unlock button is enabled only when the block is unlockable. Both callbacks capture
        // this edit so they can later detect that it went stale.
        SplitCollarLockDialog.ShowBlock(SplitCollarLockBlockTitle(block), lines,
            SclT("Design.SplitCollar.LockBlock.Close"), SclT("Design.SplitCollar.LockBlock.Unlock"),
            block.Unlockable,
            () => RequestSplitCollarUnlockFromBlock(edit),
            () => SplitCollarLockDialogClosed(edit, "Design.SplitCollar.LockBlock.Closed"));
    }

    /// <summary>
    /// Queries the lock block again using the members currently set to print. With no locked
    /// members it clears the remembered block, posts a status, and refreshes the footer; otherwise
    /// it opens the unlock dialog.
    /// </summary>
    private void RequestSplitCollarUnlockFromBlock(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _sclEdit) || _sclPanel is not { } panel)
        {
            return;
        }
        var block = _session.GetSplitCollarLockBlock(edit.InstanceId,
            TorviNia.Core.Templates.SplitCollarParameterResolver.PrintMembers(SplitCollarValues()));
        if (block is null || block.Members.Count == 0)
        {
            _sclLockBlock = null;
            var text = SclT("Design.SplitCollar.Unlock.None");
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(text), true);
            panel.SetLocalizedStatus(() => SclT("Design.SplitCollar.Unlock.None"));
            RefreshSplitCollarFooter(panel);
            return;
        }
        OpenSplitCollarUnlockDialog(block);
    }

    /// <summary>
    /// Adds one line per locked member, using the content-lock wording where it applies. Only
    /// item-locked members get an unlock action, and that action has no command when the project is
    /// read-only.
    /// </summary>
    private void OpenSplitCollarUnlockDialog(SplitCollarLockBlock block)
    {
        var edit = _sclEdit;
        if (edit is null)
        {
            return;
        }
        _sclLockDialogEdit = edit;
        var lines = new List<BearingHousingDialogLine>
        {
            new(SclT("Design.SplitCollar.Unlock.Body"), false, "Design.SplitCollar.Unlock.Body.Intro"),
        };
        var actions = new List<DeskPlateAction>();
        foreach (var member in block.Members)
        {
            var roleName = SplitCollarRoleName(member.Role);
            lines.Add(new(SclF(member.ContentLocked
                    ? "Design.SplitCollar.Unlock.MemberContent"
                    : "Design.SplitCollar.Unlock.MemberLine", roleName, member.Number),
                true, "Design.SplitCollar.Unlock.Line." + member.Role));
            if (member.ItemLocked)
            {
                var itemId = member.ItemId;
                actions.Add(new(SclF("Design.SplitCollar.Unlock.Member", roleName, member.Number),
                    block.ProjectReadOnly
                        ? null
                        : new RelayCommand(() => UnlockSplitCollarFromDialog(edit, itemId)),
                    "Design.SplitCollar.Unlock.Member." + member.Role, "soft",
                    SclT("Design.SplitCollar.Unlock.NotUnlockable")));
            }
        }
        SplitCollarLockDialog.ShowUnlock(SclT("Design.SplitCollar.Unlock.Title"), lines, actions,
            SclT("Design.SplitCollar.Unlock.Cancel"),
            () => SplitCollarLockDialogClosed(edit, "Design.SplitCollar.Unlock.Cancelled"));
    }

    /// <summary>
    /// If the dialog belongs to a replaced session, every lock dialog is closed instead of
    /// unlocking.
    /// </summary>
    private void UnlockSplitCollarFromDialog(TemplateEditSession<CadPartSetTemplateInstance> edit, Guid itemId)
    {
        if (!ReferenceEquals(edit, _sclEdit))
        {
            SplitCollarLockDialog.CloseAll();
            return;
        }
        UnlockSplitCollarMemberFromHost(itemId);
    }

    /// <summary>
    /// Runs when a lock dialog closes. It queries the lock block again, then posts a status listing
    /// the locked member names, or "—" when none are locked.
    /// </summary>
    private void SplitCollarLockDialogClosed(TemplateEditSession<CadPartSetTemplateInstance> edit, string key)
    {
        if (!ReferenceEquals(edit, _sclEdit) || _sclPanel is not { } panel)
        {
            return;
        }
        var block = _session.GetSplitCollarLockBlock(edit.InstanceId,
            TorviNia.Core.Templates.SplitCollarParameterResolver.PrintMembers(SplitCollarValues()));
        // A new block is recorded only when none is remembered; an existing remembered block is
        // kept.
        if (block is { Members.Count: > 0 } && _sclLockBlock is null)
        {
            _sclLockBlock = block;
        }
        var names = block is { Members.Count: > 0 }
            ? string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"),
                block.Members.Select(SplitCollarLockedName))
            : "—";
        var text = SclF(key, names);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(text), true);
        // The status lambda returns the text already formatted above.
        panel.SetLocalizedStatus(() => text);
        RefreshSplitCollarFooter(panel);
    }

    /// <summary>
    /// Forgets the dialog's session and closes any open lock dialog; nothing is closed if the
    /// dialog was never created.
    /// </summary>
    private void CloseSplitCollarLockDialogs()
    {
        _sclLockDialogEdit = null;
        _sclLockDialog?.CloseAll();
    }

    #endregion
}
