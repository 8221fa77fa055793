/*
 * Groups appended preview segments into blocks of 4096, keeps recently used blocks in memory under
 * a byte budget, and writes the least recently used ones to a temporary file with a SHA-256 hash
 * so they can be reloaded on demand. Writers call Append repeatedly and then Seal, and reads
 * through Slice views are rejected until Seal. Every block except possibly the last is full, so
 * segment i lives in block i / 4096 at offset i % 4096. The owner's Dispose and each read lease
 * share one reference count, and the file and memory are released only when that count reaches
 * zero.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.Slicing;

internal sealed class GCodeSegmentStore : IDisposable
{
    const int BlockCapacity = 4096;
    /// <summary>
    /// Limit on total bytes written to the cache file; WriteBlock throws when another block would
    /// push the total past 8 GiB.
    /// </summary>
    const long MaximumCacheBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>
    /// Estimated bytes allowed for in-memory blocks; Evict drops blocks until the total is under
    /// this, but always keeps at least one.
    /// </summary>
    private readonly long _residentBudget;
    /// <summary>
    /// One entry per block in block order; an Offset of -1 means the block has not yet been written
    /// to disk.
    /// </summary>
    private readonly List<BlockLocation> _locations = [];
    private readonly Dictionary<int, Block> _resident = [];
    /// <summary>
    /// Recency order of resident blocks, with the least recently used first; _lruNodes gives direct
    /// access to each node so Touch need not search the list.
    /// </summary>
    private readonly LinkedList<int> _lru = new();
    private readonly Dictionary<int, LinkedListNode<int>> _lruNodes = [];
    private readonly List<GCodePreviewSegment> _pending = new(BlockCapacity);
    /// <summary>
    /// Interns command and object strings within the pending block, so repeated text shares one
    /// instance and FlushPending counts each distinct string once.
    /// </summary>
    private readonly Dictionary<string, string> _pendingStrings = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    private FileStream? _file;
    private long _residentBytes;
    private long _diskBytes;
    /// <summary>
    /// Starts at 1 for the owner; each read lease adds one.
    /// </summary>
    private int _references = 1;
    private bool _ownerReleased;
    private bool _sealed;
    private bool _closed;

    public GCodeSegmentStore(int residentSegmentBudget)
    {
        // For example, 100,000 segments give 25.6 MB, which is inside the range, while 1,000
        // segments give 256,000 bytes and are raised to the 2 MiB floor.
        _residentBudget = Math.Clamp((long)residentSegmentBudget * 256, 2L * 1024 * 1024,
            128L * 1024 * 1024);
        GCodePreviewStorageDiagnostics.Track(this);
    }

    internal bool IsClosed => Volatile.Read(ref _closed);

    internal bool TryCaptureResources(out GCodePreviewStorageResources resources)
    {
        lock (_sync)
        {
            // The second value counts references other than the owner's: with the owner alive and
            // two leases, 3 - 1 = 2, and after the owner releases, 2 - 0 = 2.
            resources = _closed
                ? new GCodePreviewStorageResources(0, 0, 0, 0, 0)
                : new GCodePreviewStorageResources(1, _references - (_ownerReleased ? 0 : 1),
                    _residentBytes, _diskBytes, _file is null ? 0 : 1);
            return !_closed;
        }
    }

    public int Count { get; private set; }
    internal string? CacheFilePath => _file?.Name;

    public GCodeStorageStatistics Statistics
    {
        get
        {
            lock (_sync)
                return new(Count, _locations.Count, _residentBytes,
                    _diskBytes, _file is not null);
        }
    }

    public void Append(GCodePreviewSegment segment, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_sealed) throw new InvalidOperationException("轨迹数据已封存。");
        // Caps the store at 100 million segments.
        if (Count == 100_000_000) throw new InvalidDataException("G-code 运动段数超过完整预览的结构上限。");
        // Replaces the two strings with the shared instance from _pendingStrings, so identical
        // text in a block is stored once.
        _pending.Add(segment with
        {
            SourceCommand = Share(segment.SourceCommand),
            ObjectName = Share(segment.ObjectName)
        }); Count++;
        if (_pending.Count == BlockCapacity) FlushPending();
    }

    /// <summary>
    /// Writes out the partial last block and flushes the file; after this, Append throws and reads
    /// are allowed.
    /// </summary>
    public void Seal()
    { FlushPending(); _file?.Flush(); _sealed = true; }

    public IReadOnlyList<GCodePreviewSegment> Slice(int start, int count)
    {
        // Comparing start with Count - count avoids overflowing start + count. For example, with
        // Count 10, start 8 and count 3, 8 > 7 throws.
        if (start < 0 || count < 0 || start > Count - count) throw new ArgumentOutOfRangeException(nameof(count));
        // Returns a lazy view; segments are loaded from blocks on each access, not copied here.
        return new SegmentRange(this, start, count);
    }

    public IDisposable AcquireReadLease()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            _references++;
            return new ReadLease(this);
        }
    }

    private void FlushPending()
    {
        if (_pending.Count == 0) return;
        // Size estimate is 176 bytes per segment plus 32 bytes and 2 per character for each
        // distinct string. For example, 4096 segments and two 10-character strings give 720,896 +
        // 104 = 721,000.
        long bytes = checked(_pending.Count * 176L +
            _pendingStrings.Keys.Sum(text => 32L + text.Length * 2));
        var block = new Block([.. _pending], bytes); int index = _locations.Count;
        // A new block starts resident, with a placeholder location that has offset -1; it is
        // written to disk only when evicted.
        _locations.Add(new(-1, 0, [])); _resident.Add(index, block); Touch(index);
        // Passing the new block's index to Evict keeps it from being the one dropped.
        _residentBytes += bytes; _pending.Clear(); _pendingStrings.Clear(); Evict(index);
    }

    private void Touch(int index)
    {
        // Returns early when the block is already the most recent.
        if (_lru.Last?.Value == index) return;
        if (_lruNodes.TryGetValue(index, out LinkedListNode<int>? node))
        { _lru.Remove(node); _lru.AddLast(node); return; }
        _lruNodes[index] = _lru.AddLast(index);
    }

    private void Evict(int keep)
    {
        while (_residentBytes > _residentBudget && _resident.Count > 1)
        {
            int victim = _lru.First!.Value;
            // If the oldest block is the protected one, it moves to the back; because more than
            // one block is resident, another block then comes first.
            if (victim == keep) { Touch(victim); continue; }
            Block block = _resident[victim];
            // Blocks never change after flushing, so a block already on disk is dropped without
            // being rewritten.
            if (_locations[victim].Offset < 0) WriteBlock(victim, block);
            _residentBytes -= block.EstimatedBytes;
            _resident.Remove(victim); _lru.RemoveFirst(); _lruNodes.Remove(victim);
        }
    }

    private void WriteBlock(int index, Block block)
    {
        using var payload = new MemoryStream();
        using (var writer = new BinaryWriter(payload, Encoding.UTF8, leaveOpen: true))
        {
            // Layout: version 1, segment count, a table of distinct strings, then fixed fields for
            // each segment, with each string stored as its index in the table.
            writer.Write(1); writer.Write(block.Segments.Length);
            string[] strings = block.Segments.SelectMany(segment =>
                new[] { segment.SourceCommand, segment.ObjectName }).Distinct(StringComparer.Ordinal).ToArray();
            writer.Write(strings.Length); var map = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < strings.Length; i++) { writer.Write(strings[i]); map.Add(strings[i], i); }
            foreach (GCodePreviewSegment segment in block.Segments)
            {
                writer.Write(segment.X1); writer.Write(segment.Y1); writer.Write(segment.X2);
                writer.Write(segment.Y2); writer.Write(segment.Speed);
                writer.Write((int)segment.Feature); writer.Write(segment.ToolIndex);
                writer.Write(segment.HotendTemperatureCelsius); writer.Write(segment.FanPercent);
                writer.Write(segment.ExtrusionDeltaMillimeters);
                writer.Write(segment.CommandedMoveTimeSeconds);
                writer.Write(segment.LineWidthMillimeters);
                writer.Write(segment.ExtrusionHeightMillimeters);
                writer.Write(segment.PrintAccelerationMillimetersPerSecondSquared);
                writer.Write(segment.PrintJerkMillimetersPerSecond);
                writer.Write(segment.PressureAdvance);
                writer.Write(segment.SourceLineNumber);
                writer.Write(map[segment.SourceCommand]);
                writer.Write(map[segment.ObjectName]);
                writer.Write(segment.SourceCommandSegmentIndex);
                writer.Write(segment.Z1); writer.Write(segment.Z2);
            }
        }
        // Checks the quota before any file is created or written.
        if (_diskBytes + payload.Length > MaximumCacheBytes)
            throw new InvalidDataException("完整 G-code 预览缓存超过磁盘配额。");
        if (_file is null)
        {
            string directory = Path.Combine(Path.GetTempPath(), "Brinelor Desktop Global",
                "gcode-preview-cache");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory,
                $"segments-{Environment.ProcessId}-{Guid.NewGuid():N}.bin");
            // The file deletes itself on close; on non-Windows systems the path is also unlinked
            // at once, and the open handle keeps the data. If the unlink fails, the stream is
            // disposed and _file reset before rethrowing.
            _file = new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536,
                FileOptions.DeleteOnClose | FileOptions.RandomAccess);
            if (!OperatingSystem.IsWindows())
                try { File.Delete(path); }
                catch { _file.Dispose(); _file = null; throw; }
        }
        // Requires room for the payload plus 256 MiB of headroom on the cache file's drive.
        var drive = new DriveInfo(Path.GetPathRoot(_file.Name)!);
        long free = drive.AvailableFreeSpace;
        if (free < payload.Length + 256L * 1024 * 1024)
            throw new IOException("磁盘余量不足以保留完整 G-code 预览，请释放空间后重试。");
        // GetBuffer can be longer than the written data, so only the first length bytes are hashed
        // and written.
        byte[] buffer = payload.GetBuffer(); int length = checked((int)payload.Length);
        // Each block is appended at the current end of the file.
        long offset = _file.Length; _file.Position = offset;
        _file.Write(buffer.AsSpan(0, length));
        _locations[index] = new BlockLocation(offset, length,
            SHA256.HashData(buffer.AsSpan(0, length)));
        _diskBytes += length;
    }

    private GCodePreviewSegment Read(int index)
    {
        // The unsigned cast also rejects negative indexes.
        if ((uint)index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
        return ReadBlock(index / BlockCapacity).Segments[index % BlockCapacity];
    }

    private Block ReadBlock(int blockIndex)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            // Reading an unsealed store throws, since the last block may still be pending.
            if (!_sealed || (uint)blockIndex >= _locations.Count) throw new ArgumentOutOfRangeException(nameof(blockIndex));
            if (!_resident.TryGetValue(blockIndex, out Block? block))
            {
                BlockLocation location = _locations[blockIndex];
                var bytes = new byte[location.Length];
                _file!.Position = location.Offset; _file.ReadExactly(bytes);
                // Checks the hash before parsing, so a corrupted block fails here rather than
                // producing bad segments.
                if (!SHA256.HashData(bytes).AsSpan().SequenceEqual(location.Sha256))
                    throw new InvalidDataException("G-code 预览缓存校验失败。");
                using var memory = new MemoryStream(bytes, writable: false);
                using var reader = new BinaryReader(memory, Encoding.UTF8);
                if (reader.ReadInt32() != 1) throw new InvalidDataException("G-code 缓存版本无效。");
                int count = reader.ReadInt32(); int stringCount = reader.ReadInt32();
                // A valid block has 1 to 4096 segments and at most two strings per segment.
                if (count is < 1 or > BlockCapacity || stringCount < 0 || stringCount > count * 2)
                    throw new InvalidDataException("G-code 缓存块结构无效。");
                var strings = new string[stringCount];
                for (int index = 0; index < strings.Length; index++) strings[index] = reader.ReadString();
                var segments = new GCodePreviewSegment[count];
                for (int index = 0; index < count; index++)
                    segments[index] = new(reader.ReadDouble(), reader.ReadDouble(),
                        reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(),
                        (GCodeFeatureKind)reader.ReadInt32(), reader.ReadInt32(),
                        reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(),
                        reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(),
                        reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(),
                        reader.ReadInt32(), strings[reader.ReadInt32()],
                        strings[reader.ReadInt32()], reader.ReadInt32(), reader.ReadDouble(),
                        reader.ReadDouble());
                // Uses the same estimate as FlushPending, so adding and evicting blocks adjust
                // _residentBytes by matching amounts.
                block = new Block(segments, checked(count * 176L +
                    strings.Sum(text => 32L + text.Length * 2)));
                _resident.Add(blockIndex, block); _residentBytes += block.EstimatedBytes;
            }
            // Passing blockIndex to Evict keeps the block being returned resident while others are
            // evicted.
            Touch(blockIndex); Evict(blockIndex); return block;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeated Dispose calls release the owner's reference only once.
            if (_ownerReleased) return;
            _ownerReleased = true; Release();
        }
    }

    private void Release()
    {
        lock (_sync)
        {
            // Only the last reference closes the file and clears memory; any release after that
            // finds the store closed.
            if (--_references != 0) return;
            _closed = true;
            _file?.Dispose(); _resident.Clear();
            _pending.Clear();
            _pendingStrings.Clear();
            _residentBytes = 0;
        }
    }

    private sealed class ReadLease(GCodeSegmentStore owner) : IDisposable
    {
        private GCodeSegmentStore? _owner = owner;
        /// <summary>
        /// The exchange makes the lease release once, even if Dispose is called repeatedly or at
        /// the same time.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }

    private string Share(string text)
    {
        // Returns the first instance stored for equal text.
        if (_pendingStrings.TryGetValue(text, out string? existing)) return existing;
        _pendingStrings.Add(text, text); return text;
    }

    private sealed record Block(GCodePreviewSegment[] Segments, long EstimatedBytes);

    private sealed class SegmentRange(GCodeSegmentStore owner, int start, int count)
        : IReadOnlyList<GCodePreviewSegment>
    {
        public int Count => count;

        public GCodePreviewSegment this[int index]
        {
            get
            {
                if ((uint)index >= count) throw new ArgumentOutOfRangeException(nameof(index));
                // Each indexed access takes the lock and may load a block from disk; it holds no
                // lease.
                return owner.Read(checked(start + index));
            }
        }

        /// <summary>
        /// Holds a read lease for the whole enumeration, so the store stays open even if the owner
        /// disposes it meanwhile. It yields one block at a time.
        /// </summary>
        public IEnumerator<GCodePreviewSegment> GetEnumerator()
        {
            using IDisposable lease = owner.AcquireReadLease();
            int end = checked(start + count);
            for (int index = start; index < end;)
            {
                Block block = owner.ReadBlock(index / BlockCapacity);
                int offset = index % BlockCapacity;
                // For example, with start 4000 and count 200, the first pass takes min(96, 200) =
                // 96 and the next pass, at offset 0, takes min(4096, 104) = 104.
                int take = Math.Min(block.Segments.Length - offset, end - index);
                for (int current = 0; current < take; current++) yield return block.Segments[offset + current];
                index += take;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed record BlockLocation(long Offset, int Length, byte[] Sha256);
}
