/*
 * Builds the CAD editor's item card for headphone stand part sets and handles their copy, detach,
 * delete and output actions. HeadphoneStandItemCard assembles the card's lines, member chips and
 * actions from a template instance, and its suite actions all run through
 * RunHeadphoneStandActionAsync. That method, and the member-delete interceptor, first call
 * EnsureHeadphoneStandReadyAsync, which checks the open edit in _hphEdit and may revert or close
 * it. The remaining helpers build wireframe edges for preview solids, output notes and pose texts,
 * and reuse or reset the display blocks cached in _hphBlocks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {

        /// <summary>
        /// Yields wireframe loops for a solid: closed loops for the bottom and top rings, and open
        /// two-point segments for the vertical edges between them.
        /// </summary>
        private static IEnumerable<(CadVector3[] Loop, bool Closed)> HphSolidEdges(HeadphoneStandSolid solid)
        {
            var v = solid.Vertices;
            if (solid.Kind == HeadphoneStandSolidKind.Ob)
            {
                // 上下两圈矩形 + 四条纵棱。
                yield return (new[] { v[0], v[1], v[3], v[2] }, true);
                yield return (new[] { v[4], v[5], v[7], v[6] }, true);
                // For the Ob kind, bottom vertex i joins top vertex i + 4.
                for (var i = 0; i < 4; i++) yield return (new[] { v[i], v[i + 4] }, false);
                yield break;
            }
            // For other kinds, Vertices holds the n bottom points followed by the n top points,
            // where n is the polygon length; fewer than three points cannot form a ring, so
            // nothing is yielded.
            var n = solid.Polygon.Length;
            if (n < 3) yield break;
            yield return (v[..n], true);  // 底圈
            yield return (v[n..], true);  // 顶圈
            // Thins out the vertical edges on large polygons. With n = 8 the step is 1, so all 8
            // edges are drawn; with n = 10 the step is 2, giving edges at 0, 2, 4, 6 and 8; with n
            // = 20 the step is 5, giving four edges at 0, 5, 10 and 15.
            var step = n <= 8 ? 1 : n / 4;
            for (var i = 0; i < n; i += step) yield return (new[] { v[i], v[n + i] }, false);
        }

        /// <summary>
        /// Builds the card for one output item of a headphone stand instance: information lines, a
        /// warning when the suite is blocked, edit and output actions, one chip per member, and
        /// suite-level copy, detach and delete actions.
        /// </summary>
        private DeskPlateItemCardViewModel HeadphoneStandItemCard(
            CadDesignItem item,
            CadPartSetTemplateInstance instance)
        {
            // A block reason, if present, is used three times: it disables template editing, it
            // becomes the edit action's hint, and it is shown as a warning notice.
            var blocked = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason
                ? PartSetBlockText(reason, "B-LOCKED-MEMBER") : null;
            // Single throws unless the item appears exactly once among the instance's outputs, so
            // callers must pass an item that belongs to this instance.
            var output = instance.Outputs.Single(o => o.ItemId == item.Id);
            var style = HeadphoneStandParameterResolver.E(instance.Parameters, "style");
            var lines = new System.Collections.Generic.List<DeskPlateLine>
            {
                new(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("HeadphoneStand.Card.SourceValue", HeadphoneStandDetail(instance)),
                    "Design.HeadphoneStand.Card.Source"),
                new(CadTexts["DeskPlate.Card.Role"],
                    CadTexts.Format("HeadphoneStand.Card.RoleValue", HeadphoneStandRoleName(output.Role, style), output.Revision ?? 1),
                    "Design.HeadphoneStand.Card.Role")
            };
            // WarmHeadphoneStand is called only when the resolver has no cached result for these
            // parameters, and it runs before the summary lines are built.
            if (HeadphoneStandParameterResolver.TryCached(instance.Parameters) is null)
            {
                WarmHeadphoneStand(instance.Parameters);
            }
            lines.AddRange(HeadphoneStandSummaryLines(instance));
            // The "N" format gives 32 hex digits with no hyphens, and the card shows only the
            // first 8.
            lines.Add(new(CadTexts["DeskPlate.Card.ItemId"],
                item.Id.ToString("N")[..8], "Design.HeadphoneStand.Card.ItemId"));
            // Editing is offered only when the suite is not blocked and no template settings panel
            // is already open; otherwise the hint shows the block text, or the finish-session text
            // when there is no block.
            var settingsOpen = blocked is null && !IsTemplateSettingsOpen;
            var notices = new List<DeskPlateNotice>();
            if (blocked is not null) notices.Add(new(PpNoticeKind.Warning, blocked, "Design.HeadphoneStand.Card.Blocked"));
            // A suite with more than one output gets an output-all action plus one action per
            // member; a single-output instance gets one output action for this item alone.
            var suite = instance.Outputs.Count > 1;
            var primary = new List<DeskPlateAction>
            {
                new(CadTexts["Template.Card.EditTemplate"],
                    settingsOpen ? new AsyncRelayCommand(() => EditHeadphoneStandAsync(instance, output.Role)) : null,
                    "Design.HeadphoneStand.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"])
            };
            if (suite)
            {
                // Every output action has a null command when CanModifyFormalDocument is false.
                primary.Add(new(CadTexts["HeadphoneStand.Card.OutputSuite"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(
                        instance.Outputs.Select(o => o.ItemId).ToArray())) : null, "Output.Pick.All", "soft"));
                foreach (var member in instance.Outputs)
                {
                    primary.Add(new(CadTexts.Format("HeadphoneStand.Card.OutputMember", HeadphoneStandRoleName(member.Role, style)),
                        CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([member.ItemId])) : null,
                        member.Role == "pressurePad" ? "Output.Pick.PadOnly" : "Output.Pick.ClampOnly", "soft"));
                }
            }
            else
            {
                primary.Add(new(CadTexts["HeadphoneStand.Card.Output"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(
                        [item.Id])) : null, "Output.Pick.All", "soft"));
            }
            // Revisions default to 1 when missing. The chip for the current item is marked
            // selected, and the suite actions pass their action names to
            // RunHeadphoneStandActionAsync.
            return new DeskPlateItemCardViewModel
            {
                Title = CadTexts.Format("HeadphoneStand.Card.Title", instance.SuiteName),
                Lines = lines, Members = [.. instance.Outputs.Select(o => new DeskPlateChip(
                    HeadphoneStandRoleName(o.Role, style), $"v{o.Revision ?? 1}",
                    "Design.HeadphoneStand.Card.Member." + o.Role, new RelayCommand(() =>
                        {
                            // Selecting another member and then refreshing the card rebuilds the
                            // card around that member's item.
                            SelectDesignItems([o.ItemId]);
                            RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard();
                        }), isSelected: o.ItemId == item.Id))], Notices = notices, PrimaryActions = primary,
                SuiteActions = [
                    new(CadTexts["HeadphoneStand.Card.CopySuite"], CanModifyFormalDocument ? new AsyncRelayCommand(
                        () => RunHeadphoneStandActionAsync("copy", instance, item.Id)) : null, "Design.HeadphoneStand.Card.Copy", "ghost"),
                    new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(
                        () => RunHeadphoneStandActionAsync("copy-geometry", instance, item.Id)) : null, "Design.HeadphoneStand.Card.CopyGeometry", "ghost"),
                    new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(
                        () => RunHeadphoneStandActionAsync("detach", instance, item.Id)) : null, "Design.HeadphoneStand.Card.Detach", "ghost"),
                    new(CadTexts["HeadphoneStand.Card.DeleteSuite"], CanModifyFormalDocument ? new AsyncRelayCommand(
                        () => RunHeadphoneStandActionAsync("delete", instance, item.Id)) : null, "Design.HeadphoneStand.Card.Delete", "danger")]
            };
        }

        /// <summary>
        /// Returns true, so the caller's action may go on, when there is no open edit, when the
        /// edit belongs to another instance, or when the edit can already output. Otherwise it asks
        /// the user; any answer other than "revert" cancels the action.
        /// </summary>
        private async Task<bool> EnsureHeadphoneStandReadyAsync(Guid instanceId, string action)
        {
            var edit = _hphEdit;
            if (edit is null || edit.InstanceId != instanceId || edit.CanOutput) return true;
            if (await DeskPlateDialog.AskAsync(CadTexts["HeadphoneStand.Card.NotReadyTitle"],
                    CadTexts.Format("HeadphoneStand.Card.NotReadyBody", action), "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
                    [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]) != "revert")
                return false;
            // With nothing committed, reverting means discarding the preview: the edit is closed,
            // and the caller's action is still cancelled.
            if (edit.Committed is null) { CloseHeadphoneStand(); return false; }
            RevertHeadphoneStandToCommitted();
            // After reverting, readiness is checked again; a missing edit counts as ready.
            return _hphEdit?.CanOutput ?? true;
        }

        /// <summary>
        /// Runs one suite action: "copy", "copy-geometry", "detach" or "delete". It refreshes the
        /// tree, preview, card and dimensions only when the action completes, because every cancel
        /// path returns before that point.
        /// </summary>
        private async Task RunHeadphoneStandActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
        {
            try
            {
                // The action name selects the text used in the not-ready dialog; "copy" and
                // "copy-geometry" share the copy text.
                if (!await EnsureHeadphoneStandReadyAsync(instance.InstanceId,
                        CadTexts[action switch { "delete" => "HeadphoneStand.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm", _ => "DeskPlate.Card.Action.Copy" }]))
                    return;
                // Reloads the instance from the session, because the readiness step may have
                // reverted the edit; it keeps the passed instance if the session no longer lists
                // it.
                instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
                switch (action)
                {
                    case "copy":
                        // The copy is named through NextPartSetName from the default headphone
                        // stand name, and its first output is selected.
                        var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.HeadphoneStand"]));
                        SelectDesignItems([copy.Outputs[0].ItemId]);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("HeadphoneStand.Card.Copied", copy.SuiteName));
                        break;
                    case "copy-geometry":
                        // Only the given member is copied, as plain geometry, and the new item is
                        // selected.
                        var detached = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                        SelectDesignItems([detached]);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                        break;
                    case "detach":
                        if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                                CadTexts.Format("HeadphoneStand.Card.DetachBody", instance.SuiteName), "detach",
                                CadTexts["Template.Card.DetachConfirm"], []) != "detach") return;
                        // An open edit of this suite is closed before the suite is detached.
                        if (_hphEdit?.InstanceId == instance.InstanceId) CloseHeadphoneStand();
                        await _session.DetachPartSetAsync(instance.InstanceId);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                        break;
                    case "delete":
                        if (await DeskPlateDialog.AskAsync(CadTexts["HeadphoneStand.Card.DeleteTitle"],
                                CadTexts.Format("HeadphoneStand.Card.DeleteBody", instance.SuiteName), "suite",
                                CadTexts["HeadphoneStand.Card.DeleteSuite"], []) != "suite") return;
                        // As with detach, an open edit of this suite is closed before deletion,
                        // and the selection is cleared afterwards.
                        if (_hphEdit?.InstanceId == instance.InstanceId) CloseHeadphoneStand();
                        await _session.DeletePartSetAsync(instance.InstanceId);
                        ClearDesignItemSelection();
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("HeadphoneStand.Card.Deleted"));
                        break;
                }
                RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard(); RefreshViewportDimensions();
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                // Only these three exception types become a status message; any other exception
                // propagates to the caller.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)));
            }
        }

        /// <summary>
        /// Returns false when none of the ids belong to a headphone stand suite, leaving the delete
        /// to the caller. Otherwise it returns true, even when the user cancels. DistinctBy makes
        /// sure each suite is asked about only once, however many of its members are selected.
        /// </summary>
        private async Task<bool> InterceptHeadphoneStandMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
        {
            var suites = itemIds.Select(id => _session.FindPartSetByItem(id, false)?.Instance).OfType<CadPartSetTemplateInstance>()
                .Where(i => i.TemplateId == "stands-holders.headphone-stand").DistinctBy(i => i.InstanceId).ToArray();
            if (suites.Length == 0) return false;
            foreach (var suite in suites)
            {
                // The delete counts as whole when every output of the suite is in the set. A whole
                // delete offers only the suite delete; a partial one offers keep (the default),
                // delete suite, or detach.
                var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
                // A refused readiness check returns at once, so the remaining suites are skipped
                // and nothing is refreshed.
                if (!await EnsureHeadphoneStandReadyAsync(suite.InstanceId, CadTexts["HeadphoneStand.Card.Action.Delete"])) return true;
                var style = HeadphoneStandParameterResolver.E(suite.Parameters, "style");
                // The dialog names the first of this suite's outputs that is in the delete set.
                var member = HeadphoneStandRoleName(suite.Outputs.First(o => itemIds.Contains(o.ItemId)).Role, style);
                var choice = whole
                    ? await DeskPlateDialog.AskAsync(CadTexts["HeadphoneStand.Card.DeleteTitle"],
                        CadTexts.Format("HeadphoneStand.Card.DeleteBody", suite.SuiteName), "suite",
                        CadTexts["HeadphoneStand.Card.DeleteSuite"], [])
                    : await DeskPlateDialog.AskAsync(CadTexts["HeadphoneStand.Card.DeleteMemberTitle"],
                        CadTexts.Format("HeadphoneStand.Card.DeleteMemberBody", suite.SuiteName, member), "keep",
                        CadTexts["DeskPlate.Card.Keep"],
                        [("suite", CadTexts["HeadphoneStand.Card.DeleteSuite"], "danger"),
                        ("detach", CadTexts["HeadphoneStand.Card.DetachEllipsis"], "soft")]);
                try
                {
                    // "keep", or any other answer, changes nothing. Detach is delegated with the
                    // first selected id that belongs to this suite, and
                    // RunHeadphoneStandActionAsync shows its own confirmation.
                    if (choice == "suite")
                    {
                        if (_hphEdit?.InstanceId == suite.InstanceId) CloseHeadphoneStand();
                        await _session.DeletePartSetAsync(suite.InstanceId);
                        ClearDesignItemSelection();
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("HeadphoneStand.Card.Deleted"));
                    }
                    else if (choice == "detach") await RunHeadphoneStandActionAsync("detach", suite, itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                }
                catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
                {
                    // This handler catches only InvalidOperationException and
                    // InvalidDataException.
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)));
                }
            }
            // The views are refreshed once, after all suites have been handled.
            RefreshObjectTree(); SchedulePreviewRefresh(true); RefreshDeskPlateItemCard();
            return true;
        }

        /// <summary>
        /// Returns null when no headphone stand instance in the document owns the item. Otherwise
        /// it returns the member's role, revision and pose text, and appends a pair note for the
        /// first other output if one exists.
        /// </summary>
        internal string? HeadphoneStandOutputNote(CadDocument document, Guid itemId)
        {
            var instance = CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.TemplateId == "stands-holders.headphone-stand"
                    && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
            if (instance is null) return null;
            var output = instance.Outputs.First(o => o.ItemId == itemId);
            var style = HeadphoneStandParameterResolver.E(instance.Parameters, "style");
            var note = CadTexts.Format("HeadphoneStand.Output.Member", HeadphoneStandRoleName(output.Role, style),
                output.Revision ?? 1, HeadphoneStandPoseText(instance, output));
            var pair = instance.Outputs.FirstOrDefault(o => o.ItemId != itemId);
            return pair is null ? note : note + CadTexts.Format("HeadphoneStand.Output.Pair",
                    HeadphoneStandRoleName(pair.Role, style), pair.Revision ?? 1);
        }
        /// <summary>
        /// Creates a block on first use, with the id prefixed "hph.", and caches it, so the same id
        /// always returns the same instance.
        /// </summary>
        private DeskPlateBlockViewModel HphBlock(string id)
            => _hphBlocks.TryGetValue(id, out var block) ? block : _hphBlocks[id] = new DeskPlateBlockViewModel("hph." + id);

        /// <summary>
        /// Resets every field of the cached block so that the only thing it shows is a single
        /// notice.
        /// </summary>
        private DeskPlateBlockViewModel HphNote(string id, PpNoticeKind kind, string message)
        {
            var block = HphBlock(id);
            block.Lines = [];
            block.Chips = [];
            block.Actions = [];
            block.Figure = null;
            block.FigureAccent = null;
            block.FigureCaption = "";
            block.Caption = "";
            block.Statuses = [];
            block.Notices = [new DeskPlateNotice(kind, message, "Design.HeadphoneStand.Note." + id)];
            return block;
        }

        /// <summary>
        /// Resets the same fields as HphNote but leaves the notices list empty as well.
        /// </summary>
        private static void HphClear(DeskPlateBlockViewModel block)
        {
            block.Lines = [];
            block.Chips = [];
            block.Actions = [];
            block.Figure = null;
            block.FigureAccent = null;
            block.FigureCaption = "";
            block.Caption = "";
            block.Statuses = [];
            block.Notices = [];
        }

        /// <summary>
        /// Formats the style and form choice names, the number of outputs and the instance's result
        /// version into one detail text.
        /// </summary>
        internal static string HeadphoneStandDetail(CadPartSetTemplateInstance instance)
        {
            var parameters = instance.Parameters;
            return UiTexts.Format("HeadphoneStand.Card.Detail",
                HeadphoneStandChoiceName("style", HeadphoneStandParameterResolver.E(parameters, "style")),
                HeadphoneStandChoiceName("form", HeadphoneStandParameterResolver.E(parameters, "form")),
                instance.Outputs.Count, instance.ResultVersion);
        }

        /// <summary>
        /// The checks run in order: side-down and back-down map directly, and top-down maps to Pad
        /// for pressurePad and to Top for other roles. Any other pose, including null, maps to
        /// BaseDown for the body of style S01 and to HeadphoneBottom otherwise.
        /// </summary>
        internal static string HeadphoneStandOutputPoseKey(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
        {
            if (output.PrintPose == "side-down") return "Design.Output.Pose.HeadphoneSide";
            if (output.PrintPose == "top-down" && output.Role != "pressurePad") return "Design.Output.Pose.HeadphoneTop";
            if (output.PrintPose == "back-down") return "Design.Output.Pose.HeadphoneBack";
            if (output.PrintPose == "top-down" && output.Role == "pressurePad") return "Design.Output.Pose.HeadphonePad";
            return HeadphoneStandParameterResolver.E(instance.Parameters, "style") == "S01" && output.Role == "body"
                ? "Design.Output.Pose.BaseDown" : "Design.Output.Pose.HeadphoneBottom";
        }

        private string HeadphoneStandPoseText(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
        {
            // A null pose is read as base-down for the measurement key; for example, role body
            // gives "body.overhang.base-down". A missing measurement gives the default value,
            // which falls under the minor text.
            var pose = output.PrintPose ?? "base-down";
            var overhang = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
            // Overhang values below 5 use the minor text; larger values are formatted with
            // HphNumber into the area text.
            return CadTexts[HeadphoneStandOutputPoseKey(instance, output)]
                + (overhang < 5 ? CadTexts["HeadphoneStand.Pose.Minor"] : CadTexts.Format("HeadphoneStand.Pose.Area", HphNumber(overhang)));
        }
    }
}
