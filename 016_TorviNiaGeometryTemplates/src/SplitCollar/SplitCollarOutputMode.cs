using System.Numerics;
using TorviNia.Core.Geometry;
using TorviNia.Geometry.Solids.Operations;
using TorviNia.Geometry.Solids.Primitives;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>输出模式。</summary>
public enum SplitCollarOutputMode
{
    /// <summary>
    /// Edit is the zero value, so an unset mode reads as Edit.
    /// </summary>
    Edit,
    Recommended
}
