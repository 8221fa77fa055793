/*
 * Builds the picture-frame version of the member card for a selected design item, and runs the
 * suite commands that the card and the delete path offer. The card builder reads the session's
 * block state, the instance outputs, the migration log and the saved model. It then attaches
 * actions whose commands are null when editing or document changes are not allowed. Copy, detach
 * and delete go through RunPictureFrameActionAsync. Before acting, it asks
 * EnsurePictureFrameReadyAsync whether an open, not-yet-outputtable edit of that instance may go
 * on or must be reverted. InterceptPictureFrameMemberDeleteAsync handles deletes that touch frame
 * members, suite by suite, and PictureFrameOutputNote writes the per-member note for output
 * listings.
 */
namespace Brinelor.Desktop.App.ViewModels;

using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

public sealed partial class CadEditorViewModel
{

    /// <summary>画框成员卡：来源、角色、迁移记录、形状摘要、提示与套件操作。</summary>
    private DeskPlateItemCardViewModel PictureFrameItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A non-null block reason marks the member as locked. It becomes the warning notice, turns
        // off editing, and is shown as the disabled reason on the edit and confirm actions.
        var blockReason = _session.GetPartSetBlockReason(instance.InstanceId);
        var blocked = blockReason is not null ? PartSetBlockText(blockReason, "B-LOCKED-MEMBER") : null;
        // Single throws unless exactly one output of this instance refers to the item, so the card
        // requires the item to be a member of exactly this instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = PictureFrameIdentityOf(instance);
        var style = PictureFrameStyleOf(instance);

