using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>时间轴结果：各段、最坏种类与起点种类。</summary>
public sealed record BushingTimelineResult(IReadOnlyList<BushingPathRun> Runs, BushingPathClass Worst,
    BushingPathClass StartClass);
