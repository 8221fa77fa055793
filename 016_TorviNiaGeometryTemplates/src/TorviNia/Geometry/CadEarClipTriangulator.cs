/*
 * Triangulates a polygon with holes by ear clipping on integer coordinates. The outer ring is
 * stored counter-clockwise and each hole clockwise, all in one node list of parallel lists linked
 * as circular rings. Each hole is then spliced into the outer loop through a bridge, so that a
 * single loop is left for the ears to be clipped from. Null is returned when the outer ring is
 * degenerate, when a hole finds no bridge, when clipping stalls, or when the last triangle is
 * reversed. Degenerate holes are dropped without notice.
 */
using Clipper2Lib;

namespace TorviNia.Geometry;

internal static class CadEarClipTriangulator
{
    public static List<(Point64 A, Point64 B, Point64 C)>? Triangulate(
        Path64 outer,
        IReadOnlyList<Path64> holes,
        CancellationToken cancellationToken = default)
    {
        // Each bridged hole adds two cloned nodes in Split, which the holes.Count * 2 term
        // reserves room for.
        var list = new NodeList(outer.Count + holes.Sum(h => h.Count) + holes.Count * 2 + 4);
        var outerIndex = list.AddRing(outer, counterClockwise: true);
        if (outerIndex < 0) return null;

        // Holes are ordered by their rightmost vertex, largest X first and then largest Y. A hole
        // bridged earlier becomes part of the loop that starts at outerIndex, so later holes may
        // bridge to its vertices.
        var orderedHoles = holes
            .Select(h => (Ring: h, Node: list.AddRing(h, counterClockwise: false)))
            .Where(h => h.Node >= 0)
            .Select(h => (h.Ring, Node: list.Rightmost(h.Node)))
            .OrderByDescending(h => list.X[h.Node])
            .ThenByDescending(h => list.Y[h.Node])
            .ToArray();
        foreach (var hole in orderedHoles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bridge = list.FindBridge(hole.Node, outerIndex);
            if (bridge < 0) return null;
            list.Split(bridge, hole.Node);
        }

        return list.ClipEars(outerIndex, cancellationToken);
    }

    /// <summary>
    /// A node's index is its position in all four lists. Nodes are only unlinked and never removed,
    /// so indices stay valid.
    /// </summary>
    private sealed class NodeList(int capacity)
    {
        public readonly List<long> X = new(capacity);
        public readonly List<long> Y = new(capacity);
        private readonly List<int> _previous = new(capacity);
        private readonly List<int> _next = new(capacity);

        public int AddRing(Path64 ring, bool counterClockwise)
        {
            // Consecutive repeats and a closing point equal to the first are dropped, so
            // (0,0),(0,0),(4,0),(4,3),(0,0) keeps three points.
            var points = new List<Point64>(ring.Count);
            foreach (var point in ring)
                if (points.Count == 0 || points[^1] != point) points.Add(point);
            if (points.Count > 1 && points[0] == points[^1]) points.RemoveAt(points.Count - 1);
            if (points.Count < 3) return -1;

            // The shoelace sum gives twice the signed area, computed in Int128 so that products of
            // long coordinates cannot overflow. It is positive for counter-clockwise order with
            // the Y axis pointing up.
            Int128 area = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                area += (Int128)a.X * b.Y - (Int128)b.X * a.Y;
            }
            if (area == 0) return -1;
            if (area > 0 != counterClockwise) points.Reverse();

            var first = X.Count;
            for (var i = 0; i < points.Count; i++)
            {
                X.Add(points[i].X);
                Y.Add(points[i].Y);
                // The new nodes are linked circularly: with three points added at first = 10, node
                // 10's previous is 12 and node 12's next is 10.
                _previous.Add(first + (i + points.Count - 1) % points.Count);
                _next.Add(first + (i + 1) % points.Count);
            }
            return first;
        }

        /// <summary>
        /// Ties on X go to the larger Y, which matches the order used to sort the holes.
        /// </summary>
        public int Rightmost(int start)
        {
            var best = start;
            var node = start;
            do
            {
                if (X[node] > X[best] || X[node] == X[best] && Y[node] > Y[best]) best = node;
                node = _next[node];
            } while (node != start);
            return best;
        }

