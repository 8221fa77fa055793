/*
 * Turns a bushing evaluation into data the viewer can draw or check. One part builds reference
 * rings for the shaft, mount, contact band and travel lines, plus the Z shifts used in an exploded
 * preview. Another part builds an axial outline from the chain profile, mirrored to the left side.
 * It also cuts a horizontal slice and measures it, by default at the thinnest wall. The slice
 * works on an indexed mesh whose vertices are merged when their X, Y, Z bit patterns match
 * exactly.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>参考与辅助的纯数据规格：键、形态、用途、标签、内外半径、Z 范围与包围盒。</summary>
public sealed record BushingReferencePrimitive(
    string Key, BushingReferenceShape Shape, CadPartPurpose Role, string Label,
    double InnerRadius, double OuterRadius, double Z0, double Z1, HandStampBox3 Bounds);

/// <summary>由评估结果生成轴、安装座、接触面与行程路径的参考几何。</summary>
public static class BushingReferences
{
    /// <summary>接触面沿 Z 展开的半厚度。</summary>
    public const double ContactHalfThickness = 0.06;

    /// <summary>Explode 预览时往外顶的间隙。</summary>
    public const double ExplodeGap = 8;

    /// <summary>只收录几何合法的环；锁定几何非法时（半径非正等）对应环被略过。</summary>
    public static IReadOnlyList<BushingReferencePrimitive> Of(BushingEvaluation e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var c = e.Chain;
        var r = new List<BushingReferencePrimitive>();
        var s = c.Shaft;
        // The shaft is a solid cylinder from radius 0 to Rs over Zs..Z1. When InProduct is set, it
        // is tagged Printed with its own label instead of Reference.
        if (s.On && double.IsFinite(s.Rs) && double.IsFinite(s.Zs) && double.IsFinite(s.Z1) && s.Rs > 0 && s.Ls > 0)
        {
            bool p = s.InProduct;
            r.Add(Ring("shaft", BushingReferenceShape.Cylinder, p ? CadPartPurpose.Printed : CadPartPurpose.Reference,
                BushingGeometryText.T(p ? "bsr.shaftProd" : "bsr.shaft"), 0, s.Rs, s.Zs, s.Z1));
        }
        var m = c.Mount;
        // The mount is a tube from the bore Rb out to Rsup. It is skipped unless Rsup is larger
        // than Rb and T is positive, so no zero-width or inside-out tube is added.
        if (m.On && double.IsFinite(m.Rb) && double.IsFinite(m.Rsup) && double.IsFinite(m.FaceZ) && double.IsFinite(m.Z1)
            && m.Rsup > m.Rb && m.T > 0)
        {
            r.Add(Ring("mount", BushingReferenceShape.Tube, CadPartPurpose.Reference, BushingGeometryText.T("bsr.mount"), m.Rb, m.Rsup, m.FaceZ, m.Z1));
        }
        var k = e.Stop;
        // The property pattern also rejects a null Stop. The contact band is 2 × 0.06 = 0.12 thick
        // and centred on Z = 0.
        if (k is { Kind: BushingStopKind.Contact } && double.IsFinite(k.Rin) && double.IsFinite(k.Rout))
        {
            r.Add(Ring("contact", BushingReferenceShape.Tube, CadPartPurpose.Reference, BushingGeometryText.T("bsr.contact"),
                k.Rin, k.Rout, -ContactHalfThickness, ContactHalfThickness));
        }
        foreach (var w in e.Path)
        {
            if (!double.IsFinite(w.Travel) || w.Travel <= 0) continue;
            // Each travel line ends at a tip: Zs for the shaft path, ZA for any other key. It runs
            // back along Z by Travel, so Travel 3 with tip 10 gives a line from Z 7 to 10.
            double tip = w.Key == "shaft" ? s.Zs : c.ZA;
            if (!double.IsFinite(tip)) continue;
            r.Add(Ring("path." + w.Key, BushingReferenceShape.AxisLine, CadPartPurpose.Reference, BushingGeometryText.T("bsr.path"),
                0, 0, tip - w.Travel, tip));
        }
        return r;
    }

    /// <summary>Explode 预览沿 Z 平移的量：shaft 朝负向顶出 Z1−ZA+8mm，mount 朝正向顶出 ZB−FaceZ+8mm。</summary>
    public static double ExplodeOffset(BushingChain c, string key)
    {
        ArgumentNullException.ThrowIfNull(c);
        // With Z1 = 20 and ZA = 5, the shaft moves by −(20 − 5 + 8) = −23. Any key other than
        // shaft or mount does not move.
        return key switch
        {
            "shaft" => -(c.Shaft.Z1 - c.ZA + ExplodeGap),
            "mount" => c.ZB - c.Mount.FaceZ + ExplodeGap,
            _ => 0
        };
    }

    /// <summary>
    /// Z0 and Z1 are stored in ascending order whatever order they are passed in. Bounds is a
    /// square of ±ro in X and Y, so an axis line (ro = 0) gets a flat box on the axis.
    /// </summary>
    private static BushingReferencePrimitive Ring(string key, BushingReferenceShape shape, CadPartPurpose role, string label,
        double ri, double ro, double z0, double z1)
        => new(key, shape, role, label, ri, ro, Math.Min(z0, z1), Math.Max(z0, z1),
            new HandStampBox3(-ro, ro, -ro, ro, Math.Min(z0, z1), Math.Max(z0, z1)));
}

/// <summary>子午剖面：右边界逐点给 (R,Z)，左边界是右边界镜像后整体反转。</summary>
public sealed record BushingAxialSection(
    IReadOnlyList<CadVector2> Right,
    IReadOnlyList<CadVector2> Left,
    BushingWallMinimum? Thinnest,
    double ZA, double ZB, double MaxRadius);

/// <summary>水平切片及其读回测量行。</summary>
public sealed record BushingHorizontalSection(BushingSlice Slice, BushingReadbackRow Row);

/// <summary>过轴线（Z 轴）的子午剖面与穿过工件的水平切片。</summary>
public static class BushingSection
{
    public static BushingAxialSection Axial(BushingChain chain)
    {
        BushingProfile p = BushingProfile.Of(chain);
        var right = p.Points.Select(v => new CadVector2(v.R, v.Z)).ToList();
        // Mirroring negates R, and reversing makes Left run in the opposite direction to Right
        // along the profile.
        var left = right.Select(v => new CadVector2(-v.X, v.Y)).Reverse().ToList();
        return new BushingAxialSection(right, left, p.WallMinimum, p.ZA, p.ZB, p.MaxRadius);
    }

    /// <summary>壁最薄点所在水平切片的 Z：按侧向偏离最薄点 5e-7mm，并夹在 (ZA, ZB) 之内；无最薄点时为 NaN。</summary>
    public static double ThinnestPlaneZ(BushingChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        BushingWallMinimum? w = BushingMechanics.WallMin(chain);
        if (w is null) return double.NaN;
        const double eps = 5e-7;
        // The plane moves 5e-7 toward the side named by At.Side, then is clamped inside (ZA, ZB).
        // With ZA = 0, ZB = 10 and a Plus point at Z = 10, the plane becomes 10.0000005, which
        // clamps to 9.9999995.
        double v = w.At.Z + (w.At.Side == BushingProfileSide.Minus ? -eps : eps);
        if (v >= chain.ZB) v = chain.ZB - eps;
        if (v <= chain.ZA) v = chain.ZA + eps;
        return v;
    }

    /// <summary>
    /// Raw mesh data is welded into an indexed mesh first, so slicing always sees merged vertices.
    /// </summary>
    public static BushingHorizontalSection Horizontal(CadMeshData mesh, double z)
        => Horizontal(BushingIndexedMesh.FromMesh(mesh), z);

    public static BushingHorizontalSection Horizontal(BushingIndexedMesh mesh, double z)
    {
        // The slice is built first, and the readback row is measured from that same slice.
        var s = BushingReadback.Slice(mesh, z);
        return new(s, BushingReadback.Measure(s));
    }

    /// <summary>
    /// When the chain has no thinnest point, the slice is requested at Z = NaN.
    /// </summary>
    public static BushingHorizontalSection Thinnest(BushingIndexedMesh mesh, BushingChain chain) => Horizontal(mesh, ThinnestPlaneZ(chain));
}

/// <summary>指数化三角网格：把"同一个顶点"恢复成稳定的整数索引，与顶点属性无关。</summary>
public sealed class BushingIndexedMesh
{
    public BushingIndexedMesh(double[] positions, int[] triangles)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(triangles);
        // Only the array lengths are checked here; triangle index values are stored as given.
        if (positions.Length % 3 != 0 || triangles.Length % 3 != 0) throw new ArgumentException("坐标与三角形数组长度必须是 3 的倍数。");
        Positions = positions;
        Triangles = triangles;
    }

    /// <summary>x,y,z 交织的唯一顶点坐标。</summary>
    public IReadOnlyList<double> Positions { get; }

    /// <summary>三个一组的三角形顶点索引。</summary>
    public IReadOnlyList<int> Triangles { get; }

    public int VertexCount => Positions.Count / 3;
    public int TriangleCount => Triangles.Count / 3;

    /// <summary>把一份网格指数化：位置 bit 完全一样的顶点收成一个整数，三角形索引随之改写。
    /// 不同法线、颜色、UV 的"同一顶点"被认为是同一个整数。</summary>
    public static BushingIndexedMesh FromMesh(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The map key is the exact bit pattern of each coordinate. The orig array maps each source
        // vertex to its merged index.
        var map = new Dictionary<(long, long, long), int>();
        var pos = new List<double>(mesh.Vertices.Length * 3);
        var orig = new int[mesh.Vertices.Length];
        for (int i = 0; i < mesh.Vertices.Length; i++)
        {
            var p = mesh.Vertices[i].Position;
            orig[i] = Weld(map, pos, p.X, p.Y, p.Z);
        }
        var tri = new int[mesh.TriangleIndices.Length];
        // Triangles keep their source order and winding; only their vertex indices are replaced by
        // the merged ones.
        for (int i = 0; i < tri.Length; i++) tri[i] = orig[mesh.TriangleIndices[i]];
        return new BushingIndexedMesh(pos.ToArray(), tri);
    }

    internal static int Weld(Dictionary<(long, long, long), int> map, List<double> positions, double x, double y, double z)
    {
        // bit 相同才算同一个顶点：+0.0 把 -0 熔进 +0；NaN 仍以 bit 模式参与比较。
        var key = (BitConverter.DoubleToInt64Bits(x + 0d), BitConverter.DoubleToInt64Bits(y + 0d), BitConverter.DoubleToInt64Bits(z + 0d));
        if (map.TryGetValue(key, out int idx)) return idx;
        // A new index equals the current vertex count, so indices run 0..n−1 in the order vertices
        // are first seen.
        idx = positions.Count / 3;
        map.Add(key, idx);
        positions.Add(x + 0d);
        positions.Add(y + 0d);
        positions.Add(z + 0d);
        return idx;
    }
}
