/*
 * Holds a model's position, rotation and scale as an immutable value; the uniform scale multiplies
 * each per-axis scale to give that axis's effective scale.
 */
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Workspace;

public readonly record struct ModelTransformState(
    double PositionX,
    double PositionY,
    double PositionZ,
    double RotationX,
    double RotationY,
    double RotationZ,
    double UniformScale)
{
    /// <summary>
    /// The per-axis scales keep their 1.0 initializers here, so every effective scale is 1.
    /// </summary>
    public static ModelTransformState Identity { get; } = new(
        0, 0, 0, 0, 0, 0, 1.0);

    // --- Independent Axis Scaling Support ---
    public double ScaleX { get; init; } = 1.0;
    public double ScaleY { get; init; } = 1.0;
    public double ScaleZ { get; init; } = 1.0;

    /// <summary>Uniform scale combined with the per-axis scale.</summary>
    [JsonIgnore]
    public double EffectiveScaleX => UniformScale * ScaleX;

    [JsonIgnore]
    public double EffectiveScaleY => UniformScale * ScaleY;

    [JsonIgnore]
    public double EffectiveScaleZ => UniformScale * ScaleZ;

    /// <summary>
    /// Geometric mean of the effective scales; the product is not serialized. For example, 2, 1 and
    /// 4 give Cbrt(8) = 2.
    /// </summary>
    [JsonIgnore]
    public double RepresentativeScale => Math.Cbrt(EffectiveScaleX * EffectiveScaleY * EffectiveScaleZ);
}
