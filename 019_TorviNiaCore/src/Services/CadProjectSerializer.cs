/*
 * Stores archive resources by content: each resource is identified by the lowercase SHA-256 of the
 * bytes its writer delegate produces, and resources with the same digest are kept once. Callers
 * first Add every resource, which runs the writer once to hash it and charge the budget. WriteTo
 * then runs each writer again into a zip entry named "resources/<digest>" and re-hashes, so every
 * writer must produce identical bytes on both calls. On load, ValidateDirectory checks entry
 * names, counts and declared sizes, and Read checks each entry's full content against its digest.
 * ExactLengthWriteStream enforces each resource's declared length on both write passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

/// <summary>
/// The Write delegate is kept and invoked again at save time, not just at Add.
/// </summary>
internal sealed record CadProjectResource(
    string Hash,
    long Length,
    Action<Stream, CancellationToken> Write);

/// <summary>
/// Caller-supplied budgets are enforced before every resource allocation or extraction write.
/// </summary>
public sealed record CadProjectResourceBudget(
    long MaximumResourceBytes,
    long MaximumExpandedBytes,
    int MaximumEntries)
{
    /// <summary>
    /// MaximumResourceBytes here equals DesktopSourceBytes, which is 256 MiB.
    /// </summary>
    public static CadProjectResourceBudget Default { get; } = new(
        MaximumResourceBytes: 256L * 1024 * 1024,
        MaximumExpandedBytes: 1024L * 1024 * 1024,
        MaximumEntries: 10_000);
    public const int DesktopSourceBytes = 256 * 1024 * 1024;
    public const long DefaultMaximumResourceBytes = DesktopSourceBytes;
    public const long DefaultMaximumExpandedBytes = 1024L * 1024 * 1024;
    public const int DefaultMaximumEntries = 10_000;
    public const int MaximumManifestBytes = 4096;
    public const int MaximumModelBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Added to MaximumExpandedBytes to give MaximumCompressedBytes.
    /// </summary>
    public const long CompressedOverheadBytes = 8L * 1024 * 1024;
    internal IReadOnlyDictionary<string, CadMeshData> ReadbackMeshes { get; init; }

    /// <summary>
    /// When disabled, sources are bounded by the 256 MiB desktop budget.
    /// </summary>
    public bool MobileDesignAssets { get; init; } = true;
    public IReadOnlySet<string> ReaderCapabilities { get; init; }
    public CadDesignExecutors LegacyCacheExecutors { get; init; }
    public CadTemplateProjectHostServices TemplateProjects { get; init; }
    /// <summary>
    /// Gives 50 MiB while MobileDesignAssets is true (the default) and 256 MiB otherwise.
    /// </summary>
    public int MaximumSourceBytes => MobileDesignAssets
        ? 50 * 1024 * 1024
        : DesktopSourceBytes;
    /// <summary>
    /// The 2 GiB default ceiling is what CadProjectReadBudgetTracker measures against, with
    /// HostReservedBytes counted as already used.
    /// </summary>
    public long MaximumAllocationBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    public long HostReservedBytes { get; init; }
    public long MaximumCompressedBytes =>
        checked(MaximumExpandedBytes + CompressedOverheadBytes);

    /// <summary>
    /// Requires positive resource bytes, expanded bytes of at least the resource limit, 1 to 100000
    /// entries, room for CompressedOverheadBytes below long.MaxValue (so MaximumCompressedBytes
    /// cannot overflow), a positive allocation ceiling, and host reserved bytes within 0 and that
    /// ceiling. Every failure is reported under the name MaximumResourceBytes.
    /// </summary>
    public void Validate()
    {
        if (MaximumResourceBytes <= 0 || MaximumExpandedBytes < MaximumResourceBytes ||
            MaximumEntries is < 1 or > 100_000 ||
            MaximumExpandedBytes > long.MaxValue - CompressedOverheadBytes || MaximumAllocationBytes <= 0 ||
            HostReservedBytes < 0 || HostReservedBytes > MaximumAllocationBytes)
            throw new ArgumentOutOfRangeException(nameof(MaximumResourceBytes));
    }
}

/// <summary>
/// Owns digest verification and the hard expanded-byte budget for all archive resources.
/// </summary>
internal sealed class CadProjectResourceArchive
{
    private readonly CadProjectResourceBudget _budget;
    /// <summary>
    /// Sum of the lengths of distinct stored resources only; duplicates add nothing.
    /// </summary>
    private long _expandedBytes;
    private readonly Dictionary<string, CadProjectResource> _resources =
        new(StringComparer.Ordinal);

    internal CadProjectResourceArchive(CadProjectResourceBudget budget)
    {
        budget.Validate();
        _budget = budget;
    }

    /// <summary>
    /// The writer is run into a hashing chain that ends at Stream.Null, so the digest is known
    /// before anything is stored.
    /// </summary>
    internal string Add(long length, Action<Stream, CancellationToken> write, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(write);
        cancellationToken.ThrowIfCancellationRequested();
        if (length < 0 || length > _budget.MaximumResourceBytes)
            throw new InvalidDataException("工程单资源超过内存预算。");
        using var sha256 = SHA256.Create();
        using var hashing = new CryptoStream(Stream.Null, sha256, CryptoStreamMode.Write, leaveOpen: true);
        using var limited = new ExactLengthWriteStream(hashing, length);
        using (var buffered = new BufferedStream(limited, 65536))
        {
            write(buffered, cancellationToken);
            // The order matters: the flush pushes buffered bytes through, Complete rejects a short
            // write, and FlushFinalBlock finishes the hash so sha256.Hash can be read.
            buffered.Flush();
            limited.Complete();
            hashing.FlushFinalBlock();
        }
        var hash = Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
        // A repeated digest with the same length returns the existing hash without touching the
        // entry or expanded-byte budgets. The same digest with a different length is treated as a
        // conflict.
        if (_resources.TryGetValue(hash, out var existing))
        {
            if (existing.Length != length)
                throw new InvalidDataException("工程资源摘要冲突。");
            return hash;
        }
        // The entry and expanded-byte limits are checked only after hashing, so the writer has
        // already run even for a resource that gets rejected.
        if (_resources.Count >= _budget.MaximumEntries || length > _budget.MaximumExpandedBytes - _expandedBytes)
            throw new InvalidDataException("工程解压资源累计超过内存预算。");
        _resources.Add(hash, new CadProjectResource(hash, length, write));
        _expandedBytes += length;
        return hash;
    }

    internal void WriteTo(ZipArchive archive, CancellationToken cancellationToken)
    {
        // Sorting by digest makes the entry order independent of the order in which resources were
        // added.
        foreach (var resource in _resources.Values.OrderBy(item => item.Hash, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = archive.CreateEntry(PathFor(resource.Hash), CompressionLevel.Optimal);
            using var target = entry.Open();
            using var sha256 = SHA256.Create();
            using var hashing = new CryptoStream(target, sha256, CryptoStreamMode.Write, leaveOpen: true);
            using (var limited = new ExactLengthWriteStream(hashing, resource.Length))
            using (var buffered = new BufferedStream(limited, 65536))
            {
                resource.Write(buffered, cancellationToken);
                buffered.Flush();
                limited.Complete();
                hashing.FlushFinalBlock();
            }
            // If the second run of the writer produced different bytes, the digests differ and the
            // save fails instead of writing a mismatched entry.
            if (!Convert.ToHexString(sha256.Hash!).Equals(resource.Hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("工程资源在保存期间变化，未生成一致快照。");
        }
    }

    /// <summary>
    /// The read delegate gets a buffered, hashing stream and the entry's declared length. Its
    /// result is returned only if the stream is then at its end and the digest matches.
    /// </summary>
    internal static T Read<T>(ZipArchive archive, string hash, CadProjectResourceBudget budget,
        Func<Stream, long, T> read, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(hash);
        var entry = archive.GetEntry(path)
            ?? throw new InvalidDataException("工程缺少引用资源。");
        if (entry.Length < 0 || entry.Length > budget.MaximumResourceBytes)
            throw new InvalidDataException("工程资源超过读取预算。");
        using var stream = entry.Open();
        using var sha256 = SHA256.Create();
        using var hashing = new CryptoStream(stream, sha256, CryptoStreamMode.Read);
        using var buffered = new BufferedStream(hashing, 65536);
        var result = read(buffered, entry.Length);
        cancellationToken.ThrowIfCancellationRequested();
        // Leftover bytes are rejected; this also makes sure the digest below covers the whole
        // entry.
        if (buffered.ReadByte() != -1)
            throw new InvalidDataException("工程资源读取未消费完整内容。");
        if (!Convert.ToHexString(sha256.Hash!).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("工程资源摘要校验失败。");
        return result;
    }

    /// <summary>
    /// Allows up to MaximumEntries resource entries plus the metadata entries. Every name must be a
    /// metadata name or a canonical resource path, declared sizes must fit the expanded-byte budget
    /// in total, and every metadata name must be present.
    /// </summary>
    internal static void ValidateDirectory(ZipArchive archive, CadProjectResourceBudget budget,
        IReadOnlySet<string> metadataEntries)
    {
        budget.Validate();
        long expanded = 0;
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (archive.Entries.Count > budget.MaximumEntries + metadataEntries.Count)
            throw new InvalidDataException("工程资源条目过多。");
        foreach (var entry in archive.Entries)
        {
            if (!names.Add(entry.FullName))
                throw new InvalidDataException("工程包含重复资源路径。");
            // A resource path must be "resources/" plus exactly 64 characters that survive the
            // round trip through PathFor, which rules out uppercase or non-hex digests.
            if (!metadataEntries.Contains(entry.FullName) && !(
                    entry.FullName.StartsWith("resources/", StringComparison.Ordinal) &&
                    entry.FullName.Length == "resources/".Length + 64 &&
                    PathFor(entry.FullName["resources/".Length..]) == entry.FullName))
                throw new InvalidDataException("工程包含非法资源路径。");
            // ZipArchiveEntry.Length is the declared uncompressed size; subtracting from the
            // budget keeps the running total from overflowing.
            if (entry.Length < 0 || entry.Length > budget.MaximumResourceBytes ||
                entry.Length > budget.MaximumExpandedBytes - expanded)
                throw new InvalidDataException("工程解压预算超限。");
            expanded += entry.Length;
        }
        if (!metadataEntries.All(names.Contains))
            throw new InvalidDataException("工程缺少必要元数据。");
    }

    /// <summary>
    /// The canonical form is 64 lowercase hex characters, which matches the ToLowerInvariant
    /// digests produced by Add.
    /// </summary>
    private static string PathFor(string hash)
    {
        if (hash is null || hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c) || char.IsUpper(c)))
            throw new InvalidDataException("工程资源引用不是规范摘要。");
        return "resources/" + hash;
    }

    /// <summary>
    /// Pass-through write stream that refuses to go past the declared length; Complete reports a
    /// short write.
    /// </summary>
    private sealed class ExactLengthWriteStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _expected;
        private long _written;

        public ExactLengthWriteStream(Stream inner, long expected)
        {
            _inner = inner;
            _expected = expected;
        }

        internal void Complete()
        {
            if (_written != _expected)
                throw new InvalidDataException("工程资源实际长度不一致。");
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // An overlong write throws before any of its bytes reach the inner stream, and the
            // check uses subtraction to avoid overflow.
            if (buffer.Length > _expected - _written)
                throw new InvalidDataException("工程资源写入超过声明长度。");
            _inner.Write(buffer);
            _written += buffer.Length;
        }

        public override void Flush() => _inner.Flush();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;
        public override long Position { get => _written; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
