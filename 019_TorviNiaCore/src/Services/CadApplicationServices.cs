/*
 * Turns CAD project data into stored resources and back, and checks exported copies. A JSON
 * converter swaps a design asset's bytes for a resource path kept by a shared context, choosing
 * checkpoint or image storage by media type. A binary codec packs signal field grids, and a memory
 * stream caps writes and charges a budget callback for each write. An export routine saves to a
 * recovery file, copies it to an empty destination, then reloads and compares the result. A
 * separate check decides whether an archived validation still matches the project's current
 * requirements.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Services;
/// <summary>
/// Read and Write must agree on the content path. Write stores the bytes through the context and
/// writes the returned path, and Read resolves that path back to bytes through the same context.
/// </summary>
internal sealed class SelritiaxDesignAssetConverter(SelritiaxResourceContext context) : JsonConverter<CadDesignAsset>
{
    private SelritiaxResourceContext _context = context;
    public override CadDesignAsset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        JsonElement root = document.RootElement;
        // Any property other than the three named ones is rejected. A missing property instead
        // fails inside GetProperty, which throws KeyNotFoundException rather than JsonException.
        if (root.EnumerateObject().Any(property => property.Name is not ("hash" or "mediaType" or "content"))) {throw new JsonException("未知设计资产字段。");}
        string hash = root.GetProperty("hash").GetString() ?? throw new JsonException("设计资产缺少摘要。");
        string mediaType = root.GetProperty("mediaType").GetString() ?? throw new JsonException("设计资产缺少媒体类型。");
        string resourcePath = root.GetProperty("content").GetString() ?? throw new JsonException("设计资产缺少内容引用。");
        // The checkpoint media type is read with CheckpointBytes. Every other media type goes
        // through the plain Bytes lookup.
        return new CadDesignAsset(hash, mediaType, mediaType == "application/vnd.brinelor.checkpoint+json" ? _context.CheckpointBytes(resourcePath) : _context.Bytes(resourcePath));
    }
    public override void Write(Utf8JsonWriter writer, CadDesignAsset value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("hash", value.Hash); writer.WriteString("mediaType", value.MediaType);
        // Checkpoints are stored under kind "checkpoint" with encoding "selritia-json-v6". Any
        // other content is stored as an "image" of kind "original", along with the image
        // description from the context.
        string path = value.MediaType == "application/vnd.brinelor.checkpoint+json" ? _context.Store(value.Content.Length, "checkpoint", "selritia-json-v6", stream => _context.WriteBytes(stream, value.Content)) : _context.Store(value.Content.Length, "image", "original", stream => _context.WriteBytes(stream, value.Content), image: _context.DescribeImage(value.Content));
        writer.WriteString("content", path); writer.WriteEndObject();
    }
}
/// <summary>
/// Little-endian layout: "PPF1" magic, Nx at 4, Ny at 8, Wi/Hi/Pitch doubles at 12/20/28, key byte
/// length at 36, UTF-8 key from 40, then float32 samples, then trailing bytes. Example: key "ab"
/// with 3 samples and no trailing bytes gives 40+2+12 = 54 bytes.
/// </summary>
internal static class SelritiaxSignalFieldCodec
{
    internal const string Encoding = "f32-grid-le-v1";
    internal static byte[] Encode(PhotoPlaqueStoredField value) {
        byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(value.Key ?? ""), trail = value.Trailing ?? System.Array.Empty<byte>();
        // A null key is encoded as a zero-length key. A null Trailing is written as no bytes.
        byte[] bytes = new byte[40 + keyBytes.Length + value.Data.Length * 4 + trail.Length]; Span<byte> span = bytes;
        "PPF1"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], value.Nx); BinaryPrimitives.WriteInt32LittleEndian(span[8..], value.Ny);
        BinaryPrimitives.WriteDoubleLittleEndian(span[12..], value.Wi); BinaryPrimitives.WriteDoubleLittleEndian(span[20..], value.Hi);
        BinaryPrimitives.WriteDoubleLittleEndian(span[28..], value.Pitch); BinaryPrimitives.WriteInt32LittleEndian(span[36..], keyBytes.Length);
        keyBytes.CopyTo(span[40..]); int index = 40 + keyBytes.Length;
        foreach (float sample in value.Data) {BinaryPrimitives.WriteSingleLittleEndian(span[index..], sample); index += 4;}
        trail.CopyTo(span[index..]); return bytes;
    }

    internal static PhotoPlaqueStoredField Decode(byte[] bytes)
    {
        Span<byte> span = bytes;
        if (span.Length < 40 || !span[..4].SequenceEqual("PPF1"u8)) {throw new InvalidDataException("有效信号场资源头无效。");}
        int nx = BinaryPrimitives.ReadInt32LittleEndian(span[4..]), ny = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        double wi = BinaryPrimitives.ReadDoubleLittleEndian(span[12..]), hi = BinaryPrimitives.ReadDoubleLittleEndian(span[20..]), pitch = BinaryPrimitives.ReadDoubleLittleEndian(span[28..]);
        int keyLength = BinaryPrimitives.ReadInt32LittleEndian(span[36..]);
        // The key length must be 0–8000 and must fit in the bytes after the 40-byte header.
        if (keyLength < 0 || keyLength > span.Length - 40 || keyLength > 8000) {throw new InvalidDataException("有效信号场资源头无效。");}
        string key = System.Text.Encoding.UTF8.GetString(span.Slice(40, keyLength));
        Span<byte> valueBytes = span[(40 + keyLength)..];
        // The sample count comes from the remaining byte length alone, not from Nx and Ny. For
        // example, 13 remaining bytes give 3 samples and 1 trailing byte.
        float[] data = new float[valueBytes.Length / 4];
        for (int index = 0; index < data.Length; index++) {data[index] = BinaryPrimitives.ReadSingleLittleEndian(valueBytes[(index * 4)..]);}
        // Trailing is null whenever the remainder is a multiple of 4. An encoded empty Trailing
        // therefore decodes as null.
        byte[]? trailing = valueBytes.Length % 4 == 0 ? null : valueBytes[(data.Length * 4)..].ToArray();
        return new PhotoPlaqueStoredField(nx, ny, wi, hi, pitch, key, data) { Trailing = trailing };
    }
}

/// <summary>
/// Each write is refused if it would move Position past the maximum. Before writing, it reports 16
/// bytes of budget per byte written to the optional reserve callback, whose exceptions abort the
/// write.
/// </summary>
internal sealed class SelritiaxLimitedMemoryStream(long maximum, Action<long>? reserve = null) : MemoryStream
{
    private long _maximum = maximum;
    private Action<long>? _reserve = reserve;
    private bool _spanWrite;

    public override void Write(byte[] buffer, int offset, int count)
    {
        // The check uses Position, not Length. For example, with a maximum of 100 and Position 90,
        // a write of 11 bytes throws.
        if (count > _maximum - Position) { throw new InvalidDataException("模板工程元数据超过限制。"); }
        // The checked multiply throws OverflowException rather than reserving a wrapped amount.
        if (!_spanWrite) { _reserve?.Invoke(checked(16L * count)); }
        base.Write(buffer, offset, count);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length > _maximum - Position) { throw new InvalidDataException("模板工程元数据超过限制。"); }
        _reserve?.Invoke(checked(16L * buffer.Length));
        // If the base span write forwards into the array overload, this flag stops that inner call
        // from reserving the same bytes a second time.
        _spanWrite = true;
        try { base.Write(buffer); }
        finally { _spanWrite = false; }
    }
}
public sealed record CadUntrustedExportResult(bool Saved, bool RecoveryRetained, string? CleanupWarning);
public static class CadUntrustedProjectExport
{
    public static Task<CadUntrustedExportResult> ExportNewAsync(CadProjectSnapshot snapshot, string recoveryPath, Func<Stream> openRead, Func<Stream> openWrite, CancellationToken cancellationToken = default) => ExportNewAsync(snapshot, recoveryPath, openRead, openWrite, null, cancellationToken);
    public static async Task<CadUntrustedExportResult> ExportNewAsync(CadProjectSnapshot snapshot, string recoveryPath, Func<Stream> openRead, Func<Stream> openWrite, CadProjectResourceBudget? budget, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(openRead);
        ArgumentNullException.ThrowIfNull(openWrite);
        // The budget is widened for readback meshes, and the same policy is used for saving and
        // for the verification load.
        CadProjectResourceBudget policy = CadProjectArchive.WithReadbackMeshes(snapshot, budget ?? CadProjectResourceBudget.Default);
        // Snapshots without a CadQuery are saved as source version 6 with non-null DesignData. The
        // later comparison uses this adjusted snapshot.
        if (snapshot.Document.CadQuery is null)
        {
            snapshot = snapshot with
            {
                SourceVersion = 6,
                Document = snapshot.Document with
                {
                    DesignData = snapshot.Document.DesignData ?? new CadDesignArchiveData()
                }
            };
        }
        // The recovery file is written before the destination is touched, so it is the source of
        // the copy. It also stays behind if any later step throws.
        await CadProjectFileService.SaveAtomicAsync(snapshot, recoveryPath, policy, cancellationToken).ConfigureAwait(false);
        await using (Stream existing = openRead())
        {
            // A single byte read from the destination aborts the export before openWrite is
            // called.
            byte[] probe = new byte[1]; if (await existing.ReadAsync(probe, cancellationToken).ConfigureAwait(false) != 0) { throw new IOException("导出目标已有内容，请选择新文件名；原文件未改动。"); }
        }
        await using (Stream destination = openWrite())
        {
            await using FileStream source = new(recoveryPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
            await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        await using (Stream exported = openRead())
        {
            using CancellationTokenSource verification = new(TimeSpan.FromSeconds(30));
            CadProjectSnapshot exportedSnapshot = await CadProjectSerializer.LoadSnapshotAsync(exported, policy, verification.Token).ConfigureAwait(false);
            // A mismatch throws and leaves the recovery file in place.
            if (!CadProjectSerializer.AreStorageEquivalent(snapshot, exportedSnapshot)) { throw new InvalidDataException("导出文件回读不一致；受控恢复副本已保留。"); }
        }
        // When deleting the recovery file fails, the export still reports Saved. It sets
        // RecoveryRetained and a warning naming the exception type.
        try { File.Delete(recoveryPath); return new CadUntrustedExportResult(true, false, null); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return new CadUntrustedExportResult(true, true, "RECOVERY_CLEANUP_FAILED:" + exception.GetType().Name); }
    }
}
public static class CadValidationApplicability
{
    /// <summary>
    /// Returns "stale" if the archived goal set or configuration is missing, or if the method is
    /// unknown. It also returns "stale" if any archived goal's requirement is no longer active or
    /// is outside the active requirement set. Otherwise it rebuilds the goals from current
    /// requirements and delegates the final decision.
    /// </summary>
    public static string Current(CadProjectSnapshot snapshot, CadDesignValidation validation)
    {
        if (validation.GoalSet is not { } archived || validation.Configuration is not { } archivedConfiguration) { return "stale"; }
        CadValidationConfiguration? currentConfiguration = validation.Method switch
        {
            "dimensions" => CadDesignDimensionValidation.CurrentConfiguration,
            "human_acceptance" => CadDesignRecordService.Configuration("human-review", "1", "human_acceptance.v1", null, archivedConfiguration.ConfigurationJson),
            _ => null
        };
        if (currentConfiguration is null) { return "stale"; }
        CadDesignSemantics semantics = snapshot.Document.DesignData?.DesignSemantics ?? new();
        List<CadTaskGoal> currentGoals = [];
        foreach (CadTaskGoal goal in archived.Goals)
        {
            // More than one match for the same id makes SingleOrDefault throw
            // InvalidOperationException instead of returning "stale".
            CadDesignRequirement? requirement = semantics.Requirements.SingleOrDefault(item => item.Id == goal.RequirementId && item.Active && (semantics.ActiveRequirementSet is null || semantics.ActiveRequirementSet.RequirementIds.Contains(item.Id, StringComparer.Ordinal)));
            if (requirement is null) { return "stale"; }
            // Current requirement text, source input, kind and priority replace the archived
            // values. Kind defaults to "acceptance" and priority defaults to 50.
            currentGoals.Add(goal with { Description = requirement.Text, SourceInputId = requirement.SourceInputId, Kind = requirement.Kind ?? "acceptance", Priority = requirement.Priority ?? 50 });
        }
        return CadDesignArchiveContract.Applicability(snapshot, validation, archived with { Goals = currentGoals.ToArray() }, currentConfiguration);
    }
}
/// <summary>
/// ThumbnailPath is optional, while ShapePath is always present.
/// </summary>
public sealed record CustomShapeSummary(Guid Id, string Name, string Category, DateTimeOffset CreatedAt, DateTimeOffset ModifiedAt, string ShapePath, string? ThumbnailPath);
