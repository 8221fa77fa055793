/*
 * Merges per-key arrays of line points from several parts into one array per key, in two passes.
 * The first pass counts and validates points and estimates memory. The second allocates each array
 * once and copies the parts in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brinelor.Desktop.App.Services;

/// <summary>将多段线一次性写入同一几何数组，避免逐段合并复制。</summary>
internal static class PreviewLineGeometryComposer
{
    internal static Dictionary<TKey, Vector3[]> Combine<TKey>(
        IReadOnlyList<IReadOnlyDictionary<TKey, Vector3[]>> parts,
        System.Threading.CancellationToken token,
        Action<long>? allocationCheck = null) where TKey : notnull
    {
        token.ThrowIfCancellationRequested();
        var totals = new Dictionary<TKey, int>();
        foreach (var (key, points) in parts.SelectMany(part => part))
        {
            token.ThrowIfCancellationRequested();
            // Points are endpoint pairs, so an odd count is rejected.
            if ((points.Length & 1) != 0) throw new System.IO.InvalidDataException("独立走线必须包含成对端点。");
            checked { totals[key] = totals.GetValueOrDefault(key) + points.Length; }
        }
        // Each point is three floats (12 bytes), plus 128 bytes per key, so two keys with 1,000
        // points in total give 12,256 bytes.
        var predictedBytes = checked(totals.Values.Sum(count => (long)count) * sizeof(float) * 3L
                                     + totals.Count * 128L);
        // Before any array is allocated, the estimate goes to the caller's check if one is given,
        // otherwise to a default load policy.
        if (allocationCheck is null)
            new Brinelor.Desktop.Workspace.ModelLoadPolicy().EnsureAvailable(predictedBytes, 0);
        else
            allocationCheck(predictedBytes);
        token.ThrowIfCancellationRequested();
        var combined = totals.ToDictionary(pair => pair.Key, pair => new Vector3[pair.Value]);
        var cursors = new Dictionary<TKey, int>();
        foreach (var (key, points) in parts.SelectMany(part => part))
        {
            token.ThrowIfCancellationRequested();
            var start = cursors.GetValueOrDefault(key);
            points.CopyTo(combined[key], start);
            cursors[key] = start + points.Length;
        }
        token.ThrowIfCancellationRequested();
        return combined;
    }
}
