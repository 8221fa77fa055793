/*
 * Manages the identity of hand-stamp template instances in the CAD editor. It decides when a
 * freeze must be refused, and runs the user through a confirmation dialog that rebuilds a
 * committed instance under a migration token. It also shows the identity state in the template
 * settings panel and marks frozen hand-stamp items whose stored meshes fail the geometry gate. The
 * confirm flow shares _hstEdit, _hstAwait and _hstPanel with the rebuild code. Each await can
 * replace the edit session, so every step after an await checks it by reference before it acts.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the instance id and migration token of the rebuild now running. It is set just before
    /// RebuildHandStampAsync and read through HandStampMigrationInFlight, so that the same token is
    /// not started twice.
    /// </summary>
    private (Guid InstanceId, string Token)? _hstMigrationInFlight;

    /// <summary>
    /// Returns null for any template other than craft.hand-stamp. A save problem is returned as it
    /// is and takes precedence. A current problem is wrapped in a message that names the suite.
    /// </summary>
    private string? HandStampFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "craft.hand-stamp") return null;
        var saveError = HandStampSaveProblemText(instance);
        if (saveError != null) return saveError;
        var current = HandStampCurrentProblemText(instance);
        return current == null ? null : UiTexts.Format("Design.HandStamp.Identity.FreezeBlocked", instance.SuiteName, current);
    }

    /// <summary>
    /// Entry point of the identity confirm button. Nothing happens unless an applied edit has a
    /// committed instance, the panel exists and the identity still needs migration.
    /// </summary>
    public async Task ConfirmHandStampIdentityAsync()
    {
        var edit = _hstEdit;
        if (edit is not { IsApplied: true } || edit.Committed is not { } instance || _hstPanel is null) return;
        if (!HandStampNeedsMigration(HandStampIdentityOf(instance))) return;
        // Draft errors stop the flow, and the first error field is located so the user can correct
        // it.
        if (edit.DraftErrors.Count > 0) { HandStampLocate(edit.DraftErrors.Keys.First()); return; }
        // Panel values equal to the committed input mean only the saved parameters are migrated,
        // so no draft is passed.
        if (HandStampSameInput(HandStampValues(), instance))
        {
            await ConfirmHandStampMigrationAsync("confirm", null);
            return;
        }
        // The rebuild awaits, and afterwards _hstEdit may be another session. The checks below
        // confirm only if this session survived and the awaiting result belongs to its candidate.
        if (!edit.CanUseCurrentResult) await RebuildHandStampAsync(null, null);
        if (ReferenceEquals(edit, _hstEdit) &&
            _hstAwait is (_, _, _, var input) &&
            ReferenceEquals(edit.Candidate, _hstAwait.Value.Instance))
            await ConfirmHandStampMigrationAsync("edit", input);
    }

    /// <summary>
    /// Gives the X, Y, Z extent of a role's saved mesh from its bounds. For example, min (0,0,0)
    /// and max (40,20,5) give [40, 20, 5]. Returns null when the role has no output or the mesh
    /// fails validation.
    /// </summary>
    private static IReadOnlyList<double>? HandStampSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        var output = instance.Output(role);
        if (output is null) return null;
        try
        {
            // Only a valid mesh can be a size source.
            output.Mesh.Validate();
        }
        catch (InvalidDataException)
        {
            // Do not turn an invalid saved mesh into a zero size.
            return null;
        }
        var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        return [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
    }

    /// <summary>
    /// Maps each output role to its geometry fingerprint with ordinal keys. A null instance gives
    /// an empty map, and two outputs with the same role would make ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, string> HandStampSavedSignatures(CadPartSetTemplateInstance? instance)
        => instance?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal)
           ?? new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Same mapping for revisions. An output without a revision counts as revision 1.
    /// </summary>
    private static IReadOnlyDictionary<string, int> HandStampSavedRevisions(CadPartSetTemplateInstance? instance)
        => instance?.Outputs.ToDictionary(o => o.Role, o => o.Revision ?? 1, StringComparer.Ordinal)
           ?? new Dictionary<string, int>(StringComparer.Ordinal);

    // Returns true only when the rebuild ran for the same edit session and the committed instance's identity is
    // ready afterwards. False covers stale confirmations, no longer needed migrations and a replaced edit session.
    private async Task<bool> ConfirmHandStampMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft)
    {
        var edit = _hstEdit;
        if (edit?.Committed is not { } instance || _hstPanel is null) return false;
        var identity = HandStampIdentityOf(instance);
        // The && binds first, so this returns when no migration is needed, or when the identity is
        // not migratable and there is no draft to rebuild from.
        if (!HandStampNeedsMigration(identity) || !identity.Migratable && draft is null) return false;
        var saved = HandStampSavedSignatures(instance); var savedVersion = instance.ResultVersion;
        var savedRevs = HandStampSavedRevisions(instance);
        // The token is taken before the dialog opens. After the dialog it is computed again, and a
        // difference means the data went stale meanwhile.
        var token = HandStampParameterResolver.MigrationToken(draft, saved, instance.GeneratorVersion, savedVersion, savedRevs);
        if (HandStampMigrationInFlight(instance.InstanceId, token)) return false;
        // The awaiting candidate is reused only when its parameters are canonically equal to the
        // draft. Otherwise there is no new result, and the fresh fingerprints and sizes show as
        // "after build".
        var newResult = draft is not null && _hstAwait is { } awaiting
            && HandStampParameterResolver.Canonical(awaiting.Parameters) == HandStampParameterResolver.Canonical(draft)
                ? awaiting.Instance : null;
        var input2 = draft ?? instance.Parameters;
        var members = HandStampTemplateDefinition.MembersOf(input2);
        var split = HandStampParameterResolver.Split(input2);
        // The result shown on the plate enters this decision.
        var changed = draft is not null && !HandStampSameInput(draft, instance);
        // Per member role: the old revision (null for a new member), a changed flag, and true. A
        // missing fresh fingerprint or a new member counts as changed, so an unknown result never
        // passes as unchanged.
        var facts = members.ToDictionary(r => r, r =>
        {
            var fresh = draft is not null ? newResult?.Output(r)?.GeometryFingerprint : identity.Current?.GetValueOrDefault(r);
            var old = instance.Output(r);
            return (old is null ? (int?)null : old.Revision ?? 1, fresh == null || old is null || fresh != old.GeometryFingerprint, true);
        }, StringComparer.Ordinal);
        // The plan gives instance From/To versions and per-member From/To with a Closure flag.
        // These fill the versions row below.
        var plan = HandStampParameterResolver.VersionPlan(savedVersion, changed, true, facts);
        // Dialog rows: the identity rule first, then a signature row and a shape row for each
        // member, then versions and records.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["Design.HandStamp.Identity.Confirm.Rule"], HandStampIdentityText(identity), "Design.HandStamp.Identity.Confirm.Rule"),
        };
        foreach (var r in members)
        {
            var old = instance.Output(r); var fp = draft is not null ? newResult?.Output(r)?.GeometryFingerprint : identity.Current?.GetValueOrDefault(r);
            var name = HandStampRoleName(r, split);
            // A new member, an equal fingerprint, or a change shown as short old and new
            // fingerprints. The new one reads "after build" while it is unknown.
            var sig = old is null ? CadTexts["Design.HandStamp.Identity.Confirm.NewMember"]
                : fp != null && fp == old.GeometryFingerprint ? CadTexts["Design.HandStamp.Identity.Confirm.SignatureSame"]
                : CadTexts.Format("Design.HandStamp.Identity.Confirm.SignatureChanged",
                    HandStampShortFingerprint(old.GeometryFingerprint), fp == null ? CadTexts["Design.HandStamp.Identity.Confirm.AfterBuild"] : HandStampShortFingerprint(fp));
            lines.Add(new(CadTexts.Format("Design.HandStamp.Identity.Confirm.SignatureOf", name), sig, "Design.HandStamp.Identity.Confirm.Signature." + r));
            // The shape row compares the saved mesh size with the size of the reused candidate.
            // Either side falls back to text when its mesh is missing or invalid.
            var fromValue = HandStampSavedSize(instance, r);
            var toValue = newResult is not null ? HandStampSavedSize(newResult, r) : null;
            var from = fromValue is null ? CadTexts["Design.HandStamp.Identity.Confirm.OldUnknown"] : CadTexts.Format("Design.HandStamp.Identity.Confirm.OldFromMesh", HstT3(fromValue));
            var to = toValue is null ? CadTexts["Design.HandStamp.Identity.Confirm.AfterBuild"] : HstT3(toValue);
            lines.Add(new(CadTexts.Format("Design.HandStamp.Identity.Confirm.ShapeOf", name), CadTexts.Format("Design.HandStamp.Identity.Confirm.ShapeValue", from, to), "Design.HandStamp.Identity.Confirm.Shape." + r));
        }
        lines.Add(new(CadTexts["Design.HandStamp.Identity.Confirm.Versions"],
            CadTexts.Format("Design.HandStamp.Identity.Confirm.VersionsValue", plan.InstanceFrom, plan.InstanceTo, string.Join(CadTexts["Design.HandStamp.Arg.ReadingSeparator"], plan.Members.Select(p => CadTexts.Format(p.Value.Closure ? "Design.HandStamp.Identity.Confirm.MemberIdentity" : "Design.HandStamp.Identity.Confirm.MemberVersion", HandStampRoleName(p.Key, split), p.Value.From, p.Value.To)))),
            "Design.HandStamp.Identity.Confirm.Versions"));
        lines.Add(new(CadTexts["Design.HandStamp.Identity.Confirm.Records"], CadTexts["Design.HandStamp.Identity.Confirm.RecordsValue"], "Design.HandStamp.Identity.Confirm.Records"));
        var choice = await AskHandStampAsync(CadTexts["Design.HandStamp.Identity.Confirm.Title"],
            CadTexts.Format("Design.HandStamp.Identity.Confirm.Body", _hstName),
            "confirm", CadTexts["Design.HandStamp.Identity.Confirm.Action"], [], lines, true, null);
        // A cancelled dialog, or an edit session replaced while the dialog was open, ends the flow
        // without a rebuild.
        if (choice != "confirm" || !ReferenceEquals(edit, _hstEdit)) return false;
        // Recomputes the token from the current panel values and committed instance. A different
        // token, or panel values that no longer match the draft, marks the confirmation as stale
        // and nothing is rebuilt.
        if (HandStampParameterResolver.MigrationToken(draft is null ? null : HandStampValues(), HandStampSavedSignatures(edit.Committed), edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0, HandStampSavedRevisions(edit.Committed)) != token
            || draft != null && HandStampParameterResolver.Canonical(HandStampValues()) != HandStampParameterResolver.Canonical(draft))
        { _hstPanel?.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Identity.Confirm.Stale"]); return false; }
        // The same token must not be written back twice.
        if (HandStampMigrationInFlight(instance.InstanceId, token)) return false;
        // The marker is cleared in finally only while it still holds this instance and token. A
        // marker set by a newer confirmation is left in place.
        _hstMigrationInFlight = (instance.InstanceId, token);
        try { await RebuildHandStampAsync(draft ?? instance.Parameters, how); }
        finally { if (HandStampMigrationInFlight(instance.InstanceId, token)) _hstMigrationInFlight = null; }
        // Success needs the same edit session and a committed instance whose identity is ready
        // after the rebuild.
        return ReferenceEquals(edit, _hstEdit) && edit.Committed is { } committed && HandStampIdentityOf(committed).Ready;
    }

    /// <summary>
    /// Shows the first 8 characters, or a dash for null or shorter strings.
    /// </summary>
    private static string? HandStampShortFingerprint(string? fingerprint)
        => fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

    /// <summary>
    /// Clears the identity block when there is no applied edit with a committed instance, or when
    /// its identity is already ready.
    /// </summary>
    private void RefreshHandStampIdentityBlock(TemplateSettingsViewModel vm)
    {
        if (_hstEdit is not { IsApplied: true } edit || edit.Committed is not { } instance
            || HandStampIdentityOf(instance) is not { Ready: false } identity)
        { vm.SetBlock("identity", null); return; }
        var block = HstBlock("identity");
        HstClear(block);
        // The banner is a danger notice for the "invalid" state and a warning otherwise. It
        // prefers the current problem text over the generic identity text.
        var notices = new List<DeskPlateNotice>
        {
            new(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                HandStampCurrentProblemText(instance) ?? HandStampIdentityText(identity), "Design.HandStamp.Identity.Banner"),
            new(PpNoticeKind.Info, CadTexts[identity.State == "invalid" ? "Design.HandStamp.Identity.CurrentRule" : "Design.HandStamp.Identity.BannerRule"], "Design.HandStamp.Identity.Rule"),
        };
        if (identity.SignatureMismatch) notices.Add(new(PpNoticeKind.Warning, CadTexts["Design.HandStamp.Identity.SigMismatchNote"], "Design.HandStamp.Identity.SigMismatch"));
        if (_hstAwait is not null) notices.Add(new(PpNoticeKind.Info, CadTexts["Design.HandStamp.Identity.DraftAwaiting"], "Design.HandStamp.Identity.Draft"));
        block.Notices = notices;
        // The confirm action is offered only when the identity is migratable or a draft is
        // awaiting confirmation.
        block.Actions = !identity.Migratable && _hstAwait is null ? [] :
        [
            new(CadTexts["Design.HandStamp.Identity.ConfirmAction"], new AsyncRelayCommand(ConfirmHandStampIdentityAsync), "Design.HandStamp.Identity.Confirm", "soft", ""),
        ];
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// Returns false unless the item exists with a frozen craft.hand-stamp template, a known role,
    /// a known generator version and a well-formed fingerprint. So only recognisable hand-stamp
    /// items can be marked invalid.
    /// </summary>
    internal static bool HandStampHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        if (item?.FrozenTemplate is not { } info || info.TemplateId != "craft.hand-stamp"
            || !HandStampTemplateDefinition.AllRoles.Contains(info.Role)
            || !HandStampGeometryRules.IsKnown(info.GeneratorVersion)
            || !HandStampParameterResolver.IsFingerprint(info.GeometryFingerprint))
        {
            return false;
        }
        // A frozen mesh is immutable, so its gate result is cached. Every mesh of the item is checked;
        // one failing mesh makes the whole item invalid.
        return document.Objects.Where(o => o.ItemId == itemId && o.MeshData != null).Select(o => o.MeshData!).ToArray()
            .Any(mesh => !HandStampFrozenMeshGate.GetValue(mesh,
                static m => new StrongBox<bool>(TorviNia.Geometry.Templates.HandStamp.HandStampGenerator.MeshPassesGate(m))).Value);
    }

    private string HandStampHistoricText()
        => CadTexts["Design.HandStamp.Frozen.Banner"];

    /// <summary>
    /// Returns null when the item is not historically invalid, despite the non-null return type.
    /// Callers must check for null.
    /// </summary>
    private DeskPlateItemCardViewModel HandStampFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        if (!HandStampHistoricGeometryInvalid(document, item.Id)) return null!;
        var info = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("Design.HandStamp.Card.Title", item.Name),
            Lines =
            [
                new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("Design.HandStamp.Frozen.SourceValue", HandStampRuleName(info.GeneratorVersion), info.GeometryFingerprint![..8]), "Design.HandStamp.Frozen.Source"),
                new(CadTexts["Design.HandStamp.Frozen.State"], CadTexts["Design.HandStamp.Tree.Tag.HistoricInvalid"], "Design.HandStamp.Frozen.StateValue"),
                new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.HandStamp.Frozen.ItemId"),
            ],
            Notices = [new(PpNoticeKind.Danger, HandStampHistoricText(), "Design.HandStamp.Frozen.Notice")],
        };
    }

    private string? HandStampFrozenBanner()
    {
        // The banner appears only when exactly one design item is selected.
        if (_selectedDesignItemIds is { Length: 1 } selected && HandStampHistoricGeometryInvalid(_session.Document, selected[0])) return HandStampHistoricText();
        return null;
    }

    /// <summary>
    /// Builds one output block for each selected item whose frozen geometry fails the gate. The
    /// same historic text serves as both cause arguments.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> HandStampFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = HandStampHistoricText();
        // Blocks are keyed by the item id of the part.
        var blocks = new List<TemplateOutputBlock>();
        blocks.AddRange((document.Items ?? []).Where(i => selected.Contains(i.Id) && HandStampHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "HandStamp", null, cause, cause, false)));
        return blocks;
    }
}
