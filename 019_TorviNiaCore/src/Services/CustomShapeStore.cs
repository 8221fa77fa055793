/*
 * Keeps a directory of user-saved shapes. Each shape is a JSON envelope holding a
 * Brotli-compressed serialized CadDocument, paired with a 256×256 PNG thumbnail named by the same
 * id. Saving checks the name, thumbnail, document and capacity, then writes the envelope and the
 * thumbnail through temporary files that are moved into place. Listing scans the envelope files,
 * skips unreadable ones, sorts newest first and rewrites a best-effort index; save, delete and
 * rename each refresh that index afterwards. Static helpers turn a selection into a centered
 * snapshot before saving, and give a loaded snapshot fresh ids before it is inserted.
 */
using System.IO.Compression;
using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

public sealed class CustomShapeStore
{
    /// <summary>
    /// Shared by every envelope and index read and write, so stored property names are camelCase.
    /// Changing the policy would leave the fields of existing files unmatched.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
    private const int CurrentVersion = 1;
    /// <summary>
    /// Limit for the compressed payload, checked when saving and again when reading an envelope.
    /// </summary>
    public const int MaximumEntryBytes = 20 * 1024 * 1024;
    public const int MaximumEntryCount = 100;
    /// <summary>
    /// Budget for all top-level files in the directory, including thumbnails, the index and any
    /// stray files.
    /// </summary>
    public const long MaximumTotalBytes = 200L * 1024 * 1024;
    public const int MaximumThumbnailBytes = 512 * 1024;
    private readonly string _directory;
    private readonly string _indexPath;

