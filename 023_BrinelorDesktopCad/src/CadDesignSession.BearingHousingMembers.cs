/*
 * Keeps a bearing housing's template instance and its member items in step. The checks here find
 * broken member sets, unready generation identities and locked members, and
 * AssignBearingHousingMembers maps each role to a kept or new item id. An update runs in two
 * steps. PrepareBearingHousingAsync builds a candidate tied to a ticket and records the live
 * Document it came from. CommitBearingHousing then rechecks write access, the ticket, locks and
 * migration before CommitPartSet writes it. A ticket goes stale when the project is reloaded or
 * replaced, the input revision moves on, or the instance's member map changes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Looks only at the first connection whose child is childId. It is true when either of that
    /// connection's two anchors is flagged for review, and false when the child has no connection.
    /// </summary>
    public static bool IsConnectionReviewPending(CadAssembly assembly, Guid childId)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var link = assembly.Connections.FirstOrDefault(x => x.ChildId == childId);
        return link is not null
            && assembly.Anchors.Any(a => a.RequiresReview
                && (a.Id == link.ParentAnchorId || a.Id == link.ChildAnchorId));
    }

    /// <summary>
    /// Returns null for other templates and for a sound member set; otherwise it returns a message
    /// naming the suite and the offending roles. A set is sound when every role from the parameters
    /// has an output whose item still exists, no output has a role outside that list, and the
    /// output count equals the role count. The count test catches a repeated role: roles a,b with
    /// outputs a,a,b have nothing missing or extra, but 3 ≠ 2.
    /// </summary>
    public static string BearingHousingMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "engineering-parts.bearing-housing")
        {
            return null;
        }

        var roles = BearingHousingParameterResolver.Members(instance.Parameters);
        var structure = BearingHousingParameterResolver.Structure(instance.Parameters);
        // A document with no item list counts as having no items, so every role then reads as
        // missing.
        var present = (document.Items ?? Enumerable.Empty<CadDesignItem>())
            .Select(i => i.Id)
            .ToHashSet();
        var missing = roles.Where(r =>
        {
            var output = instance.Output(r);
            return output is null || output.ItemId == Guid.Empty || !present.Contains(output.ItemId);
        }).ToList();
        var extra = instance.Outputs
            .Where(o => !roles.Contains(o.Role, StringComparer.Ordinal))
            .Select(o => o.Role)
            .ToList();
        if (missing.Count == 0 && extra.Count == 0 && instance.Outputs.Count == roles.Count)
        {
            return null;
        }

        string Names(IEnumerable<string> list)
            => string.Join("、", list.Select(r => BearingHousingTemplateDefinition.RoleName(r, structure)));

        // Missing members are reported before extra ones. When neither applies, only the count
        // differs, and the message lists all the expected roles.
        var problem = missing.Count > 0
            ? "缺少成员物品（" + Names(missing) + "）"
            : extra.Count > 0
                ? "多出不属于当前结构的成员（" + Names(extra) + "）"
                : "成员与当前结构不一致（" + Names(roles) + "）";
        return $"「{instance.SuiteName}」{problem}——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }

    /// <summary>
    /// Blocks detaching the instance or copying it as a plain item. An identity that is not Ready
    /// gives one message, with advice picked by whether its state is "invalid". Only a ready
    /// identity goes on to Recheck, whose non-null result gives the other message. Null means
    /// neither check blocks.
    /// </summary>
    public static string BearingHousingIdentityProblem(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "engineering-parts.bearing-housing")
        {
            return null;
        }

        var identity = TorviNia.Geometry.Templates.BearingHousing.BearingHousingGenerator.Identity(instance);
        if (!identity.Ready)
        {
            var advice = identity.State == "invalid"
                ? "先修正当前问题（不借冻结绕过当前检查）"
                : "当前资格与历史结论分开：编号、版本、签名、历史输出与旧记录保留，不静默填默认、不自动迁移";
            return $"「{instance.SuiteName}」{BearingHousingParameterResolver.IdentityStateName(identity)}（{BearingHousingParameterResolver.IdentityWhy(identity)}）：不能解除模板关联或复制为普通物品——{advice}";
        }

        var recheck = TorviNia.Geometry.Templates.BearingHousing.BearingHousingGenerator.Recheck(instance);
        if (recheck is not null)
        {
            return $"「{instance.SuiteName}」{recheck.Why}：不能解除模板关联或复制为普通物品——独立副本会冻结当前几何，它按当前条件检查不通过（不借冻结绕过检查）；先在模板中修正";
        }

        return null;
    }

    /// <summary>
    /// &amp;&amp; binds before ||, so "pending" and "unknown" always need migration, while
    /// "invalid" needs it only under an older geometry rule. An invalid state under the current
    /// rule gives false.
    /// </summary>
    public static bool BearingHousingNeedsMigration(BearingHousingIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.State is "pending" or "unknown"
            || state.State == "invalid" && state.Rule != BearingHousingGeometryRules.Current;
    }

    /// <summary>
    /// Gives each role, in order, the non-empty id the table already holds for it, or a fresh one.
    /// Example: table {a:X, b:empty, c:Y} with roles [a,b] gives a→X (reused), b→new id (created),
    /// and c→Y in Orphaned.
    /// </summary>
    public static BearingHousingMemberAssignment AssignBearingHousingMembers(
        IReadOnlyDictionary<string, Guid> table,
        IReadOnlyList<string> roles)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(roles);
        // Seeded with every id in the table, and each new id is added to it, so a fresh id never
        // repeats a kept, orphaned or earlier fresh id.
        var used = table.Values.ToHashSet();
        var members = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var reused = new List<string>();
        var created = new List<string>();
        foreach (var role in roles)
        {
            if (table.TryGetValue(role, out var retained) && retained != Guid.Empty)
            {
                members[role] = retained;
                reused.Add(role);
            }
            else
            {
                Guid fresh;
                do { fresh = Guid.NewGuid(); } while (used.Contains(fresh));
                used.Add(fresh);
                members[role] = fresh;
                created.Add(role);
            }
        }

        // Each table entry whose key is not in the new role list is kept here with its old id;
        // keys are matched ordinally.
        var orphaned = table.Where(pair => !roles.Contains(pair.Key, StringComparer.Ordinal))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return new BearingHousingMemberAssignment(members, reused, created, orphaned);
    }

    /// <summary>
    /// Returns null when the instance is not a bearing housing in PartSets, or when the project is
    /// writable and no member is locked. Otherwise it returns a block listing, in role order, each
    /// member whose item or geometry is locked, plus the roles after the change. When membersAfter
    /// is null, those are the current roles.
    /// </summary>
    public BearingHousingLockBlock GetBearingHousingLockBlock(
        Guid instanceId,
        IReadOnlyList<string> membersAfter = null)
    {
        var location = PartSets.FirstOrDefault(x => x.Instance.InstanceId == instanceId);
        if (location is null || location.Instance.TemplateId != "engineering-parts.bearing-housing")
        {
            return null;
        }

        var instance = location.Instance;
        var structure = BearingHousingParameterResolver.Structure(instance.Parameters);
        // A procedural ReadOnlyReason makes the document read-only even when the session itself is
        // writable.
        var documentReadOnly = IsReadOnly || Document.Procedural?.ReadOnlyReason != null;
        var locked = new List<BearingHousingLockedMember>();
        foreach (var output in instance.Outputs.OrderBy(o => BearingHousingTemplateDefinition.RoleOrder(o.Role)))
        {
            var item = Items.FirstOrDefault(x => x.Id == output.ItemId);
            if (item is null)
            {
                // An output whose item is gone is not treated as locked;
                // BearingHousingMemberProblem reports it instead.
                continue;
            }

            // Geometry counts as locked when any object of the item is locked, or when a locked
            // group holds the object that location.ObjectIds maps to this role.
            var geometryLocked = Document.Objects.Any(x => x.ItemId == item.Id && x.IsLocked)
                || Document.Groups.Any(g => g.IsLocked
                    && g.MemberObjectIds.Any(id => location.ObjectIds.TryGetValue(output.Role, out var objectId) && objectId == id));
            if (!item.IsLocked && !geometryLocked)
            {
                continue;
            }

            locked.Add(new BearingHousingLockedMember(
                output.Role,
                BearingHousingTemplateDefinition.RoleName(output.Role, structure),
                item.Id,
                BearingHousingNumber(item.Id),
                item.Name,
                item.IsLocked,
                geometryLocked));
        }

        // A read-only project blocks even when no member is locked; the locked list is then empty.
        if (!documentReadOnly && locked.Count == 0)
        {
            return null;
        }

        membersAfter ??= instance.Outputs.OrderBy(o => BearingHousingTemplateDefinition.RoleOrder(o.Role))
            .Select(o => o.Role)
            .ToArray();
        return new BearingHousingLockBlock(
            instanceId,
            instance.SuiteName,
            locked,
            membersAfter,
            documentReadOnly);
    }

    /// <summary>
    /// Reads back the block that LockBlocked stores in the exception's Data. A null error, or an
    /// exception without that entry, gives false with block null.
    /// </summary>
    public static bool TryGetBearingHousingLockBlock(
        Exception error,
        out BearingHousingLockBlock block)
    {
        block = error?.Data["Brinelor.BearingHousing.LockBlock"]
            as BearingHousingLockBlock;
        return block is not null;
    }

    /// <summary>
    /// Clears only the item lock; locked objects or groups on the member stay. Throws when the
    /// instance or item is gone or the item is not a member, and returns false when the item was
    /// not locked.
    /// </summary>
    public bool UnlockBearingHousingMember(Guid instanceId, Guid itemId)
    {
        var instance = (PartSets.FirstOrDefault(x =>
                x.Instance.InstanceId == instanceId
                && x.Instance.TemplateId == "engineering-parts.bearing-housing")
            ?? throw new InvalidOperationException("轴承座实例已不存在。")).Instance;
        if (instance.Outputs.All(o => o.ItemId != itemId))
        {
            throw new ArgumentException("所选物品不是这一套轴承座的成员。", nameof(itemId));
        }

        var item = Items.FirstOrDefault(x => x.Id == itemId)
                         ?? throw new InvalidOperationException("成员物品已不存在。");
        if (!item.IsLocked)
        {
            return false;
        }
        SetItemLocked(itemId, false);
        return true;
    }

    /// <summary>
    /// Snapshots the load generation, project id, input revision and member map;
    /// EnsureBearingHousingTicket compares them again at commit.
    /// </summary>
    public BearingHousingTicket BearingHousingTicketFor(
        Guid instanceId,
        long inputRevision)
        => new(
            ProjectLoadGeneration,
            Document.ProjectId,
            instanceId,
            inputRevision,
            BearingHousingMemberMap(instanceId));

    /// <summary>
    /// Makes the same comparisons as EnsureBearingHousingTicket, but answers false instead of
    /// throwing.
    /// </summary>
    public bool IsBearingHousingTicketCurrent(BearingHousingTicket ticket, long inputRevision)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        return ticket.ProjectGeneration == ProjectLoadGeneration
            && ticket.ProjectId == Document.ProjectId
            && ticket.InputRevision == inputRevision
            && ticket.MemberMap == BearingHousingMemberMap(ticket.InstanceId);
    }

    public async Task<BearingHousingCandidate> PrepareBearingHousingAsync(
        BearingHousingUpdate update,
        CancellationToken token = default)
    {
        // The same job as PreviewBearingHousingAsync (CadDesignSession.BearingHousingBushingPreview.cs), which builds the suite
        // through the generator; only the candidate document is recorded here against the live
        // Document, as IsBearingHousingCandidateCurrent needs, so a later reload or replace fails it.
        var candidate = (await PreviewBearingHousingAsync(update, token).ConfigureAwait(true))!;
        // Only a changed candidate carries a document to record; a no-change candidate has none.
        if (candidate.Document is not null)
        {
            _templateCandidateSources.AddOrUpdate(candidate.Document, Document);
        }
        return candidate;
    }

    /// <summary>
    /// Returns false without writing for a no-change candidate, and true after CommitPartSet. The
    /// checks run in order: write access, ticket, no change, locks, then pending migration. Locks
    /// are checked only when an existing instance is replaced, using the candidate's roles as the
    /// members after, so a locked member is reported before a migration block.
    /// </summary>
    public bool CommitBearingHousing(
        BearingHousingCandidate candidate,
        long inputRevision,
        Func<bool> stillEligible = null,
        Guid? editIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        EnsureWritable();
        EnsureBearingHousingTicket(candidate.Ticket, inputRevision);
        if (candidate.NoChange)
        {
            return false;
        }

        if (candidate.Previous is not null)
        {
            var block = GetBearingHousingLockBlock(
                candidate.Instance.InstanceId,
                candidate.Instance.Outputs.Select(o => o.Role).ToArray());
            if (block is not null)
            {
                throw LockBlocked(block);
            }
        }

        if (candidate.AwaitingMigration)
        {
            throw new PartSetBlockedException(
                BearingHousingIdentityBlockCode,
                $"「{candidate.Previous!.SuiteName}」生成身份不正常（{BearingHousingParameterResolver.IdentityWhy(TorviNia.Geometry.Templates.BearingHousing.BearingHousingGenerator.Identity(candidate.Previous))}）："
                + "本次结果只作隔离结果显示，确认迁移后才提交（不静默迁移）");
        }
        // When no edit identity is given, a fresh Guid is used; a missing eligibility check reads
        // as always eligible.
        CommitPartSet(
            candidate.Instance,
            candidate.Document!,
            editIdentity ?? Guid.NewGuid(),
            stillEligible ?? (() => true));
        return true;
    }


    /// <summary>
    /// True only while the candidate document is recorded against the very Document object now
    /// live. Once Document is replaced by another object it turns false, and a no-change candidate
    /// is never current.
    /// </summary>
    public bool IsBearingHousingCandidateCurrent(BearingHousingCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return candidate.Document is not null
            && _templateCandidateSources.TryGetValue(candidate.Document, out var source)
            && ReferenceEquals(source, Document);
    }

    /// <summary>
    /// Commits at once, and CommitBearingHousing's result is dropped. A no-change candidate is
    /// returned unwritten, while a stale ticket, a lock or a migration block throws.
    /// </summary>
    public async Task<BearingHousingCandidate> UpdateBearingHousingAsync(
        BearingHousingUpdate update,
        CancellationToken token = default)
    {
        var candidate = await PrepareBearingHousingAsync(update, token).ConfigureAwait(true);
        CommitBearingHousing(candidate, update.InputRevision);
        return candidate;
    }

    /// <summary>
    /// Short display number made of the first 8 of the 32 hex digits: Guid
    /// 0f8fad5b-d9cb-469f-a165-70867728950e gives "0f8fad5b".
    /// </summary>
    private static string BearingHousingNumber(Guid itemId)
        => itemId.ToString("N")[..8];

    /// <summary>
    /// Encodes the members and version as role:itemid pairs in role order (ties broken by ordinal
    /// role name), joined by commas, then "|v" and ResultVersion, e.g. "a:&lt;32 hex&gt;,b:&lt;32
    /// hex&gt;|v3". An instance not in PartSets gives an empty string, so a ticket taken for a new
    /// instance stays current only while that instance is still absent.
    /// </summary>
    private string BearingHousingMemberMap(Guid instanceId)
    {
        var location = PartSets.FirstOrDefault(x => x.Instance.InstanceId == instanceId);
        var instance = location?.Instance;
        return instance is null
            ? string.Empty
            : string.Join(",", instance.Outputs
                      .OrderBy(o => BearingHousingTemplateDefinition.RoleOrder(o.Role))
                      .ThenBy(o => o.Role, StringComparer.Ordinal)
                      .Select(o => o.Role + ":" + o.ItemId.ToString("N")))
                  + "|v" + instance.ResultVersion.ToString(
                      System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks project identity, then input revision, then member map. The first mismatch throws a
    /// stale-result exception with its own message, before anything is written.
    /// </summary>
    private void EnsureBearingHousingTicket(
        BearingHousingTicket ticket,
        long inputRevision)
    {
        if (ticket.ProjectGeneration != ProjectLoadGeneration
            || ticket.ProjectId != Document.ProjectId)
        {
            throw new BearingHousingStaleResultException(
                "工程已经替换或重新打开，本次轴承座结果已作废，未写入。");
        }
        if (ticket.InputRevision != inputRevision)
        {
            throw new BearingHousingStaleResultException(
                "生成期间输入已经改变，本次轴承座结果已作废，未写入。");
        }
        if (ticket.MemberMap != BearingHousingMemberMap(ticket.InstanceId))
        {
            throw new BearingHousingStaleResultException(
                "生成期间实例的成员或版本已经改变（撤销、删除或另一事务），本次轴承座结果已作废，未写入。");
        }
    }

    /// <summary>
    /// Stores the block under the key TryGetBearingHousingLockBlock reads, so callers can recover
    /// the lock details from the thrown exception.
    /// </summary>
    private static PartSetBlockedException LockBlocked(BearingHousingLockBlock block)
        => new("B-LOCKED-MEMBER", block.Message)
        {
            Data = { ["Brinelor.BearingHousing.LockBlock"] = block }
        };
}
