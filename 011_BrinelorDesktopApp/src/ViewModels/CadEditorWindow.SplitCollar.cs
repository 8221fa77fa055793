/*
 * Works out and shows the identity and migration state of split-collar template instances in the
 * CAD editor. It blocks freezing or output of instances that have save or current problems, and
 * builds the identity notice block with its confirm action. It also runs the migration
 * confirmation sheet and formats the texts for member lists and frozen item cards. The confirm
 * path goes from ConfirmSplitCollarIdentityAsync, through an optional rebuild, into
 * ConfirmSplitCollarMigrationAsync. That method computes a basis token, asks the user, checks the
 * token again and then rebuilds. These steps share _sclEdit, _sclAwait, _sclPanel and
 * _sclMigrationInFlight, and after each await they check again that the edit they started with is
 * still current.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Instance id and token of the migration rebuild now running, or null. A request with the same
    /// pair is refused while it is set.
    /// </summary>
    private (Guid InstanceId, string Token)? _sclMigrationInFlight;

    /// <summary>
    /// Non-split-collar instances are never blocked (null). Otherwise the text is built from the
    /// second item of the freeze problem, if there is one.
    /// </summary>
    internal string? SplitCollarFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "engineering-parts.split-collar")
            return null;
        var problem = CadDesignSession.SplitCollarFreezeProblem(_session.Document, instance);
        return problem is null ? null : SplitCollarArgumentText(problem.Value.Item2);
    }

    /// <summary>
    /// Makes one block for each selected output of a split-collar instance that has a problem. The
    /// same problem text is passed as both message arguments.
    /// </summary>
    internal IReadOnlyList<TemplateOutputBlock> SplitCollarIdentityOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var blocks = new List<TemplateOutputBlock>();
        foreach (var host in _session.PartSets.Where(x =>
                     x.Instance.TemplateId == "engineering-parts.split-collar"))
        {
            var instance = host.Instance;
            var outputs = instance.Outputs.Where(output => selected.Contains(output.ItemId)).ToArray();
            // Instances with no selected outputs add nothing.
            if (outputs.Length == 0)
                continue;
            string? problem = SplitCollarSaveProblemText(instance);
            if (problem is null)
            {
                // A save problem takes priority. With neither a save problem nor a current
                // problem, the instance's outputs are not blocked.
                if (SplitCollarCurrentProblemText(instance) is not { } invalid)
                    continue;
                problem = SclF("Design.SplitCollar.Output.IdentityBlocked", invalid);
            }
            foreach (var output in outputs)
                blocks.Add(SplitCollarOutputBlockFor(
                    output.ItemId, output.Name, null, problem, problem, false));
        }
        return blocks;
    }


    /// <summary>
    /// Does nothing unless an applied edit with a committed instance and a panel exist and the
    /// committed identity needs migration.
    /// </summary>
    public async Task ConfirmSplitCollarIdentityAsync()
    {
        var edit = _sclEdit;
        if (edit is null || !edit.IsApplied || edit.Committed is not { } committed || _sclPanel is null)
            return;
        var state = SplitCollarIdentityOf(committed);
        if (!SplitCollarNeedsMigration(state))
            return;
        // Draft errors stop the confirmation and move focus to the first error instead.
        if (edit.DraftErrors.Count > 0)
        {
            SplitCollarLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // If the panel values match the committed input, the migration is confirmed on the
        // committed parameters, with no draft.
        if (SplitCollarSameInput(SplitCollarValues(), committed))
        {
            await ConfirmSplitCollarMigrationAsync("confirm", null);
            return;
        }

        // Otherwise the current result is rebuilt when it can't be used. The awaited pair is then
        // confirmed as an "edit" migration, but only if the rebuild left this same edit current
        // and its candidate is the awaited instance.
        if (!edit.CanUseCurrentResult)
            await RebuildSplitCollarAsync(null);
        if (ReferenceEquals(edit, _sclEdit) && _sclAwait is { } awaiting
            && ReferenceEquals(edit.Candidate, awaiting.C.Instance))
        {
            await ConfirmSplitCollarMigrationAsync("edit", awaiting.A);
        }
    }

    // Short signature suffix for the confirmation prompt.
    private static string SplitCollarShortFingerprint(string? fingerprint) =>
        fingerprint is { Length: >= 8 } text ? text[..8] : "—";

    // A migration is confirmed against the basis computed now from the
    // current instance; if that basis moved while the sheet was open, the write
    // is refused (see ConfirmSplitCollarMigrationAsync).
    private static (Dictionary<string, string?> Fingerprints, Dictionary<string, int> Revisions) SplitCollarMigrationBasis(
        CadPartSetTemplateInstance instance) =>
        (instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal),
         instance.Outputs.ToDictionary(o => o.Role,
             o => o.Revision ?? 1, StringComparer.Ordinal));

    // The migration sheet. `how` is "confirm" for an explicit write and "edit"
    // when the confirmation carries the awaited draft parameters.
    private async Task<bool> ConfirmSplitCollarMigrationAsync(
        string? how,
        IReadOnlyDictionary<string, TemplateParameterValue>? draft)
    {
        // Returns false when there is nothing to confirm, and true only when the rebuild leaves a
        // ready identity.
        if (_sclEdit is not { } edit || edit.Committed is not { } committed
            || _sclPanel is null)
            return false;
        var state = SplitCollarIdentityOf(committed);
        // Without a draft, only a migratable state can proceed. With a draft, a state that is not
        // migratable may still proceed.
        if (!SplitCollarNeedsMigration(state) || (!state.Migratable && draft is null))
            return false;
        var (fingerprints, revisions) = SplitCollarMigrationBasis(committed);
        // The token ties together the draft, fingerprints, versions and revisions seen now. It is
        // used to spot a duplicate migration already in flight, and again after the sheet closes
        // to detect that anything moved.
        var observedToken = SplitCollarParameterResolver.MigrationToken(
            draft,
            fingerprints, committed.GeneratorVersion, committed.ResultVersion, revisions);
        if (SplitCollarMigrationInFlight(committed.InstanceId, observedToken))
            return false;

        // The awaited candidate is used only when the draft has the same meaning as the awaited
        // parameters. Otherwise the produced fingerprints for the draft are null, so every member
        // counts as changed.
        var candidate = draft is not null && _sclAwait is { } awaiting
            && SplitCollarParameterResolver.SameSemantics(
                awaiting.A, draft, null, null)
            ? awaiting.C.Instance : null;
        var effective = draft ?? committed.Parameters;
        // An unreadable or missing member table falls back to the empty table.
        var tableOfCommitted = SplitCollarMemberTables.Read(committed.Parameters).Table
            ?? SplitCollarMemberTable.Empty;
        var changed = new Dictionary<string, bool>(StringComparer.Ordinal);
        // A role counts as changed unless both fingerprints are known and equal. For example,
        // produced "a1b2…" with before "a1b2…" gives false, and produced null always gives true.
        foreach (var role in SplitCollarParameterResolver.PrintMembers(effective))
        {
            var produced = draft is null
                ? (state.Current is null ? null : state.Current.GetValueOrDefault(role))
                : candidate?.Output(role)?.GeometryFingerprint;
            // A role with no current output takes its earlier signature from the dormant print
            // entry of the member table.
            var before = committed.Output(role)?.GeometryFingerprint
                ?? tableOfCommitted.DormantPrint.GetValueOrDefault(role)?.Signature;
            changed[role] = produced is null || before is null || produced != before;
        }
        // The version plan is only previewed here for the sheet. It computes the instance and
        // member version moves from the per-role changed flags.
        var preview = SplitCollarParameterResolver.VersionPlanFor(
            committed.ResultVersion,
            revisions,
            tableOfCommitted,
            committed.Parameters,
            effective,
            changed);
        var lines = new List<DeskPlateLine>
        {
            new(SclT("Design.SplitCollar.Identity.Confirm.Rule"),
                SplitCollarIdentityText(state),
                "Design.SplitCollar.Identity.Confirm.Rule") { WrapLabel = true }
        };
        foreach (var role in SplitCollarParameterResolver.PrintMembers(effective))
        {
            var output = committed.Output(role);
            var produced = draft is null
                ? (state.Current is null ? null : state.Current.GetValueOrDefault(role))
                : candidate?.Output(role)?.GeometryFingerprint;
            // The member wording picks one of three cases. A role with no committed output is new.
            // An equal produced fingerprint is the same. Otherwise the old and new 8-character
            // prefixes are shown, or the after-build text when the new fingerprint is not known
            // yet.
            var change = output is null ? SclT("Design.SplitCollar.Identity.Confirm.NewMember")
                : produced is not null && produced == output.GeometryFingerprint
                    ? SclT("Design.SplitCollar.Identity.Confirm.SignatureSame")
                    : SclF("Design.SplitCollar.Identity.Confirm.SignatureChanged",
                        SplitCollarShortFingerprint(output.GeometryFingerprint),
                        produced is null
                            ? SclT("Design.SplitCollar.Identity.Confirm.AfterBuild")
                            : SplitCollarShortFingerprint(produced));
            lines.Add(new DeskPlateLine(SclF(
                "Design.SplitCollar.Identity.Confirm.SignatureOf",
                SplitCollarRoleName(role)),
                change, "Design.SplitCollar.Identity.Confirm.Signature." + role)
            { WrapLabel = true });
        }
        // Each member in the plan is shown with the identity or version template, chosen by its
        // third tuple item, and filled with its first two items.
        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Identity.Confirm.Versions"),
            SclF("Design.SplitCollar.Identity.Confirm.VersionsValue",
                preview.InstanceFrom, preview.InstanceTo,
                string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), preview.Members.Select(member =>
                    SclF(member.Value.Item3
                        ? "Design.SplitCollar.Identity.Confirm.MemberIdentity"
                        : "Design.SplitCollar.Identity.Confirm.MemberVersion",
                        SplitCollarRoleName(member.Key),
                        member.Value.Item1, member.Value.Item2)))),
            "Design.SplitCollar.Identity.Confirm.Versions") { WrapLabel = true });
        var memberSetNow = Brinelor.Desktop.Cad.SplitCollarMemberSet.Of(committed);
        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Identity.Confirm.Members"),
            SplitCollarMemberListText(memberSetNow),
            "Design.SplitCollar.Identity.Confirm.Members") { WrapLabel = true });
        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Identity.Confirm.Records"),
            SclT("Design.SplitCollar.Identity.Confirm.RecordsValue"),
            "Design.SplitCollar.Identity.Confirm.Records") { WrapLabel = true });
        // Only a reply of "confirm" goes on to write.
        var reply = await AskSplitCollarAsync(
            SclT("Design.SplitCollar.Identity.Confirm.Title"),
            SclF("Design.SplitCollar.Identity.Confirm.Body", _sclName),
            "confirm", SclT("Design.SplitCollar.Identity.Confirm.Action"), [], lines);
        // The edit may have been replaced or lost its committed instance during the await, and
        // then nothing is written.
        if (reply != "confirm" || !ReferenceEquals(edit, _sclEdit) || edit.Committed is not { } moved)
            return false;
        // The token is rebuilt from the instance committed now. For a draft it uses the panel
        // values as they are now, so any edit or geometry change made while the sheet was open
        // gives a different token and a stale status.
        var (movedFingerprints, movedRevisions) = SplitCollarMigrationBasis(moved);
        if (SplitCollarParameterResolver.MigrationToken(
                draft is null ? null : SplitCollarValues(),
                movedFingerprints, moved.GeneratorVersion, moved.ResultVersion,
                movedRevisions) != observedToken
            || draft is not null && !SplitCollarParameterResolver.SameSemantics(
                SplitCollarValues(), draft, null, null))
        {
            _sclPanel?.SetLocalizedStatus(() => SclT("Design.SplitCollar.Identity.Confirm.Stale"));
            return false;
        }

        // Checked again because another migration with the same basis may have started while the
        // sheet was open.
        if (SplitCollarMigrationInFlight(committed.InstanceId, observedToken))
            return false;
        _sclMigrationInFlight = (committed.InstanceId, observedToken);
        try
        {
            // The marker is set before the rebuild is awaited, so a second request with the same
            // instance and token is refused during that await.
            await RebuildSplitCollarAsync(draft ?? committed.Parameters, how);
        }
        finally
        {
            // The marker is cleared only if it still holds this pair, so a marker set by a newer
            // migration is left in place.
            if (SplitCollarMigrationInFlight(committed.InstanceId, observedToken))
                _sclMigrationInFlight = null;
        }
        // Success requires that the same edit is still current and its new committed identity
        // reports Ready.
        return ReferenceEquals(edit, _sclEdit) && edit.Committed is { } done
            && SplitCollarIdentityOf(done).Ready;
    }

    // One member as text: its role's name and the short id of its item (the host messages' "role
    // number" form).
    private static string Token(string role, Guid itemId) =>
        SplitCollarRoleName(role) + " " + SplitCollarParameterResolver.ShortId(itemId);

    // The member set as text: active print members, purchased members and,
    // when any exist, the dormant print and purchased members.
    internal static string SplitCollarMemberListText(SplitCollarMemberSet members)
    {
        // A null member set throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(members);
        // Each pair becomes a role name followed by the short item id, and the pairs are joined
        // with the list separator.
        static string Pairs(IEnumerable<KeyValuePair<string, Guid>> pairs) =>
            string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"),
                pairs.Select(p => Token(p.Key, p.Value)));
        var clauses = new List<string>
        {
            SclF("Design.SplitCollar.Members.Print", Pairs(members.ActivePrint)),
            SclF("Design.SplitCollar.Members.Purchased", Pairs(members.Table.Purchased))
        };
        // The dormant clause appears only when either dormant map has entries. Dormant print
        // entries take their item id from the stored value.
        if (members.Table.DormantPrint.Count > 0 || members.Table.DormantPurchased.Count > 0)
            clauses.Add(SclF("Design.SplitCollar.Members.Dormant",
                string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"),
                    members.Table.DormantPrint.Select(p => Token(p.Key, p.Value.ItemId))
                        .Concat(members.Table.DormantPurchased.Select(p => Token(p.Key, p.Value))))));
        return string.Join(SclT("Design.SplitCollar.Arg.ClauseSeparator"), clauses);
    }

    /// <summary>
    /// The save problem is preferred over the current problem. With no applied committed edit, or
    /// no problem at all, the identity block is removed.
    /// </summary>
    private void RefreshSplitCollarIdentityBlock(TemplateSettingsViewModel vm)
    {
        if (_sclEdit is not { IsApplied: true, Committed: { } committed }
            || (SplitCollarSaveProblemText(committed) ?? SplitCollarCurrentProblemText(committed)) is not { } text)
        {
            vm.SetBlock("identity", null);
            return;
        }

        var state = SplitCollarIdentityOf(committed);
        var report = SplitCollarIdentityReportOf(committed);
        // Invalid, ready, conflicted or unreadable-table states show a danger banner, and all
        // other states a warning. The rule notice checks conflict first, then the terminal case.
        var terminal = state.State == "invalid" || state.Ready || report.Conflicted
            || !report.MemberTableReadable;
        var block = SclBlock("identity");
        SclClear(block, false, false, false);
        block.Notices = new[]
        {
            new DeskPlateNotice(terminal ? PpNoticeKind.Danger : PpNoticeKind.Warning, text, "Design.SplitCollar.Identity.Banner"),
            new DeskPlateNotice(PpNoticeKind.Info,
                SclT(report.Conflicted ? "Design.SplitCollar.Identity.ConflictRule"
                  : terminal ? "Design.SplitCollar.Identity.CurrentRule"
                             : "Design.SplitCollar.Identity.BannerRule"),
                "Design.SplitCollar.Identity.Rule")
        };
        // An awaited draft adds one more info notice at the end.
        if (_sclAwait is not null)
            block.Notices = block.Notices.Append(new DeskPlateNotice(
                PpNoticeKind.Info, SclT("Design.SplitCollar.Identity.DraftAwaiting"),
                "Design.SplitCollar.Identity.Draft")).ToArray();
        // The confirm action appears only when migration is needed and either the state is
        // migratable or a draft is awaited, which matches the checks inside the confirm path.
        block.Actions = SplitCollarNeedsMigration(state) && (state.Migratable || _sclAwait is not null)
            ? new[] { new DeskPlateAction(SclT("Design.SplitCollar.Identity.ConfirmAction"),
                new AsyncRelayCommand(ConfirmSplitCollarIdentityAsync),
                "Design.SplitCollar.Identity.Confirm", "soft") }
            : Array.Empty<DeskPlateAction>();
        vm.SetBlock("identity", block);
    }

    // A frozen print member with a valid recorded signature whose mesh on the
    // bed no longer passes the generator's gate.
    internal static bool SplitCollarHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        // Returns false unless the item exists and is frozen from a split-collar print role with a
        // valid fingerprint.
        if (document.Items?.FirstOrDefault(i => i.Id == itemId) is not
            { FrozenTemplate: { } frozen }
            || frozen.TemplateId != "engineering-parts.split-collar"
            || !SplitCollarTemplateDefinition.IsPrintRole(frozen.Role)
            || !SplitCollarParameterResolver.IsFingerprint(frozen.GeometryFingerprint))
            return false;
        // True if any mesh bound to the item fails the generator gate. An item with no meshes
        // gives false.
        return document.Objects.Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!).ToArray().Any(mesh =>
                !SplitCollarGenerator.MeshPassesGate(mesh));
    }

    private static string SplitCollarHistoricText() =>
        SclT("Design.SplitCollar.Frozen.Banner");

    // The card shown for a frozen split-collar item.
    internal DeskPlateItemCardViewModel? SplitCollarFrozenItemCard(
        CadDocument document, CadDesignItem item)
    {
        // Non-split-collar frozen items, and items that are not frozen, get no card.
        if (item.FrozenTemplate is not { TemplateId: "engineering-parts.split-collar" } frozen)
            return null;
        var historic = SplitCollarHistoricGeometryInvalid(document, item.Id);
        var fingerprint = frozen.GeometryFingerprint;
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], SclF(
                "Design.SplitCollar.Frozen.SourceValue",
                SplitCollarRuleName(frozen.GeneratorVersion),
                SplitCollarTemplateDefinition.IsPrintRole(frozen.Role)
                    ? SplitCollarRoleName(frozen.Role) : frozen.Role,
                fingerprint is { Length: >= 8 } shorts ? shorts[..8] : "—"),
                "Design.SplitCollar.Frozen.Source") { WrapLabel = true },
            new(SclT("Design.SplitCollar.Frozen.State"),
                SclT(historic ? "Design.SplitCollar.Tree.Tag.HistoricInvalid"
                  : "Design.SplitCollar.Frozen.StateFrozen"),
                "Design.SplitCollar.Frozen.StateValue") { WrapLabel = true }
        };
        var notices = new List<DeskPlateNotice>();
        // Invalid historic geometry replaces the usual info rule notice with a danger notice.
        if (historic)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                SplitCollarHistoricText(), "Design.SplitCollar.Frozen.Notice"));
        else
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                SclT("Design.SplitCollar.Frozen.Rule"), "Design.SplitCollar.Frozen.Rule"));
        // AddSplitCollarFrozenCardLines can append to both the lines and the notices. The item id
        // line is added after it, so it comes last.
        AddSplitCollarFrozenCardLines(document, item, lines, notices);
        // The "N" format gives 32 hex digits, of which the first 8 are shown.
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
            "Design.SplitCollar.Frozen.ItemId"));
        return new DeskPlateItemCardViewModel
        {
            Title = SclF("Design.SplitCollar.Card.Title", item.Name),
            Lines = lines,
            Notices = notices
        };
    }
}
