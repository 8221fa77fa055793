/*
 * Supports the bearing-housing and bookmark part-set templates inside the design session. It plans
 * bearing-housing version and revision numbers, and reports why an instance cannot be frozen,
 * saved or copied. It regenerates copies with their versions reset to 1, and derives the frozen
 * print pose and template fingerprint for a member item. It also commits a batch of bookmarks in
 * one step. Every helper first checks the instance's TemplateId string and does nothing for other
 * templates. The batch commit validates, places and builds a document before writing, and it
 * writes only if Document was not replaced in the meantime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Builds a candidate in which formal is both the old and new instance. The result version
    /// stays the same, and each role keeps its revision (1 when unset) with geometry marked
    /// unchanged. Every role maps to its existing item id, nothing is removed and no new ids are
    /// assigned.
    /// </summary>
    private static BearingHousingCandidate Unchanged(
        BearingHousingTicket ticket,
        CadPartSetTemplateInstance formal)
    {
        return new BearingHousingCandidate(
            ticket,
            formal,
            formal,
            null,
            new BearingHousingVersionPlan(
                formal.ResultVersion,
                formal.ResultVersion,
                formal.Outputs.ToDictionary(
                    o => o.Role,
                    o => (
                        o.Revision.GetValueOrDefault(1),
                        o.Revision.GetValueOrDefault(1),
                        false),
                    StringComparer.Ordinal),
                Array.Empty<string>(),
                false),
            new BearingHousingMemberAssignment(
                formal.Outputs.ToDictionary(
                    o => o.Role,
                    o => o.ItemId,
                    StringComparer.Ordinal),
                [.. formal.Outputs.Select(o => o.Role)],
                Array.Empty<string>(),
                new Dictionary<string, Guid>(StringComparer.Ordinal)));
    }

    private static BearingHousingVersionPlan BearingHousingPlan(
        CadPartSetTemplateInstance? formal,
        CadPartSetTemplateInstance generated,
        bool migrationConfirmed,
        CadPartSetTemplateInstance? versionBase = null)
    {
        // With no formal instance everything is new: the plan starts at version 0 with parameters
        // treated as changed, and every generated role has no previous revision and counts as
        // changed geometry.
        if (formal is null)
            return BearingHousingParameterResolver.VersionPlan(
                0,
                true,
                false,
                generated.Outputs.ToDictionary(
                    o => o.Role,
                    _ => ((int?)null, true, false),
                    StringComparer.Ordinal));
        // The comparison basis can be versionBase instead of formal when their roles line up; see
        // BearingHousingVersionBasis.
        var currentBase = BearingHousingVersionBasis(
            formal,
            generated,
            migrationConfirmed,
            versionBase);
        var changes = new Dictionary<string, (int?, bool, bool)>(StringComparer.Ordinal);
        foreach (var output in generated.Outputs)
        {
            var old = currentBase.Output(output.Role);
            // Uses GeometryFingerprint when the old output has one and falls back to
            // MeshFingerprint only otherwise. A role missing from the basis always counts as
            // changed.
            var geometryChanged = old is null
                ? true
                : old.GeometryFingerprint is not null
                    ? old.GeometryFingerprint != output.GeometryFingerprint
                    : old.MeshFingerprint != output.MeshFingerprint;
            // Holds the previous revision (1 if the old output had none, null if the role is new),
            // the geometry flag and the migration flag.
            changes[output.Role] = (
                old?.Revision.GetValueOrDefault(1),
                geometryChanged,
                migrationConfirmed);
        }
        // Removed roles come from formal, not from the basis: these are formal roles that the
        // generated instance no longer has.
        var removed = formal.Outputs
            .Select(o => o.Role)
            .Where(r => generated.Output(r) is null)
            .ToList();
        // The parameter-change flag compares the basis parameters, not necessarily formal's, with
        // the generated ones.
        return BearingHousingParameterResolver.VersionPlan(
            currentBase.ResultVersion,
            BearingHousingParameterResolver.Changes(
                currentBase.Parameters,
                generated.Parameters).Any,
            migrationConfirmed,
            changes,
            removed);
    }

    /// <summary>
    /// Returns versionBase only when it exists, migration is not confirmed, and it is the same
    /// bearing-housing instance as formal. Its sorted role set must also equal both formal's and
    /// generated's, otherwise formal is used. Example: formal and versionBase {base, cap} but
    /// generated {base, bolt, cap} gives formal.
    /// </summary>
    internal static CadPartSetTemplateInstance BearingHousingVersionBasis(
        CadPartSetTemplateInstance formal,
        CadPartSetTemplateInstance generated,
        bool migrationConfirmed,
        CadPartSetTemplateInstance? versionBase)
    {
        // Sorting ordinally makes the comparison ignore output order.
        static IEnumerable<string> Roles(CadPartSetTemplateInstance instance) =>
            instance.Outputs.Select(o => o.Role).OrderBy(r => r, StringComparer.Ordinal);
        if (versionBase is null
            || migrationConfirmed
            || versionBase.InstanceId != formal.InstanceId
            || versionBase.TemplateId != "engineering-parts.bearing-housing")
            return formal;
        return !Roles(versionBase).SequenceEqual(Roles(formal), StringComparer.Ordinal)
            || !Roles(versionBase).SequenceEqual(Roles(generated), StringComparer.Ordinal)
                ? formal
                : versionBase;
    }

    /// <summary>
    /// Reports member problems before identity problems, and returns null for other templates or
    /// when neither check finds anything.
    /// </summary>
    private static (string Code, string Message)? BearingHousingFreezeProblem(
        CadDocument document,
        CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "engineering-parts.bearing-housing")
            return null;
        if (BearingHousingMemberProblem(document, instance) is { } member)
            return (BearingHousingMemberBlockCode, member);
        return BearingHousingIdentityProblem(instance) is { } identity
            ? (BearingHousingIdentityBlockCode, identity)
            : null;
    }

    private void EnsureBearingHousingSavable()
    {
        // Stops at the first instance whose members are incomplete.
        foreach (var location in PartSets)
            if (BearingHousingMemberProblem(Document, location.Instance) is { } reason)
                throw new PartSetBlockedException(BearingHousingMemberBlockCode, reason);
    }

    private CadPartSetTemplateInstance RegenerateBearingHousingCopy(
        CadPartSetTemplateInstance source,
        CadPartSetTemplateInstance copy)
    {
        // Members are checked on the source instance, while the completeness check below runs on
        // the copy.
        if (BearingHousingMemberProblem(Document, source) is { } reason)
            throw new PartSetBlockedException(BearingHousingMemberBlockCode, reason);
        var roles = BearingHousingParameterResolver.Members(copy.Parameters);
        // The copy must have exactly one output for each role its parameters call for, or the copy
        // is refused.
        if (copy.Outputs.Count != roles.Count || roles.Any(r => copy.Output(r) is null))
            throw new InvalidDataException($"「{copy.SuiteName}」成员不完整，不能复制");
        var itemIds = copy.Outputs.ToDictionary(
            o => o.Role,
            o => o.ItemId,
            StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(
            o => o.Role,
            o => o.Name,
            StringComparer.Ordinal);
        // Regenerates with the copy's own item ids and names so that the existing items keep their
        // identity, passing 1 as the version.
        var regenerated = BearingHousingGenerator.Generate(new BearingHousingGenerationRequest(
            copy.InstanceId,
            copy.Parameters,
            itemIds,
            names,
            copy.Origin,
            copy.SuiteName,
            1));
        // Forces version 1 on the result and revision 1 on every output. Each output takes the
        // copy's name for its role and keeps the generator's name only for a role the copy lacks.
        return regenerated with
        {
            ResultVersion = 1,
            Outputs = [.. regenerated.Outputs.Select(output => output with
            {
                Name = names.GetValueOrDefault(output.Role) ?? output.Name,
                Revision = 1,
            })],
        };
    }

    /// <summary>
    /// Finds the output by the item's id and returns null when there is none or it has no
    /// PrintPose. Otherwise it composes the output's PrintFrame with the item's SourceFrame and
    /// sets the origin to zero.
    /// </summary>
    private static CadRigidPose? BearingHousingFrozenPrintPose(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "engineering-parts.bearing-housing")
            return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.PrintPose is null
            ? null
            : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    /// <summary>
    /// Gives frozen-template info only when the matching output carries a GeometryFingerprint,
    /// tagged with its role and the instance's generator version.
    /// </summary>
    private static CadFrozenTemplateInfo? BearingHousingFrozenTemplate(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "engineering-parts.bearing-housing")
            return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.GeometryFingerprint is not { } fingerprint
            ? null
            : new CadFrozenTemplateInfo(
                instance.TemplateId,
                output.Role,
                instance.GeneratorVersion,
                fingerprint);
    }

    /// <summary>
    /// 书签批量摆放的每行件数：按行列节距使整体排布接近方形，结果限制在 1 到件数之间。
    /// </summary>
    public static int BookmarkBatchColumns(int count, double pitchX, double pitchY)
    {
        // A count of 1 or less, or a pitch that is not positive (the negated form also catches
        // NaN), gives max(1, count), so zero or negative counts still yield 1.
        if (count <= 1 || !(pitchX > 0) || !(pitchY > 0))
            return Math.Max(1, count);
        // Choosing columns near sqrt(count·pitchY/pitchX) makes columns·pitchX close to
        // rows·pitchY. Example: 10 items with equal pitches gives √10 ≈ 3.16, so 4 columns and 3
        // rows. The tiny subtraction keeps a root that should be exact from rounding up one column
        // too many.
        var stride = Math.Sqrt(count * pitchY / pitchX) - 1e-9;
        return Math.Clamp((int)Math.Ceiling(stride), 1, count);
    }

    /// <summary>
    /// Returns null for other templates or a ready identity. An invalid identity with a recheck
    /// result gives one of two messages, depending on whether the body is consistent. Any other
    /// state, or a null recheck, asks for regeneration and a confirmed migration.
    /// </summary>
    private static string? BookmarkFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.bookmark")
            return null;
        var identity = BookmarkGenerator.Identity(instance);
        if (identity.Ready)
            return null;
        if (identity.State == "invalid")
        {
            var invalid = BookmarkGenerator.Recheck(instance);
            if (invalid is not null)
            {
                if (!invalid.BodyConsistent)
                    return $"「{instance.SuiteName}」生成身份不正常（{BookmarkParameterResolver.IdentityWhy(identity)}"
                        + $"：{invalid.Heads}）：不能解除模板关联或复制为普通物品，先修正当前问题";
                return $"「{instance.SuiteName}」{invalid.Why}（{invalid.ConsistentNote}）：不能解除模板关联或复制为普通物品"
                    + "——先修改设计，或明确不再采用页面参考";
            }
        }
        return $"「{instance.SuiteName}」生成身份不正常（{BookmarkParameterResolver.IdentityWhy(identity)}）："
            + "不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>
    /// 检查书签实例的成员物品是否仍在工程中；完整时返回 null，否则返回不能保存或输出的原因。
    /// </summary>
    public static string? BookmarkMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "decor.bookmark")
            return null;
        // A null Items list is treated as empty, so the body then counts as missing.
        var items = (document.Items ?? Array.Empty<CadDesignItem>()).Select(i => i.Id).ToHashSet();
        var body = instance.Output("body");
        // The instance is complete only when it has a body output whose non-empty id exists in the
        // document and that output is the only one.
        return body is not null && body.ItemId != Guid.Empty && items.Contains(body.ItemId)
                && instance.Outputs.Count == 1
            ? null
            : $"「{instance.SuiteName}」缺少成员物品（{BookmarkTemplateDefinition.RoleName("body")}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }

    private static CadPartSetTemplateInstance RegenerateBookmarkCopy(CadPartSetTemplateInstance copy)
    {
        var body = copy.Output("body");
        // A copy must consist of exactly the body output.
        if (body is null || copy.Outputs.Count != 1)
            throw new InvalidDataException($"「{copy.SuiteName}」成员不完整，不能复制");
        // Passes the copy's body item id, name, text outlines, pattern sources and image sources,
        // so the regenerated body matches the copy's content.
        var regenerated = BookmarkGenerator.Generate(new BookmarkGenerationRequest(
            copy.InstanceId, copy.Parameters, body.ItemId, body.Name, copy.Origin, copy.SuiteName, 1)
        {
            TextOutlines = copy.TextOutlines,
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        });
        // Every regenerated output takes the body's name and revision 1.
        var outputs = new List<CadPartSetTemplateOutput>();
        foreach (var output in regenerated.Outputs)
            outputs.Add(output with { Name = body.Name, Revision = 1 });
        // Puts the copy's pattern and image sources back on the regenerated instance.
        return regenerated with
        {
            Outputs = [.. outputs],
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        };
    }

    private void EnsureBookmarkSavable()
    {
        foreach (var location in PartSets)
        {
            // Throws on the first instance with missing members, using the bookmark template's
            // member block code.
            var reason = BookmarkMemberProblem(Document, location.Instance);
            if (reason is not null)
                throw new PartSetBlockedException(
                    BookmarkTemplateDefinition.Block("member").NativeCode, reason);
        }
    }

    /// <summary>
    /// Matches the bearing-housing print-pose rule: the pose comes from the output found by item
    /// id, with the origin set to zero.
    /// </summary>
    private static CadRigidPose? BookmarkFrozenPrintPose(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "decor.bookmark")
            return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.PrintPose is null
            ? null
            : output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    /// <summary>
    /// Matches the bearing-housing rule: info is given only when the matching output has a
    /// GeometryFingerprint.
    /// </summary>
    private static CadFrozenTemplateInfo? BookmarkFrozenTemplate(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "decor.bookmark")
            return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        return output?.GeometryFingerprint is not { } fingerprint
            ? null
            : new CadFrozenTemplateInfo(
                instance.TemplateId, output.Role, instance.GeneratorVersion, fingerprint);
    }

    /// <summary>
    /// 整批提交书签：先校验并在不改变 Document 的情况下求值，只有工程期间未变化时才一次写入。
    /// </summary>
    public async Task<IReadOnlyList<CadPartSetTemplateInstance>> CommitBookmarkBatchAsync(
        IReadOnlyList<CadPartSetTemplateInstance> instances,
        CancellationToken token = default,
        Guid? styleSource = null)
    {
        ArgumentNullException.ThrowIfNull(instances);
        EnsureWritable();
        EnsureNoCommandCandidate(true);
        // Validation runs before any work, so a rejected batch has no side effects.
        ValidateBookmarkBatch(instances);
        if (styleSource is { } sourceId)
            EnsurePartSetReady(sourceId);
        // Keeps a reference to the current Document so that a commit made while awaiting below can
        // be detected.
        var basis = Document;
        // Placement is computed from PreviewDocument, and these placed instances are what the
        // method returns.
        var placed = PlaceBookmarkBatch(instances, PreviewDocument);
        var target = await CreateEditableDocumentAsync(basis, placed, token);
        token.ThrowIfCancellationRequested();
        // Any Document replacement during the await drops the whole batch instead of merging it.
        if (!ReferenceEquals(basis, Document))
            throw new InvalidOperationException("批量期间工程已变化，整批未提交。");
        // The style source is checked again because it may have changed while the editable
        // document was being built.
        if (styleSource is { } finalId)
            EnsurePartSetReady(finalId);
        Commit(target, null, "template", null, null, false);
        return placed;
    }

    /// <summary>
    /// 批量提交前的校验：不为空、不超过上限、只含书签实例、身份不重复、来自同一名单。
    /// </summary>
    private static void ValidateBookmarkBatch(IReadOnlyList<CadPartSetTemplateInstance> instances)
    {
        // An empty batch is rejected instead of creating a transaction that changes nothing.
        if (instances.Count == 0)
            throw new InvalidOperationException("没有要插入的书签：不创建空事务。");
        // Batches over 50 are rejected outright, not truncated.
        if (instances.Count > 50)
            throw new InvalidOperationException(
                $"批量插入 {instances.Count} 件超过上限 50：不静默只取前 50 件。");
        var handles = new HashSet<Guid>();
        var items = new HashSet<Guid>();
        string? batch = null;
        foreach (var instance in instances)
        {
            ArgumentNullException.ThrowIfNull(instance);
            if (instance.TemplateId != "decor.bookmark")
                throw new InvalidOperationException("批量插入只接受个性书签实例。");
            instance.Validate();
            // Duplicates are detected by instance id and by the first output's item id, so two
            // instances sharing either one fail.
            if (!handles.Add(instance.InstanceId) || !items.Add(instance.Outputs[0].ItemId))
                throw new InvalidOperationException("批量实例的身份重复。");
            // Each instance must carry batch-origin data in its parameters.
            var origin = BookmarkBatchOrigin.Of(instance.Parameters)
                ?? throw new InvalidOperationException($"「{instance.SuiteName}」缺少来源批次信息。");
            // The first instance sets the batch id, and each later instance must have the same
            // Bid.
            if (batch is not null && origin.Bid != batch)
                throw new InvalidOperationException("批量实例来自不同的名单。");
            batch = origin.Bid;
        }
    }
}
