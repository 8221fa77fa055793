using System;
using System.Collections.Generic;
using System.Numerics;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// A solid given by its boundary polygons together with a BSP tree of those polygons.
/// Union, Subtract and Intersect clip the polygons of two solids against each other's BSP trees
/// (constructive solid geometry). Polygons closer than MeshBooleanOperations.CoplanarEpsilon to a plane count as lying in it.
/// </summary>
internal class CsgTree
{
    private List<CsgPolygon> _polygons;
    private CsgNode? _root;

    /// <summary>
    /// Gets the boundary polygons of the solid.
    /// </summary>
    public List<CsgPolygon> Polygons => _polygons;

    public CsgTree(List<CsgPolygon> polygons)
    {
        ArgumentNullException.ThrowIfNull(polygons);
        _polygons = polygons;
    }

    private CsgTree(List<CsgPolygon> polygons, CsgNode root)
    {
        _polygons = polygons;
        _root = root;
    }

    /// <summary>
    /// Builds the BSP tree from the polygons when it is not built yet.
    /// </summary>
    public void RecalculateBspTreeIfNeeded()
    {
        if (_root != null)
            return;

        var root = new CsgNode();
        root.Build(ClonePolygons(_polygons));
        _root = root;
    }

    // Operations change the trees, so they work on copies.
    private CsgNode GetTreeCopy()
    {
        RecalculateBspTreeIfNeeded();
        return _root!.Clone();
    }

    /// <summary>
    /// Returns a solid with the volume of this solid and of the other solid.
    /// </summary>
    public CsgTree Union(CsgTree other)
    {
        var a = GetTreeCopy();
        var b = other.GetTreeCopy();

        a.ClipTo(b);
        b.ClipTo(a);
        b.Invert();
        b.ClipTo(a);
        b.Invert();
        a.Build(b.AllPolygons());

        return new CsgTree(a.AllPolygons(), a);
    }

    /// <summary>
    /// Returns a solid with the volume of this solid that is outside of the other solid.
    /// </summary>
    /// <param name="other">solid to subtract</param>
    /// <param name="generateInnerTriangles">when false, the parts of the other solid's surface that lie inside this solid (the new inner walls) are not added</param>
    public CsgTree Subtract(CsgTree other, bool generateInnerTriangles = true)
    {
        var a = GetTreeCopy();
        var b = other.GetTreeCopy();

        a.Invert();
        a.ClipTo(b);

        if (generateInnerTriangles)
        {
            b.ClipTo(a);
            b.Invert();
            b.ClipTo(a);
            b.Invert();
            a.Build(b.AllPolygons());
        }

        a.Invert();

        return new CsgTree(a.AllPolygons(), a);
    }

    /// <summary>
    /// Returns a solid with the volume that is inside both solids.
    /// </summary>
    public CsgTree Intersect(CsgTree other)
    {
        var a = GetTreeCopy();
        var b = other.GetTreeCopy();

        a.Invert();
        b.ClipTo(a);
        b.Invert();
        a.ClipTo(b);
        b.ClipTo(a);
        a.Build(b.AllPolygons());
        a.Invert();

        return new CsgTree(a.AllPolygons(), a);
    }

    private static List<CsgPolygon> ClonePolygons(List<CsgPolygon> polygons)
    {
        var result = new List<CsgPolygon>(polygons.Count);
        foreach (var polygon in polygons)
            result.Add(polygon.Clone());

        return result;
    }

    private static float Epsilon => MeshBooleanOperations.CoplanarEpsilon;

    /// <summary>
    /// Plane given by its normal and the distance W from the origin (points p with Normal·p = W).
    /// </summary>
    internal struct CsgPlane
    {
        public Vector3 Normal;
        public float W;

        public CsgPlane(Vector3 normal, float w)
        {
            Normal = normal;
            W = w;
        }

        public static CsgPlane FromPoints(Vector3 a, Vector3 b, Vector3 c)
        {
            var normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            return new CsgPlane(normal, Vector3.Dot(normal, a));
        }

