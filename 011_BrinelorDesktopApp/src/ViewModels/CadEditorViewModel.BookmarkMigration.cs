/*
 * Confirms and runs the migration of a committed bookmark, and reports frozen bookmark items whose
 * saved meshes fail the generator's gate. ConfirmBookmarkMigrationAsync builds a comparison of old
 * and new parameters, signatures, sizes and versions, awaits the user's answer, then rechecks a
 * token and the panel inputs before rebuilding under the `_bmkMigrationInFlight` reentry marker.
 * RefreshBookmarkIdentityBlock shows identity notices and a confirm action for an applied bookmark
 * that is not ready. The frozen helpers share BookmarkHistoricGeometryInvalid, whose per-mesh
 * cached gate result feeds the item card, the single-selection banner and the output blocks.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD workspace; the model lives in <see cref="CadDesignSession"/>.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Instance id and migration token of the rebuild now running. It is set just before
    /// RebuildBookmarkAsync and cleared in its finally only while it still names the same pair, so
    /// a marker written by a later migration is not erased.
    /// </summary>
    private (Guid InstanceId, string Token)? _bmkMigrationInFlight;

    /// <summary>
    /// Returns true only when the user confirms, nothing changed during the dialog, and after the
    /// rebuild the same edit holds a committed instance whose identity is Ready. A null draft
    /// migrates the committed parameters as they are.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmBookmarkMigrationAsync(
        string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft)
    {
        // The edit is captured so that the ReferenceEquals checks after each await notice an edit
        // session that was replaced meanwhile.
        var edit = _bmkEdit;
        if (edit?.Committed is not { } committedInstance || _bmkPanel is null)
        {
            // Without a committed bookmark or an open panel, no confirmation is shown.
            return false;
        }
        var identity = BookmarkIdentityOf(committedInstance);
        // Confirmation is shown only for states that need migration.
        if (!BookmarkNeedsMigration(identity))
        {
            return false;
        }
        // Without a draft, migration needs a migratable identity.
        if (!identity.Migratable && draft is null)
        {
            return false;
        }
        // Saved signatures, revisions and the result version go into the token, so any change to
        // them while the dialog is open makes the recomputed token differ.
        var savedSigs = BookmarkSavedSignatures(committedInstance);
        var savedRevisions = BookmarkSavedRevisions(committedInstance);
        var targetResultVersion = committedInstance.ResultVersion;
        // Snapshot of what precisely is confirmed. The async operation may close, create a new instance or receive user
        // input; The final action compares the version and both inputs and signatures so as not to migrate
        // A dialog different from what the user consented to.
        var token = BookmarkParameterResolver.MigrationToken(draft, savedSigs,
            committedInstance.GeneratorVersion, targetResultVersion, savedRevisions);
        // Avoids opening a second dialog for a migration of this instance with this exact token
        // that is already running.
        if (BookmarkMigrationInFlight(committedInstance.InstanceId, token))
        {
            return false;
        }
        // The awaiting rebuild is reused only when its canonical parameters match the draft.
        var awaitSnapshot = _bmkAwait;
        // Example: when the awaiting rebuild's canonical values equal the draft's, its committed
        // result supplies the new fingerprints and sizes. Otherwise newResult is null and those
        // rows read "after build".
        var newResult = draft is not null && awaitSnapshot is { } awaiting
            && BookmarkParameterResolver.Canonical(awaiting.Values, null)
                == BookmarkParameterResolver.Canonical(draft, null)
            ? awaiting.Committed : null;
        // Roles come from the draft when one is given, so members that only the new parameters
        // produce are listed too.
        var roles = BookmarkParameterResolver.Members(draft ?? committedInstance.Parameters);
        var inputsChanged = draft is not null && !BookmarkSameInput(draft, committedInstance);
        // For each role the plan gets (revision, changed, true). Revision is null for a member
        // with no old output, otherwise its saved Revision or 1 when unset. Changed is true when
        // the new fingerprint is unknown, the old output is missing, or the fingerprints differ.
        // Example: old revision null with a matching fingerprint gives (1, false, true).
        var versionPlan = BookmarkParameterResolver.VersionPlan(
            targetResultVersion, inputsChanged, true, roles.ToDictionary(r => r, r => {
                var fingerprint = draft is not null ? newResult?.Output(r)?.GeometryFingerprint
                    : identity.Current?.GetValueOrDefault(r);
                var output = committedInstance.Output(r);
                int? revision = output is null ? null : output.Revision ?? 1;
                return (revision, fingerprint is null || output is null || fingerprint != output.GeometryFingerprint, true);
            }, StringComparer.Ordinal));
        List<DeskPlateLine> lines =
        [
            new(BmkT("Design.Bookmark.Identity.Confirm.Rule"), BookmarkIdentityText(identity),
                AutomationId: "Design.Bookmark.Identity.Confirm.Rule")
        ];
        // Counts only draft keys other than "batch.src" that are missing from the committed
        // parameters or hold an unequal value. Keys removed from the draft are not counted.
        // Ordinal ordering makes the first name shown stable. Example: draft {a:1, b:2} against
        // committed {a:1, b:3} yields ["b"], shown with count 1.
        var changedParams = inputsChanged && draft is not null
            ? draft.Keys.Where(k => k != "batch.src"
                && (!committedInstance.Parameters.TryGetValue(k, out var o) || !Equals(o, draft[k])))
                .Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Identity.Confirm.Parameters"), changedParams.Length == 0
            ? BmkT("Design.Bookmark.Identity.Confirm.ParametersSame")
            : BmkF("Design.Bookmark.Identity.Confirm.ParametersChanged", BookmarkFieldLabel(changedParams[0]), changedParams.Length),
            AutomationId: "Design.Bookmark.Identity.Confirm.Parameters"));
        foreach (var role in roles)
        {
            var oldOut = committedInstance.Output(role);
            var newFp = draft is not null ? newResult?.Output(role)?.GeometryFingerprint : identity.Current?.GetValueOrDefault(role);
            var roleName = BookmarkRoleName(role);
            // Three cases: no old output means a new member, equal known fingerprints mean the
            // signature is unchanged, and anything else shows the old short fingerprint next to
            // the new one or "after build".
            var sigState = oldOut is null ? BmkT("Design.Bookmark.Identity.Confirm.NewMember")
                : newFp is not null && newFp == oldOut.GeometryFingerprint ? BmkT("Design.Bookmark.Identity.Confirm.SignatureSame")
                : BmkF("Design.Bookmark.Identity.Confirm.SignatureChanged",
                    BookmarkShortFingerprint(oldOut.GeometryFingerprint),
                    newFp is null ? BmkT("Design.Bookmark.Identity.Confirm.AfterBuild") : BookmarkShortFingerprint(newFp));
            lines.Add(new DeskPlateLine(BmkF("Design.Bookmark.Identity.Confirm.SignatureOf", roleName), sigState,
                AutomationId: $"Design.Bookmark.Identity.Confirm.Signature.{role}"));
            // The old size comes from the saved mesh. The new size is known only when a matching
            // awaiting rebuild exists.
            var size = BookmarkSavedSize(committedInstance, role);
            var newSize = newResult is not null ? BookmarkSavedSize(newResult, role) : null;
            var oldShape = size is null ? BmkT("Design.Bookmark.Identity.Confirm.OldUnknown")
                : BmkF("Design.Bookmark.Identity.Confirm.OldFromMesh", BmkT3(size));
            var newShape = newSize is null ? BmkT("Design.Bookmark.Identity.Confirm.AfterBuild") : BmkT3(newSize);
            lines.Add(new DeskPlateLine(BmkF("Design.Bookmark.Identity.Confirm.ShapeOf", roleName),
                BmkF("Design.Bookmark.Identity.Confirm.ShapeValue", oldShape, newShape),
                AutomationId: $"Design.Bookmark.Identity.Confirm.Shape.{role}"));
        }
        // Lists the instance version change, then each member as an identity or version step,
        // joined with the localized separator.
        lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Identity.Confirm.Versions"),
            BmkF("Design.Bookmark.Identity.Confirm.VersionsValue", versionPlan.InstanceFrom, versionPlan.InstanceTo,
                string.Join(BmkT("Design.Bookmark.Arg.ReadingSeparator"), versionPlan.Members.Select(p =>
                    BmkF(p.Value.Confirmed ? "Design.Bookmark.Identity.Confirm.MemberIdentity" : "Design.Bookmark.Identity.Confirm.MemberVersion",
                        BookmarkRoleName(p.Key), p.Value.From, p.Value.To)))),
            AutomationId: "Design.Bookmark.Identity.Confirm.Versions"));
        lines.Add(new DeskPlateLine(BmkT("Design.Bookmark.Identity.Confirm.Records"),
            BmkT("Design.Bookmark.Identity.Confirm.RecordsValue"),
            AutomationId: "Design.Bookmark.Identity.Confirm.Records"));
        // Canonical panel values at the moment of asking, compared after the await to detect edits
        // made while the dialog was open.
        var inputAtAsk = BookmarkParameterResolver.Canonical(BookmarkValues(), null);
        var decision = await AskBookmarkAsync(
            BmkT("Design.Bookmark.Identity.Confirm.Title"),
            BmkF("Design.Bookmark.Identity.Confirm.Body", _bmkName),
            "confirm", BmkT("Design.Bookmark.Identity.Confirm.Action"),
            [], lines);
        // A declined dialog, or an edit session replaced during the await, ends without migrating.
        if (decision != "confirm" || !ReferenceEquals(edit, _bmkEdit))
        {
            return false;
        }
        var snapshotSavedSigs = BookmarkSavedSignatures(edit.Committed);
        // The token is recomputed from the current panel values (when a draft was given) and the
        // current saved state. A different token, panel values changed since asking, or panel
        // values that no longer equal the draft all report a stale confirmation.
        if (BookmarkParameterResolver.MigrationToken(
                draft is null ? null : BookmarkValues(), snapshotSavedSigs,
                edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0,
                BookmarkSavedRevisions(edit.Committed)) != token
            || BookmarkParameterResolver.Canonical(BookmarkValues(), null) != inputAtAsk
            || (draft is not null && BookmarkParameterResolver.Canonical(BookmarkValues(), null)
                != BookmarkParameterResolver.Canonical(draft, null)))
        {
            _bmkPanel?.SetLocalizedStatus(() => BmkT("Design.Bookmark.Identity.Confirm.Stale"));
            return false;
        }
        // Final reentry guard: migration will not proceed if the same commit + token is already in flight.
        if (BookmarkMigrationInFlight(committedInstance.InstanceId, token))
        {
            return false;
        }
        _bmkMigrationInFlight = (committedInstance.InstanceId, token);
        try
        {
            // The finally clears the marker even when the rebuild throws, so a failed attempt does
            // not block later ones.
            await RebuildBookmarkAsync(draft ?? committedInstance.Parameters, how);
        }
        finally
        {
            if (BookmarkMigrationInFlight(committedInstance.InstanceId, token))
            {
                _bmkMigrationInFlight = null;
            }
        }
        // Success also requires the rebuilt identity to be Ready, so a rebuild that still needs
        // migration returns false.
        return ReferenceEquals(edit, _bmkEdit) && edit.Committed is { } rebuilt
               && BookmarkIdentityOf(rebuilt).Ready;
    }

    /// <summary>
    /// Keeps the first eight characters, e.g. "abcdef0123" becomes "abcdef01"; null or shorter
    /// values show a dash.
    /// </summary>
    private static string BookmarkShortFingerprint(string? fingerprint)
        => fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

    /// <summary>
    /// Removes the identity block when no applied committed bookmark exists or its identity is
    /// Ready. Otherwise it refills the block from the identity state.
    /// </summary>
    private void RefreshBookmarkIdentityBlock(TemplateSettingsViewModel vm)
    {
        var instance = _bmkEdit is { IsApplied: true, Committed: { } c } ? c : null;
        if (instance is null) { vm.SetBlock("identity", null); return; }
        var identity = BookmarkIdentityOf(instance);
        if (identity.Ready) { vm.SetBlock("identity", null); return; }
        var block = BmkBlock("identity");
        BmkClear(block, false);
        // The banner is Danger only for the "invalid" state and prefers the instance's current
        // problem text over the generic identity text.
        var notices = new List<DeskPlateNotice>
        {
            new DeskPlateNotice(
                identity.State == "invalid"
                    ? PpNoticeKind.Danger : PpNoticeKind.Info,
                BookmarkCurrentProblemText(instance) ?? BookmarkIdentityText(identity),
                AutomationId: "Design.Bookmark.Identity.Banner"),
            new DeskPlateNotice(PpNoticeKind.Info,
                BmkT(identity.State == "invalid"
                    ? "Design.Bookmark.Identity.CurrentRule" : "Design.Bookmark.Identity.BannerRule"),
                AutomationId: "Design.Bookmark.Identity.Rule"),
        };
        if (identity.SignatureMismatch)
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Warning,
                BmkT("Design.Bookmark.Identity.SigMismatchNote"),
                AutomationId: "Design.Bookmark.Identity.SigMismatch"));
        }
        if (_bmkAwait is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                BmkT("Design.Bookmark.Identity.DraftAwaiting"),
                AutomationId: "Design.Bookmark.Identity.Draft"));
        }
        block.Notices = notices;
        // The confirm button appears only when the identity can be migrated or an awaiting rebuild
        // could supply the new result.
        block.Actions = identity.Migratable || _bmkAwait is not null
            ? new[]
            {
                new DeskPlateAction(
                    BmkT("Design.Bookmark.Identity.ConfirmAction"),
                    new AsyncRelayCommand(ConfirmBookmarkIdentityAsync),
                    automationId: "Design.Bookmark.Identity.Confirm",
                    tone: "soft"),
            }
            : Array.Empty<DeskPlateAction>();
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// Frozen bookmark item from a known rule with a valid saved fingerprint whose meshes do not all pass the
    /// generator's gate. The gate result is cached per mesh instance.
    /// </summary>
    internal static bool BookmarkHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        // Anything other than a frozen bookmark item with a listed role, a known generator version
        // and a well-formed fingerprint counts as not invalid.
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        var info = item?.FrozenTemplate;
        if (info is null || info.TemplateId != "decor.bookmark"
            || !BookmarkTemplateDefinition.AllRoles.Contains(info.Role)
            || !BookmarkGeometryRules.IsKnown(info.GeneratorVersion)
            || !BookmarkParameterResolver.IsFingerprint(info.GeometryFingerprint))
        {
            return false;
        }
        // An item with no mesh data returns false. The gate runs at most once per mesh instance,
        // and one failing mesh makes the item invalid.
        return document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!).ToArray()
            .Any(mesh => !BookmarkFrozenMeshGate.GetValue(mesh,
                static m => new StrongBox<bool>(BookmarkGenerator.MeshPassesGate(m))).Value);
    }

    private static string BookmarkHistoricText() => BmkT("Design.Bookmark.Frozen.Banner");

    private DeskPlateItemCardViewModel? BookmarkFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        // A card is produced only for historically invalid frozen bookmarks; every other item gets
        // null.
        if (!BookmarkHistoricGeometryInvalid(document, item.Id))
        {
            return null;
        }

        var info = item.FrozenTemplate;
        return new DeskPlateItemCardViewModel
        {
            Title = BmkF("Design.Bookmark.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    BmkF("Design.Bookmark.Frozen.SourceValue", BookmarkRuleName(info.GeneratorVersion),
                        info.GeometryFingerprint[..8]),
                    AutomationId: "Design.Bookmark.Frozen.Source"),
                new DeskPlateLine(BmkT("Design.Bookmark.Frozen.State"),
                    BmkT("Design.Bookmark.Tree.Tag.HistoricInvalid"),
                    AutomationId: "Design.Bookmark.Frozen.StateValue"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
                    AutomationId: "Design.Bookmark.Frozen.ItemId"),
            ],
            Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Danger, BookmarkHistoricText(),
                    AutomationId: "Design.Bookmark.Frozen.Notice"),
            ],
        };
    }

    /// <summary>
    /// The banner appears only when exactly one item is selected and that item is historically
    /// invalid.
    /// </summary>
    private string? BookmarkFrozenBanner() =>
        _selectedDesignItemIds is [var id] && BookmarkHistoricGeometryInvalid(_session.Document, id)
            ? BookmarkHistoricText() : null;

    private IReadOnlyList<TemplateOutputBlock> BookmarkFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = BookmarkHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        // One output block per selected historically invalid item, with the same frozen text
        // passed for both message arguments.
        blocks.AddRange((document.Items ?? [])
            .Where(i => selected.Contains(i.Id) && BookmarkHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "Bookmark", null,
                cause, cause, false)));
        return blocks;
    }
}
