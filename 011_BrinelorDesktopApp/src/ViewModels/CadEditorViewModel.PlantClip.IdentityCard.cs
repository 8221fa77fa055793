/*
 * Turns a plant-clip template instance's identity state into localized text, and uses that state
 * to block freezing, fill the settings "identity" block and build design-item cards. A confirm
 * request goes through ConfirmPlantClipIdentityAsync, which jumps to the first draft error,
 * confirms unchanged input directly, or rebuilds first and then confirms the edited parameters.
 * Frozen (historic) items are checked separately: an item fails when its frozen metadata is
 * well-formed but any of its meshes fails the generator's gate. Failing items get a danger card,
 * banner and output block instead of the normal card. Shared state is the edit session (_pclEdit),
 * the settings panel (_pclPanel), the awaited rebuild (_pclAwait), the session document and the
 * current selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// A rule of zero or below reads as "missing". Positive rules pick the known or unknown wording
    /// depending on whether the geometry rules recognise them.
    /// </summary>
    private static string PlantClipRuleName(int rule)
    {
        if (rule <= 0)
            return UiTexts["PlantClip.Identity.RuleMissing"];
        return PlantClipGeometryRules.IsKnown(rule)
            ? UiTexts.Format("PlantClip.Identity.Rule", rule)
            : UiTexts.Format("PlantClip.Identity.RuleUnknown", rule);
    }

    internal static string PlantClipIdentityReason(PlantClipIdentityState state)
    {
        // The two codes that need arguments are formatted with the saved rule, and "pending" also
        // gets the current rule. An empty code stays empty, and any other code is looked up by
        // prefixing "PlantClip.Arg.".
        var reason = state.Reason switch
        {
            "id.why.pending" => UiTexts.Format("PlantClip.Arg.id.why.pending", state.Rule, PlantClipGeometryRules.Current),
            "id.why.unknownRule" => UiTexts.Format("PlantClip.Arg.id.why.unknownRule", state.Rule),
            "" => "",
            _ => UiTexts["PlantClip.Arg." + state.Reason]
        };
        // The invalid-structure clause is added only in the "unknown" state, giving for example
        // "<reason><separator><invalid clause>"; other states ignore StructureInvalid.
        return state.State == "unknown" && state.StructureInvalid
            ? reason + UiTexts["PlantClip.Arg.ClauseSeparator"] + UiTexts["PlantClip.Arg.id.why.invalid"]
            : reason;
    }

    internal static string PlantClipIdentityText(PlantClipIdentityState state)
    {
        // A ready identity shows only its rule name. Every other state gets the long form: state
        // name, reason, saved rule and current rule.
        if (state.Ready)
            return UiTexts.Format("PlantClip.Identity.NormalValue", PlantClipRuleName(state.Rule));
        var text = UiTexts.Format(
            state.State == "invalid" ? "PlantClip.Identity.InvalidValue" : "PlantClip.Identity.BlockedValue",
            PlantClipIdentityStateName(state),
            PlantClipIdentityReason(state),
            PlantClipRuleName(state.Rule),
            PlantClipRuleName(PlantClipGeometryRules.Current));
        // In the pending state a preview clause follows the main text.
        return state.State == "pending"
            ? text + UiTexts["PlantClip.Arg.ClauseSeparator"] + UiTexts["PlantClip.Arg.id.preview"]
            : text;
    }

    private string? PlantClipFreezeBlock(CadPartSetTemplateInstance instance)
    {
        // Only plant-clip instances are checked. Null means the freeze may go ahead, and a string
        // is the message that blocks it.
        if (instance.TemplateId != "garden.plant-clip")
            return null;
        var identity = PlantClipIdentityOf(instance);
        return identity.Ready
            ? null
            : UiTexts.Format("PlantClip.Identity.FreezeBlocked", instance.SuiteName, PlantClipIdentityText(identity));
    }

    public async Task ConfirmPlantClipIdentityAsync()
    {
        var edit = _pclEdit;
        // Needs an applied edit with a committed instance and an open panel; otherwise it does
        // nothing.
        if (edit is not { IsApplied: true, Committed: { } instance } || _pclPanel is null)
            return;
        // Returns quietly when the identity state needs no migration.
        if (!PlantClipNeedsMigration(PlantClipIdentityOf(instance)))
            return;
        // Draft errors stop the confirm, and the UI jumps to the first field with an error
        // instead.
        if (edit.DraftErrors.Count > 0)
        {
            PlantClipLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // If the panel's values match the committed instance, the existing geometry is confirmed
        // as it stands, with no parameters.
        if (PlantClipSameInput(PlantClipValues(), instance))
        {
            await ConfirmPlantClipMigrationAsync("confirm", null);
            return;
        }
        // A stale result is rebuilt first, so the awaited candidate below reflects the current
        // panel values.
        if (!edit.CanUseCurrentResult)
            await RebuildPlantClipAsync(null, null);
        // The rebuild is awaited, so the edit session or the pending result may have changed
        // meanwhile. The edit is confirmed only if the same session is still active and the
        // pending result's Last is still its candidate.
        if (!ReferenceEquals(edit, _pclEdit)
            || _pclAwait is not { } pending
            || !ReferenceEquals(edit.Candidate, pending.Last))
            return;
        await ConfirmPlantClipMigrationAsync("edit", pending.Params);
    }

    /// <summary>
    /// Returns the output mesh's bounding-box size only when the mesh validates and all three saved
    /// measurements agree with it within 0.01. For example, a saved x of 20.005 against a measured
    /// 20.0 passes, but 20.02 fails.
    /// </summary>
    private static IReadOnlyList<double>? PlantClipSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        var output = instance.Output(role);
        if (output is null)
            return null;
        try
        {
            // A mesh that fails validation throws InvalidDataException, and that is treated as
            // having no saved size.
            output.Mesh.Validate(default);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        double[] size = [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
        // A missing measurement defaults to NaN, so the IsFinite check below rejects it.
        double[] saved =
        [
            instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".z", double.NaN)
        ];
        if (!saved.All(double.IsFinite) || !saved.Zip(size).All(p => Math.Abs(p.First - p.Second) <= 0.01))
            return null;
        return size;
    }

    /// <summary>
    /// Gives the first eight characters, or a dash when the fingerprint is null or shorter than
    /// eight.
    /// </summary>
    private static string PlantClipShortFingerprint(string? fingerprint)
        => fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

    /// <summary>
    /// Order-independent comparison: equal counts plus every key of a being present in b with an
    /// Equals value means both hold the same entries.
    /// </summary>
    private static bool PlantClipSameValues(
        IReadOnlyDictionary<string, TemplateParameterValue> a,
        IReadOnlyDictionary<string, TemplateParameterValue> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var o) && Equals(p.Value, o));

    private void RefreshPlantClipIdentityBlock(TemplateSettingsViewModel vm)
    {
        // With no applied edit, or with a ready identity, the block is removed rather than left
        // stale.
        if (_pclEdit is not { IsApplied: true, Committed: { } instance })
        {
            vm.SetBlock("identity", null);
            return;
        }
        var identity = PlantClipIdentityOf(instance);
        if (identity.Ready)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var blocks = PclBlock("identity");
        // The existing block object is cleared before it is refilled, so no old notices or actions
        // remain.
        PclClear(blocks);
        blocks.Notices =
        [
            new DeskPlateNotice(
                identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PlantClipIdentityText(identity),
                "Design.PlantClip.Identity.Banner"),
            new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PlantClip.Identity.BannerRule"],
                "Design.PlantClip.Identity.Rule")
        ];
        // Append followed by ToArray builds a new array that adds the awaiting-draft notice.
        if (_pclAwait != null)
            blocks.Notices = blocks.Notices.Append(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts["PlantClip.Identity.DraftAwaiting"],
                "Design.PlantClip.Identity.Draft")).ToArray();
        // The confirm button appears only when the state can be migrated or a rebuilt draft is
        // waiting; otherwise the action list is empty.
        blocks.Actions = identity.Migratable || _pclAwait != null
            ? [new DeskPlateAction(
                CadTexts["PlantClip.Identity.ConfirmAction"],
                new AsyncRelayCommand(ConfirmPlantClipIdentityAsync),
                "Design.PlantClip.Identity.Confirm", "soft", "")]
            : Array.Empty<DeskPlateAction>();
        vm.SetBlock("identity", blocks);
    }

    internal static bool PlantClipHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        var frozen = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        // Returns true only for a frozen plant-clip item in the closure or body role, with a known
        // generator version and a fingerprint of length SplitCollarFrozenScopeLimit made only of
        // 0–9 and a–f.
        if (frozen is not { TemplateId: "garden.plant-clip", Role: "closure" or "body" }
            || !PlantClipGeometryRules.IsKnown(frozen.GeneratorVersion)
            || frozen.GeometryFingerprint is not { Length: SplitCollarFrozenScopeLimit } fingerprint
            || !fingerprint.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return false;
        // Gate results are obtained through PlantClipFrozenMeshGate keyed by mesh, with the gate
        // check passed as the factory. A StrongBox wraps the boolean. One failing mesh is enough
        // to mark the item invalid.
        return document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData != null)
            .Select(o => o.MeshData!)
            .ToArray()
            .Any(mesh => !PlantClipFrozenMeshGate.GetValue(
                mesh,
                m => new StrongBox<bool>(PlantClipGenerator.MeshPassesGate(m, default))).Value);
    }

    private string PlantClipHistoricText()
        => CadTexts.Format("PlantClip.Frozen.Banner", UiTexts["PlantClip.Arg.id.histBad"]);

    private DeskPlateItemCardViewModel? PlantClipFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        // No card is built unless the historic check fails the item, so normal items fall through
        // to other card builders.
        if (!PlantClipHistoricGeometryInvalid(document, item.Id))
            return null;
        // Relies on the check above, which requires FrozenTemplate to be set and to carry a hex
        // fingerprint of the fixed length.
        var frozen = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PlantClip.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(
                    CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("PlantClip.Frozen.SourceValue",
                        PlantClipRuleName(frozen.GeneratorVersion),
                        frozen.GeometryFingerprint[..8]),
                    "Design.PlantClip.Frozen.Source"),
                new DeskPlateLine(
                    CadTexts["PlantClip.Frozen.State"],
                    CadTexts["PlantClip.Tree.Tag.HistoricInvalid"],
                    "Design.PlantClip.Frozen.State"),
                new DeskPlateLine(
                    CadTexts["PlantClip.Frozen.Reason"],
                    UiTexts["PlantClip.Arg.id.histBad"],
                    "Design.PlantClip.Frozen.Reason"),
                new DeskPlateLine(
                    CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8],
                    "Design.PlantClip.Frozen.ItemId")
            ],
            Notices = [new DeskPlateNotice(PpNoticeKind.Danger, PlantClipHistoricText(), "Design.PlantClip.Frozen.Notice")]
        };
    }

    private string? PlantClipFrozenBanner()
        => _selectedDesignItemIds is [var id] && PlantClipHistoricGeometryInvalid(_session.Document, id)
            ? PlantClipHistoricText()
            : null;

    private IReadOnlyList<TemplateOutputBlock> PlantClipFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = PlantClipHistoricText();
        // A null Items list counts as empty. Each selected failing item yields one block, with the
        // same cause text used for both message slots.
        return
        [
            .. (document.Items ?? Array.Empty<CadDesignItem>())
                .Where(i => selected.Contains(i.Id) && PlantClipHistoricGeometryInvalid(document, i.Id))
                .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "PlantClip", null, cause, cause, false))
        ];
    }

    private DeskPlateItemCardViewModel PlantClipItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        var reason = _session.GetPartSetBlockReason(instance.InstanceId);
        // A session block reason becomes text under the "B-LOCKED-MEMBER" code. It also disables
        // editing and serves as the tooltip.
        var blocked = reason != null ? PartSetBlockText(reason, "B-LOCKED-MEMBER") : null;
        // Expects exactly one output for this item; Single throws when there are none or several.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        var identity = PlantClipIdentityOf(instance);
        var style = PlantClipStyleOf(instance);

        var lines = new List<DeskPlateLine>
        {
            new DeskPlateLine(
                CadTexts["DeskPlate.Card.Source"],
                CadTexts.Format("PlantClip.Card.SourceValue", PlantClipDetail(instance)),
                "Design.PlantClip.Card.Source"),
            new DeskPlateLine(
                CadTexts["DeskPlate.Card.Role"],
                CadTexts.Format("PlantClip.Card.RoleValue",
                    item.Id.ToString("N")[..8],
                    PlantClipRoleName(output.Role, style),
                    output.Revision ?? 1),
                "Design.PlantClip.Card.Role")
        };

        // Only the last migration log entry is shown. A null RuleFrom becomes 0, which
        // PlantClipRuleName shows as "missing". Each member lists its role name with the fourth
        // and fifth fields of its tuple value.
        var log = PlantClipParameterResolver.MigrationLog(instance.Parameters).Item1;
        if (log is { Count: >= 1 })
        {
            var migration = log[^1];
            lines.Add(new DeskPlateLine(
                CadTexts["PlantClip.Card.Migration"],
                CadTexts.Format("PlantClip.Card.MigrationValue",
                    PlantClipRuleName(migration.RuleFrom ?? 0),
                    PlantClipRuleName(migration.RuleTo),
                    migration.InstanceFrom,
                    migration.InstanceTo,
                    string.Join(
                        CadTexts["Template.Host.ListSeparator"],
                        migration.Members.Select(m => CadTexts.Format(
                            "PlantClip.Card.MigrationMember",
                            PlantClipRoleName(m.Key, style),
                            m.Value.Item4,
                            m.Value.Item5)))),
                "Design.PlantClip.Card.Migration"));
        }

        // Without a saved model the instance is warmed and the shape line is left out for now.
        var model = PlantClipSavedModel(instance);
        if (model is null)
            WarmPlantClip(instance);
        else
            lines.Add(new DeskPlateLine(
                CadTexts["PlantClip.Card.Shape"],
                CadTexts.Format("PlantClip.Card.ShapeValue", PlantClipChoiceName("style", style), PlantClipShapeSummary(model)),
                "Design.PlantClip.Card.Shape"));
        lines.AddRange(PlantClipSummaryLines(instance));
        var lastOutput = PlantClipLastOutput(instance.InstanceId, item.Id);
        if (lastOutput != null)
            lines.Add(new DeskPlateLine(CadTexts["PlantClip.Card.LastOutput"], lastOutput, "Design.PlantClip.Card.LastOutput"));
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.PlantClip.Card.ItemId"));

        // Editing needs no session block and a closed settings panel. A disabled action gets a
        // null command, and its tooltip shows the block reason or the finish-session hint.
        var canEdit = blocked == null && !IsTemplateSettingsOpen;

        var notices = new List<DeskPlateNotice>();
        if (blocked != null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blocked, "Design.PlantClip.Card.Blocked"));
        // Same severity choice as the settings block: danger for "invalid", a warning otherwise.
        if (!identity.Ready)
            notices.Add(new DeskPlateNotice(
                identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PlantClipIdentityText(identity),
                "Design.PlantClip.Card.Identity"));

        var actions = new List<DeskPlateAction>
        {
            new DeskPlateAction(
                CadTexts["Template.Card.EditTemplate"],
                canEdit ? new AsyncRelayCommand(() => EditPlantClipAsync(instance, output.Role, CancellationToken.None)) : null,
                "Design.PlantClip.Card.EditTemplate", "soft",
                blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
            new DeskPlateAction(
                CadTexts["PlantClip.Card.Output"],
                CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { item.Id }, CancellationToken.None)) : null,
                "Output.Pick.All", "soft", "")
        };
        // When migration is needed, the confirm action goes first. It is enabled only if editing
        // is allowed and the formal document can be modified.
        if (PlantClipNeedsMigration(identity))
            actions.Insert(0, new DeskPlateAction(
                CadTexts["PlantClip.Identity.ConfirmAction"],
                canEdit && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmPlantClipIdentityFromCardAsync(instance)) : null,
                "Design.PlantClip.Card.ConfirmIdentity", "soft",
                blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));

        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PlantClip.Card.Title", instance.SuiteName),
            Lines = lines,
            Members =
            [
                .. instance.Outputs.Select(o => new DeskPlateChip(
                    PlantClipRoleName(o.Role, style),
                    "v" + (o.Revision ?? 1),
                    "Design.PlantClip.Card.Member." + o.Role,
                    o.ItemId == item.Id ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])),
                    o.ItemId == item.Id))
            ],
            Notices = notices,
            PrimaryActions = actions,
            SuiteActions =
            [
                new DeskPlateAction(
                    CadTexts["PlantClip.Card.Copy"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPlantClipActionAsync("copy", instance, item.Id)) : null,
                    "Design.PlantClip.Card.Copy", "ghost", ""),
                new DeskPlateAction(
                    CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPlantClipActionAsync("detach", instance, item.Id)) : null,
                    "Design.PlantClip.Card.Detach", "ghost", ""),
                new DeskPlateAction(
                    CadTexts["PlantClip.Card.Delete"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPlantClipActionAsync("delete", instance, item.Id)) : null,
                    "Design.PlantClip.Card.Delete", "danger", "")
            ]
        };
    }

    private string PlantClipShapeSummary(PlantClipModel model)
    {
        var parts = new List<string>();
        // A model without a Shape gives an empty summary. Otherwise the cavity dimensions always
        // come first.
        if (model.Shape is { } shape)
        {
            parts.Add(CadTexts.Format("PlantClip.Card.Cavities", PcMm(shape.Dc), PcMm(shape.Dp), PcMm(shape.P)));
            // Style S02 reports only whether the window is on. Other styles report slot count,
            // depth and width, but only when a cavity depth H is set.
            if (shape.Style == "S02")
                parts.Add(CadTexts[shape.Window ? "PlantClip.Card.WindowOn" : "PlantClip.Card.WindowOff"]);
            else if (shape.H is {} cavityDepth)
                parts.Add(CadTexts.Format(
                    "PlantClip.Card.Slots",
                    shape.Slots.Count,
                    PcMm(cavityDepth),
                    PcMm(shape.W)));
            // A stop count and area are added only when the model has a closure of kind "face".
            if (model.HasClosure && model.Closure is { Kind: "face" } closure)
                parts.Add(CadTexts.Format("PlantClip.Card.Stops", closure.Count, PcArea(closure.Area)));
        }
        return string.Join(CadTexts["Template.Host.ListSeparator"], parts);
    }
}