        public void Flip()
        {
            Normal = -Normal;
            W = -W;
        }

        private const int Coplanar = 0;
        private const int Front = 1;
        private const int Back = 2;
        private const int Spanning = 3;

        /// <summary>
        /// Puts the polygon (or its parts when it crosses this plane) to the matching list.
        /// </summary>
        public void SplitPolygon(CsgPolygon polygon, List<CsgPolygon> coplanarFront, List<CsgPolygon> coplanarBack, List<CsgPolygon> front, List<CsgPolygon> back)
        {
            var epsilon = Epsilon;
            var vertices = polygon.Vertices;
            var count = vertices.Count;

            int polygonType = 0;
            Span<int> types = count <= 64 ? stackalloc int[count] : new int[count];

            for (int i = 0; i < count; i++)
            {
                var t = Vector3.Dot(Normal, vertices[i]) - W;
                var type = t < -epsilon ? Back : (t > epsilon ? Front : Coplanar);
                polygonType |= type;
                types[i] = type;
            }

            switch (polygonType)
            {
                case Coplanar:
                    (Vector3.Dot(Normal, polygon.Plane.Normal) > 0 ? coplanarFront : coplanarBack).Add(polygon);
                    break;

                case Front:
                    front.Add(polygon);
                    break;

                case Back:
                    back.Add(polygon);
                    break;

                default:
                    var frontVertices = new List<Vector3>(count + 1);
                    var backVertices = new List<Vector3>(count + 1);

                    for (int i = 0; i < count; i++)
                    {
                        int j = (i + 1) % count;
                        int ti = types[i], tj = types[j];
                        var vi = vertices[i];
                        var vj = vertices[j];

                        if (ti != Back)
                            frontVertices.Add(vi);

                        if (ti != Front)
                            backVertices.Add(vi);

                        if ((ti | tj) == Spanning)
                        {
                            var t = (W - Vector3.Dot(Normal, vi)) / Vector3.Dot(Normal, vj - vi);
                            var v = Vector3.Lerp(vi, vj, t);
                            frontVertices.Add(v);
                            backVertices.Add(v);
                        }
                    }

                    if (frontVertices.Count >= 3)
                        front.Add(new CsgPolygon(frontVertices, polygon.Plane));

                    if (backVertices.Count >= 3)
                        back.Add(new CsgPolygon(backVertices, polygon.Plane));

                    break;
            }
        }
    }

    /// <summary>
    /// A convex polygon of the solid's boundary (vertices in counter-clockwise order when seen from the front of its plane).
    /// </summary>
    internal class CsgPolygon
    {
        public List<Vector3> Vertices { get; }
        public CsgPlane Plane;

        public CsgPolygon(List<Vector3> vertices)
        {
            ArgumentNullException.ThrowIfNull(vertices);
            Vertices = vertices;

            if (vertices.Count >= 3)
                Plane = CsgPlane.FromPoints(vertices[0], vertices[1], vertices[2]);
        }

        internal CsgPolygon(List<Vector3> vertices, CsgPlane plane)
        {
            Vertices = vertices;
            Plane = plane;
        }

        /// <summary>
        /// Gets whether the polygon has at least 3 vertices that define a plane (it is not degenerated into a line or a point).
        /// </summary>
        public bool IsValid => Vertices.Count >= 3 && float.IsFinite(Plane.Normal.X) && float.IsFinite(Plane.Normal.Y) && float.IsFinite(Plane.Normal.Z) && Plane.Normal != Vector3.Zero;

        public CsgPolygon Clone() => new CsgPolygon(new List<Vector3>(Vertices), Plane);

        public void Flip()
        {
            Vertices.Reverse();
            Plane.Flip();
        }
    }

    // Node of the BSP tree. The methods walk the tree with explicit stacks so that deep trees do not overflow the call stack.
    private sealed class CsgNode
    {
        private CsgPlane? _plane;
        private CsgNode? _front;
        private CsgNode? _back;
        private List<CsgPolygon> _polygons = new List<CsgPolygon>();