        /// <summary>
        /// A ray is cast from the hole vertex toward +X, and the crossing nearest to it is found
        /// among outer edges whose Y rises from node to next. From hole (4,5) and edge
        /// (10,0)-&gt;(10,20), x = 10 + 5*0/20 = 10. The connector is the edge end with the larger
        /// X, or next on a tie.
        /// </summary>
        public int FindBridge(int hole, int outer)
        {
            var hx = X[hole];
            var hy = Y[hole];
            var bestX = double.PositiveInfinity;
            var connector = -1;
            var node = outer;
            do
            {
                var next = _next[node];
                if (Y[node] <= hy && hy <= Y[next] && Y[node] != Y[next])
                {
                    var x = X[node] + (double)(hy - Y[node]) * (X[next] - X[node]) / (Y[next] - Y[node]);
                    if (x >= hx && x < bestX)
                    {
                        bestX = x;
                        connector = X[node] > X[next] ? node : next;
                        // A crossing at the hole vertex's own X means the vertex touches that
                        // edge, so no occluding search is needed.
                        if (x == hx) return BestCoincident(connector, hole);
                    }
                }
                node = next;
            } while (node != outer);
            // No edge to the right was hit, and Triangulate returns null.
            if (connector < 0) return -1;

            // Outer vertices inside the triangle formed by the hole vertex, the hit point and the
            // connector could block the straight bridge. Among those that see the hole locally,
            // the one at the smallest angle from the ray is preferred, with the smaller X winning
            // a tie.
            var connectorX = X[connector];
            var connectorY = Y[connector];
            var best = connector;
            var bestTangent = double.PositiveInfinity;
            node = outer;
            do
            {
                var px = X[node];
                var py = Y[node];
                if (node != connector && px >= hx && px <= connectorX && (px != connectorX || py != connectorY) &&
                    CadEarClipTriangulator.InsideTriangle(hx, hy, bestX, hy, connectorX, connectorY, px, py))
                {
                    // The 1e-9 floor keeps the division finite when the vertex shares the hole
                    // vertex's X.
                    var tangent = Math.Abs((double)(py - hy)) / Math.Max(1e-9, px - hx);
                    if (LocallyInside(node, hx, hy) && (tangent < bestTangent || tangent == bestTangent && px < X[best]))
                    {
                        best = node;
                        bestTangent = tangent;
                    }
                }
                node = _next[node];
            } while (node != outer);
            return BestCoincident(best, hole);
        }

        /// <summary>
        /// Nodes cloned by earlier splits share coordinates. The copy whose corner opens toward the
        /// hole is picked, or the given node if none does.
        /// </summary>
        private int BestCoincident(int node, int hole)
        {
            var x = X[node];
            var y = Y[node];
            var coincident = node;
            do
            {
                if (X[coincident] == x && Y[coincident] == y && LocallyInside(coincident, X[hole], Y[hole])) return coincident;
                coincident = _next[coincident];
            } while (coincident != node);
            return node;
        }

        /// <summary>
        /// A convex corner needs the target on the inner side of both of its edges, while a reflex
        /// corner needs it on either side.
        /// </summary>
        private bool LocallyInside(int node, long tx, long ty)
        {
            var prev = _previous[node];
            var next = _next[node];
            var convex = CadEarClipTriangulator.Orient(X[prev], Y[prev], X[node], Y[node], X[next], Y[next]);
            var a = CadEarClipTriangulator.Orient(X[node], Y[node], X[next], Y[next], tx, ty);
            var b = CadEarClipTriangulator.Orient(X[prev], Y[prev], X[node], Y[node], tx, ty);
            return convex >= 0 ? a >= 0 && b >= 0 : a >= 0 || b >= 0;
        }

        /// <summary>
        /// Links a to b, so the loop runs from a through the whole hole to bp. It then returns over
        /// copies of b and a to an, which leaves two coincident zero-width edges.
        /// </summary>
        public void Split(int a, int b)
        {
            var copyA = Clone(a);
            var copyB = Clone(b);
            var an = _next[a];
            var bp = _previous[b];
            _next[a] = b;
            _previous[b] = a;
            _next[copyA] = an;
            _previous[an] = copyA;
            _next[copyB] = copyA;
            _previous[copyA] = copyB;
            _next[bp] = copyB;
            _previous[copyB] = bp;
        }

        private int Clone(int node)
        {
            X.Add(X[node]);
            Y.Add(Y[node]);
            // The links of a clone are left at -1 until Split assigns them.
            _previous.Add(-1);
            _next.Add(-1);
            return X.Count - 1;
        }

