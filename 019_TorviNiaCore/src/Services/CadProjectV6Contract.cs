using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
namespace TorviNia.Core.Services;
internal sealed record CadProjectV5Envelope(int Version, Guid ProjectId, CadProjectV3Document Document, CadProjectV4AuthoringContext? AuthoringContext, CadProceduralState Procedural);
internal static class CadProjectV6Contract
{
    // The outer container rejects unknown properties.
    private static readonly JsonSerializerOptions StrictOptions = new(CadProjectSerializer.CreateContainerOptions()) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private static readonly IReadOnlySet<string> ReaderCapabilities = new HashSet<string>(new[]
    {
        // design.source.v6 and groups.holes.v1 are core v6 serialization responsibilities.
        "design.source.v6", "groups.holes.v1",
        // Append only newly supported versions; do not reuse ids because old clients validate their stale declaration.
        "design.archive.v1", "design.archive.v2",
        "procedural.graph.v1", "procedural.graph.v2",
        "direct_edits.components.v1",
        "desktop.assembly.v1",
        "desktop.items.v1",
        "design.hash.mesh.v3",
        "appearance.mesh.definition.v2",
    }.Concat(CadCommandRegistry.All.Select(x => "command:" + x.Id + "@1")), StringComparer.Ordinal);
    /// <summary>
    /// Builds the schema from the envelope type using a fresh DefaultJsonTypeInfoResolver over the
    /// strict options, then pins the fixed values by hand.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonNode Schema()
    {var schema = (JsonObject?)JsonSchemaExporter.GetJsonSchemaAsNode(new JsonSerializerOptions(StrictOptions) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() }, typeof(CadProjectV6Envelope));
        // With "const" set, a schema validator rejects any format other than "selritia" and any
        // version other than 6.
        schema!["$schema"] = "https://json-schema.org/draft/2020-12/schema"; schema["type"] = "object"; schema["properties"]!["format"]!["const"] = "selritia"; schema["properties"]!["version"]!["const"] = 6;
        // A reader must receive the exact supported capability id instead of relying on a validator's array recursion.
        schema["properties"]!["preservationCapabilities"]!["minItems"] = 1; schema["properties"]!["preservationCapabilities"]!["maxItems"] = 1;
        schema["properties"]!["preservationCapabilities"]!["items"]!["enum"] = new System.Text.Json.Nodes.JsonArray("design.archive.v1", "design.archive.v2"); return schema;
    }
    /// <summary>
    /// Throws NotSupportedException for Brep, OperationsSource or CadQuery sources, because this
    /// envelope cannot carry them and the messages point to the newer writers.
    /// </summary>
    internal static CadProjectV6Envelope FromDomain(CadProjectSnapshot snapshot, bool mobile = true)
    {if(snapshot.Document.Brep != null)throw new System.NotSupportedException("精确几何源必须使用保留源的新版容器，不能降级为网格。"); if(snapshot.Document.OperationsSource!=null)throw new System.NotSupportedException("操作源工程必须使用 v8 Writer，不能降级丢弃操作源。"); if(snapshot.Document.CadQuery!=null)throw new System.NotSupportedException("CadQuery 源工程必须使用 v7 Writer，不能降级丢弃 Python 源码。");
        // When mobile is true, item sources are validated and assemblies are refused; only callers
        // passing false can write Assembly.
        if(mobile) CadItemSourceContract.Validate(snapshot.Document); if(mobile && snapshot.Document.Assembly!=null)throw new System.InvalidOperationException("当前移动源格式不能编辑装配，请保存完整 .selritiax 工程。");
        CadProjectPersistencePrimitives.Validate(snapshot); CadDesignArchiveContract.Validate(snapshot.Document, mobile);
        // A read-only reason on either the snapshot or its procedural state blocks writing the
        // project out as editable.
        if(snapshot.ReadOnlyReason!=null||snapshot.Document.Procedural?.ReadOnlyReason!=null) throw new System.InvalidOperationException("只读工程不能重新序列化为可编辑工程。");
        // The v4 contract supplies the project id, document and authoring context; procedural
        // state is stored separately through CadProceduralCacheInputs.ForStorage.
        var core=CadProjectV4Contract.FromDomain(snapshot); var procedural=snapshot.Document.Procedural;
        // Local adoption, local origin or output ownership would be lost in this format, so the
        // write stops with an InvalidOperationException.
        if(procedural?.LocalAdoption!=null||procedural?.LocalOrigin!=null||procedural?.Program.OutputOwnership!=null)throw new System.InvalidOperationException("本地原生 v2 工程需要桌面 selritiax 容器，不能写入会丢失归属或认可的旧格式。");
        // Writes exactly one preservation id; for example, DesignData with SchemaVersion 2 gives
        // ["design.archive.v2"]. Items, ObjectOwners and ActiveItemId are set only when Items is
        // non-null, and every object then needs an ItemId. BaseObjectOwners is written only when
        // the base document has Items.
        return new("selritia",6,core.ProjectId,snapshot.Document.Revision,core.Document,core.AuthoringContext,procedural==null?null:CadProceduralCacheInputs.ForStorage(procedural),snapshot.Document.DesignData,snapshot.BusinessMetadata,new[]{"design.archive.v"+(snapshot.Document.DesignData?.SchemaVersion??1)},RequiredCapabilities(snapshot.Document),snapshot.Document.Assembly,
            snapshot.Document.Items?.ToArray(),snapshot.Document.Items==null?null:snapshot.Document.Objects.ToDictionary(x=>x.Id,x=>x.ItemId ?? throw new System.IO.InvalidDataException("对象缺少物品归属。")),snapshot.Document.Items==null?null:snapshot.Document.ActiveItemId,procedural?.BaseDocument.Items==null?null:procedural.BaseDocument.Objects.ToDictionary(x=>x.Id,x=>x.ItemId ?? throw new System.IO.InvalidDataException("程序基文档缺少物品归属。")));
    }
    /// <summary>
    /// Any JsonException, including one raised by an unknown member, is rethrown as
    /// InvalidDataException, and a JSON null is rejected the same way.
    /// </summary>
    internal static CadProjectSnapshot Read(byte[] bytes, bool mobile = true, IReadOnlySet<string>? readerCapabilities = null, CadDesignExecutors? legacyCacheExecutors = null, CancellationToken cancellationToken = default)
    {CadProjectV6Envelope p;try{p=JsonSerializer.Deserialize<CadProjectV6Envelope>(bytes,StrictOptions)??throw new System.IO.InvalidDataException("JSON v6 工程为空。");}catch(JsonException e){throw new System.IO.InvalidDataException("JSON v6 包含未知字段或结构无效。",e);}
        return ToDomain(p,mobile,readerCapabilities,legacyCacheExecutors,cancellationToken);}
    /// <summary>
    /// The first check needs format "selritia", version 6, a non-negative revision and exactly one
    /// preservation id, which the list pattern enforces and which must match the archive schema
    /// version.
    /// </summary>
    internal static CadProjectSnapshot ToDomain(CadProjectV6Envelope value, bool mobile, IReadOnlySet<string>? readerCapabilities, CadDesignExecutors? legacyCacheExecutors, CancellationToken cancellationToken)
    {if(value.Format!="selritia"||value.Version!=6||value.Revision<0||value.PreservationCapabilities is not [var preserved]||preserved!="design.archive.v"+(value.DesignData?.SchemaVersion??1))throw new System.IO.InvalidDataException("JSON v6 格式或数据保留能力不支持。");
        // Without procedural state the v4 path is enough; otherwise the v5 contract also restores
        // the procedural part.
        var core=value.Procedural==null?CadProjectV4Contract.ToDomain(new CadProjectV4Envelope(4,value.ProjectId,value.Document,value.AuthoringContext)):CadProjectV5Contract.ToDomain(new CadProjectV5Envelope(5,value.ProjectId,value.Document,value.AuthoringContext,value.Procedural));
        // Items and ObjectOwners must appear together, ActiveItemId needs Items, and there must be
        // one owner per object; for example, 3 objects with 2 owners are rejected.
        if((value.Items==null)!=(value.ObjectOwners==null)||value.Items==null&&value.ActiveItemId!=null||value.ObjectOwners!=null&&value.ObjectOwners.Count!=core.Document.Objects.Count)throw new System.IO.InvalidDataException("多物品检查点缺少完整身份映射。");
        // Equal counts alone are not enough: an object whose id is missing from the map still
        // throws.
        var objects=value.ObjectOwners==null?core.Document.Objects:core.Document.Objects.Select(x=>{var item=x with { ItemId = value.ObjectOwners.TryGetValue(x.Id, out var owner) ? owner : throw new System.IO.InvalidDataException("多物品检查点缺少对象归属。") }; return item; }).ToArray();
        if(value.Items!=null&&core.Document.Procedural!=null&&value.BaseObjectOwners==null)throw new System.IO.InvalidDataException("多物品程序基文档缺少身份映射。 ");
        // Base owners are accepted only with Items and procedural state, and only when their count
        // equals the base document's object count.
        if(value.BaseObjectOwners!=null){if(value.Items==null||core.Document.Procedural==null||value.BaseObjectOwners.Count!=core.Document.Procedural.BaseDocument.Objects.Count)throw new System.IO.InvalidDataException("程序基文档身份映射不完整。 ");}
        // Attach the same item map to the procedural base document.
        var procedural=core.Document.Procedural; if(procedural!=null&&value.BaseObjectOwners!=null)procedural=procedural with { BaseDocument = procedural.BaseDocument with { Objects = procedural.BaseDocument.Objects.Select(x=>{var item=x with { ItemId = value.BaseObjectOwners.TryGetValue(x.Id, out var owner) ? owner : throw new System.IO.InvalidDataException("程序基文档缺少对象归属。") }; return item; }).ToArray(), Items=value.Items, ActiveItemId=value.ActiveItemId } };
        // The envelope's revision, design data, assembly, items and ownership are overlaid on the
        // core document, and the result is marked SourceVersion 6.
        var domain=core with
        {
            SourceVersion=6,
            BusinessMetadata=value.Metadata,
            // The document revision must survive save/load verbatim.
            Document=core.Document with
            {
                Revision=value.Revision,
                DesignData=value.DesignData,
                Assembly=value.Assembly, Objects=objects,
                Items=value.Items,ActiveItemId=value.ActiveItemId,Procedural=procedural
            }
        };
        // Item validation runs only after ownership has been reattached, because it reads each
        // object's ItemId.
        if(mobile) CadItemSourceContract.Validate(domain.Document);
        // Only sources without mesh hashes, items or component edits may omit the required capability list.
        var capabilitiesOptional=!UsesMeshHash(domain.Document) && value.Items == null && domain.Document.Procedural?.DirectEdits?.Any(edit => edit.InheritedTransformComponents != null) != true;
        // A missing list is accepted only when capabilitiesOptional is true. Otherwise the
        // declared ids, sorted ordinally, must equal the recomputed set, so any extra, missing or
        // repeated id rejects the file.
        if(value.RequiredCapabilities is null ? !capabilitiesOptional : value.RequiredCapabilities.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(RequiredCapabilities(domain.Document).OrderBy(x => x, StringComparer.Ordinal)) is false) throw new System.IO.InvalidDataException("JSON v6 必需能力与实际设计不一致。");
        // The preservation id must also be available to the reader, so a set lacking
        // "design.archive.v2" refuses schema-2 design data.
        var available=readerCapabilities??ReaderCapabilities;if(RequiredCapabilities(domain.Document).Concat(value.PreservationCapabilities).Any(id=>!available.Contains(id)))throw new System.IO.InvalidDataException("READER_CAPABILITY_MISSING：当前读端不能完整保留此工程。");
        // Legacy cache migration runs only after the capability checks pass, and both validations
        // then run again on the upgraded result.
        domain=CadLegacyCacheMigration.Upgrade(domain,mobile,legacyCacheExecutors,cancellationToken);
        CadProjectPersistencePrimitives.Validate(domain);
        CadDesignArchiveContract.Validate(domain.Document,mobile);
        return domain;
    }
    /// <summary>
    /// Starts from the two core ids and returns an ordinally sorted array, so the written list is
    /// deterministic and comparable on read.
    /// </summary>
    internal static string[] RequiredCapabilities(CadDocument document)
    {HashSet<string> result = new(StringComparer.Ordinal){"design.source.v6","groups.holes.v1"};
        if(UsesMeshHash(document))result.Add("design.hash.mesh.v3");
        if(document.Assembly!=null)result.Add("desktop.assembly.v1");
        if(document.Items!=null)result.Add("desktop.items.v1");
        if(document.DesignData is {} data)result.Add("design.archive.v"+data.SchemaVersion);
        // Adds the graph version, every appearance-mesh definition version other than 1, and the
        // appearance-mesh command whenever such meshes are present.
        if(document.Procedural is {} procedural){result.Add("procedural.graph.v"+procedural.Program.Version);foreach(var version in CadProceduralAppearanceMeshes.RequiredVersions(procedural.Program))if(version!=1)result.Add("appearance.mesh.definition.v"+version);if(CadProceduralAppearanceMeshes.IsPresent(procedural.Program))result.Add("command:Advanced.AppearanceMesh@1");
            // Compiles every node with the resolved parameters and records each operation's
            // command id, using the node's OperatorVersion as the suffix.
            var values = CadProceduralGraph.ResolveParameters(procedural.Program); foreach(var node in procedural.Program.Nodes)foreach(var operation in CadProceduralGraph.Compile(node,procedural.Program,values).Operations)result.Add("command:"+CadCommandRegistry.For(operation).Id+"@"+node.OperatorVersion);
            if(procedural.DirectEdits?.Any(x => x.InheritedTransformComponents != null) == true)result.Add("direct_edits.components.v1");}
        return result.OrderBy(x=>x,StringComparer.Ordinal).ToArray();}
    /// <summary>
    /// Returns false when there is no DesignData, throws if History, Validation or Checkpoints is
    /// null or contains a null entry, and is true if any before, after, design or origin hash is a
    /// mesh hash.
    /// </summary>
    private static bool UsesMeshHash(CadDocument document)
    {var history=document.DesignData;if(history==null)return false;if(history.History==null||history.Validation==null||history.Checkpoints==null||history.History.Any(x=>x==null)||history.Validation.Any(x=>x==null)||history.Checkpoints.Any(x=>x==null))throw new System.IO.InvalidDataException("工程文件中的设计资料不完整，无法打开。");return history.History.Any(x=>MeshHash(x.BeforeHash)||MeshHash(x.AfterHash))||history.Validation.Any(x=>MeshHash(x.DesignHash))||history.Checkpoints.Any(x=>MeshHash(x.DesignHash))||MeshHash(history.Lineage?.OriginDesignHash);}
    /// <summary>
    /// A mesh hash is any string starting with "m3:" under ordinal comparison; null returns false.
    /// </summary>
    internal static bool MeshHash(string? hash)=>hash?.StartsWith("m3:",StringComparison.Ordinal)==true;
}
