/*
 * An immutable CAD document record in which each editing method returns a copy made with a
 * with-expression and leaves the original unchanged. These copies carry ProjectId and Revision
 * over as they are. Add and AddRange first pass new objects through BindNewObject, which can
 * attach them to a design item, and then make the new objects the whole selection. Remove and
 * WithSelection keep the selection to ids that still exist, and Remove also normalizes groups
 * against the surviving ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Editing;
using TorviNia.Core.Procedural;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

public sealed record CadDocument(
    IReadOnlyList<CadObject> Objects,
    IReadOnlySet<Guid> SelectedObjectIds,
    IReadOnlyList<CadGroup> Groups)
{
    /// <summary>
    /// Builds a document with no groups.
    /// </summary>
    public CadDocument(IReadOnlyList<CadObject> objects, IReadOnlySet<Guid> selectedObjectIds)
        : this(objects, selectedObjectIds, Array.Empty<CadGroup>())
    {
    }

    /// <summary>进程内项目证书，供外部投射防止跨项目误释放。</summary>
    public Guid ProjectId { get; init; } = Guid.NewGuid();

    /// <summary>运行期可变内容版本；同时绑定项目证书与版本值，阻止版本回退或对象图被内部替换后仍复用旧投射。</summary>
    public long Revision { get; init; }

    [JsonIgnore] public IReadOnlyList<CadDesignItem>? Items { get; init; }
    [JsonIgnore] public Guid? ActiveItemId { get; init; }
    [JsonIgnore] public CadAssembly? Assembly { get; init; }
    [JsonIgnore] public CadDesignArchiveData? DesignData { get; init; }
    [JsonIgnore] public CadProceduralState? Procedural { get; init; }
    [JsonIgnore] public CadQuerySource? CadQuery { get; init; }
    [JsonIgnore] public CadOperationsSource? OperationsSource { get; init; }
    [JsonIgnore] public CadBrepDocumentState? Brep { get; init; }

    /// <summary>
    /// Each access builds a new instance, so every empty document gets its own ProjectId from the
    /// property initializer.
    /// </summary>
    public static CadDocument Empty => new([], new HashSet<Guid>(), Array.Empty<CadGroup>());

    public CadDocument Add(CadObject item)
    {
        // Binding runs before the copy is made, so a missing item target throws and no new
        // document is produced.
        var bound = BindNewObject(item);
        return this with
        {
            Objects = [.. Objects, bound],
            SelectedObjectIds = new HashSet<Guid> { bound.Id }
        };
    }

    public CadDocument AddRange(IEnumerable<CadObject> items)
    {
        // ToArray runs every binding up front; an empty input leaves the objects unchanged and
        // clears the selection.
        var bound = items.Select(BindNewObject).ToArray();
        return this with
        {
            Objects = [.. Objects, .. bound],
            SelectedObjectIds = bound.Select(x => x.Id).ToHashSet()
        };
    }

    /// <summary>
    /// Every object with a matching Id is swapped; if none matches, the list comes back unchanged
    /// and nothing throws.
    /// </summary>
    public CadDocument Replace(CadObject item) => this with
    {
        Objects = Objects.Select(existing => existing.Id == item.Id ? item : existing).ToArray()
    };

    /// <summary>
    /// Objects are taken as given, with no item binding and no selection or group cleanup.
    /// </summary>
    public CadDocument ReplaceObjects(IEnumerable<CadObject> objects) => this with { Objects = objects.ToArray() };

    public CadDocument Remove(IReadOnlySet<Guid> objectIds)
    {
        var objects = Objects.Where(item => !objectIds.Contains(item.Id)).ToArray();
        // The surviving ids drive both the selection filter and the group normalization, so
        // removed objects disappear from both.
        var liveIds = objects.Select(item => item.Id).ToHashSet();
        return this with
        {
            Objects = objects,
            SelectedObjectIds = SelectedObjectIds.Where(liveIds.Contains).ToHashSet(),
            Groups = CadGroupService.NormalizeAfterObjectRemoval(Groups, liveIds)
        };
    }

    public CadDocument WithSelection(IEnumerable<Guid> objectIds)
    {
        // Ids of objects not in the document are dropped silently, and repeated ids collapse into
        // one.
        var liveIds = Objects.Select(item => item.Id).ToHashSet();
        return this with { SelectedObjectIds = objectIds.Where(liveIds.Contains).ToHashSet() };
    }

    public CadObject GetRequiredObject(Guid objectId) =>
        Objects.FirstOrDefault(item => item.Id == objectId) ??
        throw new KeyNotFoundException($"找不到 CAD 对象：{objectId}");

    /// <summary>
    /// 仅供外部无关/只读管线（3MF、切片载荷设备审计等）。必须是真实脱离快照：复制引用数组与可变选择集，
    /// 并拷贝 Group 成员数组，后续专业命令直接把新文档设为 App 当前文档时不会把旧文档别名一起改写。
    /// </summary>
    public CadDocument CreateDetachedSnapshot() => this with
    {
        Objects = [.. Objects],
        SelectedObjectIds = SelectedObjectIds.ToHashSet(),
        Groups = [.. Groups.Select(group => group with { MemberObjectIds = [.. group.MemberObjectIds] })],
        Items = Items?.ToArray(),
        Brep = Brep is { } brep ? brep with { Sources = brep.Sources.ToArray() } : null
    };

    private CadObject BindNewObject(CadObject item)
    {
        // Documents without an item list, and objects that already carry an ItemId, pass through
        // unchanged.
        if (Items is null || item.ItemId is not null)
            return item;

        // With no ActiveItemId and exactly one item, that item is the target; with two items and
        // no active id the target is null, and the next check throws.
        var target = ActiveItemId ?? (Items.Count == 1 ? Items[0].Id : null);
        // This also throws when ActiveItemId names an item missing from Items.
        if (target is null || Items.All(x => x.Id != target.Value))
            throw new InvalidOperationException("新对象缺少明确物品目标。");

        return item with { ItemId = target };
    }
}
