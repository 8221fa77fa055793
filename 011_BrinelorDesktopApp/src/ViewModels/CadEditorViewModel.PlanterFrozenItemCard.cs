/*
 * Builds the planter parts of the CAD editor's design panel: the item card for a live planter
 * suite, the card, banner and output blocks for frozen planter items whose saved meshes fail the
 * generator's gate, and the identity block with its confirm action. Identity checks go through
 * PlanterIdentityOf, and a failing result can block freezing, add notices to cards and offer a
 * migration confirm. Confirming works on the open edit session (_plnEdit, _plnPanel, _plnAwait),
 * so a card first opens its suite's editor and then confirms. EnsurePlanterReadyAsync lets output
 * go ahead only once the open session can output, after reverting it if needed.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.AiClient;
using Brinelor.Desktop.AiCad;
using AvaloniaColor = Avalonia.Media.Color;
using CadDocument = TorviNia.Core.Models.CadDocument;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    private string? PlanterFreezeBlock(CadPartSetTemplateInstance instance)
    {
        // Only "garden.planter" instances are checked; any other template gets null, as does a
        // planter whose identity is ready, and only a non-ready identity yields the message naming
        // the suite.
        if (instance.TemplateId != "garden.planter") { return null; }
        var id = PlanterIdentityOf(instance);
        return id.Ready ? null
            : UiTexts.Format("Planter.Identity.FreezeBlocked", instance.SuiteName, PlanterIdentityText(id));
    }

    public async Task ConfirmPlanterIdentityAsync()
    {
        // Acts only on an applied session with a committed result whose identity still needs
        // migration, and only while the panel exists; otherwise it does nothing.
        if (_plnEdit is not { IsApplied: true, Committed: { } saved } edit
            || _plnPanel is null || !PlanterNeedsMigration(PlanterIdentityOf(saved))) { return; }
        // A draft with field errors is not confirmed; focus moves to the first field in error
        // instead.
        if (edit.DraftErrors.Count > 0) { PlanterLocate(edit.DraftErrors.Keys.First()); return; }
        // When the panel values equal the committed input, nothing needs rebuilding, so the saved
        // result is confirmed as is.
        if (PlanterSameInput(PlanterValues(), saved))
        {
            await ConfirmPlanterMigrationAsync("confirm", null);
            return;
        }
        // A rebuild is only started when the current result cannot be reused for these values.
        if (!edit.CanUseCurrentResult) { await RebuildPlanterAsync(); }
        // After the await the session may have changed, or the shown candidate may not be the one
        // waiting; confirming then could attach the wrong values, so it stops.
        if (edit != _plnEdit || _plnAwait is not { } pa || edit.Candidate != pa.Shown) { return; }
        await ConfirmPlanterMigrationAsync("edit", pa.Values);
    }

    /// <summary>
    /// The visible body size of a role, or null when the mesh is invalid or the size differs from the stored measurements.
    /// </summary>
    private static IReadOnlyList<double>? PlanterSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        // A role with no output has no size.
        var output = instance.Output(role);
        if (output is null) { return null; }
        // An invalid mesh is reported as null rather than letting its bounds be measured.
        try { output.Mesh.Validate(); }
        catch (InvalidDataException) { return null; }
        var (min, size) = DeskPlateGeometryKit.Bounds(output.Mesh);
        // Each axis extent is the second bounds value minus the first, per axis.
        double[] visible = [size.X - min.X, size.Y - min.Y, size.Z - min.Z];
        // Missing measurement keys default to NaN, which fails the finite check below, so a role
        // without all three stored sizes gets null.
        double[] saved =
        [
            instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".z", double.NaN),
        ];
        // Every axis must match within 0.01: a stored x of 120.0 against a visible 120.004 passes,
        // against 120.02 the whole result is null.
        return saved.All(double.IsFinite) && saved.Zip(visible).All(p => Math.Abs(p.First - p.Second) <= 0.01)
            ? visible : null;
    }

    /// <summary>
    /// Null or fewer than eight characters gives a dash; otherwise the first eight characters.
    /// </summary>
    private static string PlanterShortFingerprint(string? fingerprint) =>
        fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

    /// <summary>
    /// Equal counts plus every key of a found in b with an equal value means both maps hold the
    /// same keys; values are compared with object.Equals.
    /// </summary>
    private static bool PlanterSameValues(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b) =>
        a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var v) && Equals(p.Value, v));

    private void RefreshPlanterIdentityBlock(TemplateSettingsViewModel vm)
    {
        // Without an applied, committed session there is nothing to judge, so the identity block
        // is removed.
        if (_plnEdit is not { IsApplied: true, Committed: { } committed })
        {
            vm.SetBlock("identity", null);
            return;
        }
        var issue = PlanterIdentityOf(committed);
        if (issue.Ready) { vm.SetBlock("identity", null); return; }
        var block = PlnBlock("identity");
        PlnClear(block);
        block.Notices =
        [
            new(issue.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PlanterIdentityText(issue), "Design.Planter.Identity.Banner"),
            new(PpNoticeKind.Info, CadTexts["Planter.Identity.BannerRule"], "Design.Planter.Identity.Rule"),
        ];
        // A draft awaiting confirmation gets its own info notice after the two standard ones.
        if (_plnAwait is not null)
        {
            block.Notices = [.. block.Notices,
                new(PpNoticeKind.Info, CadTexts["Planter.Identity.DraftAwaiting"], "Design.Planter.Identity.Draft")];
        }
        // The confirm action appears when the identity is migratable or a draft is awaiting; with
        // neither, the block has no actions.
        block.Actions = !issue.Migratable && _plnAwait is null
            ? []
            : [new(CadTexts["Planter.Identity.ConfirmAction"], new AsyncRelayCommand(ConfirmPlanterIdentityAsync),
                "Design.Planter.Identity.Confirm", "soft")];
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// True when a frozen pot or tray of a known planter rule holds a saved mesh that no longer passes the planter
    /// generator's gate. Each mesh is checked once.
    /// </summary>
    internal static bool PlanterHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        var frozen = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        // Only pot or tray items of a known planter rule whose fingerprint has the required length
        // and is all lowercase hex are probed; anything else counts as not invalid.
        if (frozen is { TemplateId: "garden.planter", Role: "pot" or "tray" }
            && PlanterGeometryRules.IsKnown(frozen.GeneratorVersion)
            && frozen.GeometryFingerprint is { Length: SplitCollarFrozenScopeLimit } fingerprint
            && fingerprint.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
        {
            // Frozen items are immutable: memoise by mesh reference, so a selection change probes nothing again.
            return document.Objects
                .Where(o => o.ItemId == itemId && o.MeshData is not null)
                .Select(o => o.MeshData!).ToArray()
                .Any(mesh => !PlanterFrozenMeshGate.GetValue(mesh,
                    m => new StrongBox<bool>(PlanterGenerator.MeshPassesGate(m))).Value);
        }
        return false;
    }

    /// <summary>The one sentence shared by the card, the banner and the output page.</summary>
    private string PlanterHistoricText() =>
        CadTexts.Format("Planter.Frozen.Banner", UiTexts["Planter.Arg.id.histBad"]);

    private DeskPlateItemCardViewModel? PlanterFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        // Any item that is not a frozen planter with a failing mesh gets null, so the caller uses
        // its normal card.
        if (!PlanterHistoricGeometryInvalid(document, item.Id)) return null;
        // The null-forgiving access and the eight-character fingerprint slice rely on the check
        // above having matched a frozen template with a fingerprint of the required length.
        var frozen = item.FrozenTemplate!;
        var card = new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Planter.Card.Title", item.Name),
            Lines =
            [
                new(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("Planter.Frozen.SourceValue",
                        PlanterRuleName(frozen.GeneratorVersion), frozen.GeometryFingerprint[..8]),
                    "Design.Planter.Frozen.Source"),
                new(CadTexts["Planter.Frozen.State"], CadTexts["Planter.Tree.Tag.HistoricInvalid"],
                    "Design.Planter.Frozen.State"),
                new(CadTexts["Planter.Frozen.Reason"], UiTexts["Planter.Arg.id.histBad"],
                    "Design.Planter.Frozen.Reason"),
                new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
                    "Design.Planter.Frozen.ItemId"),
            ],
            Notices = [new(PpNoticeKind.Danger, PlanterHistoricText(), "Design.Planter.Frozen.Notice")],
        };
        return card;
    }

    private string? PlanterFrozenBanner()
    {
        // The banner is shown only when exactly one item is selected and it is a failing frozen
        // planter; no selection or several selected items give null.
        if (_selectedDesignItemIds is not [var one] || !PlanterHistoricGeometryInvalid(_session.Document, one))
            return null;
        return PlanterHistoricText();
    }

    /// <summary>Output page blocks for every selected item, not only the open one.</summary>
    private IReadOnlyList<TemplateOutputBlock> PlanterFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        // The text is built once and reused for every block.
        var cause = PlanterHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        // A document without items yields an empty list.
        blocks.AddRange((document.Items ?? [])
            .Where(i => selected.Contains(i.Id) && PlanterHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "Planter", null, cause, cause, false)));
        return blocks;
    }

    /// <summary>One suite = one card.</summary>
    private DeskPlateItemCardViewModel PlanterItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A non-null block reason locks the suite; its text becomes the card banner and disables
        // editing.
        var block = _session.GetPartSetBlockReason(instance.InstanceId);
        var banner = block is null ? null : PartSetBlockText(block, "B-LOCKED-MEMBER");
        // Single throws unless exactly one output of the instance belongs to this item.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = PlanterIdentityOf(instance);
        var style = PlanterStyleOf(instance);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("Planter.Card.SourceValue", PlanterDetail(instance)), "Design.Planter.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("Planter.Card.RoleValue",
                    item.Id.ToString("N")[..8], PlanterRoleName(output.Role, style), output.Revision ?? 1), "Design.Planter.Card.Role"), // role + id + version in one line
        };
        // Only the most recent migration entry is shown; a missing source rule is shown as rule 0.
        var migration = PlanterParameterResolver.MigrationLog(instance.Parameters).log?.LastOrDefault();
        if (migration is not null)
        {
            lines.Add(new(CadTexts["Planter.Card.Migration"],
                CadTexts.Format("Planter.Card.MigrationValue", PlanterRuleName(migration.RuleFrom ?? 0), PlanterRuleName(migration.RuleTo),
                    migration.InstanceFrom, migration.InstanceTo,
                    string.Join(CadTexts["Template.Host.ListSeparator"],
                        migration.Members.Select(m => CadTexts.Format("Planter.Card.MigrationMember",
                            PlanterRoleName(m.Key, style), m.Value.Item4, m.Value.Item5)))), "Design.Planter.Card.Migration"));
        }
        var model = PlanterSavedModel(instance);
        // Without a saved model the planter is warmed instead of showing a shape line.
        if (model is null) { WarmPlanter(instance); }
        else lines.Add(new(CadTexts["Planter.Card.Shape"],
            CadTexts.Format("Planter.Card.ShapeValue", PlanterChoiceName("style", style), PlanterShapeSummary(model)), "Design.Planter.Card.Shape"));
        lines.AddRange(PlanterSummaryLines(instance));
        var lastOutput = PlanterLastOutput(instance.InstanceId, item.Id);
        if (lastOutput is not null)
        {
            lines.Add(new(CadTexts["Planter.Card.LastOutput"], lastOutput, "Design.Planter.Card.LastOutput"));
        }
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
            "Design.Planter.Card.ItemId"));
        // Editing needs both an unlocked suite and no settings page already open.
        var editable = banner is null && !IsTemplateSettingsOpen;
        var lockedMember = new List<DeskPlateNotice>();
        if (banner is not null) { lockedMember.Add(new(PpNoticeKind.Warning, banner, "Design.Planter.Card.Blocked")); }
        if (!identity.Ready) { lockedMember.Add(new(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
            PlanterIdentityText(identity), "Design.Planter.Card.Identity")); }
        var primaryActions = new List<DeskPlateAction>
        {
            new(CadTexts["Template.Card.EditTemplate"],
                editable ? new AsyncRelayCommand(() => EditPlanterAsync(instance, output.Role)) : null, "Design.Planter.Card.EditTemplate", "soft",
                banner ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new(CadTexts["Planter.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Output.Pick.All", "soft"),
        };
        // When migration is needed the confirm action is inserted at index 0 so it comes before
        // edit and output.
        if (PlanterNeedsMigration(identity))
        {
            primaryActions.Insert(0, new(CadTexts["Planter.Identity.ConfirmAction"],
                editable && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmPlanterIdentityFromCardAsync(instance)) : null,
                "Design.Planter.Card.ConfirmIdentity", "soft", banner ?? CadTexts["Template.Card.FinishSessionFirst"]));
        }
        var card = new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Planter.Card.Title", instance.SuiteName),
            Lines = lines,
            Members =
            [
                .. instance.Outputs.Select(o => new DeskPlateChip(
                    PlanterRoleName(o.Role, style), "v" + (o.Revision ?? 1), "Design.Planter.Card.Member." + o.Role,
                    o.ItemId == item.Id ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])), o.ItemId == item.Id)),
            ],
            Notices = lockedMember,
            PrimaryActions = primaryActions,
            SuiteActions =
            [
                new(CadTexts["Planter.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPlanterActionAsync("copy", instance, item.Id)) : null, "Design.Planter.Card.Copy", "ghost"),
                new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPlanterActionAsync("detach", instance, item.Id)) : null, "Design.Planter.Card.Detach", "ghost"),
                new(CadTexts["Planter.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPlanterActionAsync("delete", instance, item.Id)) : null, "Design.Planter.Card.Delete", "danger"),
            ],
        };
        return card;
    }

    private string PlanterShapeSummary(PlanterModel model)
    {
        var parts = new List<string>();
        // The pot text is chosen in order square, then cone, then round, so a square pot is
        // described as square whatever its cone flag.
        if (model.Pot is { } p)
        {
            parts.Add(p.Square
                ? CadTexts.Format("Planter.Card.CavitySquare", PnMm(p.L), PnMm(p.W), PnMm(p.R), PnMm(p.Depth))
                : p.Cone
                    ? CadTexts.Format("Planter.Card.CavityCone", PnMm(p.Chain.MouthInner), PnMm(p.Chain.FloorInner), PnMm(p.Depth))
                    : CadTexts.Format("Planter.Card.CavityRound", PnMm(p.Chain.MouthInner), PnMm(p.Depth)));
            parts.Add(p.DrainOn
                ? CadTexts.Format("Planter.Card.Holes", p.Holes.Count, PnMm(p.HoleRadius * 2))
                : CadTexts["Planter.Card.NoHoles"]);
            parts.Add(p.FootOn
                ? CadTexts.Format("Planter.Card.Feet", p.Feet.Count, PnMm(p.E))
                : CadTexts["Planter.Card.NoFeet"]);
        }
        if (model.Tray is { } t)
        {
            // A round tray is also shown by diameter, Ri * 2; every other shape uses the
            // rectangular text.
            parts.Add(t.Shape == "round"
                ? CadTexts.Format("Planter.Card.TrayRound", PnMm(t.Ri * 2), PnMm(t.Ht))
                : CadTexts.Format("Planter.Card.TrayRect", PnMm(t.L), PnMm(t.W), PnMm(t.CornerRadius), PnMm(t.Ht)));
        }
        // With neither pot nor tray the summary is an empty string.
        return string.Join(CadTexts["Template.Host.ListSeparator"], parts);
    }

    /// <summary>Opens this suite's editor first when it is not the one being edited.</summary>
    private async Task ConfirmPlanterIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        // Opens the editor for this suite only when another suite, or none, is being edited.
        if (_plnEdit?.InstanceId != instance.InstanceId) { await EditPlanterAsync(instance); }
        // If the editor did not end up on this suite, confirming would act on the wrong session,
        // so it stops.
        if (_plnEdit?.InstanceId != instance.InstanceId) { return; }
        await ConfirmPlanterIdentityAsync();
    }

    /// <summary>True when the planter may be output (if needed after reverting); false when the caller must stop.</summary>
    private async Task<bool> EnsurePlanterReadyAsync(Guid instanceId, string action)
    {
        // No open session, a session for another instance, or one that can already output never
        // needs asking.
        if (_plnEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput) { return true; }
        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["Planter.Card.NotReadyTitle"], CadTexts.Format("Planter.Card.NotReadyBody", action),
            "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
            [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")],
            null, null, true);
        if (answer != "revert") { return false; } // continue, or Escape
        // With no committed result there is nothing to revert to, so the session is closed and the
        // action still stops.
        if (edit.Committed is null) { ClosePlanter(); return false; }
        RevertPlanterToCommitted();
        // After reverting, output proceeds only if the session can now output, or if no session is
        // left.
        return _plnEdit?.CanOutput ?? true;
    }
}
