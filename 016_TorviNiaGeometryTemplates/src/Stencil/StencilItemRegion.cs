using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>单个零件及其平面区域。<see cref="Region"/> 为 Clipper 整数路径；
/// <see cref="Area"/> 是它的面积。</summary>
public sealed record StencilItemRegion(CookieCutterItem Item, Paths64 Region, double Area);
