/*
 * Keeps built geometry in a least-recently-used cache bounded by a byte budget. The dictionary
 * finds nodes by key, and the linked list keeps usage order with the eldest first. A hit moves its
 * node to the end, and an insert evicts from the front until the new value fits.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Exact-key geometry retention. Selecting another map range is an O(1) hash
/// lookup while the byte budget evicts the least recently used mesh.
/// </summary>
internal sealed class PreviewGeometryCache<TKey, TValue> where TKey : notnull
{
    private readonly long _maximumBytes;
    private readonly Func<TValue, long> _measure;
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Bytes)>> _entries;
    private readonly LinkedList<(TKey Key, TValue Value, long Bytes)> _usage;

    public PreviewGeometryCache(long maximumBytes, Func<TValue, long> measure)
    {
        _maximumBytes = maximumBytes;
        _measure = measure;
        _entries = [];
        _usage = new();
    }

    public long RetainedBytes { get; private set; }

    public TValue GetOrCreate(TKey key, Func<TValue> build,
        System.Threading.CancellationToken token, out bool reused)
    {
        token.ThrowIfCancellationRequested();
        if (_entries.TryGetValue(key, out var existing))
        {
            _usage.Remove(existing);
            _usage.AddLast(existing);
            reused = true;
            return existing.Value.Value;
        }

        var value = build();
        // If cancellation comes after building, the new value is dropped without being cached.
        token.ThrowIfCancellationRequested();
        var bytes = _measure(value);
        if (bytes < 0) throw new InvalidOperationException("几何缓存字节数不能为负数。");
        reused = false;
        // A value larger than the whole budget is returned uncached and evicts nothing.
        if (bytes > _maximumBytes) return value;
        // Take a budget of 100 with 80 retained (an older 50 and a newer 30) and a new value of
        // 40. Only the 50 is evicted, and 70 bytes stay retained.
        while (RetainedBytes > _maximumBytes - bytes && _usage.First is { } eldest)
        {
            _usage.RemoveFirst();
            _entries.Remove(eldest.Value.Key);
            RetainedBytes -= eldest.Value.Bytes;
        }
        var node = _usage.AddLast((key, value, bytes));
        _entries.Add(key, node);
        RetainedBytes += bytes;
        return value;
    }

    public void Clear()
    {
        _entries.Clear();
        _usage.Clear();
        RetainedBytes = 0;
    }
}
