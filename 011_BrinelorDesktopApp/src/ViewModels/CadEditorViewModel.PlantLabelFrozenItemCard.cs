/*
 * Builds the plant-label panels of the CAD editor. For frozen plant-label items whose stored
 * geometry fails the mesh gate, it produces an error card, banner and output blocks. For live
 * instances it produces the normal item card and the identity block. Identity confirmation always
 * runs through the edit session held in _pltEdit, and a card button opens that session first if
 * needed. EnsurePlantLabelReadyAsync checks that session's CanOutput before an action, letting the
 * user revert to the committed result or drop an uncommitted draft. Gate results are cached per
 * mesh object, so each mesh is checked at most once while it stays alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantLabel;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using PlateModel = Brinelor.Desktop.App.ViewModels.DeskPlateBlockViewModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Keyed by mesh instance, so the table does not keep meshes alive. A mesh changed in place
    /// keeps the gate result computed the first time it was seen.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadMeshData, System.Runtime.CompilerServices.StrongBox<bool>> PlantLabelFrozenMeshGate = new();

    /// <summary>
    /// Returns the mesh's rotated size only if the mesh validates and all three stored measurements
    /// (role.x/.y/.z) are finite and each within 0.01 of the computed size. For example, a stored
    /// 40.004 against a computed 40.0 passes, but 40.02 returns null. A missing key reads as NaN,
    /// so it also returns null.
    /// </summary>
    private static IReadOnlyList<double>? PlantLabelSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        CadPartSetTemplateOutput? output = instance.Output(role);
        if (output is null) return null;
        try { output.Mesh.Validate(); }
        catch (InvalidDataException) { return null; }
        IReadOnlyList<double> size = PlantLabelGeometry.RotatedSize(
            output.Mesh, PlantLabelTemplateDefinition.UprightFrame.Inverse() with { Origin = CadVector3.Zero });
        double[] measured =
        {
            instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".z", double.NaN),
        };
        return measured.All(double.IsFinite)
            && measured.Zip(size).All(p => Math.Abs(p.First - p.Second) <= 0.01)
                ? size : null;
    }

    /// <summary>
    /// A null or short fingerprint yields a dash. For example, "abc" gives "—" and a 64-character
    /// hash gives its first 8 characters.
    /// </summary>
    private static string PlantLabelShortFingerprint(string fingerprint) => (fingerprint ?? "").Length >= 8 ? fingerprint![..8] : "—";

    /// <summary>
    /// Equal counts plus every key of a being found in b with an equal value means both maps hold
    /// the same pairs.
    /// </summary>
    private static bool PlantLabelSameValues(
        IReadOnlyDictionary<string, TemplateParameterValue> a,
        IReadOnlyDictionary<string, TemplateParameterValue> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out TemplateParameterValue? other) && Equals(p.Value, other));

    /// <summary>
    /// The block appears only when the session is applied and its committed instance has an
    /// identity that is not ready. In every other case, passing null removes the block.
    /// </summary>
    private void RefreshPlantLabelIdentityBlock(TemplateSettingsViewModel vm)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _pltEdit;
        CadPartSetTemplateInstance? saved = edit?.IsApplied == true ? edit.Committed : null;
        // The negated property pattern also routes a null identity to the removal branch.
        if (saved is null || PlantLabelIdentityOf(saved) is not { Ready: false } identity)
        { vm.SetBlock("identity", null); return; }
        PlateModel m = PltBlock("identity");
        PltClear(m);
        // The banner is Danger for the "invalid" state and Warning otherwise, and the rule notice
        // follows it.
        m.Notices =
        [
            new(identity.State == "invalid"
                ? PpNoticeKind.Danger
                : PpNoticeKind.Warning,
                PlantLabelIdentityText(identity),
                "Design.PlantLabel.Identity.Banner"),
            new(PpNoticeKind.Info, CadTexts["PlantLabel.Identity.BannerRule"],
                "Design.PlantLabel.Identity.Rule")];
        // A pending draft adds a third notice and enables the confirm action even when the
        // identity is not migratable.
        if (_pltAwait.HasValue)
            m.Notices = [..m.Notices, new(PpNoticeKind.Info,
                CadTexts["PlantLabel.Identity.DraftAwaiting"],
                "Design.PlantLabel.Identity.Draft")];
        m.Actions = identity.Migratable || _pltAwait.HasValue
            ? [new(CadTexts["PlantLabel.Identity.ConfirmAction"],
                new AsyncRelayCommand(ConfirmPlantLabelIdentityAsync),
                "Design.PlantLabel.Identity.Confirm", "soft")] : [];
        vm.SetBlock("identity", m);
    }

    /// <summary>
    /// The cheap metadata checks run first: template id, body/insert role, known generator version,
    /// and a 64-character lowercase hex fingerprint. If any fails, the item is not flagged. Only
    /// then are meshes gated, and an item with no meshes is not flagged.
    /// </summary>
    internal static bool PlantLabelHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        CadFrozenTemplateInfo? item = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        if (item?.TemplateId != "garden.plant-label" ||
            item.Role is not ("body" or "insert") ||
            !PlantLabelGeometryRules.IsKnown(item.GeneratorVersion) ||
            item.GeometryFingerprint is not { Length: 64 } fingerprint ||
            !fingerprint.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return false;
        var meshes = document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!)
            .ToArray();
        // GetValue runs MeshPassesGate only on a mesh's first lookup. One failing mesh is enough
        // to flag the whole item.
        return meshes.Any(mesh => !PlantLabelFrozenMeshGate.GetValue(mesh, m =>
            new System.Runtime.CompilerServices.StrongBox<bool>(PlantLabelGenerator.MeshPassesGate(m))).Value);
    }

    private string PlantLabelHistoricText() => CadTexts.Format(
        "PlantLabel.Frozen.Banner", UiTexts["PlantLabel.Arg.id.histBad"]);

    /// <summary>
    /// Returns null unless the item is flagged. The flag check already proved FrozenTemplate
    /// non-null and the fingerprint 64 characters long, so the null-forgiving operator and [..8]
    /// cannot fail here.
    /// </summary>
    private DeskPlateItemCardViewModel? PlantLabelFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        if (!PlantLabelHistoricGeometryInvalid(document, item.Id)) return null;
        CadFrozenTemplateInfo frozen = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PlantLabel.Card.Title", item.Name),
            Lines =
            [
                new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("PlantLabel.Frozen.SourceValue",
                    PlantLabelRuleName(frozen.GeneratorVersion), frozen.GeometryFingerprint[..8]),
                    "Design.PlantLabel.Frozen.Source"),
                new(CadTexts["PlantLabel.Frozen.State"],
                    CadTexts["PlantLabel.Tree.Tag.HistoricInvalid"], "Design.PlantLabel.Frozen.State"),
                new(CadTexts["PlantLabel.Frozen.Reason"], UiTexts["PlantLabel.Arg.id.histBad"],
                    "Design.PlantLabel.Frozen.Reason"),
                new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.PlantLabel.Frozen.ItemId"),
            ],
            Notices = [new(PpNoticeKind.Danger, PlantLabelHistoricText(), "Design.PlantLabel.Frozen.Notice")],
        };
    }

    /// <summary>
    /// Shown only when exactly one design item is selected. Multi-selection gets no banner.
    /// </summary>
    private string? PlantLabelFrozenBanner()
    {
        return _selectedDesignItemIds is { Length: 1 } selected &&
            PlantLabelHistoricGeometryInvalid(_session.Document, selected[0])
            ? PlantLabelHistoricText() : null;
    }

    /// <summary>
    /// Yields one block per selected flagged item, each with the historic text as both cause
    /// arguments. A document with no items yields an empty list.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PlantLabelFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        CadDocument document = _session.Document;
        string cause = PlantLabelHistoricText();
        IReadOnlyList<TemplateOutputBlock> blocks = [.. (document.Items ?? Array.Empty<CadDesignItem>())
            .Where(i => selected.Contains(i.Id) && PlantLabelHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "PlantLabel", null, cause, cause, false))];
        return blocks;
    }

    private DeskPlateItemCardViewModel PlantLabelItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A non-null lock reason disables editing later and becomes the disabled hint and warning
        // notice.
        string? locked = _session.GetPartSetBlockReason(instance.InstanceId) is { } reason
            ? PartSetBlockText(reason, "B-LOCKED-MEMBER") : null;
        // Single throws unless exactly one output belongs to this item, so the card requires a
        // one-to-one output mapping.
        CadPartSetTemplateOutput output = instance.Outputs.Single(o => o.ItemId == item.Id);
        PlantLabelIdentityState identity = PlantLabelIdentityOf(instance);
        string style = PlantLabelStyleOf(instance);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format(
                "PlantLabel.Card.SourceValue", PlantLabelDetail(instance)), "Design.PlantLabel.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("PlantLabel.Card.RoleValue",
                item.Id.ToString("N")[..8], PlantLabelRoleName(output.Role, style),
                output.Revision ?? 1), "Design.PlantLabel.Card.Role"),
        };
        // 只展示"最近一次"规则迁移 — 日志向后 append
        if (PlantLabelParameterResolver.MigrationLog(instance.Parameters).Log is
            { Count: >= 1 } log)
        {
            // Entries are appended, so the last one is the latest migration. A missing RuleFrom
            // falls back to its default value.
            PlantLabelMigration last = log[^1];
            lines.Add(new(CadTexts["PlantLabel.Card.Migration"], CadTexts.Format(
                "PlantLabel.Card.MigrationValue", PlantLabelRuleName(last.RuleFrom.GetValueOrDefault()),
                PlantLabelRuleName(last.RuleTo), last.InstanceFrom, last.InstanceTo,
                string.Join(CadTexts["Template.Host.ListSeparator"], last.Members.Select(
                    m => CadTexts.Format("PlantLabel.Card.MigrationMember",
                        PlantLabelRoleName(m.Key, style), m.Value.From, m.Value.To)))),
                "Design.PlantLabel.Card.Migration"));
        }
        // When no saved model exists, warming is started and the shape line is left out of this
        // card. A model without a body also omits the shape line.
        PlantLabelModel? model = PlantLabelSavedModel(instance);
        if (model is null) WarmPlantLabel(instance);
        else if (model.Body is not null)
        {
            // Text details appear only when main text is on and the layout has at least one line,
            // using the first line's height.
            string text = PlantLabelParameterResolver.MainOn(instance.Parameters) &&
                model.Layout is { Lines.Count: > 0 } pltLayout
                ? CadTexts.Format("PlantLabel.Card.TextValue",
                    PlantLabelParameterResolver.T(instance.Parameters, "tx.m"),
                    PlMm(pltLayout.Lines[0].Height))
                : CadTexts["PlantLabel.Card.NoText"];
            lines.Add(new(CadTexts["PlantLabel.Card.Shape"], CadTexts.Format(
                "PlantLabel.Card.ShapeValue", PlantLabelChoiceName("style", style), text),
                "Design.PlantLabel.Card.Shape"));
        }
        lines.AddRange(PlantLabelSummaryLines(instance));
        // The last-output line is added only when one is recorded for this instance and item.
        string? saved = PlantLabelLastOutput(instance.InstanceId, item.Id);
        if (saved is not null)
            lines.Add(new(CadTexts["PlantLabel.Card.LastOutput"], saved, "Design.PlantLabel.Card.LastOutput"));
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
            "Design.PlantLabel.Card.ItemId"));

        // Editing also needs the template settings panel closed, since one edit session is shared.
        bool canEdit = locked is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (locked is not null)
            notices.Add(new(PpNoticeKind.Warning, locked, "Design.PlantLabel.Card.Blocked"));
        if (!identity.Ready)
            notices.Add(new(identity.State == "invalid"
                ? PpNoticeKind.Danger
                : PpNoticeKind.Warning,
                PlantLabelIdentityText(identity), "Design.PlantLabel.Card.Identity"));
        // A null command disables the button. The lock reason, or the finish-session hint, is the
        // disabled tooltip.
        var actions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                canEdit ? new AsyncRelayCommand(() => EditPlantLabelAsync(instance)) : null,
                "Design.PlantLabel.Card.EditTemplate", "soft", locked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["PlantLabel.Card.Output"], CanModifyFormalDocument
                ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Output.Pick.All", "soft"),
        };
        // Inserting at index 0 places identity confirmation before Edit and Output. It also needs
        // the document to be modifiable.
        if (PlantLabelNeedsMigration(identity))
            actions.Insert(0, new DeskPlateAction(CadTexts["PlantLabel.Identity.ConfirmAction"],
                canEdit && CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => ConfirmPlantLabelIdentityFromCardAsync(instance))
                    : null, "Design.PlantLabel.Card.ConfirmIdentity", "soft",
                locked ?? CadTexts["Template.Card.FinishSessionFirst"]));
        // Chips default a missing revision to 1. The chip for the current item has no command and
        // is marked current, while the other chips select their item.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PlantLabel.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [..instance.Outputs.Select(o => new DeskPlateChip(
                PlantLabelRoleName(o.Role, style), "v" + (o.Revision ?? 1), "Design.PlantLabel.Card.Member." + o.Role,
                o.ItemId == item.Id ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])),
                o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = actions,
            SuiteActions =
            [
                new(CadTexts["PlantLabel.Card.Copy"], CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunPlantLabelActionAsync("copy", instance, item.Id)) : null,
                    "Design.PlantLabel.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunPlantLabelActionAsync("detach", instance, item.Id)) : null,
                    "Design.PlantLabel.Card.Detach", "ghost"),
                new(CadTexts["PlantLabel.Card.Delete"], CanModifyFormalDocument
                    ? new AsyncRelayCommand(() => RunPlantLabelActionAsync("delete", instance, item.Id)) : null,
                    "Design.PlantLabel.Card.Delete", "danger"),
            ],
        };
    }
    /// <summary>
    /// Opens this instance's edit session first when another or none is active. If the session
    /// still does not match afterwards, for example because opening was refused, it returns without
    /// confirming.
    /// </summary>
    private async System.Threading.Tasks.Task ConfirmPlantLabelIdentityFromCardAsync(
        CadPartSetTemplateInstance instance)
    {
        // 卡片按钮未开编辑态时不直接写:先打开同一会话。
        if (_pltEdit?.InstanceId != instance.InstanceId)
            await EditPlantLabelAsync(instance);
        if (_pltEdit?.InstanceId != instance.InstanceId) return;
        await ConfirmPlantLabelIdentityAsync();
    }

    /// <summary>
    /// Returns true when no session exists for this instance or the session can already output. Any
    /// dialog answer other than "revert", including "continue" or dismissal, returns false so the
    /// action does not proceed.
    /// </summary>
    private async Task<bool> EnsurePlantLabelReadyAsync(Guid instanceId, string action)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _pltEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput) return true;
        if (await DeskPlateDialog.AskAsync(
                CadTexts["PlantLabel.Card.NotReadyTitle"],
                CadTexts.Format("PlantLabel.Card.NotReadyBody", action),
                "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
                [("revert", edit.Committed is null
                    ? CadTexts["Template.Host.DiscardPreview"]
                    : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")],
                null, null, true, null) != "revert")
            return false;
        // With nothing committed, reverting is impossible, so the draft session is closed and the
        // action still stops.
        if (edit.Committed is null)
        {
            ClosePlantLabel();
            return false;
        }
        // After reverting, the result is re-checked. If the session has gone, it counts as ready.
        RevertPlantLabelToCommitted();
        return _pltEdit?.CanOutput ?? true;
    }
}
