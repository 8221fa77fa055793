/*
 * Works out and shows the identity state of flower-frog template instances: whether a committed
 * instance's geometry rule is current, pending, unknown or invalid. That state is turned into
 * localized text, a message that blocks freezing, and a settings block with a confirm action.
 * Confirming migrates the committed result directly when the form's values match its input;
 * otherwise it may rebuild first and then migrates with the draft recorded in _ffgAwait. A
 * separate path checks frozen body items and feeds failures into an item card, a single-selection
 * banner and per-selection output blocks. Instances of other templates always read as normal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Geometry.Templates.DeskPlate;
using CadVector3 = TorviNia.Core.Models.CadVector3;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Candidate, document, build ticket and draft values of a rebuild that awaits confirmation.
    /// While set, the identity block adds a draft notice and offers the confirm action even when
    /// the state itself is not migratable.
    /// </summary>
    private (CadPartSetTemplateInstance Candidate, CadDocument Document, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Draft)? _ffgAwait;
    /// <summary>
    /// Instance and token of the migration currently running; both must match for
    /// FlowerFrogMigrationInFlight to report true.
    /// </summary>
    private (Guid Instance, string Token)? _ffgMigrationInFlight;

    /// <summary>
    /// Yields a box outline as six polylines: the top ring carrying the label, the bottom ring
    /// without one, then four vertical edges. Rings are marked true and edges false, and all six
    /// share the tone.
    /// </summary>
    private static IEnumerable<(CadVector3[] Ring, bool Marked, string? Label, string Tone)> FlowerFrogBox(
        double x0, double x1, double y0, double y1, double z0, double z1, string label, string tone)
    {
        // Four corners in order (x0,y0), (x1,y0), (x1,y1), (x0,y1); the first point is not
        // repeated at the end.
        CadVector3[] Ring(double z) =>
        [
            new CadVector3(x0, y0, z),
            new CadVector3(x1, y0, z),
            new CadVector3(x1, y1, z),
            new CadVector3(x0, y1, z),
        ];
        var low = Ring(z0);
        var high = Ring(z1);
        yield return (high, true, label, tone);
        yield return (low, true, null, tone);
        // Both rings come from the same corner order, so low[i] and high[i] are the same corner
        // and each pair forms one vertical edge.
        for (int i = 0; i < 4; i++)
        {
            yield return ([low[i], high[i]], false, null, tone);
        }
    }

    private bool FlowerFrogMigrationInFlight(Guid instance, string token)
    {
        var at = _ffgMigrationInFlight;
        return at.HasValue && at.Value.Instance == instance && at.Value.Token == token;
    }

    internal FlowerFrogIdentityState FlowerFrogIdentityOf(CadPartSetTemplateInstance instance)
    {
        // Other templates get a fixed normal state that keeps their generator version, with an
        // empty reason, no structural flag, empty maps and a null last value.
        if (instance.TemplateId != "garden.flower-frog")
        {
            return new FlowerFrogIdentityState("normal", instance.GeneratorVersion, "",
                false, new Dictionary<string, string>(), new Dictionary<string, string>(), null);
        }
        return FlowerFrogGenerator.Identity(instance);
    }

    /// <summary>
    /// An invalid state under the current rule is not a migration case, because migrating would
    /// apply the same rule again.
    /// </summary>
    internal static bool FlowerFrogNeedsMigration(FlowerFrogIdentityState state) =>
        state.State is "pending" or "unknown" ||
        (state.State is "invalid" && state.Rule != FlowerFrogGeometryRules.Current);

    /// <summary>
    /// Any state other than the three named ones maps to "normal", so an unexpected state string
    /// still resolves to an existing text key.
    /// </summary>
    internal static string FlowerFrogIdentityStateName(FlowerFrogIdentityState state) =>
        UiTexts["FlowerFrog.Identity.State." + state.State switch
        {
            "pending" => "pending",
            "unknown" => "unknown",
            "invalid" => "invalid",
            _ => "normal",
        }];

    /// <summary>
    /// Rule 0 or below reads as missing, while a positive rule is shown as known or unknown. For
    /// example, rule 3 gives the Rule text with 3 only if IsKnown(3) holds.
    /// </summary>
    private static string FlowerFrogRuleName(int rule) => rule switch
    {
        <= 0 => UiTexts["FlowerFrog.Identity.RuleMissing"],
        _ when FlowerFrogGeometryRules.IsKnown(rule) => UiTexts.Format("FlowerFrog.Identity.Rule", rule),
        _ => UiTexts.Format("FlowerFrog.Identity.RuleUnknown", rule),
    };

    internal static string FlowerFrogIdentityReason(FlowerFrogIdentityState state)
    {
        // Pending fills in the stored and the current rule, unknownRule only the stored rule, an
        // empty code stays empty, and any other code is looked up directly under the
        // "FlowerFrog.Arg." prefix.
        var reason = state.Reason switch
        {
            "id.why.pending" => UiTexts.Format("FlowerFrog.Arg.id.why.pending",
                state.Rule, FlowerFrogGeometryRules.Current),
            "id.why.unknownRule" => UiTexts.Format("FlowerFrog.Arg.id.why.unknownRule", state.Rule),
            "" => "",
            _ => UiTexts["FlowerFrog.Arg." + state.Reason],
        };
        // The invalid clause is appended only to an unknown state that is also structurally
        // invalid.
        if (state.State != "unknown" || !state.StructureInvalid)
        {
            return reason;
        }
        return reason + UiTexts["FlowerFrog.Arg.ClauseSeparator"]
            + UiTexts["FlowerFrog.Arg.id.why.invalid"];
    }

    internal static string FlowerFrogIdentityText(FlowerFrogIdentityState state)
    {
        if (state.Ready)
        {
            return UiTexts.Format("FlowerFrog.Identity.NormalValue",
                FlowerFrogRuleName(state.Rule));
        }
        // Invalid states use the Invalid template and every other non-ready state uses the Blocked
        // one; both receive the state name, reason, stored rule and current rule in that order.
        var text = UiTexts.Format(
            state.State == "invalid" ? "FlowerFrog.Identity.InvalidValue"
                : "FlowerFrog.Identity.BlockedValue",
            FlowerFrogIdentityStateName(state),
            FlowerFrogIdentityReason(state),
            FlowerFrogRuleName(state.Rule),
            FlowerFrogRuleName(FlowerFrogGeometryRules.Current));
        return state.State == "pending"
            ? text + UiTexts["FlowerFrog.Arg.ClauseSeparator"]
                + UiTexts["FlowerFrog.Arg.id.preview"]
            : text;
    }

    private string? FlowerFrogFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "garden.flower-frog")
        {
            return null;
        }
        var state = FlowerFrogIdentityOf(instance);
        return state.Ready ? null :
            UiTexts.Format("FlowerFrog.Identity.FreezeBlocked", instance.SuiteName,
            FlowerFrogIdentityText(state));
    }

    public async Task ConfirmFlowerFrogIdentityAsync()
    {
        var edit = _ffgEdit;
        // Acts only on an applied edit that has a committed instance while the panel is open.
        if (edit is not { IsApplied: true, Committed: { } inst } || _ffgPanel is null)
        {
            return;
        }
        var state = FlowerFrogIdentityOf(inst);
        if (!FlowerFrogNeedsMigration(state))
        {
            return;
        }
        // Draft errors stop confirmation and move focus to the first erroneous field instead.
        if (edit.DraftErrors.Count > 0)
        {
            FlowerFrogLocate(edit.DraftErrors.Keys.First());
            return;
        }
        var values = FlowerFrogValues();
        // The form's values equal the committed input, so the committed result is migrated as it
        // stands.
        if (FlowerFrogSameInput(values, inst))
        {
            await ConfirmFlowerFrogMigrationAsync("confirm", null);
            return;
        }
        // A rebuild happens only when the current result cannot be reused; the edit may change
        // while it is awaited.
        if (!edit.CanUseCurrentResult)
        {
            await RebuildFlowerFrogAsync();
        }
        // After the await, the edit may have been replaced or the pending draft may belong to
        // another candidate; in either case nothing is confirmed.
        if (edit != _ffgEdit || _ffgAwait is not { } awaited || edit.Candidate != awaited.Candidate)
        {
            return;
        }
        await ConfirmFlowerFrogMigrationAsync("edit", awaited.Draft);
    }

    /// <summary>
    /// The saved size of a role's output. A mesh that fails validation, or whose stored
    /// measurements disagree with its bounds, reads as absence.
    /// </summary>
    private static IReadOnlyList<double>? FlowerFrogSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        // Example: bounds X 0..40 give size 40, and a stored "body.x" of 40.005 is within 0.01, so
        // it passes. A missing key becomes NaN, which fails IsFinite and returns null.
        var output = instance.Output(role);
        if (output is null)
        {
            return null;
        }
        try
        {
            output.Mesh.Validate();
        }
        catch (InvalidDataException)
        {
            return null;
        }
        var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        double[] size = [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
        double[] stored = [
            instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".z", double.NaN)];
        return stored.All(double.IsFinite) && stored.Zip(size).All(p => Math.Abs(p.First - p.Second) <= 0.01)
            ? size : null;
    }

    /// <summary>
    /// Shows the first eight characters, or a dash when the fingerprint is null or shorter than
    /// eight.
    /// </summary>
    private static string FlowerFrogShortFingerprint(string? fingerprint) => fingerprint?.Length >= 8 ? fingerprint[..8] : "—";

    private static bool FlowerFrogSameValues(
        IReadOnlyDictionary<string, TemplateParameterValue> a,
        IReadOnlyDictionary<string, TemplateParameterValue> b)
    {
        // Equal counts plus every key of a found in b with an equal value means both key sets
        // match. Values compare through their own Equals.
        return a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var value) && Equals(p.Value, value));
    }

    private void RefreshFlowerFrogIdentityBlock(TemplateSettingsViewModel vm)
    {
        // No state when there is no applied edit with a committed instance.
        var state = _ffgEdit is { IsApplied: true, Committed: { } instance }
            ? FlowerFrogIdentityOf(instance)
            : null;
        // A missing or ready state removes the identity block from the view model.
        if (state is not { Ready: false })
        {
            vm.SetBlock("identity", null);
            return;
        }
        // The existing identity block is cleared and refilled, so notices and actions from an
        // earlier refresh do not linger.
        var block = FfgBlock("identity");
        FfgClear(block);
        block.Notices =
        [
            new DeskPlateNotice(state.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                FlowerFrogIdentityText(state), "Design.FlowerFrog.Identity.Banner"),
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["FlowerFrog.Identity.BannerRule"], "Design.FlowerFrog.Identity.Rule"),
        ];
        if (_ffgAwait is not null)
        {
            block.Notices = [
                .. block.Notices,
                new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts["FlowerFrog.Identity.DraftAwaiting"], "Design.FlowerFrog.Identity.Draft"),
            ];
        }
        // An empty action list hides the confirm button when there is neither a migratable state
        // nor an awaited draft.
        block.Actions = state.Migratable || _ffgAwait is not null
            ? [
                new DeskPlateAction(CadTexts["FlowerFrog.Identity.ConfirmAction"],
                    new AsyncRelayCommand(ConfirmFlowerFrogIdentityAsync), "Design.FlowerFrog.Identity.Confirm"),
            ]
            : [];
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// True when a frozen flower-frog body carries a known rule and a well-formed
    /// fingerprint, yet one of its meshes fails the generator's gate.
    /// </summary>
    internal static bool FlowerFrogHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        // Null when the document has no item list or no item with this id.
        var frozen = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        // Gives false unless the item is a flower-frog body with a known rule and a fingerprint of
        // exactly SplitCollarFrozenScopeLimit characters, all digits or lowercase a–f. Uppercase
        // hex fails.
        if (frozen is not { TemplateId: "garden.flower-frog", Role: "body" } ||
            FlowerFrogGeometryRules.IsKnown(frozen.GeneratorVersion) == false ||
            frozen.GeometryFingerprint is not { Length: SplitCollarFrozenScopeLimit } scope ||
            !scope.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return false;
        // The gate result is cached per mesh object, so repeated checks do not rerun
        // MeshPassesGate. One failing mesh is enough, and an item with no meshes gives false.
        return document.Objects.Where(o => o.ItemId == itemId && o.MeshData is not null).Select(o => o.MeshData!)
            .ToArray().Any(mesh => !FlowerFrogFrozenMeshGate.GetValue(
                mesh, static m => new StrongBox<bool>(FlowerFrogGenerator.MeshPassesGate(m))).Value);
    }

    private string FlowerFrogHistoricText() =>
        CadTexts.Format("FlowerFrog.Frozen.Banner", UiTexts["FlowerFrog.Arg.id.histBad"]);

    private DeskPlateItemCardViewModel? FlowerFrogFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        if (!FlowerFrogHistoricGeometryInvalid(document, item.Id))
        {
            return null;
        }
        // Cannot be null here, since the check above returns true only for an item with a frozen
        // template and a fingerprint.
        var frozen = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("FlowerFrog.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("FlowerFrog.Frozen.SourceValue",
                        FlowerFrogRuleName(frozen.GeneratorVersion),
                        frozen.GeometryFingerprint![..8]),
                    "Design.FlowerFrog.Frozen.Source"),
                new DeskPlateLine(CadTexts["FlowerFrog.Frozen.State"],
                    CadTexts["FlowerFrog.Tree.Tag.HistoricInvalid"],
                    "Design.FlowerFrog.Frozen.State"),
                new DeskPlateLine(CadTexts["FlowerFrog.Frozen.Reason"],
                    UiTexts["FlowerFrog.Arg.id.histBad"],
                    "Design.FlowerFrog.Frozen.Reason"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8], "Design.FlowerFrog.Frozen.ItemId"),
            ],
            Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Danger, FlowerFrogHistoricText(),
                    "Design.FlowerFrog.Frozen.Notice"),
            ],
        };
    }

    private string? FlowerFrogFrozenBanner() =>
        _selectedDesignItemIds is [{ } id] && FlowerFrogHistoricGeometryInvalid(_session.Document, id)
            ? FlowerFrogHistoricText()
            : null;

    /// <summary>
    /// The same sentence for each selected frozen item whose historic geometry is invalid.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> FlowerFrogFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        // A document with no item list yields no blocks; each matching block passes the same cause
        // text in both message positions.
        var document = _session.Document;
        var cause = FlowerFrogHistoricText();
        return
        [
            .. (document.Items ?? [])
                .Where(i => selected.Contains(i.Id) && FlowerFrogHistoricGeometryInvalid(document, i.Id))
                .Select(i => TemplateOutputBlockFor(
                    i.Id, i.Name, "FlowerFrog", default, cause, cause, false)),
        ];
    }

}
