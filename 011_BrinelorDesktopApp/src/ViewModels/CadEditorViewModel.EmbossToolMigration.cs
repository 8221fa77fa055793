using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // A Rebuild already past its await but not yet committed. Its draft, once built, is stored
    // with its outcome so the identity dialog reads the geometry the commit will store.
    private (CadPartSetTemplateInstance CommittedAtStart, CadDocument After, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue>? Values)? _emtAwait;
    /// <summary>The Rebuild write in flight (instance + the identity token its dialog confirmed
    /// against). Cleared in the Rebuild's finally.</summary>
    private (Guid InstanceId, string Token)? _emtMigrationInFlight;

    /// <summary>The emboss-mesh gate verdict, decided once per mesh object. Keying the verdict to
    /// the mesh object itself leaves a dead mesh's entry to the GC.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadMeshData, System.Runtime.CompilerServices.StrongBox<bool>> EmbossToolFrozenMeshGate = new();

    private async Task<bool> ConfirmEmbossToolMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft)
    {
        var edit = _emtEdit;
        if (edit?.Committed is not { } committed || _emtPanel is null) return false;
        var identity = EmbossToolIdentityOf(committed);
        if (!EmbossToolNeedsMigration(identity)) return false;
        // The stored payload must be exact before the dialog names what it confirms, because
        // the token below is what the rebuild re-checks.
        if (!identity.Migratable && draft is null) return false;

        var savedSignatures = EmbossToolSavedSignatures(committed);
        var fromVersion = committed.ResultVersion;
        var token = EmbossToolParameterResolver.MigrationToken(
            draft, savedSignatures, committed.GeneratorVersion, fromVersion,
            EmbossToolSavedRevisions(committed));

        // One write at a time per instance + identity.
        if (EmbossToolMigrationInFlight(committed.InstanceId, token))
            return false;

        // A pending Rebuild built from the same draft already holds the geometry the commit will store.
        var newResult = draft is not null && _emtAwait is { } awaited
            && EmbossToolParameterResolver.Canonical(awaited.Values, null) == EmbossToolParameterResolver.Canonical(draft, null)
            ? awaited.CommittedAtStart
            : null;

        var members = EmbossToolParameterResolver.Members(draft ?? committed.Parameters);
        // With a draft, the new fingerprint comes only from a matching pending build and stays
        // null until one exists; without a draft it is the identity's current fingerprint for that
        // role.
        string? CurrentFingerprint(string role) => draft is not null
            ? newResult?.Output(role)?.GeometryFingerprint
            : identity.Current?.GetValueOrDefault(role);

        // Without a draft the input cannot have changed, since the rebuild reuses the committed
        // parameters.
        var inputChanged = draft is not null && !EmbossToolSameInput(draft, committed);
        var memberStates = members.ToDictionary(role => role, role =>
        {
            var current = CurrentFingerprint(role);
            var saved = committed.Output(role);
            // A member with no saved output gets a null revision; a saved output without a
            // revision counts as revision 1. It is marked changed when either fingerprint is
            // missing or they differ.
            return (saved is null ? (int?)null : saved.Revision ?? 1,
                current is null || saved is null || current != saved.GeometryFingerprint,
                true);
        }, StringComparer.Ordinal);
        var plan = EmbossToolParameterResolver.VersionPlan(fromVersion, inputChanged, true, memberStates);

        List<DeskPlateLine> rows =
        [
            new DeskPlateLine(EmtT("Design.EmbossTool.Identity.Confirm.Rule"), EmbossToolIdentityText(identity),
                "Design.EmbossTool.Identity.Confirm.Rule")
        ];
        foreach (var role in members)
        {
            var saved = committed.Output(role);
            var current = CurrentFingerprint(role);
            var roleName = EmbossToolRoleName(role);
            var signature = saved is null
                ? EmtT("Design.EmbossTool.Identity.Confirm.NewMember")
                : current is not null && current == saved.GeometryFingerprint
                    ? EmtT("Design.EmbossTool.Identity.Confirm.SignatureSame")
                    : EmtF("Design.EmbossTool.Identity.Confirm.SignatureChanged",
                        EmbossToolShortFingerprint(saved.GeometryFingerprint),
                        current is null ? EmtT("Design.EmbossTool.Identity.Confirm.AfterBuild") : EmbossToolShortFingerprint(current));
            rows.Add(new DeskPlateLine(EmtF("Design.EmbossTool.Identity.Confirm.SignatureOf", roleName), signature,
                "Design.EmbossTool.Identity.Confirm.Signature." + role));

            var oldSize = EmbossToolSavedSize(committed, role);
            var newSize = newResult is null ? null : EmbossToolSavedSize(newResult, role);
            var oldText = oldSize is null
                ? EmtT("Design.EmbossTool.Identity.Confirm.OldUnknown")
                : EmtF("Design.EmbossTool.Identity.Confirm.OldFromMesh", EmtT3(oldSize));
            var newText = newSize is null ? EmtT("Design.EmbossTool.Identity.Confirm.AfterBuild") : EmtT3(newSize);
            rows.Add(new DeskPlateLine(EmtF("Design.EmbossTool.Identity.Confirm.ShapeOf", roleName),
                EmtF("Design.EmbossTool.Identity.Confirm.ShapeValue", oldText, newText),
                "Design.EmbossTool.Identity.Confirm.Shape." + role));
        }
        rows.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Identity.Confirm.Versions"),
            EmtF("Design.EmbossTool.Identity.Confirm.VersionsValue", plan.InstanceFrom, plan.InstanceTo,
                string.Join(EmtT("Design.EmbossTool.Arg.ReadingSeparator"), plan.Members.Select(p => EmtF(
                    p.Value.Item3 ? "Design.EmbossTool.Identity.Confirm.MemberIdentity" : "Design.EmbossTool.Identity.Confirm.MemberVersion",
                    EmbossToolRoleName(p.Key), p.Value.Item1, p.Value.Item2)))),
            "Design.EmbossTool.Identity.Confirm.Versions"));
        rows.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Identity.Confirm.Records"),
            EmtT("Design.EmbossTool.Identity.Confirm.RecordsValue"), "Design.EmbossTool.Identity.Confirm.Records"));

        var answer = await AskEmbossToolAsync(
            EmtT("Design.EmbossTool.Identity.Confirm.Title"),
            EmtF("Design.EmbossTool.Identity.Confirm.Body", _emtName),
            "confirm", EmtT("Design.EmbossTool.Identity.Confirm.Action"),
            [], rows, true, null);
        // The await may have outlasted the session; a replaced _emtEdit means the answer no longer
        // applies, so only the same session object may go on.
        if (answer != "confirm" || !ReferenceEquals(edit, _emtEdit)) return false;
        // The visible draft must still name the click's version and signatures.
        if (EmbossToolParameterResolver.MigrationToken(draft is null ? null : EmbossToolValues(),
                EmbossToolSavedSignatures(edit.Committed), edit.Committed?.GeneratorVersion ?? 0,
                edit.Committed?.ResultVersion ?? 0, EmbossToolSavedRevisions(edit.Committed)) != token
            || (draft is not null && EmbossToolParameterResolver.Canonical(EmbossToolValues(), null) != EmbossToolParameterResolver.Canonical(draft, null)))
        {
            _emtPanel?.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Identity.Confirm.Stale"));
            return false;
        }
        // Checked again after the await, since another confirmation may have claimed this instance
        // and token while the dialog was open.
        if (EmbossToolMigrationInFlight(committed.InstanceId, token))
            return false;
        _emtMigrationInFlight = (committed.InstanceId, token);
        try { await RebuildEmbossToolAsync(draft ?? committed.Parameters, how); }
        finally
        {
            // Only the write that owns the token clears it.
            if (EmbossToolMigrationInFlight(committed.InstanceId, token))
                _emtMigrationInFlight = null;
        }
        // Success means the same session is still live and its new committed record now reads as
        // ready; a rebuild that committed something still not ready returns false.
        return ReferenceEquals(edit, _emtEdit) && edit.Committed is { } now
            && EmbossToolIdentityOf(now).Ready;
    }

    /// <summary>The short form of a geometry fingerprint: its first 8 characters, or a marker
    /// for anything shorter.</summary>
    private static string EmbossToolShortFingerprint(string fingerprint)
        => fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

    /// <summary>The identity block on the panel for the live session: visible whenever the
    /// applied committed record is not ready.</summary>
    private void RefreshEmbossToolIdentityBlock(TemplateSettingsViewModel vm)
    {
        // Only an applied session shows the block; an unapplied or missing one clears it.
        var committed = _emtEdit?.IsApplied == true ? _emtEdit.Committed : null;
        var identity = committed is null ? null : EmbossToolIdentityOf(committed);
        if (identity is null || identity.Ready)
        {
            vm.SetBlock("identity", null);
            return;
        }

        var block = EmtBlock("identity");
        EmtClear(block, false);
        List<DeskPlateNotice> notices =
        [
            new DeskPlateNotice(
                identity.State == "invalid" ? Controls.PpNoticeKind.Danger : Controls.PpNoticeKind.Warning,
                EmbossToolCurrentProblemText(committed!) ?? EmbossToolIdentityText(identity), "Design.EmbossTool.Identity.Banner"),
            new DeskPlateNotice(Controls.PpNoticeKind.Info,
                EmtT(identity.State == "invalid"
                    ? "Design.EmbossTool.Identity.CurrentRule"
                    : "Design.EmbossTool.Identity.BannerRule"),
                "Design.EmbossTool.Identity.Rule")
        ];
        if (identity.SignatureMismatch)
            notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Warning,
                EmtT("Design.EmbossTool.Identity.SigMismatchNote"), "Design.EmbossTool.Identity.SigMismatch"));
        if (_emtAwait is not null)
            notices.Add(new DeskPlateNotice(Controls.PpNoticeKind.Info,
                EmtT("Design.EmbossTool.Identity.DraftAwaiting"), "Design.EmbossTool.Identity.Draft"));
        block.Notices = notices;
        // The confirm action is offered when the stored payload can migrate, or when a pending
        // Rebuild holds a draft to confirm.
        block.Actions = identity.Migratable || _emtAwait is not null
            ? [new DeskPlateAction(EmtT("Design.EmbossTool.Identity.ConfirmAction"),
                new AsyncRelayCommand(() => ConfirmEmbossToolIdentityAsync()), "Design.EmbossTool.Identity.Confirm",
                "soft", "")]
            : [];
        vm.SetBlock("identity", block);
    }

    /// <summary>A selected saved emboss item whose mesh geometry no longer passes the mesh gate.
    /// Any edit attempt would fail verification, so the tree and overview must say why.</summary>
    internal static bool EmbossToolHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        // Only emboss-tool items with a known role, a known generator version and a well-formed
        // fingerprint are judged. Anything else reports false, not invalid.
        if (item?.FrozenTemplate is not { } frozen
            || frozen.TemplateId != "craft.emboss-tool"
            || !EmbossToolTemplateDefinition.AllRoles.Contains(frozen.Role, StringComparer.Ordinal)
            || !EmbossToolGeometryRules.IsKnown(frozen.GeneratorVersion)
            || !EmbossToolParameterResolver.IsFingerprint(frozen.GeometryFingerprint))
            return false;
        var meshes = document.Objects.Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!).ToArray();
        // Each mesh object is checked by the gate at most once; later calls read the cached
        // StrongBox. One failing mesh is enough to flag the item.
        return meshes.Any(m => !EmbossToolFrozenMeshGate.GetValue(m,
            static m => new System.Runtime.CompilerServices.StrongBox<bool>(
                TorviNia.Geometry.Templates.EmbossTool.EmbossToolGenerator.MeshPassesGate(m))).Value);
    }

    private string EmbossToolHistoricText() => EmtT("Design.EmbossTool.Frozen.Banner");

    /// <summary>The tree/overview sub-card of an item whose mesh geometry is failing
    /// the gate. Null for a conforming item.</summary>
    private DeskPlateItemCardViewModel? EmbossToolFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        if (!EmbossToolHistoricGeometryInvalid(document, item.Id)) return null;
        // Non-null here because EmbossToolHistoricGeometryInvalid returned true only after
        // matching FrozenTemplate.
        var frozen = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = EmtF("Design.EmbossTool.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    EmtF("Design.EmbossTool.Frozen.SourceValue",
                        EmbossToolRuleName(frozen.GeneratorVersion),
                        frozen.GeometryFingerprint[..8]), "Design.EmbossTool.Frozen.Source"),
                new DeskPlateLine(EmtT("Design.EmbossTool.Frozen.State"), EmtT("Design.EmbossTool.Tree.Tag.HistoricInvalid"), "Design.EmbossTool.Frozen.StateValue"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.EmbossTool.Frozen.ItemId")
            ],
            Notices = [new DeskPlateNotice(Controls.PpNoticeKind.Danger, EmbossToolHistoricText(), "Design.EmbossTool.Frozen.Notice")]
        };
    }

    /// <summary>The Properties banner for the single selected invalid emboss item.</summary>
    private string? EmbossToolFrozenBanner()
        => _selectedDesignItemIds is [var id] && EmbossToolHistoricGeometryInvalid(_session.Document, id)
            ? EmbossToolHistoricText() : null;

    /// <summary>The overview output blocks of the selected emboss items whose geometry is no
    /// longer valid, one entry per item.</summary>
    private IReadOnlyList<TemplateOutputBlock> EmbossToolFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = EmbossToolHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        // Items may be null; the result is then an empty list.
        blocks.AddRange(document.Items?.Where(i => selected.Contains(i.Id) && EmbossToolHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "EmbossTool", null, cause, cause, false)) ?? []);
        return blocks;
    }
}
