/*
 * Rescales imported objects into millimetres by multiplying each object's transform position and
 * size by one factor. NormalizeToMillimeters measures the combined bounding box of all objects and
 * passes it to ResolveScaleToMillimeters, which infers the factor from expected millimetre
 * dimensions. The objects are scaled only when that result reports ScaleApplied. ApplyExplicitUnit
 * instead maps a chosen unit to a fixed factor. Scaled objects are new records built with
 * with-expressions, and the input list is returned as is whenever no scaling happens.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Importing;

/// <summary>
/// ScaleFactor is 1 on every path where ScaleApplied is false, and ExpectedSize is always null on
/// the explicit-unit path.
/// </summary>
public sealed record ImportedModelNormalizationResult(
    IReadOnlyList<CadObject> Objects,
    bool ScaleApplied,
    double ScaleFactor,
    CadVector3 SourceSize,
    CadVector3? ExpectedSize,
    string Reason);

/// <summary>
/// 外部 AIGC 模型导入后归一化到 CAD 毫米空间。
/// OBJ 顶点仍保持原始数值；此结果只描述导入对象的 Transform 修正。
/// </summary>
public static class ImportedModelUnitNormalizer
{
    /// <summary>
    /// Each per-axis ratio may differ from the median ratio by at most 15 percent before inferred
    /// scaling is refused.
    /// </summary>
    const double AxisRatioTolerance = 0.15;
    /// <summary>
    /// This 2 percent band is used both to snap a factor onto a power of ten and to treat a snapped
    /// factor of 1 as no change.
    /// </summary>
    const double IdentityScaleTolerance = 0.02;
    const double MinimumDimension = 1e-9;
    const double MinimumScaleFactor = 1e-6;
    const double MaximumScaleFactor = 1e6;

    public static ImportedModelNormalizationResult NormalizeToMillimeters(
        IReadOnlyList<CadObject> objects,
        IReadOnlyList<float>? expectedDimensionsMillimeters)
    {
        ArgumentNullException.ThrowIfNull(objects);
        // Returns before CalculateBoundsSize runs, because LINQ Min and Max throw on an empty
        // sequence.
        if (objects.Count == 0) {
            return new(objects, false, 1, CadVector3.Zero, null, "模型中没有可归一化对象。");
        }

        var sourceSize = CalculateBoundsSize(objects);
        var scaleResult = ResolveScaleToMillimeters(sourceSize, expectedDimensionsMillimeters);
        if (!scaleResult.ScaleApplied) {
            return new(objects, false, scaleResult.ScaleFactor, scaleResult.SourceSize, scaleResult.ExpectedSize, scaleResult.Reason);
        }

        // Position and size share the factor, so placements scale about the origin and the gaps
        // between objects grow in proportion.
        var scaled = objects.Select(item => item with {
            Transform = item.Transform with {
                Position = Scale(item.Transform.Position, scaleResult.ScaleFactor),
                Size = Scale(item.Transform.Size, scaleResult.ScaleFactor),
            },
        }).ToArray();

        return new(
            scaled,
            true,
            scaleResult.ScaleFactor,
            sourceSize,
            scaleResult.ExpectedSize,
            "已根据 AIGC 毫米尺寸元数据归一化外部模型单位。");
    }

    public static ImportedModelNormalizationResult ApplyExplicitUnit(
        IReadOnlyList<CadObject> objects,
        ImportedModelLengthUnit sourceUnit)
    {
        ArgumentNullException.ThrowIfNull(objects);
        // Each factor is the number of millimetres in one source unit, and an undefined enum value
        // throws.
        var scaleFactor = sourceUnit switch
        {
            ImportedModelLengthUnit.Millimeter => 1d,
            ImportedModelLengthUnit.Centimeter => 10d,
            ImportedModelLengthUnit.Meter => 1000d,
            _ => throw new ArgumentOutOfRangeException(nameof(sourceUnit)),
        };
        var sourceSize = objects.Count == 0 ? CadVector3.Zero : CalculateBoundsSize(objects);
        if (objects.Count == 0 || scaleFactor == 1) {
            return new(
                objects,
                false,
                1,
                sourceSize,
                null,
                sourceUnit == ImportedModelLengthUnit.Millimeter
                    ? "用户已明确选择 1 OBJ unit = 1 mm。"
                    : "模型中没有可换算对象。");
        }

        var scaled = objects.Select(item => item with {
            Transform = item.Transform with {
                Position = Scale(item.Transform.Position, scaleFactor),
                Size = Scale(item.Transform.Size, scaleFactor),
            },
        }).ToArray();
        return new(
            scaled,
            true,
            scaleFactor,
            sourceSize,
            null,
            $"已按用户选择的 {sourceUnit} 单位换算为毫米。");
    }

    public static ImportedModelUnitScaleResult ResolveScaleToMillimeters(
        CadVector3 sourceSize,
        IReadOnlyList<float>? expectedDimensionsMillimeters)
    {
        if (!IsFinitePositive(sourceSize.X) || !IsFinitePositive(sourceSize.Y) || !IsFinitePositive(sourceSize.Z)) {
            return new(false, 1, sourceSize, null, "外部模型包围盒尺寸无效。");
        }

        if (expectedDimensionsMillimeters is null || expectedDimensionsMillimeters.Count < 3
            || !IsFinitePositive(expectedDimensionsMillimeters[0])
            || !IsFinitePositive(expectedDimensionsMillimeters[1])
            || !IsFinitePositive(expectedDimensionsMillimeters[2])) {
            return new(false, 1, sourceSize, null, "缺少有效的毫米尺寸元数据。");
        }

        var expectedSize = new CadVector3(
            expectedDimensionsMillimeters[0],
            expectedDimensionsMillimeters[1],
            expectedDimensionsMillimeters[2]);
        // Axes are matched by rank after sorting, not by label, so differing axis order still
        // lines up. For example, source (0.2, 0.1, 0.05) against expected (50, 100, 200) sorts to
        // ratios 1000, 1000 and 1000.
        var sortedSource = new[] { sourceSize.X, sourceSize.Y, sourceSize.Z };
        var sortedExpected = new[] { expectedSize.X, expectedSize.Y, expectedSize.Z };
        Array.Sort(sortedSource);
        Array.Sort(sortedExpected);
        var ratios = new[] {
            sortedExpected[0] / sortedSource[0],
            sortedExpected[1] / sortedSource[1],
            sortedExpected[2] / sortedSource[2],
        };

        // 取三轴比例的中位数作为候选倍率；三轴比例应强一致，否则拒绝盲目缩放。
        var candidate = ratios.Order().ElementAt(1);
        // The middle ratio is the candidate. Ratios of 10, 10 and 12 are refused, because 12 / 10
        // - 1 = 0.2 exceeds 0.15.
        if (!double.IsFinite(candidate) || candidate < MinimumScaleFactor || candidate > MaximumScaleFactor
            || ratios.Any(ratio => !double.IsFinite(ratio) || Math.Abs(ratio / candidate - 1) > AxisRatioTolerance)) {
            return new(false, 1, sourceSize, expectedSize, "外部模型与尺寸元数据的三轴比例不一致，已跳过自动换算。");
        }

        // A candidate of 98.5 snaps to 100. A candidate of 1.015 snaps to 1, which the next check
        // reports as already being millimetres. A candidate of 50 matches no common factor and is
        // applied unchanged.
        candidate = SnapToCommonUnitFactor(candidate);
        if (Math.Abs(candidate - 1) <= IdentityScaleTolerance) {
            return new(false, 1, sourceSize, expectedSize, "外部模型已使用毫米单位。");
        }
        return new(true, candidate, sourceSize, expectedSize, "已根据 AIGC 毫米尺寸元数据推导外部模型单位倍率。");
    }

    static CadVector3 CalculateBoundsSize(IReadOnlyList<CadObject> objects)
    {
        var minimumX = objects.Min(item => item.Transform.MinimumX);
        var minimumY = objects.Min(item => item.Transform.MinimumY);
        var minimumZ = objects.Min(item => item.Transform.MinimumZ);
        var maximumX = objects.Max(item => item.Transform.MaximumX);
        var maximumY = objects.Max(item => item.Transform.MaximumY);
        var maximumZ = objects.Max(item => item.Transform.MaximumZ);
        return new(maximumX - minimumX, maximumY - minimumY, maximumZ - minimumZ);
    }

    static CadVector3 Scale(CadVector3 value, double factor) => new(value.X * factor, value.Y * factor, value.Z * factor);

    /// <summary>
    /// The common factors are ten apart, so at most one lies within 2 percent. When none does,
    /// FirstOrDefault returns the candidate it was given as its default.
    /// </summary>
    static double SnapToCommonUnitFactor(double candidate)
    {
        // OBJ 很常见 m/cm/mm 互转；未命中常见倍率时保留原候选倍率。
        return new[] { 0.001d, 0.01d, 0.1d, 1d, 10d, 100d, 1000d }
            .FirstOrDefault(factor => Math.Abs(candidate / factor - 1) <= IdentityScaleTolerance, candidate);
    }

    /// <summary>
    /// Rejects NaN, infinity and sizes at or below 1e-9, and it also accepts the float metadata
    /// values through implicit widening.
    /// </summary>
    static bool IsFinitePositive(double value) => double.IsFinite(value) && value > MinimumDimension;
}
