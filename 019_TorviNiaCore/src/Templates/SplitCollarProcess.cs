namespace TorviNia.Core.Templates;

/// <summary>
/// 工艺门禁入参：材料、设备与当前层高。
/// </summary>
public sealed record SplitCollarProcess(
    string Material,
    string Device,
    double LayerHeight);
