using System.Security.Cryptography;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>
/// 식물 라벨 실행 묶음의 솔리드 하나 — 역할, 솔리드명, 지문, 크기, 자세와 프린트 크기를 담습니다.
/// </summary>
public sealed class PlantLabelMember
{
    /// <summary>역할.</summary>
    public required string Role { get; init; }
    /// <summary>솔리드명.</summary>
    public required string Name { get; init; }
    /// <summary>솔리드.</summary>
    public required PlantLabelSolid Solid { get; init; }
    /// <summary>지문.</summary>
    public required string Fingerprint { get; init; }
    /// <summary>솔리드 크기.</summary>
    public required IReadOnlyList<double> Size { get; init; }

    /// <summary>
    /// 자세.
    /// </summary>
    public required string Pose { get; init; }
    /// <summary>프린트 크기.</summary>
    public required IReadOnlyList<double> PrintSize { get; init; }
}

/// <summary>
/// 식물의 자리 판정 결과 — 안착 여부, 간격, 접촉 면적과 종류, 전체 면적, 접촉 부품들.
/// </summary>
public sealed record PlantLabelSeat(
    bool Seated, double Gap, double Area, string Kind, double TotalArea,
    IReadOnlyList<PlantLabelContactPart> Contacts);

/// <summary>
/// 찰흙 측정 결과 — 깊이, 찰흙 높이, 머리 위 여유, 읽기 여유와 선택 값들, 장애물과 그 근접 거리.
/// </summary>
public sealed record PlantLabelSoil(
    double Depth, double SoilY, double HeadAbove, double ReadClear,
    double? TextMin, double? Pot, double? BottomGap, double? Reading,
    PlantLabelBox? Obstacle, double? ObstacleNear);
