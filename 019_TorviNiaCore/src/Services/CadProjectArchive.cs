/*
 * Reads and writes CAD project snapshots as ZIP containers holding a small manifest.json, a
 * model.json and hash-named binary resources. JSON converters swap every byte array and mesh in
 * the model for a hash string, and a per-call ResourceContext either queues those payloads for
 * writing or resolves hashes from the open archive on read. Each save writes the manifest, then
 * the model, then the resources; the resources exist only once the model has been serialized.
 * Loading probes the manifest, may hand off to the template archive loader, checks the directory
 * and sizes, then picks a contract from the manifest's version pair and validates the snapshot.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

public static class CadProjectArchive
{
    /// <summary>
    /// 300 × 1024 × 1024 = 314,572,800 bytes; the L suffix keeps the product in long arithmetic.
    /// </summary>
    public const long LargeProjectWarningBytes = 300L * 1024 * 1024;
    /// <summary>
    /// The two fixed entry names passed to ValidateDirectory; ordinal comparison makes the names
    /// case-sensitive.
    /// </summary>
    private static readonly IReadOnlySet<string> Metadata = new HashSet<string>(StringComparer.Ordinal) { "manifest.json", "model.json" };
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true for any B-rep document. Otherwise it is
    /// true only when neither CadQuery nor OperationsSource is set and either the document or its
    /// procedural base document holds a large mesh.
    /// </summary>
    internal static bool UsesResourceSource(CadProjectSnapshot snapshot)
        => snapshot.Document.Brep is not null || snapshot.Document.CadQuery is null && snapshot.Document.OperationsSource is null
            && (Large(snapshot.Document) || snapshot.Document.Procedural is { } a && Large(a.BaseDocument));
    /// <summary>
    /// A mesh counts as large at 100,000 vertices or more, so exactly 100,000 qualifies.
    /// </summary>
    static bool Large(CadDocument document) => document.Objects.Any(x => x.MeshData is { } m && m.Vertices.Length >= 100_000);
    /// <summary>
    /// Collects the snapshot's meshes by hash into the budget so a later read of the same archive
    /// can return these instances instead of decoding them. Budgets for non-resource-source
    /// snapshots come back unchanged.
    /// </summary>
    internal static CadProjectResourceBudget WithReadbackMeshes(CadProjectSnapshot snapshot, CadProjectResourceBudget budget)
    {
        if (!UsesResourceSource(snapshot)) return budget;
        var meshes = new Dictionary<string,CadMeshData>(StringComparer.Ordinal);
        void Add(CadDocument document)
        {
            foreach (var item in document.Objects)
                if (item.MeshData is { } mesh) meshes.TryAdd(CadDesignMeshHashContext.MeshHash(mesh), mesh);
        }
        Add(snapshot.Document);
        if (snapshot.Document.Procedural is { } procedural) Add(procedural.BaseDocument);
        // The with expression yields a copy of the budget record with only ReadbackMeshes
        // replaced.
        return budget with { ReadbackMeshes = meshes };
    }
    internal static async Task SaveResourceSourceAsync(CadProjectSnapshot snapshot, Stream destination, CadProjectResourceBudget budget, CancellationToken token)
    {
        var context = new ResourceContext(budget, token);
        var options = Options(context);
        bool brep = snapshot.Document.Brep is not null;
        // The manifest pair is 14/14 for B-rep and 13/6 otherwise, which is what LoadAsync
        // recognises as brepSource and resourceSource.
        object envelope = brep ? CadBrepProjectContract.Write(snapshot, budget.MobileDesignAssets) : CadProjectV6Contract.FromDomain(snapshot, budget.MobileDesignAssets);
        // leaveOpen is true, so the caller's stream stays open after the archive is disposed.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, true);
        using (var manifest = archive.CreateEntry("manifest.json", CompressionLevel.Optimal).Open())
            await JsonSerializer.SerializeAsync(manifest, new Manifest("selritia", brep ? 14 : 13, brep ? 14 : 6), options, token).ConfigureAwait(false);
        // model.json is capped at 32 MiB (33,554,432 bytes), the same size LoadAsync allows for
        // that entry.
        using (var model = new MetadataWriteStream(archive.CreateEntry("model.json", CompressionLevel.Optimal).Open(), 32L * 1024 * 1024))
            await JsonSerializer.SerializeAsync(model, envelope, options, token).ConfigureAwait(false);
        // Resources go last because the converters register their payloads only while the model is
        // being serialized.
        context.Resources.WriteTo(archive, token);
    }

    /// <summary>
    /// Writes the native-source container; its 12/11 manifest pair is the only one LoadAsync treats
    /// as native.
    /// </summary>
    internal static async Task SaveNativeAsync(CadProjectSnapshot snapshot, Stream destination, CancellationToken token)
    {
        if (snapshot.Document.CadQuery?.IsNative != true) throw new InvalidDataException("原生源容器需要原生源码。");
        // Uses the default budget, since this method takes no budget argument.
        var context = new ResourceContext(CadProjectResourceBudget.Default, token);
        var options = Options(context);
        object envelope = CadQueryProjectContract.Write(snapshot);
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, true);
        using (var manifest = archive.CreateEntry("manifest.json", CompressionLevel.Optimal).Open())
            await JsonSerializer.SerializeAsync(manifest, new Manifest("selritia", 12, 11), options, token).ConfigureAwait(false);
        using (var model = new MetadataWriteStream(archive.CreateEntry("model.json", CompressionLevel.Optimal).Open(), 32L * 1024 * 1024))
            await JsonSerializer.SerializeAsync(model, envelope, options, token).ConfigureAwait(false);
        context.Resources.WriteTo(archive, token);
    }

    public static Task SaveAsync(CadProjectSnapshot snapshot, Stream destination, CadProjectResourceBudget? budget = null, CancellationToken cancellationToken = default)
    {
        // All argument and content checks run before Task.Run, so their exceptions surface from
        // the call itself rather than from the returned task.
        ArgumentNullException.ThrowIfNull(snapshot); ArgumentNullException.ThrowIfNull(destination);
        if (snapshot.Document.Brep is not null) throw new NotSupportedException("精确几何源必须使用 v14 资源源容器或桌面 selritiax v10。");
        if (snapshot.Document.OperationsSource is not null) throw new NotSupportedException("操作源工程必须保存为 JSON v8，不能写入历史 ZIP 容器。");
        if (snapshot.Document.CadQuery is not null) throw new NotSupportedException("CadQuery 源工程必须保存为 JSON v7，不能写入历史 ZIP 容器。");
        cancellationToken.ThrowIfCancellationRequested();
        // Version 6 sources, design data and business metadata are refused, limiting this
        // container to v4/v5 content.
        if (snapshot.Document.DesignData is not null || snapshot.BusinessMetadata is not null || snapshot.SourceVersion == 6)
            throw new NotSupportedException("历史 ZIP 容器仅支持 v4/v5 数据。包含设计存档或业务元数据的工程请保存为 JSON v6 源工程。");
        return Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var context = new ResourceContext(budget ?? CadProjectResourceBudget.Default, cancellationToken);
            var options = Options(context);
            object envelope = CadProjectSerializer.CreateEnvelope(snapshot);
            using var archive = new ZipArchive(destination, ZipArchiveMode.Create, true);
            using (var manifest = archive.CreateEntry("manifest.json", CompressionLevel.Optimal).Open())
                await JsonSerializer.SerializeAsync(manifest, new Manifest("selritia", 6, snapshot.Document.Procedural is null ? 4 : 5), options, cancellationToken).ConfigureAwait(false);
            // The model limit is the smaller of 32 MiB and MaximumExpandedBytes; with a 16 MiB
            // expanded budget the model may not exceed 16 MiB.
            using (var model = new MetadataWriteStream(archive.CreateEntry("model.json", CompressionLevel.Optimal).Open(), Math.Min(32L * 1024 * 1024, (budget ?? CadProjectResourceBudget.Default).MaximumExpandedBytes)))
                await JsonSerializer.SerializeAsync(model, envelope, options, cancellationToken).ConfigureAwait(false);
            context.Resources.WriteTo(archive, cancellationToken);
        }, cancellationToken);
    }

    public static Task<CadProjectSnapshot> LoadAsync(Stream source, CadProjectResourceBudget? budget = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Seeking is required both by ZipArchive in read mode and to rewind for the template
        // handoff below.
        if (!source.CanSeek) throw new ArgumentException("压缩工程读取需要可定位流。", nameof(source));
        return Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var policy = budget ?? CadProjectResourceBudget.Default; policy.Validate();
            // Only the bytes from the current position onward count against
            // MaximumCompressedBytes.
            if (source.Length - source.Position > policy.MaximumCompressedBytes) throw new InvalidDataException("压缩工程超过独立读取预算。");
            long start = source.Position;
            using var archive = new ZipArchive(source, ZipArchiveMode.Read, true);
            var context = new ResourceContext(policy, cancellationToken, archive);
            var manifestEntry = archive.GetEntry("manifest.json");
            // The probe runs only for a manifest of at most 4096 bytes; a missing or larger one
            // falls through to the directory checks below.
            if (manifestEntry is not null && manifestEntry.Length <= 4096)
            {
                var probe = await ReadMetadataAsync(manifestEntry, context, cancellationToken).ConfigureAwait(false);
                using var manifestJson = JsonDocument.Parse(probe);
                if (manifestJson.RootElement.TryGetProperty("format", out var manifestFormat) && manifestFormat.GetString() == "selritiax")
                {
                    if (policy.TemplateProjects is null) throw new NotSupportedException("这是桌面工程（.selritiax），请在桌面端导出移动工程（.selritia）后打开。");
                    // The archive is disposed and the stream rewound to where reading began, so
                    // the template loader sees the whole container from its start.
                    archive.Dispose();
                    source.Position = start;
                    return await CadTemplateProjectArchive.LoadAsync(source, policy, policy.TemplateProjects, cancellationToken).ConfigureAwait(false);
                }
            }
            CadProjectResourceArchive.ValidateDirectory(archive, policy, Metadata);
            // Declared entry lengths are checked before any bytes are read; 4096 bytes for the
            // manifest, 32 MiB for the model.
            if (archive.GetEntry("manifest.json")!.Length > 4096 || archive.GetEntry("model.json")!.Length > 32L * 1024 * 1024)
                throw new InvalidDataException("工程元数据超过独立预算。");
            var options = Options(context);
            var manifestBytes = await ReadMetadataAsync(archive.GetEntry("manifest.json")!, context, cancellationToken).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<Manifest>(manifestBytes, options) ?? throw new InvalidDataException("工程缺少容器版本。");
            // Accepted pairs are 12/11 native, 13/6 resource source, 14/14 B-rep, and 6/4 or 6/5
            // legacy. A 13/11 manifest matches none and is rejected below.
            bool native = manifest.Version == 12 && manifest.PayloadVersion == 11, resourceSource = manifest.Version == 13 && manifest.PayloadVersion == 6, brepSource = manifest.Version == 14 && manifest.PayloadVersion == 14;
            if (manifest.Format != "selritia" || !(native || resourceSource || brepSource || manifest.Version == 6 && manifest.PayloadVersion is 4 or 5)) throw new InvalidDataException("压缩工程格式不兼容。");
            // The newer formats check the whole stream length against MaximumSourceBytes, not just
            // the remainder from the start position.
            if ((native || resourceSource || brepSource) && source.Length > policy.MaximumSourceBytes) throw new InvalidDataException("原生源工程超过保存与读取的统一限额。");
            var model = await ReadMetadataAsync(archive.GetEntry("model.json")!, context, cancellationToken).ConfigureAwait(false);
            CadProjectSnapshot snapshot;
            if (brepSource) snapshot = CadBrepProjectContract.Read(model, options, policy, cancellationToken);
            else if (resourceSource) snapshot = CadProjectV6Contract.ToDomain(JsonSerializer.Deserialize<CadProjectV6Envelope>(model, options) ?? throw new InvalidDataException("资源源工程为空。"), policy.MobileDesignAssets, policy.ReaderCapabilities, policy.LegacyCacheExecutors, cancellationToken);
            else if (native)
            {
                snapshot = CadQueryProjectContract.Read(model, policy, cancellationToken, options);
                // The container version must agree with the inner contract: the snapshot must
                // report source version 11 and a native CadQuery source.
                if (snapshot.SourceVersion != 11 || snapshot.Document.CadQuery?.IsNative != true) throw new InvalidDataException("原生源容器与内部版本不一致。");
            }
            else if (manifest.PayloadVersion == 4)
            {
                var envelope = JsonSerializer.Deserialize<CadProjectV4Envelope>(model, options);
                if (envelope is null) throw new InvalidDataException("工程模型为空。");
                if (envelope.Version != 4) throw new InvalidDataException("工程版本与清单不一致。");
                snapshot = CadProjectV4Contract.ToDomain(envelope);
            }
            else
            {
                var envelope = JsonSerializer.Deserialize<CadProjectV5Envelope>(model, options);
                if (envelope is null) throw new InvalidDataException("工程模型为空。");
                if (envelope.Version != 5) throw new InvalidDataException("工程版本与清单不一致。");
                snapshot = CadProjectV5Contract.ToDomain(envelope);
            }
            // Every branch, the newer formats included, goes through the v4 contract validation.
            CadProjectV4Contract.Validate(snapshot);
            cancellationToken.ThrowIfCancellationRequested();
            // The returned copy records the container family, ZIP encoding and manifest version it
            // was loaded from.
            return snapshot with { SourceFormatFamily = "selritia", SourceEncoding = "zip", SourceContainerVersion = manifest.Version };
        }, cancellationToken);
    }


    static async Task<byte[]> ReadMetadataAsync(ZipArchiveEntry entry, ResourceContext context, CancellationToken token)
    {
        // Four times the declared length plus 256 is reserved before allocating; a 1,000-byte
        // entry reserves 4,256. The checked arithmetic and int cast throw instead of wrapping on
        // huge lengths.
        context.Allocations.Reserve(checked(entry.Length * 4L + 256L));
        var bytes = new byte[checked((int)entry.Length)];
        using var input = entry.Open();
        // ReadExactlyAsync throws if the entry is shorter than declared; the ReadByte check
        // catches content longer than declared.
        await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        if (input.ReadByte() != -1) throw new InvalidDataException("工程元数据实际长度与目录不符。");
        CadProjectSerializer.ReserveLegacyJson(bytes, context.Allocations, token);
        return bytes;
    }

    /// <summary>
    /// Write-only wrapper that counts bytes and throws before forwarding any write that would pass
    /// the limit, so the entry never receives the overflowing chunk.
    /// </summary>
    sealed class MetadataWriteStream(Stream inner, long maximumBytes) : Stream
    {
        long _written;
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        public override long Length => _written; public override long Position { get => _written; set => throw new NotSupportedException(); }
        void Reserve(int length)
        {
            // Comparing against maximumBytes - _written avoids overflowing the sum. With limit 100
            // and 90 written, a 10-byte write passes and an 11-byte write throws.
            if (length > maximumBytes - _written) throw new InvalidDataException("工程元数据超过独立预算。");
            _written += length;
        }
        public override void Write(byte[] buffer, int offset, int count) { Reserve(count); inner.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Reserve(buffer.Length); inner.Write(buffer); }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        { cancellationToken.ThrowIfCancellationRequested(); Reserve(buffer.Length); return inner.WriteAsync(buffer, cancellationToken); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper disposes the entry stream, which completes the ZIP entry.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    static JsonSerializerOptions Options(ResourceContext context)
    {
        var options = CadProjectSerializer.CreateContainerOptions();
        // Unknown JSON properties fail deserialization instead of being ignored.
        options.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        // These converters make byte arrays, domain meshes and v2 mesh DTOs serialize as resource
        // hash strings.
        options.Converters.Add(new ByteResourceConverter(context));
        options.Converters.Add(new MeshResourceConverter(context));
        options.Converters.Add(new MeshDtoResourceConverter(context));
        return options;
    }

    sealed record Manifest(string Format, int Version, int PayloadVersion);

    /// <summary>
    /// One instance per save or load; the archive is null when saving. Read results are cached by
    /// hash, so each resource is read at most once per load.
    /// </summary>
    sealed class ResourceContext
    {
        readonly Dictionary<string, byte[]> _bytes = new(StringComparer.Ordinal);
        readonly Dictionary<string, CadMeshData> _meshes = new(StringComparer.Ordinal);
        public ResourceContext(CadProjectResourceBudget budget, CancellationToken token, ZipArchive? archive = null)
        {
            _budget = budget; _token = token; _archive = archive;
            Resources = new(_budget); Allocations = new(_budget, _token);
        }
        readonly CadProjectResourceBudget _budget; readonly CancellationToken _token; readonly ZipArchive? _archive;
        internal CadProjectResourceArchive Resources { get; }
        internal CadProjectReadBudgetTracker Allocations { get; }
        /// <summary>
        /// Registers a deferred writer and returns the hash that the converter writes into the
        /// JSON. The data is written later by WriteTo in 64 KiB chunks; 150,000 bytes go out as
        /// 65,536, 65,536 and 18,928.
        /// </summary>
        internal string Store(byte[] bytes) => Resources.Add(bytes.Length, (stream, cancellation) =>
        {
            for (int offset = 0; offset < bytes.Length; offset += 64 * 1024)
            { cancellation.ThrowIfCancellationRequested(); stream.Write(bytes.AsSpan(offset, Math.Min(64 * 1024, bytes.Length - offset))); }
        }, _token);
        /// <summary>
        /// The declared length comes from the codec's formula for the vertex and triangle-index
        /// counts.
        /// </summary>
        internal string Store(CadMeshData mesh) => Resources.Add(CadBinaryMeshCodec.GetLength(mesh.Vertices.Length, mesh.TriangleIndices.Length), (stream, cancellation) => CadBinaryMeshCodec.Write(mesh, stream, cancellation), _token);
        internal byte[] Bytes(string hash)
        {
            if (_bytes.TryGetValue(hash, out var existing)) return existing;
            var value = CadProjectResourceArchive.Read(_archive, hash, _budget, (stream, length) =>
            {
                // Reserves the payload length plus 128, then reads in 64 KiB chunks, checking
                // cancellation between them.
                Allocations.Reserve(checked(length + 128));
                var output = new byte[checked((int)length)];
                for (int offset = 0; offset < output.Length; offset += 64 * 1024)
                { _token.ThrowIfCancellationRequested(); stream.ReadExactly(output.AsSpan(offset, Math.Min(64 * 1024, output.Length - offset))); }
                return output;
            }, _token);
            _bytes.Add(hash, value); return value;
        }
        internal CadMeshData Mesh(string hash)
        {
            if (_meshes.TryGetValue(hash, out var existing)) return existing;
            // Hashes gathered by WithReadbackMeshes skip decoding. Only the stored length is
            // compared with the codec length, the stream is drained through one 64 KiB buffer, and
            // the in-memory mesh is returned.
            if (_budget.ReadbackMeshes?.TryGetValue(hash, out var verified) == true)
            {
                var mesh = CadProjectResourceArchive.Read(_archive, hash, _budget, (stream, length) =>
                {
                    if (length != CadBinaryMeshCodec.GetLength(verified.Vertices.Length, verified.TriangleIndices.Length)) throw new InvalidDataException("回读网格长度与保存快照不一致。");
                    Allocations.Reserve(64L * 1024 + 32);
                    var buffer = new byte[64 * 1024];
                    while (stream.Read(buffer) > 0) _token.ThrowIfCancellationRequested();
                    return verified;
                }, _token);
                _meshes.Add(hash, mesh); return mesh;
            }
            // Any other hash is decoded with the default mesh limits, charging each allocation
            // through ReserveMesh.
            var decoded = CadProjectResourceArchive.Read(_archive, hash, _budget, (stream, length) => CadBinaryMeshCodec.Read(stream, length, CadMeshLimits.Default, _token, Allocations.ReserveMesh), _token);
            _meshes.Add(hash, decoded); return decoded;
        }
    }
    sealed class ByteResourceConverter(ResourceContext context) : JsonConverter<byte[]>
    {
        /// <summary>
        /// A JSON null makes GetString return null, which is turned into a JsonException.
        /// </summary>
        public override byte[]? Read(ref Utf8JsonReader reader, Type? typeToConvert, JsonSerializerOptions options) => context.Bytes(reader.GetString() ?? throw new JsonException("资源引用为空。"));
        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options) => writer.WriteStringValue(context.Store(value));
    }
    sealed class MeshResourceConverter(ResourceContext context) : JsonConverter<CadMeshData>
    {
        public override CadMeshData? Read(ref Utf8JsonReader reader, Type? typeToConvert, JsonSerializerOptions options)
            => context.Mesh(reader.GetString() ?? throw new JsonException("网格引用为空。"));
        public override void Write(Utf8JsonWriter writer, CadMeshData value, JsonSerializerOptions options) => writer.WriteStringValue(context.Store(value));
    }
    /// <summary>
    /// On write the DTO is converted to a domain mesh before storing; on read the resolved mesh is
    /// wrapped in a DTO through DomainMesh.
    /// </summary>
    sealed class MeshDtoResourceConverter(ResourceContext context) : JsonConverter<CadProjectV2MeshData>
    {
        public override CadProjectV2MeshData? Read(ref Utf8JsonReader reader, Type? typeToConvert, JsonSerializerOptions options)
        {
            var mesh = context.Mesh(reader.GetString() ?? throw new JsonException("网格引用为空。"));
            return new() { DomainMesh = mesh };
        }
        public override void Write(Utf8JsonWriter writer, CadProjectV2MeshData value, JsonSerializerOptions options)
            => writer.WriteStringValue(context.Store(CadProjectV2Contract.ToDomain(value)));
    }
}

/// <summary>
/// Derives from IOException and carries only a message.
/// </summary>
public sealed class CadProjectBudgetExceededException(string message) : IOException(message);
