namespace TorviNia.Core.Models;

/// <summary>三维笛卡尔直角坐标系中的向量，单位为毫米，基准面为构建平板。</summary>
/// <param name="X">OpenSCAD 坐标系中的 X 轴分量，正方向朝右。</param>
/// <param name="Y">OpenSCAD 坐标系中的 Y 轴分量，正方向朝前。</param>
/// <param name="Z">OpenSCAD 坐标系中的 Z 轴分量，正方向朝上。</param>
public readonly record struct CadVector3(double X, double Y, double Z)
{
    /// <summary>零向量。</summary>
    public static CadVector3 Zero { get; } = new(0, 0, 0);

    /// <summary>三个分量均为 1。</summary>
    public static CadVector3 One { get; } = new(1, 1, 1);

    /// <summary>将两个向量按分量相加。</summary>
    /// <param name="left">左操作数。</param>
    /// <param name="right">右操作数。</param>
    /// <returns>分量求和的新向量。</returns>
    public static CadVector3 operator +(CadVector3 left, CadVector3 right) =>
        new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

    /// <summary>将右操作数从左操作数中按分量减去。</summary>
    /// <param name="left">被减数向量。</param>
    /// <param name="right">减数向量。</param>
    /// <returns>分量求差的新向量。</returns>
    public static CadVector3 operator -(CadVector3 left, CadVector3 right) =>
        new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
};
