/*
 * Stores a set of triangle indices compactly as flat [start, length] pairs of consecutive runs.
 * Encode and Decode convert between index sets and runs, and Count sums the run lengths. Validate
 * checks that runs are ordered, non-overlapping and within the mesh's triangle count.
 * ValidateSubset additionally requires every engraved triangle to lie inside the accent runs.
 */
using System.IO;

namespace TorviNia.Core.Templates;

/// <summary>
/// 生成网格的强调三角形字段（F04 §3.4）。
///
/// 索引格式：成对的 [startTri, runLength]，升序、不重叠。
/// </summary>
public static class TemplateAccentTriangles
{
    public const int MaximumRanges = 500_000;

    public static int[] Encode(IEnumerable<int> triangles)
    {
        ArgumentNullException.ThrowIfNull(triangles);
        // Duplicates and input order do not matter. For example, {5, 3, 4, 9, 4} sorts to 3, 4, 5,
        // 9 and encodes as [3, 3, 9, 1].
        var ordered = triangles.Distinct().Order().ToArray();
        var ranges = new List<int>();
        var i = 0;
        while (i < ordered.Length)
        {
            var start = ordered[i];
            var length = 1;
            while (i + length < ordered.Length && ordered[i + length] == start + length) length++;
            ranges.Add(start);
            ranges.Add(length);
            i += length;
        }
        return ranges.ToArray();
    }

    public static IEnumerable<int> Decode(IReadOnlyList<int> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        // A trailing unpaired element is ignored, and a run with a length of zero or less yields
        // nothing.
        for (var i = 0; i + 1 < ranges.Count; i += 2)
            for (var k = 0; k < ranges[i + 1]; k++) yield return ranges[i] + k;
    }

    public static int Count(IReadOnlyList<int> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        var sum = 0;
        for (var i = 1; i < ranges.Count; i += 2) sum += ranges[i];
        return sum;
    }

    public static void Validate(IReadOnlyList<int>? ranges, int triangleCount)
    {
        if (ranges is null) return;
        // 1,000,000 ints is 500,000 pairs, which matches MaximumRanges.
        if (ranges.Count % 2 != 0 || ranges.Count > 1_000_000)
            throw new InvalidDataException("强调三角形区间损坏。");
        var next = 0;
        for (var i = 0; i < ranges.Count; i += 2)
        {
            var start = ranges[i];
            var length = ranges[i + 1];
            // Because next starts at 0, negative starts are rejected. A run that begins exactly
            // where the previous one ended is allowed, and the long cast keeps start + length from
            // wrapping.
            if (start < next || length < 1 || (long)start + length > triangleCount)
                throw new InvalidDataException("强调三角形区间越界或无序。");
            next = start + length;
        }
    }

    public static void ValidateSubset(IReadOnlyList<int>? subset, IReadOnlyList<int>? ranges, int triangleCount)
    {
        if (subset is null) return;
        Validate(subset, triangleCount);
        // Engraved runs require accent runs to exist.
        if (ranges is null) throw new InvalidDataException("凹刻三角形没有对应的强调三角形。");
        var all = Decode(ranges).ToHashSet();
        if (Decode(subset).Any(triangle => !all.Contains(triangle)))
            throw new InvalidDataException("凹刻三角形不在强调三角形范围内。");
    }

    public static int[]? EncodeSubset(IReadOnlyCollection<int> engraved)
    {
        ArgumentNullException.ThrowIfNull(engraved);
        // An empty set returns null, which ValidateSubset accepts as having no engraved triangles.
        return engraved.Count == 0 ? null : Encode(engraved);
    }
}
