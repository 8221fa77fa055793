/*
 * Keeps a modeling catalog cache as indented JSON files under one root directory, one file per
 * key. Writes validate the envelope, reject output over 4 MB, write to a random temporary file and
 * then move it onto the destination. Reads apply the same size cap and validation, and mark the
 * result stale when it is older than the caller's maximum age.
 */
using System.Text.Json;

namespace PriraFen.Modeling.Cache;

public sealed class ModelingCatalogCacheStore
{
    /// <summary>
    /// Size cap of 4,194,304 bytes, checked on the serialized bytes when writing and on the file
    /// length before reading.
    /// </summary>
    private const int MaximumBytes = 4 * 1024 * 1024;
    private readonly string _root;

    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        MaxDepth = 64
    };

    public ModelingCatalogCacheStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Stored as a full path so the prefix check in ResolvePath compares normalized paths.
        _root = Path.GetFullPath(root);
    }

    public async Task WriteAsync(ModelingCatalogCacheKey key, ModelingCatalogCacheEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(envelope);
        ValidateEnvelope(envelope);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, _options);
        if (bytes.Length > MaximumBytes)
        {
            throw new InvalidDataException("建模目录缓存超过 4 MB 安全上限。");
        }

        Directory.CreateDirectory(_root);
        var destination = ResolvePath(key);
        var temporary = Path.Combine(_root, $".{Guid.NewGuid():N}.part");
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            // The destination is replaced only after the full content has been written.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes leftovers
            // from a failed or cancelled write.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    public async Task<ModelingCatalogCacheReadResult?> ReadAsync(ModelingCatalogCacheKey key,
        TimeSpan maximumAge, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(key);
        // A missing file returns null, while an oversized, empty or invalid file throws.
        if (!File.Exists(path)) return null;
        var info = new FileInfo(path);
        if (info.Length > MaximumBytes)
            throw new InvalidDataException("建模目录缓存超过 4 MB 安全上限。");
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<ModelingCatalogCacheEnvelope>(bytes, _options)
            ?? throw new InvalidDataException("建模目录缓存为空。");
        ValidateEnvelope(envelope);
        // For example, data collected 10 minutes ago with a maximum age of 5 minutes gives stale =
        // true, and the envelope is still returned.
        var stale = DateTimeOffset.UtcNow - envelope.CollectedAt.ToUniversalTime() > maximumAge;
        return new ModelingCatalogCacheReadResult(envelope, stale);
    }

    private string ResolvePath(ModelingCatalogCacheKey key)
    {
        var path = Path.GetFullPath(Path.Combine(_root, key.ToFileName()));
        // The appended separator makes a sibling such as "cache2" fail against root "cache". The
        // comparison ignores case.
        if (!path.StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("建模目录缓存路径越界。");
        return path;
    }

    private static void ValidateEnvelope(ModelingCatalogCacheEnvelope envelope)
    {
        // Requires a positive schema version, at most 64 categories, at most 500 templates in
        // total and a 64-character hex SHA-256 string.
        if (envelope.SchemaVersion <= 0 || envelope.Categories.Count > 64 ||
            envelope.Categories.Sum(item => item.Templates.Count) > 500 ||
            envelope.ResponseSha256.Length != 64 ||
            !envelope.ResponseSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("建模目录缓存元数据无效。");
    }
}
