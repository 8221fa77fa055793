/*
 * Saves a project snapshot as a zip container and loads it back with strict checks. The container
 * holds manifest.json, model.json, resources.json, optional preview entries, design side entries
 * under ai/, and resources stored under "resources/" plus their hash. SaveAsync validates the
 * snapshot, picks a schema version from the features in use, and serializes the model through
 * converters bound to a shared SelritiaxResourceContext; that context holds budget reservations
 * and the collected resource writes. LoadAsync checks the zip directory first, then the manifest,
 * digests and index. It then deserializes the model, with converters resolving resources through
 * the same kind of context, and checks versions, design parts and capabilities.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Services;

/// <summary>可精确保存模板实例的独立封闭工程格式。</summary>
public static class CadTemplateProjectArchive
{
    /// <summary>工程文件扩展名。</summary>
    public const string Extension = ".selritiax";
    /// <summary>容器格式。</summary>
    public const string Format = "selritiax";
    /// <summary>资源索引的严格明文上限（字节）。</summary>
    public const int MaximumResourceIndexBytes = 4 * 1024 * 1024;
    /// <summary>可选预览摘要的明文上限（字节）。</summary>
    public const int MaximumPreviewSummaryBytes = 64 * 1024;
    /// <summary>可选预览图的明文上限（字节）。</summary>
    public const int MaximumPreviewPngBytes = 2 * 1024 * 1024;
    /// <summary>所有可选元数据计入 UTF-8 后的总上限。</summary>
    public const long ExtensionLimitBytes = 64L * 1024L;
    /// <summary>必需与可选元数据条目总数。</summary>
    public static int MaximumMetadataEntries => RequiredEntries.Length + PreviewEntries.Length + DesignEntries.Length;

    /// <summary>
    /// Positions matter: index 0 is the manifest, 1 the model and 2 the resource index, and the
    /// save and load code address them by these indexes.
    /// </summary>
    private static readonly string[] RequiredEntries = ["manifest.json", "model.json", "resources.json"];
    /// <summary>
    /// Index 0 is the preview summary JSON and index 1 is the PNG; both entries are optional in a
    /// container.
    /// </summary>
    private static readonly string[] PreviewEntries = ["preview.json", "preview.png"];
    /// <summary>
    /// Index 0 is the context part (capped at 1 MiB), 1 the history part (8 MiB) and 2 the
    /// validation part (MaximumPreviewPngBytes). Save and load use the same caps.
    /// </summary>
    private static readonly string[] DesignEntries = ["ai/context.json", "ai/history.json", "ai/validation.json"];

    /// <summary>判断工程是否包含结构化模板历史。</summary>
    public static bool IsTemplateProject(CadProjectSnapshot snapshot)
    {
        // Returns true only when procedural data exists and at least one node reports
        // IsTemplateNode; a snapshot without procedural data gives false.
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot.Document.Procedural is { } procedural && procedural.Program.Nodes.Any(n => n.IsTemplateNode);
    }

    /// <summary>以 UTF-8 序列中的最坏 4 字节字符估算扩展的稳定计数。</summary>
    public static long ExtensionCountedBytes(string key, JsonElement value)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Counts four bytes per UTF-16 char of both the raw JSON text and the key, an upper bound
        // on their UTF-8 size that does not depend on the actual characters. Example: key "a.b" (3
        // chars) with raw value "\"x\"" (3 chars) counts 12 + 12 = 24.
        return value.GetRawText().Length * 4L + key.Length * 4L;
    }

    /// <summary>写入模板工程容器；稳定化与持久化在线程池执行。</summary>
    public static Task SaveAsync(CadProjectSnapshot snapshot, Stream destination, CadProjectResourceBudget? budget = null,
        CadTemplateProjectHostServices? host = null, string? displayName = null, bool includePreview = false,
        CancellationToken cancellationToken = default)
        => Task.Run(async () =>
        {
            // Arguments are checked inside the task, so a null argument faults the returned task
            // instead of throwing synchronously.
            ArgumentNullException.ThrowIfNull(snapshot);
            ArgumentNullException.ThrowIfNull(destination);
            // A snapshot marked read-only, for example one downgraded to view-only by LoadAsync,
            // cannot be written back.
            if (snapshot.ReadOnlyReason is not null || snapshot.Document.Procedural?.ReadOnlyReason is not null)
            {
                throw new InvalidOperationException("只读工程不能覆盖保存。");
            }

            var limits = budget ?? CadProjectResourceBudget.Default;
            var services = host ?? CadTemplateProjectHostServices.None;
            // The effective budget, default or supplied, is validated before any reservation is
            // made against it.
            limits.Validate();
            cancellationToken.ThrowIfCancellationRequested();
            // All validation runs before anything is serialized, so an invalid snapshot never
            // reaches the destination stream.
            CadProjectPersistencePrimitives.Validate(snapshot);
            CadDesignItemService.Validate(snapshot.Document);
            ValidateMetadata(snapshot.BusinessMetadata);
            // The archive argument is null when saving; LoadAsync passes the opened archive so the
            // converters can read resources from it.
            var context = new SelritiaxResourceContext(limits, services, cancellationToken, null);
            var options = Options(context);
            // Picks the highest matching feature: signal fields 6, items 5, templates 4, assembly
            // 3, design data 2, otherwise 1. Example: assembly plus design data with no items or
            // templates gives 3. LoadAsync later requires the stored features to match this
            // version.
            var schemaVersion = HasSignalFields(snapshot) ? 6
                : snapshot.Document.Items is not null ? 5
                : HasTemplates(snapshot) ? 4
                : snapshot.Document.Assembly is not null ? 3
                : snapshot.Document.DesignData is not null ? 2 : 1;
            var design = snapshot.Document.DesignData;
            // Keyed by entry path; it stays empty when there is no design data, and then no design
            // parts are declared in the manifest.
            var designEntries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (design is not null)
            {
                // The context part gathers source inputs, assets, lineage and AI context, capped
                // at 1 MiB.
                designEntries.Add(DesignEntries[0], SerializePart(new SelritiaxDesignContext(design.SourceInputs, design.Assets, design.Lineage, design.AiContext), 1024 * 1024, options, context));
                // Design schema version 1 stores history as a bare change array. Later versions
                // wrap changes, tasks and retention in one record; LoadAsync reads history in the
                // same two shapes.
                designEntries.Add(DesignEntries[1], design.SchemaVersion == 1
                    ? SerializePart(design.History, 8 * 1024 * 1024, options, context)
                    : SerializePart(new SelritiaxDesignHistory(design.History, design.Tasks, design.Retention), 8 * 1024 * 1024, options, context));
                // Validation records reuse MaximumPreviewPngBytes as their size cap, matching the
                // cap used on load.
                designEntries.Add(DesignEntries[2], SerializePart(design.Validation, MaximumPreviewPngBytes, options, context));
            }
            // The model embeds the design data with the fields moved to ai/ entries cleared or
            // nulled, so they are stored once. LoadAsync rejects a model whose copy still carries
            // them.
            var value = new SelritiaxModelV1(schemaVersion, SelritiaxDocumentV1.FromDomain(snapshot.Document), snapshot.AuthoringContext, snapshot.Document.Procedural, snapshot.BusinessMetadata,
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
                snapshot.Document.Assembly);
            // The model is capped at 32 MiB, and buffer growth is charged to the shared budget
            // through context.Reserve.
            using var model = new SelritiaxLimitedMemoryStream(32L * 1024 * 1024, context.Reserve);
            JsonSerializer.Serialize(model, value, options);
            // Descriptors are sorted by ordinal hash so the index is deterministic. Resource
            // entries are written in the same order below.
            var descriptors = context.Writes.Values.Select(item => item.Descriptor)
                .OrderBy(item => item.Hash, StringComparer.Ordinal).ToArray();
            using var index = new SelritiaxLimitedMemoryStream(MaximumResourceIndexBytes, context.Reserve);
            JsonSerializer.Serialize(index, descriptors, options);
            byte[]? summaryBytes = null;
            byte[]? pngBytes = null;
            SelritiaxPreviewDescriptor? previewDescriptor = null;
            string? previewKey = null;
            // A preview is produced only when requested, when the host supplies a factory and when
            // the context grants the preview reservation.
            if (includePreview && services.CreatePreview is not null && context.TryReservePreview())
            {
                // The key is the lowercase hex SHA-256 of the serialized model bytes, so an
                // identical model gives an identical key. The span is sliced to Length because
                // GetBuffer can return spare capacity.
                previewKey = Convert.ToHexString(SHA256.HashData(model.GetBuffer().AsSpan(0, (int)model.Length))).ToLowerInvariant();
                var preview = await services.CreatePreview(snapshot, displayName ?? snapshot.Document.ProjectId.ToString(),
                    previewKey, cancellationToken).ConfigureAwait(false);
                if (preview is not null)
                {
                    // The summary must be 1 to 64 KiB, and a null summary fails this pattern as
                    // well. The PNG may be absent but must not exceed 2 MiB.
                    if (preview.Summary is not { Length: > 0 and <= MaximumPreviewSummaryBytes }
                        || preview.Png is { Length: > MaximumPreviewPngBytes })
                    {
                        throw new InvalidDataException("模板工程预览超过限制。");
                    }
                    summaryBytes = preview.Summary;
                    pngBytes = preview.Png;
                    // The descriptor records lengths and hashes; when no PNG exists its length is
                    // 0 and its hash is null.
                    previewDescriptor = new SelritiaxPreviewDescriptor(previewKey, summaryBytes.Length,
                        CadDesignArchiveContract.Hash(summaryBytes), pngBytes?.Length ?? 0,
                        pngBytes is null ? null : CadDesignArchiveContract.Hash(pngBytes));
                }
            }

            // The manifest is capped at 4 KiB, the same cap ReadMetadata applies on load.
            using var manifestStream = new SelritiaxLimitedMemoryStream(4 * 1024, context.Reserve);
            // Format, version and payload version are written with equal values, and LoadAsync
            // requires PayloadVersion to equal Version. The model and index digests are written
            // only from version 2, because LoadAsync rejects them in version 1 manifests.
            JsonSerializer.Serialize(manifestStream, new SelritiaxManifest(Format, schemaVersion, schemaVersion,
                RequiredCapabilities(snapshot), "resources.json", previewDescriptor,
                design is null ? null : designEntries.Select(item => new SelritiaxPartDescriptor(item.Key, item.Value.Length,
                    CadDesignArchiveContract.Hash(item.Value), PartType(item.Key), design.SchemaVersion, true)).ToArray(),
                design is null ? null : [$"design.archive.v{design.SchemaVersion}"],
                schemaVersion >= 2 ? new SelritiaxPartDescriptor("model.json", model.Length, CadDesignArchiveContract.Hash(model.GetBuffer().AsSpan(0, (int)model.Length)), null, null, null) : null,
                schemaVersion >= 2 ? new SelritiaxPartDescriptor("resources.json", index.Length, CadDesignArchiveContract.Hash(index.GetBuffer().AsSpan(0, (int)index.Length)), null, null, null) : null), options);
            // checked makes an overflowing sum throw instead of wrapping. Resources count at their
            // descriptor lengths even though they are not written yet.
            var entryTotal = checked(model.Length + index.Length + manifestStream.Length + context.Writes.Values.Sum(item => item.Descriptor.Length)
                + designEntries.Sum(item => (long)item.Value.Length) + (summaryBytes?.Length ?? 0) + (pngBytes?.Length ?? 0));
            if (entryTotal > limits.MaximumExpandedBytes)
            {
                throw new InvalidDataException("模板工程展开总量超过预算。");
            }
            // leaveOpen is true, so the caller keeps ownership of destination. Entries go out in
            // order: manifest, model, index, design parts, preview, then resources.
            using var archive = new ZipArchive(destination, ZipArchiveMode.Create, true);
            WriteMetadata(archive, RequiredEntries[0], manifestStream);
            WriteMetadata(archive, RequiredEntries[1], model);
            WriteMetadata(archive, RequiredEntries[2], index);
            foreach (var item in designEntries)
            {
                // Design and preview entries use the default compression level, unlike metadata
                // and resources, which request Optimal.
                using var stream = archive.CreateEntry(item.Key).Open();
                stream.Write(item.Value);
            }
            if (summaryBytes is not null)
            {
                using var stream = archive.CreateEntry(PreviewEntries[0]).Open();
                stream.Write(summaryBytes);
            }
            if (pngBytes is not null)
            {
                using var stream = archive.CreateEntry(PreviewEntries[1]).Open();
                stream.Write(pngBytes);
            }
            // Each resource is streamed through a SHA-256 CryptoStream, and the result is compared
            // with the hash recorded at serialization time. Content that changed between the two
            // points aborts the save.
            foreach (var write in context.Writes.Values.OrderBy(item => item.Descriptor.Hash, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var target = archive.CreateEntry(write.Descriptor.Path, CompressionLevel.Optimal).Open();
                using var hash = SHA256.Create();
                using (var digest = new CryptoStream(target, hash, CryptoStreamMode.Write))
                {
                    write.Write(digest);
                    // The final block must be flushed before hash.Hash is read; otherwise the
                    // digest is not finalized.
                    digest.FlushFinalBlock();
                    // Convert.ToHexString yields uppercase hex, so the comparison ignores case.
                    if (!string.Equals(Convert.ToHexString(hash.Hash!), write.Descriptor.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("模板工程资源在保存期间发生变化。");
                    }
                }
            }
            // Disposing the archive after this point writes the zip central directory.
            cancellationToken.ThrowIfCancellationRequested();
        }, cancellationToken);

    /// <summary>流式验证并还原模板工程。</summary>
    public static Task<CadProjectSnapshot> LoadAsync(Stream source, CadProjectResourceBudget? budget = null,
        CadTemplateProjectHostServices? host = null, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            ArgumentNullException.ThrowIfNull(source);
            var limits = budget ?? CadProjectResourceBudget.Default;
            var services = host ?? CadTemplateProjectHostServices.None;
            limits.Validate();
            cancellationToken.ThrowIfCancellationRequested();
            // ZipArchive in read mode and the size check below both need a seekable stream.
            if (!source.CanSeek)
            {
                throw new ArgumentException("模板工程需要可定位流。", nameof(source));
            }
            // Only the bytes from the current position onward count toward the compressed limit.
            if (source.Length - source.Position > limits.MaximumCompressedBytes)
            {
                throw new InvalidDataException("模板工程压缩输入超限。");
            }
            using var archive = new ZipArchive(source, ZipArchiveMode.Read, true);
            // Allows the resource budget plus the eight fixed metadata names (3 required, 2
            // preview, 3 design).
            if (archive.Entries.Count > limits.MaximumEntries + MaximumMetadataEntries)
            {
                throw new InvalidDataException("模板工程资源数量超限。");
            }
            var paths = new HashSet<string>(StringComparer.Ordinal);
            long expanded = 0;
            // The directory is screened before any entry is opened: duplicate names, preview
            // sizes, allowed names and the running total of declared lengths.
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!paths.Add(entry.FullName))
                {
                    throw new InvalidDataException("模板工程包含重复路径。");
                }
                // preview.json is bounded by ExtensionLimitBytes here, which is 64 KiB, the same
                // value as MaximumPreviewSummaryBytes.
                if (entry.FullName == PreviewEntries[0] && entry.Length > ExtensionLimitBytes
                    || entry.FullName == PreviewEntries[1] && entry.Length > MaximumPreviewPngBytes)
                {
                    throw new InvalidDataException("模板工程可选预览超限。");
                }
                // A name is allowed only if it is a fixed metadata, preview or design name, or
                // "resources/" followed by a valid hash. The [10..] slice drops the 10-character
                // prefix.
                if (!RequiredEntries.Contains(entry.FullName, StringComparer.Ordinal)
                    && !PreviewEntries.Contains(entry.FullName, StringComparer.Ordinal)
                    && !DesignEntries.Contains(entry.FullName, StringComparer.Ordinal)
                    && !(entry.FullName.StartsWith("resources/", StringComparison.Ordinal)
                        && SelritiaxJson.IsHash(entry.FullName[10..])))
                {
                    throw new InvalidDataException("模板工程包含未知条目。");
                }
                // Comparing with the remaining budget avoids overflow. Example: limit 100, running
                // total 90, entry 20: since 20 > 10, it throws.
                if (entry.Length < 0 || entry.Length > limits.MaximumExpandedBytes - expanded)
                {
                    throw new InvalidDataException("模板工程展开总量超限。");
                }
                expanded += entry.Length;
            }
            // All three required entries must exist; ReadMetadata's null-forgiving GetEntry relies
            // on this check.
            if (RequiredEntries.Any(name => !paths.Contains(name)))
            {
                throw new InvalidDataException("模板工程缺少元数据。");
            }
            var context = new SelritiaxResourceContext(limits, services, cancellationToken, archive);
            var options = Options(context);
            // The first read is lenient so the version can be learned before stricter rules are
            // chosen.
            var manifest = ReadMetadata<SelritiaxManifest>(archive, RequiredEntries[0], 4 * 1024, options, context);
            if (manifest.Format != Format || manifest.Version is < 1 or > 6
                || manifest.PayloadVersion != manifest.Version || manifest.ResourceIndex != "resources.json")
            {
                throw new InvalidDataException("不支持的模板工程格式或版本。");
            }
            // Version 2 and later re-read the manifest with unknown members rejected. The model
            // and index digests are then verified against their entries before either is parsed.
            if (manifest.Version > 1)
            {
                options = new JsonSerializerOptions(options) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
                manifest = ReadMetadata<SelritiaxManifest>(archive, RequiredEntries[0], 4 * 1024, options, context);
                VerifyDescriptor(archive, manifest.Model, "model.json", 32L * 1024 * 1024);
                VerifyDescriptor(archive, manifest.IndexDigest, "resources.json", MaximumResourceIndexBytes);
            }
            else if (manifest.PreservationCapabilities is not null || manifest.Parts is not null
                || manifest.Model is not null || manifest.IndexDigest is not null)
            {
                throw new InvalidDataException("旧版容器包含无法保留的新语义。");
            }
            // The capability list is required and must not contain duplicates under ordinal
            // comparison.
            if (manifest.RequiredCapabilities is null
                || manifest.RequiredCapabilities.Distinct(StringComparer.Ordinal).Count() != manifest.RequiredCapabilities.Length)
            {
                throw new InvalidDataException("模板工程能力清单无效。");
            }
            var index = ReadMetadata<SelritiaxResourceDescriptor[]>(archive, RequiredEntries[2], MaximumResourceIndexBytes, options, context);
            if (index.Length > limits.MaximumEntries)
            {
                throw new InvalidDataException("模板工程资源索引数量超限。");
            }
            // Each descriptor needs a valid hash, a path equal to "resources/" plus that hash, a
            // length within the per-resource limit, version 1 and a type and encoding pair allowed
            // by the container version. For example, template regions need version 4 or later and
            // template fields need version 6. Its hash must also be unique in context.Index, and
            // the zip entry must exist with the same length.
            foreach (var descriptor in index)
            {
                if (descriptor is null || !SelritiaxJson.IsHash(descriptor.Hash) || descriptor.Path != $"resources/{descriptor.Hash}"
                    || descriptor.Length < 0 || descriptor.Length > limits.MaximumResourceBytes || descriptor.Version != 1
                    || !(descriptor.Type == "mesh" && descriptor.Encoding == "pcm-le-f64"
                        || descriptor.Type == "image" && descriptor.Encoding == "original"
                        || manifest.Version >= 2 && descriptor.Type == "checkpoint" && descriptor.Encoding == "selritia-json-v6"
                        || manifest.Version >= 4 && descriptor.Type == "template-region" && descriptor.Encoding == "normalized-region-json-v1"
                        || manifest.Version >= 6 && descriptor.Type == "template-field" && descriptor.Encoding == "f32-grid-le-v1")
                    || !context.Index.TryAdd(descriptor.Hash, descriptor)
                    || archive.GetEntry(descriptor.Path)?.Length != descriptor.Length)
                {
                    throw new InvalidDataException("模板工程资源索引与目录不一致。");
                }
            }
            // The three design entries are counted only when the manifest is version 2 or later
            // and declares parts.
            var expectedDesignEntries = manifest.Version >= 2 && manifest.Parts is not null ? DesignEntries.Length : 0;
            // Every entry must be accounted for. Example: 5 indexed resources, preview.png present
            // and design parts declared need exactly 5 + 3 + 1 + 3 = 12 entries, so any stray
            // resource or design entry throws.
            if (archive.Entries.Count != index.Length + RequiredEntries.Length + PreviewEntries.Count(paths.Contains) + expectedDesignEntries)
            {
                throw new InvalidDataException("模板工程包含未登记资源。");
            }
            // Version 2 and later models are parsed with unknown members rejected.
            if (manifest.Version >= 2)
            {
                options = new JsonSerializerOptions(options) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
            }
            // The model cap of 32 MiB matches SaveAsync. The converters resolve resources through
            // the context, which is what fills context.Reads.
            var model = ReadMetadata<SelritiaxModelV1>(archive, RequiredEntries[1], 32 * 1024 * 1024, options, context);
            // Model and manifest versions must agree, and the document and authoring context must
            // be present. A version 1 model has no design data. Below version 4, assembly must be
            // present exactly at version 3, and items must be present exactly from version 5.
            // Example: a version 2 model with an assembly fails.
            if (model.Version != manifest.Version || model.Document is null || model.AuthoringContext is null
                || model.Version == 1 && model.DesignData is not null
                || model.Version < 4 && (model.Version == 3) != (model.Assembly is not null)
                || (model.Version >= 5) != (model.Document.Items is not null))
            {
                throw new InvalidDataException("模板工程模型合同无效。");
            }
            // The domain document is rebuilt, and the procedural, design and assembly parts are
            // copied over from the model.
            var requiredDocument = model.Document.ToDomain() with { Procedural = model.Procedural, DesignData = model.DesignData, Assembly = model.Assembly };
            var requiredSnapshot = new CadProjectSnapshot(requiredDocument, model.AuthoringContext, model.Version)
            {
                SourceFormatFamily = Format,
                SourceEncoding = "zip",
                SourceContainerVersion = model.Version,
                BusinessMetadata = model.Metadata
            };
            // Design parts must exactly mirror what SaveAsync writes: one "design.archive.v"
            // capability for the schema, the three design paths and a model copy whose moved
            // fields are empty or null.
            if (manifest.Version == 2 || model.DesignData is not null)
            {
                if (manifest.PreservationCapabilities is not [var expectedCapability]
                    || expectedCapability != $"design.archive.v{model.DesignData?.SchemaVersion}"
                    || manifest.Parts?.Length != DesignEntries.Length
                    || manifest.Parts.Any(x => x is null)
                    || manifest.Parts.Select(x => x.Path).Order(StringComparer.Ordinal).SequenceEqual(DesignEntries.Order(StringComparer.Ordinal)) is false
                    || model.DesignData is null
                    || model.DesignData.SourceInputs is not { Length: 0 }
                    || model.DesignData.Assets is not { Length: 0 }
                    || model.DesignData.History is not { Length: 0 }
                    || model.DesignData.Validation is not { Length: 0 }
                    || model.DesignData.Lineage is not null
                    || model.DesignData.AiContext is not null
                    || model.DesignData.Tasks is not null
                    || model.DesignData.Retention is not null)
                {
                    throw new InvalidDataException("模板工程设计附属条目或保留能力无效。");
                }
                foreach (var part in manifest.Parts)
                {
                    if (part.Type is null && part.Version is null && part.Required is null)
                    {
                        // 兼容缺少附加信息的早期 v2 容器：后续仍以受控路径和 SHA-256 验证。
                    }
                    else if (part.Type != PartType(part.Path) || part.Version != model.DesignData.SchemaVersion || part.Required is not true)
                    {
                        throw new InvalidDataException("设计附属条目类型、版本或必需标志无效。");
                    }
                    var entry = archive.GetEntry(part.Path);
                    // The per-part caps match SaveAsync: history 8 MiB, validation 2 MiB, context
                    // 1 MiB.
                    int maximum = part.Path == DesignEntries[1] ? 8 * 1024 * 1024 : part.Path == DesignEntries[2] ? MaximumPreviewPngBytes : 1024 * 1024;
                    if (entry is null || entry.Length != part.Length || part.Length > maximum || !SelritiaxJson.IsHash(part.Hash))
                    {
                        throw new InvalidDataException("设计附属条目长度无效。");
                    }
                    using var stream = entry.Open();
                    // The whole entry is hashed before parsing, and the hex comparison ignores
                    // case.
                    if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), part.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("设计附属条目摘要无效。");
                    }
                }
                // The verified parts refill the design data. The history shape depends on the
                // design schema version, as in SaveAsync.
                var designContext = ReadMetadata<SelritiaxDesignContext>(archive, DesignEntries[0], 1024 * 1024, options, context);
                var designHistory = model.DesignData.SchemaVersion == 1
                    ? new SelritiaxDesignHistory(ReadMetadata<CadDesignChange[]>(archive, DesignEntries[1], 8 * 1024 * 1024, options, context), null, null)
                    : ReadMetadata<SelritiaxDesignHistory>(archive, DesignEntries[1], 8 * 1024 * 1024, options, context);
                requiredSnapshot = requiredSnapshot with
                {
                    Document = requiredSnapshot.Document with
                    {
                        DesignData = model.DesignData with
                        {
                            SourceInputs = designContext.SourceInputs,
                            Assets = designContext.Assets,
                            Lineage = designContext.Lineage,
                            AiContext = designContext.AiContext,
                            History = designHistory.Changes,
                            Tasks = designHistory.Tasks,
                            Retention = designHistory.Retention,
                            Validation = ReadMetadata<CadDesignValidation[]>(archive, DesignEntries[2], MaximumPreviewPngBytes, options, context)
                        }
                    }
                };
            }
            // Business metadata passes the same limits SaveAsync enforces.
            ValidateMetadata(requiredSnapshot.BusinessMetadata);
            // Without design data, the manifest may declare neither design parts nor preservation
            // capabilities.
            if (model.DesignData is null && (manifest.Parts is not null || manifest.PreservationCapabilities is not null))
            {
                throw new InvalidDataException("无设计资料的工程不能声明设计附属条目。");
            }
            // 先固定已经成功还原的基础模型能力；未知能力只允许在存在可独立验证的最终网格时降级为查看。
            var foundationCapabilities = RequiredCapabilities(requiredSnapshot);
            // Below version 5, templates must be present exactly when the version is 4.
            if (manifest.Version < 5 && (manifest.Version == 4) != HasTemplates(requiredSnapshot))
            {
                throw new InvalidDataException("模板实例与容器版本不一致。");
            }
            // Reads as (Version == 6) != HasSignalFields: signal fields must be present exactly at
            // version 6.
            if (manifest.Version == 6 != HasSignalFields(requiredSnapshot))
            {
                throw new InvalidDataException("有效信号场与容器版本不一致。");
            }
            // Every capability the rebuilt model needs must be declared in the manifest.
            if (foundationCapabilities.Except(manifest.RequiredCapabilities, StringComparer.Ordinal).Any())
            {
                throw new InvalidDataException("模板工程能力声明遗漏了模型所需能力。");
            }
            // Extra declared capabilities are tolerated only in view-only form. That requires at
            // least one object, no procedural data and no groups, and every object must be a
            // Combined solid with mesh data and no generated source. The ReadOnlyReason set here
            // makes SaveAsync refuse to overwrite the project.
            if (manifest.RequiredCapabilities.Except(foundationCapabilities, StringComparer.Ordinal).Any())
            {
                var canSaveFinalMeshOnly = requiredSnapshot.Document.Objects.Count > 0
                    && requiredSnapshot.Document.Procedural is null
                    && requiredSnapshot.Document.Groups.Count == 0
                    && !requiredSnapshot.Document.Objects.Any(item => item.ShapeKind != CadShapeKind.Combined
                        || item.MeshData is null || item.GeneratedSource is not null
                        || item.Role != CadObjectRole.Solid);
                if (!canSaveFinalMeshOnly)
                {
                    throw new InvalidDataException("模板工程包含未知能力，且没有可独立验证的最终几何。");
                }
                requiredSnapshot = requiredSnapshot with { ReadOnlyReason = "工程包含当前版本不支持的能力，仅查看已验证的最终网格。" };
            }
            // Index hashes are unique, so equal counts mean every indexed resource was read during
            // model deserialization.
            if (context.Reads.Count != index.Length)
            {
                throw new InvalidDataException("模板工程包含未引用资源。");
            }
            // The upgraded snapshot passes the same validators SaveAsync uses.
            var snapshot = CadLegacyCacheMigration.Upgrade(requiredSnapshot, services.MobileDesignAssets, limits.LegacyCacheExecutors, cancellationToken);
            CadProjectPersistencePrimitives.Validate(snapshot);
            CadDesignItemService.Validate(snapshot.Document);
            // The host policy is consulted only when no read-only reason has been set yet.
            if (snapshot.ReadOnlyReason is null && services.ReadOnlyPolicy?.Invoke(snapshot) is { } reason)
            {
                snapshot = snapshot with { ReadOnlyReason = reason };
            }
            cancellationToken.ThrowIfCancellationRequested();
            return snapshot;
        }, cancellationToken);

    /// <summary>列出读取工程所需的能力；仅在使用相应功能时声明。</summary>
    public static string[] RequiredCapabilities(CadProjectSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The document capability is always first, and the others are appended in a fixed order,
        // so the output is deterministic. Example: assembly plus procedural nodes with templates
        // gives document, assembly, procedural and template-instance.
        var result = new List<string> { "desktop.document.v1" };
        if (snapshot.Document.Assembly is not null)
        {
            result.Add("desktop.assembly.v1");
        }
        if (snapshot.Document.DesignData is { } design)
        {
            result.Add($"design.archive.v{design.SchemaVersion}");
        }
        // Flat groups need no capability; only a parent link or a disabled boolean adds it.
        if (snapshot.Document.Groups.Any(group => group.ParentGroupId is not null || group.IsBooleanDisabled))
        {
            result.Add("desktop.groups.v1");
        }
        if (snapshot.Document.Procedural is not null)
        {
            result.Add("desktop.procedural.v1");
        }
        if (HasTemplates(snapshot))
        {
            result.Add("desktop.template-instance.v1");
        }
        if (snapshot.Document.Procedural?.Program.Nodes.Any(node => node.MultiTemplate is not null) == true)
        {
            result.Add("desktop.template-multi.v1");
        }
        if (snapshot.Document.Procedural?.Program.Nodes.Any(node => node.PartSetTemplate is not null) == true)
        {
            result.Add("desktop.template-partset.v1");
        }
        // The auxiliary capability is listed before the items capability.
        if (snapshot.Document.Items?.Any(item => item.Auxiliary is not null) == true)
        {
            result.Add("desktop.items-auxiliary.v1");
        }
        if (snapshot.Document.Items is not null)
        {
            result.Add("desktop.items.v1");
        }
        return result.ToArray();
    }
    /// <summary>
    /// Looks at Template being non-null; null procedural data gives false through the == true
    /// comparison.
    /// </summary>
    private static bool HasTemplates(CadProjectSnapshot snapshot)
        => snapshot.Document.Procedural?.Program.Nodes.Any(node => node.Template is not null) == true;

    /// <summary>
    /// A null SignalFields makes the comparison null, so such nodes do not count; only a non-empty
    /// collection does.
    /// </summary>
    private static bool HasSignalFields(CadProjectSnapshot snapshot)
        => snapshot.Document.Procedural?.Program.Nodes.Any(node => node.PartSetTemplate?.SignalFields?.Count > 0) == true;

    private static void ValidateMetadata(CadProjectBusinessMetadata? metadata)
    {
        // A missing metadata object is allowed and needs no checks.
        if (metadata is null)
        {
            return;
        }
        // The name may have up to 256 characters and there may be up to 64 extensions.
        if (metadata.Name?.Length > 256 || metadata.OriginProjectId == Guid.Empty
            || metadata.Extensions?.Count > 64)
        {
            throw new InvalidDataException("工程业务元数据超限。");
        }
        long bytes = 0;
        foreach (var (key, value) in metadata.Extensions ?? new Dictionary<string, JsonElement>())
        {
            // Keys must be at most 128 characters, contain a dot and use only ASCII letters,
            // digits, '-', '.' or '_'. Example: "vendor.tag" passes and "tag" fails.
            if (key.Length > 128 || !key.Contains('.') || key.Any(c => !char.IsAsciiLetterOrDigit(c)
                && c is not ('-' or '.' or '_')))
            {
                throw new InvalidDataException("可选元数据必须使用受限命名空间。");
            }
            var rawText = value.GetRawText();
            // The estimate accumulates across all keys. Example: a 3-char key with a 1000-char raw
            // value adds 4012 toward the 65536 limit.
            bytes += ExtensionCountedBytes(key, value);
            if (bytes > ExtensionLimitBytes)
            {
                throw new InvalidDataException("可选元数据超过 64 KiB。");
            }
            // Each value is re-parsed with a depth limit of 8 so duplicate keys anywhere inside it
            // can be rejected.
            using var document = JsonDocument.Parse(rawText, new JsonDocumentOptions { MaxDepth = 8 });
            SelritiaxJson.RejectDuplicateKeys(
                document.RootElement);
        }
    }

    /// <summary>
    /// A fresh options object is built per call, so the converters share the given context and no
    /// state carries over between saves or loads.
    /// </summary>
    private static JsonSerializerOptions Options(SelritiaxResourceContext context) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 64,
        Converters =
        {
            new SelritiaxDocumentConverter(),
            new SelritiaxObjectConverter(),
            new SelritiaxGroupConverter(),
            new SelritiaxProceduralConverter(),
            new SelritiaxProgramConverter(),
            new SelritiaxMeshConverter(context),
            new SelritiaxBytesConverter(context),
            new SelritiaxDesignAssetConverter(context),
            new SelritiaxRegionConverter(context),
            new SelritiaxSignalFieldConverter(context)
        }
    };

    /// <summary>
    /// The position is rewound because serialization leaves it at the end of the stream.
    /// </summary>
    private static void WriteMetadata(ZipArchive archive, string name, MemoryStream source)
    {
        using var target = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        source.Position = 0;
        source.CopyTo(target);
    }

    /// <summary>
    /// Checks the declared length and reserves 16 times that length plus 256 from the budget (1000
    /// bytes reserves 16256). It copies the bytes into a bounded buffer and confirms that the real
    /// length matches the declared one. Duplicate keys are rejected on a parsed document before
    /// deserializing. JSON errors and a null result both become InvalidDataException.
    /// </summary>
    private static T ReadMetadata<T>(ZipArchive archive, string name, int maximum, JsonSerializerOptions options, SelritiaxResourceContext context)
    {
        var entry = archive.GetEntry(name)!;
        if (entry.Length > maximum)
        {
            throw new InvalidDataException("模板工程元数据超过限制。");
        }
        context.Reserve(checked(entry.Length * 16 + 256));
        using var source = entry.Open();
        // No reservation callback is passed here because the bytes were already reserved above.
        using var bounded = new SelritiaxLimitedMemoryStream(maximum, null);
        source.CopyTo(bounded);
        if (bounded.Length != entry.Length)
        {
            throw new InvalidDataException("模板工程元数据长度不符。");
        }
        try
        {
            using var document = JsonDocument.Parse(bounded.GetBuffer().AsMemory(0, (int)bounded.Length));
            SelritiaxJson.RejectDuplicateKeys(document.RootElement);
            return JsonSerializer.Deserialize<T>(document.RootElement, options) ?? throw new InvalidDataException("模板工程元数据为空。");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("模板工程元数据包含未知字段或结构无效。", error);
        }
    }

    /// <summary>
    /// Serializes within the cap while charging growth to the budget, then reserves the final
    /// length again and returns a copy of the bytes.
    /// </summary>
    private static byte[] SerializePart<T>(T value, int maximum, JsonSerializerOptions options, SelritiaxResourceContext context)
    {
        using var stream = new SelritiaxLimitedMemoryStream(maximum, context.Reserve);
        JsonSerializer.Serialize(stream, value, options);
        context.Reserve(stream.Length);
        return stream.ToArray();
    }

    /// <summary>
    /// The descriptor must name this path, its length must equal the entry's and stay within
    /// maximum, and its hash must be well formed. The SHA-256 of the entry content is then compared
    /// with the declared hash, ignoring case.
    /// </summary>
    private static void VerifyDescriptor(ZipArchive archive, SelritiaxPartDescriptor? descriptor, string path, long maximum)
    {
        var entry = archive.GetEntry(path);
        if (descriptor is null || descriptor.Path != path || entry is null
            || descriptor.Length != entry.Length || entry.Length > maximum
            || !SelritiaxJson.IsHash(descriptor.Hash))
        {
            throw new InvalidDataException("模板工程条目长度或摘要声明无效。");
        }
        using var source = entry.Open();
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(source)), descriptor.Hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("模板工程条目摘要校验失败。");
        }
    }

    /// <summary>
    /// Maps each design path to its part type. SaveAsync uses it to write descriptors and LoadAsync
    /// uses it to check them; any other path throws.
    /// </summary>
    private static string PartType(string path) => path switch
    {
        "ai/context.json" => "design.context",
        "ai/history.json" => "design.history",
        "ai/validation.json" => "design.validation",
        _ => throw new InvalidDataException("未知设计附属条目。")
    };
}
