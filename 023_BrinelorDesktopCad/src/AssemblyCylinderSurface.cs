using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// 圆柱薄壳装配中的一个面。
/// </summary>
/// <param name="Frame">面所属薄壳的体坐标系。</param>
/// <param name="Radius">面的半径。</param>
/// <param name="IsInner">是否为朝向轴线的内面。</param>
/// <param name="Triangles">薄壳体坐标下的面片三角形。</param>
public sealed record AssemblyCylinderSurface(
    CadRigidPose Frame,
    double Radius,
    bool IsInner,
    IReadOnlyList<CadVector3[]> Triangles);
