/*
 * Describes an axis-aligned box by its minimum and maximum corners, with size and center derived
 * from them. Validate throws ArgumentOutOfRangeException unless both corners are finite and the
 * size is strictly positive on every axis.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// 模型局部坐标边界。
/// </summary>
public readonly record struct AigcModelBounds(
    Vector3 Minimum,
    Vector3 Maximum)
{
    /// <summary>获取边界尺寸。</summary>
    public Vector3 Size => Maximum - Minimum;

    /// <summary>获取边界中心。</summary>
    public Vector3 Center => (Minimum + Maximum) / 2f;

    /// <summary>
    /// 校验边界是否包含有限的正尺寸。
    /// </summary>
    public void Validate()
    {
        Vector3 size = Size;
        // A box that is flat or inverted on any axis, with Maximum at or below Minimum, fails this
        // check.
        if (!IsFinite(Minimum) || !IsFinite(Maximum) ||
            size.X <= 0f || size.Y <= 0f || size.Z <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Maximum),
                "模型边界必须包含有限的正尺寸。");
        }
    }

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
