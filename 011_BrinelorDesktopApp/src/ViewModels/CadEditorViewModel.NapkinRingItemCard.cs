/*
 * Builds the item card for a member of a napkin-ring part set and runs the card's actions: copy
 * the suite, copy one member as plain geometry, detach the suite, or delete it. Before any of
 * these actions runs, EnsureNapkinRingReadyAsync checks the open napkin-ring editor, and it may
 * revert or close that editor. After an action succeeds, the object tree, preview, card and
 * viewport dimensions are refreshed. The same readiness gate applies when members are deleted from
 * outside the card. For output, the file writes a note for each member and checks whether each
 * member fits the build volume; those results are cached under a key made from the document and
 * the output settings.
 */
using System.Globalization;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.Geometry.Templates.DeskPlate;

using NRP = TorviNia.Core.Templates.NapkinRingParameterResolver;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cache of build-volume fit results, written only by PrepareNapkinRingOutputFits and read by
    /// NapkinRingOutputStatusLine. It is used only while its Revision string equals the current
    /// NapkinRingOutputFitKey. It stays null until the first preparation.
    /// </summary>
    private (string Revision, IReadOnlyDictionary<Guid, NapkinRingOutputFit> Fits)? _cadOutputNapkinRingFits;

    /// <summary>
    /// Assembles the card from the instance and its output for this item. Each action whose command
    /// is null has no command to run, so a blocked set, an open settings panel or a document that
    /// cannot be modified all leave those actions without a command.
    /// </summary>
    private DeskPlateItemCardViewModel NapkinRingItemCard(
        CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        var blockedReason = _session.GetPartSetBlockReason(instance.InstanceId);
        var blocked = blockedReason is null ? null : PartSetBlockText(blockedReason, "B-LOCKED-MEMBER");
        // Single throws unless exactly one output of the instance has this item's id, so the item
        // must be a member of this instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var state = NapkinRingIdentityOf(instance);
        // The role line shows the first eight hex digits of the item id in "N" format, and a
        // member with no revision is shown as revision 1.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                NkrF("Design.NapkinRing.Card.SourceValue", NapkinRingDetail(instance)),
                "Design.NapkinRing.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                NkrF("Design.NapkinRing.Card.RoleValue",
                    item.Id.ToString("N")[..8],
                    NapkinRingRoleName(output.Role),
                    output.Revision ?? 1),
                "Design.NapkinRing.Card.Role")
        };
        // Only the newest migration entry is shown. A missing RuleFrom is passed on as rule 0.
        var migration = NRP.MigrationLog(instance.Parameters).Entries;
        if (migration is { Count: > 0 })
        {
            var latest = migration[^1];
            lines.Add(new(NkrT("Design.NapkinRing.Card.Migration"),
                NkrF("Design.NapkinRing.Card.MigrationValue",
                    NapkinRingRuleName(latest.RuleFrom ?? 0), NapkinRingRuleName(latest.RuleTo), latest.InstanceFrom, latest.InstanceTo),
                "Design.NapkinRing.Card.Migration"));
        }
        // WarmNapkinRing is called only when there is no saved model, and it runs before the
        // content, summary and observation lines are gathered.
        if (NapkinRingSavedModel(instance) is null) WarmNapkinRing(instance);
        lines.AddRange(NapkinRingCardContentLines(instance));
        lines.AddRange(NapkinRingSummaryLines(instance));
        lines.AddRange(NapkinRingItemObservationLines(instance));
        var last = NapkinRingLastOutput(instance.InstanceId, item.Id);
        if (last is not null) lines.Add(new(NkrT("Design.NapkinRing.Card.LastOutput"), last, "Design.NapkinRing.Card.LastOutput"));
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.NapkinRing.Card.ItemId"));
        // Only Edit and Confirm identity depend on this flag. Output and the suite actions check
        // CanModifyFormalDocument alone.
        var interactive = blocked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blocked is not null)
            notices.Add(new(PpNoticeKind.Warning, blocked, "Design.NapkinRing.Card.Blocked"));
        // When the identity is not ready, the "invalid" state gives a danger notice and every
        // other state gives a warning. The current problem text is preferred over the generic
        // identity text.
        if (!state.Ready)
            notices.Add(new(state.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                NapkinRingCurrentProblemText(instance) ?? NapkinRingIdentityText(state), "Design.NapkinRing.Card.Identity"));
        // These two informational notices are added on every card, whatever the state.
        notices.Add(new(PpNoticeKind.Info, NapkinRingPhraseText("realUnverified", []), "Design.NapkinRing.Card.RealUnverified"));
        notices.Add(new(PpNoticeKind.Info, NkrT("Design.NapkinRing.Card.Layer"), "Design.NapkinRing.Card.Layer"));
        var primary = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                interactive ? new AsyncRelayCommand(() => EditNapkinRingAsync(instance)) : null,
                "Design.NapkinRing.Card.EditTemplate", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(NkrT("Design.NapkinRing.Card.Output"),
                CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { item.Id })) : null,
                "Output.Pick.All", "soft")
        };
        // The confirm-identity action is inserted at index 0 so that it comes before Edit
        // template. It needs both interactivity and a modifiable document.
        if (NapkinRingNeedsMigration(state))
            primary.Insert(0, new(NkrT("Design.NapkinRing.Identity.ConfirmAction"),
                interactive && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmNapkinRingIdentityFromCardAsync(instance)) : null,
                "Design.NapkinRing.Card.ConfirmIdentity", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        var suite = new List<DeskPlateAction>
        {
            new(NkrT("Design.NapkinRing.Card.Copy"),
                CanModifyFormalDocument ? new AsyncRelayCommand(() => RunNapkinRingActionAsync("copy", instance, item.Id)) : null,
                "Design.NapkinRing.Card.Copy", "ghost"),
            new(CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => RunNapkinRingActionAsync("copy-geometry", instance, item.Id)) : null,
                "Design.NapkinRing.Card.CopyGeometry", "ghost"),
            new(CadTexts["DeskPlate.Card.Detach"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => RunNapkinRingActionAsync("detach", instance, item.Id)) : null,
                "Design.NapkinRing.Card.Detach", "ghost"),
            new(NkrT("Design.NapkinRing.Card.Delete"),
                CanModifyFormalDocument ? new AsyncRelayCommand(() => RunNapkinRingActionAsync("delete", instance, item.Id)) : null,
                "Design.NapkinRing.Card.Delete", "danger")
        };
        return new()
        {
            Title = NkrF("Design.NapkinRing.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = NapkinRingObservationChips(instance),
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions = suite
        };
    }
    /// <summary>
    /// Opens the editor for this instance if it is not already being edited. The confirm step runs
    /// only if the editor now targets this instance, so nothing is confirmed when opening did not
    /// take effect.
    /// </summary>
    private async Task ConfirmNapkinRingIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        if (_nkrEdit?.InstanceId != instance.InstanceId) await EditNapkinRingAsync(instance);
        if (_nkrEdit?.InstanceId == instance.InstanceId) await ConfirmNapkinRingIdentityAsync();
    }

    /// <summary>The card's own action buttons: the readiness gate first, then the action.</summary>
    private async Task RunNapkinRingActionAsync(string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        try
        {
            // The action name chooses the label shown by the readiness gate, and both copy
            // variants share the copy label. If the gate returns false, the action is dropped with
            // no refresh.
            if (!await EnsureNapkinRingReadyAsync(instance.InstanceId, action switch
                {
                    "delete" => NkrT("Design.NapkinRing.Card.Action.Delete"),
                    "detach" => CadTexts["Template.Card.DetachConfirm"],
                    _ => CadTexts["DeskPlate.Card.Action.Copy"]
                }))
                return;
            // The readiness check can revert or close the session, so the action works on the set
            // as it now stands, falling back to the card's copy if it is no longer listed.
            instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance ?? instance;
            // An action string that matches no case does nothing here but still reaches the
            // refresh below.
            switch (action)
            {
                case "copy":
                {
                    // The new suite gets the session's next free name, based on the default name,
                    // and the first output of the copy is selected, so the copy must have at least
                    // one output.
                    var copy = await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(NkrT("Design.NapkinRing.DefaultName")));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(NkrF("Design.NapkinRing.Card.Copied", copy.SuiteName)));
                    break;
                }
                case "copy-geometry":
                {
                    // Copying as geometry and detaching are refused while NapkinRingFreezeBlock
                    // reports a reason. The return skips the refresh steps.
                    var block = NapkinRingFreezeBlock(instance);
                    if (block is not null) { SetCadDisplayStatus(DesktopDisplayMessage.Raw(block)); return; }
                    var copy = await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                    SelectDesignItems([copy]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Card.CopiedGeometry"));
                    break;
                }
                case "detach":
                {
                    var block = NapkinRingFreezeBlock(instance);
                    if (block is not null) { SetCadDisplayStatus(DesktopDisplayMessage.Raw(block)); return; }
                    // The dialog returns the key of the chosen button, and only "detach" goes on.
                    // Any other answer returns without changes.
                    if (await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.DetachTitle"],
                        NkrF("Design.NapkinRing.Card.DetachBody", instance.SuiteName),
                        "detach", CadTexts["Template.Card.DetachConfirm"], [], details: NapkinRingDetachDetails()) != "detach")
                        return;
                    // If this suite is open in the editor, the editor is closed before the session
                    // detaches the suite.
                    if (_nkrEdit?.InstanceId == instance.InstanceId) CloseNapkinRing();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.Detached"));
                    break;
                }
                case "delete":
                {
                    // Delete is confirmed by the "suite" key. As with detach, the editor for this
                    // suite is closed before the session removes it, and the selection is then
                    // cleared.
                    if (await DeskPlateDialog.AskAsync(NkrT("Design.NapkinRing.Card.DeleteTitle"),
                        NkrF("Design.NapkinRing.Card.DeleteBody", instance.SuiteName), "suite", NkrT("Design.NapkinRing.Card.Delete"),
                        [], details: NapkinRingDeleteDetails(instance)) != "suite")
                        return;
                    if (_nkrEdit?.InstanceId == instance.InstanceId) CloseNapkinRing();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(NkrT("Design.NapkinRing.Card.Deleted")));
                    break;
                }
            }
            // These refreshes run only after a case completes; each early return above skips them.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (PartSetBlockedException ex)
        {
            // A blocked part set reports its message together with its block code.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(ex.Message, ex.Code)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three exception types become an operation-failed status. Any other
            // exception propagates to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(ex)));
        }
    }

    /// <summary>
    /// Returns true at once when the editor is not open on this instance. Otherwise it passes the
    /// lifecycle gate, then, if the result cannot be output, asks whether to revert. Every answer
    /// other than "revert" returns false, including "continue", so the action does not run.
    /// </summary>
    private async Task<bool> EnsureNapkinRingReadyAsync(Guid instanceId, string action)
    {
        var edit = _nkrEdit;
        if (edit is null || edit.InstanceId != instanceId) return true;
        // The editor captured before the await must still be the current one. If the gate swapped
        // or closed it, the action is abandoned.
        if (!await PassNapkinRingLifecycleGateAsync(action) || !ReferenceEquals(edit, _nkrEdit)) return false;
        // Readiness is the foundation boolean, never a status string.
        if (edit.CanOutput) return true;
        // The build is stopped before the prompt is shown. The revert button reads as discard
        // preview when nothing has been committed, and otherwise names the committed result
        // version.
        StopNapkinRingBuildForAsk(edit);
        var choice = await AskNapkinRingAsync(
            NkrT("Design.NapkinRing.Card.NotReadyTitle"),
            NkrF("Design.NapkinRing.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null
                ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]);
        if (choice != "revert") return false;
        // With no committed state there is nothing to revert to, so the editor is closed and the
        // action is still cancelled. After a revert, the result is the editor's CanOutput, or true
        // if the editor is no longer open.
        if (edit.Committed is null) { CloseNapkinRing(); return false; }
        RevertNapkinRingToCommitted();
        return _nkrEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Deleting napkin-ring members goes through a suite delete confirmation for each affected suite.
    /// </summary>
    private async Task<bool> InterceptNapkinRingMemberDeleteAsync(IReadOnlyCollection<Guid> itemIds)
    {
        // Several selected members of one suite collapse to a single entry, so each suite is asked
        // about once.
        var suites = itemIds.Select(id => _session.FindPartSetByItem(id)?.Instance).OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "kitchen-bath.napkin-ring")
            .DistinctBy(s => s.InstanceId).ToArray();
        if (suites.Length == 0) return false;
        foreach (var suite in suites)
        {
            // A failed readiness gate ends the whole loop and returns true, skipping the remaining
            // suites and the refresh.
            if (!await EnsureNapkinRingReadyAsync(suite.InstanceId, NkrT("Design.NapkinRing.Card.Action.Delete"))) return true;
            var choice = await DeskPlateDialog.AskAsync(
                NkrT("Design.NapkinRing.Card.DeleteTitle"),
                NkrF("Design.NapkinRing.Card.DeleteBody", suite.SuiteName),
                "suite", NkrT("Design.NapkinRing.Card.Delete"),
                [], NapkinRingDeleteDetails(suite));
            // Declining one suite moves on to the next one. Only InvalidOperationException and
            // InvalidDataException are turned into a status message below.
            if (choice != "suite") continue;
            try
            {
                if (_nkrEdit?.InstanceId == suite.InstanceId) CloseNapkinRing();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(NkrT("Design.NapkinRing.Card.Deleted")), false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(ex)), false); }
        }
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>
    /// Formats the pose name, the "out.rot" parameter passed through NRP.R with 2, and the
    /// body.print x, y and z measurements. A missing measurement comes through as the dictionary's
    /// default value.
    /// </summary>
    internal string NapkinRingPoseText(CadPartSetTemplateInstance instance)
    {
        var m = instance.Measurements;
        const string p = "body";
        return NkrF("Design.NapkinRing.Pose.Value",
            NapkinRingPoseName(NRP.Pose(instance.Parameters)),
            NRP.R(NRP.N(instance.Parameters, "out.rot"), 2),
            NkrT3(new[]
            {
                m.GetValueOrDefault(p + ".print.x"),
                m.GetValueOrDefault(p + ".print.y"),
                m.GetValueOrDefault(p + ".print.z")
            }));
    }
    internal string? NapkinRingOutputNote(CadDocument document, Guid itemId)
    {
        // Historic invalid geometry takes precedence over everything else. An item that is not in
        // any napkin-ring suite gets null.
        if (NapkinRingHistoricGeometryInvalid(document, itemId)) return NapkinRingHistoricText();
        var suite = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "kitchen-bath.napkin-ring" &&
                x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (suite is null) return null;
        var member = suite.Outputs.First(o => o.ItemId == itemId);
        // Uses the first eight characters of the geometry fingerprint when it has at least eight.
        // Otherwise it uses up to eight characters of the mesh fingerprint, so a six-character
        // mesh fingerprint "a1b2c3" is shown whole.
        var fp = member.GeometryFingerprint is { Length: >= 8 } gf ? gf[..8] : member.MeshFingerprint[..Math.Min(8, member.MeshFingerprint.Length)];
        // Evaluate the suite's definition once; the status, evidence and advice clauses all read it.
        var device = NapkinRingOutputDevice();
        var model = NapkinRingEvaluator.TryCached(NapkinRingSavedInputs(suite), device);
        // On a cache miss the suite is warmed for the output device, and both the advice and the
        // evidence show the pending text.
        if (model is null) WarmNapkinRing(suite, device);
        var evidenceLine = NkrT("Design.NapkinRing.Output.EvidencePending");
        var advice = model?.Status is { } status ? NapkinRingOutputStatusLine(document, status, itemId) : evidenceLine;
        // Evidence clauses follow the order of EvidenceKinds, and kinds with no entry are left
        // out.
        var evidence = model is null ? evidenceLine : string.Join(NkrT("Design.NapkinRing.Arg.ClauseSeparator"),
            NapkinRingTemplateDefinition.EvidenceKinds
                .Select(k => model.Evidence.GetValueOrDefault(k))
                .Where(r => r is not null)
                .Select(r => NapkinRingEvidenceText(r!, true)));
        // The full pose text appears only when the recommended print pose is used for
        // manufacturing output. Otherwise the note says the pose is not the recommended one and
        // names whether it comes from the assembly or from the edit.
        var poseText = !UseRecommendedPrintPose || ItemOutputUse != DesktopItemOutputUse.Manufacturing
            ? NkrF(
                "Design.NapkinRing.Pose.NotRecommended",
                CadTexts[SelectedCadItemPoseSource?.Source == DesktopItemPoseSource.Assembly
                    ? "Design.Item.Pose.Assembly"
                    : "Design.Item.Pose.Edit"],
                NapkinRingPoseName(NRP.Pose(suite.Parameters)))
            : NapkinRingPoseText(suite);
        var text = NkrF(
            "Design.NapkinRing.Output.Member",
            NapkinRingRoleName(member.Role),
            member.Revision ?? 1,
            fp,
            NapkinRingRuleName(suite.GeneratorVersion),
            poseText,
            advice,
            evidence);
        // Only a drawable evaluation may speak of printability.
        if (model is { Drawable: true } && NapkinRingAdviceText(model) is { } adviceText)
            text += NkrT("Design.NapkinRing.Arg.ClauseSeparator") + adviceText;
        // The detail clause and the note that references are not output are always appended. The
        // last-output clause is appended only when one exists.
        text += NkrT("Design.NapkinRing.Arg.ClauseSeparator") + NapkinRingDetail(suite) + NkrT("Design.NapkinRing.Arg.ClauseSeparator") + NkrT("Design.NapkinRing.Output.RefsNotOutput");
        var lastOutput = NapkinRingLastOutput(suite.InstanceId, itemId);
        return lastOutput is null ? text : text + NkrT("Design.NapkinRing.Arg.ClauseSeparator") + lastOutput;
    }
    /// <summary>
    /// Returns null unless some advice entry is marked Recommended. The first such entry supplies
    /// the overhang and bed values in millimetres.
    /// </summary>
    internal string? NapkinRingAdviceText(NapkinRingEvaluation model)
    {
        var advice = NapkinRingOutput.Advice(model);
        var recommended = advice.FirstOrDefault(item => item.Recommended);
        return recommended is null ? null : NkrF("Design.NapkinRing.Output.Advice",
            NapkinRingArgumentText(NapkinRingOutput.AdviceText(advice)),
            NkrMm(recommended.Overhang), NkrMm(recommended.Bed));
    }
    /// <summary>
    /// The fit word comes from the cache only when the cache key matches the current key and
    /// contains this item, giving "ok" or "out". Without that, manufacturing use with the
    /// recommended pose shows the manufacturing layer value, and anything else shows "unknown".
    /// </summary>
    private string NapkinRingOutputStatusLine(CadDocument document, NapkinRingStatus status, Guid itemId)
    {
        var fit = _cadOutputNapkinRingFits is { } cached &&
            cached.Revision == NapkinRingOutputFitKey(document) && cached.Fits.TryGetValue(itemId, out var current)
            ? NapkinRingResolve(NRP.ResourceKey(current.Fits ? "st.ok" : "st.out"), NRP.StateWord(current.Fits ? "ok" : "out"))
            : UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing
                ? NapkinRingLayerValue(status, "mfg")
                : NapkinRingResolve(NRP.ResourceKey("st.unknown"), NRP.StateWord("unknown"));
        return NapkinRingStatusLine(status, null) + NkrT("Design.NapkinRing.Arg.ReadingSeparator") +
            NkrF(
                "Design.NapkinRing.Status.Item",
                NapkinRingResolve(NRP.ResourceKey("lay.short.mfg"), NRP.LayerName("mfg", true)),
                fit);
    }
    /// <summary>
    /// Any change to the project, the document revision, the pose settings, the output use or a
    /// build-volume dimension changes this key, and a changed key makes the cached fits unused.
    /// Dimensions use round-trip invariant formatting, so a width of 220 becomes "220".
    /// </summary>
    private string NapkinRingOutputFitKey(CadDocument document) =>
        string.Join("|", document.ProjectId.ToString("N"), document.Revision.ToString(CultureInfo.InvariantCulture),
            UseRecommendedPrintPose, ItemOutputUse, SelectedCadItemPoseSource?.Source,
            CadOutputBuildVolume.Width.ToString("R", CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Depth.ToString("R", CultureInfo.InvariantCulture),
            CadOutputBuildVolume.Height.ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// Measures the axis-aligned bounds of each projected mesh that belongs to a napkin-ring suite.
    /// Items outside those suites, and meshes with no vertices, get no entry.
    /// </summary>
    private IReadOnlyDictionary<Guid, NapkinRingOutputFit> PrepareNapkinRingOutputFits(
        CadDocument document, IReadOnlyList<DesktopDesignItemMesh> projected, BuildVolume volume)
    {
        var members = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "kitchen-bath.napkin-ring")
            .SelectMany(x => x.Instance.Outputs.Select(o => o.ItemId)).ToHashSet();
        var result = new Dictionary<Guid, NapkinRingOutputFit>();
        foreach (var item in projected)
        {
            if (!members.Contains(item.ItemId) || item.Mesh.Vertices.Length == 0) continue;
            var (min, max) = DeskPlateGeometryKit.Bounds(item.Mesh);
            var dx = max.X - min.X; var dy = max.Y - min.Y; var dz = max.Z - min.Z;
            // A member fits when its height is within the volume and its footprint fits either as
            // is or turned a quarter turn, with a 1e-6 tolerance. In a 220×250×250 volume, a part
            // of 240×200×30 fails the first orientation because 240 > 220, but fits when turned:
            // 240 ≤ 250 and 200 ≤ 220.
            result[item.ItemId] = new(item.Name, new[] { dx, dy, dz },
                dz <= volume.Height + .000001 && ((dx <= volume.Width + .000001 && dy <= volume.Depth + .000001) || (dx <= volume.Depth + .000001 && dy <= volume.Width + .000001)));
        }
        // The whole cache is replaced under the current key, so fits from an earlier key are
        // discarded.
        _cadOutputNapkinRingFits = (NapkinRingOutputFitKey(document), result);
        return result;
    }
}
