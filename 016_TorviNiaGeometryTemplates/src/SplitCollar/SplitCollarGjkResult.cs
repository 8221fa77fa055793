/*
 * Holds a GJK/EPA distance query's outcome: stop reason, lower and upper distance bounds,
 * iteration count, plus optional EPA normal and witness points.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>GJK/EPA 求距结果（停止原因、距离上下界、迭代次数，命中时附法向与证人点）。</summary>
public sealed record SplitCollarGjkResult(SplitCollarGjkStop Stop, double Lo, double Hi, int Iterations)
{
    /// <summary>命中 = <see cref="SplitCollarGjkStop.Hit"/>。</summary>
    public bool Hit => Stop == SplitCollarGjkStop.Hit;

    /// <summary>EPA world 法向（可无）。</summary>
    public CadVector3? Normal { get; init; }

    /// <summary>证人点 world（可无）。</summary>
    public CadVector3? WitnessA { get; init; }

    /// <summary>
    /// World-space counterpart to WitnessA; null when not set.
    /// </summary>
    public CadVector3? WitnessB { get; init; }
}
