/*
 * Builds the item card, identity banner and historic-geometry notices for cookie-cutter stamp part
 * sets, and runs the card's identity confirmation and its copy, detach and delete actions. The
 * identity block and the confirm flow read the current edit session (_ccsEdit), its committed
 * result and the pending rebuild held in _ccsAwait. Confirmation goes straight through when the
 * draft equals the committed parameters; otherwise it rebuilds and confirms only if the same edit
 * and candidate are still current afterwards. Suite actions first pass
 * EnsureCookieCutterReadyAsync, re-read the instance from the session, then refresh the tree,
 * preview, card and viewport dimensions.
 */
using System.Runtime.CompilerServices;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Pending rebuild result: candidate instance, document, ticket and draft values. While set,
    /// the identity block shows a draft-awaiting notice and offers Confirm, and confirmation uses
    /// its Draft only if its Candidate is still the edit's candidate.
    /// </summary>
    private (CadPartSetTemplateInstance Candidate, CadDocument Document,
        TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Draft)? _ccsAwait;

    /// <summary>
    /// Yields null for any other template id. Otherwise a save problem takes precedence, then an
    /// identity-not-ready message. A non-null result stops detach before its dialog.
    /// </summary>
    private string? CookieCutterFreezeBlock(CadPartSetTemplateInstance instance) =>
        instance.TemplateId != "craft.cookie-cutter-stamp" ? null
            : CookieCutterSaveProblemText(instance) is { } save ? save
            : CookieCutterIdentityOf(instance) is { Ready: false } identity
                ? UiTexts.Format("Design.CookieCutter.Identity.FreezeBlocked", instance.SuiteName,
                    CookieCutterIdentityText(identity))
            : null;

    /// <summary>
    /// Requires an applied edit with a committed result and an open panel, and returns quietly
    /// unless the committed identity still needs migration.
    /// </summary>
    public async Task ConfirmCookieCutterIdentityAsync()
    {
        if (_ccsEdit is not { IsApplied: true } edit || edit.Committed is not { } committed || _ccsPanel == null) return;
        if (!CookieCutterNeedsMigration(CookieCutterIdentityOf(committed))) return;
        if (edit.DraftErrors.Count > 0)
        {
            // With draft errors, the user is taken to the first invalid field instead of
            // confirming.
            CookieCutterLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // 草稿与当前结果同值时直接确认落盘。
        if (CookieCutterSameInput(CookieCutterValues(), committed))
        {
            await ConfirmCookieCutterMigrationAsync("confirm", null);
            return;
        }
        // A rebuild is awaited only when the current result cannot be reused. During the await the
        // edit can be closed or replaced, hence the reference checks that follow.
        if (!edit.CanUseCurrentResult) await RebuildCookieCutterAsync();
        if (!ReferenceEquals(edit, _ccsEdit) || _ccsAwait is not { } pending) return;
        // A pending result built for an older candidate is not confirmed.
        if (!ReferenceEquals(edit.Candidate, pending.Candidate)) return;
        await ConfirmCookieCutterMigrationAsync("edit", pending.Draft);
    }

    // 已存成品尺寸 [X,Y,Z]。
    private static IReadOnlyList<double>? CookieCutterSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        // No output for the role, or a mesh that fails validation with InvalidDataException, gives
        // null rather than a misleading size.
        if (instance.Output(role) is not { } output) return null;
        try { output.Mesh.Validate(); }
        catch (InvalidDataException) { return null; }
        // Size is the bounding-box extent per axis, e.g. min (0,0,0) and max (60,40,12) give
        // [60,40,12].
        var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        return [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
    }

    /// <summary>
    /// Keeps the first 8 characters, e.g. "a1b2c3d4e5" becomes "a1b2c3d4". Null or shorter input
    /// shows a dash.
    /// </summary>
    private static string CookieCutterShortFingerprint(string? fingerprint) =>
        fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

    private void RefreshCookieCutterIdentityBlock(TemplateSettingsViewModel vm)
    {
        // Without an applied edit that has a committed result, the identity block is removed.
        if (_ccsEdit is not { IsApplied: true } edit || edit.Committed is not { } committed)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var identity = CookieCutterIdentityOf(committed);
        if (identity.Ready) { vm.SetBlock("identity", null); return; }
        // The existing block is reused and cleared so notices and actions are rebuilt from scratch
        // on every refresh.
        var block = CcsBlock("identity");
        CcsClear(block);
        List<DeskPlateNotice> notices =
        [
            new(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                CookieCutterIdentityText(identity), "Design.CookieCutter.Identity.Banner"),
            new(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Identity.BannerRule"],
                "Design.CookieCutter.Identity.Rule"),
        ];
        if (identity.SignatureMismatch)
            notices.Add(new(PpNoticeKind.Warning, CadTexts["Design.CookieCutter.Identity.SigMismatchNote"],
                "Design.CookieCutter.Identity.SigMismatch"));
        if (_ccsAwait != null)
            notices.Add(new(PpNoticeKind.Info, CadTexts["Design.CookieCutter.Identity.DraftAwaiting"],
                "Design.CookieCutter.Identity.Draft"));
        block.Notices = notices;
        // Confirm is offered only when the identity is migratable or a rebuilt draft is awaiting
        // confirmation. Otherwise the action list is empty.
        block.Actions = identity.Migratable || _ccsAwait != null
            ?
            [
                new DeskPlateAction(CadTexts["Design.CookieCutter.Identity.ConfirmAction"],
                    new AsyncRelayCommand(ConfirmCookieCutterIdentityAsync),
                    "Design.CookieCutter.Identity.Confirm")
            ]
            : [];
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// True only for an item whose frozen record belongs to the cookie-cutter template, with a
    /// known role, generator rule and fingerprint format, and whose stored meshes include one that
    /// fails the generator gate. Any unrecognised record returns false.
    /// </summary>
    internal static bool CookieCutterHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        if (document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate is not
            { TemplateId: "craft.cookie-cutter-stamp", Role: var role, GeneratorVersion: var generator, GeometryFingerprint: var geometry })
            return false;
        if (!CookieCutterTemplateDefinition.AllRoles.Contains(role)
            || !CookieCutterGeometryRules.IsKnown(generator)
            || !CookieCutterParameterResolver.IsFingerprint(geometry)) return false;
        // Only objects of this item that carry mesh data are checked. With no meshes, Any returns
        // false.
        var meshes = document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData != null)
            .Select(o => o.MeshData!)
            .ToArray();
        // Each mesh's gate result comes from CookieCutterFrozenMeshGate, whose factory runs
        // MeshPassesGate. StrongBox wraps the bool as a reference value.
        return meshes.Any(mesh => !CookieCutterFrozenMeshGate.GetValue(mesh,
            static candidate => new StrongBox<bool>(CookieCutterGenerator.MeshPassesGate(candidate))).Value);
    }

    private string CookieCutterHistoricText() => CadTexts["Design.CookieCutter.Frozen.Banner"];

    private DeskPlateItemCardViewModel? CookieCutterFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        // Null here lets the caller show its normal card when the historic geometry is not
        // invalid.
        if (!CookieCutterHistoricGeometryInvalid(document, item.Id)) return null;
        // The check above already matched a non-null FrozenTemplate, so the null-forgiving access
        // holds.
        var info = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Design.CookieCutter.Card.Title", item.Name),
            Lines =
            [
                new(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("Design.CookieCutter.Frozen.SourceValue",
                        CookieCutterRuleName(info.GeneratorVersion), info.GeometryFingerprint[..8]!),
                    "Design.CookieCutter.Frozen.Source"),
                new(CadTexts["Design.CookieCutter.Frozen.State"],
                    CadTexts["Design.CookieCutter.Tree.Tag.HistoricInvalid"],
                    "Design.CookieCutter.Frozen.StateValue"),
                new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.CookieCutter.Frozen.ItemId"),
            ],
            Notices =
            [
                new(PpNoticeKind.Danger, CookieCutterHistoricText(), "Design.CookieCutter.Frozen.Notice"),
            ],
        };
    }

    private string? CookieCutterFrozenBanner()
    {
        // The banner appears only when exactly one design item is selected.
        if (_selectedDesignItemIds is not [{ } id]
            || !CookieCutterHistoricGeometryInvalid(_session.Document, id)) return null;
        return CookieCutterHistoricText();
    }

    private IReadOnlyList<TemplateOutputBlock> CookieCutterFrozenOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = CookieCutterHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        // One output block per selected item with invalid historic geometry, using the same cause
        // text for both message arguments. Items being null yields no blocks.
        blocks.AddRange((document.Items ?? [])
            .Where(i => selected.Contains(i.Id) && CookieCutterHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "CookieCutter", null, cause, cause,
                placeFirst: false)));
        return blocks;
    }

    private DeskPlateItemCardViewModel CookieCutterItemCard(CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        // A part-set block reason from the session disables editing and is shown as a warning on
        // the card.
        var blockReason = _session.GetPartSetBlockReason(instance.InstanceId) is { } memberReason
            ? PartSetBlockText(memberReason, "B-LOCKED-MEMBER") : null;
        // Single requires exactly one output for this item and throws otherwise.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = CookieCutterIdentityOf(instance);
        List<DeskPlateLine> lines =
        [
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("Design.CookieCutter.Card.SourceValue", CookieCutterDetail(instance)),
                "Design.CookieCutter.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("Design.CookieCutter.Card.RoleValue", item.Id.ToString("N")[..8],
                    CookieCutterRoleName(output.Role), output.Revision ?? 1),
                "Design.CookieCutter.Card.Role"),
        ];
        // Only the latest migration log entry is shown, as rule and instance versions from and to.
        if (CookieCutterParameterResolver.MigrationLog(instance.Parameters).Item1 is { Count: >= 1 } log)
        {
            var last = log[^1];
            lines.Add(new(CadTexts["Design.CookieCutter.Card.Migration"],
                CadTexts.Format("Design.CookieCutter.Card.MigrationValue",
                    CookieCutterRuleName(last.RuleFrom.GetValueOrDefault()), CookieCutterRuleName(last.RuleTo),
                    last.InstanceFrom, last.InstanceTo),
                "Design.CookieCutter.Card.Migration"));
        }
        // With no saved model yet, warming is started so the summary lines can fill in.
        if (CookieCutterSavedModel(instance) == null) WarmCookieCutter(instance);
        lines.AddRange(CookieCutterSummaryLines(instance));
        if (CookieCutterLastOutput(instance.InstanceId, item.Id) is { } lastOutput)
            lines.Add(new(CadTexts["Design.CookieCutter.Card.LastOutput"], lastOutput, "Design.CookieCutter.Card.LastOutput"));
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.CookieCutter.Card.ItemId"));

        // Editing needs no block reason and no open template settings panel. Otherwise the edit
        // action is shown disabled with the reason text.
        var editable = blockReason == null && !IsTemplateSettingsOpen;
        List<DeskPlateNotice> cardNotices = [];
        if (blockReason != null)
            cardNotices.Add(new(PpNoticeKind.Warning, blockReason, "Design.CookieCutter.Card.Blocked"));
        if (!identity.Ready)
            cardNotices.Add(new(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                CookieCutterIdentityText(identity), "Design.CookieCutter.Card.Identity"));
        // The real-world-unverified info notice is added to every card.
        cardNotices.Add(new(PpNoticeKind.Info, CookieCutterPhraseText("realUnverified", []), "Design.CookieCutter.Card.RealUnverified"));
        List<DeskPlateAction> actions =
        [
            new(CadTexts["Template.Card.EditTemplate"],
                editable ? new AsyncRelayCommand(() => EditCookieCutterAsync(instance, output.Role)) : null,
                "Design.CookieCutter.Card.EditTemplate", "soft", blockReason ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["Design.CookieCutter.Card.Output"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Output.Pick.All"),
        ];
        // 需要确认身份时，首个动作为「确认」。
        if (CookieCutterNeedsMigration(identity))
            actions.Insert(0, new DeskPlateAction(CadTexts["Design.CookieCutter.Identity.ConfirmAction"],
                editable && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmCookieCutterIdentityFromCardAsync(instance)) : null,
                "Design.CookieCutter.Card.ConfirmIdentity", "soft", blockReason ?? CadTexts["Template.Card.FinishSessionFirst"]));

        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Design.CookieCutter.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = instance.Outputs.Select(o => new DeskPlateChip(
                CookieCutterRoleName(o.Role), $"v{o.Revision ?? 1}", "Design.CookieCutter.Card.Member." + o.Role,
                o.ItemId == item.Id ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])),
                isSelected: o.ItemId == item.Id)).ToArray(),
            Notices = cardNotices,
            PrimaryActions = actions,
            SuiteActions =
            [
                new(CadTexts["Design.CookieCutter.Card.Copy"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunCookieCutterActionAsync("copy", instance, item.Id)) : null,
                    "Design.CookieCutter.Card.Copy", tone: "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunCookieCutterActionAsync("detach", instance, item.Id)) : null,
                    "Design.CookieCutter.Card.Detach", tone: "ghost"),
                new(CadTexts["Design.CookieCutter.Card.Delete"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunCookieCutterActionAsync("delete", instance, item.Id)) : null,
                    "Design.CookieCutter.Card.Delete", tone: "danger"),
            ],
        };
    }

    private async Task ConfirmCookieCutterIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        // Opens the editor for this instance when another or none is open. If it still is not open
        // afterwards, for example because opening was refused, nothing is confirmed.
        if (_ccsEdit?.InstanceId != instance.InstanceId) await EditCookieCutterAsync(instance, null);
        if (_ccsEdit?.InstanceId != instance.InstanceId) return;
        await ConfirmCookieCutterIdentityAsync();
    }

    private async Task<bool> EnsureCookieCutterReadyAsync(Guid instanceId, string action)
    {
        // Returns true when no edit is open for this instance, so the action proceeds. It returns
        // false if the lifecycle gate refuses or the edit was replaced while waiting.
        if (_ccsEdit is not { } edit || edit.InstanceId != instanceId) return true;
        if (!await PassCookieCutterLifecycleGateAsync(action)
            || !ReferenceEquals(edit, _ccsEdit)) return false;
        // When the edit cannot output, the user chooses to continue or revert. Continue returns
        // false, which cancels the action.
        if (edit.CanOutput) return true;
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Design.CookieCutter.Card.NotReadyTitle"],
            CadTexts.Format("Design.CookieCutter.Card.NotReadyBody", action), "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed == null ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        if (choice != "revert") return false;
        // With no committed result, revert only discards the preview by closing the editor, and
        // the action is still cancelled.
        if (edit.Committed == null)
        {
            CloseCookieCutter();
            return false;
        }
        RevertCookieCutterToCommitted();
        // After reverting to the committed result, the action proceeds only if output is now
        // possible, or when no edit remains.
        return _ccsEdit?.CanOutput ?? true;
    }

    private async Task RunCookieCutterActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The action name passed in only fills the not-ready dialog text.
            if (!await EnsureCookieCutterReadyAsync(instance.InstanceId,
                    action == "delete" ? CadTexts["Design.CookieCutter.Card.Action.Delete"]
                    : action == "detach" ? CadTexts["Template.Card.DetachConfirm"]
                    : CadTexts["DeskPlate.Card.Action.Copy"]))
                return;
            // The earlier awaits may have changed the session, so the instance is re-read by id,
            // falling back to the passed one.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                       ?? instance;
            switch (action)
            {
                case "copy":
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Design.CookieCutter.DefaultName"]));
                    // After copying, the first output of the new suite is selected.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.CookieCutter.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    if (CookieCutterFreezeBlock(instance) is { } blocked)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(blocked));
                        return;
                    }
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                        CadTexts.Format("Design.CookieCutter.Card.DetachBody", instance.SuiteName), "detach",
                        CadTexts["Template.Card.DetachConfirm"], []) is not "detach") return;
                    // An open editor for this instance is closed before detach or delete, so it
                    // never edits a suite that no longer exists.
                    if (_ccsEdit?.InstanceId == instance.InstanceId) CloseCookieCutter();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["Design.CookieCutter.Card.DeleteTitle"],
                        CadTexts.Format("Design.CookieCutter.Card.DeleteBody", instance.SuiteName), "suite",
                        CadTexts["Design.CookieCutter.Card.Delete"], []) is not "suite") return;
                    if (_ccsEdit?.InstanceId == instance.InstanceId) CloseCookieCutter();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.CookieCutter.Card.Deleted"));
                    break;
            }
            // These refreshes run only after a completed action. Cancelled dialogs and blocked
            // detach return before them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException blocked)
        {
            // Session block errors are shown with their code as part-set block text.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blocked.Message, blocked.Code)));
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a generic failure status. Any other
            // exception propagates.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(error)));
        }
    }
}
