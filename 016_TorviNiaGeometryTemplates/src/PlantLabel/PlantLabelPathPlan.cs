using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>
/// 식물 라벨 경로 계획 — 오프셋과 단계값(0~100) 사이의 변환과 가림 구간 검사를 맡습니다.
/// 단계값 0~46은 진입, 46~54는 목표 도달, 54~100은 이탈입니다.
/// </summary>
public sealed class PlantLabelPathPlan
{
    /// <summary>경로 모드.</summary>
    public required string Kind { get; init; }
    /// <summary>최초 오프셋.</summary>
    public required double O0 { get; init; }
    /// <summary>가림 구간(오프셋 A~B).</summary>
    public required IReadOnlyList<PlantLabelHit> Intervals { get; init; }

    /// <summary>
    /// Offset at which the target is first covered. Values up to 1e-7 count as not blocked.
    /// </summary>
    public double Top { get; init; }

    /// <summary>Top이 0보다 크면 목표가 가려져 있습니다.</summary>
    public bool Blocked => Top > 1e-7;

    /// <summary>
    /// Blocked이면 Top에 해당하는 진입 단계값, 아니면 null입니다.
    /// </summary>
    public double? Progress => Blocked ? ProgressIn(Top) : null;

    /// <summary>
    /// 진입 구간: 오프셋 → 단계값(0~46).
    /// </summary>
    public double ProgressIn(double o) { return 46 * (O0 - o) / O0; }

    /// <summary>이탈 구간: 오프셋 → 단계값(54~100).</summary>
    public double ProgressOut(double o) { return 54 + 46 * o / O0; }

    /// <summary>
    /// 오프셋이 경계를 뺀 가림 구간 안에 드는지 봅니다.
    /// </summary>
    public bool HitAt(double o)
    {
        // Both ends are narrowed by 1e-7, so an offset that only touches A or B is not a hit.
        return Intervals.Any(x => o > x.A + 1e-7 && o < x.B - 1e-7);
    }

    public IReadOnlyList<PlantLabelHit> First { get; init; } = [];
    public IReadOnlyList<PlantLabelHit> AtTarget { get; init; } = [];
    public IReadOnlyList<PlantLabelHit> Touch { get; init; } = [];
    public IReadOnlyList<PlantLabelHit> Near { get; init; } = [];
    public double OffsetAt(double t)
    {
        // 단계값 → 오프셋; 46~54에서는 목표에 닿아 있습니다.
        if (t <= 0) { return O0; }
        // ProgressIn and OffsetAt divide by O0 and 46, so O0 must not be zero. Example: O0 = 10
        // and t = 23 give offset 5. ProgressIn(5) gives 23 back, and ProgressOut(5) gives 77.
        if (t <= 46) { return O0 * (1 - t / 46); }
        if (t <= 54) { return 0; }
        // Values above 100 fall through to O0, the same as values at or below 0.
        if (t <= 100) { return O0 * (t - 54) / 46; }
        return O0;
    }

    /// <summary>
    /// 기본 분기점(0, 46, 54, 100)과 구간 경계 오프셋에 해당하는 단계값들입니다.
    /// </summary>
    public IReadOnlyList<double> Breaks
    {
        get
        {
            var xs = new List<double> { 0, 46, 54, 100 };
            // Each event offset gives two steps, one on the way in and one on the way out.
            xs.AddRange(Events.SelectMany(q => new[]
                { Math.Round(ProgressIn(q), 6), Math.Round(ProgressOut(q), 6) }));
            // Rounding to 6 places lets near-equal steps merge under Distinct. Values outside
            // 0–100 are dropped.
            return [.. xs.Where(x => x >= 0 && x <= 100).Distinct().Order()];
        }
    }

    /// <summary>
    /// 구간 경계 오프셋들(0과 O0 포함, 범위 안의 값만).
    /// </summary>
    public IReadOnlyList<double> Events =>
        [.. new[] { O0, 0.0 }
            .Concat(Intervals.SelectMany(x => new[] { x.A, x.B }))
            .Where(v => double.IsFinite(v) && v >= 0 && v <= O0)
            .Select(v => Math.Round(v, 9)).Distinct().Order()];
}
