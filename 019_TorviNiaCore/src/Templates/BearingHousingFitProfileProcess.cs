namespace TorviNia.Core.Templates;

/// <summary>
/// 座孔配合试片条件档位里的进程（材料、设备、层高及方向）
/// </summary>
/// <param name="Material">材料．null是未知．</param>
/// <param name="Device">设备能力画像．null是未知．</param>
/// <param name="LayerHeight">层高</param>
/// <param name="Direction">输出方向（孔轴相对床面）</param>
public sealed record BearingHousingFitProfileProcess(
    string? Material, string? Device, double LayerHeight, string? Direction);