    public CustomShapeStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("我的形状目录不能为空。", nameof(directory));
        }
        // Resolved once, so a relative directory is fixed against the current directory at
        // construction.
        _directory = Path.GetFullPath(directory);
        _indexPath = Path.Combine(_directory, "index.json");
    }

    public async Task<IReadOnlyList<CustomShapeSummary>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Creates the directory on first use, so listing an absent store yields an empty list.
        // SaveAsync relies on this call before it enumerates the directory.
        Directory.CreateDirectory(_directory);
        var result = new List<CustomShapeSummary>();
        // Only top-level envelope files count; thumbnails are not opened here.
        foreach (var path in Directory.EnumerateFiles(_directory, "*.poloshape", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var envelope = await ReadEnvelopeAsync(path, cancellationToken);
                result.Add(ToSummary(envelope, path));
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException)
            {
                // One damaged item must not prevent listing the others.
            }
        }
        // Newest ModifiedAt first; SaveAsync keeps this order by prepending its new summary.
        result.Sort((left, right) => right.ModifiedAt.CompareTo(left.ModifiedAt));
        // Each listing rewrites the index from the entries that could be read, so damaged entries
        // drop out of it.
        await WriteIndexBestEffortAsync(result, cancellationToken);
        return result;
    }

    public async Task<CustomShapeSummary> SaveAsync(string name, CadDocument snapshot, byte[] thumbnailPng, CancellationToken cancellationToken = default)
    {
        // The length is taken after trimming; for example "  box  " is stored as "box", with
        // length 3.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100)
        {
            throw new InvalidDataException("我的形状名称必须为 1 到 100 个字符。");
        }
        ArgumentNullException.ThrowIfNull(snapshot);
        // Cheap checks run before serializing and compressing, which may be large.
        ValidateThumbnail(thumbnailPng);
        CadDocumentValidator.Validate(snapshot);
        // Count of readable entries for the 100-entry limit. Damaged files are left out of this
        // count, but their bytes are still summed below.
        var existing = await ListAsync(cancellationToken);
        await using var projectStream = new MemoryStream();
        await CadProjectSerializer.SaveAsync(snapshot, projectStream, cancellationToken);
        var projectBytes = projectStream.ToArray();
        // Sums every top-level file, including thumbnails, the index and any leftover temporary
        // files.
        var currentBytes = Directory.EnumerateFiles(_directory, "*", SearchOption.TopDirectoryOnly)
            .Sum(static path => new FileInfo(path).Length);
        var compressedBytes = Compress(projectBytes);
        // Checked after compression because the per-entry limit applies to the compressed size.
        ValidateCapacity(existing.Count, currentBytes, compressedBytes.Length, thumbnailPng.Length);
        var envelope = new CustomShapeEnvelope
        {
            Version = CurrentVersion,
            Id = Guid.NewGuid(),
            Name = name.Trim(),
            Category = "custom",
            CreatedAt = DateTimeOffset.UtcNow,
            ModifiedAt = DateTimeOffset.UtcNow,
            Payload = compressedBytes
        };
        var shapePath = GetShapePath(envelope.Id);
        var thumbnailPath = GetThumbnailPath(envelope.Id);
        // The envelope is written first. If the thumbnail write fails, the envelope is removed so
        // no entry remains without its picture.
        await WriteAtomicJsonAsync(shapePath, envelope, cancellationToken);
        try
        {
            await WriteAtomicBytesAsync(thumbnailPath, thumbnailPng, cancellationToken);
        }
        catch
        {
            File.Delete(shapePath);
            throw;
        }
        var summary = ToSummary(envelope, shapePath);
        // Reuses the list read before saving, so the index gains the new entry without a second
        // directory scan.
        await WriteIndexBestEffortAsync(existing.Prepend(summary).ToArray(), cancellationToken);
        return summary;
    }

    public async Task<CadDocument> LoadAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // An unknown id raises InvalidDataException from the size check, not
        // FileNotFoundException.
        var envelope = await ReadEnvelopeAsync(GetShapePath(id), cancellationToken);
        // Decompression is capped at 50 MB before the bytes reach the project loader.
        await using var stream = new MemoryStream(Decompress(envelope.Payload), false);
        return await CadProjectSerializer.LoadAsync(stream, cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var shapePath = GetShapePath(id);
        var thumbnailPath = GetThumbnailPath(id);
        // Only the envelope must exist. File.Delete does not throw for a missing thumbnail.
        if (!File.Exists(shapePath))
        {
            throw new FileNotFoundException("找不到我的形状条目。", shapePath);
        }
        File.Delete(shapePath);
        File.Delete(thumbnailPath);
        // Called only to rewrite the index; its result is discarded.
        await ListAsync(cancellationToken);
    }

    public async Task<CustomShapeSummary> RenameAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100)
        {
            throw new InvalidDataException("我的形状名称必须为 1 到 100 个字符。");
        }
        var path = GetShapePath(id);
        var envelope = await ReadEnvelopeAsync(path, cancellationToken);
        // Only Name and ModifiedAt change; Id, CreatedAt, Category and Payload are kept. The new
        // ModifiedAt moves the entry to the top of the next listing.
        envelope = envelope with { Name = name.Trim(), ModifiedAt = DateTimeOffset.UtcNow };
        await WriteAtomicJsonAsync(path, envelope, cancellationToken);
        var summary = ToSummary(envelope, path);
        await ListAsync(cancellationToken);
        return summary;
    }

    /// <summary>
    /// Copies only the selected objects. Duplicate ids collapse in the set, and any id not found
    /// among the objects makes the counts differ and throws. A null id sequence throws from
    /// ToHashSet.
    /// </summary>
    public static CadDocument CreateNormalizedSnapshot(CadDocument source, IEnumerable<Guid> selectedObjectIds)
    {
        ArgumentNullException.ThrowIfNull(source);
        var ids = selectedObjectIds.ToHashSet();
        var selected = source.Objects.Where(item => ids.Contains(item.Id)).ToArray();
        if (selected.Length == 0 || selected.Length != ids.Count)
        {
            throw new InvalidDataException("保存我的形状需要有效的已选对象。");
        }
        if (CadFrozenRestrictionException.RestrictedOwner(source, ids) is { } restricted)
        {
            throw new CadFrozenRestrictionException(
                restricted.Name,
                restricted.FrozenTemplate?.ManufacturingRestrictions is not { Count: > 0 });
        }
        // This is the midpoint of the union bounding box on each axis. For example, MinimumX -10
        // and MaximumX 30 give X 10, so an object at X 20 is stored at X 10.
        var center = new CadVector3(
            (selected.Min(item => item.Transform.MinimumX) + selected.Max(item => item.Transform.MaximumX)) / 2,
            (selected.Min(item => item.Transform.MinimumY) + selected.Max(item => item.Transform.MaximumY)) / 2,
            (selected.Min(item => item.Transform.MinimumZ) + selected.Max(item => item.Transform.MaximumZ)) / 2);
        var objects = selected.Select(item => item with
        {
            Transform = item.Transform with { Position = item.Position - center }
        }).ToArray();
        // Keeps only groups whose every member is selected; groups that also hold unselected
        // objects are left out.
        var groups = source.Groups.Where(group => group.MemberObjectIds.All(ids.Contains)).ToArray();
        return new CadDocument(
            objects,
            ids,
            CadGroupHierarchy.ReparentRetained(source.Groups, groups));
    }

    /// <summary>
    /// Replaces every object and group id with a fresh Guid through one lookup per kind, so groups
    /// keep their parents and members under the new ids. A group that points at an object or parent
    /// absent from the snapshot throws KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public static CadDocument RehydrateWithNewIds(CadDocument snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // ToDictionary throws on duplicate object ids.
        var objectIds = snapshot.Objects.ToDictionary(static item => item.Id, static _ => Guid.NewGuid());
        var objects = snapshot.Objects.Select(item => item with { Id = objectIds[item.Id] }).ToArray();
        var groupIds = snapshot.Groups.ToDictionary(static group => group.Id, static _ => Guid.NewGuid());
        var groups = snapshot.Groups.Select(group =>
        {
            var hydrated = group with { Id = groupIds[group.Id], ParentGroupId = group.ParentGroupId is { } id ? groupIds[id] : null };
            hydrated = hydrated with { MemberObjectIds = group.MemberObjectIds.Select(id => objectIds[id]).ToArray() };
            return hydrated;
        }).ToArray();
        var hydratedDocument = new CadDocument(
            objects,
            objects.Select(item => item.Id).ToHashSet(),
            groups);
        // Design data is rebuilt rather than copied. Only KnownLimitations survives from the AI
        // context. Entity semantics are kept only for objects in the snapshot, and get new ids
        // with FeatureId cleared. Templates and imports keep every entry but drop references to
        // objects that are not present.
        hydratedDocument = hydratedDocument with { DesignData = snapshot.DesignData is null ? null : new CadDesignArchiveData
        {
            SchemaVersion = 2,
            AiContext = snapshot.DesignData.AiContext is { } aiContext
                ? new CadDesignAiContext(
                    1,
                    1L,
                    Array.Empty<string>(),
                    Array.Empty<CadDesignRequirementLink>(),
                    "",
                    aiContext.KnownLimitations,
                    Array.Empty<CadDesignReferenceAsset>())
                : null,
            DesignSemantics = new CadDesignSemantics
            {
                EntitySemantics = snapshot.DesignData.DesignSemantics.EntitySemantics
                    .Where(x => x.ObjectId is { } id && objectIds.ContainsKey(id))
                    .Select(x => x with
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ObjectId = objectIds[x.ObjectId!.Value],
                        FeatureId = null,
                        Version = 1
                    })
                    .ToArray(),
                Templates = snapshot.DesignData.DesignSemantics.Templates
                    .Select(t => t with
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ObjectIds = t.ObjectIds.Where(objectIds.ContainsKey).Select(id => objectIds[id]).ToArray()
                    })
                    .ToArray(),
                Imports = snapshot.DesignData.DesignSemantics.Imports
                    .Select(t => t with
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ObjectIds = t.ObjectIds.Where(objectIds.ContainsKey).Select(id => objectIds[id]).ToArray()
                    })
                    .ToArray()
            }
        } };
        return hydratedDocument;
    }

    private static async Task<CustomShapeEnvelope> ReadEnvelopeAsync(string path, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // Size is checked before parsing, so empty or oversized files are rejected unread; a
        // missing file gets the same InvalidDataException.
        if (!info.Exists || info.Length <= 0 || info.Length > 29_010_602L)
        {
            throw new InvalidDataException("我的形状条目大小无效。");
        }
        await using var stream = File.OpenRead(path);
        // A JSON null deserializes to null and is rejected here.
        var envelope = await JsonSerializer.DeserializeAsync<CustomShapeEnvelope>(stream, Options, cancellationToken)
            ?? throw new InvalidDataException("我的形状条目内容为空。");
        // Fields missing from the JSON keep the constructor defaults, so an absent version or name
        // fails these checks.
        if (envelope.Version != CurrentVersion || envelope.Id == Guid.Empty ||
            string.IsNullOrWhiteSpace(envelope.Name) || envelope.Payload is null || envelope.Payload.Length > MaximumEntryBytes)
        {
            throw new InvalidDataException("我的形状条目结构无效。");
        }
        return envelope;
    }

    private async Task WriteIndexBestEffortAsync(IReadOnlyList<CustomShapeSummary> summaries, CancellationToken cancellationToken)
    {
        // Only IO and access errors are swallowed; cancellation and serialization errors still
        // reach the caller.
        try
        {
            // The index carries only the Id, Name and CreatedAt of each summary, in the order
            // given.
            await WriteAtomicJsonAsync(_indexPath, summaries.Select(summary => new
            {
                summary.Id,
                summary.Name,
                summary.CreatedAt
            }).ToArray(), cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The per-entry scan is authoritative.
        }
    }

    /// <summary>
    /// Serializes to memory first, so nothing touches disk unless serialization succeeds.
    /// </summary>
    private static async Task WriteAtomicJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        await using var memory = new MemoryStream();
        await JsonSerializer.SerializeAsync(memory, value, Options, cancellationToken);
        await WriteAtomicBytesAsync(path, memory.ToArray(), cancellationToken);
    }

    private static async Task WriteAtomicBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // A unique temporary name beside the target keeps concurrent writers apart, and CreateNew
        // fails rather than overwrite an existing file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flush(true) asks the OS to push the data to the storage device before the file
                // replaces the target.
                stream.Flush(true);
            }
            // Overwrites the target; until this line the previous file stays intact.
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    private static byte[] Compress(byte[] bytes)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the Brotli stream is disposed. Disposing writes the
        // final block, so ToArray must come after this block closes.
        using (var brotli = new BrotliStream(output, CompressionLevel.SmallestSize, true))
        {
            brotli.Write(bytes);
        }
        return output.ToArray();
    }

    private static byte[] Decompress(byte[] bytes)
    {
        return DecompressBounded(bytes, 50 * 1024 * 1024);
    }

    /// <summary>
    /// Reads in 64 KB chunks and throws as soon as the running total would pass maximumBytes. This
    /// way a small payload that expands hugely never grows output past the cap.
    /// </summary>
    internal static byte[] DecompressBounded(byte[] bytes, int maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        using var input = new MemoryStream(bytes, false);
        using var brotli = new BrotliStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = brotli.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }
            // Compared before writing, so output never exceeds maximumBytes; exactly maximumBytes
            // is allowed.
            if (output.Length + read > maximumBytes)
            {
                throw new InvalidDataException("我的形状解压后超过项目安全上限。");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    internal static void ValidateCapacity(int existingEntryCount, long currentBytes, int compressedEntryBytes, int thumbnailBytes)
    {
        if (existingEntryCount < 0 || currentBytes < 0 || compressedEntryBytes < 0 || thumbnailBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(existingEntryCount), "容量计数不能为负数。");
        }
        // A count of 100 already blocks the save, so a 101st entry is refused.
        if (existingEntryCount >= MaximumEntryCount)
        {
            throw new InvalidDataException("我的形状已达到 100 项上限。");
        }
        if (compressedEntryBytes > MaximumEntryBytes)
        {
            throw new InvalidDataException("我的形状单项压缩后超过 20 MB。");
        }
        // System.Text.Json stores the payload as base64, about four bytes per three, plus the
        // thumbnail and a fixed allowance. For example, 3,000,000 compressed bytes and a
        // 100,000-byte thumbnail give 4,000,000 + 100,000 + 4,096 = 4,104,096.
        var saveTransient = (long)Math.Ceiling(compressedEntryBytes * 4d / 3d) + thumbnailBytes + 4 * 1024;
        // Continuing that example, the directory may already hold at most 209,715,200 − 4,104,096
        // = 205,611,104 bytes; equality still passes.
        if (currentBytes > MaximumTotalBytes - saveTransient)
        {
            throw new InvalidDataException("我的形状总存储将超过 200 MB。");
        }
    }

    internal static void ValidateThumbnail(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // At least 24 bytes are needed so the width and height reads below stay in range, and the
        // first eight bytes must match the fixed signature.
        if (bytes.Length is < 24 or > MaximumThumbnailBytes ||
            !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            throw new InvalidDataException("我的形状缩略图必须是 512 KB 内的 PNG。");
        }
        // Width and height are read as big-endian integers at offsets 16 and 20.
        var width = ReadBigEndian(bytes.AsSpan(16, 4));
        var height = ReadBigEndian(bytes.AsSpan(20, 4));
        if (width != 256 || height != 256)
        {
            throw new InvalidDataException("我的形状缩略图必须为 256×256。");
        }
    }

    /// <summary>
    /// Example: the bytes 0, 0, 1, 0 give 256.
    /// </summary>
    private static int ReadBigEndian(ReadOnlySpan<byte> bytes) =>
        (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];

    /// <summary>
    /// Falls back to "custom" for an empty category, and to CreatedAt when ModifiedAt is unset.
    /// </summary>
    private CustomShapeSummary ToSummary(CustomShapeEnvelope envelope, string shapePath) =>
        new(
            envelope.Id,
            envelope.Name,
            string.IsNullOrWhiteSpace(envelope.Category) ? "custom" : envelope.Category,
            envelope.CreatedAt,
            envelope.ModifiedAt == default ? envelope.CreatedAt : envelope.ModifiedAt,
            shapePath,
            GetThumbnailPath(envelope.Id));

    /// <summary>
    /// Paths come from the id alone, written as 32 hex digits without hyphens, so shape names never
    /// reach the file system.
    /// </summary>
    private string GetShapePath(Guid id) => Path.Combine(_directory, id.ToString("N") + ".poloshape");
    private string GetThumbnailPath(Guid id) => Path.Combine(_directory, id.ToString("N") + ".png");

    /// <summary>
    /// The constructor defaults give missing JSON properties non-null values, which
    /// ReadEnvelopeAsync then validates.
    /// </summary>
    private sealed record CustomShapeEnvelope
    {
        public CustomShapeEnvelope()
        {
            Name = "";
            Category = "custom";
            Payload = [];
        }
        /// <summary>
        /// Must equal CurrentVersion, or the entry is rejected on read.
        /// </summary>
        public int Version { get; init; }
        public Guid Id { get; init; }
        public string Name { get; init; }
        public string Category { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset ModifiedAt { get; init; }
        public byte[] Payload { get; init; }
    }
}
