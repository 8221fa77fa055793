using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// 时间轴上的一个采样位置：步序号、总步数、步内进度、全局位置与对应的路径行。
/// </summary>
public sealed record BushingTimelinePosition(int StepIndex, int StepCount, double StepProgress, double Global,
    BushingPathRow Row);
