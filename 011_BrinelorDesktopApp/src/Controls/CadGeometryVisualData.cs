using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 几何视觉构造结果；来源编号指向输入三角形，位置是相机无关的世界坐标。
/// </summary>
internal sealed record CadGeometryVisualData(
    Vector3[] Orange,
    Vector3[] White,
    Vector3[] Outline,
    int[] OrangeSources,
    int[] WhiteSources);
