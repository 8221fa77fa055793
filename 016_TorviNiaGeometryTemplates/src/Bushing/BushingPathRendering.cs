using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>每一段区间 + 它的类别。</summary>
public readonly record struct BushingClassSpan(BushingPathClass Class, BushingInterval Span);

/// <summary>路径上的一段<strong>等类</strong>：起点、终点与该段的种类。</summary>
public readonly record struct BushingPathRun(double Start, double End, BushingPathClass Class)
{
    /// <summary>零长度的一段（起止相同）。</summary>
    public bool IsPointEvent => Start == End;
}

/// <summary>路线上的一个读数：距离 + 该处的种类。</summary>
public readonly record struct BushingPathReading(double Distance, BushingPathClass Class);
