using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>凸块轴对齐包围盒（Min/Max）。</summary>
public readonly record struct SplitCollarConvexBounds(CadVector3 Min, CadVector3 Max);
