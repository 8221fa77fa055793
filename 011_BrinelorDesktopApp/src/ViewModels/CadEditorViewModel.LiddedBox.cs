/*
 * Builds the side-panel cards for lidded-box part sets and runs their suite actions against the
 * shared _session. LiddedBoxItemCard describes one member of a suite and wires its chips and
 * actions. LiddedBoxCouponCard describes a coupon item and compares its recorded fit fingerprint
 * with the source suite's current one. Each mutating action goes through EnsureLiddedBoxReadyAsync
 * first, so an open _lidEdit session for the same instance that cannot output is reverted or
 * closed before the session changes. InterceptLiddedBoxMemberDeleteAsync turns a plain delete of
 * suite members into a suite delete or a detach. Completed changes end by refreshing the object
 * tree, the preview and the card.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Builds the card for one member item of a suite. The item must appear exactly once among the
    /// instance outputs. Edit Template is gated by the block state and the settings panel. The
    /// output and suite actions are gated only by CanModifyFormalDocument, so they can stay enabled
    /// while the suite is blocked.
    /// </summary>
    private DeskPlateItemCardViewModel LiddedBoxItemCard(
        CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        // The block text exists only when the session reports a reason. It both feeds the warning
        // notice and acts as the disabled hint on Edit Template.
        var blocked = _session.GetPartSetBlockReason(instance.InstanceId) is { } blockReason
            ? PartSetBlockText(blockReason, "B-LOCKED-MEMBER")
            : null;
        // Single throws InvalidOperationException if the item is not an output of this instance or
        // appears more than once.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        // The evaluated model is used here only for its fit fingerprint. Validity is not checked
        // before the fingerprint is read.
        var model = LiddedBoxParameterResolver.Evaluate(instance.Parameters);
        // A null output revision is shown as revision 1, matching the "v" labels on the member
        // chips.
        var lines = new List<DeskPlateLine>
        {
            new(
                CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("LiddedBox.Card.SourceValue", LiddedBoxDetail(instance)),
                "Design.LiddedBox.Card.Source"),
            new(
                CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format(
                    "LiddedBox.Card.RoleValue",
                    LiddedBoxRoleName(output.Role),
                    output.Revision ?? 1),
                "Design.LiddedBox.Card.Role")
        };
        // Summary lines go between the role line and the fit line, so the card order is source,
        // role, summary, fit, item id.
        lines.AddRange(LiddedBoxSummaryLines(instance));
        // Only the first 8 characters of the fingerprint are shown. A fingerprint shorter than 8
        // characters, for example 5, shows "—" rather than a partial value.
        lines.Add(new DeskPlateLine(
            CadTexts["LiddedBox.Card.Fit"],
            CadTexts.Format(
                "LiddedBox.Card.FitValue",
                model.FitFingerprint.Length >= 8 ? model.FitFingerprint[..8] : "—"),
            "Design.LiddedBox.Card.Fit"));
        // The "N" format writes the Guid as 32 hex digits without hyphens, so the first 8
        // characters are hex digits only.
        lines.Add(new DeskPlateLine(
            CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8],
            "Design.LiddedBox.Card.ItemId"));

        // While the template settings panel is open, editing is refused even without a block. The
        // fallback hint then tells the user to finish that session first.
        var allowCommands = blocked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked is not null)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Warning,
                blocked,
                "Design.LiddedBox.Card.Blocked"));
        }

        // One info notice is added per missing font family. Several outlines that share an
        // unavailable family produce a single notice.
        foreach (var missingFont in instance.TextOutlines.Values
                     .Where(o => !FontAvailable(o))
                     .DistinctBy(o => o.Font.Family))
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts.Format("LiddedBox.Card.FontMissing", missingFont.Font.Family),
                "Design.LiddedBox.Card.FontMissing"));
        }

        // Chips list every output of the suite, and the last chip argument marks the member this
        // card was built for.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("LiddedBox.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = instance.Outputs.Select(o => new DeskPlateChip(
                LiddedBoxRoleName(o.Role),
                "v" + (o.Revision ?? 1),
                "Design.LiddedBox.Card.Member." + o.Role,
                new RelayCommand(() =>
                {
                    // Selecting the member comes before the refreshes, so the card rebuilt by
                    // RefreshDeskPlateItemCard describes the newly chosen member.
                    SelectDesignItems([o.ItemId]);
                    RefreshObjectTree();
                    SchedulePreviewRefresh();
                    RefreshDeskPlateItemCard();
                }),
                o.ItemId == item.Id)).ToList(),
            Notices = notices,
            PrimaryActions =
            [
                new DeskPlateAction(
                    CadTexts["Template.Card.EditTemplate"],
                    allowCommands
                        ? new AsyncRelayCommand(() => EditLiddedBoxAsync(instance, output.Role))
                        : null,
                    "Design.LiddedBox.Card.EditTemplate",
                    "soft",
                    blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
                new DeskPlateAction(
                    CadTexts["LiddedBox.Card.OutputSuite"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            OpenDeskPlateOutputAsync(instance.Outputs.Select(o => o.ItemId).ToArray()))
                        : null,
                    "Design.LiddedBox.Card.OutputSuite"),
                new DeskPlateAction(
                    CadTexts.Format(
                        "LiddedBox.Card.OutputMember",
                        LiddedBoxRoleName(output.Role)),
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id]))
                        : null,
                    "Design.LiddedBox.Card.OutputMember")
            ],
            SuiteActions =
            [
                new DeskPlateAction(
                    CadTexts["LiddedBox.Card.CopySuite"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunLiddedBoxActionAsync("copy", instance, item.Id))
                        : null,
                    "Design.LiddedBox.Card.Copy",
                    "ghost"),
                new DeskPlateAction(
                    CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunLiddedBoxActionAsync("copy-geometry", instance, item.Id))
                        : null,
                    "Design.LiddedBox.Card.CopyGeometry",
                    "ghost"),
                new DeskPlateAction(
                    CadTexts["LiddedBox.Card.Coupon"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunLiddedBoxActionAsync("coupon", instance, item.Id))
                        : null,
                    "Design.LiddedBox.Card.Coupon",
                    "ghost"),
                new DeskPlateAction(
                    CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunLiddedBoxActionAsync("detach", instance, item.Id))
                        : null,
                    "Design.LiddedBox.Card.Detach",
                    "ghost"),
                new DeskPlateAction(
                    CadTexts["LiddedBox.Card.DeleteSuite"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunLiddedBoxActionAsync("delete", instance, item.Id))
                        : null,
                    "Design.LiddedBox.Card.Delete",
                    "danger")
            ]
        };
    }

    /// <summary>
    /// Builds the card for a coupon item. The card shows the source, the level, the print
    /// direction, the recorded fingerprint and a freshness state. It offers adoption of the coupon
    /// level only when the source still exists and its fit is unchanged.
    /// </summary>
    private DeskPlateItemCardViewModel LiddedBoxCouponCard(
        CadDesignItem item,
        CadAuxiliaryItemInfo coupon)
    {
        // The source suite is looked up by id and is null when it is no longer in the session. A
        // null source switches the card to the deleted state with no actions.
        var source = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == coupon.SourceInstanceId)?.Instance;
        var evaluated = source is null
            ? null
            : LiddedBoxParameterResolver.Evaluate(source.Parameters);
        // The current fingerprint is computed only for a valid evaluation. An invalid one leaves
        // null, which cannot equal the recorded fingerprint, so the coupon counts as stale.
        var current = evaluated?.IsValid == true
            ? LiddedBoxParameterResolver.BaseFingerprint(evaluated.FitValues)
            : null;
        // A deleted source is never reported as stale. That case gets its own state text and no
        // stale notice.
        var stale = source is not null && current != coupon.SourceFitFingerprint;
        var state = source is null
            ? CadTexts["DeskPlate.CouponCard.SourceDeleted"]
            : stale
                ? CadTexts.Format("LiddedBox.CouponCard.Stale", source.ResultVersion)
                : CadTexts.Format("LiddedBox.CouponCard.Same", source.ResultVersion);
        // A coupon without fit values gets an empty ordinal dictionary, so the level lookup below
        // simply misses.
        var fitValues = (IReadOnlyDictionary<string, double>?)coupon.FitValues
                        ?? new Dictionary<string, double>(StringComparer.Ordinal);
        // Without an evaluated source, the field name falls back to "c". Otherwise it depends on
        // the evaluated lid kind.
        var levelField = evaluated is null
            ? "c"
            : LiddedBoxTemplateDefinition.CouponField(evaluated.Lid);
        // The box, slide and neck pieces have no level. For other pieces, a missing field also
        // gives null, which the card shows as the base text.
        var couponLevel = coupon.Piece is "box" or "slide" or "neck"
            ? null
            : fitValues.TryGetValue(levelField, out var fitLevel)
                ? (double?)fitLevel
                : null;
        // Adoption needs a live source, an unchanged fingerprint and a concrete level. The adopt
        // action additionally requires the settings panel to be closed or already editing this
        // same instance.
        var canAdopt = source is not null && !stale && couponLevel is not null;

        // With no source, the card offers no primary actions. Otherwise the adopt hint prefers the
        // stale reason, then the base-level reason, then the finish-session text. Regenerate
        // reopens the editor on the lid role.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts["LiddedBox.CouponCard.Title"],
            Lines =
            [
                new DeskPlateLine(
                    CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format(
                        "DeskPlate.CouponCard.SourceValue",
                        coupon.SourceName,
                        coupon.SourceVersion,
                        LiddedCouponPieceName(coupon.Piece)),
                    "Design.LiddedBox.Coupon.Source"),
                new DeskPlateLine(
                    CadTexts["LiddedBox.CouponCard.Level"],
                    couponLevel is { } level
                        ? $"{levelField} {LiddedBoxParameterResolver.F(level)} mm"
                        : CadTexts["LiddedBox.CouponCard.Base"],
                    "Design.LiddedBox.Coupon.Level"),
                new DeskPlateLine(
                    CadTexts["DeskPlate.CouponCard.Direction"],
                    CadTexts[
                        coupon.PrintDirection == "flat"
                            ? "LiddedBox.CouponCard.DirectionFlat"
                            : "LiddedBox.CouponCard.DirectionUp"],
                    "Design.LiddedBox.Coupon.Direction"),
                new DeskPlateLine(
                    CadTexts["LiddedBox.CouponCard.Fingerprint"],
                    coupon.SourceFitFingerprint.Length >= 8
                        ? coupon.SourceFitFingerprint[..8]
                        : coupon.SourceFitFingerprint,
                    "Design.LiddedBox.Coupon.Fingerprint"),
                new DeskPlateLine(
                    CadTexts["DeskPlate.CouponCard.State"],
                    state,
                    "Design.LiddedBox.Coupon.State")
            ],
            Notices = stale
                ? [new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts["LiddedBox.CouponCard.StaleNotice"],
                    "Design.LiddedBox.Coupon.StaleNotice")]
                : [],
            PrimaryActions = source is null
                ? []
                :
                [
                    new DeskPlateAction(
                        CadTexts.Format(
                            "LiddedBox.Panel.Coupon.Adopt",
                            levelField,
                            couponLevel is { } adoptLevel
                                ? LiddedBoxParameterResolver.F(adoptLevel)
                                : "—"),
                        canAdopt &&
                        (!IsTemplateSettingsOpen ||
                         _lidEdit?.InstanceId == source.InstanceId)
                            ? new AsyncRelayCommand(() =>
                                AdoptLiddedBoxCouponFromCardAsync(source, item.Id))
                            : null,
                        "Design.LiddedBox.Coupon.AdoptCard",
                        "soft",
                        CadTexts[
                            stale
                                ? "LiddedBox.CouponCard.AdoptStale"
                                : couponLevel is null
                                    ? "LiddedBox.CouponCard.AdoptBase"
                                    : "Template.Card.FinishSessionFirst"]),
                    new DeskPlateAction(
                        CadTexts["DeskPlate.CouponCard.Regenerate"],
                        !IsTemplateSettingsOpen
                            ? new AsyncRelayCommand(() =>
                                EditLiddedBoxAsync(source, "lid"))
                            : null,
                        "Design.LiddedBox.Coupon.Regenerate",
                        "soft",
                        CadTexts["Template.Card.FinishSessionFirst"])
                ]
        };
    }

    /// <summary>
    /// Returns true when the action may go ahead. That holds when no edit session is open for this
    /// instance, or when the open one can output. Otherwise the user chooses to revert or stop, and
    /// the result reflects the state after that choice.
    /// </summary>
    private async Task<bool> EnsureLiddedBoxReadyAsync(Guid instanceId, string action)
    {
        // The field is read once into a local, so the checks and the revert below work on the same
        // session object across the dialog await.
        var edit = _lidEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }

        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["LiddedBox.Card.NotReadyTitle"],
            CadTexts.Format("LiddedBox.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [
                ("revert",
                    edit.Committed is null
                        ? CadTexts["Template.Host.DiscardPreview"]
                        : CadTexts.Format(
                            "DoorSign.Card.RevertAndContinue",
                            edit.Committed.ResultVersion),
                    "danger")
            ]);
        // Any answer other than revert, including the default continue id, returns false, and the
        // caller abandons its action.
        if (choice != "revert")
        {
            return false;
        }

        // With no committed result to return to, reverting means discarding the preview. The
        // session is closed and the action still does not run.
        if (edit.Committed is null)
        {
            CloseLiddedBox();
            return false;
        }

        RevertLiddedBoxToCommitted();
        // After the revert, readiness depends on whether the reverted session can output. If the
        // revert cleared _lidEdit, the action proceeds.
        return _lidEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Runs one suite action by name: copy, copy-geometry, coupon, detach or delete. An unknown
    /// name passes the readiness check with the copy label, matches no case, and still refreshes
    /// the views. Only three exception types become a status message.
    /// </summary>
    private async Task RunLiddedBoxActionAsync(
        string action,
        CadPartSetTemplateInstance instance,
        Guid itemId)
    {
        try
        {
            if (!await EnsureLiddedBoxReadyAsync(
                    instance.InstanceId,
                    CadTexts[
                        action switch
                        {
                            "delete" => "LiddedBox.Card.Action.Delete",
                            "detach" => "Template.Card.DetachConfirm",
                            "coupon" => "LiddedBox.Card.Action.Coupon",
                            _ => "DeskPlate.Card.Action.Copy"
                        }]))
            {
                // Returning here skips the refreshes, since nothing has changed.
                return;
            }

            // The instance is re-read from the session because a revert during the readiness check
            // may have changed it. The passed object is the fallback when the id is no longer
            // listed.
            instance = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                ?? instance;

            switch (action)
            {
                case "copy":
                    {
                        // The copy gets the next free name built from the default lidded-box name.
                        // Its first output is selected so the card follows the new suite.
                        var copy = await _session.CopyPartSetAsync(
                            instance.InstanceId,
                            _session.NextPartSetName(CadTexts["Template.DefaultName.LiddedBox"]));
                        SelectDesignItems([copy.Outputs[0].ItemId]);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                            "LiddedBox.Card.Copied", copy.SuiteName));
                        break;
                    }
                case "copy-geometry":
                    {
                        // Copy-geometry works on the clicked member item id rather than the suite,
                        // and selects the returned item.
                        var copyId = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                        SelectDesignItems([copyId]);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                        break;
                    }
                case "coupon":
                    await GenerateLiddedBoxCouponsAsync(instance);
                    break;
                case "detach":
                    // Declining the confirmation returns before any change and skips the
                    // refreshes.
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("LiddedBox.Card.DetachBody", instance.SuiteName),
                            "detach",
                            CadTexts["Template.Card.DetachConfirm"], []) != "detach")
                    {
                        return;
                    }

                    // The editor for this instance is closed before detaching, so no edit session
                    // stays bound to an instance that has left the suite list.
                    if (_lidEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseLiddedBox();
                    }

                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["LiddedBox.Card.DeleteTitle"],
                            CadTexts.Format("LiddedBox.Card.DeleteBody", instance.SuiteName),
                            "suite",
                            CadTexts["LiddedBox.Card.DeleteSuite"], []) != "suite")
                    {
                        return;
                    }

                    if (_lidEdit?.InstanceId == instance.InstanceId)
                    {
                        CloseLiddedBox();
                    }

                    // The selection is cleared after deletion because the selected members no
                    // longer exist.
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("LiddedBox.Card.Deleted"));
                    break;
            }

            // The refreshes run after every action that reaches here. The viewport dimensions are
            // included because copies and deletions change the geometry.
            RefreshObjectTree();
            SchedulePreviewRefresh();
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only InvalidOperationException, InvalidDataException and ArgumentException are
            // turned into a status message. Other exceptions propagate to the command.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    /// <summary>
    /// Handles a delete request for a set of item ids. It returns false when none belong to a
    /// lidded-box suite, and true otherwise, even when the user cancels or the readiness check
    /// stops it.
    /// </summary>
    private async Task<bool> InterceptLiddedBoxMemberDeleteAsync(
        IReadOnlyCollection<Guid> itemIds)
    {
        // Only suites of the lidded-box template are intercepted. DistinctBy ensures a suite with
        // several selected members is asked about once.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "containers.lidded-box")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        if (suites.Length == 0)
        {
            return false;
        }

        foreach (var suite in suites)
        {
            // The delete counts as whole when every output of the suite is among the requested
            // ids. For example, selecting both members of a two-member suite gives a single suite
            // confirmation.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // A refused readiness check stops the loop at once. Suites not yet visited are not
            // asked, and the final refreshes are skipped.
            if (!await EnsureLiddedBoxReadyAsync(
                    suite.InstanceId,
                    CadTexts["LiddedBox.Card.Action.Delete"]))
            {
                return true;
            }

            // A whole-suite delete only asks for confirmation. A partial delete defaults to keep
            // and offers suite deletion or detaching instead.
            var choice = whole
                ? await DeskPlateDialog.AskAsync(
                    CadTexts["LiddedBox.Card.DeleteTitle"],
                    CadTexts.Format("LiddedBox.Card.DeleteBody", suite.SuiteName),
                    "suite",
                    CadTexts["LiddedBox.Card.DeleteSuite"], [])
                : await DeskPlateDialog.AskAsync(
                    CadTexts["LiddedBox.Card.DeleteMemberTitle"],
                    CadTexts.Format(
                        "LiddedBox.Card.DeleteMemberBody",
                        suite.SuiteName),
                    "keep",
                    CadTexts["DeskPlate.Card.Keep"],
                    [
                        ("suite",
                            CadTexts["LiddedBox.Card.DeleteSuite"],
                            "danger"),
                        ("detach",
                            CadTexts["LiddedBox.Card.DetachEllipsis"],
                            "soft")
                    ]);

            try
            {
                // Keep, or any other answer, leaves the suite untouched and moves on to the next
                // one.
                switch (choice)
                {
                    case "suite":
                        if (_lidEdit?.InstanceId == suite.InstanceId)
                        {
                            CloseLiddedBox();
                        }

                        await _session.DeletePartSetAsync(suite.InstanceId);
                        ClearDesignItemSelection();
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("LiddedBox.Card.Deleted"));
                        break;
                    case "detach":
                        // Detach is delegated with the first requested id belonging to this suite.
                        // That path asks its own confirmation, repeats the readiness check and
                        // refreshes the views itself.
                        await RunLiddedBoxActionAsync(
                            "detach",
                            suite,
                            itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                        break;
                }
            }
            catch (Exception exception)
                when (exception is InvalidOperationException or InvalidDataException)
            {
                // This handler catches only InvalidOperationException and InvalidDataException. A
                // failure in one suite is reported and the loop continues with the next.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(exception)));
            }
        }

        // Refreshing once after the loop covers every suite handled above, including the case
        // where the user kept them all.
        RefreshObjectTree();
        SchedulePreviewRefresh();
        RefreshDeskPlateItemCard();
        return true;
    }
}
