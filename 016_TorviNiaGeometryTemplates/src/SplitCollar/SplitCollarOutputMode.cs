using System.Numerics;
using TorviNia.Core.Geometry;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>输出模式。</summary>
public enum SplitCollarOutputMode
{
    /// <summary>
    /// Edit is the zero value, so an unset mode reads as Edit.
    /// </summary>
    Edit,
    Recommended,
    /// <summary>The pose chosen in the spec (<c>output.pose</c>).</summary>
    Print
}
