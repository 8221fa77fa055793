/*
 * Builds the side-panel item card for members of a pattern-coaster part set and runs the suite
 * actions that the card offers. An item whose historic geometry is invalid gets a frozen card, a
 * banner and an output block that show the historic text; any other member gets a full card built
 * from its instance and the session. Copy, detach and delete from the card all pass through
 * RunPatternCoasterActionAsync. That method first calls EnsurePatternCoasterReadyAsync, which may
 * revert or close an open edit of the same instance that cannot output yet. Deletes started
 * elsewhere are intercepted suite by suite with the same readiness check, and each completed path
 * refreshes the tree, the preview and the card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;


namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// A null result means the item is not in the historic-invalid state. The caller then needs
    /// another card.
    /// </summary>
    private DeskPlateItemCardViewModel PatternCoasterFrozenItemCard(
        CadDocument document,
        CadDesignItem item)
    {
        if (!PatternCoasterHistoricGeometryInvalid(document, item.Id))
        {
            return null;
        }

        // FrozenTemplate is dereferenced without a null check, so it must be set whenever the
        // historic check passes. Its GeometryFingerprint must be at least 8 characters long,
        // because the [..8] range slice throws on a shorter string.
        var info = item.FrozenTemplate;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PatternCoaster.Card.Title", item.Name),
            Lines = new[]
            {
                new DeskPlateLine(
                    CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format(
                        "PatternCoaster.Frozen.SourceValue",
                        PatternCoasterRuleName(info.GeneratorVersion),
                        info.GeometryFingerprint[..8]),
                    "Design.PatternCoaster.Frozen.Source"),
                new DeskPlateLine(
                    CadTexts["PatternCoaster.Frozen.State"],
                    CadTexts["PatternCoaster.Tree.Tag.HistoricInvalid"],
                    "Design.PatternCoaster.Frozen.State"),
                new DeskPlateLine(
                    CadTexts["PatternCoaster.Frozen.Reason"],
                    UiTexts["PatternCoaster.Arg.id.histBad"],
                    "Design.PatternCoaster.Frozen.Reason"),
                new DeskPlateLine(
                    CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8],
                    "Design.PatternCoaster.Frozen.ItemId")
            },
            Notices = new[]
            {
                new DeskPlateNotice(
                    PpNoticeKind.Danger,
                    PatternCoasterHistoricText(),
                    "Design.PatternCoaster.Frozen.Notice")
            }
        };
    }

    /// <summary>
    /// The pattern { Length: 1 } fails for a null selection as well as for an empty or multi-item
    /// selection, so a banner appears only when exactly one item is selected and that item is
    /// historic-invalid.
    /// </summary>
    private string PatternCoasterFrozenBanner()
    {
        if (_selectedDesignItemIds is { Length: 1 } frozenIds
            && PatternCoasterHistoricGeometryInvalid(_session.Document, frozenIds[0]))
        {
            return PatternCoasterHistoricText();
        }
        return null;
    }

    /// <summary>
    /// Emits one output block per selected item that is both present in the document and
    /// historic-invalid. The blocks follow document order rather than selection order. Selected ids
    /// missing from the document produce nothing, and a null Items list is treated as empty.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PatternCoasterFrozenOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        // The same historic text fills both message arguments of every block, and each block gets
        // false as its last argument.
        var cause = PatternCoasterHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        blocks.AddRange((document.Items
                ?? Array.Empty<CadDesignItem>())
            .Where(i => selected.Contains(i.Id)
                        && PatternCoasterHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(
                i.Id, i.Name, "PatternCoaster", null,
                cause, cause, false)));
        return blocks;
    }

    private DeskPlateItemCardViewModel PatternCoasterItemCard(
        CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A null block reason means the instance is not blocked. Otherwise the reason is turned
        // into display text under the code B-LOCKED-MEMBER, and that text later disables editing
        // and becomes the tooltip of disabled actions.
        var blocked = _session.GetPartSetBlockReason(instance.InstanceId);
        var blockText = blocked is null ? null : PartSetBlockText(blocked, "B-LOCKED-MEMBER");
        // Single throws unless the instance has exactly one output for this item, so the item must
        // be one member of this instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = PatternCoasterIdentityOf(instance);
        // The same style code is passed to every role-name lookup on the card, so lines, migration
        // members and chips name roles the same way.
        const string style = "C";
        // Lines appear in a fixed order: source, role, optional migration, optional shape, summary
        // lines, optional last output, then the item id. A missing Revision is shown as 1.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("PatternCoaster.Card.SourceValue",
                    PatternCoasterDetail(instance)),
                "Design.PatternCoaster.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("PatternCoaster.Card.RoleValue",
                    item.Id.ToString("N")[..8],
                    PatternCoasterRoleName(output.Role, style),
                    output.Revision ?? 1),
                "Design.PatternCoaster.Card.Role")
        };
        // Only Item1 of the migration log is used. The { Count: > 0 } pattern skips the line for
        // both a null and an empty history.
        if (PatternCoasterParameterResolver.MigrationLog(instance.Parameters)
            .Item1 is { Count: > 0 } history)
        {
            // Only the most recent migration record is shown.
            var record = history[^1];
            // A null RuleFrom is named as rule 0. Each migrated member is rendered from its role
            // name and the fourth and fifth tuple values, and the members are joined with the host
            // list separator.
            lines.Add(new DeskPlateLine(
                CadTexts["PatternCoaster.Card.Migration"],
                CadTexts.Format(
                    "PatternCoaster.Card.MigrationValue",
                    PatternCoasterRuleName(record.RuleFrom ?? 0),
                    PatternCoasterRuleName(record.RuleTo),
                    record.InstanceFrom, record.InstanceTo,
                    string.Join(CadTexts["Template.Host.ListSeparator"],
                        record.Members.Select(m =>
                            CadTexts.Format(
                                "PatternCoaster.Card.MigrationMember",
                                PatternCoasterRoleName(m.Key, style),
                                m.Value.Item4, m.Value.Item5)))),
                "Design.PatternCoaster.Card.Migration"));
        }
        // Without a saved model, no shape line is added, and WarmPatternCoaster is called for the
        // instance instead.
        var model = PatternCoasterSavedModel(instance);
        if (model is null)
        {
            WarmPatternCoaster(instance);
        }
        else
        {
            lines.Add(new DeskPlateLine(
                CadTexts["PatternCoaster.Card.Shape"],
                PatternCoasterShapeSummary(model),
                "Design.PatternCoaster.Card.Shape"));
        }

        lines.AddRange(PatternCoasterSummaryLines(instance));
        var lastOutput = PatternCoasterLastOutput(instance.InstanceId, item.Id);
        if (lastOutput is not null)
        {
            lines.Add(new DeskPlateLine(
                CadTexts["PatternCoaster.Card.LastOutput"], lastOutput,
                "Design.PatternCoaster.Card.LastOutput"));
        }
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8],
            "Design.PatternCoaster.Card.ItemId"));
        // Editing needs both no block and closed template settings. When the settings are the only
        // obstacle, the disabled tooltip falls back to the finish-session text.
        var editable = blockText is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blockText is not null)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Warning, blockText,
                "Design.PatternCoaster.Card.Blocked"));
        }
        // An identity state of "invalid" raises a Danger notice, and any other not-ready state
        // raises a Warning.
        if (!identity.Ready)
        {
            notices.Add(new DeskPlateNotice(
                identity.State == "invalid"
                    ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PatternCoasterIdentityText(identity),
                "Design.PatternCoaster.Card.Identity"));
        }
        // A null command renders an action as disabled. The output action depends only on
        // CanModifyFormalDocument, so it stays available while the instance is blocked or the
        // settings are open.
        var actions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                editable
                    ? new AsyncRelayCommand(() => EditPatternCoasterAsync(
                        instance, output.Role))
                    : null,
                "Design.PatternCoaster.Card.EditTemplate", "soft",
                blockText ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["PatternCoaster.Card.Output"],
                CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(
                        [item.Id]))
                    : null,
                "Output.Pick.All", "soft", "")
        };
        // The identity confirmation is inserted at index 0 so that it leads the primary actions.
        // It needs both editable and CanModifyFormalDocument.
        if (PatternCoasterNeedsMigration(identity))
        {
            actions.Insert(0, new DeskPlateAction(
                CadTexts["PatternCoaster.Identity.ConfirmAction"],
                editable && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => ConfirmPatternCoasterIdentityFromCardAsync(instance))
                    : null,
                "Design.PatternCoaster.Card.ConfirmIdentity",
                "soft",
                blockText ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }

        // Each output of the instance becomes one chip labelled "v" plus its revision, defaulting
        // to v1. The chip for the current item has no command and its last flag set, and every
        // other chip selects its own item.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PatternCoaster.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = instance.Outputs
                .Select(o => new DeskPlateChip(
                    PatternCoasterRoleName(o.Role, style),
                    "v" + (o.Revision ?? 1),
                    "Design.PatternCoaster.Card.Member." + o.Role,
                    o.ItemId == item.Id
                        ? null
                        : new RelayCommand(() =>
                            SelectDesignItems([o.ItemId])),
                    o.ItemId == item.Id))
                .ToArray(),
            Notices = notices,
            PrimaryActions = actions,
            SuiteActions =
            [
                new DeskPlateAction(CadTexts["PatternCoaster.Card.Copy"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunPatternCoasterActionAsync("copy", instance, item.Id))
                        : null,
                    "Design.PatternCoaster.Card.Copy", "ghost", ""),
                new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunPatternCoasterActionAsync("detach", instance, item.Id))
                        : null,
                    "Design.PatternCoaster.Card.Detach", "ghost", ""),
                new DeskPlateAction(CadTexts["PatternCoaster.Card.Delete"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() =>
                            RunPatternCoasterActionAsync("delete", instance, item.Id))
                        : null,
                    "Design.PatternCoaster.Card.Delete",
                    "danger", "")
            ]
        };
    }

    /// <summary>
    /// Parts are the body dimensions, the body section, the pattern name and the cup state, joined
    /// with the host list separator. With a null Body only the pattern and cup parts remain. Any
    /// shape other than "circle" uses the rectangle format with W, L, Ro and T, and any section
    /// other than "groove" shows the flat choice name.
    /// </summary>
    private string PatternCoasterShapeSummary(
        TorviNia.Geometry.Templates.PatternCoaster.PatternCoasterModel model)
    {
        var parts = new List<string>();
        var values = model.Values;
        var body = model.Body;
        if (body is not null)
        {
            parts.Add(body.Shape == "circle"
                ? CadTexts.Format(
                    "PatternCoaster.Card.BodyCircle",
                    CstMm(body.D), CstMm(body.T))
                : CadTexts.Format(
                    "PatternCoaster.Card.BodyRect",
                    CstMm(body.W), CstMm(body.L), CstMm(body.Ro), CstMm(body.T)));
            parts.Add(body.Section == "groove"
                ? CadTexts.Format(
                    "PatternCoaster.Card.Groove",
                    CstMm(body.H), CstMm(body.Bw))
                : PatternCoasterChoiceName(
                    "sec", "flat"));
        }
        parts.Add(PatternCoasterPatternName(values));
        parts.Add(PatternCoasterParameterResolver.CupOn(values)
            ? CadTexts.Format(
                "PatternCoaster.Card.Cup",
                PatternCoasterChoiceName(
                    "cu.kind",
                    PatternCoasterParameterResolver.CupKind(values)),
                PatternCoasterChoiceName(
                    "cu.src",
                    PatternCoasterParameterResolver.CupSource(values)))
            : CadTexts["PatternCoaster.Card.CupOff"]);
        return string.Join(
            CadTexts["Template.Host.ListSeparator"], parts);
    }

    /// <summary>
    /// ConfirmPatternCoasterIdentityAsync takes no instance and works on the current edit. So the
    /// editor is opened first when another instance, or none, is being edited.
    /// </summary>
    private async Task ConfirmPatternCoasterIdentityFromCardAsync(
        CadPartSetTemplateInstance instance)
    {
        if (_pcoEdit?.InstanceId != instance.InstanceId)
        {
            await EditPatternCoasterAsync(instance);
        }
        // If opening the editor did not leave this instance in _pcoEdit, the confirmation is
        // skipped.
        if (_pcoEdit?.InstanceId != instance.InstanceId)
        {
            return;
        }
        await ConfirmPatternCoasterIdentityAsync();
    }

    /// <summary>
    /// Returns true when there is no open edit, the edit belongs to another instance, or the edit
    /// can already output. Otherwise the user chooses between continuing, which cancels the action,
    /// and reverting.
    /// </summary>
    private async Task<bool> EnsurePatternCoasterReadyAsync(
        Guid instanceId, string action)
    {
        var edit = _pcoEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }

        // "continue" is the default choice. The revert label offers to discard the preview when
        // nothing is committed, and otherwise names the committed ResultVersion to revert to.
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["PatternCoaster.Card.NotReadyTitle"],
            CadTexts.Format("PatternCoaster.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            new[]
            {
                ("revert",
                 edit.Committed is null
                     ? CadTexts["Template.Host.DiscardPreview"]
                     : CadTexts.Format(
                         "DoorSign.Card.RevertAndContinue",
                         edit.Committed.ResultVersion),
                 "danger")
            });
        // Any answer other than "revert" cancels the caller's action.
        if (choice != "revert")
        {
            return false;
        }

        // With no committed result there is nothing to revert to, so the editor is closed and the
        // action is still cancelled.
        if (edit.Committed is null)
        {
            ClosePatternCoaster();
            return false;
        }

        RevertPatternCoasterToCommitted();
        // After reverting, a missing edit counts as ready (null != false is true), and only an
        // edit that still cannot output cancels the action.
        return _pcoEdit?.CanOutput != false;
    }

    private async Task RunPatternCoasterActionAsync(
        string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The prompt names the pending action: the delete text for "delete", the
            // detach-confirm text for "detach", and the copy text for anything else.
            if (!await EnsurePatternCoasterReadyAsync(
                    instance.InstanceId,
                    CadTexts[action == "delete"
                        ? "PatternCoaster.Card.Action.Delete"
                        : action == "detach"
                            ? "Template.Card.DetachConfirm"
                            : "DeskPlate.Card.Action.Copy"]))
            {
                return;
            }

            // The readiness step can revert or close the editor, so the instance is re-read from
            // the session by id. The passed instance is used if it is no longer listed.
            instance = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)
                ?.Instance ?? instance;
            // An action string that matches no case changes nothing but still reaches the
            // refreshes below.
            switch (action)
            {
                case "copy":
                {
                    var copy = await _session.CopyPartSetAsync(
                        instance.InstanceId,
                        _session.NextPartSetName(
                            CadTexts["Template.DefaultName.PatternCoaster"]));
                    // After copying, the first output of the new suite is selected and its name is
                    // reported.
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "PatternCoaster.Card.Copied",
                        copy.SuiteName));
                    break;
                }
                case "detach":
                {
                    // A freeze block reason stops detaching before the confirmation dialog and is
                    // shown as raw status text.
                    var reason = PatternCoasterFreezeBlock(instance);
                    if (reason is not null)
                    {
                        SetCadDisplayStatus(DesktopDisplayMessage.Raw(reason));
                        return;
                    }

                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["DeskPlate.Card.DetachTitle"],
                            CadTexts.Format(
                                "PatternCoaster.Card.DetachBody",
                                instance.SuiteName),
                            "detach",
                            CadTexts["Template.Card.DetachConfirm"], [])
                        != "detach")
                    {
                        return;
                    }

                    // An open edit of this instance is closed before the session detaches it, so
                    // the editor is not left on a removed part set.
                    if (_pcoEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePatternCoaster();
                    }

                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "DeskPlate.Card.Detached"));
                    break;
                }
                case "delete":
                    if (await DeskPlateDialog.AskAsync(
                            CadTexts["PatternCoaster.Card.DeleteTitle"],
                            CadTexts.Format(
                                "PatternCoaster.Card.DeleteBody",
                                instance.SuiteName),
                            "suite",
                            CadTexts["PatternCoaster.Card.Delete"], [])
                        != "suite")
                    {
                        return;
                    }

                    if (_pcoEdit?.InstanceId == instance.InstanceId)
                    {
                        ClosePatternCoaster();
                    }

                    await _session.DeletePartSetAsync(instance.InstanceId);
                    // The deleted members may be selected, so the selection is cleared after the
                    // delete.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "PatternCoaster.Card.Deleted"));
                    break;
            }

            // Refreshes run only when a case completes. Every early return and every caught
            // exception skips them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException ex)
        {
            // A blocked part set is reported through the same block text as the card, built from
            // the exception message and code.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                PartSetBlockText(ex.Message, ex.Code)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
                                      or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(ex)));
        }
    }

    /// <summary>
    /// 删除拦截：选中件属于花纹杯垫套件时，先问清按套删除（删整套）还是取消。
    /// 返回 true 表示交互已在这里完成，调用方不要再走普通确认框。
    /// </summary>
    private async Task<bool> InterceptPatternCoasterMemberDeleteAsync(
        IReadOnlyCollection<Guid> itemIds)
    {
        // Maps each item to its part set and drops items that belong to no set. It keeps
        // pattern-coaster instances and de-duplicates them by InstanceId, so a suite with several
        // selected members is asked about once.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id, false)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "decor.pattern-coaster")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        // Returning false leaves the delete to the caller's normal flow. As soon as one coaster
        // suite is found, the method returns true, so other selected items are not deleted on this
        // path.
        if (suites.Length == 0)
        {
            return false;
        }

        foreach (var suite in suites)
        {
            // A suite that is not ready ends the whole interception. The remaining suites are not
            // asked about and the refreshes below are skipped.
            if (!await EnsurePatternCoasterReadyAsync(
                    suite.InstanceId, CadTexts["PatternCoaster.Card.Action.Delete"]))
            {
                return true;
            }
            if (await DeskPlateDialog.AskAsync(
                    CadTexts["PatternCoaster.Card.DeleteTitle"],
                    CadTexts.Format(
                        "PatternCoaster.Card.DeleteBody", suite.SuiteName),
                    "suite",
                    CadTexts["PatternCoaster.Card.Delete"], [])
                != "suite")
            {
                // Declining skips only this suite, and the loop moves on to the next one.
                continue;
            }
            try
            {
                if (_pcoEdit?.InstanceId == suite.InstanceId)
                {
                    ClosePatternCoaster();
                }
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "PatternCoaster.Card.Deleted"));
            }
            catch (Exception ex) when (ex
                                          is InvalidOperationException
                                          or InvalidDataException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(ex)));
            }
        }
        // The refreshes run once after the loop, even when every suite was declined.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }
}
