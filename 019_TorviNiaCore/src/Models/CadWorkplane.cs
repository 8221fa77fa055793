namespace TorviNia.Core.Models;

/// <summary>表示三维建模中的工作平面，包含原点与局部坐标轴方向。</summary>
/// <param name="Origin">构建平板坐标系下的原点位置。</param>
/// <param name="AxisX">工作平面的水平局部坐标轴方向。</param>
/// <param name="AxisY">工作平面的垂直局部坐标轴方向。</param>
/// <param name="Normal">工作平面的面法线方向。</param>
public sealed record CadWorkplane(CadVector3 Origin, CadVector3 AxisX, CadVector3 AxisY, CadVector3 Normal)
{
    /// <summary>构建平板工作平面：原点在 OpenSCAD 坐标系原点，X 朝右、Y 朝前、Z 朝上。</summary>
    public static CadWorkplane BuildPlate { get; } = new(
        Origin: CadVector3.Zero,
        AxisX: new CadVector3(1, 0, 0),
        AxisY: new CadVector3(0, 1, 0),
        Normal: new CadVector3(0, 0, 1));
}
