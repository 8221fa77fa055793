/*
 * Enforces item-ownership rules on CAD documents, upgrades legacy procedural caches in project
 * snapshots, and writes mesh data as JSON. Bind attaches owners to objects. Validate checks item
 * definitions, object and group ownership, and the procedural base document. Protect first
 * compares each locked item's definition, groups and objects before and after an edit, then
 * validates the edited document. Upgrade rebuilds caches only when some cache lacks source
 * properties, and keeps the original document unless the rebuilt model matches. The mesh converter
 * reads a flat legacy shape and writes vertices in one of two property orders.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
namespace TorviNia.Core.Services;
/// <summary>附录 J 的工程创作物品源定义契约；不得推断、创建或降级软件物品。</summary>
internal static class CadItemSourceContract
{
    internal static IReadOnlyList<CadObject> Bind(
        IReadOnlyList<CadObject> objects,
        IReadOnlyDictionary<Guid, Guid> owners)
    {
        // The map must be exactly as large as the object list, so the lookups below cannot leave
        // extra owner entries unused when object ids are distinct.
        if (owners.Count != objects.Count) throw new System.IO.InvalidDataException("对象物品映射不完整。");
        // The throw expression aborts the whole bind on the first object that has no owner; a new
        // array is returned and the input list is not changed.
        return objects.Select(x => x with { ItemId = owners.TryGetValue(x.Id, out Guid owner) ? owner : throw new System.IO.InvalidDataException("对象缺少物品归属。") }).ToArray();
    }
    internal static void Validate(CadDocument document)
    {
        // Documents with an assembly are rejected before any item check.
        if (document.Assembly is not null) throw new System.IO.InvalidDataException("当前 APP 不支持装配编辑源。");
        IReadOnlyList<CadDesignItem>? items = document.Items;
        if (items is null)
        {
            // With no item definitions, neither an active item nor any object owner may be set;
            // such a document is valid as it is.
            if (document.ActiveItemId is not null || document.Objects.Any(x => x.ItemId is not null)) throw new System.IO.InvalidDataException("物品归属缺少定义。");
            return;
        }
        // An item is rejected if any of these fail: at most 1000 items, each with a non-empty id,
        // a non-blank name of at most 200 characters, a defined purpose, and an id used only once.
        if (items.Count > 1000 || items.Any(x => x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.Name) || x.Name.Length > 200 || !Enum.IsDefined(x.Purpose)) || items.Select(x => x.Id).Distinct().Count() != items.Count)
            throw new System.IO.InvalidDataException("物品定义无效。");
        foreach (CadDesignItem item in items) { item.EditPose.Validate(); item.SourceFrame.Validate(); item.Auxiliary?.Validate(); }
        HashSet<Guid> ids = items.Select(x => x.Id).ToHashSet();
        if ((document.ActiveItemId is Guid active && !ids.Contains(active)) || document.Objects.Any(x => x.ItemId is not Guid id || !ids.Contains(id))) throw new System.IO.InvalidDataException("物品身份映射无效。");
        // ToDictionary throws ArgumentException on duplicate object ids, so duplicates fail here.
        var owners = document.Objects.ToDictionary(x => x.Id, x => x.ItemId);
        // Each group's members are mapped to their owners, and unknown ids map to null. Members
        // owned by items X and Y give two distinct values, so the group is rejected. A group
        // containing only unknown ids gives one value and passes.
        if (document.Groups.Any(g => g.MemberObjectIds.Select(id => owners.GetValueOrDefault(id)).Distinct().Count() > 1)) throw new System.IO.InvalidDataException("逻辑组不能跨物品。");
        CadProceduralState? state = document.Procedural;
        // The procedural base document must list the same item ids in the same order, and every
        // base object must belong to one of them.
        if (state is not null && (state.BaseDocument.Items is null || !state.BaseDocument.Items.Select(x => x.Id).SequenceEqual(items.Select(x => x.Id)) || state.BaseDocument.Objects.Any(x => x.ItemId is not Guid id || !ids.Contains(id))))
            throw new System.IO.InvalidDataException("程序源物品映射不一致。");
    }
    internal static void Protect(CadDocument before, CadDocument after)
    {
        // A document without items has no locks, so nothing is compared or validated.
        if (before.Items is null) return;
        foreach (CadDesignItem item in before.Items.Where(x => x.IsLocked))
        {
            HashSet<Guid> objectIds = before.Objects.Where(x => x.ItemId == item.Id).Select(x => x.Id).ToHashSet();
            // A locked item passes only if it still exists, its definition equals the earlier one,
            // and its groups and objects serialize identically. Both sides are sorted by id, so
            // reordering alone is allowed. A deleted item yields null and fails.
            if (after.Items?.SingleOrDefault(x => x.Id == item.Id) == item
                && JsonSerializer.Serialize(before.Groups.Where(g => g.MemberObjectIds.Any(objectIds.Contains)).OrderBy(g => g.Id)) == JsonSerializer.Serialize(after.Groups.Where(g => g.MemberObjectIds.Any(objectIds.Contains)).OrderBy(g => g.Id))
                && JsonSerializer.Serialize(before.Objects.Where(x => x.ItemId == item.Id).OrderBy(x => x.Id)) == JsonSerializer.Serialize(after.Objects.Where(x => x.ItemId == item.Id).OrderBy(x => x.Id))) continue;
            throw new InvalidOperationException("锁定物品不能修改或删除。");
        }
        // Validation runs only after every locked item has been confirmed unchanged.
        Validate(after);
    }
}
/// <summary>附录 T 的旧缓存升级入口；它是独立命令，绝不由加载、求值或保存隐式触发。</summary>
public static class CadLegacyCacheMigration
{
    public static CadProjectSnapshot Upgrade(CadProjectSnapshot snapshot, bool mobile = true, CadDesignExecutors? executors = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        CadProceduralState? state = snapshot.Document.Procedural;
        if (state is null) return snapshot;
        CadProjectV4Contract.Validate(snapshot);
        CadProjectV5Contract.ValidateState(state, snapshot.Document);
        // If every cache already has source properties, there is nothing legacy to rebuild and the
        // snapshot is returned as is.
        if (!state.Caches.Any(cache => cache.SourceProperties is null)) return snapshot;
        CadDesignArchiveContract.ValidateStructure(snapshot.Document, mobile);
        if (state.ReadOnlyReason is not null) throw new InvalidDataException("LEGACY_CACHE_UPGRADE_REQUIRED：当前版本不能执行旧工程程序。");
        CadProceduralEvaluation evaluation;
        // Only the listed exception types are wrapped. Cancellation and other exceptions propagate
        // unchanged.
        try { evaluation = CadProceduralEvaluator.RebuildLegacyCache(state, executors, cancellationToken); }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.InvalidDataException or ArgumentException or NotSupportedException)
        { throw new InvalidDataException("LEGACY_CACHE_MIGRATION_FAILED：无法安全重建旧工程缓存；请使用具备对应几何与资源能力的宿主。", ex); }
        // The rebuilt document keeps the snapshot's own revision and design data.
        var migrated = snapshot with { Document = evaluation.Document with { Revision = snapshot.Document.Revision, DesignData = snapshot.Document.DesignData } };
        CadProjectPersistencePrimitives.Validate(migrated);
        CadDesignArchiveContract.Validate(migrated.Document, mobile);
        // The rebuild is accepted only if its fingerprint equals the stored result fingerprint and
        // its output bindings equal the old ones when both are sorted by key.
        if (CadProceduralEvaluator.DocumentFingerprint(migrated.Document) != state.ResultFingerprint
            || state.OutputBindings.OrderBy(x => x.Key, StringComparer.Ordinal).SequenceEqual(migrated.Document.Procedural!.OutputBindings.OrderBy(x => x.Key, StringComparer.Ordinal)) is false)
            throw new InvalidDataException("LEGACY_CACHE_MIGRATION_MISMATCH：重新求值与保留模型或稳定绑定不一致，未替换原工程。");
        // Only the procedural state is taken from the rebuild; the rest of the original document
        // is returned untouched.
        return snapshot with { Document = snapshot.Document with { Procedural = migrated.Document.Procedural } };
    }
}

/// <summary>V2/正文双遍保存的网格 DTO 转换器；读取兼容旧扁平三角表。</summary>
internal sealed class CadMeshDtoJsonConverter : JsonConverter<CadProjectV2MeshData>
{
    public override CadProjectV2MeshData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // JSON property order does not matter when reading; a null mesh throws.
        var legacy = JsonSerializer.Deserialize<LegacyMesh>(ref reader, options) ?? throw new JsonException("网格为空。");
        return new CadProjectV2MeshData { Vertices = legacy.Vertices, TriangleIndices = legacy.TriangleIndices };
    }
    public override void Write(Utf8JsonWriter writer, CadProjectV2MeshData value, JsonSerializerOptions options)
        => WriteMesh(writer, CadProjectV2Contract.ToDomain(value), options);
    internal static void WriteMesh(Utf8JsonWriter writer, CadMeshData mesh, JsonSerializerOptions options, bool canonical = false)
    {
        // Names follow the serializer's naming policy, so under camelCase "Vertices" is written as
        // "vertices".
        string Name(string name) => options.PropertyNamingPolicy?.ConvertName(name) ?? name;
        void Vector(string name, CadVector3 vector) { writer.WritePropertyName(Name(name)); writer.WriteStartObject(); writer.WriteNumber(Name("X"), vector.X); writer.WriteNumber(Name("Y"), vector.Y); writer.WriteNumber(Name("Z"), vector.Z); writer.WriteEndObject(); }
        void Indices()
        {
            writer.WritePropertyName(Name(nameof(CadMeshData.TriangleIndices)));
            writer.WriteStartArray();
            // Flushing at 64 KiB of pending output keeps the buffer bounded for large index
            // arrays.
            foreach (int index in mesh.TriangleIndices) { if (writer.BytesPending >= 65_536) writer.Flush(); writer.WriteNumberValue(index); }
            writer.WriteEndArray();
        }
        writer.WriteStartObject();
        // In canonical mode, properties are written in ordinal alphabetical order: indices before
        // vertices, and normal before position. Otherwise vertices come first and position comes
        // before normal.
        if (canonical) Indices();
        writer.WritePropertyName(Name(nameof(CadMeshData.Vertices)));
        writer.WriteStartArray();
        foreach (CadMeshVertex vertex in mesh.Vertices)
        {
            if (writer.BytesPending >= 65_536) writer.Flush();
            writer.WriteStartObject();
            if (canonical) Vector(nameof(CadMeshVertex.Normal), vertex.Normal);
            Vector(nameof(CadMeshVertex.Position), vertex.Position);
            if (!canonical) Vector(nameof(CadMeshVertex.Normal), vertex.Normal);
            writer.WritePropertyName(Name(nameof(CadMeshVertex.TextureCoordinate)));
            writer.WriteStartObject();
            writer.WriteNumber(Name("X"), vertex.TextureCoordinate.X);
            writer.WriteNumber(Name("Y"), vertex.TextureCoordinate.Y);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        if (!canonical) Indices();
        writer.WriteEndObject();
    }
    /// <summary>
    /// Carries the flat shape read by Read, which is mapped straight onto the V2 mesh.
    /// </summary>
    private sealed record LegacyMesh(CadProjectV2MeshVertex[] Vertices, int[] TriangleIndices);
}
