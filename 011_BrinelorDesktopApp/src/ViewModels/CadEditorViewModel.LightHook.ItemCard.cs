/*
 * Builds the side card for one member of a light-hook suite, runs the copy, detach and delete
 * verbs for that suite, and produces the text lines that describe its size, pose, status and fit.
 * Card buttons are enabled or left without a command depending on the session's block reason for
 * the suite, whether template settings are open, and CanModifyFormalDocument. Each suite verb
 * first passes EnsureLightHookReadyAsync, which looks at the shared `_lhkEdit` session for the
 * same suite and may revert or close it. The verb then asks for confirmation, calls the design
 * session, and refreshes the object tree, the preview and the card. The text helpers read the
 * instance's Measurements map, whose keys look like "env.x" or "<role>.x", and compare the sizes
 * against `_previewBuildVolume`.
 */
using System.IO;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// v2.23.0: the light-hook item card, its suite verbs and its summary lines
// (CAD-LHK-003).
public sealed partial class CadEditorViewModel
{

    // The light-hook item card: the panel's summary lines plus this
    // member's own identity, with the suite verbs around it.
    private DeskPlateItemCardViewModel LightHookItemCard(CadDesignItem item,
        CadPartSetTemplateInstance instance)
    {
        // A block reason from the session becomes the "detached" text; while it is set, Edit is
        // disabled and a warning notice is shown.
        var detached = _session.GetPartSetBlockReason(instance.InstanceId)
            is { } memberReason
                ? PartSetBlockText(memberReason, "B-LOCKED-MEMBER")
                : null;
        // Single throws unless exactly one output of the suite belongs to this item, so the card
        // may only be built for an item that is a member of the instance.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        // A missing output revision is shown as 1, here and in the member chips below.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("LightHook.Card.SourceValue", LightHookDetail(instance)),
                AutomationId: "Design.LightHook.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("LightHook.Card.RoleValue",
                    LightHookRoleName(output.Role), output.Revision ?? 1),
                AutomationId: "Design.LightHook.Card.Role"),
        };
        // warm the shared memo when it is still cold.
        var decoded = LightHookParameterResolver.TryCached(instance.Parameters);
        // LightHookSummaryLines reads the same memo, so its four status lines are added only when
        // the memo already holds a decoded model with a Status.
        if (decoded is null)
            WarmLightHook(instance.Parameters);
        lines.AddRange(LightHookSummaryLines(instance));
        // "N" formats the Guid as 32 hex digits without hyphens, and the card shows only the first
        // 8 of them.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"],
            item.Id.ToString("N")[..8],
            AutomationId: "Design.LightHook.Card.ItemId"));
        // Edit needs both an unblocked suite and closed template settings. The reason text shows
        // the block reason when there is one, and otherwise the "finish session first" text.
        bool allowed = detached is null && !IsTemplateSettingsOpen;
        List<DeskPlateNotice> notices = [];
        if (detached is not null)
            notices.Add(new(PpNoticeKind.Warning, detached,
                AutomationId: "Design.LightHook.Card.Blocked"));
        // two verbs (Edit / Output).
        var editReason = detached ?? CadTexts["Template.Card.FinishSessionFirst"];
        // A null command leaves the action without a command. Output depends only on
        // CanModifyFormalDocument, not on the block reason, and it sends just this item's id.
        List<DeskPlateAction> primary =
        [
            new(CadTexts["Template.Card.EditTemplate"],
                command: allowed
                    ? new AsyncRelayCommand(() => EditLightHookAsync(instance, default))
                    : null,
                automationId: "Design.LightHook.Card.EditTemplate",
                tone: "soft", reason: editReason),
            new(CadTexts["LightHook.Card.Output"],
                command: CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(
                        new[] { item.Id }, default))
                    : null,
                automationId: "Output.Pick.All",
                tone: "soft"),
        ];
        // There is one member chip per suite output, and its last argument is true only for the
        // output that belongs to this card's item.
        return new()
        {
            Title = CadTexts.Format("LightHook.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(
                LightHookRoleName(o.Role), "v" + (o.Revision ?? 1).ToString(),
                "Design.LightHook.Card.Member." + o.Role,
                null, o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions =
            [
                new(CadTexts["LightHook.Card.Copy"],
                    command: CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunLightHookActionAsync("copy", instance, item.Id))
                        : null,
                    automationId: "Design.LightHook.Card.Copy",
                    tone: "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"],
                    command: CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunLightHookActionAsync("detach", instance, item.Id))
                        : null,
                    automationId: "Design.LightHook.Card.Detach",
                    tone: "ghost"),
                new(CadTexts["LightHook.Card.Delete"],
                    command: CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunLightHookActionAsync("delete", instance, item.Id))
                        : null,
                    automationId: "Design.LightHook.Card.Delete",
                    tone: "danger"),
            ],
        };
    }

    /// <summary>The TP-NP-425 session action in front of card verbs: a dirty
    /// session asks once to revert before copy/detach/delete may run.</summary>
    private async Task<bool> EnsureLightHookReadyAsync(Guid instanceId, string action)
    {
        // Returns true without asking when no edit session is open, when the open session belongs
        // to another suite, or when the session can already output.
        var edit = _lhkEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
            return true;
        // The default answer is "continue", but only "revert" lets the verb go ahead. Continue, or
        // any other answer, returns false and the verb does not run.
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["LightHook.Card.NotReadyTitle"],
            CadTexts.Format("LightHook.Card.NotReadyBody", action),
            "continue",
            CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            options: [("revert", edit.Committed is null
                ? CadTexts["Template.Host.DiscardPreview"]
                : CadTexts.Format("DoorSign.Card.RevertAndContinue",
                    edit.Committed.ResultVersion), "danger")]);
        // The revert label reads "discard preview" when nothing has been committed, and otherwise
        // names the committed result version.
        if (choice != "revert")
            return false;
        // A first edit with no commit cannot be reverted; closing it does
        // not run the verb.
        if (edit.Committed is null)
        {
            // Closing ends the uncommitted session, but the method still returns false, so the
            // caller stops.
            CloseLightHook();
            return false;
        }
        // After the revert, the verb runs only if the reverted session can output. It also runs if
        // the revert has cleared `_lhkEdit`.
        RevertLightHookToCommitted();
        return _lhkEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Runs one suite verb: "copy", "detach" or "delete". The readiness check and the confirmation
    /// dialogs come before any session call. A cancel returns early and skips the refreshes at the
    /// end.
    /// </summary>
    private async Task RunLightHookActionAsync(
        string action, CadPartSetTemplateInstance instance, Guid itemId)
    {
        // Only InvalidOperationException, InvalidDataException and ArgumentException become a
        // status message. Any other exception propagates to the caller.
        try
        {
            // The action name is turned into the text key shown in the not-ready prompt. Any value
            // that is not "delete" or "detach" uses the copy text.
            if (!await EnsureLightHookReadyAsync(instance.InstanceId,
                CadTexts[action switch
                { "delete" => "LightHook.Card.Action.Delete", "detach" => "Template.Card.DetachConfirm",
                    _ => "DeskPlate.Card.Action.Copy" }]))
                return;
            // Actions carry the session's current instance of the suite.
            instance = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == instance.InstanceId)?.Instance
                ?? instance;
            // The instance is looked up again after the prompt because a revert may have replaced
            // it. The captured instance is kept only when the session no longer lists that id.
            switch (action)
            {
                case "copy":
                    // The copy gets the next free suite name, based on the light-hook default
                    // name. Its first output is then selected, so the card switches to the new
                    // suite.
                    var copy = await _session.CopyPartSetAsync(
                        instance.InstanceId,
                        _session.NextPartSetName(CadTexts["Template.DefaultName.LightHook"]));
                    SelectDesignItems([copy.Outputs[0].ItemId]);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "LightHook.Card.Copied", copy.SuiteName));
                    break;
                case "detach":
                    // Detach and delete each ask once more, and only the exact answer keys
                    // "detach" and "suite" proceed.
                    var choice = await DeskPlateDialog.AskAsync(
                        CadTexts["DeskPlate.Card.DetachTitle"],
                        CadTexts.Format("LightHook.Card.DetachBody", instance.SuiteName),
                        "detach",
                        CadTexts["Template.Card.DetachConfirm"],
                        options: []);
                    if (choice != "detach")
                        return;
                    // An open edit session on this suite is closed before the session removes or
                    // detaches it.
                    if (_lhkEdit?.InstanceId == instance.InstanceId)
                        CloseLightHook();
                    await _session.DetachPartSetAsync(instance.InstanceId);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "DeskPlate.Card.Detached"));
                    break;
                case "delete":
                    var confirm = await DeskPlateDialog.AskAsync(
                        CadTexts["LightHook.Card.DeleteTitle"],
                        CadTexts.Format("LightHook.Card.DeleteBody", instance.SuiteName),
                        "suite",
                        CadTexts["LightHook.Card.Delete"],
                        options: []);
                    if (confirm != "suite")
                        return;
                    if (_lhkEdit?.InstanceId == instance.InstanceId)
                        CloseLightHook();
                    await _session.DeletePartSetAsync(instance.InstanceId);
                    // The selection is cleared because the deleted items can no longer be
                    // selected. Detach keeps the selection.
                    ClearDesignItemSelection();
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                        "LightHook.Card.Deleted"));
                    break;
            }
            // These refreshes run after each verb that finishes without an exception. They also
            // run for an action name the switch does not handle.
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException
                or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                DesktopErrorPresentation.CreateMessage(exception)));
        }
    }

    // Member delete changes suite structure: same confirm + revert seat
    // (ego-0076 shape) as Tray member-lock. Returns true when suites were
    // handled (delete wholly or cancelled) so selection delete stops here.
    private async Task<bool> InterceptLightHookMemberDeleteAsync(
        IReadOnlyCollection<Guid> itemIds)
    {
        // Collects each distinct light-hook suite that owns one of the items. Items that belong to
        // no suite, or to other templates, drop out here.
        var suites = itemIds
            .Select(id => _session.FindPartSetByItem(id)?.Instance)
            .OfType<CadPartSetTemplateInstance>()
            .Where(i => i.TemplateId == "home-hardware.light-hook")
            .DistinctBy(i => i.InstanceId)
            .ToArray();
        // With no light-hook suite in the selection, false hands the delete back to the normal
        // selection delete.
        if (suites.Length == 0)
            return false;
        // ego-0081: resolve one suite at a time (C014), confirming before
        // each so a cancel keeps that suite intact.
        foreach (var suite in suites)
        {
            // A declined or failed readiness check ends the whole loop at once. Later suites are
            // left untouched, no refresh runs, and true still stops the selection delete.
            if (!await EnsureLightHookReadyAsync(suite.InstanceId,
                CadTexts["LightHook.Card.Action.Delete"]))
                return true;   // session inaction: no verb ran
            var choice = await DeskPlateDialog.AskAsync(
                CadTexts["LightHook.Card.DeleteTitle"],
                CadTexts.Format("LightHook.Card.DeleteBody", suite.SuiteName),
                "suite",
                CadTexts["LightHook.Card.Delete"],
                options: []);
            // A cancelled confirmation keeps only this suite and moves on to the next one.
            if (choice != "suite")
                continue;
            try
            {
                if (_lhkEdit?.InstanceId == suite.InstanceId)
                    CloseLightHook();
                await _session.DeletePartSetAsync(suite.InstanceId);
                ClearDesignItemSelection();
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "LightHook.Card.Deleted"));
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or InvalidDataException)
            {
                // Unlike RunLightHookActionAsync, ArgumentException is not caught here. A failed
                // delete is reported and the loop continues with the next suite.
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    DesktopErrorPresentation.CreateMessage(exception)));
            }
        }
        // Once any light-hook suite has been found, true is returned even if every suite was
        // cancelled or failed.
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
        RefreshDeskPlateItemCard();
        return true;
    }

    /// <summary>
    /// Works on a given document rather than on the live session. It returns null when no
    /// light-hook suite in that document has an output for the item.
    /// </summary>
    internal string? LightHookOutputNote(CadDocument document, Guid itemId)
    {
        var suite = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "home-hardware.light-hook"
                && x.Instance.Outputs.Any(o => o.ItemId == itemId))?.Instance;
        if (suite is null)
            return null;
        var output = suite.Outputs.First(o => o.ItemId == itemId);
        // The stamp uses the first 8 characters of the geometry fingerprint when that has at least
        // 8. Otherwise it uses up to 8 characters of the mesh fingerprint, so a 5-character mesh
        // fingerprint is shown whole.
        var stamp = output.GeometryFingerprint is { Length: >= 8 } g
            ? g[..8]
            : output.MeshFingerprint[..Math.Min(8, output.MeshFingerprint.Length)];
        // Style values "S02" and "S03" pick fixed mount texts. Any other style picks a tape text,
        // which includes the "tp.t" value, when "tp.use" is set, and the bare text when it is not.
        var mount = LightHookParameterResolver.E(suite.Parameters, "style") switch
        {
            "S02" => CadTexts["LightHook.Output.MountScrew"],
            "S03" => CadTexts["LightHook.Output.MountEdge"],
            _ => LightHookParameterResolver.B(suite.Parameters, "tp.use")
                ? CadTexts.Format("LightHook.Output.MountTape",
                      LightHookParameterResolver.R(LightHookParameterResolver.N(suite.Parameters, "tp.t"), 3))
                : CadTexts["LightHook.Output.MountBare"],
        };
        return CadTexts.Format("LightHook.Output.Member", LightHookRoleName(output.Role),
            output.Revision ?? 1, stamp, mount, LightHookPoseText(suite, output));
    }

    /// <summary>
    /// Get-or-create cache: the first call for an id stores a new block named "lhk.&lt;id&gt;", and
    /// later calls return that same instance.
    /// </summary>
    private DeskPlateBlockViewModel LhkBlock(string id)
        => _lhkBlocks.TryGetValue(id, out var b) ? b
            : _lhkBlocks[id] = new DeskPlateBlockViewModel($"lhk.{id}");

    /// <summary>
    /// Empties every content field of the block, so a reused block shows no leftovers from an
    /// earlier render.
    /// </summary>
    private static void LhkClear(DeskPlateBlockViewModel block)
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
    /// A static helper that formats with UiTexts instead of the instance's CadTexts. It lists the
    /// style name, the member count and the suite's result version.
    /// </summary>
    internal static string LightHookDetail(CadPartSetTemplateInstance instance)
        => UiTexts.Format("LightHook.Card.Detail",
            LightHookChoiceName("style", LightHookParameterResolver.E(instance.Parameters, "style")),
            instance.Outputs.Count, instance.ResultVersion);

    /// <summary>
    /// "side-down" has two keys, and style "S03" picks the frame text. A null or unknown pose falls
    /// back to the Back key.
    /// </summary>
    internal static string LightHookOutputPoseKey(CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output)
        => output.PrintPose switch
        {
            "side-down" => LightHookParameterResolver.E(
                instance.Parameters, "style") == "S03"
                ? "LightHook.Pose.SideFrame" : "LightHook.Pose.SideHook",
            "base-down" => "LightHook.Pose.Base",
            "top-down" => "LightHook.Pose.Top",
            _ => "LightHook.Pose.Back",
        };

    private string LightHookPoseText(CadPartSetTemplateInstance instance,
        CadPartSetTemplateOutput output)
    {
        // A null pose is read as "back-down", which matches the Back fallback of the key mapping.
        var pose = output.PrintPose ?? "back-down";
        // The key joins role, "overhang" and pose. For example, role "hook" with pose "base-down"
        // reads "hook.overhang.base-down", and a missing key yields 0.
        var area = instance.Measurements.GetValueOrDefault(output.Role + ".overhang." + pose);
        // An area below 5, including a missing measurement, shows the "minor" text. An area of
        // 12.4 shows the area text instead.
        return CadTexts[LightHookOutputPoseKey(instance, output)]
            + (area < 5 ? CadTexts["LightHook.Pose.Minor"]
                : CadTexts.Format("LightHook.Pose.Area", LightHookParameterResolver.R(area, 0)));
    }

    /// <summary>
    /// Joins a localized value with its reasons. For kind "Fit", value "ok" and reasons ["gap"],
    /// the keys used are "LightHook.Status.Fit.ok" and "LightHook.Status.FitWhy.gap". With no
    /// reasons, nothing is appended.
    /// </summary>
    private string LightHookStatusText(string kind, string value, IReadOnlyList<string> why)
        => CadTexts[$"LightHook.Status.{kind}.{value}"]
            + (why.Count > 0
                ? CadTexts.Format("LightHook.Status.Why",
                    string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], why.Select(w => CadTexts[$"LightHook.Status.{kind}Why.{w}"])))
                : "");

    internal IReadOnlyList<DeskPlateLine> LightHookSummaryLines(CadPartSetTemplateInstance shown)
    {
        // The model comes only from the memo and is not decoded here, so a cold memo yields null
        // and the status lines are skipped.
        var decoded = LightHookParameterResolver.TryCached(shown.Parameters);
        var values = shown.Measurements;
        List<DeskPlateLine> lines =
        [
            new(CadTexts["LightHook.Summary.Printed"],
                CadTexts.Format("LightHook.Summary.PrintedValue",
                LhkT3(new[] { values.GetValueOrDefault("env.x"), values.GetValueOrDefault("env.y"),
                    values.GetValueOrDefault("env.z") }),
                shown.Outputs.Count, shown.ResultVersion),
                AutomationId: "Design.LightHook.Summary.Printed"),
        ];
        // size per member, not one envelope for the whole suite.
        foreach (var output in shown.Outputs)
        {
            // Each member gets its own size line from "<role>.x/.y/.z", together with its revision
            // (1 when missing) and its pose text. Missing axes show as 0.
            lines.Add(new DeskPlateLine(
                CadTexts.Format("LightHook.Summary.Member",
                    LightHookRoleName(output.Role)),
                CadTexts.Format("LightHook.Summary.MemberValue",
                    LhkT3(new[]
                    {
                        values.GetValueOrDefault(output.Role + ".x"),
                        values.GetValueOrDefault(output.Role + ".y"),
                        values.GetValueOrDefault(output.Role + ".z"),
                    }),
                    output.Revision ?? 1, LightHookPoseText(shown, output)),
                AutomationId: "Design.LightHook.Summary.Member." + output.Role));
        }
        if (decoded?.Status is { } status)
        {
            lines.Add(new(CadTexts["LightHook.Status.Structure"],
                CadTexts["LightHook.Status.Structure." + status.Structure],
                AutomationId: "Design.LightHook.Status.Structure"));
            lines.Add(new(CadTexts["LightHook.Status.Fit"],
                LightHookStatusText("Fit", status.Fit, status.FitWhy),
                AutomationId: "Design.LightHook.Status.Fit"));
            lines.Add(new(CadTexts["LightHook.Status.Mount"],
                LightHookStatusText("Mount", status.Mount, status.MountWhy),
                AutomationId: "Design.LightHook.Status.Mount"));
            lines.Add(new(CadTexts["LightHook.Status.Path"],
                LightHookStatusText("Path", status.Path, status.PathWhy),
                AutomationId: "Design.LightHook.Status.Path"));
        }
        lines.Add(new(CadTexts["LightHook.Status.Print"],
            LightHookDeviceText(shown),
            AutomationId: "Design.LightHook.Status.Print"));
        // The default check passes only when all three envelope axes are at most 90, with 1e-6
        // tolerance. Missing axes count as 0 and pass, while an envelope x of 95 fails.
        var supportDefault = new[] { "env.x", "env.y", "env.z" }
            .All(k => values.GetValueOrDefault(k) <= 90 + 1e-6);
        lines.Add(new(CadTexts["PenHolder.Panel.Judge.Default"],
            supportDefault
                ? CadTexts.Format("PenHolder.Panel.Judge.DefaultYes",
                    LightHookParameterResolver.R(90, 2))
                : CadTexts.Format("PenHolder.Panel.Judge.DefaultOver",
                    LightHookParameterResolver.R(90, 2)),
            AutomationId: "Design.LightHook.Summary.Default"));
        // A null model, meaning a cold memo, shows the "unverified" text.
        lines.Add(new(CadTexts["LightHook.Status.Real"], LightHookRealText(decoded),
            AutomationId: "Design.LightHook.Status.Real"));
        return lines;
    }

    /// <summary>
    /// "record" and "stale" are the only evidence states with their own text. Any other state, null
    /// evidence or a null model is shown as unverified.
    /// </summary>
    private string LightHookRealText(LightHookModel? model)
        => model?.Evidence is { State: "record" }
            ? CadTexts["LightHook.Status.Real.record"]
            : model?.Evidence is { State: "stale" } stale
                ? CadTexts.Format("LightHook.Status.Real.stale",
                    LightHookEvidenceChangeText(stale))
            : CadTexts["LightHook.Status.Real.unverified"];

    // The changed fields are a host map; unmapped keys fall back to the
    // field label.
    private string LightHookEvidenceChangeText(LightHookEvidence evidence)
        => evidence.Changed.Count == 0
            ? CadTexts["LightHook.Arg.ev.unknown"]
            : string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], evidence.Changed.Select(key => key switch
            {
                "geo" => CadTexts["LightHook.Arg.ev.geo"],
                "style" => CadTexts["LightHook.Arg.ev.style"],
                "tp.use" => CadTexts["LightHook.Arg.ev.tapeUse"],
                "it.use" => CadTexts["LightHook.Arg.ev.itemUse"],
                "it.k" => CadTexts["LightHook.Arg.ev.itemKind"],
                "ev.mat" => CadTexts["LightHook.Arg.ev.mat"],
                "ev.dir" => CadTexts["LightHook.Arg.ev.dir"],
                "ev.mnt" => CadTexts["LightHook.Arg.ev.mnt"],
                "ev.sub" => CadTexts["LightHook.Arg.ev.sub"],
                "ev.load" => CadTexts["LightHook.Arg.ev.load"],
                _ => LightHookFieldLabel(key),
            }));

    /// <summary>
    /// Each member's size is checked on its own against the preview build volume, comparing x with
    /// Width, y with Depth and z with Height, with 1e-6 tolerance.
    /// </summary>
    private string LightHookDeviceText(CadPartSetTemplateInstance shown)
    {
        var device = _previewBuildVolume;
        var v = shown.Measurements;
        var members = new List<string>();
        foreach (var o in shown.Outputs)
        {
            var size = new[] { v.GetValueOrDefault(o.Role + ".x"), v.GetValueOrDefault(o.Role + ".y"), v.GetValueOrDefault(o.Role + ".z") };
            // For example, a member of 200×100×50 on a 180×180×180 volume gives overages of [20,
            // −80, −130], so only the W axis is reported, with an excess of 20.
            var over = new[] { size[0] - device.Width, size[1] - device.Depth, size[2] - device.Height };
            var role = LightHookRoleName(o.Role);
            if (over.All(d => d <= 1e-6))
                members.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceFits", role));
            else
            {
                var axes = new[] { CadTexts["PenHolder.Panel.Axis.W"], CadTexts["PenHolder.Panel.Axis.D"],
                    CadTexts["PenHolder.Panel.Axis.H"] };
                var parts = string.Join(CadTexts["Template.Host.ListSeparator"],
                    over.Select((d, i) => (d, i)).Where(p => p.d > 1e-6)
                        .Select(p => CadTexts.Format("PenHolder.Panel.Judge.Excess", axes[p.i], LhkMm(p.d))));
                members.Add(CadTexts.Format("LiddedBox.Panel.Judge.PieceOver", role, parts));
            }
        }
        // The final text names the preview printer, the three build-volume dimensions and the
        // joined per-member verdicts.
        return CadTexts.Format("LiddedBox.Panel.Judge.DeviceValue", PreviewPrinterDisplayName,
            LightHookParameterResolver.R(device.Width, 2), LightHookParameterResolver.R(device.Depth, 2),
            LightHookParameterResolver.R(device.Height, 2),
            string.Join(CadTexts["Template.Host.ListSeparator"], members));
    }
}
