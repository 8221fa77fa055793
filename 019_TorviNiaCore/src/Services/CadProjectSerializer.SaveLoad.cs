/*
 * Saves and loads CAD project snapshots in several formats, and compares snapshots by canonical
 * content. Saving sends a snapshot to a native archive, a resource-source archive or a JSON
 * envelope whose version CreateEnvelope picks, and each of these paths writes through
 * ProjectSizeLimitedWriteStream. Loading checks the first four bytes for a ZIP signature and
 * copies non-seekable input into a temporary file. For JSON it reads the top-level version,
 * reserves estimated memory against the caller's budget, then hands off to the matching contract
 * reader. The equivalence checks hash a canonical JSON projection of each snapshot with SHA-256
 * and compare the digests.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

public static class CadProjectSerializer
{
    public const int V1Version = 1;
    public const int V2Version = 2;
    public const int V3Version = 3;
    public const int V4Version = 4;
    public const int V5Version = 5;
    public const int CurrentVersion = V5Version;
    public const int V6Version = 6;
    /// <summary>
    /// 52,428,800 bytes is 50 × 1024 × 1024. It caps every save path through
    /// ProjectSizeLimitedWriteStream.
    /// </summary>
    public const int MaximumProjectBytes = 52_428_800;
    /// <summary>
    /// These options are shared by every envelope serialize and deserialize call here, and
    /// CreateContainerOptions copies them. The converter lets procedural document types round-trip
    /// inside the camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters = { new CadProceduralDocumentConverter() }
    };
    private static readonly JsonSerializerOptions CanonicalSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters = { new CadProceduralDocumentConverter() }
    };

    /// <summary>
    /// Returns the v6 contract schema as indented JSON text, independent of the compact options
    /// used for project files.
    /// </summary>
    public static string GetSourceSchema() => CadProjectV6Contract.Schema().ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>兼容旧文档保存入口；项目模型会核验它是唯一初始协调方案。</summary>
    public static async Task SaveAsync(CadDocument document, Stream destination, CancellationToken cancellationToken = default)
        => await SaveAsync(CadProjectSnapshot.CreateCompatibility(document), destination, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The checks run in a fixed order: templates are rejected, then native CadQuery documents go
    /// to the native archive, then resource-source snapshots go to the resource archive, and
    /// everything else becomes a JSON envelope.
    /// </summary>
    public static async Task SaveAsync(CadProjectSnapshot snapshot, Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(destination);
        // Persistent template nodes are rejected before any byte reaches destination, so the call
        // fails without partial output rather than dropping template parameters.
        if (snapshot.Document.Procedural is { } procedural && procedural.Program.Nodes.Any(n => n.IsTemplateNode))
            throw new InvalidOperationException("持久模板需要桌面 selritiax v4；移动兼容副本必须明确固化后导出，不能静默丢失模板参数。");
        if (snapshot.Document.CadQuery?.IsNative == true)
        {
            // The archive writer receives the size-limited wrapper, so the 50 MiB cap also holds
            // for archives. Disposing the wrapper only calls the base Stream disposal, so
            // destination stays open for the caller.
            var nativeBounded = new ProjectSizeLimitedWriteStream(destination, MaximumProjectBytes);
            try { await Task.Run(() => CadProjectArchive.SaveNativeAsync(snapshot, nativeBounded, cancellationToken), cancellationToken).ConfigureAwait(false); }
            finally { nativeBounded.Dispose(); }
            return;
        }
        if (CadProjectArchive.UsesResourceSource(snapshot))
        {
            var boundedResources = new ProjectSizeLimitedWriteStream(destination, MaximumProjectBytes);
            try { await Task.Run(() => CadProjectArchive.SaveResourceSourceAsync(snapshot, boundedResources, CadProjectResourceBudget.Default, cancellationToken), cancellationToken).ConfigureAwait(false); }
            finally { boundedResources.Dispose(); }
            return;
        }
        await SaveJsonAsync(snapshot, destination, cancellationToken).ConfigureAwait(false);
    }

    private static async Task SaveJsonAsync(CadProjectSnapshot snapshot, Stream destination, CancellationToken cancellationToken)
    {
        // The envelope is built on the thread pool, then serialized straight into the bounded
        // stream. An oversized project throws InvalidDataException partway through writing.
        var envelope = await Task.Run(() => CreateEnvelope(snapshot), cancellationToken).ConfigureAwait(false);
        using var bounded = new ProjectSizeLimitedWriteStream(destination, MaximumProjectBytes);
        await JsonSerializer.SerializeAsync(bounded, envelope, SerializerOptions, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<CadDocument> LoadAsync(Stream source, CancellationToken cancellationToken = default) => (await LoadSnapshotAsync(source, cancellationToken).ConfigureAwait(false)).Document;

    public static async Task<CadProjectSnapshot> LoadSnapshotAsync(Stream source, CancellationToken cancellationToken = default)
        => await LoadSnapshotAsync(source, CadProjectResourceBudget.Default, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Holds a lease from ProjectIoCoordinator.Shared for the whole load and releases it when the
    /// using scope ends, after the thread-pool task completes.
    /// </summary>
    public static async Task<CadProjectSnapshot> LoadSnapshotAsync(Stream source, CadProjectResourceBudget budget, CancellationToken cancellationToken = default)
    {
        using var lease = await ProjectIoCoordinator.Shared.AcquireAsync(cancellationToken).ConfigureAwait(false);
        return await Task.Run(() => LoadSnapshotWithinLeaseAsync(source, budget, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Acquires no lease itself; LoadSnapshotAsync calls it after acquiring one. The budget is
    /// validated before any byte is read.
    /// </summary>
    internal static async Task<CadProjectSnapshot> LoadSnapshotWithinLeaseAsync(Stream source, CadProjectResourceBudget budget, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(budget);
        budget.Validate();
        cancellationToken.ThrowIfCancellationRequested();

        var prefix = new byte[4];
        // Reads up to four bytes without throwing at end of stream, so read can be 0 to 4 for
        // short input.
        var read = await source.ReadAtLeastAsync(prefix, prefix.Length, false, cancellationToken).ConfigureAwait(false);
        // The bytes 'P', 'K', 3, 4 are the ZIP local file header signature. Input shorter than
        // four bytes is always treated as JSON.
        var archive = read == 4 && prefix[0] == 'P' && prefix[1] == 'K' && prefix[2] == 3 && prefix[3] == 4;
        if (source.CanSeek)
        {
            // Rewinds past the sniffed bytes so both readers see the stream from its original
            // start.
            source.Position -= read;
            return archive
                ? await CadProjectArchive.LoadAsync(source, budget, cancellationToken).ConfigureAwait(false)
                : await LoadLegacySnapshotAsync(source, budget, cancellationToken).ConfigureAwait(false);
        }

        // Archives are limited by the compressed budget and JSON by the source budget. The four
        // prefix bytes already written count toward temporary.Length.
        var maximum = archive ? budget.MaximumCompressedBytes : budget.MaximumSourceBytes;
        var temporaryPath = Path.Combine(Path.GetTempPath(), "selritia-read-" + Guid.NewGuid().ToString("N") + ".tmp");
        // DeleteOnClose removes the copy when the await-using scope ends, including when an
        // exception is thrown.
        await using var temporary = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.DeleteOnClose);
        await temporary.WriteAsync(prefix.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        var buffer = new byte[64 * 1024];
        for (; ; )
        {
            var n = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (n == 0) break;
            // Rejects a chunk before writing it if it would push the copy past maximum. For
            // example, with maximum 100, a length of 90 and a chunk of 11, the check 11 > 10
            // throws.
            if (n > maximum - temporary.Length) throw new InvalidDataException("工程输入流超过独立读取预算。");
            await temporary.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
        }
        temporary.Position = 0;
        return archive
            ? await CadProjectArchive.LoadAsync(temporary, budget, cancellationToken).ConfigureAwait(false)
            : await LoadLegacySnapshotAsync(temporary, budget, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Works only on a seekable stream, because it reads Length. In the non-seekable case it
    /// receives the temporary file, which is seekable.
    /// </summary>
    private static async Task<CadProjectSnapshot> LoadLegacySnapshotAsync(Stream source, CadProjectResourceBudget budget, CancellationToken cancellationToken)
    {
        if (source.CanSeek && source.Length > budget.MaximumSourceBytes) throw new InvalidDataException("项目文件超过宿主源文件预算。");
        var allocations = new CadProjectReadBudgetTracker(budget, cancellationToken);
        var remaining = source.Length - source.Position;
        // Measures from the current position, so the bytes still to be read, not the whole stream,
        // must fit the source budget.
        if (remaining < 0 || remaining > budget.MaximumSourceBytes) throw new InvalidDataException("项目文件超过宿主源文件预算。");
        // Reserves the payload plus 64 KiB before allocating the buffer. For a 1,000,000-byte file
        // this reserves 1,065,536 bytes.
        allocations.Reserve(checked(remaining + 64 * 1024));
        var serializedProject = new byte[checked((int)remaining)];
        await source.ReadExactlyAsync(serializedProject, cancellationToken).ConfigureAwait(false);
        var jsonBytes = RemoveUtf8Bom(serializedProject);
        if (!ReferenceEquals(jsonBytes, serializedProject)) allocations.Reserve(jsonBytes.Length);
        var version = ReadJsonVersion(jsonBytes);
        // Versions 7 and 11 get a fixed 16,777,216-byte reservation and the cheaper typed-native
        // token costs in ReserveLegacyJson.
        if (version is 7 or 11) allocations.Reserve(16_777_216L);
        ReserveLegacyJson(jsonBytes, allocations, cancellationToken, version is 7 or 11);
        var snapshot = version switch
        {
            8 or 9 or 10 => CadOperationsProjectContract.Read(jsonBytes, budget, cancellationToken),
            7 or 11 => CadQueryProjectContract.Read(jsonBytes, budget, cancellationToken),
            V1Version => CreateLegacySnapshot(LoadV1(jsonBytes, serializedProject), V1Version),
            V2Version => CreateLegacySnapshot(LoadV2(jsonBytes), V2Version),
            V3Version => CreateLegacySnapshot(LoadV3(jsonBytes), V3Version),
            V4Version => LoadV4(jsonBytes),
            V5Version => LoadV5(jsonBytes),
            V6Version => await Task.Run(() => CadProjectV6Contract.Read(jsonBytes, budget.MobileDesignAssets, budget.ReaderCapabilities, budget.LegacyCacheExecutors, cancellationToken), cancellationToken).ConfigureAwait(false),
            _ => throw new InvalidDataException($"不支持的项目文件版本：{version}。")
        };
        // Every version except 7 and 11 must pass the v4 contract validation, even when it was
        // read by another contract.
        if (version is not 7 and not 11) CadProjectV4Contract.Validate(snapshot);
        // Every JSON load is labelled with the same format family and encoding, whatever its
        // version number.
        return snapshot with { SourceFormatFamily = "selritia", SourceEncoding = "json" };
    }

    /// <summary>
    /// Scans only top-level properties. reader.Skip() jumps over nested values, so a "version" key
    /// inside a child object is ignored. For {"a":{"version":9},"version":5} the result is 5.
    /// </summary>
    private static int ReadJsonVersion(ReadOnlySpan<byte> json)
    {
        try
        {
            var reader = new Utf8JsonReader(json, new JsonReaderOptions { MaxDepth = 64 });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) throw new InvalidDataException("项目文件不是 JSON 对象。");
            int? version = null;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName) throw new InvalidDataException("项目字段无效。");
                var isVersion = reader.ValueTextEquals("version");
                if (!reader.Read()) throw new InvalidDataException("项目字段不完整。");
                if (isVersion)
                {
                    // A repeated version key, a non-number value or a number outside the int32
                    // range all throw. The same happens for 5.5, because TryGetInt32 fails on it.
                    if (version is not null || reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out var parsed))
                        throw new InvalidDataException("项目版本字段无效或重复。");
                    version = parsed;
                }
                reader.Skip();
            }
            return version ?? throw new InvalidDataException("项目文件缺少有效版本字段。");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("项目 JSON 结构或深度无效。", ex);
        }
    }

    /// <summary>
    /// Walks every token and charges an estimated allocation cost per token, so an oversized
    /// document fails on the budget before the real deserializer builds objects.
    /// </summary>
    internal static void ReserveLegacyJson(ReadOnlySpan<byte> json, CadProjectReadBudgetTracker allocations, CancellationToken cancellationToken, bool typedNative = false)
    {
        try
        {
            var reader = new Utf8JsonReader(json, new JsonReaderOptions { MaxDepth = 64 });
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var cost = reader.TokenType switch
                {
                    JsonTokenType.StartObject => typedNative ? 192L : 256L,
                    JsonTokenType.StartArray => 64L,
                    JsonTokenType.PropertyName => typedNative ? 8L : checked(64L + 4L * reader.ValueSpan.Length),
                    JsonTokenType.String => checked(64L + 4L * reader.ValueSpan.Length),
                    JsonTokenType.Number => typedNative ? 32L : 96L,
                    JsonTokenType.True or JsonTokenType.False or JsonTokenType.Null => 16L,
                    _ => 0L
                };
                allocations.Reserve(cost);
            }
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("项目 JSON 结构或深度无效。", ex);
        }
    }

    /// <summary>比较规范化领域数据，且不受 GUID 生成或明细顺序影响。</summary>
    public static bool AreSemanticallyEquivalent(CadDocument expected, CadDocument actual)
        => AreSemanticallyEquivalent(CadProjectSnapshot.CreateCompatibility(expected), CadProjectSnapshot.CreateCompatibility(actual));

    /// <summary>
    /// Both snapshots must pass v4 validation first, so invalid input throws instead of returning
    /// false.
    /// </summary>
    public static bool AreSemanticallyEquivalent(CadProjectSnapshot expected, CadProjectSnapshot actual)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(actual);
        CadProjectV4Contract.Validate(expected);
        CadProjectV4Contract.Validate(actual);
        return CanonicalDigest(expected).AsSpan().SequenceEqual(CanonicalDigest(actual));
    }

    /// <summary>
    /// Hashes a logical projection instead of the stored envelope. Disposing the writer before
    /// GetHashAndReset flushes its buffered bytes into the hash stream.
    /// </summary>
    private static byte[] CanonicalDigest(CadProjectSnapshot snapshot)
    {
        using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var hashStream = new CadHashWriteStream(incrementalHash);
        var resourceHashContext = new CadDesignMeshHashContext(summarizeBytes: true);
        var envelope = CadProjectV4Contract.FromDomain(snapshot);
        // Objects contribute only their Id and ItemId, sorted by Id, so list order and other
        // object fields do not affect the digest.
        var logicalEnvelope = new
        {
            envelope.ProjectId,
            envelope.Document,
            envelope.AuthoringContext,
            snapshot.Document.Items,
            snapshot.Document.ActiveItemId,
            snapshot.Document.Assembly,
            Objects = snapshot.Document.Objects.OrderBy(static x => x.Id).Select(static x => new { x.Id, x.ItemId }),
            Procedural = snapshot.Document.Procedural is { } procedural
                ? CanonicalProcedural(procedural with { BaseDocument = procedural.BaseDocument with { DesignData = null } })
                : null,
            DesignData = snapshot.Document.DesignData,
            CadQuery = snapshot.Document.CadQuery,
            OperationsSource = snapshot.Document.OperationsSource,
            Brep = snapshot.Document.Brep
        };
        var element = JsonSerializer.SerializeToElement(logicalEnvelope, resourceHashContext.Options);
        using (var writer = new Utf8JsonWriter(hashStream))
        {
            resourceHashContext.WriteCanonical(writer, element, true);
        }
        return incrementalHash.GetHashAndReset();
    }

    /// <summary>
    /// Only a state with neither output ownership nor local adoption is reduced to its storage
    /// cache inputs; any other state is hashed as it stands.
    /// </summary>
    private static CadProceduralState CanonicalProcedural(CadProceduralState state)
        => state.Program.OutputOwnership == null && state.LocalAdoption == null ? CadProceduralCacheInputs.ForStorage(state) : state;

    /// <summary>
    /// Goes beyond semantic equality. Revisions must match when the expected document has design
    /// data, and business metadata must serialize to identical JSON.
    /// </summary>
    public static bool AreStorageEquivalent(CadProjectSnapshot expected, CadProjectSnapshot actual)
        => AreSemanticallyEquivalent(expected, actual) &&
           (expected.Document.DesignData == null || expected.Document.Revision == actual.Document.Revision) &&
           JsonSerializer.Serialize(expected.BusinessMetadata, CanonicalSerializerOptions) == JsonSerializer.Serialize(actual.BusinessMetadata, CanonicalSerializerOptions);

    private static CadDocument LoadV1(byte[] jsonBytes, byte[] serializedProject)
    {
        CadProjectV1Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<CadProjectV1Envelope>(jsonBytes, SerializerOptions)
                       ?? throw new InvalidDataException("项目文件内容为空。");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("v1 项目文件结构无效。", ex);
        }

        // An empty project ID is replaced by one derived from the file bytes, so loading the same
        // file twice gives the same ID.
        var projectId = envelope.ProjectId == Guid.Empty
            ? CreateLegacyProjectId(serializedProject)
            : envelope.ProjectId;
        return CadProjectMigrator.MigrateV1(envelope, projectId);
    }

    private static CadDocument LoadV2(byte[] jsonBytes)
    {
        CadProjectV2Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<CadProjectV2Envelope>(jsonBytes, SerializerOptions)
                       ?? throw new InvalidDataException("项目文件内容为空。");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("v2 项目文件结构无效。", ex);
        }

        return CadProjectMigrator.MigrateV2(envelope);
    }

    private static CadDocument LoadV3(byte[] jsonBytes)
    {
        CadProjectV3Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<CadProjectV3Envelope>(jsonBytes, SerializerOptions)
                       ?? throw new InvalidDataException("项目文件内容为空。");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("v3 项目文件结构无效。", ex);
        }

        return CadProjectV3Contract.ToDomain(envelope);
    }

    private static CadProjectSnapshot LoadV4(byte[] jsonBytes)
    {
        CadProjectV4Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<CadProjectV4Envelope>(jsonBytes, SerializerOptions)
                       ?? throw new InvalidDataException("项目文件内容为空。");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("v4 项目文件结构无效。", ex);
        }

        return CadProjectV4Contract.ToDomain(envelope);
    }

    private static CadProjectV3Envelope CreateV3Envelope(CadDocument document) => CadProjectV3Contract.FromDomain(document);
    private static CadProjectV4Envelope CreateV4Envelope(CadProjectSnapshot snapshot) => CadProjectV4Contract.FromDomain(snapshot);
    /// <summary>
    /// Brep documents are rejected first, and an operations source wins over CadQuery. A document
    /// with no items, assembly, design data or business metadata that is not forced to v6 gets v4,
    /// or v5 when it has procedural state. Any other document gets v6.
    /// </summary>
    internal static object CreateEnvelope(CadProjectSnapshot snapshot)
    {
        if (snapshot.Document.Brep is not null) throw new NotSupportedException("精确几何源不能写入旧 JSON 信封，请使用资源源容器。");
        if (snapshot.Document.OperationsSource is not null) return CadOperationsProjectContract.Write(snapshot);
        if (snapshot.Document.CadQuery is not null) return CadQueryProjectContract.Write(snapshot);
        if (snapshot.Document.Procedural is { } governedProcedural && governedProcedural.Program.Nodes.Any(n => n.IsTemplateNode)) throw new InvalidOperationException("持久模板需要 selritiax v4；请明确固化兼容副本后再导出移动工程。");
        if (snapshot.Document.Items == null && snapshot.Document.Assembly == null &&
            snapshot.Document.DesignData == null && snapshot.BusinessMetadata == null &&
            snapshot.SourceVersion != V6Version)
            return snapshot.Document.Procedural is null
                ? CreateV4Envelope(snapshot)
                : CadProjectV5Contract.FromDomain(snapshot);
        return CadProjectV6Contract.FromDomain(snapshot);
    }

    /// <summary>
    /// Setting SourceVersion to v6 only changes the JSON envelope choice. Native CadQuery and
    /// resource-source snapshots still take the archive paths in SaveAsync.
    /// </summary>
    public static Task SaveSourceAsync(CadProjectSnapshot snapshot, Stream destination, CancellationToken cancellationToken = default)
        => SaveAsync(snapshot with { SourceVersion = V6Version }, destination, cancellationToken);

    internal static JsonSerializerOptions CreateContainerOptions() => new(SerializerOptions) { WriteIndented = false };

    private static CadProjectSnapshot LoadV5(byte[] jsonBytes)
    {
        try
        {
            return CadProjectV5Contract.ToDomain(JsonSerializer.Deserialize<CadProjectV5Envelope>(jsonBytes, SerializerOptions) ?? throw new InvalidDataException("v5 项目为空。"));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            throw new InvalidDataException("v5 生成工程结构无效。", ex);
        }
    }

    /// <summary>
    /// Bakes procedural evaluation into the document, then drops design data and business metadata
    /// before writing JSON. It calls SaveJsonAsync directly, so the archive branches of SaveAsync
    /// are skipped.
    /// </summary>
    public static Task SaveCompatibilityV4Async(CadProjectSnapshot snapshot, Stream destination, CancellationToken cancellationToken = default) => SaveJsonAsync(snapshot with { Document = CadProceduralEvaluator.Bake(snapshot.Document) with { DesignData = null }, SourceVersion = V4Version, BusinessMetadata = null }, destination, cancellationToken);

    private static CadProjectSnapshot CreateLegacySnapshot(CadDocument document, int sourceVersion)
        => new(document, CadProjectAuthoringContext.CreateLegacyCompatibility(), sourceVersion);

    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of the file and forces the high bits of bytes 6 and
    /// 8 to fixed patterns, so identical files always map to the same GUID.
    /// </summary>
    private static Guid CreateLegacyProjectId(ReadOnlySpan<byte> serializedProject)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(serializedProject, hash);
        var guidBytes = hash[..16];
        guidBytes[6] = (byte)((guidBytes[6] & 0x0f) | 0x50);
        guidBytes[8] = (byte)((guidBytes[8] & 0x3f) | 0x80);
        return new Guid(guidBytes);
    }

    private static byte[] RemoveUtf8Bom(byte[] bytes)
    {
        // Array range slicing allocates a new array of length − 3, and the caller relies on that
        // to tell whether a copy was made.
        return bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf
            ? bytes[3..]
            : bytes;
    }

    /// <summary>
    /// Write-only pass-through that counts bytes and throws InvalidDataException before any write
    /// that would exceed the limit. Length and Position report the bytes counted so far.
    /// </summary>
    internal sealed class ProjectSizeLimitedWriteStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _maximumBytes;
        private long _writtenBytes;

        public ProjectSizeLimitedWriteStream(Stream destination, long maximumBytes)
        {
            _inner = destination;
            _maximumBytes = maximumBytes;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _writtenBytes;
        public override long Position
        {
            get => _writtenBytes;
            set => throw new NotSupportedException();
        }

        public override void Flush() => _inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureCapacity(count);
            _inner.Write(buffer, offset, count);
            _writtenBytes += count;
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            EnsureCapacity(buffer.Length);
            _inner.Write(buffer);
            _writtenBytes += buffer.Length;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            EnsureCapacity(buffer.Length);
            await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            _writtenBytes += buffer.Length;
        }

        /// <summary>
        /// Adds the count before returning the inner task and subtracts it again only if the inner
        /// call throws synchronously.
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            EnsureCapacity(count);
            _writtenBytes += count;
            try
            {
                return _inner.WriteAsync(buffer, offset, count, cancellationToken);
            }
            catch
            {
                _writtenBytes -= count;
                throw;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) => base.Dispose(disposing);

        /// <summary>
        /// Rejects a negative count or a total above the maximum. With 52,428,000 bytes written, a
        /// 1,000-byte write gives 52,429,000 &gt; 52,428,800 and throws.
        /// </summary>
        private void EnsureCapacity(int count)
        {
            if (count < 0 || _writtenBytes + count > _maximumBytes)
                throw new InvalidDataException("项目文件超过 50 MB 安全上限，未完成保存。");
        }
    }
}
