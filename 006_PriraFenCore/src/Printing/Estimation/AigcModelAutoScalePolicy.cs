/*
 * Picks one uniform scale factor so that a model fits a fraction of the build volume, shrinking
 * models that are too large and enlarging models whose longest axis is under 5 mm. Resolve first
 * rejects non-finite or non-positive sizes. It then counts the thin axes, picks 80% of the volume
 * for thin models and 60% for others, and takes the smallest per-axis ratio of target to model
 * size. Models that already fit and are not tiny keep a factor of 1 and report a reason string.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// 模型自动缩放的计算结果。
/// </summary>
public sealed record AigcModelAutoScaleResult(
    bool ScaleApplied,
    float ScaleFactor,
    float BuildVolumeUtilization,
    int ThinAxisCount,
    string Reason);

/// <summary>
/// 根据打印平台尺寸计算模型自动缩放倍率；尺寸均使用 mm。
/// </summary>
public static class AigcModelAutoScalePolicy
{
    public const float GltfMetersToMillimeters = 1000f;
    public const float MinimumModelSizeMillimeters = 5f;
    public const float StandardBuildVolumeUtilization = 0.6f;
    public const float ThinModelBuildVolumeUtilization = 0.8f;
    public const float ThinAxisRatio = 0.25f;

    public static AigcModelAutoScaleResult Resolve(
        Vector3 modelSizeMillimeters,
        Vector3 buildVolumeMillimeters)
    {
        if (!IsFinitePositive(modelSizeMillimeters))
        {
            return new AigcModelAutoScaleResult(
                false,
                1f,
                StandardBuildVolumeUtilization,
                0,
                "模型尺寸无效，已跳过自动缩放。");
        }

        if (!IsFinitePositive(buildVolumeMillimeters))
        {
            return new AigcModelAutoScaleResult(
                false,
                1f,
                StandardBuildVolumeUtilization,
                0,
                "当前打印平台尺寸无效，已跳过自动缩放。");
        }

        float longestAxis = MathF.Max(
            modelSizeMillimeters.X,
            MathF.Max(modelSizeMillimeters.Y, modelSizeMillimeters.Z));
        float thinAxisThreshold = longestAxis * ThinAxisRatio;
        int thinAxisCount = CountAxesAtOrBelow(modelSizeMillimeters, thinAxisThreshold);
        // One or two thin axes mark a thin model. Three cannot occur, because the longest positive
        // axis is always above a quarter of itself.
        bool isThinModel = thinAxisCount is 1 or 2;
        float targetUtilization = isThinModel
            ? ThinModelBuildVolumeUtilization
            : StandardBuildVolumeUtilization;

        Vector3 targetVolume = buildVolumeMillimeters * targetUtilization;
        // Worked case: model (4, 4, 1) in volume (200, 200, 200). The threshold is 1, so Z counts
        // as thin, utilization is 0.8 and the target is 160 on each axis. The ratios are 40, 40
        // and 160, so the scale is 40.
        float scale = MathF.Min(
            targetVolume.X / modelSizeMillimeters.X,
            MathF.Min(targetVolume.Y / modelSizeMillimeters.Y,
                      targetVolume.Z / modelSizeMillimeters.Z));

        // Catches ratios that overflow to infinity, for example from an extremely small model
        // axis.
        if (!float.IsFinite(scale) || scale <= 0f)
        {
            return new AigcModelAutoScaleResult(
                false,
                1f,
                targetUtilization,
                thinAxisCount,
                "无法计算有效的平台适配倍率。");
        }

        bool exceedsBuildVolume = scale < 1f;
        bool belowMinimumAxis = longestAxis < MinimumModelSizeMillimeters;
        // A model that fits and whose longest axis is at least 5 mm keeps factor 1, even when it
        // could be enlarged.
        if (!exceedsBuildVolume && !belowMinimumAxis)
        {
            return new AigcModelAutoScaleResult(
                false,
                1f,
                targetUtilization,
                thinAxisCount,
                "模型毫米尺寸已在当前平台适配范围内。");
        }

        // When a model both exceeds the volume and is under 5 mm, the shrink reason wins. The P0
        // format prints the utilization as a whole percentage, such as 60%.
        string reason = exceedsBuildVolume
            ? $"模型超过平台 {targetUtilization:P0} 上限，已自动缩小。"
            : isThinModel
                ? "检测到明显薄方向，已按平台 80% 上限自动放大。"
                : "已按平台 60% 上限自动放大微小模型。";
        return new AigcModelAutoScaleResult(true, scale, targetUtilization, thinAxisCount, reason);
    }

    /// <summary>
    /// Axes exactly equal to the threshold also count as thin.
    /// </summary>
    private static int CountAxesAtOrBelow(Vector3 size, float threshold)
    {
        int count = 0;
        if (size.X <= threshold) count++;
        if (size.Y <= threshold) count++;
        if (size.Z <= threshold) count++;
        return count;
    }

    private static bool IsFinitePositive(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) &&
        value.X > 0f && value.Y > 0f && value.Z > 0f;
}
