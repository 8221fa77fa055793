/*
 * Holds the message patterns that report a failed split-collar mesh, such as open or duplicate
 * edges, non-positive volume, or a screw hole that leaves its face. Format fills their numbered
 * placeholders using the invariant culture, so numbers always print with a dot as the decimal
 * separator.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

public static class SplitCollarSolidText
{
    public const string NonFinite = "非有限坐标";
    public const string OpenEdges = "{0} 条未成对边（不封闭）";
    public const string NonManifold = "{0} 条边被多于两个面同向使用（非流形或只有线接触）";
    public const string Duplicate = "{0} 个重复面";
    public const string Volume = "有向体积不为正（{0}）";
    public const string HoleAxisOutside = "螺钉孔 {0} 的孔轴没有严格落在缝面与耳外侧面内（耳端 x1＝{1} ≤ 孔轴 xb＝{2}）：孔破边，网格未生成";
    public const string HoleOutsideFace = "螺钉孔越出{0}（孔边到面边剩余 {1} mm）：网格未生成";
    public const string SeamFace = "缝面";
    public const string SeatFace = "耳外侧面";
    public const string WeldCollapsed = "截面焊接后不足三个顶点：网格未生成";
    public const string WeldSlantedFace = "截面焊接后螺钉孔所在面的边不再水平：网格不合法";
    public const string WeldLostFace = "截面焊接后螺钉孔缺少所在面：网格未生成";
    public const string CapTriangulate = "端盖不能三角化：{0}";
    public const string FaceTriangulate = "Y＝{0} 的带孔面不能三角化：{1}";

    /// <summary>把资源文本用不变文化填进去。</summary>
    public static string Format(string pattern, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // With no arguments the pattern comes back as is, and its braces are not parsed. For
        // example, Format(Duplicate) returns the text with {0} still in it.
        return args is null || args.Length == 0
            ? pattern
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern, args);
    }
}
