/*
 * Splits a triangle into a quadtree of four children per level and attaches face paints to the
 * resulting leaves. Each step cuts at edge midpoints into three corner children, numbered 0 to 2
 * by the corner they keep, plus a centre child numbered 3, and a leaf is named by its string of
 * digits from the root. EnumerateLeaves either subdivides uniformly and picks one paint per leaf
 * or, when any paint carries a height band, hands the work to MaterialPaintPartition. ResolveLeaf
 * rebuilds a single leaf from its path using the same numbering.
 */
using Brinelor.Desktop.PaintGeometry;

namespace Brinelor.Desktop.Workspace;

public static class WorkspaceFacePaintTessellator
{
    public const int MaximumSubdivisionDepth = 4;

    public static IReadOnlyList<WorkspaceFacePaintTriangle> EnumerateLeaves(
        WorkspacePoint3 first,
        WorkspacePoint3 second,
        WorkspacePoint3 third,
        int depth,
        IReadOnlyList<WorkspaceFacePaint>? paints = null)
    {
        // Depth is clamped to 0–4, so depth 4 gives at most 256 leaves.
        var normalized = Math.Clamp(depth, 0, MaximumSubdivisionDepth);
        if (paints?.Any(paint => paint.HeightBand is not null) == true)
        {
            // Partition points come back as barycentric weights, which Map turns into positions on
            // this triangle; a negative PaintIndex marks a part with no paint.
            return MaterialPaintPartition
                .Resolve(paints.Select(paint => new MaterialPaintPartition.Layer(
                    paint.SubdivisionPath,
                    paint.HeightBand is null ? null : new MaterialPaintPartition.Band(
                        paint.HeightBand.First, paint.HeightBand.Second, paint.HeightBand.Third,
                        paint.HeightBand.Minimum, paint.HeightBand.Maximum))).ToArray(), normalized)
                .Select(part => new WorkspaceFacePaintTriangle(
                    Map(part.First), Map(part.Second), Map(part.Third), part.Path,
                    part.PaintIndex < 0 ? null : paints[part.PaintIndex]))
                .ToArray();
        }
        // Capacity is 4^depth; for example, depth 2 reserves 16 leaves.
        var result = new List<WorkspaceFacePaintTriangle>(1 << (normalized * 2));
        AppendLeaves(first, second, third, normalized, string.Empty, paints ?? Array.Empty<WorkspaceFacePaint>(), result);
        return result;
        WorkspacePoint3 Map(MaterialPaintPartition.Point p) => new(
            p.A * first.X + p.B * second.X + p.C * third.X,
            p.A * first.Y + p.B * second.Y + p.C * third.Y,
            p.A * first.Z + p.B * second.Z + p.C * third.Z);
    }

    public static WorkspaceFacePaintTriangle ResolveLeaf(
        WorkspacePoint3 first,
        WorkspacePoint3 second,
        WorkspacePoint3 third,
        string path,
        WorkspaceFacePaint? paint = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!IsValidPath(path))
            throw new ArgumentException("细分路径只能包含 0～3，且不能超过最大细分层数。", nameof(path));
        var a = first;
        var b = second;
        var c = third;
        // Path "3" yields (ab, bc, ca), the same centre triangle that AppendLeaves labels "3"; an
        // empty path returns the input triangle unchanged.
        foreach (var branch in path)
        {
            var ab = Midpoint(a, b);
            var bc = Midpoint(b, c);
            var ca = Midpoint(c, a);
            (a, b, c) = branch switch
            {
                '0' => (a, ab, ca),
                '1' => (ab, b, bc),
                '2' => (ca, bc, c),
                '3' => (ab, bc, ca),
                _ => throw new InvalidOperationException("已验证的细分路径包含非法分支。"),
            };
        }
        return new WorkspaceFacePaintTriangle(a, b, c, path, paint);
    }

    public static bool IsValidPath(string path) => path is not null
        && path.Length <= MaximumSubdivisionDepth
        && path.All(character => character is >= '0' and <= '3');

    /// <summary>
    /// Returns the longest subdivision path among the paints, or 0 for none; the value is not
    /// clamped here.
    /// </summary>
    public static int ResolveDepth(IEnumerable<WorkspaceFacePaint> paints)
        => paints.Select(paint => paint.SubdivisionPath?.Length ?? 0).DefaultIfEmpty(0).Max();

    private static void AppendLeaves(
        WorkspacePoint3 first,
        WorkspacePoint3 second,
        WorkspacePoint3 third,
        int remainingDepth,
        string path,
        IReadOnlyList<WorkspaceFacePaint> paints,
        ICollection<WorkspaceFacePaintTriangle> result)
    {
        if (remainingDepth == 0)
        {
            // Later paints win: the last paint whose path is a prefix of the leaf path is used. A
            // null or empty path therefore matches every leaf, and a path longer than the leaf
            // path matches none. With paints "" and "1" at depth 2, leaf "13" takes the second
            // paint and leaf "02" takes the first.
            var paint = paints.LastOrDefault(
                paint => path.StartsWith(paint.SubdivisionPath ?? string.Empty, StringComparison.Ordinal));
            result.Add(new WorkspaceFacePaintTriangle(first, second, third, path, paint));
            return;
        }

        var ab = Midpoint(first, second);
        var bc = Midpoint(second, third);
        var ca = Midpoint(third, first);
        AppendLeaves(first, ab, ca, remainingDepth - 1, path + "0", paints, result);
        AppendLeaves(ab, second, bc, remainingDepth - 1, path + "1", paints, result);
        AppendLeaves(ca, bc, third, remainingDepth - 1, path + "2", paints, result);
        AppendLeaves(ab, bc, ca, remainingDepth - 1, path + "3", paints, result);
    }

    private static WorkspacePoint3 Midpoint(WorkspacePoint3 left, WorkspacePoint3 right) => new(
        (left.X + right.X) / 2,
        (left.Y + right.Y) / 2,
        (left.Z + right.Z) / 2);
}
