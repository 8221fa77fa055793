/*
 * Holds a reset-plan record whose confirmation flag comes from its own fields, a record for locked
 * bearing-housing members, and two item edits on the session. Each edit takes a snapshot of
 * Document and builds a new document from it, either by async re-evaluation or by per-object
 * transform batches. It then checks that Document is still the same reference before Commit, so a
 * concurrent change makes it throw instead of being overwritten.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace Brinelor.Desktop.Cad;

/// <summary>CAD-038/REL-15：一次复核对齐重置的纯计划，UI 必须在调用会话前确认其影响范围。</summary>
public sealed record CadAssemblyResetPlan(
    CadDocument Baseline,
    Guid ItemId,
    IReadOnlyList<Guid> AffectedItemIds,
    bool HasParentConnection,
    bool IsGrounded)
{
    /// <summary>
    /// Confirmation is needed when the reset affects more than this one item, or when the item is
    /// parented or grounded. For example, an ungrounded, unparented item with one affected id
    /// yields false.
    /// </summary>
    public bool RequiresConfirmation =>
        HasParentConnection || IsGrounded || AffectedItemIds.Count > 1;
}

public sealed record BearingHousingLockedMember(
    string Role,
    string RoleName,
    Guid ItemId,
    string Number,
    string Name,
    bool ItemLocked,
    bool ContentLocked);

public sealed partial class CadDesignSession
{
    /// <summary>把完整逻辑组内的对象转移到已有零件或新建零件，返回目标零件标识。</summary>
    public async Task<Guid> TransferObjectsToItemAsync(
        IEnumerable<Guid> objectIds,
        Guid? targetItemId,
        CancellationToken cancellationToken)
    {
        EnsureDslEditable();
        EnsureNoCommandCandidate(true);
        cancellationToken.ThrowIfCancellationRequested();
        var source = Document;
        // Duplicate ids collapse here. An empty set, or any id missing from Objects, is rejected
        // next.
        var members = objectIds.ToHashSet();
        if (members.Count == 0 || members.Any(id => source.Objects.All(candidate => candidate.Id != id)))
        {
            throw new InvalidOperationException("转移范围为空或对象已不存在。");
        }

        var touchedGroups = source.Groups
            .Where(group => group.MemberObjectIds.Any(id => members.Contains(id)))
            .ToArray();
        // Each group that holds any chosen object must be chosen in full. Selecting 2 of a
        // 3-member group throws, and so does any locked chosen object.
        if (touchedGroups.Any(group => group.MemberObjectIds.Any(id => !members.Contains(id))) ||
            source.Objects.Any(candidate => members.Contains(candidate.Id) && candidate.IsLocked))
        {
            throw new InvalidOperationException("必须转移完整逻辑组，且不能包含锁定内容。");
        }

        // A null target gets a fresh id, and a copy of the document gains a Printed item with an
        // identity pose. An existing target keeps source unchanged.
        var targetId = targetItemId ?? Guid.NewGuid();
        var document = targetItemId.HasValue
            ? source
            : source with
            {
                Items = source.Items
                    .Append(new CadDesignItem(
                        targetId,
                        NextItemName(source.Items),
                        CadPartPurpose.Printed,
                        CadRigidPose.Identity))
                    .ToArray()
            };
        var prepared = PrepareItemTransfer(document, members, targetId, true);
        var result = await ReevaluateFragmentInsertionAsync(prepared, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Document replaced during the await means another edit landed. Committing would discard
        // it, so the stale result is dropped.
        if (!ReferenceEquals(source, Document))
        {
            throw new InvalidOperationException("转移期间工程已变化，未提交结果。");
        }

        Commit(result, null, "human", null, members, false);
        return targetId;
    }

    /// <summary>按给定整件尺寸缩放零件；未给尺寸时沿所选轴镜像零件。</summary>
    public async Task ResizeOrMirrorItemAsync(
        Guid itemId,
        CadVector3? size,
        string axis,
        CancellationToken token)
    {
        ValidateItemBatch([itemId], false);
        var source = Document;
        var item = Items.Single(candidate => candidate.Id == itemId);
        using var compiler = new DesktopCadMeshCompiler(null);
        // Bounds come from compiling the item's mesh in the snapshot. Its size feeds the scale
        // factor and its center anchors the transforms.
        var bounds = await MeasureItemAsync(source, itemId, compiler, token);
        CadVector3 factor;
        if (size is { } target)
        {
            if (!double.IsFinite(target.X) || !double.IsFinite(target.Y) || !double.IsFinite(target.Z) ||
                target.X <= 0d || target.Y <= 0d || target.Z <= 0d)
            {
                throw new ArgumentException("整件尺寸必须是有限正数。", nameof(size));
            }

            // Each axis scales by target over measured size. For example, a measured X of 20 with
            // a target of 40 gives a factor of 2.
            factor = new CadVector3(
                target.X / bounds.Size.X,
                target.Y / bounds.Size.Y,
                target.Z / bounds.Size.Z);
        }
        else
        {
            // Axis is read only when no size is given. Mirroring negates exactly one component.
            factor = axis switch
            {
                "X" => new CadVector3(-1d, 1d, 1d),
                "Y" => new CadVector3(1d, -1d, 1d),
                "Z" => new CadVector3(1d, 1d, -1d),
                _ => throw new ArgumentException("请选择镜像轴。", nameof(axis))
            };
        }

        // Only objects belonging to this item are transformed, each re-expressed through the
        // item's source frame around the bounds center.
        var objects = source.Objects.Where(candidate => candidate.ItemId == itemId).ToArray();
        var transforms = objects
            .Select(candidate => TransformItemSource(candidate.Transform, item.SourceFrame, bounds.Center, factor))
            .ToArray();
        var batch = CreateItemBatchSession(source);
        // One single-target SetTransform per object: the form the validator and the direct-edit
        // allow-list take.
        for (var index = 0; index < objects.Length; index++)
        {
            await batch.ApplyDirectOperationsAsync(
                [
                    new CadOperation
                    {
                        Id = "item-transform",
                        Kind = CadOperationKind.SetTransform,
                        Transform = transforms[index]
                    }
                ],
                [objects[index].Id],
                token);
        }
        token.ThrowIfCancellationRequested();
        // Rechecked after the awaits because a command candidate may have appeared meanwhile.
        EnsureNoCommandCandidate(true);
        if (!ReferenceEquals(source, Document))
        {
            throw new InvalidOperationException("整件变换期间工程或锁定状态已变化，结果未提交。");
        }

        // Selection is restored from the snapshot so the batch edits do not alter what the user
        // had selected.
        Commit(batch.Document with { SelectedObjectIds = source.SelectedObjectIds }, null, "human", null, null, false);
    }
}
