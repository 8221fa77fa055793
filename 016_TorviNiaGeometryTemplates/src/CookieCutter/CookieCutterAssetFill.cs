using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>资产里一个 fill 元素：元素 id、组成它的环列表以及填充规则。</summary>
public sealed record CookieCutterAssetFill(
    string ElementId,
    IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
    string Rule);

/// <summary>资产里一条线：所属元素 id、线 id、点列、是否闭合以及线宽。</summary>
public sealed record CookieCutterAssetLine(
    string ElementId,
    string LineId,
    IReadOnlyList<CookieCutterPoint> Points,
    bool Closed,
    double Width);

/// <summary>一份资产 SVG 的解析回执：原始结果、fills、lines、诊断以及可选的包围盒。</summary>
public sealed record CookieCutterAssetSvg(
    HolidayPendantSvgResult Raw,
    IReadOnlyList<CookieCutterAssetFill> Fills,
    IReadOnlyList<CookieCutterAssetLine> Lines,
    IReadOnlyList<CookieCutterDiagnostic> Diagnostics,
    CookieCutterBounds? Bounds);
