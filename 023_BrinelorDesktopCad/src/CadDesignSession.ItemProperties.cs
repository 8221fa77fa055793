/*
 * Manages design items in a session: it moves a group of objects from one item to another, and it
 * edits item properties such as name, edit pose, print pose, lock, purpose and visibility. Each
 * public mutator first calls EnsureNoCommandCandidate. Most then refuse locked items, build a new
 * immutable document with record `with` copies and hand it to Commit. The transfer helper returns
 * a document and does not commit it. It checks ownership, locks, frozen restrictions and
 * procedural template control before rewriting objects, and it rewrites the procedural base
 * document the same way.
 */
using TorviNia.Core;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// All members must belong to exactly one item that is not the target. An empty set, or ids not
    /// found in the document, yield zero owners and fail the check below.
    /// </summary>
    private static CadDocument PrepareItemTransfer(CadDocument source, HashSet<Guid> members, Guid targetItemId, bool allowFeatures)
    {
        // Objects with a null ItemId contribute a null owner, which fails the `is not { }` pattern
        // on the next line.
        var owners = source.Objects.Where(x => members.Contains(x.Id)).Select(x => x.ItemId).Distinct().ToArray();
        if (owners.Length != 1 || owners[0] is not { } owner || owner == targetItemId) throw new InvalidOperationException("源组必须完整属于另一个物品。");
        var sourceItem = source.Items.Single(x => x.Id == owner);
        var targetItem = source.Items.Single(x => x.Id == targetItemId);
        if (sourceItem.IsLocked || targetItem.IsLocked) throw new InvalidOperationException("锁定物品不能转移内容。");
        // Moving the content of a restricted frozen template item to another item would not
        // keep the restriction with the moved geometry, so the move is blocked; copying and
        // saving stay available.
        if (CadFrozenRestrictionException.IsRestricted(sourceItem)) throw new PartSetBlockedException(
            FrozenRestrictionTransferBlockCode,
            sourceItem.FrozenTemplate?.ManufacturingRestrictions is { Count: > 0 } restrictionRecord
                ? $"「{sourceItem.Name}」带有冻结时保留的制造输出限制：内容不能转移到其它物品（转移后限制无法随几何可靠保留）；可以复制与保存，需要合格制造输出时请用模板修正后重新生成"
                : $"「{sourceItem.Name}」是工程零件模板的冻结件（E/J 产品尺寸政策与模板来源随物品保存）：内容不能转移到其它物品（转移后政策无法随几何可靠保留）；可以复制与保存");
        var state = source.Procedural;
        if (state is not null)
        {
            // Only the overlap test uses the affected map. An entry counts as related when its
            // affected object set shares any id with the moved members.
            var affected = CadProceduralItemOwnership.AffectedObjects(state);
            // The items a template node writes: its template object's item, or its outputs' items.
            IEnumerable<Guid?> NodeItems(CadFeatureNode node) => node.Template is not null
                ? [source.Objects.FirstOrDefault(o => o.Id == CadProceduralGraph.ObjectId(state.Program.Id, node.Id, "template_" + node.Id))?.ItemId]
                : (node.MultiTemplate?.Outputs.Select(o => (Guid?)o.ItemId) ?? []).Concat(node.PartSetTemplate?.Outputs.Select(o => (Guid?)o.ItemId) ?? []);
            var related = affected.Where(kv => kv.Value.Overlaps(members)).Select(kv => kv.Key).ToHashSet();
            if (!allowFeatures && related.Count > 0) throw new InvalidOperationException("此内容含生成特征，请使用完整内容转移入口。");
            // This checks every node in the program, not only the related ones. A template node
            // whose template object is missing yields a null item, which differs from the target
            // and also blocks.
            if (state.Program.Nodes.Any(node => node.Template is not null && NodeItems(node).Any(id => id != targetItemId))
                || state.Program.Nodes.Any(node => node.MultiTemplate is not null && node.MultiTemplate.Outputs.Any(output => output.ItemId != targetItemId)))
                throw new InvalidOperationException("转移内容仍由模板控制或存在范围外特征依赖，不能拆分。");
            // Part-set template outputs are only checked here, so a part-set output living in the
            // source item blocks the transfer.
            if (state.Program.Nodes.Any(node => NodeItems(node).Contains(sourceItem.Id)))
                throw new InvalidOperationException("受控模板物品不能作为内容转移目标。");
        }
        // This chains the target source frame, the inverse target edit pose, the source edit pose
        // and the inverse source frame. When both items have identity poses and frames, reframe is
        // identity and transforms only pass through the Euler round trip.
        var reframe = targetItem.SourceFrame.Compose(targetItem.EditPose.Inverse()).Compose(sourceItem.EditPose).Compose(sourceItem.SourceFrame.Inverse());
        reframe.Validate();
        // Objects already in the target stay untouched, members move with a reframed transform,
        // and everything else is copied as is.
        var objects = source.Objects.Select(item => item.ItemId == targetItemId ? item : members.Contains(item.Id)
            ? item with { ItemId = targetItemId, Transform = ReframeTransform(item.Transform, reframe) } : item).ToArray();
        var result = source with { Objects = objects };
        if (source.Procedural is { } before)
        {
            // The base document receives the same member rewrite but keeps the original item list.
            // ResultFingerprint is taken from the rewritten result, so the stored procedural state
            // records it.
            var proc = CadProceduralDirectEditing.Capture(source, result, members.ToArray());
            result = result with { Procedural = proc with { BaseDocument = proc.BaseDocument with { Items = source.Items, Objects = proc.BaseDocument.Objects.Select(item => item.ItemId == targetItemId
                    ? item : members.Contains(item.Id) ? item with { ItemId = targetItemId, Transform = ReframeTransform(item.Transform, reframe) } : item).ToArray() },
                ResultFingerprint = CadProceduralEvaluator.DocumentFingerprint(result) } };
        }
        return result;
    }

    /// <summary>
    /// The object's Euler pose is composed with the frame and then converted back to X/Y/Z degrees.
    /// For example, with an identity frame and zero rotation, X=(1,0,0), Y.Z=0 and Z.Z=1, so
    /// y=asin(0)=0, z=atan2(0,1)=0 and x=atan2(0,1)=0.
    /// </summary>
    private static CadTransform ReframeTransform(CadTransform transform, CadRigidPose frame)
    {
        var pose = frame.Compose(CadRigidPose.FromEuler(transform.Position, transform.RotationDegrees));
        // When |X.Z| reaches 1, y is ±90° and the x and z angles cannot be separated, so the
        // transfer is refused rather than losing rotation.
        if (Math.Abs(pose.X.Z) >= 1 - 1e-9) throw new InvalidOperationException("目标姿态接近欧拉角奇异点，不能无损转移参数化对象。");
        var y = Math.Asin(Math.Clamp(-pose.X.Z, -1, 1));
        var z = Math.Atan2(pose.X.Y, pose.X.X);
        var x = Math.Atan2(pose.Y.Z, pose.Z.Z);
        var result = transform with { Position = pose.Origin, RotationDegrees = new(x * (180 / Math.PI), y * (180 / Math.PI), z * (180 / Math.PI)) };
        // This round-trip check compares four matrix entries within 1e-8. It rejects any result
        // that FromEuler does not reproduce, so parametric objects keep an exact rotation.
        var verify = CadRigidPose.FromEuler(result.Position, result.RotationDegrees);
        if (Math.Abs(verify.X.X - pose.X.X) > 1e-8 || Math.Abs(verify.X.Y - pose.X.Y) > 1e-8 || Math.Abs(verify.Y.Z - pose.Y.Z) > 1e-8 || Math.Abs(verify.Z.Z - pose.Z.Z) > 1e-8)
            throw new InvalidOperationException("目标旋转无法按现有欧拉参数无损表示。");
        return result;
    }

    /// <summary>
    /// Returns the document's active item only if it is still among the given items, and null
    /// otherwise.
    /// </summary>
    private static Guid? PreserveActiveItem(CadDocument source, IReadOnlyList<CadDesignItem> items)
    {
        var active = source.ActiveItemId;
        return active is { } value && items.Any(x => x.Id == value) ? value : null;
    }
    public IReadOnlyList<CadDesignItem> Items => Document.Items ?? Array.Empty<CadDesignItem>();
    /// <summary>
    /// Picks the smallest positive suffix not already used, compared case-sensitively. With prefix
    /// "Item" and existing names "Item1" and "Item3", the result is "Item2".
    /// </summary>
    private string NextItemName(IEnumerable<CadDesignItem> items)
    {
        var names = items.Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
        var prefix = _documentNames().ItemPrefix;
        var number = 1;
        for (; names.Contains(prefix + number.ToString()); number++) { }
        return prefix + number;
    }
    public CadDesignItem CreateItem(string? name = null)
    {
        EnsureNoCommandCandidate(true);
        var document = Document;
        var items = document.Items ?? throw new InvalidOperationException("工程尚未迁移物品身份。");
        // The item list is capped at 1000 entries, and creation fails at that count.
        if (items.Count >= 1000) throw new InvalidOperationException("物品数量已达上限。");
        var item = new CadDesignItem(Guid.NewGuid(), string.IsNullOrWhiteSpace(name) ? NextItemName(items) : name.Trim(), default(CadPartPurpose), CadRigidPose.Identity);
        // Only generated names are recorded, keyed by item id, and only while an automatic project
        // name is pending.
        if (_automaticProjectNamePending && string.IsNullOrWhiteSpace(name)) _automaticEmptyItemNames[item.Id] = item.Name;
        // The new item becomes active and the selection is cleared in the same commit.
        Commit(document with { Items = items.Append(item).ToArray(), ActiveItemId = item.Id, SelectedObjectIds = new HashSet<Guid>() });
        return item;
    }
    public void ActivateItem(Guid? itemId)
    {
        EnsureNoCommandCandidate(false);
        // Activation goes through the editor instead of Commit and passes false to the candidate
        // check.
        _editor.ActivateItem(itemId);
    }
    public void RenameItem(Guid itemId, string name)
    {
        EnsureNoCommandCandidate(true);
        // Length is measured before trimming, so surrounding whitespace counts toward the 200
        // limit.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200) throw new ArgumentException("物品名称无效。", nameof(name));
        var document = Document;
        // Single throws if the item no longer exists, before the lock test.
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能修改。");
        var items = Items.Select(x => x.Id == itemId ? x with { Name = name.Trim() } : x).ToArray();
        var assembly = document.Assembly;
        // An assembly occurrence sharing the item's id gets its definition renamed too, so both
        // names stay equal.
        if (assembly?.Occurrences.FirstOrDefault(x => x.Id == itemId) is { } occurrence)
            assembly = assembly with { Definitions = assembly.Definitions.Select(x => x.Id == occurrence.DefinitionId ? x with { Name = name.Trim() } : x).ToArray() };
        Commit(document with { Items = items, Assembly = assembly });
    }
    public void SetItemEditPose(Guid itemId, CadRigidPose pose)
    {
        EnsureNoCommandCandidate(true);
        // The pose is validated before the lock check, so an invalid pose fails even on a locked
        // item.
        pose.Validate();
        var document = Document;
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能变换。");
        Commit(document with { Items = Items.Select(x => x.Id == itemId ? x with { EditPose = pose } : x).ToArray() });
    }
    /// <summary>Sets the item's print orientation. The pose's origin is discarded; a null pose
    /// clears the orientation.</summary>
    public void SetItemPrintPose(Guid itemId, CadRigidPose? pose)
    {
        EnsureNoCommandCandidate(true);
        var item = Items.SingleOrDefault(x => x.Id == itemId) ?? throw new InvalidOperationException("物品已不存在。");
        if (item.IsLocked) throw new InvalidOperationException("锁定物品不能改变打印朝向。");
        if (IsTemplateControlledItem(itemId) || item.Auxiliary is not null) throw new InvalidOperationException("模板物品与试配片沿用模板的推荐打印姿态，不单独设置打印朝向。");
        // The origin is zeroed so only rotation is stored. A new pose differing from the current
        // one only in origin therefore compares equal and commits nothing.
        var normalized = pose is null ? null : pose with { Origin = CadVector3.Zero };
        normalized?.Validate();
        if (item.PrintPose == normalized) return;
        Commit(Document with { Items = Items.Select(x => x.Id == itemId ? x with { PrintPose = normalized } : x).ToArray() });
    }
    /// <summary>
    /// An item is template controlled if a multi-template node outputs to it, or a plain template
    /// node's template object sits in it. Nodes with a MultiTemplate are not tested for Template,
    /// and part-set outputs are not considered.
    /// </summary>
    public bool IsTemplateControlledItem(Guid itemId)
    {
        var document = Document;
        return document.Procedural is { } s
            && s.Program.Nodes.Any(node => node.MultiTemplate is { } multi
                ? multi.Outputs.Any(output => output.ItemId == itemId)
                : node.Template is not null && document.Objects.Any(value =>
                    value.ItemId == itemId && value.Id == CadProceduralGraph.ObjectId(s.Program.Id, node.Id, "template_" + node.Id)));
    }
    public void SetItemLocked(Guid itemId, bool locked)
    {
        EnsureNoCommandCandidate(true);
        // There is no lock check here, so this is how a locked item gets unlocked. Only a missing
        // id fails.
        if (Items.All(x => x.Id != itemId)) throw new InvalidOperationException("物品已不存在。");
        Commit(Document with { Items = Items.Select(x => x.Id == itemId ? x with { IsLocked = locked } : x).ToArray() });
    }
    public void SetItemPurpose(Guid itemId, CadPartPurpose purpose)
    {
        EnsureNoCommandCandidate(true);
        // Enum.IsDefined rejects numeric values cast to CadPartPurpose that match no named member.
        if (!Enum.IsDefined(purpose)) throw new ArgumentOutOfRangeException(nameof(purpose));
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能改变用途。");
        var assembly = Document.Assembly;
        // The purpose is mirrored onto the assembly occurrence with the same id, so both records
        // agree.
        if (assembly?.Occurrences.Any(x => x.Id == itemId) == true) assembly = assembly with { Occurrences = assembly.Occurrences.Select(x => x.Id == itemId ? x with { Purpose = purpose } : x).ToArray() };
        Commit(Document with { Items = Items.Select(x => x.Id == itemId ? x with { Purpose = purpose } : x).ToArray(), Assembly = assembly });
    }
    public void SetItemVisible(Guid itemId, bool visible)
    {
        EnsureNoCommandCandidate(true);
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能改变显隐。");
        Commit(Document with { Items = Items.Select(x => x.Id == itemId ? x with { IsVisible = visible } : x).ToArray() });
    }
}
