/*
 * Grades nut coverage of a screw shank and an adjusting nut's coverage of a finite shaft.
 */
using System.Numerics;
using TorviNia.Core.Geometry;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>螺母与螺杆的覆盖结论（<c>h ≤ t</c>）。</summary>
public enum SplitCollarThreadCoverage
{
    None,
    Touch,
    Partial,
    Full
}

/// <summary>调节螺母的有限轴覆盖结论。</summary>
public enum SplitCollarShaftCoverage
{
    Full,
    Partial,
    TouchEnd,
    None
}
