/*
 * Finds the uniform scale range that keeps a three-axis model at least 0.4 on every axis and
 * within the printable size, and turns a size requested on one axis into one clamped scale for all
 * axes. ScaleFromAxis validates its inputs, then relies on GetScaleRange for both bounds.
 */
namespace PriraFen.Core.Printing;

public readonly record struct ModelSizeScaleRange(float Minimum, float Maximum);

public readonly record struct ModelSizeScaleResult(
    float Scale,
    float X,
    float Y,
    float Z,
    bool WasClamped);

public static class ModelSizeScalePolicy
{
    public const float MinimumAxisSize = 0.4f;

    public static ModelSizeScaleRange GetScaleRange(
        IReadOnlyList<float> originalSize,
        IReadOnlyList<float> printableSize)
    {
        ValidateDimensions(originalSize, nameof(originalSize));
        ValidateDimensions(printableSize, nameof(printableSize));

        // The largest ratio wins so every axis reaches the minimum; e.g. original (2, 0.8, 4)
        // gives max(0.2, 0.5, 0.1) = 0.5.
        var minimum = Enumerable.Range(0, 3)
            .Max(index => MinimumAxisSize / originalSize[index]);
        // The smallest ratio wins so no axis overflows; e.g. printable (10, 8, 20) over (2, 0.8,
        // 4) gives min(5, 10, 5) = 5.
        var maximum = Enumerable.Range(0, 3)
            .Min(index => printableSize[index] / originalSize[index]);
        if (maximum < minimum)
        {
            throw new InvalidOperationException("当前打印范围无法容纳满足最小尺寸限制的模型。");
        }

        return new ModelSizeScaleRange(minimum, maximum);
    }

    public static ModelSizeScaleResult ScaleFromAxis(
        IReadOnlyList<float> originalSize,
        IReadOnlyList<float> printableSize,
        int axisIndex,
        float requestedSize)
    {
        ValidateDimensions(originalSize, nameof(originalSize));
        if (axisIndex is < 0 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(axisIndex));
        }

        if (!float.IsFinite(requestedSize) || requestedSize <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedSize));
        }

        var scaleRange = GetScaleRange(originalSize, printableSize);
        var requestedScale = requestedSize / originalSize[axisIndex];
        // Requesting 20 on axis 0 of (2, 0.8, 4) asks for scale 10, which clamps to 5, giving
        // sizes (10, 4, 20).
        var scale = Math.Clamp(requestedScale, scaleRange.Minimum, scaleRange.Maximum);
        // WasClamped is true only when clamping moved the scale by more than 0.0001.
        return new ModelSizeScaleResult(
            scale,
            originalSize[0] * scale,
            originalSize[1] * scale,
            originalSize[2] * scale,
            Math.Abs(scale - requestedScale) > 0.0001f);
    }

    private static void ValidateDimensions(IReadOnlyList<float> dimensions, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(dimensions);
        // Only the first three entries are checked and used; any extra entries are ignored.
        if (dimensions.Count < 3 || dimensions.Take(3).Any(value => !float.IsFinite(value) || value <= 0f))
        {
            throw new ArgumentException(
                "尺寸必须包含三个有效的正数轴值。",
                parameterName);
        }
    }
}
