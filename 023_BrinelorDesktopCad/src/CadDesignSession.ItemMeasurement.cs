/*
 * Keeps each item's assembly definition in step with the item's final output objects, and measures
 * items by compiling their local geometry into meshes and taking axis-aligned bounds. Local bounds
 * come straight from mesh vertices. World bounds map each vertex through the item's edit pose, or
 * through the evaluated assembly placement when the assembly view is requested. A one-entry cache
 * holds the last compiled item mesh. The batch scale and platform placement methods work on a
 * snapshot of Document and throw instead of committing if Document was replaced in the meantime.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
namespace Brinelor.Desktop.Cad;
public sealed partial class CadDesignSession
{
    /// <summary>
    /// Returns only the number of newly registered items; definitions whose outputs were updated
    /// change the document but are not counted. All changes build up in a local copy and are
    /// committed once at the end, so a throw partway through discards earlier updates.
    /// </summary>
    public int EnsureAssemblyItems()
    {
        EnsureNoCommandCandidate(true);
        if (Document.Items is null) return 0;
        var document = Document;
        var changed = false;
        var items = 0;
        foreach (var item in document.Items)
        {
            // Output roots are recomputed from the working copy on each pass, so registrations
            // made for earlier items are visible to later ones.
            var outputs = CadAssemblyService.OutputRoots(document).Where(id => document.GetRequiredObject(id).ItemId == item.Id).ToArray();
            if (document.Assembly?.Occurrences.FirstOrDefault(x => x.Id == item.Id) is { } occurrence)
            {
                var definition = document.Assembly.Definitions.Single(x => x.Id == occurrence.DefinitionId);
                // The comparison is by set, so a different order or duplicates in OutputIds alone
                // do not cause an update.
                if (!definition.OutputIds.ToHashSet().SetEquals(outputs))
                {
                    // The empty-output check comes before the lock check, so a locked item with no
                    // outputs reports the missing-output message.
                    if (outputs.Length == 0) throw new InvalidOperationException($"已装配物品 {item.Name} 缺少最终输出，请先处理装配关系。");
                    if (item.IsLocked) throw new InvalidOperationException($"锁定物品 {item.Name} 的输出集合已变化，请先解锁。");
                    document = document with
                    {
                        Assembly = document.Assembly with
                        {
                            Definitions = document.Assembly.Definitions.Select(x => x.Id == definition.Id ? x with { OutputIds = outputs } : x).ToArray()
                        }
                    };
                    changed = true;
                }
            }
            else if (outputs.Length > 0 && !item.AssemblyExcluded)
            {
                document = CadAssemblyService.Register(document, outputs, item.Name, item.Purpose);
                changed = true;
                items++;
            }
        }
        if (changed)
        {
            Commit(document, null, "human");
        }
        return items;
    }
    /// <summary>
    /// Goes through the cached compile path. Min and Max on an empty vertex sequence throw, so an
    /// item with no geometry fails here rather than returning a box.
    /// </summary>
    public async Task<DesktopItemBounds> MeasureItemAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        var mesh = await ItemLocalGeometryAsync(Document, itemId, cancellationToken);
        return new DesktopItemBounds(
            new TorviNia.Core.Models.CadVector3(mesh.Vertices.Min(v => v.Position.X), mesh.Vertices.Min(v => v.Position.Y), mesh.Vertices.Min(v => v.Position.Z)),
            new TorviNia.Core.Models.CadVector3(mesh.Vertices.Max(v => v.Position.X), mesh.Vertices.Max(v => v.Position.Y), mesh.Vertices.Max(v => v.Position.Z)));
    }
    /// <summary>
    /// The result is the axis-aligned box of the transformed vertices, not a transformed local box.
    /// For example, vertices (0,0,0) and (1,2,3) under an identity pose give min (0,0,0) and max
    /// (1,2,3).
    /// </summary>
    public async Task<DesktopItemBounds> MeasureItemWorldAsync(
        Guid itemId, bool assemblyView, CancellationToken cancellationToken = default)
    {
        var document = Document;
        var item = document.Items?.FirstOrDefault(x => x.Id == itemId)
            ?? throw new InvalidOperationException("所选物品已不存在。");
        var mesh = await ItemLocalGeometryAsync(document, itemId, cancellationToken);
        var pose = item.EditPose;
        if (assemblyView && document.Assembly is { } assembly
            && assembly.Occurrences.Any(o => o.Id == itemId))
        {
            // Occurrence ids are matched against item ids. If the evaluator returns no pose for
            // the item, the edit pose is used.
            pose = CadAssemblyPlacement.Evaluate(assembly).GetValueOrDefault(itemId) ?? item.EditPose;
        }
        // Starting at the infinities lets the first vertex set every bound. With no vertices, minX
        // stays positive infinity, and the finiteness check below reports an empty item.
        var minX = double.PositiveInfinity; var minY = minX; var minZ = minX;
        var maxX = double.NegativeInfinity; var maxY = maxX; var maxZ = maxX;
        foreach (var vertex in mesh.Vertices)
        {
            var p = pose.Point(vertex.Position);
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
        }
        if (!double.IsFinite(minX)) throw new InvalidOperationException("空物品没有可测量的最终实体。");
        return new DesktopItemBounds(new TorviNia.Core.Models.CadVector3(minX, minY, minZ), new TorviNia.Core.Models.CadVector3(maxX, maxY, maxZ));
    }
    /// <summary>
    /// Uses the caller's compiler and bypasses the cache and the compilation counter.
    /// </summary>
    private static async Task<DesktopItemBounds> MeasureItemAsync(
        TorviNia.Core.Models.CadDocument source,
        Guid id,
        DesktopCadMeshCompiler compiler,
        CancellationToken token)
    {
        var mesh = await compiler.CompileItemLocalGeometryAsync(source, id, token);
        return new DesktopItemBounds(new TorviNia.Core.Models.CadVector3(mesh.Vertices.Min(v => v.Position.X), mesh.Vertices.Min(v => v.Position.Y), mesh.Vertices.Min(v => v.Position.Z)),
            new TorviNia.Core.Models.CadVector3(mesh.Vertices.Max(v => v.Position.X), mesh.Vertices.Max(v => v.Position.Y), mesh.Vertices.Max(v => v.Position.Z)));
    }
    /// <summary>
    /// Counts only real compilations, meaning cache misses, so tests can see whether the cache was
    /// hit.
    /// </summary>
    internal int ItemLocalGeometryCompilations { get; private set; }
    private void ClearItemLocalGeometryCache() => _itemLocalGeometry = null;
    private async Task<TorviNia.Core.Models.CadMeshData> ItemLocalGeometryAsync(
        TorviNia.Core.Models.CadDocument document, Guid itemId, CancellationToken cancellationToken)
    {
        var objects = document.Objects.Where(o => o.ItemId == itemId).ToArray();
        var sourceFrame = document.Items?.FirstOrDefault(x => x.Id == itemId)?.SourceFrame
            ?? TorviNia.Core.Models.CadRigidPose.Identity;
        var ids = objects.Select(o => o.Id).ToHashSet();
        var groups = document.Groups.Where(group => group.MemberObjectIds.Any(ids.Contains)).ToArray();
        // Objects are compared by reference and in order, so any replaced object record misses the
        // cache. Groups use element equality, and any group touching one of the item's objects
        // counts.
        if (_itemLocalGeometry is { } cached && cached.ItemId == itemId
            && cached.Objects.Length == objects.Length
            && cached.Objects.Zip(objects).All(pair => ReferenceEquals(pair.First, pair.Second))
            && cached.Frame == sourceFrame
            && cached.Groups.SequenceEqual(groups))
        {
            return cached.Mesh;
        }
        using var compiler = new DesktopCadMeshCompiler();
        var mesh = await compiler.CompileItemLocalGeometryAsync(document, itemId, cancellationToken);
        // Cancellation is checked after compiling, so a cancelled request neither counts nor fills
        // the cache.
        cancellationToken.ThrowIfCancellationRequested();
        ItemLocalGeometryCompilations++;
        // There is a single slot, so measuring another item evicts the previous mesh.
        _itemLocalGeometry = (itemId, objects, sourceFrame, groups, mesh);
        return mesh;
    }
    /// <summary>
    /// ResizeOrMirrorItemAsync receives null for whichever argument does not apply.
    /// </summary>
    public Task ResizeItemAsync(
        Guid itemId, TorviNia.Core.Models.CadVector3 size, CancellationToken cancellationToken = default)
        => ResizeOrMirrorItemAsync(itemId, size, null!, cancellationToken);
    public Task MirrorItemAsync(Guid itemId, string axis, CancellationToken cancellationToken = default)
        => ResizeOrMirrorItemAsync(itemId, null, axis, cancellationToken);
    public async Task ScaleItemsInEditWorldAsync(IEnumerable<Guid> itemIds, TorviNia.Core.Models.CadVector3 factor, TorviNia.Core.Models.CadVector3 pivot, CancellationToken cancellationToken = default)
    {
        var ids = ValidateItemBatch(itemIds);
        // Zero and negative factors are rejected on every axis, so this path cannot mirror.
        if (!double.IsFinite(factor.X) || !double.IsFinite(factor.Y) || !double.IsFinite(factor.Z) || factor.X <= 0 || factor.Y <= 0 || factor.Z <= 0)
            throw new ArgumentException("缩放倍率必须为有限正数。");
        // Operations accumulate in the batch session, and Document is untouched until the final
        // commit.
        var source = Document; var stage = CreateItemBatchSession(source);
        foreach (var id in ids)
        {
            var item = source.Items.Single(x => x.Id == id);
            var objects = source.Objects.Where(x => x.ItemId == id).ToArray();
            var frame = source.Items.Single(x=>x.Id==id).SourceFrame.Compose(item.EditPose.Inverse());
            var transforms = objects.Select(x => TransformItemSource(x.Transform, frame, pivot, factor)).ToArray();
            // Each item gets one Scale operation restricted to that item's own object ids.
            await stage.ApplyDirectOperationsAsync(
                [new CadOperation
                {
                    Id = "whole-item-scale", Kind = CadOperationKind.Scale,
                    Transforms = transforms
                }],
                objects.Select(x => x.Id).ToArray(), cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The check is by reference, so any commit made while awaiting counts as a change.
        if (!ReferenceEquals(source, Document)) throw new InvalidOperationException("缩放期间工程已变化。");
        // The selection is restored from the snapshot.
        Commit(stage.Document with { SelectedObjectIds = source.SelectedObjectIds });
    }

    /// <summary>
    /// Computes one shared delta from the vertices of all listed items, mapped through their edit
    /// poses, so the items move together and keep their relative layout. Meshes are compiled fresh
    /// here, not taken from the cache.
    /// </summary>
    public async Task PlaceItemsOnPlatformAsync(IEnumerable<Guid> itemIds, bool center, CancellationToken cancellationToken = default)
    {
        var ids = ValidateItemBatch(itemIds);
        var source = Document; using var compiler = new DesktopCadMeshCompiler();
        var points = new List<TorviNia.Core.Models.CadVector3>();
        foreach (var id in ids)
        {
            var item = source.Items.Single(x => x.Id == id);
            var mesh = await compiler.CompileItemLocalGeometryAsync(source, id, cancellationToken);
            points.AddRange(mesh.Vertices.Select(v => item.EditPose.Point(v.Position)));
        }
        // With center, the combined XY box centre moves to the origin and Z is unchanged; for
        // example, an X range of -2 to 6 gives a delta X of -2. Otherwise only Z moves, so the
        // lowest point lands at 0; for example, a minimum Z of 1.5 gives a delta Z of -1.5.
        var delta = center ? new TorviNia.Core.Models.CadVector3(-(points.Min(p => p.X) + points.Max(p => p.X)) / 2, -(points.Min(p => p.Y) + points.Max(p => p.Y)) / 2, 0)
            : new TorviNia.Core.Models.CadVector3(0, 0, -points.Min(p => p.Z));
        cancellationToken.ThrowIfCancellationRequested();
        if (!ReferenceEquals(source, Document)) throw new InvalidOperationException("摆放计算期间工程已变化。");
        // Only Origin is shifted, and each item's orientation is kept.
        SetItemEditPoses(source.Items
            .Where(x => ids.Contains(x.Id))
            .ToDictionary(x => x.Id, x => x.EditPose with { Origin = x.EditPose.Origin + delta }));
    }
}
