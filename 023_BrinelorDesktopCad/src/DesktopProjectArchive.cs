/*
 * Saves and loads a desktop CAD project as a ZIP container. The container holds a manifest, a
 * model JSON, a resource index, optional design parts under ai/, an optional preview, and
 * content-addressed blobs under resources/ named by their lowercase SHA-256 hex. During save, JSON
 * converters bound to a per-call ResourceContext replace meshes, images, checkpoints, template
 * regions and signal fields with hashes, keep their writers for later, and charge each buffer
 * against a CadProjectResourceBudget. The index and manifest are built after the model is
 * serialized, because they depend on what the converters collected. Load scans entry names and
 * sizes, reads the manifest, verifies digests and the resource index, then lets the same
 * converters resolve hashes through the context, which checks each blob's hash and caches it. The
 * container version is picked from the features present, and load cross-checks it against the
 * model, the declared capabilities and the set of referenced resources.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using Telrabex.SharpEngine.Common;
using SkiaSharp;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

/// <summary>确定性的桌面工程容器｜流一侧只修改显式桌面格式族。</summary>
public static class DesktopProjectArchive
{
    /// <summary>桌面工程扩展名。</summary>
    public const string Extension = ".selritiax";
    public const int MaximumResourceIndexBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Added when a Brep source contains an externalSolid node; load exempts this capability from
    /// the must-be-declared check.
    /// </summary>
    public const string CodeObjectCapability = "desktop.code-object.v1";
    /// <summary>
    /// Highest container version written and read here; save picks version 10 exactly when the
    /// document has a Brep.
    /// </summary>
    public const int MaximumVersion = 10;
    /// <summary>
    /// Encoding tag on template-field resources; load accepts it from container version 6.
    /// </summary>
    private const string SignalFieldEncoding = "f32-grid-le-v1";
    /// <summary>
    /// Cap on the counted size of business-metadata extensions, where each character of key and raw
    /// JSON counts as 4 bytes (see ExtensionCountedBytes).
    /// </summary>
    public const long ExtensionLimitBytes = 64 * 1024;
    /// <summary>
    /// Size of each model-chunk resource in version 9+ containers; every chunk except the last is
    /// exactly this long.
    /// </summary>
    private const int ModelChunkBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Floor for the model buffer capacity from version 9 on, so a small budget or low free memory
    /// never shrinks it below 320 MiB.
    /// </summary>
    internal const long MinimumModelCapacityBytes = 320L * 1024 * 1024;
    /// <summary>
    /// Threshold in ModelReadReservation: the first 16 MiB of model bytes are charged at 16 bytes
    /// each, later bytes at 4.
    /// </summary>
    private const long DenseReadBytes = 16L * 1024 * 1024;
    /// <summary>元数据条目的数量上限。</summary>
    public static int MaximumMetadataEntries => RequiredEntries.Length + PreviewEntries.Length + DesignEntries.Length;
    /// <summary>
    /// Entries every container must have; load fails if any is missing.
    /// </summary>
    private static readonly string[] RequiredEntries = ["manifest.json", "model.json", "resources.json"];
    private static readonly string[] PreviewEntries = ["preview.json", "preview.png"];
    /// <summary>
    /// Side parts that carry the bulky lists of design data; save writes them when the document has
    /// DesignData.
    /// </summary>
    private static readonly string[] DesignEntries =
        ["ai/context.json", "ai/history.json", "ai/validation.json"];
    /// <summary>
    /// Used for OperationsSource and CadQuery, which are stored as camelCase JSON elements inside
    /// the model and bypass the resource converters.
    /// </summary>
    private static readonly JsonSerializerOptions SourceRecordOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };

    // ───────────────────────── 序列化外壳 ─────────────────────────
    private sealed record Manifest(
        string Format,
        int Version,
        int PayloadVersion,
        string[] RequiredCapabilities,
        string ResourceIndex,
        PreviewDescriptor? Preview = null,
        PartDescriptor[]? Parts = null,
        string[]? PreservationCapabilities = null,
        PartDescriptor? Model = null,
        PartDescriptor? IndexDigest = null);
    /// <summary>
    /// Length and Hash describe a whole entry; Type, Version and Required are set for design parts,
    /// and load checks them only when at least one is present.
    /// </summary>
    private sealed record PartDescriptor(string Path, long Length, string Hash,
        string? Type = null, int? Version = null, bool? Required = null);
    /// <summary>
    /// Payload of ai/context.json; AiContext is left out of the JSON when null.
    /// </summary>
    private sealed record DesignContext(
        CadDesignInput[] SourceInputs, CadDesignAsset[] Assets, CadDesignLineage? Lineage,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        CadDesignAiContext? AiContext = null);
    /// <summary>
    /// Payload of ai/history.json for design schema versions other than 1; schema 1 stores only the
    /// change array.
    /// </summary>
    private sealed record DesignHistory(
        CadDesignChange[] Changes, CadDesignTaskRecord[]? Tasks, CadHistoryRetention? Retention);
    /// <summary>
    /// ModelHash ties the preview to the exact model.json bytes; PngHash is null when no PNG was
    /// produced.
    /// </summary>
    private sealed record PreviewDescriptor(string ModelHash, long SummaryLength, string SummaryHash,
        long PngLength, string? PngHash);
    /// <summary>
    /// One row of resources.json. Path must equal "resources/" + Hash; the optional counts and
    /// image fields are filled for meshes and images and cross-checked when the blob is decoded.
    /// </summary>
    private sealed record ResourceDescriptor(
        string Hash, string Path, long Length, string Type, string Encoding, int Version,
        int? VertexCount = null, int? IndexCount = null, int? Width = null, int? Height = null, string? MediaType = null);
    /// <summary>
    /// Pairs a descriptor with the callback that produces its bytes; the callback runs once for
    /// hashing in Store and again when the ZIP entry is written.
    /// </summary>
    private sealed record ResourceWrite(ResourceDescriptor Descriptor, Action<Stream> Write);

    /// <summary>受预算约束同时流式写入元数据和摘要资源；不会物化完整工程。</summary>
    public static Task SaveAsync(CadProjectSnapshot snapshot, Stream destination,
        CadProjectResourceBudget? budget = null, CancellationToken cancellationToken = default,
        string? displayName = null, bool includePreview = false)
        => Task.Run(async () =>
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(destination);
        // Snapshots marked read-only, such as those load opens with unknown capabilities, cannot
        // be saved back.
        if (snapshot.ReadOnlyReason is not null || snapshot.Document.Procedural?.ReadOnlyReason is not null)
            throw new InvalidOperationException("只读工程不能覆盖保存。");
        // A null budget falls back to the default, and Validate runs before any allocation is
        // charged.
        var limit = budget ?? CadProjectResourceBudget.Default;
        limit.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        CadProjectPersistencePrimitives.Validate(snapshot);
        CadDesignItemService.Validate(snapshot.Document);
        ValidateMetadata(snapshot.BusinessMetadata);
        // One context per save collects every resource the converters emit; the options built next
        // bind their converters to it, so every part that may hold resources must be serialized
        // with these options.
        var context = new ResourceContext(limit, cancellationToken);
        var options = Options(context);
        // The first matching feature decides the version, checked from newest: Brep gives 10;
        // local-native data gives 9 when the procedural program's version is 2, otherwise 8;
        // source records 7; signal fields 6; Items 5; templates 4; assembly 3; design data 2;
        // otherwise 1. Example: a document with an assembly and design data but nothing newer gets
        // 3.
        var version = snapshot.Document.Brep is not null ? MaximumVersion :
            HasLocalNative(snapshot) ? snapshot.Document.Procedural?.Program.Version == 2 ? 9 : 8 :
            HasSourceRecord(snapshot) ? 7 :
            HasSignalFields(snapshot) ? 6 :
            snapshot.Document.Items is not null ? 5 :
            HasTemplates(snapshot) ? 4 :
            snapshot.Document.Assembly is not null ? 3 :
            snapshot.Document.DesignData is null ? 1 : 2;
        var design = snapshot.Document.DesignData;
        // Design parts are serialized before the model, so assets inside DesignContext register
        // their resources in the context before the index is built.
        var designParts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (design is not null)
        {
            designParts.Add(DesignEntries[0], SerializePart(new DesignContext(
                design.SourceInputs, design.Assets, design.Lineage, design.AiContext), 1024 * 1024, options, context));
            // Schema 1 history is a bare change array; later schemas wrap the changes together
            // with tasks and retention, and load mirrors this split.
            designParts.Add(DesignEntries[1], design.SchemaVersion == 1
                ? SerializePart(design.History, 8 * 1024 * 1024, options, context)
                : SerializePart(new DesignHistory(design.History, design.Tasks, design.Retention), 8 * 1024 * 1024, options, context));
            designParts.Add(DesignEntries[2], SerializePart(design.Validation, 2 * 1024 * 1024, options, context));
        }
        // Builds the manifest entry for one design part: it hashes the serialized bytes and tags
        // the part with its fixed type, the design schema version and Required = true, all of
        // which load verifies.
        static PartDescriptor designPart(KeyValuePair<string, byte[]> item, CadDesignArchiveData design)
        {
            return new PartDescriptor(item.Key, item.Value.Length,
                CadDesignArchiveContract.Hash(item.Value), PartType(item.Key), design.SchemaVersion, true);
        }
        // The model keeps DesignData's scalar fields but empties its lists and nulls lineage, AI
        // context, tasks and retention. Those travel in the ai/ parts, and load rejects a model
        // whose design data is not stripped exactly this way.
        var model = new DesktopModelV1(version, DesktopDocumentV1.FromDomain(snapshot.Document),
            snapshot.AuthoringContext, snapshot.Document.Procedural, snapshot.BusinessMetadata,
            design is null ? null : design with
            {
                SourceInputs = [],
                Assets = [],
                History = [],
                Validation = [],
                Lineage = null,
                AiContext = null,
                Tasks = null,
                Retention = null
            },
            snapshot.Document.Assembly,
            snapshot.Document.OperationsSource is null ? null :
                JsonSerializer.SerializeToElement(snapshot.Document.OperationsSource, SourceRecordOptions),
            snapshot.Document.CadQuery is null ? null :
                JsonSerializer.SerializeToElement(snapshot.Document.CadQuery, SourceRecordOptions),
            snapshot.Document.Brep);
        // Version 9+ models can be large, so their buffer cap is ModelMemoryCapacity (at least 320
        // MiB); older versions keep a 32 MiB cap, the same limit load uses for model.json.
        var modelMemoryCapacity = version >= 9
            ? ModelMemoryCapacity(limit)
            : 32L * 1024 * 1024;
        // Every write to this stream charges the budget; bulkModel switches the charge to the
        // tiered ModelReadReservation scheme.
        using var modelStream = new LimitedMemoryStream(modelMemoryCapacity,
            context.Reserve, bulkModel: version >= 9);
        // Serializing the model runs the converters, which hash each mesh, image and template
        // payload into context.Writes and write only the hash into the JSON.
        JsonSerializer.Serialize(modelStream, model, options);
        // For version 9+, the full JSON is split into 4 MiB model-chunk resources, and the stream
        // is rewritten to hold a small ChunkedModel manifest instead.
        if (version >= 9) ChunkModelForStorage(modelStream, context, options);

        // Sorting by hash makes the index independent of the order in which the converters met the
        // resources, so identical documents yield identical resources.json.
        var resources = context.Writes.Values.Select(static item => item.Descriptor)
            .OrderBy(static item => item.Hash, StringComparer.Ordinal).ToArray();
        // This must follow model serialization and chunking, because only then are all resources
        // registered.
        using var resourceStream = new LimitedMemoryStream(4 * 1024 * 1024, context.Reserve);
        JsonSerializer.Serialize(resourceStream, resources, options);
        byte[]? preview = null, summary = null;
        PreviewDescriptor? previewDescriptor = null;
        // The preview is best-effort: when the budget cannot spare 128 MiB, TryReservePreview
        // returns false and the container is written without preview entries.
        if (includePreview && context.TryReservePreview())
        {
            // Lowercase SHA-256 of model.json as stored (the chunk manifest for version 9+), which
            // links the preview to this exact model.
            var modelHash = Convert.ToHexString(SHA256.HashData(modelStream.GetBuffer().AsSpan(0, checked((int)modelStream.Length)))).ToLowerInvariant();
            var generated = await DesktopProjectPreview.CreateAsync(snapshot,
                displayName ?? snapshot.Document.ProjectId.ToString(), modelHash, cancellationToken)
                .ConfigureAwait(false);
            summary = DesktopProjectPreview.Serialize(generated.Summary);
            preview = generated.Png;
            previewDescriptor = new(modelHash, summary.Length, DesktopProjectPreview.Hash(summary),
                preview?.Length ?? 0, preview is null ? null : DesktopProjectPreview.Hash(preview));
        }
        using var indexStream = new LimitedMemoryStream(4096, context.Reserve);
        // The version is written as both Version and PayloadVersion, and load requires them to be
        // equal. Version 1 omits the model and index digests, and design parts and the
        // preservation capability are declared only when design data exists.
        JsonSerializer.Serialize(indexStream, new Manifest(
            "selritiax", version, version,
            Capabilities(snapshot), "resources.json", previewDescriptor,
            design is null ? null : designParts.Select(x => designPart(x, design)).ToArray(),
            design is null ? null : [$"design.archive.v{design.SchemaVersion}"],
            version < 2 ? null : new PartDescriptor("model.json", modelStream.Length,
                CadDesignArchiveContract.Hash(modelStream.GetBuffer().AsSpan(0, checked((int)modelStream.Length)))),
            version < 2 ? null : new PartDescriptor("resources.json", resourceStream.Length,
                CadDesignArchiveContract.Hash(resourceStream.GetBuffer().AsSpan(0, checked((int)resourceStream.Length))))), options);
        // Sums every uncompressed byte about to be written (metadata, resource lengths, design
        // parts and preview) and rejects the save before the destination stream is touched if the
        // total exceeds MaximumExpandedBytes.
        if (modelStream.Length + resourceStream.Length + indexStream.Length +
            resources.Sum(static item => item.Length) +
            designParts.Sum(static x => (long)x.Value.Length) +
            (preview?.LongLength ?? 0) + (summary?.LongLength ?? 0) > limit.MaximumExpandedBytes)
            throw new InvalidDataException("桌面工程展开总量超过预算。");
        // leaveOpen is true, so the caller keeps ownership of destination; disposing the archive
        // when the lambda ends writes the central directory.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, true);
        // Load looks entries up by name, so this write order is not part of the format.
        WriteMetadata(archive, "manifest.json", indexStream);
        WriteMetadata(archive, "model.json", modelStream);
        WriteMetadata(archive, "resources.json", resourceStream);
        foreach (var item in designParts)
        {
            using var entry = archive.CreateEntry(item.Key).Open();
            entry.Write(item.Value);
        }
        if (summary is not null)
        {
            using var entry = archive.CreateEntry("preview.json").Open();
            entry.Write(summary);
        }
        if (preview is not null)
        {
            using var entry = archive.CreateEntry("preview.png").Open();
            entry.Write(preview);
        }
        // Resources are written in hash order, and each stored writer runs a second time here.
        foreach (var resource in context.Writes.Values.OrderBy(static item => item.Descriptor.Hash, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var entry = archive.CreateEntry(resource.Descriptor.Path, CompressionLevel.Optimal).Open();
            using var sha = SHA256.Create();
            // Hashing the bytes as they go into the entry catches a writer that produces different
            // content than when Store hashed it.
            using var hashing = new CryptoStream(entry, sha, CryptoStreamMode.Write);
            resource.Write(hashing);
            hashing.FlushFinalBlock();
            if (Convert.ToHexString(sha.Hash!).ToLowerInvariant() != resource.Descriptor.Hash)
                throw new InvalidDataException("桌面资源在保存期间发生变化。");
        }
        cancellationToken.ThrowIfCancellationRequested();
    }, cancellationToken);

    /// <summary>Writes the archive to path, checks its size against the budget, asks before keeping
    /// one above warningBytes, runs the finalize hook and reads the file back. False when declined.</summary>
    public static async Task<bool> SaveAsync(CadProjectSnapshot snapshot, string path,
        CadProjectResourceBudget budget, Func<long, CancellationToken, Task<bool>>? confirmLargeProject,
        long warningBytes, CancellationToken cancellationToken,
        Func<string, Task>? finalizeBeforeReadbackAsync = null)
    {
        try
        {
            long length;
            // CreateNew fails if the path already exists, so an existing file is never
            // overwritten; FileShare.None keeps the handle exclusive while the archive is written.
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // This call passes neither displayName nor includePreview, so the file is written
                // without preview entries.
                await SaveAsync(snapshot, file, budget, cancellationToken).ConfigureAwait(false);
                // Flushes to disk before reading the length, so the size check and the readback
                // see the durable file.
                file.Flush(flushToDisk: true);
                length = file.Length;
            }
            // The compressed size is only known after writing, so the limit is checked here; the
            // catch below then removes the file.
            if (length > budget.MaximumCompressedBytes) throw new InvalidDataException("桌面工程压缩输出超限。");
            // Confirmation is asked only when the file is above warningBytes and a callback is
            // supplied; declining deletes the file and returns false without throwing.
            if (length > warningBytes && confirmLargeProject is not null &&
                !await confirmLargeProject(length, cancellationToken).ConfigureAwait(false))
            {
                File.Delete(path);
                return false;
            }
            // The hook runs after the size checks and before readback, so whatever it does to the
            // file is what LoadAsync then validates.
            if (finalizeBeforeReadbackAsync is not null) await finalizeBeforeReadbackAsync(path).ConfigureAwait(false);
            // A full load under the same budget proves the file reads back; the loaded snapshot is
            // discarded.
            await using (var readBack = File.OpenRead(path))
                await LoadAsync(readBack, budget, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller cleans up only after cancellation; any other failure removes the file here.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>在有预算的情况下读取、校验清单并引用资源。</summary>
    public static Task<CadProjectSnapshot> LoadAsync(Stream source,
        CadProjectResourceBudget? budget = null, CancellationToken cancellationToken = default)
        => Task.Run(() =>
    {
        ArgumentNullException.ThrowIfNull(source);
        var limit = budget ?? CadProjectResourceBudget.Default;
        limit.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        // Seeking is needed because ZipArchive in read mode reads the central directory at the end
        // of the stream.
        if (!source.CanSeek) throw new ArgumentException("桌面工程需要可定位流。", nameof(source));
        // Measures the bytes remaining from the current position, so a container that starts
        // partway into the stream is sized on its own.
        if (source.Length - source.Position > limit.MaximumCompressedBytes)
            throw new InvalidDataException("桌面工程压缩输入超限。");
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, true);
        // Allows up to MaximumEntries resources plus the 8 fixed metadata names.
        if (archive.Entries.Count > limit.MaximumEntries + MaximumMetadataEntries)
            throw new InvalidDataException("桌面资源数量超限。");
        var paths = new HashSet<string>(StringComparer.Ordinal);
        long expanded = 0;
        // This first pass uses only the lengths declared in the directory, before any entry is
        // opened.
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!paths.Add(entry.FullName)) throw new InvalidDataException("桌面工程包含重复路径。");
            // Preview entries have their own caps: 64 KiB for the summary and 2 MiB for the PNG.
            if ((entry.FullName == "preview.json" && entry.Length > 64 * 1024) ||
                (entry.FullName == "preview.png" && entry.Length > 2 * 1024 * 1024))
                throw new InvalidDataException("桌面工程可选预览超限。");
            // Allowlist: the fixed names, or resources/ followed by a 64-character lowercase hex
            // name; any other name, including other folders, rejects the archive.
            if (!RequiredEntries.Contains(entry.FullName, StringComparer.Ordinal) &&
                !PreviewEntries.Contains(entry.FullName, StringComparer.Ordinal) &&
                !DesignEntries.Contains(entry.FullName, StringComparer.Ordinal) &&
                !(entry.FullName.StartsWith("resources/", StringComparison.Ordinal) &&
                  IsHash(entry.FullName["resources/".Length..])))
                throw new InvalidDataException("桌面工程包含未知条目。");
            // Written as a subtraction so the running total cannot overflow. Example: with a
            // 100-byte budget and 90 bytes counted, an 11-byte entry fails because 11 > 10.
            if (entry.Length < 0 || entry.Length > limit.MaximumExpandedBytes - expanded)
                throw new InvalidDataException("桌面工程展开总量超限。");
            expanded += entry.Length;
        }
        if (RequiredEntries.Any(name => !paths.Contains(name))) throw new InvalidDataException("桌面工程缺少元数据。");
        // The load context holds the archive so converters can open resource entries by hash.
        var context = new ResourceContext(limit, cancellationToken, archive);
        var options = Options(context);
        // The first manifest read tolerates unknown members, so a newer container gets the "too
        // new" message instead of a generic format error.
        var manifest = ReadMetadata<Manifest>(archive, "manifest.json", 4096, options, context);
        if (manifest.Format == "selritiax" && manifest.Version > MaximumVersion)
            throw new InvalidDataException("桌面工程版本过新，请升级 Brinelor Desktop 后再打开。");
        if (manifest.Format != "selritiax" || manifest.Version is < 1 or > MaximumVersion ||
            manifest.PayloadVersion != manifest.Version || manifest.ResourceIndex != "resources.json")
            throw new InvalidDataException("不支持的桌面工程格式或版本。");
        // From version 2 the manifest is read again with unknown members rejected, and the
        // model.json and resources.json descriptors are checked against a SHA-256 of the stored
        // bytes; a missing descriptor fails inside VerifyDescriptor.
        if (manifest.Version >= 2)
        {
            options = new JsonSerializerOptions(options)
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            };
            manifest = ReadMetadata<Manifest>(archive, "manifest.json", 4096, options, context);
            VerifyDescriptor(archive, manifest.Model!, "model.json", 32L * 1024 * 1024);
            VerifyDescriptor(archive, manifest.IndexDigest!, "resources.json", 4L * 1024 * 1024);
        }
        else if (manifest.PreservationCapabilities is not null || manifest.Parts is not null ||
            manifest.Model is not null || manifest.IndexDigest is not null)
        {
            throw new InvalidDataException("旧版桌面容器包含无法保留的新语义。");
        }
        // The required-capability list must be present and free of duplicates.
        if (manifest.RequiredCapabilities is null ||
            manifest.RequiredCapabilities.Distinct(StringComparer.Ordinal).Count() !=
                manifest.RequiredCapabilities.Length)
            throw new InvalidDataException("桌面能力清单无效。");
        var descriptors = ReadMetadata<ResourceDescriptor[]>(archive, "resources.json", 4 * 1024 * 1024, options, context);
        if (descriptors.Length > limit.MaximumEntries) throw new InvalidDataException("桌面资源索引数量超限。");
        foreach (var descriptor in descriptors)
        {
            // Each row must be non-null, use its own hash as its path, fit the per-resource limit,
            // have version 1, use a type/encoding pair allowed for this container version, be
            // unique by hash and match the ZIP entry's length. Example: a template-field row in a
            // version 5 container fails because that pair is accepted from version 6.
            if (descriptor is null || !IsHash(descriptor.Hash) || descriptor.Path != "resources/" + descriptor.Hash ||
                descriptor.Length < 0 || descriptor.Length > limit.MaximumResourceBytes || descriptor.Version != 1 ||
                !((descriptor.Type == "mesh" && descriptor.Encoding == "pcm-le-f64") ||
                  (descriptor.Type == "image" && descriptor.Encoding == "original") ||
                  (manifest.Version >= 2 && descriptor.Type == "checkpoint" && descriptor.Encoding == "selritia-json-v6") ||
                  (manifest.Version >= 4 && descriptor.Type == "template-region" && descriptor.Encoding == "normalized-region-json-v1") ||
                  (manifest.Version >= 6 && descriptor.Type == "template-field" &&
                    descriptor.Encoding == SignalFieldEncoding) ||
                  (manifest.Version >= 9 && descriptor.Type == "model-chunk" &&
                    descriptor.Encoding == "json-utf8-v1" &&
                    descriptor.Length <= ModelChunkBytes)) ||
                !context.Index.TryAdd(descriptor.Hash, descriptor) ||
                archive.GetEntry(descriptor.Path)?.Length != descriptor.Length)
                throw new InvalidDataException("桌面资源索引与目录不一致。");
        }
        // The three design parts count as extra entries only when the manifest lists parts.
        var packageParts = manifest.Version >= 2 && manifest.Parts is not null ? DesignEntries.Length : 0;
        // Each indexed hash has its own entry, and names are unique and allowlisted. So an exact
        // count, together with the design-part checks below, leaves no room for unlisted
        // resources/ entries or unexpected ai/ entries.
        if (archive.Entries.Count != descriptors.Length + RequiredEntries.Length +
            PreviewEntries.Count(paths.Contains) + packageParts)
            throw new InvalidDataException("桌面工程包含未登记资源。");
        if (manifest.Version >= 2) options = new JsonSerializerOptions(options)
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };
        // Version 9+ reads model.json as a chunk manifest and reassembles the model from
        // model-chunk resources; earlier versions read the model directly with a 32 MiB cap.
        var model = manifest.Version >= 9
            ? ReadChunkedModel(archive, context, options, limit)
            : ReadMetadata<DesktopModelV1>(archive, "model.json",
                32 * 1024 * 1024, options, context);
        // Version contract: the model version must match the manifest; version 1 has no design
        // data; below 4, an assembly is present exactly for version 3; Items is present exactly
        // from version 5.
        if (model.Version != manifest.Version || model.Document is null ||
            model.AuthoringContext is null ||
            (model.Version == 1 && model.DesignData is not null) ||
            (model.Version < 4 && (model.Version == 3) != (model.Assembly is not null)) ||
            (model.Version >= 5) != (model.Document.Items is not null))
            throw new InvalidDataException("桌面模型合同无效。");
        // Source records may appear from version 7, and a version 7 model must contain at least
        // one.
        if ((model.Version < 7 && (model.OperationsSource.HasValue || model.CadQuery.HasValue)) ||
            (model.Version == 7 &&
                (!model.OperationsSource.HasValue && !model.CadQuery.HasValue)))
            throw new InvalidDataException("AI 设计源与桌面容器版本不一致。");
        if ((model.Version == MaximumVersion) != (model.Brep is not null))
            throw new InvalidDataException("精确几何源与桌面容器版本不一致。");
        // OperationsSource and CadQuery are read back from their JSON elements with the same
        // camelCase options used on save.
        var domain = model.Document.ToDomain() with
        {
            Procedural = model.Procedural,
            DesignData = model.DesignData,
            Assembly = model.Assembly,
            OperationsSource = model.OperationsSource is { } operations
                ? JsonSerializer.Deserialize<CadOperationsSource>(operations, SourceRecordOptions) : null,
            CadQuery = model.CadQuery is { } cadQuery
                ? JsonSerializer.Deserialize<CadQuerySource>(cadQuery, SourceRecordOptions) : null,
            Brep = model.Brep,
        };
        // Records the source format family, encoding and container version alongside the loaded
        // document.
        var snapshot = new CadProjectSnapshot(domain, model.AuthoringContext, model.Version) with
        {
            SourceFormatFamily = "selritiax",
            SourceEncoding = "zip",
            SourceContainerVersion = model.Version,
            BusinessMetadata = model.Metadata
        };
        // The manifest must declare exactly the matching design.archive capability and exactly the
        // three ai/ paths, and the model's design data must be in the stripped form that save
        // writes.
        if (manifest.Version == 2 || model.DesignData is not null)
        {
            if (manifest.PreservationCapabilities is not [{} saved] ||
                saved != $"design.archive.v{model.DesignData?.SchemaVersion}" ||
                manifest.Parts?.Length != DesignEntries.Length ||
                manifest.Parts.Any(static item => item is null) ||
                !manifest.Parts.Select(static item => item.Path).Order(StringComparer.Ordinal)
                    .SequenceEqual(DesignEntries.Order(StringComparer.Ordinal)) ||
                model.DesignData is not { SourceInputs.Length: 0, Assets.Length: 0, History.Length: 0, Validation.Length: 0,
                    Lineage: null, AiContext: null, Tasks: null, Retention: null })
                throw new InvalidDataException("桌面设计附属条目或保留能力无效。");
            foreach (var descriptor in manifest.Parts!)
            {
                // Type, Version and Required are optional as a group; if any is present, all must
                // match the path's type, the schema version and true.
                if ((descriptor.Type is not null || descriptor.Version is not null || descriptor.Required is not null) &&
                    (descriptor.Type != PartType(descriptor.Path) ||
                    descriptor.Version != model.DesignData!.SchemaVersion || descriptor.Required != true))
                    throw new InvalidDataException("设计附属条目类型、版本或必需标志无效。");
                var entry = archive.GetEntry(descriptor.Path);
                // Per-part caps match save: 8 MiB for history, 2 MiB for validation, 1 MiB for
                // context.
                var maximum = descriptor.Path == DesignEntries[1] ? 8 * 1024 * 1024 :
                    descriptor.Path == DesignEntries[2] ? 2 * 1024 * 1024 : 1024 * 1024;
                if (entry is null || entry.Length != descriptor.Length || descriptor.Length > maximum ||
                    !IsHash(descriptor.Hash))
                    throw new InvalidDataException("设计附属条目长度无效。");
                using var part = entry.Open();
                // Hashes the whole part before it is deserialized below.
                if (Convert.ToHexString(SHA256.HashData(part)).ToLowerInvariant() != descriptor.Hash)
                    throw new InvalidDataException("设计附属条目摘要无效。");
            }
            // These reads use the same options, so asset contents inside the context resolve to
            // resources and count toward context.Reads.
            var context2 = ReadMetadata<DesignContext>(archive, DesignEntries[0], 1024 * 1024, options, context);
            // Schema 1 stores history as a bare array, which is wrapped here with null tasks and
            // retention.
            var history = model.DesignData.SchemaVersion == 1
                ? new DesignHistory(ReadMetadata<CadDesignChange[]>(archive, DesignEntries[1], 8 * 1024 * 1024, options, context), null, null)
                : ReadMetadata<DesignHistory>(archive, DesignEntries[1], 8 * 1024 * 1024, options, context);
            snapshot = snapshot with
            {
                Document = snapshot.Document with
                {
                    DesignData = model.DesignData with
                    {
                        SourceInputs = context2.SourceInputs,
                        Assets = context2.Assets,
                        Lineage = context2.Lineage,
                        AiContext = context2.AiContext,
                        History = history.Changes,
                        Tasks = history.Tasks,
                        Retention = history.Retention,
                        Validation = ReadMetadata<CadDesignValidation[]>(archive, DesignEntries[2], 2 * 1024 * 1024, options, context)
                    }
                }
            };
        }
        // The same limits as on save, applied to the metadata read from the model.
        ValidateMetadata(snapshot.BusinessMetadata);
        // Outside the design branch above, a model without design data must not declare design
        // parts or a preservation capability.
        if (model.DesignData is null && (manifest.Parts is not null || manifest.PreservationCapabilities is not null))
            throw new InvalidDataException("无设计资料的工程不能声明设计附属条目。");
        // Capabilities are recomputed from the loaded snapshot rather than taken from the
        // manifest.
        var computed = Capabilities(snapshot);
        // In a container older than version 5, templates must appear exactly when the version is
        // 4; the next check does the same for signal fields and version 6 below version 7.
        if (manifest.Version < 5 && (manifest.Version == 4) != HasTemplates(snapshot))
            throw new InvalidDataException("模板实例与桌面容器版本不一致。");
        if (manifest.Version < 7 && (manifest.Version == 6) != HasSignalFields(snapshot))
            throw new InvalidDataException("有效信号场与桌面容器版本不一致。");
        // Every capability the model needs must be declared, except the code-object capability.
        if (computed.Where(static c => c != CodeObjectCapability)
                .Except(manifest.RequiredCapabilities, StringComparer.Ordinal).Any())
            throw new InvalidDataException("桌面能力声明遗漏了模型所需能力。");
        // Declared capabilities this code does not compute are tolerated only when the document is
        // a non-empty set of combined solid meshes, with no procedural program, groups or
        // generated sources; the snapshot is then marked read-only, which SaveAsync refuses.
        if (manifest.RequiredCapabilities.Except(computed, StringComparer.Ordinal).Any())
        {
            // 真正未知的能力仍可由本产品显示最终 mesh；缺少可验证实作或包含旧程序
            // 加工语义时不得作为可编辑文档继续保存。
            if (snapshot.Document.Objects.Count == 0 || snapshot.Document.Procedural is not null ||
                snapshot.Document.Groups.Count > 0 || snapshot.Document.Objects.Any(item =>
                    item.ShapeKind != CadShapeKind.Combined || item.MeshData is null ||
                    item.GeneratedSource is not null || item.Role != CadObjectRole.Solid))
                throw new InvalidDataException("桌面工程包含未知能力，且没有可独立验证的最终几何。");
            snapshot = snapshot with { ReadOnlyReason = "工程包含当前版本不支持的能力，仅查看已验证的最终网格。" };
        }
        // Every indexed resource must have been decoded by a converter while the model and design
        // parts were read; an indexed blob that nothing references fails here.
        if (context.Reads.Count != descriptors.Length)
            throw new InvalidDataException("桌面工程包含未引用资源。");
        // Legacy migration runs after all container checks and is followed by the same domain
        // validation that save performs.
        snapshot = CadLegacyCacheMigration.Upgrade(snapshot, false,
            limit.LegacyCacheExecutors, cancellationToken);
        CadProjectPersistencePrimitives.Validate(snapshot);
        CadDesignItemService.Validate(snapshot.Document);
        cancellationToken.ThrowIfCancellationRequested();
        return snapshot;
    }, cancellationToken);

    // ───────────────────────── 流式收集与落盘 ─────────────────────────
    private sealed class ResourceContext
    {
        /// <summary>
        /// Save side: hash to pending write, filled by Store.
        /// </summary>
        internal Dictionary<string, ResourceWrite> Writes { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Load side: hash to descriptor, filled from resources.json.
        /// </summary>
        internal Dictionary<string, ResourceDescriptor> Index { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Load-side cache of decoded values keyed by hash; its final count shows whether every
        /// indexed resource was used.
        /// </summary>
        internal Dictionary<string, object> Reads { get; } = new(StringComparer.Ordinal);
        private CadProjectResourceBudget budget;
        private CancellationToken cancellation;
        private ZipArchive? archive;
        /// <summary>
        /// Running total charged against MaximumAllocationBytes; it starts at HostReservedBytes so
        /// that share is never given out.
        /// </summary>
        private long _allocated;

        public ResourceContext(CadProjectResourceBudget policy, CancellationToken token, ZipArchive? archive = null)
        {
            budget = policy; cancellation = token; this.archive = archive;
            _allocated = budget.HostReservedBytes;
        }
        /// <summary>
        /// The fixed 128 MiB preview charge is a soft request: it returns false instead of throwing
        /// when the charge would exceed the allocation limit.
        /// </summary>
        internal bool TryReservePreview()
        {
            if (128L * 1024 * 1024 > budget.MaximumAllocationBytes - _allocated)
                return false;
            Reserve(128L * 1024 * 1024);
            return true;
        }
        /// <summary>
        /// The limit is compared as length &gt; maximum − allocated so the sum cannot overflow;
        /// exceeding it throws CadProjectBudgetExceededException, which differs from the
        /// InvalidDataException used for malformed data.
        /// </summary>
        internal void Reserve(long length)
        {
            cancellation.ThrowIfCancellationRequested();
            if (length < 0) throw new InvalidDataException("桌面工程分配长度无效。");
            if (length > budget.MaximumAllocationBytes - _allocated)
                throw new CadProjectBudgetExceededException("桌面工程累计分配超限。");
            _allocated += length;
        }
        /// <summary>
        /// Hashes the payload by running the writer into a null stream, then registers it under
        /// that hash. Storing identical content again returns the same hash with no second charge;
        /// the same hash with a different type, encoding, counts or image fields throws.
        /// </summary>
        internal string Store(long length, string type, string encoding, Action<Stream> write,
            int? vertexCount = null, int? indexCount = null, ValueTuple<int, int, string>? image = null)
        {
            cancellation.ThrowIfCancellationRequested();
            if (length > budget.MaximumResourceBytes) throw new InvalidDataException("桌面单资源超限。");
            using var sha = SHA256.Create();
            using var counter = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);
            write(counter);
            counter.FlushFinalBlock();
            var hash = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
            var descriptor = new ResourceDescriptor(hash, "resources/" + hash, length, type, encoding, 1,
                vertexCount, indexCount, image?.Item1, image?.Item2, image?.Item3);
            if (Writes.TryGetValue(hash, out var existing))
            {
                if (existing.Descriptor != descriptor) throw new InvalidDataException("桌面资源类型或摘要冲突。");
                return hash;
            }
            if (Writes.Count >= budget.MaximumEntries) throw new InvalidDataException("桌面资源数量超限。");
            // Meshes are charged by counts, 256 + 64 per vertex + 4 per index, so 1000 vertices
            // and 3000 indices cost 76,256 bytes; other resources cost their length plus 128.
            Reserve(type == "mesh" ? checked(256 + 64L * vertexCount!.Value + 4L * indexCount!.Value) : checked(length + 128));
            Writes.Add(hash, new ResourceWrite(descriptor, write));
            return hash;
        }
        /// <summary>
        /// Resolves a hash through the index, checks the expected type and returns the cached value
        /// on repeat references; a new blob is decoded from a hashing stream.
        /// </summary>
        internal T Read<T>(string hash, string type, Func<Stream, long, T> decode) where T : class
        {
            cancellation.ThrowIfCancellationRequested();
            if (!Index.TryGetValue(hash, out var descriptor) || descriptor.Type != type)
                throw new InvalidDataException("桌面资源引用类型无效。");
            if (Reads.TryGetValue(hash, out var value)) return value as T ?? throw new InvalidDataException("桌面资源类型冲突。");
            using var entry = archive!.GetEntry(descriptor.Path)!.Open();
            using var sha = SHA256.Create();
            using var hashing = new CryptoStream(entry, sha, CryptoStreamMode.Read);
            var decoded = decode(hashing, descriptor.Length);
            // ReadByte returning -1 proves the decoder read to the end, so the hash covers the
            // whole entry and unread trailing bytes are rejected.
            if (hashing.ReadByte() != -1 || Convert.ToHexString(sha.Hash!).ToLowerInvariant() != hash)
                throw new InvalidDataException("桌面资源内容校验失败。");
            Reads.Add(hash, decoded);
            return decoded;
        }
        /// <summary>
        /// The header counts must match the index row, and the charge uses the same formula as
        /// Store.
        /// </summary>
        internal CadMeshData Mesh(string hash) => Read(hash, "mesh", (stream, length) =>
            CadProjectPersistencePrimitives.ReadMesh(stream, length, (vertices, indices) =>
            {
                if (Index[hash].VertexCount != vertices || Index[hash].IndexCount != indices)
                    throw new InvalidDataException("桌面网格头与资源清单计数不一致。");
                Reserve(checked(256 + 64L * vertices + 4L * indices));
            }, cancellation));
        /// <summary>
        /// Reads in 64 KiB slices with cancellation checks, then decodes the image header and
        /// compares width, height and media type with the index row.
        /// </summary>
        internal byte[] Bytes(string hash) => Read(hash, "image", (stream, length) =>
        {
            Reserve(checked(length + 128));
            var bytes = new byte[checked((int)length)];
            for (var offset = 0; offset < bytes.Length; offset += 64 * 1024)
            {
                cancellation.ThrowIfCancellationRequested();
                stream.ReadExactly(bytes.AsSpan(offset, Math.Min(64 * 1024, bytes.Length - offset)));
            }
            var (width, height, mediaType) = DescribeImage(bytes);
            if (Index[hash].Width != width || Index[hash].Height != height ||
                Index[hash].MediaType != mediaType)
                throw new InvalidDataException("贴图编码头与资源清单不一致。");
            // Adds 8 bytes per pixel, so a 100 by 50 image adds 40,000 bytes.
            Reserve(checked(8L * width * height));
            return bytes;
        });
        /// <summary>
        /// Checkpoints above 256 MiB are rejected before anything is allocated.
        /// </summary>
        internal byte[] CheckpointBytes(string hash) => Read(hash, "checkpoint", (stream, length) =>
        {
            if (length > 256 * 1024 * 1024)
                throw new InvalidDataException("检查点超过源工程预算。");
            Reserve(checked(length + 128));
            var bytes = new byte[checked((int)length)];
            stream.ReadExactly(bytes);
            return bytes;
        });
        /// <summary>
        /// Charges twice the payload plus 256 before the bytes are read and decoded by
        /// DecodeSignalField.
        /// </summary>
        internal PhotoPlaqueStoredField SignalField(string hash) => Read(hash, "template-field", (stream, length) =>
        {
            if (length > 2032064)
                throw new InvalidDataException("有效信号场资源超过预算。");
            Reserve(checked(length * 2 + 256));
            var bytes = new byte[checked((int)length)];
            stream.ReadExactly(bytes);
            return DecodeSignalField(bytes);
        });
        /// <summary>
        /// Region JSON is charged at 12 bytes per stored byte, then parsed, checked for duplicate
        /// keys, deserialized with unknown members rejected and validated.
        /// </summary>
        internal TemplateVectorRegion Region(string hash) => Read(hash, "template-region", (stream, length) =>
        {
            if (length > 8 * 1024 * 1024) throw new InvalidDataException("图案资源超过预算。");
            Reserve(checked(length * 12 + 256));
            using var document = JsonDocument.Parse(stream);
            DesktopProjectArchive.RejectDuplicateKeys(document.RootElement);
            var value = document.RootElement.Deserialize<TemplateVectorRegion>(
                new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
                ?? throw new InvalidDataException("缺少图案资源。");
            value.Validate();
            return value;
        });
        /// <summary>
        /// Writes in 64 KiB slices so a long write can be cancelled between slices.
        /// </summary>
        internal void WriteBytes(Stream stream, byte[] value)
        {
            for (var offset = 0; offset < value.Length; offset += 64 * 1024)
            {
                cancellation.ThrowIfCancellationRequested();
                stream.Write(value.AsSpan(offset, Math.Min(64 * 1024, value.Length - offset)));
            }
        }

        internal void WriteMesh(Stream stream, CadMeshData mesh)
        {
            CadProjectPersistencePrimitives.WriteMesh(mesh, stream, cancellation);
        }
    }
    /// <summary>
    /// On write, validates the region and stores its JSON as a template-region resource, writing
    /// only the hash; on read, the JSON string is a hash that the context resolves.
    /// </summary>
    private sealed class TemplateRegionConverter(ResourceContext context) : JsonConverter<TemplateVectorRegion>
    {
        public override TemplateVectorRegion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => context.Region(reader.GetString() ?? throw new JsonException("缺少图案资源引用。"));
        public override void Write(Utf8JsonWriter writer, TemplateVectorRegion value, JsonSerializerOptions options)
        {
            value.Validate();
            // Uses default serializer options, not the archive options, so the stored region JSON
            // goes through none of the resource converters.
            var data = JsonSerializer.SerializeToUtf8Bytes(value);
            writer.WriteStringValue(context.Store(data.Length, "template-region", "normalized-region-json-v1",
                stream => context.WriteBytes(stream, data)));
        }
    }

    /// <summary>
    /// Signal fields become binary template-field resources in the EncodeSignalField layout.
    /// </summary>
    private sealed class SignalFieldConverter(ResourceContext context) : JsonConverter<PhotoPlaqueStoredField>
    {
        public override PhotoPlaqueStoredField Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => context.SignalField(reader.GetString() ?? throw new JsonException("缺少有效信号场引用。"));

        public override void Write(Utf8JsonWriter writer, PhotoPlaqueStoredField value, JsonSerializerOptions options)
        {
            var data = EncodeSignalField(value);
            writer.WriteStringValue(context.Store(data.Length, "template-field", SignalFieldEncoding,
                stream => context.WriteBytes(stream, data)));
        }
    }

    /// <summary>
    /// MeshLength supplies the stored length, and the vertex and index counts go into the
    /// descriptor for the header check on load.
    /// </summary>
    private sealed class MeshConverter(ResourceContext context) : JsonConverter<CadMeshData>
    {
        public override CadMeshData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => context.Mesh(reader.GetString() ?? throw new JsonException("缺少网格引用。"));
        public override void Write(Utf8JsonWriter writer, CadMeshData value, JsonSerializerOptions options)
            => writer.WriteStringValue(context.Store(CadProjectPersistencePrimitives.MeshLength(value), "mesh",
                "pcm-le-f64", stream => context.WriteMesh(stream, value), value.Vertices.Length, value.TriangleIndices.Length));
    }
    /// <summary>
    /// Every byte[] in the model is stored as an image: Store's image argument runs DescribeImage,
    /// so bytes that do not decode as an image make the save fail.
    /// </summary>
    private sealed class BytesConverter(ResourceContext context) : JsonConverter<byte[]>
    {
        public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => context.Bytes(reader.GetString() ?? throw new JsonException("缺少贴图引用。"));
        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
            => writer.WriteStringValue(context.Store(value.Length, "image", "original",
                stream => context.WriteBytes(stream, value), image: DescribeImage(value)));
    }
    /// <summary>
    /// An asset is a three-property object whose content is a resource hash; the media type decides
    /// whether that hash names a checkpoint or an image.
    /// </summary>
    private sealed class DesignAssetConverter(ResourceContext context) : JsonConverter<CadDesignAsset>
    {
        public override CadDesignAsset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            var value = document.RootElement;
            // Any property other than hash, mediaType and content is rejected.
            if (value.EnumerateObject().Any(static property => property.Name is not ("hash" or "mediaType" or "content")))
                throw new JsonException("未知设计资产字段。");
            var hash = value.GetProperty("hash").GetString() ?? throw new JsonException();
            var mediaType = value.GetProperty("mediaType").GetString() ?? throw new JsonException();
            var resource = value.GetProperty("content").GetString() ?? throw new JsonException();
            return new CadDesignAsset(hash, mediaType,
                mediaType == "application/vnd.brinelor.checkpoint+json"
                    ? context.CheckpointBytes(resource)
                    : context.Bytes(resource));
        }
        public override void Write(Utf8JsonWriter writer, CadDesignAsset value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("hash", value.Hash);
            writer.WriteString("mediaType", value.MediaType);
            // The checkpoint media type stores a checkpoint resource without image inspection; any
            // other media type must decode as an image.
            var acceptance = value.MediaType == "application/vnd.brinelor.checkpoint+json"
                ? context.Store(value.Content.Length, "checkpoint", "selritia-json-v6",
                    stream => context.WriteBytes(stream, value.Content))
                : context.Store(value.Content.Length, "image", "original",
                    stream => context.WriteBytes(stream, value.Content),
                    image: DescribeImage(value.Content));
            writer.WriteString("content", acceptance);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Derives the capability list from the features present in the snapshot; appearance-mesh
    /// versions are added in ascending order.
    /// </summary>
    private static string[] Capabilities(CadProjectSnapshot snapshot)
    {
        var capabilities = new List<string> { "desktop.document.v1" };
        if (snapshot.Document.Assembly is not null) capabilities.Add("desktop.assembly.v1");
        if (snapshot.Document.DesignData is { } design)
            capabilities.Add($"design.archive.v{design.SchemaVersion}");
        // Groups need the capability only when nesting or disabled booleans are used.
        if (snapshot.Document.Groups.Any(static group => group.ParentGroupId.HasValue || group.IsBooleanDisabled))
            capabilities.Add("desktop.groups.v1");
        if (snapshot.Document.Procedural is not null) capabilities.Add("desktop.procedural.v1");
        if (snapshot.Document.Procedural is { } procedural)
        {
            foreach (var version in CadProceduralAppearanceMeshes.RequiredVersions(procedural.Program).Order())
                capabilities.Add($"desktop.appearance-mesh.v{version}");
        }
        if (HasTemplates(snapshot)) capabilities.Add("desktop.template-instance.v1");
        if (snapshot.Document.Procedural?.Program.Nodes.Any(static n => n.MultiTemplate is not null) == true)
            capabilities.Add("desktop.template-multi.v1");
        if (snapshot.Document.Procedural?.Program.Nodes.Any(static n => n.PartSetTemplate is not null) == true)
            capabilities.Add("desktop.template-partset.v1");
        if (snapshot.Document.Items?.Any(static i => i.Auxiliary is not null) == true)
            capabilities.Add("desktop.items-auxiliary.v1");
        if (snapshot.Document.Items is not null) capabilities.Add("desktop.items.v1");
        if (HasSourceRecord(snapshot)) capabilities.Add("desktop.operations.v1");
        if (HasLocalNative(snapshot)) capabilities.Add("desktop.local-native.v2");
        if (snapshot.Document.Procedural?.LocalOrigin is not null) capabilities.Add("desktop.native-origin.v1");
        if (snapshot.Document.Brep is not null) capabilities.Add("desktop.editable-brep.v1");
        if (HasCodeObjects(snapshot)) capabilities.Add(CodeObjectCapability);
        return [.. capabilities];
    }

    /// <summary>
    /// A Brep counts as having code objects when any source's JSON has a nodes array containing an
    /// object whose kind is "externalSolid".
    /// </summary>
    private static bool HasCodeObjects(CadProjectSnapshot snapshot)
    {
        var brep = snapshot.Document.Brep;
        return brep is not null && brep.Sources.Any(static source =>
            IsCodeObjectSource(source.SourceJson));
    }
    private static bool IsCodeObjectSource(string sourceJson)
    {
        try
        {
            using var document = JsonDocument.Parse(sourceJson);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("nodes", out var nodes) &&
                   nodes.ValueKind == JsonValueKind.Array &&
                   nodes.EnumerateArray().Any(static node =>
                       node.ValueKind == JsonValueKind.Object &&
                       node.TryGetProperty("kind", out var kind) &&
                       kind.ValueKind == JsonValueKind.String &&
                       kind.GetString() == "externalSolid");
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Local-native means adoption, origin or output ownership is present; this selects containers
    /// 8 and 9 on save.
    /// </summary>
    private static bool HasLocalNative(CadProjectSnapshot snapshot)
    {
        var procedural = snapshot.Document.Procedural;
        return procedural is not null && (procedural.LocalAdoption is not null ||
            procedural.LocalOrigin is not null || procedural.Program.OutputOwnership is not null);
    }

    private static bool HasSourceRecord(CadProjectSnapshot snapshot) =>
        snapshot.Document.OperationsSource is not null || snapshot.Document.CadQuery is not null;

    private static bool HasTemplates(CadProjectSnapshot snapshot)
    {
        var procedural = snapshot.Document.Procedural;
        return procedural is not null &&
               procedural.Program.Nodes.Any(static n => n.Template is not null);
    }

    /// <summary>
    /// Counts only part-set templates that hold at least one signal field.
    /// </summary>
    private static bool HasSignalFields(CadProjectSnapshot snapshot)
    {
        var procedural = snapshot.Document.Procedural;
        return procedural is not null &&
            procedural.Program.Nodes.Any(static n =>
                n.PartSetTemplate?.SignalFields is { Count: > 0 });
    }

    /// <summary>
    /// Counts 4 bytes per character of raw JSON and of key; for key "ab.c" and value [1,2] that is
    /// 5·4 + 4·4 = 36.
    /// </summary>
    public static long ExtensionCountedBytes(string key, JsonElement value) =>
        (long)value.GetRawText().Length * 4 + key.Length * 4L;
    /// <summary>
    /// Recurses through objects and arrays; names must be unique within each object, but the same
    /// name may appear in different objects.
    /// </summary>
    private static void RejectDuplicateKeys(JsonElement element)
    {
        // 工程容器格式必须拒绝重复键，否则数量限制与类型相关的预算无法成立。
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("桌面元数据包含重复键。");
                RejectDuplicateKeys(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateKeys(item);
    }
    /// <summary>
    /// Used by both save and load; a null name or a null extension map is allowed.
    /// </summary>
    private static void ValidateMetadata(CadProjectBusinessMetadata? metadata)
    {
        if (metadata is null) return;
        // An empty-Guid origin, a name over 256 characters or more than 64 extensions is rejected.
        if (metadata.Name?.Length > 256 ||
            metadata.OriginProjectId == Guid.Empty ||
            metadata.Extensions?.Count > 64) throw new InvalidDataException("工程业务元数据超限。");
        long extensionBytes = 0;
        foreach (var item in metadata.Extensions ?? new Dictionary<string, JsonElement>())
        {
            // 命名空间键必须稳定且出现在 DTO 反序列化之前。不允许把主路径设计
            // 结构藏进额外元数据，否则保真合同会出现第二套哈希和导出依据。
            if (item.Key.Length > 128 || !item.Key.Contains('.') ||
                item.Key.Any(static c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
                throw new InvalidDataException("可选元数据必须使用受限命名空间。");
            var value = item.Value.GetRawText();
            // The total accumulates across all extensions, so many small values can together
            // exceed 64 KiB.
            extensionBytes += ExtensionCountedBytes(item.Key, item.Value);
            if (extensionBytes > ExtensionLimitBytes)
                throw new InvalidDataException("可选元数据超过 64 KiB。");
            // Each value is parsed again with a depth limit of 8 before its keys are checked.
            using var document = JsonDocument.Parse(value, new JsonDocumentOptions { MaxDepth = 8 });
            RejectDuplicateKeys(document.RootElement);
        }
    }
    /// <summary>
    /// Exactly 64 characters of lowercase hex; uppercase letters and null are rejected.
    /// </summary>
    private static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Each call builds new options whose resource converters are bound to the given context, so
    /// saves and loads never share resource tracking.
    /// </summary>
    private static JsonSerializerOptions Options(ResourceContext context) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 64,
        Converters =
        {
            new DesktopDocumentConverter(), new DesktopObjectConverter(), new DesktopGroupConverter(),
            new DesktopProceduralConverter(), new DesktopProgramConverter(), new MeshConverter(context),
            new BytesConverter(context), new DesignAssetConverter(context),
            new TemplateRegionConverter(context), new SignalFieldConverter(context)
        }
    };
    /// <summary>
    /// Rewinds the buffer before copying, since serialization left its position at the end.
    /// </summary>
    private static void WriteMetadata(ZipArchive archive, string name, MemoryStream source)
    {
        using var entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        source.Position = 0; source.CopyTo(entry);
    }
    /// <summary>
    /// Example: a 4096-byte manifest is charged 4096·16 + 256 = 65,792 bytes before it is read, and
    /// JSON errors are turned into InvalidDataException.
    /// </summary>
    private static T ReadMetadata<T>(ZipArchive archive, string name, int maximum, JsonSerializerOptions options, ResourceContext context)
    {
        var descriptor = archive.GetEntry(name)!;
        if (descriptor.Length > maximum) throw new InvalidDataException("桌面元数据超过限制。");
        context.Reserve(checked(descriptor.Length * 16 + 256));
        using var entry = descriptor.Open();
        using var memory = new LimitedMemoryStream(maximum);
        entry.CopyTo(memory);
        // Rejects an entry whose decompressed content length differs from the length in the
        // directory.
        if (memory.Length != descriptor.Length) throw new InvalidDataException("桌面元数据长度不符。");
        try
        {
            using var document = JsonDocument.Parse(memory.GetBuffer().AsMemory(0, (int)memory.Length));
            RejectDuplicateKeys(document.RootElement);
            return document.RootElement.Deserialize<T>(options)
                   ?? throw new InvalidDataException("桌面元数据为空。");
        }
        catch (JsonException exception) { throw new InvalidDataException("桌面元数据包含未知字段或结构无效。", exception); }
    }
    /// <summary>
    /// Charged twice: 16 bytes per byte while the stream grows, then the final length again for the
    /// ToArray copy.
    /// </summary>
    private static byte[] SerializePart<T>(T value, int maximum, JsonSerializerOptions options, ResourceContext context)
    {
        using var output = new LimitedMemoryStream(maximum, context.Reserve);
        JsonSerializer.Serialize(output, value, options);
        context.Reserve(output.Length);
        return output.ToArray();
    }
    /// <summary>
    /// The descriptor must name this path, match the entry length, stay within maximum and carry a
    /// valid hash, which is then compared with a SHA-256 of the entry; a null descriptor fails.
    /// </summary>
    private static void VerifyDescriptor(ZipArchive archive, PartDescriptor descriptor, string path, long maximum)
    {
        var entry = archive.GetEntry(path);
        if (descriptor is null || descriptor.Path != path || entry is null ||
            descriptor.Length != entry.Length || entry.Length > maximum || !IsHash(descriptor.Hash))
            throw new InvalidDataException("桌面条目长度或摘要声明无效。");
        using var stream = entry.Open();
        if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != descriptor.Hash)
            throw new InvalidDataException("桌面条目摘要校验失败。");
    }
    private static string PartType(string path) => path switch
    {
        "ai/context.json" => "design.context",
        "ai/history.json" => "design.history",
        "ai/validation.json" => "design.validation",
        _ => throw new InvalidDataException("未知设计附属条目。")
    };

    /// <summary>
    /// Layout: "PPF1", Nx and Ny as int32 LE at 4 and 8, Wi, Hi and Pitch as double LE at 12, 20
    /// and 28, key byte length at 36, UTF-8 key from 40, one float32 LE per sample, then trailing
    /// bytes. A 3-byte key with 10 samples and no trailing gives 40 + 3 + 40 = 83 bytes; a null key
    /// is written as empty.
    /// </summary>
    internal static byte[] EncodeSignalField(PhotoPlaqueStoredField value)
    {
        var key = Encoding.UTF8.GetBytes(value.Key ?? "");
        var trailing = value.Trailing ?? [];
        var bytes = new byte[40 + key.Length + 4 * value.Data.Length + trailing.Length];
        var span = bytes.AsSpan();
        "PPF1"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], value.Nx);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], value.Ny);
        BinaryPrimitives.WriteDoubleLittleEndian(span[12..], value.Wi);
        BinaryPrimitives.WriteDoubleLittleEndian(span[20..], value.Hi);
        BinaryPrimitives.WriteDoubleLittleEndian(span[28..], value.Pitch);
        BinaryPrimitives.WriteInt32LittleEndian(span[36..], key.Length);
        key.CopyTo(span[40..]);
        int offset = 40 + key.Length;
        foreach (var sample in value.Data)
        {
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..], sample);
            offset += 4;
        }
        trailing.CopyTo(span[offset..]);
        return bytes;
    }

    /// <summary>
    /// Needs at least 40 bytes and the magic; the key length is bounded by the remaining bytes and
    /// by 8000. The rest is read as floats, and 1 to 3 leftover bytes become Trailing, so an
    /// 11-byte body gives 2 floats and 3 trailing bytes.
    /// </summary>
    internal static PhotoPlaqueStoredField DecodeSignalField(byte[] bytes)
    {
        var span = bytes.AsSpan();
        if (span.Length < 40 || !span[..4].SequenceEqual("PPF1"u8))
            throw new InvalidDataException("有效信号场资源头无效。");
        var nx = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        var ny = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        var wi = BinaryPrimitives.ReadDoubleLittleEndian(span[12..]);
        var hi = BinaryPrimitives.ReadDoubleLittleEndian(span[20..]);
        var pitch = BinaryPrimitives.ReadDoubleLittleEndian(span[28..]);
        var keyLength = BinaryPrimitives.ReadInt32LittleEndian(span[36..]);
        if (keyLength < 0 || keyLength > span.Length - 40 ||
            keyLength > 8000)
            throw new InvalidDataException("有效信号场资源头无效。");
        var key = Encoding.UTF8.GetString(span.Slice(40, keyLength));
        var body = span[(40 + keyLength)..];
        var floatCount = body.Length / 4;
        var data = new float[floatCount];
        for (var index = 0; index < floatCount; ++index)
            data[index] = BinaryPrimitives.ReadSingleLittleEndian(body[(index * 4)..]);
        var trailing = body.Length % 4 == 0 ? null : body[(floatCount * 4)..].ToArray();
        return new PhotoPlaqueStoredField(nx, ny, wi, hi, pitch, key, data) { Trailing = trailing };
    }

    /// <summary>
    /// Reads only the encoded header through SkiaSharp's codec; an unrecognised codec, a
    /// non-positive size or more than 64 Mi pixels throws, and unlisted formats get "image/" plus
    /// the lowercased enum name.
    /// </summary>
    private static (int Width, int Height, string MediaType) DescribeImage(byte[] bytes)
    {
        using var stream = new SKMemoryStream(bytes);
        using var codec = SKCodec.Create(stream);
        if (codec is not { Info.Width: > 0, Info.Height: > 0 } ||
            (long)codec.Info.Width * codec.Info.Height > 64L * 1024 * 1024)
            throw new InvalidDataException("贴图编码无效或像素数量超限。");
        var media = codec.EncodedFormat switch
        {
            SKEncodedImageFormat.Png => "image/png",
            SKEncodedImageFormat.Jpeg => "image/jpeg",
            SKEncodedImageFormat.Webp => "image/webp",
            SKEncodedImageFormat.Bmp => "image/bmp",
            SKEncodedImageFormat.Gif => "image/gif",
            SKEncodedImageFormat.Ico => "image/x-icon",
            _ => "image/" + codec.EncodedFormat.ToString().ToLowerInvariant()
        };
        return (codec.Info.Width, codec.Info.Height, media);
    }

    /// <summary>
    /// Takes a twentieth of the allocation budget or of the free memory the GC reports, whichever
    /// is smaller, capped at int.MaxValue; negative free memory clamps to 0.
    /// </summary>
    private static long LegacyModelMemoryCapacity(CadProjectResourceBudget policy) =>
        Math.Min(int.MaxValue, Math.Min(policy.MaximumAllocationBytes / 20,
            Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false)) / 20));
    /// <summary>
    /// Example: a 2 GiB budget with ample free memory gives about 102 MiB, which is raised to the
    /// 320 MiB floor.
    /// </summary>
    private static long ModelMemoryCapacity(CadProjectResourceBudget policy) =>
        Math.Max(MinimumModelCapacityBytes, LegacyModelMemoryCapacity(policy));
    /// <summary>
    /// Example: a 20 MiB model reserves 16 MiB·16 + 4 MiB·4 + 256 = 272 MiB plus 256 bytes.
    /// </summary>
    internal static long ModelReadReservation(long length)
    {
        return length <= DenseReadBytes
            ? checked(length * 16 + 256)
            : checked(DenseReadBytes * 16 + (length - DenseReadBytes) * 4 + 256);
    }

    /// <summary>
    /// Chunk manifest stored in model.json: format version, total JSON length, hash of the full
    /// JSON and the chunk hashes in order.
    /// </summary>
    private sealed record ChunkedModel(int Version, long Length, string Hash, string[] Chunks);

    /// <summary>
    /// Copies the serialized JSON out in 4 MiB slices, stores each slice as a model-chunk resource,
    /// then replaces the stream content with the chunk manifest. Example: a 10 MiB model gives
    /// chunks of 4, 4 and 2 MiB.
    /// </summary>
    private static void ChunkModelForStorage(LimitedMemoryStream model,
        ResourceContext context, JsonSerializerOptions options)
    {
        var length = model.Length;
        var hash = CadDesignArchiveContract.Hash(model.GetBuffer().AsSpan(0, checked((int)length)));
        var chunks = new List<string>();
        for (var offset = 0L; offset < length; offset += ModelChunkBytes)
        {
            var bytes = model.GetBuffer().AsSpan((int)offset,
                (int)Math.Min(ModelChunkBytes, length - offset)).ToArray();
            chunks.Add(context.Store(bytes.Length, "model-chunk",
                "json-utf8-v1", stream => stream.Write(bytes)));
        }
        // Truncating reuses the stream, so the manifest written next is charged again through its
        // reservation callback.
        model.SetLength(0);
        model.Position = 0;
        JsonSerializer.Serialize(model, new ChunkedModel(1, length, hash, [.. chunks]), options);
    }

    private static DesktopModelV1 ReadChunkedModel(ZipArchive archive,
        ResourceContext context, JsonSerializerOptions options,
        CadProjectResourceBudget policy)
    {
        var manifest = ReadMetadata<ChunkedModel>(archive, "model.json", 32 * 1024 * 1024, options, context);
        // The expected chunk count is (Length − 1) / 4 MiB + 1, so 8 MiB needs 2 chunks and 8 MiB
        // plus one byte needs 3.
        if (manifest.Version != 1 || manifest.Length <= 0 ||
            manifest.Length > ModelMemoryCapacity(policy) || !IsHash(manifest.Hash) ||
            manifest.Chunks is null ||
            manifest.Chunks.Length != (manifest.Length - 1) / ModelChunkBytes + 1)
            throw new InvalidDataException("本地来源分块清单无效或当前内存不足。");
        // Reserves the whole reassembly up front using the tiered scheme that save charged.
        context.Reserve(ModelReadReservation(manifest.Length));
        using var destination = new LimitedMemoryStream(manifest.Length);
        foreach (var hash in manifest.Chunks)
        {
            if (!IsHash(hash)) throw new InvalidDataException("本地来源块摘要无效。");
            var bytes = context.Read(hash, "model-chunk", (stream, length) =>
            {
                // 该值由已验证的资源索引约束到 4 MiB；不要再次使用磁盘清单上限。
                if (length <= 0 || length > ModelChunkBytes)
                    throw new InvalidDataException("本地来源块长度无效。");
                context.Reserve(length);
                var bytes = new byte[checked((int)length)];
                stream.ReadExactly(bytes);
                return bytes;
            });
            // Each chunk must be exactly min(4 MiB, remaining bytes), which forces full chunks in
            // the listed order with only the last one short.
            if (bytes.Length != Math.Min(ModelChunkBytes, manifest.Length - destination.Length))
                throw new InvalidDataException("本地来源分块顺序或长度无效。");
            destination.Write(bytes);
        }
        // The reassembled bytes must match the declared length and whole-model hash before the
        // JSON is parsed.
        if (destination.Length != manifest.Length ||
            CadDesignArchiveContract.Hash(destination.GetBuffer().AsSpan(0, checked((int)destination.Length))) != manifest.Hash)
            throw new InvalidDataException("本地来源整体摘要无效。");
        using var json = JsonDocument.Parse(destination.GetBuffer()
            .AsMemory(0, checked((int)destination.Length)));
        RejectDuplicateKeys(json.RootElement);
        return json.RootElement.Deserialize<DesktopModelV1>(options)
            ?? throw new InvalidDataException("本地来源为空。");
    }

    /// <summary>
    /// MemoryStream with a hard cap measured from Position, plus optional budget charging on each
    /// write: 16 bytes per byte normally, tiered for the bulk model buffer.
    /// </summary>
    private sealed class LimitedMemoryStream(long maximum, Action<long>? reserve = null,
        bool bulkModel = false) : MemoryStream
    {
        /// <summary>
        /// Bulk example: at Position 15 MiB, writing 2 MiB charges R(17 MiB) − R(15 MiB) = 20 MiB.
        /// </summary>
        private long Reservation(int count) => bulkModel
            ? ModelReadReservation(Position + count) - ModelReadReservation(Position)
            : checked(16L * count);
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count > maximum - Position) throw new InvalidDataException("桌面元数据超过限制。");
            // Skips the charge while the span overload is active, so bytes are not charged twice
            // if the base span write routes through this overload.
            if (!_spanWrite) reserve?.Invoke(Reservation(count));
            base.Write(buffer, offset, count);
        }
        private bool _spanWrite;
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length > maximum - Position) throw new InvalidDataException("桌面元数据超过限制。");
            // 重叠公开的 byte[] 重载，确保每次元数据写入都会执行预留。
            reserve?.Invoke(Reservation(buffer.Length));
            _spanWrite = true;
            try { base.Write(buffer); } finally { _spanWrite = false; }
        }
    }
}
