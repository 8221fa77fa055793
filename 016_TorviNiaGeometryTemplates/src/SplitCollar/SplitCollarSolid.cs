/*
 * Welds triangle meshes into a shared-index form and holds the results of checking them. FromMesh
 * passes each input vertex through Weld, which returns an existing index for a repeated coordinate
 * or appends a new one, then rewrites the triangle indices through that remap table.
 * SplitCollarMeshTopology turns edge, face and volume counts into a validity flag, readable
 * problem text and short fault codes. SplitCollarMeshCheck merges those with a gate result and
 * removes duplicate messages by ordinal comparison.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Security;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>可索引三角网格。</summary>
public sealed class SplitCollarIndexedMesh
{
    /// <param name="positions">顶点坐标，长度是 3 的倍数。</param>
    /// <param name="triangles">顶点索引，长度是 3 的倍数，从 0 开始。</param>
    public SplitCollarIndexedMesh(double[] positions, int[] triangles)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(triangles);
        // Only the lengths are checked here; triangle indices are not compared with the vertex
        // count.
        if (positions.Length % 3 != 0 || triangles.Length % 3 != 0) throw new ArgumentException("坐标与三角形数组长度必须是 3 的倍数。");
        // The arrays are kept by reference, so later writes to the caller's arrays show through
        // these read-only views.
        Positions = positions;
        Triangles = triangles;
    }

    /// <summary>顶点坐标；第 N 个顶点占 [N*3, N*3+2]。</summary>
    public IReadOnlyList<double> Positions { get; }

    /// <summary>三角形顶点索引；第 T 个面占 [T*3, T*3+2]。</summary>
    public IReadOnlyList<int> Triangles { get; }

    /// <summary>顶点数。</summary>
    public int VertexCount => Positions.Count / 3;

    /// <summary>三角形数。</summary>
    public int TriangleCount => Triangles.Count / 3;

    /// <summary>焊接坐标相同的顶点，消除逐三角重复点。</summary>
    public static SplitCollarIndexedMesh FromMesh(TorviNia.Core.Models.CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var map = new Dictionary<(long X, long Y, long Z), int>();
        var coords = new List<double>(mesh.Vertices.Length * 3);
        // remap[i] is the welded index of input vertex i. For example, if vertex 3 repeats the
        // position of vertex 0, remap is {0,1,2,0}.
        var remap = new int[mesh.Vertices.Length];
        for (var i = 0; i < mesh.Vertices.Length; i++)
        {
            var p = mesh.Vertices[i].Position;
            remap[i] = Weld(map, coords, p.X, p.Y, p.Z);
        }
        var remapped = new int[mesh.TriangleIndices.Length];
        // Triangles that collapse after welding are kept as they are, so welding never changes the
        // triangle count.
        for (var i = 0; i < remapped.Length; i++) remapped[i] = remap[mesh.TriangleIndices[i]];
        return new SplitCollarIndexedMesh(coords.ToArray(), remapped);
    }

    /// <summary>标准正零携带位模式，使 +0 与 -0 焊接成同一顶点。</summary>
    internal static int Weld(Dictionary<(long X, long Y, long Z), int> map, List<double> positions,
        double x, double y, double z)
    {
        // The keys compare raw bit patterns, which differ between -0.0 and +0.0. Adding +0d turns
        // -0 into +0 and leaves every other value unchanged, so both zeros give the same key.
        var key = (BitConverter.DoubleToInt64Bits(x + 0d), BitConverter.DoubleToInt64Bits(y + 0d),
            BitConverter.DoubleToInt64Bits(z + 0d));
        if (map.TryGetValue(key, out var existing)) return existing;
        // The new index equals the current vertex count, because each new vertex adds exactly
        // three coordinates.
        existing = positions.Count / 3;
        map.Add(key, existing);
        // The stored coordinates are normalised the same way, so a welded zero is always stored as
        // +0.
        positions.Add(x + 0d);
        positions.Add(y + 0d);
        positions.Add(z + 0d);
        return existing;
    }
}


/// <summary>显示网格的边流形拓扑扫面结果。</summary>
public sealed record SplitCollarMeshTopology(
    int VertexCount,
    int TriangleCount,
    bool NonFinite,
    int OpenEdges,
    int NonManifoldEdges,
    int DuplicateFaces,
    double Volume,
    int Components,
    Templates.HandStamp.HandStampBox3 Box)
{
    public bool Closed => OpenEdges == 0;
    /// <summary>
    /// Volume must be strictly positive. A NaN volume fails the test, while Closed looks only at
    /// open edges.
    /// </summary>
    public bool Valid => !NonFinite && OpenEdges == 0 && NonManifoldEdges == 0 && DuplicateFaces == 0 && Volume > 0;
    public IReadOnlyList<string> Problems
    {
        get
        {
            var culture = CultureInfo.InvariantCulture;
            var list = new List<string>();
            if (NonFinite) list.Add("非有限坐标");
            if (OpenEdges > 0) list.Add(SplitCollarSolidText.Format("{0} 条未成对边（不封闭）", OpenEdges));
            if (NonManifoldEdges > 0) list.Add(SplitCollarSolidText.Format("{0} 条边被多于两个面同向使用（非流形或只有线接触）", NonManifoldEdges));
            if (DuplicateFaces > 0) list.Add(SplitCollarSolidText.Format("{0} 个重复面", DuplicateFaces));
            // Writing !(Volume > 0) also catches NaN, which a Volume <= 0 test would let through.
            if (!(Volume > 0)) list.Add(SplitCollarSolidText.Format("有向体积不为正（{0}）", Volume.ToString("0.###", culture)));
            return list;
        }
    }

    /// <summary>
    /// Each code matches one Problems entry, giving a stable identifier in place of the localised
    /// text.
    /// </summary>
    public IReadOnlyList<string> Faults
    {
        get
        {
            var faults = new List<string>();
            if (NonFinite) faults.Add("mesh.nonFinite");
            if (OpenEdges > 0) faults.Add("mesh.open");
            if (NonManifoldEdges > 0) faults.Add("mesh.nonManifold");
            if (DuplicateFaces > 0) faults.Add("mesh.duplicate");
            if (!(Volume > 0)) faults.Add("mesh.volume");
            return faults;
        }
    }
}


/// <summary>门禁字段 + 拓扑 + 稳定索引网格。</summary>
public sealed record SplitCollarMeshCheck(
    Templates.HandStamp.HandStampSolidResult Gate,
    SplitCollarMeshTopology Topology,
    SplitCollarIndexedMesh Indexed)
{
    /// <summary>
    /// Both the gate and the topology scan must pass.
    /// </summary>
    public bool Valid => Gate.Valid && Topology.Valid;
    /// <summary>
    /// The component count comes from the gate, not from Topology.Components.
    /// </summary>
    public int Components => Gate.Components;

    /// <summary>
    /// When valid, this is empty without reading either source. Otherwise codes shared by gate and
    /// topology appear once.
    /// </summary>
    public IReadOnlyList<string> Faults => Valid
        ? Array.Empty<string>()
        : [.. Gate.Faults.Concat(Topology.Faults).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Unlike Faults, problems are gathered even when the check is valid.
    /// </summary>
    public IReadOnlyList<string> Problems
    {
        get
        {
            var a = new List<string>();
            a.AddRange(Gate.Problems.Concat(Topology.Problems).Distinct(StringComparer.Ordinal));
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(a);
        }
    }
}


public sealed record SplitCollarSolidHole(
    int Index,
    double Xc,
    double Zc,
    double Y0,
    double Y1,
    double Radius,
    double VertexRadius,
    int Sides
);