        public CsgNode Clone()
        {
            var rootCopy = new CsgNode();
            var stack = new Stack<(CsgNode source, CsgNode target)>();
            stack.Push((this, rootCopy));

            while (stack.Count > 0)
            {
                var (source, target) = stack.Pop();
                target._plane = source._plane;
                target._polygons = ClonePolygons(source._polygons);

                if (source._front != null)
                {
                    target._front = new CsgNode();
                    stack.Push((source._front, target._front));
                }

                if (source._back != null)
                {
                    target._back = new CsgNode();
                    stack.Push((source._back, target._back));
                }
            }

            return rootCopy;
        }

        private IEnumerable<CsgNode> AllNodes()
        {
            var stack = new Stack<CsgNode>();
            stack.Push(this);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;

                if (node._front != null)
                    stack.Push(node._front);

                if (node._back != null)
                    stack.Push(node._back);
            }
        }

        /// <summary>
        /// Turns the solid inside out (space inside becomes outside).
        /// </summary>
        public void Invert()
        {
            foreach (var node in AllNodes())
            {
                foreach (var polygon in node._polygons)
                    polygon.Flip();

                if (node._plane.HasValue)
                {
                    var plane = node._plane.Value;
                    plane.Flip();
                    node._plane = plane;
                }

                (node._front, node._back) = (node._back, node._front);
            }
        }

        /// <summary>
        /// Returns the parts of the polygons that are outside of the solid of this tree.
        /// </summary>
        public List<CsgPolygon> ClipPolygons(List<CsgPolygon> polygons)
        {
            var result = new List<CsgPolygon>();
            var stack = new Stack<(CsgNode node, List<CsgPolygon> polygons)>();
            stack.Push((this, polygons));

            while (stack.Count > 0)
            {
                var (node, nodePolygons) = stack.Pop();

                if (!node._plane.HasValue)
                {
                    result.AddRange(nodePolygons);
                    continue;
                }

                var front = new List<CsgPolygon>();
                var back = new List<CsgPolygon>();
                var plane = node._plane.Value;

                foreach (var polygon in nodePolygons)
                    plane.SplitPolygon(polygon, front, back, front, back);

                if (node._front != null)
                    stack.Push((node._front, front));
                else
                    result.AddRange(front);

                if (node._back != null)
                    stack.Push((node._back, back));
                // polygons behind a leaf are inside the solid and are removed
            }

            return result;
        }

        /// <summary>
        /// Removes the parts of this tree's polygons that are inside the solid of the other tree.
        /// </summary>
        public void ClipTo(CsgNode other)
        {
            foreach (var node in AllNodes())
                node._polygons = other.ClipPolygons(node._polygons);
        }

        public List<CsgPolygon> AllPolygons()
        {
            var result = new List<CsgPolygon>();
            foreach (var node in AllNodes())
                result.AddRange(node._polygons);

            return result;
        }

        /// <summary>
        /// Adds polygons to the tree (splitting them by the planes of the existing nodes).
        /// </summary>
        public void Build(List<CsgPolygon> polygons)
        {
            var stack = new Stack<(CsgNode node, List<CsgPolygon> polygons)>();
            stack.Push((this, polygons));

            while (stack.Count > 0)
            {
                var (node, nodePolygons) = stack.Pop();
                if (nodePolygons.Count == 0)
                    continue;

                node._plane ??= nodePolygons[0].Plane;
                var plane = node._plane.Value;

                var front = new List<CsgPolygon>();
                var back = new List<CsgPolygon>();

                foreach (var polygon in nodePolygons)
                    plane.SplitPolygon(polygon, node._polygons, node._polygons, front, back);

                if (front.Count > 0)
                {
                    node._front ??= new CsgNode();
                    stack.Push((node._front, front));
                }

                if (back.Count > 0)
                {
                    node._back ??= new CsgNode();
                    stack.Push((node._back, back));
                }
            }
        }
    }
}
