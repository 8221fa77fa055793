/*
 * Saves and loads Brinelor workspaces as 3MF zip packages holding the standard content-types and
 * relationship parts, a core 3D model XML part, and a JSON metadata entry that records plates,
 * per-object placement, modifiers, marks, face paints and groups. Saving checks counts, writes the
 * archive through DurableAtomicFile on a worker thread, and can reuse an already serialized model
 * part from a WorkspaceProjectModelCache. Loading reads the metadata first, then reads the model
 * XML twice: ScanModel checks structure and counts elements, and the second pass fills arrays of
 * exactly that size. Files whose metadata has schema version 2 to 6 are rebuilt plate by plate
 * from the metadata. Any other file becomes a single plate built from the 3MF build list.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Exporting;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Shared;

namespace Brinelor.Desktop.Workspace;

internal static class WorkspaceProjectArchive
{
    /// <summary>
    /// Zip entry paths are case-sensitive lookups in ReadArchive, and the relationship target
    /// written by WriteRelationships must name this same model entry.
    /// </summary>
    private const string ModelEntryName = "3D/3dmodel.model";
    /// <summary>
    /// Optional on load: when this entry is absent the package is read as a plain 3MF with one
    /// generated plate.
    /// </summary>
    private const string MetadataEntryName = "Metadata/brinelor-workspace.json";
    /// <summary>
    /// 512 MiB cap on the compressed package, checked both when writing and before opening a file.
    /// </summary>
    private const long MaximumProjectBytes = 512L * 1024 * 1024;
    /// <summary>
    /// 4 GiB cap on the uncompressed model XML, applied to the entry's declared length, to the
    /// reading quota stream and to XmlReader's character count.
    /// </summary>
    private const long MaximumModelXmlBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Vertex and index caps are enforced per object while scanning, before any mesh array is
    /// allocated.
    /// </summary>
    private const int MaximumMeshVertices = 30_000_000;
    private const int MaximumMeshIndices = 30_000_000;
    /// <summary>
    /// Object cap applies to declared object ids, build items and the total number of items summed
    /// over all plates on save.
    /// </summary>
    private const int MaximumObjects = 256;
    private const int MaximumPlates = 32;
    private const int MaximumModifiersPerPlate = 256;
    private const int MaximumSeamAnchorsPerPlate = 256;
    private const int MaximumSurfaceMarksPerPlate = 128;
    /// <summary>
    /// Per-plate caps are checked on save and again on load, before the metadata arrays are
    /// validated entry by entry.
    /// </summary>
    private const int MaximumFacePaintsPerPlate = 100_000;
    /// <summary>
    /// Only elements in this namespace are interpreted; the scan and parse loops skip elements from
    /// any other namespace.
    /// </summary>
    private const string CoreNamespace = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, so the
    /// metadata JSON keys differ from the record property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Refuses to write anything unless the plates, the active plate, the per-plate collections and
    /// the properties all pass validation, so a rejected save leaves the destination untouched.
    /// </summary>
    public static async Task SaveAsync(
        string destinationPath,
        BuildVolume buildVolume,
        IReadOnlyList<WorkspacePlate> plates,
        Guid activePlateId,
        IReadOnlyDictionary<string, string> properties,
        CancellationToken cancellationToken,
        WorkspaceProjectModelCache? modelCache = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(plates);
        ArgumentNullException.ThrowIfNull(properties);
        // Counts items across every plate, because every plate's objects are written as model
        // resources even though only the active plate goes into the build list.
        int totalItems = plates.Sum(plate => plate.Items.Count);
        // Zero plates or zero items are rejected as well as too many. For example, two plates
        // holding 200 and 57 items make 257, which fails.
        if (plates.Count is > MaximumPlates or 0)
        {
            throw new InvalidOperationException($"3MF 项目 Plate 数量必须位于 1 到 {MaximumPlates} 之间。");
        }
        if (totalItems is > MaximumObjects or 0)
        {
            throw new InvalidOperationException($"3MF 项目对象数量必须位于 1 到 {MaximumObjects} 之间。");
        }
        if (plates.Any(plate => plate.Modifiers.Count > MaximumModifiersPerPlate
                                || plate.SeamAnchors.Count > MaximumSeamAnchorsPerPlate
                                || plate.SurfaceMarks.Count > MaximumSurfaceMarksPerPlate
                                || plate.FacePaints.Count > MaximumFacePaintsPerPlate))
        {
            throw new InvalidOperationException("3MF 项目的修改器、接缝锚点、表面标记或逐面标签数量超过安全上限。");
        }
        // The active plate id must match one of the plates, because WriteArchive and WriteMetadata
        // look it up with First.
        if (plates.All(plate => plate.Id != activePlateId))
        {
            throw new InvalidOperationException("3MF 项目当前 Plate 不存在。");
        }
        // Properties are validated and copied into an ordinal dictionary here on the caller's
        // thread. Oversized or blank entries therefore fail before any file is created, and the
        // worker only ever sees the copy.
        var validatedProperties = ValidateProperties(properties);
        // ZipArchive.Dispose may flush compressed bytes, so keep the durable commit outside it.
        await DurableAtomicFile.WriteAsync(
            destinationPath,
            (temporaryPath, token) => Task.Run(
                () => WriteArchive(temporaryPath, buildVolume, plates, activePlateId, validatedProperties, token, modelCache),
                token),
            cancellationToken).ConfigureAwait(false);
        // The cache is told about the new file only after the durable write has completed without
        // throwing.
        if (modelCache is not null)
        {
            await Task.Run(() => modelCache.Record(destinationPath, plates, activePlateId), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Not declared async, so a blank path, a missing file or an out-of-range size throws directly
    /// from this call. Only parsing failures surface through the returned task.
    /// </summary>
    public static Task<WorkspaceProjectState> LoadAsync(string sourcePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        // The full path is used for the existence check, the error message and the read, so all
        // three refer to the same file.
        string path = Path.GetFullPath(sourcePath);
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException("3MF project was not found.", path);
        }
        // An empty file or one larger than MaximumProjectBytes is rejected before the zip is
        // opened.
        if (file.Length <= 0 || file.Length > MaximumProjectBytes)
        {
            throw new InvalidDataException("3MF 项目文件大小不在允许范围内。");
        }
        // Parsing is synchronous XML and zip work, so it is moved to the thread pool. The token
        // both prevents a pending start and is checked throughout the read.
        return Task.Run(() => ReadArchiveSafely(path, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Normalizes parser failures into InvalidDataException so callers can treat every
    /// malformed-project case as one exception type.
    /// </summary>
    private static WorkspaceProjectState ReadArchiveSafely(string path, CancellationToken cancellationToken)
    {
        try
        {
            return ReadArchive(path, cancellationToken);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("3MF 模型 XML 已损坏或格式无效。", exception);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Brinelor 3MF 元数据 JSON 已损坏或格式无效。", exception);
        }
        catch (InvalidOperationException exception) when (exception is not ResourceBudgetException)
        {
            // InvalidOperationException is wrapped too, except ResourceBudgetException, which
            // passes through unchanged so callers can tell a resource budget refusal from a
            // malformed project.
            throw new InvalidDataException("3MF 项目结构不完整或存在重复数据。", exception);
        }
    }

    /// <summary>
    /// Runs on a worker thread against the temporary path supplied by DurableAtomicFile. CreateNew
    /// makes the write fail if something already exists at that path, rather than overwrite it.
    /// </summary>
    private static void WriteArchive(
        string path,
        BuildVolume buildVolume,
        IReadOnlyList<WorkspacePlate> plates,
        Guid activePlateId,
        IReadOnlyDictionary<string, string> properties,
        CancellationToken cancellationToken,
        WorkspaceProjectModelCache? modelCache)
    {
        using FileStream output = new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // Writes go through ModelQuotaStream with the project byte cap and the token. The length
        // check after disposal then covers the finished file, including the zip central directory.
        using var quotaStream = new ModelQuotaStream(output, MaximumProjectBytes, cancellationToken, "3MF 项目压缩文件");
        // leaveOpen keeps the quota stream and the file open after the archive is disposed, so
        // output.Length can still be read for the final size check.
        using var archive = new ZipArchive(quotaStream, ZipArchiveMode.Create, leaveOpen: true);
        // Only the active plate's items are placed in the model's build list; items on other
        // plates keep their placement in the metadata JSON alone.
        var activePlate = plates.First(plate => plate.Id == activePlateId);
        WorkspaceItem[] items = plates.SelectMany(plate => plate.Items).ToArray();
        WriteContentTypes(archive);
        WriteRelationships(archive);
        var modelStopwatch = System.Diagnostics.Stopwatch.StartNew();
        // When the cache supplies the model entry, WriteModel is skipped entirely. Either way, the
        // metadata written next numbers objects 1..n in plate-then-item order.
        bool modelReused = modelCache?.TryWriteModel(archive, plates, activePlateId, cancellationToken) ?? false;
        if (!modelReused)
        {
            WriteModel(archive, items, activePlate.Items, cancellationToken);
        }
        System.Diagnostics.Trace.WriteLine(
            $"PROJECT_SAVE_MODEL|reused={modelReused}|elapsedMs={modelStopwatch.Elapsed.TotalMilliseconds:0.###}");
        // Metadata comes after the model, so the entry order in the zip is content types,
        // relationships, model, metadata.
        WriteMetadata(archive, buildVolume, plates, activePlateId, properties);
        // Disposing here writes the remaining compressed data and the central directory, so the
        // length check below sees the complete file size.
        archive.Dispose();
        if (output.Length > MaximumProjectBytes)
        {
            throw new InvalidDataException("3MF 项目压缩文件超过可重开的大小上限。");
        }
    }

    /// <summary>
    /// Declares a default content type per extension; the json default covers the metadata entry,
    /// which has no relationship of its own.
    /// </summary>
    private static void WriteContentTypes(ZipArchive archive)
    {
        using XmlWriter writer = CreateXmlWriter(archive.CreateEntry("[Content_Types].xml", CompressionLevel.Optimal));
        writer.WriteStartDocument();
        writer.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
        writer.WriteStartElement("Default");
        writer.WriteAttributeString("Extension", "rels");
        writer.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml");
        writer.WriteEndElement();
        writer.WriteStartElement("Default");
        writer.WriteAttributeString("Extension", "model");
        writer.WriteAttributeString("ContentType", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml");
        writer.WriteEndElement();
        writer.WriteStartElement("Default");
        writer.WriteAttributeString("Extension", "json");
        writer.WriteAttributeString("ContentType", "application/json");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    /// <summary>
    /// The single package relationship points readers at the model part; its target must stay in
    /// step with ModelEntryName.
    /// </summary>
    private static void WriteRelationships(ZipArchive archive)
    {
        using XmlWriter writer = CreateXmlWriter(archive.CreateEntry("_rels/.rels", CompressionLevel.Optimal));
        writer.WriteStartDocument();
        writer.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
        writer.WriteStartElement("Relationship");
        writer.WriteAttributeString("Target", "/3D/3dmodel.model");
        writer.WriteAttributeString("Id", "rel0");
        writer.WriteAttributeString("Type", "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    /// <summary>
    /// Writes every object as a resource numbered from 1 in list order, and buildItems as the build
    /// list. Object ids are 1-based because ScanModel rejects ids of zero or less.
    /// </summary>
    private static void WriteModel(
        ZipArchive archive,
        IReadOnlyList<WorkspaceItem> items,
        IReadOnlyList<WorkspaceItem> buildItems,
        CancellationToken cancellationToken)
    {
        // The model entry uses the fastest compression level, because it is by far the largest
        // part.
        ZipArchiveEntry entry = archive.CreateEntry(ModelEntryName, CompressionLevel.Fastest);
        Stream stream = entry.Open();
        // The quota stream limits the uncompressed XML to MaximumModelXmlBytes and receives the
        // token. CloseOutput on the writer closes this stream when the writer is disposed.
        var quotaStream = new ModelQuotaStream(
            stream,
            MaximumModelXmlBytes,
            cancellationToken,
            "3MF 模型 XML");
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            CloseOutput = true
        };
        using var writer = XmlWriter.Create(quotaStream, settings);
        writer.WriteStartDocument();
        writer.WriteStartElement("model", CoreNamespace);
        writer.WriteAttributeString("unit", "millimeter");
        writer.WriteAttributeString("xml", "lang", null, "zh-CN");
        writer.WriteStartElement("metadata", CoreNamespace);
        writer.WriteAttributeString("name", "Application");
        writer.WriteString("Brinelor Desktop");
        writer.WriteEndElement();
        writer.WriteStartElement("resources", CoreNamespace);
        // Each object id is objectIndex + 1, matching the numbering WriteMetadata computes
        // independently from the same plate order.
        for (int objectIndex = 0; objectIndex < items.Count; objectIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            WorkspaceItem item = items[objectIndex];
            // The mesh is validated before any of its XML is emitted, so a bad mesh fails the save
            // instead of producing a part that cannot be reopened.
            item.Mesh.Validate(cancellationToken);
            writer.WriteStartElement("object", CoreNamespace);
            writer.WriteAttributeString("id", (objectIndex + 1).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("type", "model");
            writer.WriteAttributeString("name", LimitText(item.Name, 256));
            writer.WriteStartElement("mesh", CoreNamespace);
            writer.WriteStartElement("vertices", CoreNamespace);
            // A 3MF mesh is closed by its vertex indices, so a position the display mesh repeats at
            // a crease (one vertex per normal) is written once and the triangles share it.
            var writtenIndexOfPosition = new Dictionary<CadVector3, int>();
            // writtenIndices maps each display-vertex index to its index in the written vertex
            // list, which the triangle loop uses to rewrite indices. For example, a cube stored
            // with three vertices per corner (24 in total) writes 8 vertices, and each triangle
            // refers to them.
            var writtenIndices = new int[item.Mesh.Vertices.Length];
            for (int vertexIndex = 0; vertexIndex < item.Mesh.Vertices.Length; vertexIndex++)
            {
                // Cancellation is polled once every 4096 vertices, when the low 12 bits of the
                // index are zero.
                if ((vertexIndex & 0x0FFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                CadVector3 position = item.Mesh.Vertices[vertexIndex].Position;
                // TryGetValue writes straight into the writtenIndices slot, so a repeated position
                // reuses the first written index and emits no new vertex element.
                if (writtenIndexOfPosition.TryGetValue(position, out writtenIndices[vertexIndex]))
                {
                    continue;
                }
                // The next written index is the number of distinct positions seen so far. The
                // first new position gets 0, the second 1, and so on.
                writtenIndices[vertexIndex] = writtenIndexOfPosition[position] = writtenIndexOfPosition.Count;
                writer.WriteStartElement("vertex", CoreNamespace);
                writer.WriteAttributeString("x", Format(position.X));
                writer.WriteAttributeString("y", Format(position.Y));
                writer.WriteAttributeString("z", Format(position.Z));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("triangles", CoreNamespace);
            // Triangle indices are consumed in groups of three. Each one is translated through
            // writtenIndices, so the XML refers only to deduplicated vertices.
            for (int index = 0; index < item.Mesh.TriangleIndices.Length; index += 3)
            {
                if ((index & 0x2FFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                writer.WriteStartElement("triangle", CoreNamespace);
                writer.WriteAttributeString("v1", writtenIndices[item.Mesh.TriangleIndices[index]].ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("v2", writtenIndices[item.Mesh.TriangleIndices[index + 1]].ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("v3", writtenIndices[item.Mesh.TriangleIndices[index + 2]].ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("build", CoreNamespace);
        // Rebuilds the Guid-to-object-id map so build items can reference their resource. A build
        // item whose id is not among items throws KeyNotFoundException.
        Dictionary<Guid, int> objectIds = items.Select((item, index) => (item.Id, index + 1)).ToDictionary(item => item.Id, item => item.Item2);
        foreach (var item in buildItems)
        {
            writer.WriteStartElement("item", CoreNamespace);
            writer.WriteAttributeString("objectid", objectIds[item.Id].ToString(CultureInfo.InvariantCulture));
            // The transform attribute bakes the item's bottom-centre pivot, scale, rotation and
            // position into the 12-number 3MF matrix.
            writer.WriteAttributeString("transform", FormatTransform(item));
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    /// <summary>
    /// Serializes the workspace state that the 3MF core cannot carry, as schema version 6.
    /// ReadMetadata accepts versions 1 to 6.
    /// </summary>
    private static void WriteMetadata(
        ZipArchive archive,
        BuildVolume buildVolume,
        IReadOnlyList<WorkspacePlate> plates,
        Guid activePlateId,
        IReadOnlyDictionary<string, string> properties)
    {
        // Item order and the 1-based ids must match WriteModel exactly, because the JSON refers to
        // model objects only by these integer ids.
        WorkspaceItem[] items = plates.SelectMany(plate => plate.Items).ToArray();
        var objectIds = items.Select((item, index) => (item.Id, index + 1)).ToDictionary(item => item.Id, item => item.Item2);
        WorkspacePlate activePlate = plates.First(plate => plate.Id == activePlateId);
        // Every dictionary and array is copied, so the serialized snapshot does not share
        // collections with the live plates. The multi-selection is sorted, and group member arrays
        // are copied with a record with-expression.
        var metadata = new ProjectMetadata(
            SchemaVersion: 6,
            buildVolume,
            activePlate.SelectedObjectId,
            items.Select((item, index) => new ProjectItemMetadata(
                    index + 1,
                    item.Id,
                    item.Name,
                    item.SourceFileName,
                    item.Transform,
                    new Dictionary<string, string>(item.SlicingOverrides, StringComparer.Ordinal),
                    item.IsVisible))
                .ToArray(),
            new Dictionary<string, string>(properties, StringComparer.Ordinal),
            activePlateId,
            plates.Select(plate => new ProjectPlateMetadata(
                    plate.Id,
                    LimitText(plate.Name, 80),
                    plate.SelectedObjectId,
                    plate.Items.Select(item => objectIds[item.Id]).ToArray(),
                    plate.Modifiers.Select(modifier =>
                        new ProjectModifierMetadata(
                            modifier.Id,
                            modifier.ParentObjectId,
                            modifier.Name,
                            modifier.Role,
                            modifier.Bounds,
                            new Dictionary<string, string>(modifier.SlicingOverrides, StringComparer.Ordinal))).ToArray(),
                    plate.SeamAnchors.ToArray(),
                    plate.SurfaceMarks.ToArray(),
                    plate.FacePaints.ToArray(),
                    plate.SelectedObjectIds.Order().ToArray(),
                    plate.Groups.Select(group => group with { MemberObjectIds = group.MemberObjectIds.ToArray() }).ToArray()))
                .ToArray());
        // The metadata entry must be created after the model entry's stream is closed, because a
        // zip archive in create mode allows only one open entry stream at a time.
        ZipArchiveEntry entry = archive.CreateEntry(MetadataEntryName, CompressionLevel.Optimal);
        using Stream stream = entry.Open();
        JsonSerializer.Serialize(stream, metadata, JsonOptions);
    }

    /// <summary>
    /// Load order matters: metadata is read first, then the model is scanned for structure and
    /// counts, then the model is read again to fill exact-size arrays.
    /// </summary>
    private static WorkspaceProjectState ReadArchive(string path, CancellationToken cancellationToken)
    {
        using ZipArchive archive = ZipFile.OpenRead(path);
        // A missing model entry, or one whose declared uncompressed size is zero or above the cap,
        // rejects the file before any XML is read.
        ZipArchiveEntry modelEntry = archive.GetEntry(ModelEntryName)
            ?? throw new InvalidDataException("3MF 项目缺少 3D/3dmodel.model。");
        if (modelEntry.Length <= 0 || modelEntry.Length > MaximumModelXmlBytes)
        {
            throw new InvalidDataException("3MF 模型 XML 大小不在允许范围内。");
        }
        // ScanModel returns only objects that contain exactly one mesh, together with the build
        // items copied out as small detached elements, and the factor that converts the declared
        // unit to millimetres.
        ProjectMetadata? metadata = ReadMetadata(archive);
        (Dictionary<int, MeshShape> shapes, List<XElement> buildItems, float unitScale) = ScanModel(modelEntry, cancellationToken);
        // Metadata transforms and bounds are in millimetres, so a project carrying metadata may
        // not declare any other unit.
        if (metadata is not null && unitScale != 1)
        {
            throw new InvalidDataException("带 Brinelor 工作区元数据的 3MF 必须使用毫米单位。");
        }
        XNamespace ns = CoreNamespace;
        var meshes = new Dictionary<int, ParsedObject>();
        // Second pass over the model XML on a fresh stream. Objects that ScanModel did not record
        // as shapes are skipped without parsing.
        using (XmlReader reader = CreateModelReader(modelEntry, cancellationToken))
        {
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // XmlReader.ReadSubtree is lazily consumed. Parse each selected mesh immediately so
                // reading the next <object> cannot invalidate a subtree reader for an earlier object.
                if (reader.NodeType == XmlNodeType.Element
                    && reader.LocalName == "object"
                    && reader.NamespaceURI == CoreNamespace)
                {
                    int id = ParseInt(reader.GetAttribute("id"), "object id");
                    if (!shapes.TryGetValue(id, out MeshShape shape))
                    {
                        continue;
                    }
                    using XmlReader objectReader = reader.ReadSubtree();
                    meshes.Add(id, ParseObject(objectReader, shape, cancellationToken));
                }
            }
        }
        // At least one object must have produced a mesh. An all-components or mesh-less model is
        // rejected here.
        if (meshes.Count is 0 or > MaximumObjects)
        {
            throw new InvalidDataException($"3MF 可用网格对象数量必须位于 1 到 {MaximumObjects} 之间。");
        }
        // Schema versions 2 to 6 carry plate lists and take the strict metadata path. Version 1 or
        // no metadata falls through to the build-list path below.
        if (metadata?.SchemaVersion is >= 2 and <= 6)
        {
            return ReadVersion2Project(metadata, meshes);
        }
        // On the build-list path, duplicate metadata entries for one object id are tolerated, and
        // the first one wins.
        Dictionary<int, ProjectItemMetadata> legacyMetadata = (metadata?.Items ?? Array.Empty<ProjectItemMetadata>())
            .GroupBy(item => item.ObjectId)
            .ToDictionary(group => group.Key, group => group.First());
        // A model with no build items gets one item per parsed mesh, each with no transform.
        if (buildItems.Count == 0)
        {
            buildItems = meshes.Keys
                .Select(id => new XElement(ns + "item", new XAttribute("objectid", id)))
                .ToList();
        }
        if (buildItems.Count > MaximumObjects)
        {
            throw new InvalidDataException($"3MF build 对象数量超过 {MaximumObjects}。 ");
        }
        var usedIds = new HashSet<Guid>();
        var items = new List<WorkspaceItem>();
        foreach (XElement build in buildItems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int objectId = ParseInt(build.Attribute("objectid")?.Value, "objectid");
            if (!meshes.TryGetValue(objectId, out ParsedObject parsed))
            {
                throw new InvalidDataException($"3MF build 引用了不存在的对象 {objectId}。");
            }
            legacyMetadata.TryGetValue(objectId, out ProjectItemMetadata? projectItem);
            CadMeshData mesh = parsed.Mesh;
            ModelTransformState transform;
            // A valid stored transform is kept and the mesh stays in file coordinates. Otherwise
            // the 3MF placement and unit scale are baked into the vertices. Row-vector order
            // applies the file transform before the scale, so translation is scaled too: with
            // centimetres, vertex (1,0,0) and translation x = 2 becomes (3,0,0) and then (30,0,0)
            // mm.
            if (projectItem is not null && IsValidTransform(projectItem.Transform))
            {
                transform = projectItem.Transform;
            }
            else
            {
                // Normalize arbitrary 3MF placements to Brinelor's current origin and rotation model.
                Matrix4x4 matrix = ParseTransform(build.Attribute("transform")?.Value)
                                   * Matrix4x4.CreateScale(unitScale);
                mesh = BakeTransform(mesh, matrix);
                transform = ModelTransformState.Identity;
            }
            // The build list may reference one object several times. The second copy with the same
            // metadata Guid receives a fresh Guid, so item ids stay unique on the plate.
            Guid id = projectItem?.Id ?? Guid.NewGuid();
            if (!usedIds.Add(id))
            {
                id = Guid.NewGuid();
                usedIds.Add(id);
            }
            // The name falls back to the object's XML name, and the source file name falls back to
            // that name plus ".3mf", both length-limited.
            string name = LimitText(projectItem?.Name ?? parsed.Name, 256);
            string sourceFileName = LimitText(projectItem?.SourceFileName ?? name + ".3mf", 260);
            items.Add(new WorkspaceItem(
                id,
                name,
                sourceFileName,
                mesh,
                GetBounds(mesh.Vertices.Select(vertex => vertex.Position)),
                transform,
                projectItem is not null
                    ? ValidateSlicingOverrides(projectItem.SlicingOverrides)
                    : new Dictionary<string, string>(StringComparer.Ordinal),
                null,
                true));
        }
        // An invalid or missing stored build volume is replaced by the default instead of failing
        // the load.
        BuildVolume project = metadata is not null && IsValidBuildVolume(metadata.BuildVolume)
            ? metadata.BuildVolume
            : BuildVolume.Default;
        // items cannot be empty here: buildItems has at least one entry, and each entry either
        // adds an item or throws. The last item is therefore always available as the fallback
        // selection.
        Guid selected = metadata?.SelectedObjectId is { } requestedSelection
            && usedIds.Contains(requestedSelection)
                ? requestedSelection
                : items[^1].Id;
        // Properties pass the same validation used on save, so a loaded project can be saved again
        // without tripping those limits.
        var properties = metadata?.Properties is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : ValidateProperties(metadata.Properties);
        // A fresh plate id is generated on every load of a file read through this path, since the
        // file carries no plate identity.
        var plate = new WorkspacePlate(Guid.NewGuid(), "Plate 1", items, selected, null, null, null, null, null, null);
        return new WorkspaceProjectState(project, [plate], plate.Id, properties);
    }

    /// <summary>
    /// Rebuilds plates strictly from metadata. Any inconsistency throws instead of being repaired,
    /// apart from selection fallbacks and the default active plate.
    /// </summary>
    private static WorkspaceProjectState ReadVersion2Project(
        ProjectMetadata metadata,
        IReadOnlyDictionary<int, ParsedObject> meshes)
    {
        ProjectPlateMetadata[] plates = metadata.Plates
            ?? throw new InvalidDataException("Brinelor 3MF v2 元数据缺少 Plate 列表。");
        if (plates.Length is > MaximumPlates or 0)
        {
            throw new InvalidDataException($"Brinelor 3MF Plate 数量必须位于 1 到 {MaximumPlates} 之间。");
        }
        // ToDictionary throws ArgumentException when two item entries share an ObjectId, and that
        // is reported as corrupt metadata.
        ProjectItemMetadata[] itemMetadata = metadata.Items ?? Array.Empty<ProjectItemMetadata>();
        Dictionary<int, ProjectItemMetadata> itemById;
        try
        {
            itemById = itemMetadata.ToDictionary(item => item.ObjectId);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("Brinelor 3MF 包含重复对象元数据。", exception);
        }
        // These id sets span all plates, so a plate id, object id, workspace item id, modifier,
        // anchor, mark, paint or group id may appear only once in the whole project.
        var plateIds = new HashSet<Guid>();
        var usedObjectIds = new HashSet<int>();
        var usedWorkspaceIds = new HashSet<Guid>();
        var modifierIds = new HashSet<Guid>();
        var seamAnchorIds = new HashSet<Guid>();
        var surfaceMarkIds = new HashSet<Guid>();
        var facePaintIds = new HashSet<Guid>();
        var groupIds = new HashSet<Guid>();
        var result = new List<WorkspacePlate>();
        foreach (ProjectPlateMetadata plateMetadata in plates)
        {
            // An empty Guid is rejected as well as a repeat.
            if (plateMetadata.Id == Guid.Empty || !plateIds.Add(plateMetadata.Id))
            {
                throw new InvalidDataException("Brinelor 3MF 包含无效或重复的 Plate 标识。");
            }
            if (plateMetadata.ObjectIds is null)
            {
                throw new InvalidDataException("Brinelor 3MF Plate 缺少对象列表。");
            }
            var items = new List<WorkspaceItem>();
            // A plate may list no objects. Its selection then falls back to null.
            foreach (int objectId in plateMetadata.ObjectIds)
            {
                // Each object id must appear on only one plate, must have a parsed mesh and must
                // have an item metadata entry. A second plate listing object 3 fails on the first
                // check.
                if (!usedObjectIds.Add(objectId) || !meshes.TryGetValue(objectId, out ParsedObject? parsed) || !itemById.TryGetValue(objectId, out ProjectItemMetadata? item))
                {
                    throw new InvalidDataException($"Brinelor 3MF Plate 引用了无效或重复对象 {objectId}。");
                }
                // The metadata Guid becomes the workspace item id, so it must be non-empty and
                // unique, and the stored transform must pass the finite-value and scale-range
                // checks.
                if (item.Id == Guid.Empty || !usedWorkspaceIds.Add(item.Id) || !IsValidTransform(item.Transform))
                {
                    throw new InvalidDataException($"Brinelor 3MF 对象 {objectId} 的标识或变换无效。");
                }
                items.Add(new WorkspaceItem(
                    item.Id,
                    LimitText(item.Name ?? parsed.Name, 256),
                    LimitText(item.SourceFileName ?? parsed.Name + ".3mf", 260),
                    parsed.Mesh,
                    GetBounds(parsed.Mesh.Vertices.Select(vertex => vertex.Position)),
                    item.Transform,
                    ValidateSlicingOverrides(item.SlicingOverrides),
                    null,
                    item.IsVisible ?? true));
            }
            // The stored primary selection is kept only if it names an item on this plate.
            // Otherwise it falls back to the plate's last item, or to null when the plate is
            // empty.
            Guid? selected = plateMetadata.SelectedObjectId is { } assignedSelection
                && items.Any(item => item.Id == assignedSelection)
                    ? assignedSelection
                    : items.LastOrDefault()?.Id;
            // Duplicate ids in the multi-selection collapse. Any id not on this plate rejects the
            // file.
            Guid[] selectedObjects = (plateMetadata.SelectedObjectIds ?? Array.Empty<Guid>()).Distinct().ToArray();
            if (selectedObjects.Any(id => !items.Any(item => item.Id == id)))
            {
                throw new InvalidDataException("Brinelor 3MF 选择集引用了不存在的对象。");
            }
            // Keeps the primary selection inside the multi-selection. An empty set with primary A
            // becomes [A]; a set [B] with primary A becomes [B, A].
            if (selectedObjects.Length == 0 && selected is { } onlySelection)
            {
                selectedObjects = new[] { onlySelection };
            }
            else if (selected is { } primarySelection && !selectedObjects.Contains(primarySelection))
            {
                selectedObjects = [.. selectedObjects, primarySelection];
            }
            var plateItemIds = items.Select(item => item.Id).ToHashSet();
            // groupedObjectIds is per plate, so an object may belong to at most one group on its
            // plate.
            var groupedObjectIds = new HashSet<Guid>();
            WorkspaceObjectGroup[] groups = (plateMetadata.Groups ?? Array.Empty<WorkspaceObjectGroup>()).Select(group =>
            {
                Guid[] memberIds = (group.MemberObjectIds ?? Array.Empty<Guid>()).Distinct().ToArray();
                // A group needs a non-empty id that is unique across the project, at least two
                // distinct members, and members that are all on this plate and not already
                // grouped.
                if (group.Id == Guid.Empty || !groupIds.Add(group.Id) || memberIds.Length < 2
                    || memberIds.Any(id => !plateItemIds.Contains(id) || !groupedObjectIds.Add(id)))
                {
                    throw new InvalidDataException("Brinelor 3MF 包含无效、重复或嵌套的逻辑组。");
                }
                // Member ids are re-emitted in plate item order rather than the order stored in
                // the file.
                return new WorkspaceObjectGroup(
                    group.Id,
                    LimitText(group.Name, 80),
                    items.Where(item => memberIds.Contains(item.Id)).Select(item => item.Id).ToArray());
            }).ToArray();
            // Array sizes are capped before any element is validated or copied.
            if ((plateMetadata.Modifiers?.Length ?? 0) > MaximumModifiersPerPlate
                || (plateMetadata.SeamAnchors?.Length ?? 0) > MaximumSeamAnchorsPerPlate
                || (plateMetadata.SurfaceMarks?.Length ?? 0) > MaximumSurfaceMarksPerPlate
                || (plateMetadata.FacePaints?.Length ?? 0) > MaximumFacePaintsPerPlate)
            {
                throw new InvalidDataException("Brinelor 3MF 的修改器、接缝锚点、表面标记或逐面标签数量超过安全上限。");
            }
            WorkspaceModifier[] modifiers = (plateMetadata.Modifiers ?? [])
                .Select(modifier =>
                {
                    // A modifier must have a unique non-empty id, a parent on the same plate, a
                    // role other than Model, and bounds with finite coordinates and a positive
                    // extent on every axis.
                    if (modifier.Id == Guid.Empty || !modifierIds.Add(modifier.Id)
                        || !plateItemIds.Contains(modifier.ParentObjectId)
                        || modifier.Role == WorkspaceMeshRole.Model || !IsValidBounds(modifier.Bounds))
                    {
                        throw new InvalidDataException("Brinelor 3MF 包含无效修改器。");
                    }
                    return new WorkspaceModifier(
                        modifier.Id,
                        modifier.ParentObjectId,
                        LimitText(modifier.Name, 120),
                        modifier.Role,
                        modifier.Bounds,
                        ValidateSlicingOverrides(modifier.SlicingOverrides));
                })
                .ToArray();
            WorkspaceSeamAnchor[] seamAnchors = (plateMetadata.SeamAnchors ?? [])
                .Select(anchor =>
                {
                    // Seam anchors are kept as stored once their id is unique, their parent is on
                    // this plate and their coordinates are finite.
                    if (anchor.Id == Guid.Empty || !seamAnchorIds.Add(anchor.Id)
                        || !plateItemIds.Contains(anchor.ParentObjectId)
                        || !double.IsFinite(anchor.X)
                        || !double.IsFinite(anchor.Y)
                        || !double.IsFinite(anchor.Z))
                    {
                        throw new InvalidDataException("Brinelor 3MF 包含无效接缝锚点。");
                    }
                    return anchor;
                })
                .ToArray();
            WorkspaceSurfaceMark[] surfaceMarks = (plateMetadata.SurfaceMarks ?? [])
                .Select(mark =>
                {
                    // Mark radius must lie between 0.5 and 50. A MaterialExtruder mark needs an
                    // extruder index from 1 to 15, and every other kind must use 0.
                    if (mark.Id == Guid.Empty || !surfaceMarkIds.Add(mark.Id)
                        || !plateItemIds.Contains(mark.ParentObjectId)
                        || !Enum.IsDefined(mark.Kind)
                        || !double.IsFinite(mark.Position.X)
                        || !double.IsFinite(mark.Position.Y)
                        || !double.IsFinite(mark.Position.Z)
                        || !double.IsFinite(mark.Radius)
                        || mark.Radius is < 0.5 or > 50
                        || (mark.Kind == WorkspaceSurfaceMarkKind.MaterialExtruder
                            ? mark.ExtruderIndex is < 1 or > 15
                            : mark.ExtruderIndex != 0))
                    {
                        throw new InvalidDataException("Brinelor 3MF 包含无效表面支撑或材料标记。");
                    }
                    return mark;
                })
                .ToArray();
            // Triangle counts per item bound each face paint's TriangleIndex. The lookup is
            // reached only after the parent check above it in the same || chain has passed, so it
            // cannot miss.
            var triangleCounts = items.ToDictionary(item => item.Id, item => item.Mesh.TriangleIndices.Length / 3);
            WorkspaceFacePaint[] facePaints = (plateMetadata.FacePaints ?? [])
                .Select(paint =>
                {
                    // && binds tighter than ||, so each guarded clause is one rule. Height bands
                    // and parts are allowed only on MaterialExtruder paints, and a part also
                    // requires an empty subdivision path and no height band. MaterialExtruder
                    // indices range from 0 to 15, but a plain whole-triangle paint must name 1 to
                    // 15. Other kinds use index 0.
                    if (paint.Id == Guid.Empty || !facePaintIds.Add(paint.Id)
                        || !plateItemIds.Contains(paint.ParentObjectId)
                        || !Enum.IsDefined(paint.Kind)
                        || paint.TriangleIndex < 0
                        || paint.TriangleIndex >= triangleCounts[paint.ParentObjectId]
                        || !WorkspaceFacePaintTessellator.IsValidPath(paint.SubdivisionPath)
                        || paint.HeightBand is { } paintHeightBand && !paintHeightBand.IsValid
                        || paint.HeightBand is not null && paint.Kind != WorkspaceFacePaintKind.MaterialExtruder
                        || paint.Part is not null
                        && (!WorkspaceFacePaint.IsValidPartKey(paint.Part)
                            || paint.Kind != WorkspaceFacePaintKind.MaterialExtruder
                            || paint.SubdivisionPath.Length != 0
                            || paint.HeightBand is not null)
                        || (paint.Kind == WorkspaceFacePaintKind.MaterialExtruder
                            ? paint.ExtruderIndex is < 0 or > 15
                              || (paint.ExtruderIndex == 0 && paint.SubdivisionPath.Length == 0
                                  && paint.HeightBand is null && paint.Part is null)
                            : paint.ExtruderIndex != 0))
                    {
                        throw new InvalidDataException("Brinelor 3MF 包含无效逐面材料、支撑或接缝标签。");
                    }
                    return paint;
                })
                .ToArray();
            result.Add(new WorkspacePlate(
                plateMetadata.Id,
                LimitText(plateMetadata.Name, 80),
                items,
                selected,
                modifiers,
                seamAnchors,
                surfaceMarks,
                facePaints,
                selectedObjects,
                groups));
        }
        // Every parsed mesh and every item metadata entry must be assigned to exactly one plate.
        // An object that exists in the model but is on no plate fails here.
        if (usedObjectIds.Count != itemById.Count || usedObjectIds.Count != meshes.Count
            || usedObjectIds.Any(id => !meshes.ContainsKey(id)))
        {
            throw new InvalidDataException("Brinelor 3MF 对象与 Plate 分配不完整。");
        }
        // Unlike the build-list path, an invalid build volume here rejects the file instead of
        // falling back to the default.
        if (!IsValidBuildVolume(metadata.BuildVolume))
        {
            throw new InvalidDataException("Brinelor 3MF 构建体积无效。");
        }
        // A missing or unknown active plate id falls back to the first plate.
        Guid activePlateId = metadata.ActivePlateId is { } requestedPlateId && plateIds.Contains(requestedPlateId)
            ? requestedPlateId
            : result[0].Id;
        var properties = metadata.Properties is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : ValidateProperties(metadata.Properties);
        return new WorkspaceProjectState(metadata.BuildVolume, result, activePlateId, properties);
    }

    /// <summary>
    /// Returns null when the entry is absent or the schema version is outside 1 to 6, and the
    /// caller then loads the file as a plain 3MF.
    /// </summary>
    private static ProjectMetadata? ReadMetadata(ZipArchive archive)
    {
        ZipArchiveEntry? entry = archive.GetEntry(MetadataEntryName);
        if (entry is null)
        {
            return null;
        }
        // Metadata larger than 32 MiB, or of zero length, is rejected before it is deserialized.
        if (entry.Length is <= 0 or > 32L * 1024 * 1024)
        {
            throw new InvalidDataException("Brinelor 3MF 元数据大小无效。");
        }
        using Stream stream = entry.Open();
        ProjectMetadata? metadata = JsonSerializer.Deserialize<ProjectMetadata>(stream, JsonOptions);
        // For schema versions 1 to 5, each item's per-axis ScaleX, ScaleY and ScaleZ are reset to
        // 1 and the other transform fields are kept, so those files are not read with per-axis
        // scaling.
        if (metadata?.SchemaVersion is >= 1 and <= 5 && metadata.Items is not null)
        {
            metadata = metadata with
            {
                Items = metadata.Items.Select(item =>
                    item with { Transform = item.Transform with { ScaleX = 1, ScaleY = 1, ScaleZ = 1 } })
                    .ToArray()
            };
        }
        return metadata?.SchemaVersion is >= 1 and <= 6 ? metadata : null;
    }

    /// <summary>
    /// Each call opens the entry afresh, which lets ScanModel and the parse pass read the same part
    /// independently. CloseInput makes disposing the reader also close the quota stream.
    /// </summary>
    private static XmlReader CreateModelReader(ZipArchiveEntry entry, CancellationToken cancellationToken = default)
    {
        var quotaStream = new ModelQuotaStream(entry.Open(), MaximumModelXmlBytes, cancellationToken, "3MF 模型 XML");
        // DTDs are prohibited and no resolver is set, so external entities are never fetched.
        // Comments and processing instructions are dropped before the loops see them.
        return XmlReader.Create(quotaStream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumModelXmlBytes,
            CloseInput = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        });
    }

    /// <summary>
    /// Structure and size pass. It enforces nesting rules and caps while counting vertices and
    /// triangles per object, without allocating mesh arrays.
    /// </summary>
    private static (Dictionary<int, MeshShape> Shapes, List<XElement> BuildItems, float UnitScale) ScanModel(
        ZipArchiveEntry entry,
        CancellationToken cancellationToken)
    {
        using XmlReader reader = CreateModelReader(entry, cancellationToken);
        // MoveToContent skips the declaration and lands on the root, which must be the core model
        // element.
        reader.MoveToContent();
        if (reader.LocalName != "model" || reader.NamespaceURI != CoreNamespace)
        {
            throw new InvalidDataException("3MF 模型 XML 已损坏：根元素或命名空间无效。");
        }
        string? unit = reader.GetAttribute("unit");
        // Converts the declared unit to a millimetre factor; a missing unit means millimetres. For
        // example, inch gives 25.4, so 2 inches becomes 50.8 mm once baked.
        float unitScale = unit switch
        {
            null or "millimeter" => 1f,
            "micron" => 0.001f,
            "centimeter" => 10f,
            "inch" => 25.4f,
            "foot" => 304.8f,
            "meter" => 1000f,
            _ => throw new InvalidDataException("3MF 单位不受支持。")
        };
        // Any required extension is refused, because only the core mesh elements are interpreted.
        if (!string.IsNullOrWhiteSpace(reader.GetAttribute("requiredextensions")))
        {
            throw new InvalidDataException("3MF 包含当前不支持的必需扩展，请先转换为基础网格 3MF。");
        }
        var shapes = new Dictionary<int, MeshShape>();
        var declaredObjectIds = new HashSet<int>();
        var buildItems = new List<XElement>();
        // topLevelElement records which core child of model is currently open (null for any other
        // namespace). It is cleared when a depth-1 end tag is read.
        string? topLevelElement = null;
        int resourcesCount = 0;
        int buildCount = 0;
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Nesting deeper than 64 levels is refused on the outer reader and again inside each
            // object subtree.
            if (reader.Depth > 64)
            {
                throw new InvalidDataException("3MF XML 嵌套超过安全上限。");
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == 1)
            {
                topLevelElement = null;
            }
            // A second resources element is rejected; object placement checks rely on there being
            // only one.
            if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1)
            {
                topLevelElement = reader.NamespaceURI == CoreNamespace ? reader.LocalName : null;
                if (topLevelElement == "resources" && ++resourcesCount > 1)
                {
                    throw new InvalidDataException("3MF resources 不能重复。");
                }
            }
            if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != CoreNamespace)
            {
                continue;
            }
            if (reader.LocalName == "object")
            {
                // Objects are accepted only directly under resources, at depth 2 from the root.
                if (reader.Depth != 2 || topLevelElement != "resources")
                {
                    throw new InvalidDataException("3MF object 必须是 resources 的直接子项。");
                }
                int id = ParseInt(reader.GetAttribute("id"), "object id");
                // Ids must be positive and unique, and reaching MaximumObjects + 1 declared
                // objects fails even for objects without a mesh.
                if (id <= 0 || !declaredObjectIds.Add(id) || declaredObjectIds.Count > MaximumObjects)
                {
                    throw new InvalidDataException("3MF 对象标识重复、无效或数量超过上限。");
                }
                string name = LimitText(reader.GetAttribute("name") ?? $"对象 {id}", 256);
                int vertices = 0;
                int indices = 0;
                int meshCount = 0;
                string? objectChild = null;
                string? meshChild = null;
                int verticesCollections = 0;
                int trianglesCollections = 0;
                using (XmlReader objectReader = reader.ReadSubtree())
                {
                    while (objectReader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (objectReader.Depth > 64)
                        {
                            throw new InvalidDataException("3MF XML 嵌套超过安全上限。");
                        }
                        if (objectReader.NodeType != XmlNodeType.Element || objectReader.NamespaceURI != CoreNamespace)
                        {
                            continue;
                        }
                        // Component assemblies are rejected outright, because only direct meshes
                        // are read.
                        if (objectReader.LocalName == "components")
                        {
                            throw new InvalidDataException("当前 3MF 输入支持基础网格，请先将组件装配转换为网格。");
                        }
                        // Depths inside the subtree are relative to the object element at depth 0.
                        // objectChild tracks the current depth-1 child, and meshChild the current
                        // depth-2 child.
                        if (objectReader.Depth == 1)
                        {
                            objectChild = objectReader.LocalName;
                            meshChild = null;
                        }
                        if (objectReader.Depth == 2)
                        {
                            meshChild = objectReader.LocalName;
                        }
                        // A mesh may appear only as a direct child of the object, and only once.
                        if (objectReader.LocalName == "mesh")
                        {
                            if (objectReader.Depth != 1)
                            {
                                throw new InvalidDataException("3MF mesh 层级无效。");
                            }
                            meshCount++;
                        }
                        if (objectReader.LocalName is "vertices" or "triangles")
                        {
                            if (objectReader.Depth != 2 || objectChild != "mesh")
                            {
                                throw new InvalidDataException("3MF 网格集合层级无效。");
                            }
                            if (objectReader.LocalName == "vertices")
                            {
                                verticesCollections++;
                            }
                            else
                            {
                                trianglesCollections++;
                            }
                            if (verticesCollections > 1 || trianglesCollections > 1)
                            {
                                throw new InvalidDataException("3MF 网格集合不能重复。");
                            }
                        }
                        // Vertices and triangles count only at depth 3 under mesh/vertices or
                        // mesh/triangles, which matches the depth filter in ParseObject.
                        if (objectReader.LocalName == "vertex")
                        {
                            if (objectReader.Depth != 3 || objectChild != "mesh" || meshChild != "vertices")
                            {
                                throw new InvalidDataException("3MF vertex 层级无效。");
                            }
                            // checked arithmetic turns any overflow into an exception rather than
                            // a wrapped count; the caps below fail first in practice.
                            vertices = checked(vertices + 1);
                        }
                        if (objectReader.LocalName == "triangle")
                        {
                            if (objectReader.Depth != 3 || objectChild != "mesh" || meshChild != "triangles")
                            {
                                throw new InvalidDataException("3MF triangle 层级无效。");
                            }
                            indices = checked(indices + 3);
                        }
                        if (vertices > MaximumMeshVertices || indices > MaximumMeshIndices || meshCount > 1)
                        {
                            throw new InvalidDataException("3MF 网格规模或结构超过安全上限。");
                        }
                    }
                }
                // An object with no mesh, such as an empty one, is left out of shapes and skipped
                // by the parse pass.
                if (meshCount == 1)
                {
                    shapes.Add(id, new MeshShape(id, name, vertices, indices));
                }
            }
            else if (reader.LocalName == "build")
            {
                // Only one build element is allowed, and it must be a direct child of model.
                if (reader.Depth != 1 || ++buildCount > 1)
                {
                    throw new InvalidDataException("3MF build 层级或数量无效。");
                }
                using XmlReader buildReader = reader.ReadSubtree();
                while (buildReader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only depth-1 item elements of the build subtree are copied, limited to
                    // MaximumObjects entries.
                    if (buildReader.NodeType == XmlNodeType.Element
                        && buildReader.Depth == 1
                        && buildReader.LocalName == "item"
                        && buildReader.NamespaceURI == CoreNamespace)
                    {
                        if (buildItems.Count >= MaximumObjects)
                        {
                            throw new InvalidDataException("3MF build 对象数量超过安全上限。");
                        }
                        // Only objectid and transform are kept. A missing objectid becomes an
                        // empty string, which ParseInt rejects when the build list is used.
                        var element = new XElement(XName.Get("item", CoreNamespace),
                            new XAttribute("objectid", buildReader.GetAttribute("objectid") ?? ""));
                        string? transform = buildReader.GetAttribute("transform");
                        if (transform is not null)
                        {
                            element.Add(new XAttribute("transform", transform));
                        }
                        buildItems.Add(element);
                    }
                }
            }
        }
        return (shapes, buildItems, unitScale);
    }

    /// <summary>
    /// Reads one object subtree into arrays sized by ScanModel's counts, then validates the mesh
    /// and rebuilds its normals.
    /// </summary>
    private static ParsedObject ParseObject(XmlReader reader, MeshShape shape, CancellationToken cancellationToken)
    {
        // The worker costs the foreground mesh twice: original parse state plus display/viewport
        // staging. Declared counts determine the staging cost before allocating this vertex array.
        var loadPolicy = new ModelLoadPolicy();
        // Worked cost for 1,000 vertices and 3,000 indices: 1,000 × 64 × 2 + 3,000 × 4 = 140,000
        // bytes for the parse state, plus the staging estimate for 1,000 triangles.
        long stagingCostBytes = ModelLoadPolicy.EstimateDisplayStagingBytes(shape.Indices / 3);
        loadPolicy.EnsureAvailable(
            checked(shape.Vertices * 64L * 2 + shape.Indices * (long)sizeof(int)),
            stagingCostBytes);
        // These arrays are sized before parsing. A mismatch with the second read throws at the
        // bounds checks below instead of growing them.
        var vertices = new CadMeshVertex[shape.Vertices];
        var indices = new int[shape.Indices];
        int vertexCount = 0;
        int indexCount = 0;
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CoreNamespace)
            {
                if (reader.Depth != 3)
                {
                    continue;
                }
                if (reader.LocalName == "vertex")
                {
                    if (vertexCount >= vertices.Length)
                    {
                        throw new InvalidDataException("3MF 顶点计数不一致。");
                    }
                    // Each vertex starts with a placeholder +Z normal and a default third value.
                    // Real normals come from CadMeshNormalBuilder.Rebuild after validation.
                    vertices[vertexCount++] = new CadMeshVertex(
                        new CadVector3(
                            ParseDouble(reader.GetAttribute("x"), "vertex x"),
                            ParseDouble(reader.GetAttribute("y"), "vertex y"),
                            ParseDouble(reader.GetAttribute("z"), "vertex z")),
                        new CadVector3(0, 0, 1),
                        default);
#pragma warning disable CA1508 // Conditional remaining-cost checks are resource budget gates, not dead code.
                    // Check contention at a bounded cadence so 30M-vertex meshes do not spend their
                    // import time in the safety gate. The final aggregate budget still bounds the job.
                    if ((vertexCount & 0x3FFF) == 0)
                    {
                        loadPolicy.EnsureAvailable(0, stagingCostBytes);
                    }
#pragma warning restore CA1508
                }
                else if (reader.LocalName == "triangle")
                {
                    // Triangle indices are stored as written. They are not compared with the
                    // vertex count here; mesh.Validate runs on the finished arrays.
                    if (indexCount + 3 > indices.Length)
                    {
                        throw new InvalidDataException("3MF 索引计数不一致。");
                    }
                    indices[indexCount++] = ParseInt(reader.GetAttribute("v1"), "triangle v1");
                    indices[indexCount++] = ParseInt(reader.GetAttribute("v2"), "triangle v2");
                    indices[indexCount++] = ParseInt(reader.GetAttribute("v3"), "triangle v3");
                }
            }
        }
        // Counts must match the scan exactly. A shortfall means the XML read differently on the
        // second pass.
        if (vertexCount != vertices.Length || indexCount != indices.Length)
        {
            throw new InvalidDataException("3MF 网格计数不一致。");
        }
        var mesh = new CadMeshData(vertices, indices)
        {
            Limits = CadMeshLimits.Desktop
        };
        // Validation runs before the normals are rebuilt, so Rebuild only ever receives a mesh
        // that passed Validate.
        mesh.Validate(cancellationToken);
        return new ParsedObject(shape.ObjectId, shape.Name, CadMeshNormalBuilder.Rebuild(mesh, 30, cancellationToken));
    }

    /// <summary>
    /// Applies a placement matrix to every vertex and rebuilds normals. Positions pass through
    /// single precision because System.Numerics works in float.
    /// </summary>
    private static CadMeshData BakeTransform(CadMeshData mesh, Matrix4x4 matrix)
    {
        CadMeshVertex[] vertices = mesh.Vertices.Select(vertex =>
        {
            Vector3 position = Vector3.Transform(
                new Vector3((float)vertex.Position.X, (float)vertex.Position.Y, (float)vertex.Position.Z),
                matrix);
            return vertex with { Position = new CadVector3(position.X, position.Y, position.Z) };
        }).ToArray();
        return CadMeshNormalBuilder.Rebuild(mesh with { Vertices = vertices }, 30, CancellationToken.None);
    }

    /// <summary>
    /// A missing or blank transform means identity. Otherwise exactly 12 finite numbers are
    /// required.
    /// </summary>
    private static Matrix4x4 ParseTransform(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Matrix4x4.Identity;
        }
        // Splitting only on spaces means fields separated by tabs or newlines stay joined, and the
        // field count or number parse then fails.
        string[] fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (fields.Length != 12)
        {
            throw new InvalidDataException("3MF build transform 必须包含 12 个数值。");
        }
        float[] parsed = fields.Select(field => (float)ParseDouble(field, "build transform")).ToArray();
        // The 3MF order fills three rows of the linear part and then the translation row, matching
        // System.Numerics' row-vector layout with translation in M41 to M43. For example, "1 0 0 0
        // 1 0 0 0 1 5 0 0" moves every point 5 along X.
        return new Matrix4x4(
            parsed[0], parsed[1], parsed[2], 0,
            parsed[3], parsed[4], parsed[5], 0,
            parsed[6], parsed[7], parsed[8], 0,
            parsed[9], parsed[10], parsed[11], 1);
    }

    /// <summary>
    /// Produces the build transform that ParseTransform reads back, written in the same M11 to M43
    /// order.
    /// </summary>
    private static string FormatTransform(WorkspaceItem item)
    {
        // The pivot is the bottom centre of the source bounds: the X and Y midpoints and the
        // minimum Z.
        CadVector3 centroid = new(
            (item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2,
            (item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2,
            item.SourceBounds.MinZ);
        ModelTransformState transform = item.Transform;
        // With row vectors the leftmost factor applies first: move the pivot to the origin, scale,
        // rotate about X then Y then Z, then move back with the position added. Bounds X 0..10, Y
        // 0..20, Z 5..15 with identity scale and rotation and position (1,2,3) give translation
        // (1,2,3).
        Matrix4x4 matrix =
            Matrix4x4.CreateTranslation((float)-centroid.X, (float)-centroid.Y, (float)-centroid.Z)
            * Matrix4x4.CreateScale(
                (float)transform.EffectiveScaleX,
                (float)transform.EffectiveScaleY,
                (float)transform.EffectiveScaleZ)
            * Matrix4x4.CreateRotationX(ToRadians(transform.RotationX))
            * Matrix4x4.CreateRotationY(ToRadians(transform.RotationY))
            * Matrix4x4.CreateRotationZ(ToRadians(transform.RotationZ))
            * Matrix4x4.CreateTranslation(
                (float)(centroid.X + transform.PositionX),
                (float)(centroid.Y + transform.PositionY),
                (float)(centroid.Z + transform.PositionZ));
        // The fourth column of the matrix is not written, because 3MF assumes it is (0,0,0,1).
        double[] values =
        [
            matrix.M11, matrix.M12, matrix.M13,
            matrix.M21, matrix.M22, matrix.M23,
            matrix.M31, matrix.M32, matrix.M33,
            matrix.M41, matrix.M42, matrix.M43
        ];
        return string.Join(' ', values.Select(Format));
    }

    /// <summary>
    /// An empty position sequence is refused, so every item built from a mesh has bounds taken from
    /// real vertices.
    /// </summary>
    private static ModelBounds GetBounds(IEnumerable<CadVector3> positions)
    {
        using IEnumerator<CadVector3> enumerator = positions.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            throw new InvalidDataException("3MF 网格没有顶点。");
        }
        CadVector3 first = enumerator.Current;
        double minX = first.X, minY = first.Y, minZ = first.Z;
        double maxX = first.X, maxY = first.Y, maxZ = first.Z;
        while (enumerator.MoveNext())
        {
            CadVector3 position = enumerator.Current;
            minX = Math.Min(minX, position.X);
            minY = Math.Min(minY, position.Y);
            minZ = Math.Min(minZ, position.Z);
            maxX = Math.Max(maxX, position.X);
            maxY = Math.Max(maxY, position.Y);
            maxZ = Math.Max(maxZ, position.Z);
        }
        return new ModelBounds(minX, minY, minZ, maxX, maxY, maxZ);
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark, and disposing the writer closes the entry stream.
    /// </summary>
    private static XmlWriter CreateXmlWriter(ZipArchiveEntry entry)
        => XmlWriter.Create(entry.Open(), new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            CloseOutput = true
        });

    /// <summary>
    /// Parsing is culture-invariant, so the project reads the same on any system locale. Failures
    /// name the field in the error message.
    /// </summary>
    private static int ParseInt(string? value, string field)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
        {
            throw new InvalidDataException($"3MF {field} 不是有效整数。");
        }
        return result;
    }

    /// <summary>
    /// NaN and infinities are rejected even when they parse, so every coordinate and transform
    /// value is finite.
    /// </summary>
    private static double ParseDouble(string? value, string field)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
            || !double.IsFinite(result))
        {
            throw new InvalidDataException($"3MF {field} 不是有限数值。");
        }
        return result;
    }

    /// <summary>
    /// Width, depth and height must all be finite and strictly positive.
    /// </summary>
    private static bool IsValidBuildVolume(BuildVolume value)
        => double.IsFinite(value.Width) && value.Width > 0
           && double.IsFinite(value.Depth) && value.Depth > 0
           && double.IsFinite(value.Height) && value.Height > 0;

    /// <summary>
    /// Each scale factor, including the effective scale on each axis, must lie between 0.01 and
    /// 100, and every position and rotation must be finite.
    /// </summary>
    private static bool IsValidTransform(ModelTransformState value)
        => double.IsFinite(value.PositionX)
           && double.IsFinite(value.PositionY)
           && double.IsFinite(value.PositionZ)
           && double.IsFinite(value.RotationX)
           && double.IsFinite(value.RotationY)
           && double.IsFinite(value.RotationZ)
           && double.IsFinite(value.UniformScale)
           && double.IsFinite(value.ScaleX)
           && double.IsFinite(value.ScaleY)
           && double.IsFinite(value.ScaleZ)
           && value.UniformScale is >= 0.01 and <= 100
           && value.ScaleX is >= 0.01 and <= 100
           && value.ScaleY is >= 0.01 and <= 100
           && value.ScaleZ is >= 0.01 and <= 100
           && value.EffectiveScaleX is >= 0.01 and <= 100
           && value.EffectiveScaleY is >= 0.01 and <= 100
           && value.EffectiveScaleZ is >= 0.01 and <= 100;

    /// <summary>
    /// Every axis must have a positive extent, so flat or inverted bounds fail.
    /// </summary>
    private static bool IsValidBounds(ModelBounds value)
        => double.IsFinite(value.MinX) && double.IsFinite(value.MinY) && double.IsFinite(value.MinZ)
           && double.IsFinite(value.MaxX) && double.IsFinite(value.MaxY) && double.IsFinite(value.MaxZ)
           && value.MaxX > value.MinX && value.MaxY > value.MinY && value.MaxZ > value.MinZ;

    /// <summary>
    /// Used on both save and load. It allows up to 4096 entries with non-blank keys of at most 160
    /// characters and non-null values, and returns an ordinal copy.
    /// </summary>
    private static Dictionary<string, string> ValidateProperties(IReadOnlyDictionary<string, string> properties)
    {
        if (properties.Count > 4096)
        {
            throw new InvalidDataException("3MF 项目属性数量超过安全上限。");
        }
        var validated = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> item in properties)
        {
            string key = item.Key;
            string? value = item.Value;
            // The "cad.source.v1" property may hold up to 64K characters; every other value is
            // capped at 4096.
            int maxValue = key == "cad.source.v1" ? 64 * 1024 : 4096;
            if (string.IsNullOrWhiteSpace(key) || key.Length > 160
                || value is null || value.Length > maxValue)
            {
                throw new InvalidDataException("3MF 项目包含无效的切片属性。");
            }
            validated.Add(key, value);
        }
        return validated;
    }

    /// <summary>
    /// A missing override map becomes an empty one. Otherwise at most 1024 entries are allowed,
    /// with keys of ASCII letters, digits or underscore and values under 32K characters containing
    /// no NUL, CR or LF.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ValidateSlicingOverrides(
        IReadOnlyDictionary<string, string>? overrides)
    {
        if (overrides is null)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        if (overrides.Count > 1024)
        {
            throw new InvalidDataException("3MF 对象级参数数量超过安全上限。");
        }
        // The SortedDictionary gives the returned overrides a stable ordinal key order.
        var validated = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> item in overrides)
        {
            if (string.IsNullOrWhiteSpace(item.Key)
                || item.Key.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_')
                || item.Value is null || item.Value.Length > 32 * 1024
                || item.Value.IndexOfAny(['\0', '\r', '\n']) >= 0)
            {
                throw new InvalidDataException("3MF 对象级参数包含无效键或值。");
            }
            validated.Add(item.Key, item.Value);
        }
        return validated;
    }

    /// <summary>
    /// Blank names become the fixed placeholder name. Other text is trimmed before
    /// PortableFileName.LimitUtf16 applies the length limit.
    /// </summary>
    private static string LimitText(string value, int maximumLength)
        => string.IsNullOrWhiteSpace(value) ? "未命名对象" : PortableFileName.LimitUtf16(value.Trim(), maximumLength);

    /// <summary>
    /// The "R" format with the invariant culture writes doubles that parse back to the same value,
    /// with "." as the decimal separator.
    /// </summary>
    private static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static float ToRadians(double degrees) => (float)(degrees * Math.PI / 180);

    /// <summary>
    /// Per-object counts from ScanModel; Indices is three times the triangle count.
    /// </summary>
    private sealed record MeshShape(int ObjectId, string Name, int Vertices, int Indices);
    /// <summary>
    /// A mesh parsed by ParseObject, keyed by its model object id.
    /// </summary>
    private sealed record ParsedObject(int ObjectId, string Name, CadMeshData Mesh);
    /// <summary>
    /// The JSON shape of the metadata entry. ActivePlateId and Plates default to null, so files
    /// that lack them still deserialize.
    /// </summary>
    private sealed record ProjectMetadata(
        int SchemaVersion,
        BuildVolume BuildVolume,
        Guid? SelectedObjectId,
        ProjectItemMetadata[] Items,
        Dictionary<string, string> Properties,
        Guid? ActivePlateId = null,
        ProjectPlateMetadata[]? Plates = null);
    /// <summary>
    /// Links a model object id to its workspace Guid, name, transform, overrides and visibility. A
    /// null IsVisible is read as visible.
    /// </summary>
    private sealed record ProjectItemMetadata(
        int ObjectId,
        Guid Id,
        string Name,
        string SourceFileName,
        ModelTransformState Transform,
        Dictionary<string, string>? SlicingOverrides = null,
        bool? IsVisible = null);
    /// <summary>
    /// A plate's contents. Everything after ObjectIds is optional, and a missing array is treated
    /// as empty on load.
    /// </summary>
    private sealed record ProjectPlateMetadata(
        Guid Id,
        string Name,
        Guid? SelectedObjectId,
        int[] ObjectIds,
        ProjectModifierMetadata[]? Modifiers = null,
        WorkspaceSeamAnchor[]? SeamAnchors = null,
        WorkspaceSurfaceMark[]? SurfaceMarks = null,
        WorkspaceFacePaint[]? FacePaints = null,
        Guid[]? SelectedObjectIds = null,
        WorkspaceObjectGroup[]? Groups = null);
    /// <summary>
    /// Modifier state as stored. The role and bounds are checked in ReadVersion2Project before a
    /// WorkspaceModifier is built.
    /// </summary>
    private sealed record ProjectModifierMetadata(
        Guid Id,
        Guid ParentObjectId,
        string Name,
        WorkspaceMeshRole Role,
        ModelBounds Bounds,
        Dictionary<string, string>? SlicingOverrides = null);
}
