/*
 * Holds the fixed report phrases for convex decomposition of a section and its solid step: too few
 * points, failed triangulation, unmapped results, emptiness and non-finite values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using TorviNia.Core.Geometry;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>凸剖分与实体步骤的报告文本。</summary>
public static class SplitCollarCellsText
{
    public const string TooFewPoints = "截面点不足三个：不能凸剖分";
    public const string Triangulate = "截面不能三角化：";
    public const string Unmapped = "截面三角化结果映不回截面顶点：不能凸剖分";
    public const string SectionUnusable = "截面不能构造：成员实体区间未解析";
    public const string Empty = "凸剖分为空";
    public const string Unresolved = "数值非有限：未解析";
    public const string BodySuffix = "实体";
}