        // Source and role lines always come first. The role line shows the first 8 characters of
        // the id in "N" format, which has no hyphens, and a missing revision is shown as 1.
        var lines = new List<DeskPlateLine>
        {
            new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("PictureFrame.Card.SourceValue", PictureFrameDetail(instance)),
                "Design.PictureFrame.Card.Source"),
            new DeskPlateLine(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("PictureFrame.Card.RoleValue", item.Id.ToString("N").Substring(0, 8), PictureFrameRoleName(output.Role, style), output.Revision ?? 1),
                "Design.PictureFrame.Card.Role"),
        };

        // Only the first element of the tuple returned by the resolver is used here; a null or
        // empty log adds no migration line.
        var migrations = PictureFrameParameterResolver.MigrationLog(instance.Parameters).Item1;
        if (migrations is not null && migrations.Count >= 1)
        {
            // Only the latest migration entry is shown, and a missing RuleFrom is passed as 0.
            // Each migrated member is shown as its role name with the fourth and fifth tuple
            // values, joined by the list separator.
            var migration = migrations[migrations.Count - 1];
            lines.Add(new DeskPlateLine(CadTexts["PictureFrame.Card.Migration"],
                CadTexts.Format("PictureFrame.Card.MigrationValue",
                    PictureFrameRuleName(migration.RuleFrom ?? 0),
                    PictureFrameRuleName(migration.RuleTo),
                    migration.InstanceFrom,
                    migration.InstanceTo,
                    string.Join(CadTexts["Template.Host.ListSeparator"], migration.Members.Select(m =>
                        CadTexts.Format("PictureFrame.Card.MigrationMember", PictureFrameRoleName(m.Key, style), m.Value.Item4, m.Value.Item5)))),
                "Design.PictureFrame.Card.Migration"));
        }

        // When no saved model is available, warming is started and this build of the card has no
        // shape line.
        var model = PictureFrameSavedModel(instance);
        if (model is null)
        {
            WarmPictureFrame(instance);
        }
        else
        {
            lines.Add(new DeskPlateLine(CadTexts["PictureFrame.Card.Shape"],
                CadTexts.Format("PictureFrame.Card.ShapeValue", PictureFrameStyleName(style), PictureFrameShapeSummary(model)),
                "Design.PictureFrame.Card.Shape"));
        }
        lines.AddRange(PictureFrameSummaryLines(instance));
        var lastOutput = PictureFrameLastOutput(instance.InstanceId, item.Id);
        if (lastOutput is not null)
        {
            lines.Add(new DeskPlateLine(CadTexts["PictureFrame.Card.LastOutput"], lastOutput, "Design.PictureFrame.Card.LastOutput"));
        }
        // The short item id always ends the line list, after the summary lines and the optional
        // last-output line.
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N").Substring(0, 8), "Design.PictureFrame.Card.ItemId"));

        // canEdit is false while the member is blocked or the template settings are open. It gates
        // both the edit command and the identity-confirm command.
        var canEdit = blocked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blocked, "Design.PictureFrame.Card.Blocked"));
        }
        var membersBlocked = PictureFrameMembersText(instance);
        if (membersBlocked is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                CadTexts.Format("PictureFrame.Card.MembersBlocked", membersBlocked),
                "Design.PictureFrame.Card.Members"));
        }
        // For an identity that is not ready, the state "invalid" gives a Danger notice and any
        // other state gives a Warning.
        if (!identity.Ready)
        {
            notices.Add(new DeskPlateNotice(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PictureFrameIdentityText(identity),
                "Design.PictureFrame.Card.Identity"));
        }

        // When a command is null the action still appears, but it has no command; the last
        // argument carries the block reason or the finish-session text. The output action depends
        // only on CanModifyFormalDocument.
        var actions = new List<DeskPlateAction>
        {
            new DeskPlateAction(CadTexts["Template.Card.EditTemplate"],
                canEdit ? new AsyncRelayCommand(() => EditPictureFrameAsync(instance, output.Role, default)) : null,
                "Design.PictureFrame.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new DeskPlateAction(CadTexts["PictureFrame.Card.Output"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { item.Id }, default)) : null,
                "Output.Pick.All", "soft", ""),
        };
        // The confirm action is inserted at index 0 so it comes before edit and output. It needs
        // both canEdit and CanModifyFormalDocument.
        if (PictureFrameNeedsMigration(identity))
        {
            actions.Insert(0, new DeskPlateAction(CadTexts["PictureFrame.Identity.ConfirmAction"],
                canEdit && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmPictureFrameIdentityFromCardAsync(instance)) : null,
                "Design.PictureFrame.Card.ConfirmIdentity", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }

        // Member chips list only outputs whose item still exists in the document, and a null Items
        // list shows none. The chip for this item has no command and is flagged as current, while
        // the others select their item. Suite copy, detach and delete are all gated only by
        // CanModifyFormalDocument.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PictureFrame.Card.Title", instance.SuiteName),
            Lines = lines,
            Members =
            [
                .. instance.Outputs
                    .Where(o => _session.Document.Items?.Any(i => i.Id == o.ItemId) ?? false)
                    .Select(o => new DeskPlateChip(
                        PictureFrameRoleName(o.Role, style),
                        "v" + (o.Revision ?? 1),
                        "Design.PictureFrame.Card.Member." + o.Role,
                        o.ItemId == item.Id ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])),
                        o.ItemId == item.Id)),
            ],
            Notices = notices,
            PrimaryActions = actions,
            SuiteActions =
            [
                new DeskPlateAction(CadTexts["PictureFrame.Card.Copy"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPictureFrameActionAsync("copy", instance, item.Id)) : null,
                    "Design.PictureFrame.Card.Copy", "ghost", ""),
                new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPictureFrameActionAsync("detach", instance, item.Id)) : null,
                    "Design.PictureFrame.Card.Detach", "ghost", ""),
                new DeskPlateAction(CadTexts["PictureFrame.Card.Delete"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPictureFrameActionAsync("delete", instance, item.Id)) : null,
                    "Design.PictureFrame.Card.Delete", "danger", ""),
            ],
        };
    }

    /// <summary>
    /// Returns photo W×H×T, window W×H, outer size and piece count, each length formatted by PfgMm
    /// and joined by the list separator. When Dims is null the result is an empty string.
    /// </summary>
    private string PictureFrameShapeSummary(PictureFrameModel model)
    {
        var parts = new List<string>();
        var dims = model.Dims;
        if (dims is not null)
        {
            parts.Add(CadTexts.Format("PictureFrame.Card.Photo", PfgMm(dims.W), PfgMm(dims.H), PfgMm(dims.T)));
            parts.Add(CadTexts.Format("PictureFrame.Card.Window", PfgMm(dims.Win.W), PfgMm(dims.Win.H)));
            parts.Add(CadTexts.Format("PictureFrame.Card.Outer", PfgMm(dims.Wo), PfgMm(dims.Ho)));
            parts.Add(CadTexts.Format("PictureFrame.Card.Pieces", model.Members.Count));
        }
        return string.Join(CadTexts["Template.Host.ListSeparator"], parts);
    }

    /// <summary>
    /// Confirming needs this instance open in the editor. If another instance or none is being
    /// edited, the editor is opened first, and if that does not leave this instance open, nothing
    /// is confirmed.
    /// </summary>
    private async Task ConfirmPictureFrameIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        if (_pfrEdit?.InstanceId != instance.InstanceId)
        {
            await EditPictureFrameAsync(instance, null, default);
        }
        if (_pfrEdit?.InstanceId != instance.InstanceId)
        {
            return;
        }
        await ConfirmPictureFrameIdentityAsync();
    }

    /// <summary>正在编辑且尚不可输出的画框：询问继续还是回退到已提交版本。</summary>
    private async Task<bool> EnsurePictureFrameReadyAsync(Guid instanceId, string action)
    {
        // The edit is captured before the dialog is awaited. The method returns true at once when
        // there is no edit, the edit belongs to another instance, or it can already output.
        var edit = _pfrEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }
        // The default answer is "continue". The one extra option "revert" reads as discarding the
        // preview when nothing was committed, and otherwise as reverting to the committed result
        // version.
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["PictureFrame.Card.NotReadyTitle"],
            CadTexts.Format("PictureFrame.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null
                ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")],
            null, null, true, null);
        // Any answer other than "revert", including dismissing the dialog, cancels the caller's
        // action.
        if (choice != "revert")
        {
            return false;
        }
        // With no committed version, reverting means closing the editor, and the action still does
        // not go on.
        if (edit.Committed is null)
        {
            ClosePictureFrame();
            return false;
        }
        RevertPictureFrameToCommitted();
        // After the revert, the action goes on only if the edit can now output; if no edit
        // remains, it goes on.
        return _pfrEdit?.CanOutput ?? true;
    }

    private async Task RunPictureFrameActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The label is passed into the not-ready prompt. Any action other than delete or
            // detach uses the copy label.
            var actionKey = action switch
            {
                "delete" => "PictureFrame.Card.Action.Delete",
                "detach" => "Template.Card.DetachConfirm",
                _ => "DeskPlate.Card.Action.Copy",
            };
            if (!await EnsurePictureFrameReadyAsync(instance.InstanceId, CadTexts[actionKey]))
            {
                return;
            }
            // The instance is read again from the session because the readiness prompt may have
            // reverted or closed the edit; if it is not found, the passed instance is kept.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;

            switch (action)
            {
                case "copy":
                    // The copy is named by NextPartSetName from the default picture-frame name,
                    // and its first output is then selected.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.PictureFrame"]), default);
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PictureFrame.Card.Copied", copy.SuiteName), false);
                    break;
                case "detach":
                    // A non-null freeze block stops the detach before any dialog and is shown as
                    // raw status text.
                    var freezeBlock = PictureFrameFreezeBlock(instance);
                    if (freezeBlock is not null)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(freezeBlock), false);
                        return;
                    }
                    // Only an explicit "detach" answer goes on; any other answer returns without
                    // refreshing.
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format("PictureFrame.Card.DetachBody", instance.SuiteName),
                            "detach",
                            CadTexts["Template.Card.DetachConfirm"],
                            [],
                            null, null, true, null) != "detach")
                    {
                        return;
                    }
                    // An open editor on this instance is closed before the session detaches it,
                    // and the same is done before a delete.
                    if (_pfrEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePictureFrame();
                    }
                    await _session.DetachPartSetAsync(instance.InstanceId, default);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"), false);
                    break;
                case "delete":
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["PictureFrame.Card.DeleteTitle"],
                            CadTexts.Format("PictureFrame.Card.DeleteBody", instance.SuiteName),
                            "suite",
                            CadTexts["PictureFrame.Card.Delete"],
                            [],
                            null, null, true, null) != "suite")
                    {
                        return;
                    }
                    if (_pfrEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePictureFrame();
                    }
                    await _session.DeletePartSetAsync(instance.InstanceId, default);
                    // The selection is cleared after the suite and its members are deleted.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PictureFrame.Card.Deleted"), false);
                    break;
            }

            // These refreshes run only when a case reaches break; early returns from a cancelled
            // prompt or a freeze block skip them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException exception)
        {
            // Block exceptions are shown with their code through PartSetBlockText.
            // Invalid-operation, invalid-data and argument errors become an operation-failed
            // status, and all other exceptions propagate.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(exception.Message, exception.Code)), false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
        }
    }

    /// <summary>删除画框成员前逐套询问：删除整套、解除套件或保留。返回是否已接管这次删除。</summary>
    private async Task<bool> InterceptPictureFrameMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Collects the distinct picture-frame instances that own any of the given items; items
        // without a part set are dropped.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "decor.picture-frame")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        // Returning false leaves the delete to the caller's normal path.
        if (suites.Length == 0)
        {
            return false;
        }

        foreach (var suite in suites)
        {
            // whole is true when every output of the suite is in the selection. Then only
            // whole-suite deletion is offered; otherwise the choices are keep, delete suite or
            // detach.
            var whole = suite.Outputs.All(o => itemIds.Contains(o.ItemId));
            // A cancelled readiness prompt returns true, so the delete counts as handled and the
            // remaining suites are not asked about.
            if (!await EnsurePictureFrameReadyAsync(suite.InstanceId, CadTexts["PictureFrame.Card.Action.Delete"]))
            {
                return true;
            }
            // The role named in the prompt is that of the suite's first output found in the
            // selection.
            var roleName = PictureFrameRoleName(suite.Outputs.First(o => itemIds.Contains(o.ItemId)).Role, PictureFrameStyleOf(suite));
            string? choice;
            if (whole)
            {
                choice = await DeskPlateDialog.AskAsync(
                    CadTexts["PictureFrame.Card.DeleteTitle"],
                    CadTexts.Format("PictureFrame.Card.DeleteBody", suite.SuiteName),
                    "suite",
                    CadTexts["PictureFrame.Card.Delete"],
                    [],
                    null, null, true, null);
            }
            else
            {
                choice = await DeskPlateDialog.AskAsync(
                    CadTexts["PictureFrame.Card.DeleteMemberTitle"],
                    CadTexts.Format("PictureFrame.Card.DeleteMemberBody", suite.SuiteName, roleName),
                    "keep",
                    CadTexts["DeskPlate.Card.Keep"],
                    [
                        ("suite", CadTexts["PictureFrame.Card.Delete"], "danger"),
                        ("detach", CadTexts["PictureFrame.Card.DetachEllipsis"], "soft"),
                    ],
                    null, null, true, null);
            }

            try
            {
                // "keep", or a dismissed dialog, does nothing for this suite and the loop goes on
                // to the next one.
                if (choice == "suite")
                {
                    if (_pfrEdit?.InstanceId == suite.InstanceId)
                    {
                        ClosePictureFrame();
                    }
                    await _session.DeletePartSetAsync(suite.InstanceId, default);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("PictureFrame.Card.Deleted"), false);
                }
                else if (choice == "detach")
                {
                    // Detach reuses RunPictureFrameActionAsync, which asks about readiness and
                    // confirmation again, handles its own errors and refreshes. It is passed the
                    // first selected id that belongs to this suite.
                    await RunPictureFrameActionAsync("detach", suite, itemIds.First(id => suite.Outputs.Any(o => o.ItemId == id)));
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
            {
                // Unlike the action path, ArgumentException is not caught here and propagates.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)), false);
            }
        }

        // The refresh and the true result happen even if every suite was kept, so the method
        // reports that it took over the delete.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>输出清单里画框成员的说明：角色、版本、指纹、规则、摆放、状态与证据。</summary>
    internal string? PictureFrameOutputNote(CadDocument document, Guid itemId)
    {
        // Items whose historic geometry is invalid get the historic text instead of a member note.
        if (PictureFrameHistoricGeometryInvalid(document, itemId))
        {
            return PictureFrameHistoricText();
        }
        // The search runs over the given document, not the session, and returns null when the item
        // belongs to no picture frame.
        var instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "decor.picture-frame" && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (instance is null)
        {
            return null;
        }
        var output = instance.Outputs.First(o => o.ItemId == itemId);
        var geometryFingerprint = output.GeometryFingerprint;
        // Uses the first 8 characters of the geometry fingerprint when it has at least 8.
        // Otherwise it uses up to 8 of the mesh fingerprint, so a 6-character geometry fingerprint
        // falls back to the mesh one.
        var fingerprint = geometryFingerprint is not null && geometryFingerprint.Length >= 8
            ? geometryFingerprint.Substring(0, 8)
            : output.MeshFingerprint.Substring(0, Math.Min(8, output.MeshFingerprint.Length));

        var device = PictureFrameOutputDevice();
        // Only a cached model is used. On a miss, warming starts for this output device, and both
        // status and evidence show the pending text.
        var model = PictureFrameEvaluator.TryCached(instance.Parameters, device, null);
        if (model is null)
        {
            WarmPictureFrame(instance, device);
        }
        var style = PictureFrameStyleOf(instance);
        var pending = CadTexts["PictureFrame.Output.EvidencePending"];
        var status = model?.Status;
        var statusLine = status is not null ? PictureFrameOutputStatusLine(document, status, itemId) : pending;
        // Evidence follows the order of EvidenceKinds and skips kinds with no record or with state
        // "na".
        var evidence = model is null
            ? pending
            : string.Join(CadTexts["PictureFrame.Arg.ClauseSeparator"], PictureFrameTemplateDefinition.EvidenceKinds
                .Select(kind => model.Records.GetValueOrDefault(kind))
                .Where(record => record is not null && record.State != "na")
                .Select(record => PictureFrameEvidenceText(record!, true)));

        string pose;
        // The recommended pose text is used only when the recommended print pose is on and the
        // output use is manufacturing. Otherwise the note names the pose source in use, assembly
        // or edit, together with this role's pose key.
        if (!UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing)
        {
            pose = CadTexts.Format("PictureFrame.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly ? "Design.Item.Pose.Assembly" : "Design.Item.Pose.Edit"],
                CadTexts[PictureFrameOutputPoseKey(instance, output.Role)]);
        }
        else
        {
            pose = PictureFramePoseText(instance, output);
        }

        // A missing revision is shown as 1, and the rule name comes from the instance's
        // GeneratorVersion.
        var note = CadTexts.Format("PictureFrame.Output.Member",
            PictureFrameRoleName(output.Role, style),
            output.Revision ?? 1,
            fingerprint,
            PictureFrameRuleName(instance.GeneratorVersion),
            pose,
            statusLine,
            evidence);
        // When a last output exists, it is appended after a clause separator.
        var lastOutput = PictureFrameLastOutput(instance.InstanceId, itemId);
        if (lastOutput is null)
        {
            return note;
        }
        return note + CadTexts["PictureFrame.Arg.ClauseSeparator"] + lastOutput;
    }
}
