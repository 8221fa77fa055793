using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 时间轴上的一个位置：第几步、共几步、步内进度、全局进度，以及对应的路径行。
/// </summary>
public sealed record BearingHousingTimelinePosition(
    int StepIndex,
    int StepCount,
    double StepProgress,
    double Global,
    BearingHousingPathRow Row);
