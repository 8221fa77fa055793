/*
 * Validates and commits split-collar part-set candidates against the live session document. It
 * also works out version plans and the item-ID identity bookkeeping those commits rely on. A
 * ticket records the project load generation, project ID, input revision, edit session and a
 * member-map string. IsSplitCollarTicketCurrent tests these fields as a bool, while
 * EnsureSplitCollarTicket throws on the first one that does not match. CommitSplitCollar runs the
 * ticket, lock, migration and identity-conflict checks in that order before handing off to
 * CommitPartSet. The identity helpers gather IDs and claims from items, procedural nodes, assembly
 * occurrences and frozen source conditions, then filter conflicts down to one instance.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>Current admission under project generation, stable owner, input revision, and edit session.</summary>
    public bool IsSplitCollarTicketCurrent(SplitCollarTicket ticket, long inputRevision,
        Guid? editSession = null)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // A null editSession accepts any session. MemberMap is rebuilt from the live part set, so
        // the ticket stays current only while the structure key, output item IDs, result version
        // and member-ID hash match what the ticket captured.
        return ticket.ProjectGeneration == ProjectLoadGeneration
            && ticket.ProjectId == Document.ProjectId
            && ticket.InputRevision == inputRevision
            && (editSession is not Guid s || s == ticket.EditSession)
            && ticket.MemberMap == SplitCollarMemberMap(ticket.InstanceId);
    }

    /// <summary>Re-checks ownership and semantic identity, then commits as one replay round.</summary>
    public bool CommitSplitCollar(SplitCollarCandidate candidate, long inputRevision,
        Func<bool>? stillEligible = null, Guid? editIdentity = null, Guid? editSession = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Writability is checked before the ticket. A stale ticket throws here instead of
        // returning false.
        EnsureWritable();
        EnsureSplitCollarTicket(candidate.Ticket, inputRevision, editSession);
        // NoChange is tested only after the ticket passes, so an unchanged but stale candidate
        // still throws rather than returning false.
        if (candidate.NoChange) return false;
        // The lock check runs only when the candidate has a Previous instance, and it is given the
        // role of every output the candidate will produce.
        if (candidate.Previous is not null)
        {
            Guid id = candidate.Instance.InstanceId;
            IReadOnlyList<string> ids = [.. candidate.Instance.Outputs.Select(o => o.Role)];
            if (GetSplitCollarLockBlock(id, ids) is { } blocked) throw LockBlocked(blocked);
        }
        // This branch reads candidate.Previous with the null-forgiving operator, so it needs
        // AwaitingMigration to come with a Previous instance.
        if (candidate.AwaitingMigration)
            throw new PartSetBlockedException(SplitCollarIdentityBlockCode,
                SplitCollarSessionText.T("ses.commit.migration", candidate.Previous!.SuiteName,
                    SplitCollarParameterResolver.IdentityWhy(SplitCollarGenerator.Identity(candidate.Previous))));
        // Conflicts are computed on the candidate's document, not the session Document, and are
        // narrowed to claims touching this instance.
        IReadOnlyList<SplitCollarIdConflict>? conflicts = SplitCollarIdentityConflicts(
            candidate.Document, candidate.Instance.InstanceId);
        if (conflicts is { Count: > 0 })
            throw new PartSetBlockedException(SplitCollarIdentityBlockCode,
                SplitCollarConflictText("ses.commit.identity", candidate.Instance.SuiteName, conflicts));
        // A fresh edit identity is generated when none is supplied, and eligibility defaults to
        // always true.
        CommitPartSet(candidate.Instance, candidate.Document, editIdentity ?? Guid.NewGuid(),
            stillEligible ?? (static () => true));
        return true;
    }

    /// <summary>Whether the candidate document was prepared from the current session document.</summary>
    public bool IsSplitCollarCandidateCurrent(SplitCollarCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The candidate is matched by reference through _templateCandidateSources. A document that
        // was never recorded there, or was prepared from an earlier session document, is not
        // current.
        CadDocument? document = candidate.Document;
        return document is not null
            && _templateCandidateSources.TryGetValue(document, out CadDocument? source)
            && ReferenceEquals(source, Document);
    }

    public async Task<SplitCollarCandidate> UpdateSplitCollarAsync(SplitCollarUpdate update,
        CancellationToken token = default)
    {
        // ConfigureAwait(true) resumes on the captured context, so the commit that follows runs
        // there.
        SplitCollarCandidate candidate = await PrepareSplitCollarAsync(update, token).ConfigureAwait(true);
        return CommitSplitCollar(candidate, update.InputRevision, editSession: update.EditSession)
            ? candidate : candidate;
    }

    /// <summary>
    /// Picks which instance revisions are compared against. versionBase is used only if it is
    /// present, migration is not confirmed, it has the same instance ID and the split-collar
    /// template ID, and its role set equals both formal's and generated's. For example, base {a,b},
    /// formal {a,b} and generated {a,b} give versionBase, but generated {a,b,c} gives formal.
    /// </summary>
    internal static CadPartSetTemplateInstance SplitCollarVersionBasis(
        CadPartSetTemplateInstance formal, CadPartSetTemplateInstance generated,
        bool migrationConfirmed, CadPartSetTemplateInstance? versionBase)
    {
        ArgumentNullException.ThrowIfNull(formal);
        ArgumentNullException.ThrowIfNull(generated);
        // Roles are sorted ordinally so output order does not matter. Duplicates are kept, so
        // repeated roles must also match in count.
        static IEnumerable<string> Roles(CadPartSetTemplateInstance i) =>
            i.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal);
        if (versionBase is null || migrationConfirmed
            || versionBase.InstanceId != formal.InstanceId
            || versionBase.TemplateId != "engineering-parts.split-collar"
            || !Roles(versionBase).SequenceEqual(Roles(formal), StringComparer.Ordinal)
            || !Roles(versionBase).SequenceEqual(Roles(generated), StringComparer.Ordinal))
            return formal;
        return versionBase;
    }

    /// <summary>
    /// Returns the role's index in AllPrintRoles. If a role is listed twice the later index wins.
    /// An unknown role gets int.MaxValue, so it sorts after every known role and the ThenBy in the
    /// member map then orders such roles by name.
    /// </summary>
    private static int SplitCollarRoleOrder(string role)
    {
        int i = -1;
        for (var j = 0; j < SplitCollarTemplateDefinition.AllPrintRoles.Count; j++)
            if (SplitCollarTemplateDefinition.AllPrintRoles[j] == role) i = j;
        return i < 0 ? int.MaxValue : i;
    }

    /// <summary>
    /// The member map has the form structureKey|role:itemId,...|v&lt;version&gt;|m&lt;hash&gt;. An
    /// instance missing from PartSets yields an empty string.
    /// </summary>
    private string SplitCollarMemberMap(Guid instanceId)
    {
        CadPartSetTemplateInstance? instance = PartSets.FirstOrDefault(
            x => x.Instance.InstanceId == instanceId)?.Instance;
        if (instance is null) return "";
        // Without a mem.ids parameter the fixed text "#none" is hashed, so the member segment is
        // still well formed.
        string text = instance.Parameters.TryGetValue("mem.ids",
                out var memberIds)
            ? memberIds.ToInvariantString() : "#none";
        // Only the first 16 lowercase hex characters (64 bits) of the SHA-256 of the UTF-8 text
        // are kept.
        string memberHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
        return SplitCollarParameterResolver.StructureKey(instance.Parameters) + "|"
            + string.Join(",", instance.Outputs.OrderBy(o => SplitCollarRoleOrder(o.Role))
                .ThenBy(o => o.Role, StringComparer.Ordinal).Select(o => o.Role + ":" + o.ItemId.ToString("N")))
            + "|v" + instance.ResultVersion.ToString(CultureInfo.InvariantCulture) + "|m" + memberHash;
    }

    /// <summary>
    /// Checks run in the order project, edit session, input revision, member map, and the first
    /// failure chooses the stale message key.
    /// </summary>
    private void EnsureSplitCollarTicket(SplitCollarTicket ticket, long inputRevision, Guid? editSession)
    {
        if (ticket.ProjectGeneration != ProjectLoadGeneration || ticket.ProjectId != Document.ProjectId)
            throw new SplitCollarStaleResultException(
                SplitCollarSessionText.T("ses.stale.project", []));
        if (editSession is Guid s && s != ticket.EditSession)
            throw new SplitCollarStaleResultException(
                SplitCollarSessionText.T("ses.stale.session", []));
        if (ticket.InputRevision != inputRevision)
            throw new SplitCollarStaleResultException(
                SplitCollarSessionText.T("ses.stale.input", []));
        if (ticket.MemberMap != SplitCollarMemberMap(ticket.InstanceId))
            throw new SplitCollarStaleResultException(
                SplitCollarSessionText.T("ses.stale.members", []));
    }

    private static PartSetBlockedException LockBlocked(SplitCollarLockBlock block) =>
        new("B-LOCKED-MEMBER", block.Message) { Data = { ["Brinelor.SplitCollar.LockBlock"] = block } };

    /// <summary>
    /// Builds a candidate in which formal fills both instance slots. Its plan keeps formal's result
    /// version twice and maps each role to its revision (1 when unset) twice with false. The two
    /// string lists are empty and no member changes are recorded.
    /// </summary>
    private static SplitCollarCandidate Unchanged(SplitCollarTicket ticket,
        CadPartSetTemplateInstance formal) => new(
            ticket, formal, formal, null,
            new SplitCollarVersionPlan(formal.ResultVersion, formal.ResultVersion,
                formal.Outputs.ToDictionary(o => o.Role,
                    o => ((o.Revision ?? 1), (o.Revision ?? 1), false), StringComparer.Ordinal),
                Array.Empty<string>(), Array.Empty<string>(), false),
            SplitCollarMemberSet.Of(formal), SplitCollarParameterResolver.NoMemberChanges);

    private static SplitCollarVersionPlan SplitCollarPlan(CadPartSetTemplateInstance? formal,
        CadPartSetTemplateInstance generated, SplitCollarMemberSet source, SplitCollarMemberPlan members,
        bool migrationConfirmed, CadPartSetTemplateInstance? versionBase)
    {
        // With no formal instance, the plan starts from version 0 with the change flag true, and
        // every generated role gets a null revision and true.
        if (formal is null) return SplitCollarParameterResolver.VersionPlan(0, true, false,
            generated.Outputs.ToDictionary(o => o.Role,
                _ => ((int?)null, true, false), StringComparer.Ordinal), null, null);
        CadPartSetTemplateInstance extent = SplitCollarVersionBasis(
            formal, generated, migrationConfirmed, versionBase);
        var roles = new Dictionary<string, (int?, bool, bool)>(StringComparer.Ordinal);
        foreach (CadPartSetTemplateOutput next in generated.Outputs)
        {
            // A role present in the basis keeps its revision (default 1). It counts as changed
            // when the old geometry fingerprint differs, or, if the old output has no geometry
            // fingerprint, when the mesh fingerprint differs.
            CadPartSetTemplateOutput? old = extent.Output(next.Role);
            if (old is not null)
            {
                bool changed = old.GeometryFingerprint is { } oldFingerprint
                    ? oldFingerprint != next.GeometryFingerprint
                    : old.MeshFingerprint != next.MeshFingerprint;
                roles[next.Role] = (old.Revision ?? 1, changed, migrationConfirmed);
            }
            else if (source.Table.DormantPrint.TryGetValue(next.Role, out SplitCollarDormantPrintMember? dormant))
                roles[next.Role] = (dormant.Version, dormant.Signature != next.GeometryFingerprint,
                    migrationConfirmed);
            else roles[next.Role] = (null, true, migrationConfirmed);
        }
        // Removed roles are measured against formal, even when versionBase was chosen as the
        // basis.
        var removed = formal.Outputs.Select(o => o.Role).Where(r => generated.Output(r) is null).ToList();
        return SplitCollarParameterResolver.VersionPlan(extent.ResultVersion,
            SplitCollarParameterResolver.Changes(extent.Parameters, generated.Parameters).Any,
            migrationConfirmed, roles, removed, members.Changes.PrintRestored);
    }

    /// <summary>Every template-created item ID: instances, outputs, multi children, and part-set outputs.</summary>
    public static IReadOnlyCollection<Guid> SplitCollarOccupiedIds(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A set is used, so an ID found in several places counts once.
        var ids = new HashSet<Guid>();
        foreach (CadDesignItem item in document.Items ?? [])
            ids.Add(item.Id);
        foreach (CadDesignItem item in document.Procedural?.BaseDocument.Items ?? [])
            ids.Add(item.Id);
        foreach (CadFeatureNode node in document.Procedural?.Program.Nodes ?? [])
        {
            if (node.Template is { } instance) ids.Add(instance.InstanceId);
            if (node.MultiTemplate is { } multi)
            {
                ids.Add(multi.InstanceId);
                foreach (CadMultiTemplateOutput output in multi.Outputs) ids.Add(output.ItemId);
            }
            if (node.PartSetTemplate is { } part)
            {
                ids.Add(part.InstanceId);
                foreach (CadPartSetTemplateOutput output in part.Outputs) ids.Add(output.ItemId);
                // Member-table IDs are added only for split-collar part sets whose table reads
                // with Ok status and a non-null table.
                if (part.TemplateId == "engineering-parts.split-collar"
                    && SplitCollarMemberTables.Read(part.Parameters) is
                    { Status: SplitCollarMemberTableStatus.Ok } reading && reading.Table is { } table)
                    foreach (Guid id in table.AllIds) ids.Add(id);
            }
        }
        foreach (CadPartOccurrence occurrence in document.Assembly?.Occurrences ?? [])
            ids.Add(occurrence.Id);
        // Read gives each item's condition; it counts only when Read reports Ok for that item.
        SplitCollarSourceCondition? condition;
        foreach (CadDesignItem item in document.Items ?? [])
        {
            IReadOnlyDictionary<string, string>? recorded = item.FrozenTemplate?.SourceConditions;
            if (recorded is { Count: > 0 }
                && SplitCollarSourceCondition.Read(recorded, out condition)
                    == SplitCollarSourceConditionStatus.Ok
                && Guid.TryParseExact(condition!.Identity.SourceInstance, "N", out Guid owner))
                ids.Add(owner);
        }
        // Guid.Empty is removed last, so unset IDs found anywhere above never count as occupied.
        ids.Remove(Guid.Empty);
        return ids;
    }

    /// <summary>
    /// Split-collar part sets claim through MemberClaims and also trace each output item to a
    /// print-member key. Other templates claim their instance and outputs directly. Items are
    /// claimed last, as PrintMember once per traced owner, or as a plain Item otherwise.
    /// </summary>
    public static IReadOnlyList<SplitCollarIdClaim> SplitCollarIdentityClaims(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var claims = new List<SplitCollarIdClaim>();
        var trace = new Dictionary<Guid, List<(string Key, string Path)>>();
        foreach (CadFeatureNode node in document.Procedural?.Program.Nodes ?? [])
        {
            if (node.Template is { } instance)
                claims.Add(new(instance.InstanceId, SplitCollarIdentityPool.InstanceKey(instance.InstanceId),
                    SplitCollarIdOwnerKind.Instance, SplitCollarParameterResolver.Phrase("claim.instance", node.Name)));
            if (node.MultiTemplate is { } multi)
            {
                claims.Add(new(multi.InstanceId, SplitCollarIdentityPool.InstanceKey(multi.InstanceId),
                    SplitCollarIdOwnerKind.Instance, SplitCollarParameterResolver.Phrase("claim.instance", node.Name)));
                foreach (CadMultiTemplateOutput output in multi.Outputs)
                    claims.Add(new(output.ItemId, SplitCollarIdentityPool.ItemKey(output.ItemId),
                        SplitCollarIdOwnerKind.Item, SplitCollarSessionText.T("ses.claim.item", output.Key)));
            }
            if (node.PartSetTemplate is not { } part) continue;
            if (part.TemplateId != "engineering-parts.split-collar")
            {
                claims.Add(new(part.InstanceId, SplitCollarIdentityPool.InstanceKey(part.InstanceId),
                    SplitCollarIdOwnerKind.Instance, SplitCollarParameterResolver.Phrase("claim.instance", part.SuiteName)));
                foreach (CadPartSetTemplateOutput output in part.Outputs)
                    claims.Add(new(output.ItemId, SplitCollarIdentityPool.ItemKey(output.ItemId),
                        SplitCollarIdOwnerKind.Item, SplitCollarSessionText.T("ses.claim.item", output.Name)));
                continue;
            }
            SplitCollarMemberTableRead read = SplitCollarMemberTables.Read(part.Parameters);
            var byRole = new Dictionary<string, Guid>(StringComparer.Ordinal);
            // TryAdd keeps the first item ID when two outputs share a role.
            foreach (CadPartSetTemplateOutput output in part.Outputs)
                byRole.TryAdd(output.Role, output.ItemId);
            claims.AddRange(SplitCollarParameterResolver.MemberClaims(part.InstanceId,
                part.SuiteName, byRole, read.Table ?? SplitCollarMemberTable.Empty));
            foreach (CadPartSetTemplateOutput output in part.Outputs)
                (trace.TryGetValue(output.ItemId, out List<(string Key, string Path)>? list) ? list
                    : trace[output.ItemId] = []).Add((
                    SplitCollarIdentityPool.PrintMemberKey(part.InstanceId, output.Role),
                    SplitCollarParameterResolver.Phrase("claim.print", part.SuiteName,
                        SplitCollarTemplateDefinition.RoleName(output.Role))));
        }
        foreach (CadDesignItem item in document.Items ?? [])
        {
            // A traced item gets no plain Item claim, only its print-member claims.
            if (trace.TryGetValue(item.Id, out List<(string Key, string Path)>? owners))
                foreach ((string key, string path) in owners)
                    claims.Add(new(item.Id, key, SplitCollarIdOwnerKind.PrintMember, path));
            else claims.Add(new(item.Id, SplitCollarIdentityPool.ItemKey(item.Id),
                SplitCollarIdOwnerKind.Item, SplitCollarSessionText.T("ses.claim.item", item.Name)));
        }
        return claims;
    }

    /// <summary>All identity conflicts, or only those touching the given instance and its members.</summary>
    public static IReadOnlyList<SplitCollarIdConflict>? SplitCollarIdentityConflicts(
        CadDocument document, Guid? instanceId = null)
    {
        IReadOnlyList<SplitCollarIdConflict> all = SplitCollarIdentityPool.Cross(
            SplitCollarIdentityClaims(document));
        // Without an instance ID, every conflict found across all claims is returned unfiltered.
        if (instanceId is not Guid id) return all;
        string exact = id.ToString("N", CultureInfo.InvariantCulture);
        string instanceKey = SplitCollarIdentityPool.InstanceKey(id);
        // A conflict is kept if any of its claims is this instance's key or starts with "member:"
        // or "purchased:" followed by the instance ID in "N" form and a colon. For example, with
        // ID N-form abc…, the key "member:abc…:x" matches.
        IReadOnlyList<SplitCollarIdConflict> focused = [.. all.Where(
            c => c.Claims.Any(a => a.ObjectKey == instanceKey
                || a.ObjectKey.StartsWith("member:" + exact + ":", StringComparison.Ordinal)
                || a.ObjectKey.StartsWith("purchased:" + exact + ":", StringComparison.Ordinal)))];
        return focused;
    }

}
