/*
 * Holds a section cut's 2D contours with the origin and axes that place them, defaulting to world
 * X and Y, plus an optional source asset, a revision and a start fraction.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Operations;

/// <summary>已互不相交的有方向轮廓面积之和指示抽取剖面；轮廓和原点均为源实体局部坐标。</summary>
public sealed record CadSectionDefinition(IReadOnlyList<CadVector2[]> Contours)
{
    public Guid? SourceAssetId { get; init; }
    public long SourceRevision { get; init; }
    public CadVector3 Origin { get; init; }
    public CadVector3 XAxis { get; init; } = new(1, 0, 0);
    public CadVector3 YAxis { get; init; } = new(0, 1, 0);
    public double StartFraction { get; init; }
}
