/*
 * Tags a threaded body's outer outline; Circular, ordinal zero, is the enum default.
 */
namespace TorviNia.Geometry.Templates.Threads;

/// <summary>
/// 螺纹体外周的三种轮廓：圆形、六边形、多瓣形。
/// </summary>
public enum ThreadedBodyOuterProfile
{
    Circular,
    Hexagonal,
    Lobed
}
