/*
 * Builds the confirmation for migrating a committed stencil instance and reports stencil members
 * whose stored geometry fails the current gate. ConfirmStencilMigrationAsync compares the
 * committed instance with a draft and with any awaited build result, and fills a dialog with
 * signatures, sizes and a version plan. After the answer it recomputes the migration token and
 * rebuilds only if nothing has moved. `_stcMigrationInFlight` blocks a second start of the same
 * instance and token while a rebuild runs. The frozen-member helpers cache each mesh's gate
 * verdict in a static weak table and feed the item card, the banner and the output blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// A stale-safe migration attempt (v2.6 §17.3): the same instance id and the same operation
    /// token must not start a second confirmation or a second generation.
    /// </summary>
    private (System.Guid, string)? _stcMigrationInFlight;

    /// <summary>
    /// Keyed by mesh instance, so each CadMeshData object is judged once and its entry goes when
    /// the mesh is collected. A replaced mesh object is judged again. StrongBox carries the bool
    /// because the table needs a reference-type value.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadMeshData, System.Runtime.CompilerServices.StrongBox<bool>> StencilFrozenMeshGate =
        new();

    /// <summary>
    /// Maps each saved output role to its geometry fingerprint with ordinal keys. A null instance
    /// yields an empty map, and duplicate roles make ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, string> StencilSavedSignatures(CadPartSetTemplateInstance? instance) =>
        instance?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal)
        ?? new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// A missing revision counts as 1, the same default the change plan below applies to existing
    /// members.
    /// </summary>
    private static IReadOnlyDictionary<string, int> StencilSavedRevisions(CadPartSetTemplateInstance? instance) =>
        instance?.Outputs.ToDictionary(o => o.Role, o => o.Revision ?? 1, StringComparer.Ordinal)
        ?? new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Returns true only if the user confirmed, the rebuild finished, the same edit session is
    /// still active and its committed instance now reads Ready. Every early exit returns false.
    /// </summary>
    private async Task<bool> ConfirmStencilMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft)
    {
        // Captured so that after each await the code can tell, by reference, whether another edit
        // session replaced this one.
        var edit = _stcEdit;
        if (edit?.Committed is not { } committed || _stcPanel is null) return false;

        var identity = StencilIdentityOf(committed);
        // With no draft, a non-migratable identity has nothing to rebuild from, so no confirmation
        // is offered.
        if (!StencilNeedsMigration(identity) || (!identity.Migratable && draft is null)) return false;
        var savedSignatures = StencilSavedSignatures(committed);
        var savedInstanceRevision = committed.ResultVersion;
        // The token snapshots the draft, the saved signatures, the generator version and the
        // instance and member revisions as they were when the dialog was built. It is recomputed
        // after the answer to detect any change.
        var token = StencilParameterResolver.MigrationToken(
            draft, savedSignatures, committed.GeneratorVersion, savedInstanceRevision, StencilSavedRevisions(committed));
        // Second start of the same operation by the same instance (double click, re-render):
        // one already-visible confirmation/generation, not two (v2.6 §17.3).
        if (StencilMigrationInFlight(committed.InstanceId, token)) return false;

        // A build result awaiting for exactly this draft supplies the new signatures and sizes.
        var newResult = draft is not null && _stcAwait is { } awaiting
                        && StencilParameterResolver.Canonical(awaiting.Sent, null)
                        == StencilParameterResolver.Canonical(draft, null)
            ? awaiting.Candidate : null;
        // Members come from the draft when there is one, so a draft that adds a member lists it
        // without a saved output.
        var members = StencilTemplateDefinition.MembersOf(draft ?? committed.Parameters);
        var inputChanged = draft is not null && !StencilSameInput(draft, committed);
        var memberChanges = members.ToDictionary(
            role => role, role =>
            {
                // With a draft, the after-fingerprint is known only from a build result whose sent
                // values match the draft. Otherwise it comes from the identity's current
                // fingerprints. Null means it is unknown until the build.
                var afterFingerprint = draft is not null
                    ? newResult?.Output(role)?.GeometryFingerprint
                    : identity.Current?.GetValueOrDefault(role);
                var before = committed.Output(role);
                // The tuple holds the previous revision (null for a new member), a changed flag
                // and a third flag that is always true. A missing fingerprint on either side
                // counts as changed, so unknown geometry is never treated as unchanged.
                return (before is null ? default(int?) : before.Revision ?? 1,
                    afterFingerprint is null || before is null || afterFingerprint != before.GeometryFingerprint,
                    // Continuation re-points geometry it has no artifact for (v2.6 §17.3).
                    true);
            }, StringComparer.Ordinal);
        // The plan supplies the instance From/To and, per member, From/To plus IdentityOnly, which
        // pick the wording of the Versions line below.
        var versions = StencilParameterResolver.VersionPlan(
            savedInstanceRevision, inputChanged, true, memberChanges);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["Design.Stencil.Identity.Confirm.Rule"], StencilIdentityText(identity), "Design.Stencil.Identity.Confirm.Rule"),
        };
        foreach (var role in members)
        {
            var before = committed.Output(role);
            var afterFingerprint = draft is not null
                ? newResult?.Output(role)?.GeometryFingerprint
                : identity.Current?.GetValueOrDefault(role);
            var name = StencilRoleName(role);
            // New member when nothing was saved, "same" when the fingerprints match, otherwise the
            // first eight characters of both. For example, a saved "a1b2c3d4e5" with no build yet
            // shows "a1b2c3d4" and the after-build placeholder.
            var signature = before is null ? CadTexts["Design.Stencil.Identity.Confirm.NewMember"]
                : afterFingerprint is not null && afterFingerprint == before.GeometryFingerprint
                    ? CadTexts["Design.Stencil.Identity.Confirm.SignatureSame"]
                    : CadTexts.Format("Design.Stencil.Identity.Confirm.SignatureChanged",
                        StencilShortFingerprint(before.GeometryFingerprint),
                        afterFingerprint is null ? CadTexts["Design.Stencil.Identity.Confirm.AfterBuild"]
                        : StencilShortFingerprint(afterFingerprint));
            lines.Add(new(CadTexts.Format("Design.Stencil.Identity.Confirm.SignatureOf", name),
                signature, "Design.Stencil.Identity.Confirm.Signature." + role));
            // Before / new overall size of this member (v2.6 §17 task 2 "before/new size").
            var oldSize = StencilSavedSize(committed, role);
            // The new size exists only when a matching build result was found, so a continuation
            // without a draft always shows the after-build text.
            var newSize = newResult is not null ? StencilSavedSize(newResult, role) : null;
            var oldText = oldSize is null ? CadTexts["Design.Stencil.Identity.Confirm.OldUnknown"]
                : CadTexts.Format("Design.Stencil.Identity.Confirm.OldFromMesh", StcT3(oldSize));
            var newText = newSize is not null ? StcT3(newSize) : CadTexts["Design.Stencil.Identity.Confirm.AfterBuild"];
            lines.Add(new(CadTexts.Format("Design.Stencil.Identity.Confirm.ShapeOf", name),
                CadTexts.Format("Design.Stencil.Identity.Confirm.ShapeValue", oldText, newText),
                "Design.Stencil.Identity.Confirm.Shape." + role));
        }
        lines.Add(new(CadTexts["Design.Stencil.Identity.Confirm.Versions"],
            CadTexts.Format("Design.Stencil.Identity.Confirm.VersionsValue", versions.InstanceFrom, versions.InstanceTo,
                string.Join(CadTexts["Design.Stencil.Arg.ReadingSeparator"], versions.Members.Select(p => CadTexts.Format(
                    p.Value.IdentityOnly ? "Design.Stencil.Identity.Confirm.MemberIdentity" : "Design.Stencil.Identity.Confirm.MemberVersion",
                    StencilRoleName(p.Key), p.Value.From, p.Value.To)))),
            "Design.Stencil.Identity.Confirm.Versions"));
        lines.Add(new(CadTexts["Design.Stencil.Identity.Confirm.Records"],
            CadTexts["Design.Stencil.Identity.Confirm.RecordsValue"], "Design.Stencil.Identity.Confirm.Records"));
        // The only action id is "confirm"; dismissing or any other answer ends the method at the
        // next check.
        var answer = await AskStencilAsync(
            CadTexts["Design.Stencil.Identity.Confirm.Title"],
            CadTexts.Format("Design.Stencil.Identity.Confirm.Body", (object)_stcName),
            "confirm", CadTexts["Design.Stencil.Identity.Confirm.Action"],
            Array.Empty<(string, string, string)>(), lines);
        // If the edit session was swapped while the dialog was open, the answer belongs to an edit
        // that is no longer shown.
        if (answer != "confirm" || !ReferenceEquals(edit, _stcEdit)) return false;
        // Optimistic concurrency belongs to identity (v2.6 §17.3): against a record that moved
        // since the confirmation was shown, the action refuses and shows the current state.
        if (StencilParameterResolver.MigrationToken(
                draft is null ? null : StencilValues(), StencilSavedSignatures(edit.Committed),
                edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0,
                StencilSavedRevisions(edit.Committed))
            != token
            || (draft is not null && StencilParameterResolver.Canonical(StencilValues(), null)
                != StencilParameterResolver.Canonical(draft, null)))
        {
            // The token is rebuilt from the live panel values rather than the draft, and the
            // canonical draft comparison also catches panel edits made while the dialog was open.
            // Either mismatch refuses with a status line.
            _stcPanel?.SetLocalizedStatus(() => CadTexts["Design.Stencil.Identity.Confirm.Stale"]);
            return false;
        }

        // Another window (or a second click) may have started the same migration while the
        // confirmation was open; one start per (id, token), not two.
        if (StencilMigrationInFlight(committed.InstanceId, token)) return false;
        // Set before awaiting, so re-entrant calls during the rebuild hit the in-flight checks and
        // return.
        _stcMigrationInFlight = (committed.InstanceId, token);
        try
        {
            await RebuildStencilAsync(draft ?? committed.Parameters, how);
        }
        finally
        {
            // Cleared only while the marker is still this pair, so it never erases a marker that a
            // different migration set in the meantime.
            if (StencilMigrationInFlight(committed.InstanceId, token)) _stcMigrationInFlight = null;
        }
        return ReferenceEquals(edit, _stcEdit) && edit.Committed is { } after
            && StencilIdentityOf(after).Ready;
    }

    /// <summary>
    /// Shows the first eight characters; a null or shorter value becomes a dash.
    /// </summary>
    private static string StencilShortFingerprint(string? fingerprint) =>
        fingerprint is null || fingerprint.Length < 8 ? "—" : fingerprint[..8];

    /// <summary>
    /// The persistent identity state is shown as its own DeskPlate block, separate from the
    /// generic parameter error path.
    /// </summary>
    private void RefreshStencilIdentityBlock(TemplateSettingsViewModel vm)
    {
        var edit = _stcEdit;
        // With no applied edit or no committed instance the block is removed rather than left
        // stale.
        if (edit is not { IsApplied: true } || edit.Committed is not { } committed) { vm.SetBlock("identity", null); return; }
        var identity = StencilIdentityOf(committed);
        // A Ready identity needs no block, so it is removed.
        if (identity.Ready) { vm.SetBlock("identity", null); return; }

        // The block is reused by name and fully cleared, progress included, before being refilled.
        var block = StcBlock("identity");
        StcClear(block, keepProgress: false);
        // Invalid state is shown as danger, other unready states as a warning. A specific current
        // problem text takes precedence over the generic identity text.
        var notices = new List<DeskPlateNotice>
        {
            new(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                StencilCurrentProblemText(committed) ?? StencilIdentityText(identity),
                "Design.Stencil.Identity.Banner"),
            new(PpNoticeKind.Info, CadTexts[identity.State == "invalid"
                    ? "Design.Stencil.Identity.CurrentRule" : "Design.Stencil.Identity.BannerRule"],
                "Design.Stencil.Identity.Rule"),
        };
        if (identity.SignatureMismatch)
            notices.Add(new(PpNoticeKind.Warning, CadTexts["Design.Stencil.Identity.SigMismatchNote"],
                "Design.Stencil.Identity.SigMismatch"));
        if (_stcAwait is not null)
            notices.Add(new(PpNoticeKind.Info, CadTexts["Design.Stencil.Identity.DraftAwaiting"],
                "Design.Stencil.Identity.Draft"));
        block.Notices = notices;
        // The confirm action appears when the identity is migratable or a build is awaited;
        // otherwise the block offers no actions.
        block.Actions = !identity.Migratable && _stcAwait is null
            ? Array.Empty<DeskPlateAction>()
            : new[] { new DeskPlateAction(CadTexts["Design.Stencil.Identity.ConfirmAction"],
                new AsyncRelayCommand(ConfirmStencilIdentityAsync), "Design.Stencil.Identity.Confirm") };
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// Whether the item is a frozen stencil member whose stored geometry fails the current gate.
    /// </summary>
    internal static bool StencilHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        var info = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        // All four checks must pass: stencil template id, a known role, a known generator version
        // and a well-formed fingerprint. Anything else is not judged and counts as valid.
        if (info is not { TemplateId: "craft.stencil" }
            || !StencilTemplateDefinition.AllRoles.Contains(info.Role)
            || !StencilGeometryRules.IsKnown(info.GeneratorVersion)
            || !StencilParameterResolver.IsFingerprint(info.GeometryFingerprint))
            return false;

        // Judged under the current gate so historic mapping never approves new geometry;
        // the result is computed once per mesh.
        var meshes = document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!).ToArray();
        // True if any of the item's meshes fails the gate; an item with no meshes is never
        // reported invalid.
        return meshes.Any(mesh => !StencilFrozenMeshGate.GetValue(mesh,
            m => new System.Runtime.CompilerServices.StrongBox<bool>(
                TorviNia.Geometry.Templates.Stencil.StencilGenerator.MeshPassesGate(m, default))).Value);
    }

    /// <summary>
    /// The one gray state: every frozen-template control and action turns off, and the report
    /// names this cause instead of the neighbouring instance's.
    /// </summary>
    private string StencilHistoricText() => CadTexts["Design.Stencil.Frozen.Banner"];

    private DeskPlateItemCardViewModel? StencilFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        // Returns no card unless the item is an invalid historic member, and that check also
        // guarantees FrozenTemplate is non-null for the line below.
        if (!StencilHistoricGeometryInvalid(document, item.Id)) return null;
        var info = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Design.Stencil.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("Design.Stencil.Frozen.SourceValue",
                        StencilRuleName(info.GeneratorVersion), info.GeometryFingerprint[..8]),
                    "Design.Stencil.Frozen.Source"),
                new DeskPlateLine(CadTexts["Design.Stencil.Frozen.State"],
                    CadTexts["Design.Stencil.Tree.Tag.HistoricInvalid"], "Design.Stencil.Frozen.StateValue"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8], "Design.Stencil.Frozen.ItemId"),
            ],
            Notices = [new DeskPlateNotice(PpNoticeKind.Danger, StencilHistoricText(), "Design.Stencil.Frozen.Notice")],
        };
    }

    /// <summary>
    /// Shown only when exactly one design item is selected.
    /// </summary>
    private string? StencilFrozenBanner() =>
        _selectedDesignItemIds is { Length: 1 } ids && StencilHistoricGeometryInvalid(_session.Document, ids[0])
            ? StencilHistoricText() : null;

    /// <summary>
    /// Returns one output block for each selected item that is an invalid historic member, passing
    /// the same cause text as both message arguments.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> StencilFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = StencilHistoricText();
        return
        [
            .. (document.Items ?? Array.Empty<CadDesignItem>())
                .Where(i => selected.Contains(i.Id) && StencilHistoricGeometryInvalid(document, i.Id))
                .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "Stencil", null, cause, cause, false)),
        ];
    }
}
