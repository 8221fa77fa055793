/*
 * Serializes procedural documents through a fixed wire shape and, for copying, passes meshes
 * through JSON by position rather than by content. CopyOptions adds the mesh converter to the
 * document converter. That converter only works on one thread inside a Begin scope: writing
 * records each mesh in a thread-static list, and reading hands back the same instances from that
 * list. A copy therefore has to serialize and deserialize within the same scope.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

internal static class CadProceduralJson
{
    /// <summary>
    /// Both option sets cap nesting at 64 levels. Options has no mesh converter, so it writes
    /// meshes with the default serialization.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = new()
    {
        Converters = { new CadProceduralDocumentConverter() },
        MaxDepth = 64
    };

    internal static JsonSerializerOptions CopyOptions { get; } = new()
    {
        Converters = { new CadProceduralDocumentConverter(), new CadProceduralSharedMeshConverter() },
        MaxDepth = 64
    };
}

internal sealed class CadProceduralSharedMeshConverter : JsonConverter<CadMeshData>
{
    /// <summary>
    /// Being thread-static, this list is kept separately for copies on different threads, and it is
    /// null outside any scope.
    /// </summary>
    [ThreadStatic] private static List<CadMeshData>? _meshes;

    /// <summary>
    /// Disposing the returned scope restores whatever list was active before it, so scopes can
    /// nest.
    /// </summary>
    internal static IDisposable Begin()
    {
        return new Scope();
    }

    public override CadMeshData? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var meshes = _meshes ?? throw new JsonException("网格引用只能在生成复制范围内读取。");
        // The unsigned cast lets one range check also reject negative indexes, since -1 becomes a
        // value far above Count.
        if (reader.TokenType != JsonTokenType.Number ||
            !reader.TryGetInt32(out var index) || (uint)index >= (uint)meshes.Count)
        {
            throw new JsonException("网格引用无效。");
        }

        return meshes[index];
    }

    public override void Write(
        Utf8JsonWriter writer,
        CadMeshData value,
        JsonSerializerOptions options)
    {
        var meshes = _meshes ?? throw new JsonException("网格引用只能在生成复制范围内写入。");
        // The number written is the mesh's position in the list: the first mesh written becomes 0
        // and the second becomes 1. A mesh written twice is stored twice under two indexes.
        writer.WriteNumberValue(meshes.Count);
        meshes.Add(value);
    }

    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the outer list is captured before
        /// it is replaced.
        /// </summary>
        private readonly List<CadMeshData>? _outer = _meshes;

        internal Scope()
        {
            _meshes = new();
        }

        public void Dispose()
        {
            _meshes = _outer;
        }
    }
}

internal sealed class CadProceduralDocumentConverter : JsonConverter<CadDocument>
{
    /// <summary>
    /// Wire shape of a document. The four optional members are left out of the JSON when they are
    /// null.
    /// </summary>
    private sealed record DocumentData(
        Guid ProjectId,
        long Revision,
        CadObject[] Objects,
        Guid[] SelectedObjectIds,
        CadGroup[] Groups,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        CadDesignItem[]? Items = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        Guid? ActiveItemId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        CadAssembly? Assembly = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        CadDesignArchiveData? DesignData = null);

    public override CadDocument Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var data = JsonSerializer.Deserialize<DocumentData>(ref reader, options) ??
            throw new JsonException("缺少基础文档。");
        // Rejects JSON that omits a collection or sets it to null, since the record's parameters
        // would otherwise come through as null.
        if (data.Objects == null || data.SelectedObjectIds == null || data.Groups == null)
        {
            throw new JsonException("基础文档缺少集合。");
        }

        return new CadDocument(
            data.Objects,
            data.SelectedObjectIds.ToHashSet(),
            data.Groups)
        {
            ProjectId = data.ProjectId,
            Revision = data.Revision,
            Items = data.Items,
            ActiveItemId = data.ActiveItemId,
            Assembly = data.Assembly,
            DesignData = data.DesignData
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        CadDocument value,
        JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, new DocumentData(
            value.ProjectId,
            value.Revision,
            value.Objects.ToArray(),
            value.SelectedObjectIds.Order().ToArray(),
            value.Groups.ToArray(),
            value.Items?.ToArray(),
            value.ActiveItemId,
            value.Assembly,
            value.DesignData), options);
    }
}

/// <summary>
/// The procedural program of a document with the base document it runs on, the per-feature
/// caches of the last evaluation and the output names bound to result objects.
/// </summary>
public sealed record CadProceduralState(
    CadProceduralProgram Program,
    CadDocument BaseDocument,
    IReadOnlyList<CadFeatureCache> Caches,
    IReadOnlyDictionary<string, Guid> OutputBindings,
    string ResultFingerprint)
{
    public int CacheFingerprintVersion { get; set; }
    public string EnvironmentFingerprint { get; init; } = "";
    /// <summary>
    /// Defaults to a presentation built from two empty collections rather than null.
    /// </summary>
    public CadProceduralPresentationState Presentation { get; init; } = new([], []);
    public IReadOnlyList<CadDirectObjectEdit>? DirectEdits { get; set; }
    /// <summary>Why the program cannot be edited or run here; null when it can.</summary>
    public string? ReadOnlyReason { get; init; }
    /// <summary>A local native result adopted into this program and not yet rebuilt.</summary>
    public CadProceduralLocalAdoption? LocalAdoption { get; init; }
    /// <summary>The adoption an earlier evaluation of the same program came from.</summary>
    public CadProceduralLocalAdoption? LocalOrigin { get; set; }
}

/// <summary>
/// Fingerprints of the program, geometry and ownership a local native result was adopted against.
/// </summary>
public sealed record CadProceduralLocalAdoption(
    int Version,
    string ProgramFingerprint,
    string GeometryFingerprint,
    string OwnershipFingerprint);

/// <summary>
/// What one feature node changed in the document when it last ran, with the output names and
/// workplane it left behind.
/// </summary>
public sealed record CadFeatureCache(
    string NodeId,
    string InputFingerprint,
    IReadOnlyList<CadObject> ChangedObjects,
    IReadOnlyList<Guid> RemovedObjectIds,
    IReadOnlyList<CadGroup> ChangedGroups,
    IReadOnlyList<Guid> RemovedGroupIds,
    IReadOnlyDictionary<string, Guid> References,
    CadWorkplane Workplane)
{
    /// <summary>
    /// Optional and null unless set. It maps an object id to a table of string keys and string
    /// values.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>? SourceProperties { get; init; }
}
