/*
 * Handles the identity and migration of shim wedge template instances in the CAD editor view
 * model. It sorts each instance's identity state and turns it into banner, card and freeze-block
 * texts. It lets the user confirm a migration, either straight from unchanged input or from a
 * rebuilt draft, and it builds the item inspector card and runs the copy, detach and delete
 * actions on the whole suite. The methods read the shared edit session `_shwEdit` and the pending
 * result `_shwAwait`, and after an await they check the session again because it can change
 * meanwhile. A background warm-up fills the resolver cache and then refreshes the viewport, the
 * card, the preview and the panel.
 */
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.ShimWedge;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Build result waiting for confirmation. ConfirmShimWedgeIdentityAsync uses its Parameters
    /// only when its Committed instance is the session's current Candidate. While it is set, the
    /// identity block shows a draft notice and offers the confirm action.
    /// </summary>
    private (TorviNia.Core.Templates.CadPartSetTemplateInstance Committed, TorviNia.Core.Models.CadDocument? PreviewDocument, TorviNia.Core.Templates.TemplateBuildTicket? Ticket, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Parameters)? _shwAwait;
    /// <summary>
    /// Key of the warm-up being run; WarmShimWedgeAsync clears it only if it still equals its own
    /// key, so a newer warm-up's key is left in place.
    /// </summary>
    private string? _shwWarmKey;
    /// <summary>
    /// Instance and token of a migration being confirmed; ShimWedgeMigrationInFlight requires both
    /// to match.
    /// </summary>
    private (Guid Instance, string Token)? _shwMigrationInFlight;

    private async Task WarmShimWedgeAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        // Evaluation failures of these three kinds are ignored so the refreshes below still run;
        // TryCached then finds no result and the panel is not refreshed.
        try { await Task.Run(() => ShimWedgeParameterResolver.EvaluateCached(parameters)); }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException) { }
        if (_shwWarmKey == key) { _shwWarmKey = null; }
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Preview and panel refresh only while an edit session is open, and the panel also needs a
        // cached result for these parameters.
        if (_shwEdit != null) { SchedulePreviewRefresh(true); }
        if (_shwEdit != null && ShimWedgeParameterResolver.TryCached(parameters) != null) { RefreshShimWedgePanel(); }
    }

    /// <summary>
    /// False when no migration is in flight, and also when only one of the instance id and the
    /// token matches.
    /// </summary>
    private bool ShimWedgeMigrationInFlight(Guid instance, string token)
        => _shwMigrationInFlight is { Instance: var pending, Token: var pendingToken }
            && pending == instance && pendingToken == token;

    /// <summary>
    /// Instances of other templates get a "normal" state carrying their generator version and empty
    /// texts, so callers can handle every instance the same way.
    /// </summary>
    internal ShimWedgeIdentityState ShimWedgeIdentityOf(CadPartSetTemplateInstance instance)
        => instance.TemplateId == "home-hardware.shim-wedge"
            ? ShimWedgeGenerator.Identity(instance)
            : new ShimWedgeIdentityState("normal", instance.GeneratorVersion, string.Empty, false, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// pending and unknown always need migration, and invalid needs it only when its rule differs
    /// from the current geometry rule; e.g. an instance already invalid under the current rule is
    /// not offered migration.
    /// </summary>
    internal static bool ShimWedgeNeedsMigration(ShimWedgeIdentityState state)
        => state.State is "pending" or "unknown"
            || (state.State == "invalid" && state.Rule != ShimWedgeGeometryRules.Current);

    /// <summary>
    /// Any state other than pending, unknown or invalid, including an unexpected string, is shown
    /// with the normal text.
    /// </summary>
    internal static string ShimWedgeIdentityStateName(ShimWedgeIdentityState state)
        => UiTexts["ShimWedge.Identity.State." + state.State switch { "pending" => "pending", "unknown" => "unknown", "invalid" => "invalid", _ => "normal" }];

    /// <summary>
    /// Zero or negative means no rule is recorded; e.g. rule 0 gives the missing text, while a
    /// positive rule that IsKnown rejects gives the unknown text with its number.
    /// </summary>
    private static string ShimWedgeRuleName(int rule)
        => rule <= 0
            ? UiTexts["ShimWedge.Identity.RuleMissing"]
            : !ShimWedgeGeometryRules.IsKnown(rule)
                ? UiTexts.Format("ShimWedge.Identity.RuleUnknown", rule)
                : UiTexts.Format("ShimWedge.Identity.Rule", rule);

    /// <summary>
    /// A ready state shows only its rule. Otherwise the text carries the state name, the reason
    /// (plus the invalid-structure clause for unknown states whose structure is invalid), the
    /// instance's rule and the current rule, so the two rules can be compared.
    /// </summary>
    internal static string ShimWedgeIdentityText(ShimWedgeIdentityState state)
        => state.Ready
            ? UiTexts.Format("ShimWedge.Identity.NormalValue", ShimWedgeRuleName(state.Rule))
            : UiTexts.Format(state.State == "invalid" ? "ShimWedge.Identity.InvalidValue" : "ShimWedge.Identity.BlockedValue",
                ShimWedgeIdentityStateName(state),
                UiTexts["ShimWedge.Arg." + state.Reason] + (state.State == "unknown" && state.StructureInvalid
                    ? UiTexts["ShimWedge.Arg.ClauseSeparator"] + UiTexts["ShimWedge.Arg.id.why.invalid"] : ""),
                ShimWedgeRuleName(state.Rule),
                ShimWedgeRuleName(ShimWedgeGeometryRules.Current));

    /// <summary>
    /// Returns the text that blocks detaching while a shim wedge identity is not ready; null for
    /// other templates or ready identities.
    /// </summary>
    private string? ShimWedgeFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "home-hardware.shim-wedge") { return null; }
        var identity = ShimWedgeIdentityOf(instance);
        return identity.Ready ? null : UiTexts.Format("ShimWedge.Identity.FreezeBlocked", instance.SuiteName, ShimWedgeIdentityText(identity));
    }

    public async Task ConfirmShimWedgeIdentityAsync()
    {
        // Confirmation needs an applied session with a committed instance, an open panel and an
        // identity that needs migration; otherwise nothing happens.
        if (_shwEdit is not { IsApplied: true } edit || edit.Committed is not { } instance || _shwPanel == null
            || !ShimWedgeNeedsMigration(ShimWedgeIdentityOf(instance))) { return; }
        // Draft errors stop the confirmation and locate the first failing field instead.
        if (edit.DraftErrors.Count > 0)
        {
            ShimWedgeLocate(edit.DraftErrors.Keys.First());
            return;
        }
        var draft = ShimWedgeValues();
        // Unchanged input confirms the committed instance as it is, with no parameters.
        if (ShimWedgeSameInput(draft, instance)) { await ConfirmShimWedgeMigrationAsync("confirm", null); return; }
        // Changed input is rebuilt first, unless the session's current result can still be used.
        if (!edit.CanUseCurrentResult) { await RebuildShimWedgeAsync(); }
        // The rebuild awaited, so the session and the pending result are checked again;
        // confirmation goes on only if the pending result is still the current candidate.
        if (edit != _shwEdit || _shwAwait is not { } awaited || edit.Candidate != awaited.Committed) { return; }
        await ConfirmShimWedgeMigrationAsync("edit", awaited.Parameters);
    }

    /// <summary>
    /// Equal counts plus every key of a found in b with an equal value means both hold the same
    /// entries; e.g. {w:2} against {w:2,h:3} fails on the count.
    /// </summary>
    private static bool ShimWedgeSameValues(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var v) && Equals(p.Value, v));

    private void RefreshShimWedgeIdentityBlock(TemplateSettingsViewModel vm)
    {
        // The block is removed when no applied session has a committed instance, or when that
        // instance's identity is ready.
        if (_shwEdit is not { IsApplied: true, Committed: { } instance } || ShimWedgeIdentityOf(instance) is not { Ready: false } identity)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var block = ShwBlock("identity");
        ShwClear(block);
        // Invalid identities get a danger notice and any other unready state gets a warning,
        // followed by the rule explanation.
        block.Notices =
        [
            new DeskPlateNotice(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning, ShimWedgeIdentityText(identity), "Design.ShimWedge.Identity.Banner"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Identity.BannerRule"], "Design.ShimWedge.Identity.Rule")
        ];
        if (_shwAwait != null) { block.Notices = block.Notices.Concat([new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Identity.DraftAwaiting"], "Design.ShimWedge.Identity.Draft")]).ToArray(); }
        // The confirm action is offered when the identity is migratable or a pending result is
        // waiting.
        block.Actions = identity.Migratable || _shwAwait != null
            ? [new DeskPlateAction(CadTexts["ShimWedge.Identity.ConfirmAction"], new AsyncRelayCommand(ConfirmShimWedgeIdentityAsync), "Design.ShimWedge.Identity.Confirm", "soft")]
            : [];
        vm.SetBlock("identity", block);
    }

    // A shim wedge item's inspector card.
    private DeskPlateItemCardViewModel ShimWedgeItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A session block reason makes the card read-only and becomes the disabled reason on the
        // edit and confirm actions.
        var blocked = _session.GetPartSetBlockReason(instance.InstanceId) is { } blockReason
            ? PartSetBlockText(blockReason, "B-LOCKED-MEMBER") : null;
        // Single throws unless the item is exactly one of the suite's outputs.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = ShimWedgeIdentityOf(instance);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("ShimWedge.Card.SourceValue", ShimWedgeDetail(instance)), "Design.ShimWedge.Card.Source")
        };
        // Shows the first 8 hex digits of the item id and the revision, with a missing revision
        // shown as 1.
        lines.Add(new(CadTexts["DeskPlate.Card.Role"],
            CadTexts.Format("ShimWedge.Card.RoleValue", output.ItemId.ToString("N")[..8], ShimWedgeRoleName(instance.Parameters),
                output.Revision ?? 1), "Design.ShimWedge.Card.Role"));
        // Only the last migration record is shown; a missing source rule becomes 0 and is shown
        // with the missing-rule text.
        if (ShimWedgeParameterResolver.MigrationLog(instance.Parameters).Records is { Count: > 0 } log)
        {
            var last = log[^1];
            lines.Add(new(CadTexts["ShimWedge.Card.Migration"],
                CadTexts.Format("ShimWedge.Card.MigrationValue", ShimWedgeRuleName(last.RuleFrom ?? 0), ShimWedgeRuleName(last.RuleTo),
                    last.InstanceFrom, last.InstanceTo, last.BodyFrom, last.BodyTo), "Design.ShimWedge.Card.Migration"));
        }
        // Shape and contact lines need a cached evaluation; without one a warm-up starts, and when
        // it finishes it refreshes this card.
        if (ShimWedgeParameterResolver.TryCached(instance.Parameters) is { } model)
        {
            if (model.HasGeometry)
            {
                lines.Add(new(CadTexts["ShimWedge.Card.Shape"],
                    CadTexts.Format("ShimWedge.Card.ShapeValue", ShimWedgeStyleLabel(model), ShimWedgeArgumentText(ShimWedgeParameterResolver.ShapeText(model)), ShimWedgeChoiceName("k.by", model.Basis)),
                    "Design.ShimWedge.Card.Shape"));
                lines.Add(new(CadTexts["ShimWedge.Card.Contact"], ShimWedgeContactLine(model), "Design.ShimWedge.Card.Contact"));
            }
        }
        else
        {
            WarmShimWedge(instance.Parameters);
        }
        lines.AddRange(ShimWedgeSummaryLines(instance));
        if (ShimWedgeLastOutput(instance.InstanceId, item.Id) is { } produced)
        {
            lines.Add(new(CadTexts["ShimWedge.Card.LastOutput"], produced, "Design.ShimWedge.Card.LastOutput"));
        }
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.ShimWedge.Card.ItemId"));
        // Editing needs an unblocked suite and closed template settings.
        var editable = blocked == null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked != null) { notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blocked, "Design.ShimWedge.Card.Blocked")); }
        if (!identity.Ready)
        {
            notices.Add(new DeskPlateNotice(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                ShimWedgeIdentityText(identity), "Design.ShimWedge.Card.Identity"));
        }
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"], editable ? new AsyncRelayCommand(() => EditShimWedgeAsync(instance)) : null,
                "Design.ShimWedge.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["ShimWedge.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { item.Id })) : null, "Output.Pick.All", "soft")
        };
        // Instances that need migration get the confirm action in first place; it is enabled only
        // when the card is editable and the formal document can be modified.
        if (ShimWedgeNeedsMigration(identity))
        {
            primary.Insert(0, new DeskPlateAction(CadTexts["ShimWedge.Identity.ConfirmAction"],
                editable && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmShimWedgeIdentityFromCardAsync(instance)) : null,
                "Design.ShimWedge.Card.ConfirmIdentity", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        // Members holds one chip per output, marking the chip of this item; the suite actions are
        // disabled when the formal document cannot be modified.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("ShimWedge.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = instance.Outputs.Select(o => new DeskPlateChip(ShimWedgeRoleName(instance.Parameters),
                "v" + (o.Revision ?? 1), "Design.ShimWedge.Card.Member." + o.Role, null, o.ItemId == item.Id)).ToList(),
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions =
            [
                new(CadTexts["ShimWedge.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunShimWedgeActionAsync("copy", instance, item.Id)) : null, "Design.ShimWedge.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunShimWedgeActionAsync("detach", instance, item.Id)) : null, "Design.ShimWedge.Card.Detach", "ghost"),
                new(CadTexts["ShimWedge.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunShimWedgeActionAsync("delete", instance, item.Id)) : null, "Design.ShimWedge.Card.Delete", "danger")
            ]
        };
    }

    private async Task ConfirmShimWedgeIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        // Opens a session for this instance if none or another one is open; if the open session
        // still belongs to another instance afterwards, nothing is confirmed.
        if (_shwEdit?.InstanceId != instance.InstanceId) { await EditShimWedgeAsync(instance); }
        if (_shwEdit?.InstanceId != instance.InstanceId) { return; }
        await ConfirmShimWedgeIdentityAsync();
    }

    /// <summary>Asks before acting on a suite whose open edit session has no usable result.
    /// false = stop; discarding an uncommitted preview closes the session.</summary>
    private async Task<bool> EnsureShimWedgeReadyAsync(Guid instanceId, string action)
    {
        var edit = _shwEdit;
        // No session for this instance, or a session that can already output, needs no question.
        if (edit == null || edit.InstanceId != instanceId || edit.CanOutput) { return true; }
        var answer = await DeskPlateDialog.AskAsync(CadTexts["ShimWedge.Card.NotReadyTitle"],
            CadTexts.Format("ShimWedge.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed == null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        // Any answer other than revert stops the action.
        if (answer != "revert") { return false; }
        if (edit.Committed is null) { CloseShimWedge(); return false; }
        // With a committed result the session is reverted to it. The action then continues only if
        // the reverted session can output, or if no session remains.
        RevertShimWedgeToCommitted();
        return _shwEdit?.CanOutput ?? true;
    }

    // Whole-suite structural actions. Each re-resolves the suite fresh before acting.
    private async Task RunShimWedgeActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The question names the action: delete and detach use their own texts, and any other
            // action uses the copy text.
            if (!await EnsureShimWedgeReadyAsync(instance.InstanceId,
                    CadTexts[action switch { "delete" => "ShimWedge.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }])) { return; }
            // Re-resolved after the awaited dialog; falls back to the passed instance when the
            // session no longer lists the suite.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            switch (action)
            {
                case "copy":
                {
                    // The copy is named by NextPartSetName from the default shim wedge name, and
                    // its first output becomes the selection.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.ShimWedge"]), CancellationToken.None);
                    SelectDesignItems(new[] { copy.Outputs[0].ItemId });
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("ShimWedge.Card.Copied", copy.SuiteName), false);
                    break;
                }
                case "detach":
                    // Detach is refused with the block text while the identity is not ready,
                    // before the user is asked.
                    if (ShimWedgeFreezeBlock(instance) is { } detachBlock)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(detachBlock), false);
                        return;
                    }

                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("ShimWedge.Card.DetachBody", instance.SuiteName), "detach", CadTexts["Template.Card.DetachConfirm"],
                            []) != "detach") { return; }
                    // An open session on this suite is closed before the suite is detached.
                    if (_shwEdit?.InstanceId == instance.InstanceId) { CloseShimWedge(); }
                    await _session.DetachPartSetAsync(instance.InstanceId, CancellationToken.None);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(CadTexts["ShimWedge.Card.DeleteTitle"],
                            CadTexts.Format("ShimWedge.Card.DeleteBody", instance.SuiteName), "suite", CadTexts["ShimWedge.Card.Delete"],
                            []) != "suite") { return; }
                    // An open session on this suite is closed before the suite is deleted, and the
                    // selection is cleared afterwards.
                    if (_shwEdit?.InstanceId == instance.InstanceId) { CloseShimWedge(); }
                    await _session.DeletePartSetAsync(instance.InstanceId, CancellationToken.None);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("ShimWedge.Card.Deleted"), false);
                    break;
            }
            // Views refresh after every action that completes; a declined dialog or a detach block
            // returns earlier and skips them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException blocked)
        {
            // Blocked suites report their block text, the three listed exception kinds report a
            // general failure message, and other exceptions propagate.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(blocked.Message, blocked.Code)), false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
        }
    }

    // The shim has one member, the body; its name follows the style and groove base.
    internal static string ShimWedgeRoleName(string style, string grooveBase)
        => ShimWedgeTemplateDefinition.RoleName(ShimWedgeTemplateDefinition.BodyRole, style, grooveBase);

    /// <summary>
    /// Reads the style and g.base parameters and names the body role from them.
    /// </summary>
    internal static string ShimWedgeRoleName(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ShimWedgeRoleName(ShimWedgeParameterResolver.E(values, "style"), ShimWedgeParameterResolver.E(values, "g.base"));
}
