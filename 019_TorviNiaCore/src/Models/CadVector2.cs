namespace TorviNia.Core.Models;

/// <summary>二维平面向量。</summary>
/// <param name="X">水平方向分量。</param>
/// <param name="Y">垂直方向分量。</param>
public readonly record struct CadVector2(double X, double Y)
{
    /// <summary>零向量。</summary>
    public static CadVector2 Zero { get; } = new(0, 0);
}
