/*
 * Builds a bounding-box tree over triangles given as three parallel corner arrays, then returns
 * candidate face indices for box and ray queries. Build splits a shared permutation array at the
 * median center along the longest axis until a node holds at most 16 faces. Each Node owns one
 * contiguous Start/Count range of that array. Both queries prune nodes whose boxes miss and return
 * every face of each leaf they reach. Results are matches by bounding box, not exact hits.
 */
using System.Numerics;

namespace Brinelor.Desktop.Workspace;

public sealed class FaceSpatialIndex
{
    private readonly Vector3[] _minimum;
    private readonly Vector3[] _maximum;
    /// <summary>
    /// Permutation of face indices, reordered in place while the tree is built. Leaves cover
    /// disjoint ranges of it, so each face is reported at most once per query.
    /// </summary>
    private readonly int[] _indices;
    private readonly Node _root;

    public FaceSpatialIndex(Vector3[] first, Vector3[] second, Vector3[] third, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(third);
        if (first.Length != second.Length || first.Length != third.Length)
            throw new ArgumentException("三角面顶点数组长度必须一致。");
        _minimum = new Vector3[first.Length];
        _maximum = new Vector3[first.Length];
        _indices = Enumerable.Range(0, first.Length).ToArray();
        for (var face = 0; face < first.Length; face++)
        {
            // Checks for cancellation once every 1024 faces (faces 0, 1024, 2048 and so on).
            if ((face & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (!Finite(first[face]) || !Finite(second[face]) || !Finite(third[face]))
                throw new ArgumentException("空间索引顶点必须为有限数值。");
            _minimum[face] = Vector3.Min(first[face], Vector3.Min(second[face], third[face]));
            _maximum[face] = Vector3.Max(first[face], Vector3.Max(second[face], third[face]));
        }
        // With zero faces the root is a leaf with bounds of +infinity and -infinity, and both
        // queries reject it.
        _root = Build(0, _indices.Length, cancellationToken);
    }

    public IReadOnlyList<int> Query(Vector3 center, float radius)
    {
        if (!Finite(center)) throw new ArgumentOutOfRangeException(nameof(center));
        if (!float.IsFinite(radius) || radius < 0f) throw new ArgumentOutOfRangeException(nameof(radius));
        // The search region is a cube with half-size radius around center. A face up to radius·√3
        // away at a corner can therefore still be returned.
        var minimum = center - new Vector3(radius);
        var maximum = center + new Vector3(radius);
        var result = new List<int>();
        Visit(_root, minimum, maximum, result);
        return result;
    }

    public IReadOnlyList<int> QueryRay(Vector3 origin, Vector3 direction)
    {
        if (!Finite(origin) || !Finite(direction) || direction.LengthSquared() <= 0f)
            throw new ArgumentException("拾取射线必须为有限、非零方向。");
        var result = new List<int>();
        VisitRay(_root, origin, direction, result);
        return result;
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    private void VisitRay(Node node, Vector3 origin, Vector3 direction, List<int> result)
    {
        if (node.Count == 0) return;
        // lower starts at 0, so only the forward part of the ray counts, and this includes an
        // origin that lies inside a box.
        var lower = 0d;
        var upper = double.PositiveInfinity;
        // Widens each node box on every side by 4% of its extent plus 1e-4, so a ray grazing a
        // flat or thin box is still caught. For example, extent (10,0,2) widens by
        // (0.4001,0.0001,0.0801).
        var expansion = (node.Maximum - node.Minimum) * 0.04f + new Vector3(1e-4f);
        for (var axis = 0; axis < 3; axis++)
        {
            double low = node.Minimum[axis] - expansion[axis];
            double high = node.Maximum[axis] + expansion[axis];
            // A ray parallel to this axis stays in the slab for all t or never enters it, so only
            // the origin decides.
            if (direction[axis] == 0f)
            {
                if (origin[axis] < low || origin[axis] > high) return;
                continue;
            }

            // a and b are the slab entry and exit parameters. Min and Max put them in order when
            // the direction is negative, and the running interval narrows across the axes.
            var a = (low - origin[axis]) / direction[axis];
            var b = (high - origin[axis]) / direction[axis];
            lower = Math.Max(lower, Math.Min(a, b));
            upper = Math.Min(upper, Math.Max(a, b));
            if (lower > upper) return;
        }

        if (node.Left is null)
        {
            for (var i = node.Start; i < node.Start + node.Count; i++)
                result.Add(_indices[i]);
            return;
        }
        VisitRay(node.Left, origin, direction, result);
        VisitRay(node.Right!, origin, direction, result);
    }

    private Node Build(int start, int count, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var minimum = new Vector3(float.PositiveInfinity);
        var maximum = new Vector3(float.NegativeInfinity);
        for (var i = start; i < start + count; i++)
        {
            if ((i & 4095) == 0) token.ThrowIfCancellationRequested();
            minimum = Vector3.Min(minimum, _minimum[_indices[i]]);
            maximum = Vector3.Max(maximum, _maximum[_indices[i]]);
        }
        if (count <= 16) return new Node(minimum, maximum, start, count, null, null);
        var extent = maximum - minimum;
        // The longest extent chooses the split axis, with ties going to X and then Y, so extent
        // (5,5,2) splits on X.
        var axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
        // The left child receives count/2 faces and the right child the rest, so 17 faces split
        // into 8 and 9.
        var median = count / 2;
        PartitionAtMedian(start, start + count - 1, start + median, axis, token);
        return new Node(minimum, maximum, start, count,
            Build(start, median, token), Build(start + median, count - median, token));
    }

    /// <summary>
    /// 快速选择：只继续划分包含第 median 个元素的区间，使其左侧中心不大于、右侧不小于该元素。</summary>
    private void PartitionAtMedian(int left, int right, int median, int axis, CancellationToken token)
    {
        float Center(int index)
        {
            var bounds = _maximum[index];
            var lower = _minimum[index];
            // Halving each bound before adding keeps the center finite where min + max of two
            // large floats would overflow.
            return lower[axis] * 0.5f + bounds[axis] * 0.5f;
        }

        const int checkMask = 4095;
        while (left < right)
        {
            token.ThrowIfCancellationRequested();
            // Hoare-style pass around the middle element's center. On exit, positions left..j hold
            // centers no greater than the pivot and i..right hold centers no smaller.
            var pivot = Center(_indices[left + (right - left) / 2]);
            var i = left;
            var j = right;
            var checkCounter = 0;
            while (i <= j)
            {
                while (Center(_indices[i]) < pivot)
                {
                    i++;
                    if ((++checkCounter & checkMask) == 0) token.ThrowIfCancellationRequested();
                }
                while (Center(_indices[j]) > pivot)
                {
                    j--;
                    if ((++checkCounter & checkMask) == 0) token.ThrowIfCancellationRequested();
                }
                if (i <= j)
                    (_indices[i], _indices[j]) = (_indices[j], _indices[i]);
                if ((++checkCounter & checkMask) == 0) token.ThrowIfCancellationRequested();
                if (i <= j)
                {
                    i++;
                    j--;
                }
            }
            // Only the side that contains the median position is partitioned again. A median
            // between j and i already equals the pivot, so selection ends.
            if (median <= j) right = j;
            else if (median >= i) left = i;
            else break;
        }
    }

    private void Visit(Node node, Vector3 minimum, Vector3 maximum, List<int> result)
    {
        if (node.Maximum.X < minimum.X || node.Minimum.X > maximum.X ||
            node.Maximum.Y < minimum.Y || node.Minimum.Y > maximum.Y ||
            node.Maximum.Z < minimum.Z || node.Minimum.Z > maximum.Z)
            return;
        if (node.Left is null)
        {
            for (var i = node.Start; i < node.Start + node.Count; i++)
                result.Add(_indices[i]);
            return;
        }
        Visit(node.Left, minimum, maximum, result);
        Visit(node.Right!, minimum, maximum, result);
    }

    private sealed record Node(
        Vector3 Minimum,
        Vector3 Maximum,
        int Start,
        int Count,
        Node? Left,
        Node? Right);
}
