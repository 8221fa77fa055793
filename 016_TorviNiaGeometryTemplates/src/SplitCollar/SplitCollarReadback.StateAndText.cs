/*
 * Declares where readback data comes from (a mesh or an STL file), the verdict for each readback
 * item, and the format strings for readback report rows.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>回读的数据来源。</summary>
public enum SplitCollarReadbackSource
{
    Mesh,
    Stl
}

/// <summary>回读项的结论。</summary>
public enum SplitCollarReadbackState
{
    Ok,
    Unconfirmed,
    Bad,
    Low
}

/// <summary>回读报告的文本与格式串。</summary>
public static class SplitCollarReadbackText
{
    /// <summary>
    /// The {0} slots are filled through composite formatting; HoleTag is the only string with a
    /// second slot, {1}.
    /// </summary>
    public const string Components = "{0} 连通实体数";
    public const string Closed = "{0} 按坐标闭合、体积为正";
    public const string HoleTag = "{0} 孔 {1}";
    public const string HolePass = "{0} 实际通道直径";
    public const string HolePassNote = "外切多边形：边到孔轴＝h/2";
    /// <summary>
    /// Its {0} takes a count of detected hole rings; the text states that exactly one is expected.
    /// </summary>
    public const string HoleNotFound = "耳中面截面上识别到 {0} 个孔环（应恰为 1 个）";
    public const string HoleAxis = "{0} 孔轴 |X|";
    public const string HoleEnd = "{0} 到耳端 tEnd（离散）";
    public const string HoleZ = "{0} 到上下端面 tZ（离散）";
    public const string HoleRing = "{0} 内缘到外圆半径 R（孔只切耳）";
    public const string HoleRingNote = "外切多边形顶点比 h/2 多至多一个弦高";
    public const string Gap = "自由缝（+X 环壁处／耳区）";
    public const string GapNeg = "−X 侧接缝（环壁处／耳区）";
    public const string GapNote = "耳区 {0}";
    public const string Bridge = "−X 背桥（Y＝0 处有材料）";
    public const string Ear = "耳厚 tEar（耳区截线）";
    public const string BoreCenter = "剩余圆弧共同圆心偏移";
    public const string BoreDiameter = "剩余圆弧共同直径（切线拟合）";
    public const string BorePass = "最小通径（共同圆心到内孔边 ×2）";
    public const string Ring = "环壁最薄 tRing（离散）";
    public const string RingNote = "外圆内接：边中点比 R 小至多一个弦高";
    /// <summary>
    /// Paired with BoreMissingNote, for when no inner bore edge is recognised and no common centre
    /// exists.
    /// </summary>
    public const string BoreMissing = "剩余圆弧共同圆心";
    public const string BoreMissingNote = "没有可识别的内孔边";
}
