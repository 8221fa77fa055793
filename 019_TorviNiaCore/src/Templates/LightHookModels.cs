/*
 * Immutable positional records that carry template geometry and lookup data: 2D pocket polylines
 * and segments, materials, ring clearances, board outlines and obstacles.
 */
namespace TorviNia.Core.Templates;
using TorviNia.Core.Models;
public sealed record LightHookPocket(
    IReadOnlyList<CadVector2> PlateLine,
    IReadOnlyList<CadVector2> Floor,
    IReadOnlyList<CadVector2> TipLine,
    IReadOnlyList<(CadVector2 From, CadVector2 To)> Segments);
/// <summary>
/// Dist is a caller-supplied function that maps a 3D point to a distance, and Search may be null.
/// </summary>
public sealed record LightHookMaterial(
    string Key,
    string Name,
    bool Unknown,
    string Group,
    double[]? Search,
    Func<CadVector3, double> Dist);
public sealed record LightHookRingClearance(
    double Gap,
    string Key,
    string Name,
    string Field,
    CadVector3 Point,
    LightHookRingClearance Unknown);
/// <summary>
/// Fix and Unknown are optional and default to null and false.
/// </summary>
public sealed record LightHookBoardShape(
    CadVector2[] Outline,
    string Name,
    string Key,
    string Field,
    string? Fix = null,
    bool Unknown = false);
public sealed record LightHookObstacle(
    CadVector2[] Outline,
    string Name,
    string Key,
    string Field,
    bool Unknown = false);
