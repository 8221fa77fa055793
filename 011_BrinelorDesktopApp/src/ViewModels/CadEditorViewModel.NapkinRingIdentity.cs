/*
 * Manages the step that confirms a committed napkin-ring instance whose identity is not ready,
 * plus the texts explaining why it cannot be used, saved or frozen. ConfirmNapkinRingIdentityAsync
 * passes two batch gates, then confirms either the unchanged committed inputs or a freshly built
 * draft; ConfirmNapkinRingMigrationAsync lists per-member signatures, sizes and version changes in
 * a dialog, rejects the answer if inputs or saved state moved meanwhile, and rebuilds under the
 * _nkrMigrationInFlight guard. Each await is followed by a check that _nkrEdit is still the same
 * edit. RefreshNapkinRingIdentityBlock shows the problem and the confirm action in the settings
 * panel.
 */
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.NapkinRing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Instance and token of the rebuild started by ConfirmNapkinRingMigrationAsync; set just
    /// before it and cleared in the finally block only while NapkinRingMigrationInFlight still
    /// reports that same pair.
    /// </summary>
    private (Guid InstanceId, string Token)? _nkrMigrationInFlight;

    /// <summary>
    /// Null for a ready identity; for an invalid one the first error from the cached evaluation of
    /// the saved inputs, or else from the saved model, is preferred over the generic identity text.
    /// </summary>
    internal string? NapkinRingCurrentProblemText(
        CadPartSetTemplateInstance instance)
    {
        var identity = NapkinRingIdentityOf(instance);
        if (identity.Ready)
            return null;

        if (identity.State == "invalid")
        {
            var evaluation =
                NapkinRingEvaluator.TryCached(NapkinRingSavedInputs(instance), null)
                ?? NapkinRingSavedModel(instance);
            var issue = evaluation?.Errors.FirstOrDefault();
            if (issue is not null)
                return NkrF("Design.NapkinRing.Identity.CurrentBlocked",
                    NapkinRingIssueText(issue));
        }

        return NapkinRingIdentityText(identity);
    }

    /// <summary>
    /// The role returned by NapkinRingMemberProblem only decides whether to complain; the message
    /// names the suite, not the role.
    /// </summary>
    internal string? NapkinRingSaveProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "kitchen-bath.napkin-ring")
            return null;
        var memberRole = CadDesignSession.NapkinRingMemberProblem(
            _session.Document, instance);
        if (memberRole is null)
            return null;
        return NkrF(
            "Design.NapkinRing.Resource.MemberMissing", instance.SuiteName);
    }

    /// <summary>
    /// A missing member takes priority; an identity problem is wrapped in the freeze-specific
    /// message with the suite name.
    /// </summary>
    private string? NapkinRingFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "kitchen-bath.napkin-ring")
            return null;
        var memberProblem = NapkinRingSaveProblemText(instance);
        if (memberProblem is not null)
            return memberProblem;
        var current = NapkinRingCurrentProblemText(instance);
        return current is null
            ? null
            : NkrF("Design.NapkinRing.Identity.FreezeBlocked",
                instance.SuiteName, current);
    }

    public async Task ConfirmNapkinRingIdentityAsync()
    {
        // Snapshot of the active edit, compared again after every await so a result is dropped if
        // another edit took over.
        var edit = _nkrEdit;
        if (edit is not {IsApplied: true} ||
            edit.Committed is not {} committed || _nkrPanel is null)
            return;
        var migrationIdentity = NapkinRingIdentityOf(committed);
        if (!NapkinRingNeedsMigration(migrationIdentity))
            return;
        if (!await PassNapkinRingBatchGateAsync(
                NkrT("Design.NapkinRing.Target.Migrate"), true) ||
            edit != _nkrEdit)
            return;
        // The gate is async: the active editor may have changed while this
        // method was waiting.
        if (!await PassBookmarkBatchGateAsync(
                BmkT("Design.Bookmark.Target.Migrate"), true) ||
            edit != _nkrEdit)
            return;

        // A confirmation is an explicit attempt to proceed, so it fails at
        // the offending placeholder like Apply. The buttons themselves stay
        // live and neutral, because a disabled button explains nothing.
        if (edit.DraftErrors.Count != 0)
        {
            NapkinRingLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // Unchanged inputs confirm the saved geometry with no draft; otherwise the draft is built
        // and its values are confirmed.
        var sameAsCommitted = NapkinRingSameInput(
            NapkinRingValues(), committed);
        if (sameAsCommitted)
        {
            await ConfirmNapkinRingMigrationAsync("confirm", null);
            return;
        }

        // After a rebuild the awaited result must still be this edit's candidate, otherwise the
        // draft changed and nothing is confirmed.
        if (!edit.CanUseCurrentResult)
            await RebuildNapkinRingAsync();
        if (edit != _nkrEdit || _nkrAwait is not {} awaited ||
            edit.Candidate != awaited.Result)
            return;
        await ConfirmNapkinRingMigrationAsync("edit", awaited.Values);
    }

    private static IReadOnlyList<double>? NapkinRingSavedSize(
        CadPartSetTemplateInstance instance,
        string role)
    {
        // Null when the role has no saved output or its mesh fails Validate; otherwise the X, Y, Z
        // extents, e.g. min (0,0,0) and max (40,40,12) give [40, 40, 12].
        var output = instance.Output(role);
        if (output is null)
            return null;
        try
        {
            output.Mesh.Validate();
        }
        catch (InvalidDataException)
        {
            return null;
        }

        var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        return [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
    }

    private static IReadOnlyDictionary<string, string> NapkinRingSavedSignatures(
        CadPartSetTemplateInstance? instance)
    {
        // Ordinal role-to-fingerprint map, empty for a null instance; ToDictionary throws if two
        // outputs share a role.
        return instance?.Outputs
                   .ToDictionary(o => o.Role, o => o.GeometryFingerprint,
                       StringComparer.Ordinal)
               ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private static IReadOnlyDictionary<string, int> NapkinRingSavedRevisions(
        CadPartSetTemplateInstance? instance)
    {
        // An output without a revision counts as revision 1, the same default the version plan
        // below uses.
        return instance?.Outputs.ToDictionary(
                o => o.Role, o => o.Revision ?? 1, StringComparer.Ordinal)
            ?? new Dictionary<string, int>(StringComparer.Ordinal);
    }

    private async Task<bool> ConfirmNapkinRingMigrationAsync(
        string how,
        IReadOnlyDictionary<string, TemplateParameterValue>? draft)
    {
        var edit = _nkrEdit;
        if (edit?.Committed is not {} committed || _nkrPanel is null)
            return false;
        // No prompt when no migration is needed, or when the saved identity is not migratable and
        // no draft offers a new result.
        var identity = NapkinRingIdentityOf(committed);
        if (!NapkinRingNeedsMigration(identity) ||
            (!identity.Migratable && draft is null))
            return false;

        var savedSignatures = NapkinRingSavedSignatures(committed);
        var expectedVersion = committed.ResultVersion;
        // The token is recomputed after the prompt to detect changes and also keys the in-flight
        // guard.
        var token = NapkinRingParameterResolver.MigrationToken(
            draft, savedSignatures, committed.GeneratorVersion, expectedVersion,
            NapkinRingSavedRevisions(committed));
        if (NapkinRingMigrationInFlight(committed.InstanceId, token))
            return false;
        // The awaited build is reused only when its values are canonically equal to the draft;
        // otherwise new fingerprints and sizes stay unknown and read as pending.
        var newResult = draft is not null &&
            _nkrAwait is {} work &&
            NapkinRingParameterResolver.Canonical(work.Values, null) ==
                NapkinRingParameterResolver.Canonical(draft, null)
            ? work.Result
            : null;

        var members = NapkinRingParameterResolver.Members(
            draft ?? committed.Parameters);
        // A version bump is planned only when a draft exists and differs from the committed input.
        var versioned = draft is not null && !NapkinRingSameInput(draft, committed);
        // MeshDiffers is true when the new fingerprint is unknown, the role has no saved output,
        // or the fingerprints differ; with no draft and no current fingerprint for a role, that
        // role counts as changed.
        var changed = members.ToDictionary(
            role => role,
            role =>
            {
                var current = draft is not null
                    ? newResult?.Output(role)?.GeometryFingerprint
                    : identity.Current?.GetValueOrDefault(role);
                var saved = committed.Output(role);
                return (Saved: saved?.Revision.GetValueOrDefault(1),
                    MeshDiffers: current == null || saved is null ||
                        current != saved.GeometryFingerprint,
                    OutputExists: true);
            },
            StringComparer.Ordinal);
        var plan = NapkinRingParameterResolver.VersionPlan(
            expectedVersion, versioned, true, changed);
        var lines = new List<DeskPlateLine>
        {
            new(NkrT("Design.NapkinRing.Identity.Confirm.Rule"),
                NapkinRingIdentityText(identity),
                "Design.NapkinRing.Identity.Confirm.Rule")
        };
        foreach (var role in members)
        {
            var old = committed.Output(role);
            var current = draft is not null
                ? newResult?.Output(role)?.GeometryFingerprint
                : identity.Current?.GetValueOrDefault(role);
            var roleName = NapkinRingRoleName(role);
            // No saved output reads as a new member, equal fingerprints as unchanged; otherwise
            // the old short fingerprint is shown beside the new one, or beside the after-build
            // text while it is unknown.
            string signature = old is null
                ? NkrT("Design.NapkinRing.Identity.Confirm.NewMember")
                : current is not null && current == old.GeometryFingerprint
                    ? NkrT("Design.NapkinRing.Identity.Confirm.SignatureSame")
                    : NkrF("Design.NapkinRing.Identity.Confirm.SignatureChanged",
                        NapkinRingShortFingerprint(old.GeometryFingerprint),
                        current is null
                            ? NkrT("Design.NapkinRing.Identity.Confirm.AfterBuild")
                            : NapkinRingShortFingerprint(current));
            lines.Add(new(
                NkrF("Design.NapkinRing.Identity.Confirm.SignatureOf", roleName),
                signature,
                "Design.NapkinRing.Identity.Confirm.Signature." + role));

            var oldSize = NapkinRingSavedSize(committed, role);
            var newSize = newResult is null ? null : NapkinRingSavedSize(newResult, role);
            string oldText = oldSize is null
                ? NkrT("Design.NapkinRing.Identity.Confirm.OldUnknown")
                : NkrF("Design.NapkinRing.Identity.Confirm.OldFromMesh", NkrT3(oldSize));
            string newText = newSize is null
                ? NkrT("Design.NapkinRing.Identity.Confirm.AfterBuild")
                : NkrT3(newSize);
            lines.Add(new(
                NkrF("Design.NapkinRing.Identity.Confirm.ShapeOf", roleName),
                NkrF("Design.NapkinRing.Identity.Confirm.ShapeValue", oldText, newText),
                "Design.NapkinRing.Identity.Confirm.Shape." + role));
        }
        // Members whose plan entry is Shared use the identity wording, the rest the version
        // wording, joined by the localized separator.
        lines.Add(new(
            NkrT("Design.NapkinRing.Identity.Confirm.Versions"),
            NkrF("Design.NapkinRing.Identity.Confirm.VersionsValue",
                plan.InstanceFrom, plan.InstanceTo,
                string.Join(NkrT("Design.NapkinRing.Arg.ReadingSeparator"), plan.Members.Select(p => NkrF(
                    p.Value.Shared
                        ? "Design.NapkinRing.Identity.Confirm.MemberIdentity"
                        : "Design.NapkinRing.Identity.Confirm.MemberVersion",
                    NapkinRingRoleName(p.Key),
                    p.Value.From, p.Value.To)))),
            "Design.NapkinRing.Identity.Confirm.Versions"));
        lines.Add(new(
            NkrT("Design.NapkinRing.Identity.Confirm.Records"),
            NkrT("Design.NapkinRing.Identity.Confirm.RecordsValue"),
            "Design.NapkinRing.Identity.Confirm.Records"));

        // Two separate objects may carry the same shape signatures by chance.
        // Both the exact input revision and the exact resulting identity are
        // checked after the mandatory prompt; any difference means the prompt
        // was for something no longer current.
        var inputAtAsk = NapkinRingParameterResolver.Canonical(
            NapkinRingValues(), null);
        var choice = await AskNapkinRingAsync(
            NkrT("Design.NapkinRing.Identity.Confirm.Title"),
            NkrF("Design.NapkinRing.Identity.Confirm.Body", _nkrName),
            "confirm", NkrT("Design.NapkinRing.Identity.Confirm.Action"),
            [], lines);
        if (choice != "confirm" || edit != _nkrEdit)
            return false;
        // The token is rebuilt from the current panel values and committed state; a different
        // token, inputs changed since the prompt, or inputs no longer equal to the draft end with
        // a stale status and no rebuild.
        if (NapkinRingParameterResolver.MigrationToken(
                draft is null ? null : NapkinRingValues(),
                NapkinRingSavedSignatures(edit.Committed),
                edit.Committed?.GeneratorVersion ?? 0,
                edit.Committed?.ResultVersion ?? 0,
                NapkinRingSavedRevisions(edit.Committed)) != token ||
            NapkinRingParameterResolver.Canonical(
                NapkinRingValues(), null) != inputAtAsk ||
            (draft is not null &&
             NapkinRingParameterResolver.Canonical(NapkinRingValues(), null) !=
                 NapkinRingParameterResolver.Canonical(draft, null)))
        {
            _nkrPanel?.SetLocalizedStatus(
                () => NkrT("Design.NapkinRing.Identity.Confirm.Stale"));
            return false;
        }
        // Checked again because another confirmation could have started while the dialog was open.
        if (NapkinRingMigrationInFlight(committed.InstanceId, token))
            return false;

        _nkrMigrationInFlight = (committed.InstanceId, token);
        try
        {
            // Rebuilds from the draft or, for a plain confirmation, from the committed parameters,
            // passing how ("confirm" or "edit") on.
            await RebuildNapkinRingAsync(draft ?? committed.Parameters, how);
        }
        finally
        {
            if (NapkinRingMigrationInFlight(committed.InstanceId, token))
                _nkrMigrationInFlight = null;
        }
        // Success requires the same edit to be active and its committed identity to be ready after
        // the rebuild.
        return edit == _nkrEdit && edit.Committed is not null &&
               NapkinRingIdentityOf(edit.Committed).Ready;
    }

    /// <summary>
    /// First eight characters, e.g. "abcdef0123" gives "abcdef01"; anything shorter gives a dash.
    /// </summary>
    private static string NapkinRingShortFingerprint(string fingerprint) =>
        fingerprint is [var a, var b, var c, var d, var e, var f, var g, var h, ..]
            ? string.Concat(a, b, c, d, e, f, g, h)
            : "—";

    private void RefreshNapkinRingIdentityBlock(TemplateSettingsViewModel vm)
    {
        if (_nkrEdit is not {IsApplied: true, Committed: {} committed} ||
            NapkinRingIdentityOf(committed).Ready)
        {
            vm.SetBlock("identity", null);
            return;
        }

        var identity = NapkinRingIdentityOf(committed);
        var block = NkrBlock("identity");
        NkrClear(block, false);
        // The problem notice is a danger for an invalid identity and a warning otherwise; the
        // signature-mismatch and awaiting-draft notices are appended only when those conditions
        // hold.
        block.Notices =
        [
            new(identity.State == "invalid"
                    ? PpNoticeKind.Danger
                    : PpNoticeKind.Warning,
                NapkinRingCurrentProblemText(committed) ??
                NapkinRingIdentityText(identity),
                "Design.NapkinRing.Identity.Banner"),
            new(PpNoticeKind.Info, NkrT(identity.State == "invalid"
                    ? "Design.NapkinRing.Identity.CurrentRule"
                    : "Design.NapkinRing.Identity.BannerRule"),
                "Design.NapkinRing.Identity.Rule"),
            ..(identity.SignatureMismatch
                ? new[]
                {
                    new DeskPlateNotice(PpNoticeKind.Warning,
                        NkrT("Design.NapkinRing.Identity.SigMismatchNote"),
                        "Design.NapkinRing.Identity.SigMismatch")
                }
                : Array.Empty<DeskPlateNotice>()),
            ..(_nkrAwait is not null
                ? new[]
                {
                    new DeskPlateNotice(PpNoticeKind.Info,
                        NkrT("Design.NapkinRing.Identity.DraftAwaiting"),
                        "Design.NapkinRing.Identity.Draft")
                }
                : Array.Empty<DeskPlateNotice>())
        ];
        // The confirm action appears when the identity is migratable or a draft result is awaiting
        // confirmation, and runs ConfirmNapkinRingIdentityAsync.
        block.Actions = identity.Migratable || _nkrAwait is not null
            ? new[]
              {
                  new DeskPlateAction(NkrT("Design.NapkinRing.Identity.ConfirmAction"),
                      new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(
                          ConfirmNapkinRingIdentityAsync),
                      "Design.NapkinRing.Identity.Confirm",
                      "soft")
              }
            : [];
        vm.SetBlock("identity", block);
    }
}