        public List<(Point64 A, Point64 B, Point64 C)>? ClipEars(int start, CancellationToken cancellationToken)
        {
            var triangles = new List<(Point64 A, Point64 B, Point64 C)>();
            // Counts the nodes left in the loop, starting from start.
            var remaining = 1;
            var cursor = _next[start];
            while (cursor != start)
            {
                remaining++;
                cursor = _next[cursor];
            }

            cursor = start;
            // A strict pass rejects thin ears. After remaining steps without a clip, the check is
            // relaxed; a relaxed pass with no clip returns null. Any clip restores strict mode.
            var strict = true;
            var stall = 0;
            while (remaining > 3)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var prev = _previous[cursor];
                var next = _next[cursor];
                if (IsEar(prev, cursor, next, strict))
                {
                    triangles.Add((Point(prev), Point(cursor), Point(next)));
                    _next[prev] = next;
                    _previous[next] = prev;
                    remaining--;
                    // Moves start off the removed node so that the final triangle is read from
                    // live links.
                    if (cursor == start) start = next;
                    cursor = _next[next];
                    stall = 0;
                    strict = true;
                    continue;
                }
                cursor = next;
                if (++stall <= remaining) continue;
                if (!strict) return null;
                strict = false;
                stall = 0;
            }

            // Three nodes are left. A positive turn gives the last triangle, a collinear one adds
            // nothing, and a reversed one fails.
            var winding = CadEarClipTriangulator.Orient(X[_previous[start]], Y[_previous[start]], X[start], Y[start],
                X[_next[start]], Y[_next[start]]);
            if (winding < 0) return null;
            if (winding > 0) triangles.Add((Point(_previous[start]), Point(start), Point(_next[start])));
            return triangles;
        }

        private bool IsEar(int a, int b, int c, bool strict)
        {
            var ax = X[a];
            var ay = Y[a];
            var bx = X[b];
            var by = Y[b];
            var cx = X[c];
            var cy = Y[c];
            var cross = CadEarClipTriangulator.Orient(ax, ay, bx, by, cx, cy);
            if (cross <= 0) return false;
            if (strict)
            {
                var longest2 = Math.Max(CadEarClipTriangulator.Distance2(ax, ay, bx, by),
                    Math.Max(CadEarClipTriangulator.Distance2(bx, by, cx, cy),
                        CadEarClipTriangulator.Distance2(cx, cy, ax, ay)));
                // The cross product over the longest edge is the triangle's height on that edge,
                // so in strict mode ears lower than 20 units are rejected.
                if ((double)cross / Math.Sqrt(longest2) < 20) return false;
            }

            // Every other node in the loop is tested, and a point on an edge counts as inside.
            // Nodes at a corner's coordinates are skipped, so bridge clones do not block their own
            // ears.
            var node = _next[c];
            while (node != a)
            {
                var x = X[node];
                var y = Y[node];
                if (!(x == ax && y == ay || x == bx && y == by || x == cx && y == cy) &&
                    CadEarClipTriangulator.Orient(ax, ay, bx, by, x, y) >= 0 &&
                    CadEarClipTriangulator.Orient(bx, by, cx, cy, x, y) >= 0 &&
                    CadEarClipTriangulator.Orient(cx, cy, ax, ay, x, y) >= 0)
                    return false;
                node = _next[node];
            }
            return true;
        }

        private Point64 Point(int node) => new(X[node], Y[node]);
    }

    private static double Distance2(long ax, long ay, long bx, long by)
    {
        // The differences are taken in double, so squaring large coordinates cannot overflow.
        double dx = bx - ax;
        double dy = by - ay;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Exact in Int128, this is positive when c lies left of a-&gt;b, negative when right, and zero
    /// when the points are collinear.
    /// </summary>
    private static Int128 Orient(long ax, long ay, long bx, long by, long cx, long cy) =>
        (Int128)(bx - ax) * (cy - ay) - (Int128)(by - ay) * (cx - ax);

    private static bool InsideTriangle(double ax, double ay, double bx, double by, double cx, double cy,
        double px, double py)
    {
        var d1 = (bx - ax) * (py - ay) - (by - ay) * (px - ax);
        var d2 = (cx - bx) * (py - by) - (cy - by) * (px - bx);
        var d3 = (ax - cx) * (py - cy) - (ay - cy) * (px - cx);
        // Signs that do not disagree mean the point is inside or on the boundary, whichever way
        // the triangle is wound.
        var negative = d1 < 0 || d2 < 0 || d3 < 0;
        var positive = d1 > 0 || d2 > 0 || d3 > 0;
        return !(negative && positive);
    }
}
