/*
 * Holds a model's scale and XYZ Euler rotation and builds the matrix that moves the source center
 * to the origin, scales, rotates, and then places the result so its XY center sits at 0 and its
 * lowest point at Z=0. Placement bounds come from a copied vertex list when one was given,
 * otherwise from the eight corners of the source box. Rotation is stored as raw normalized angles
 * plus a snapped copy, and every setter re-derives the snapped copy, so changing the snap step
 * never loses the raw input. A uniform base scale is what Reset returns to and what automatic
 * scaling multiplies, and snapshots capture and restore the same state.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// AIGC 模型变换状态：确定性的缩放、旋转与摆盘。
///
/// 变换顺序为 原点化 中心 → 缩放 → XYZ 欧拉旋转 → 摆盘归位，
/// 旋转后的 Bounds 必须重新计算，underside to Z=0 的 Z 平移
/// 取旋转后的最低点，而不能固定换成缩放前的最低 Z。
/// </summary>
public sealed class AigcModelTransformState
{
    /// <summary>
    /// Every scale factor written by this class is clamped into this range.
    /// </summary>
    private const float MinimumScale = 0.001f;
    private const float MaximumScale = 1_000_000f;
    /// <summary>
    /// Normalized user angles before snapping; kept so the snapped angles can be recomputed
    /// whenever the snap step changes.
    /// </summary>
    private Vector3 rawRotationDegrees;
    private Vector3 rotationDegrees;
    /// <summary>
    /// Null when built from bounds only; placement then falls back to the box corners.
    /// </summary>
    private readonly Vector3[]? sourceVertices;
    private Vector3 scale = Vector3.One;
    /// <summary>
    /// Uniform base scale: Reset returns to it, ApplyAutomaticScale multiplies it, and snapshots
    /// store its X as ResetScale.
    /// </summary>
    private Vector3 unitScale = Vector3.One;
    private float rotationSnapDegrees = 5f;

    /// <summary>
    /// When true, SetSize writes one factor to all axes, discarding earlier per-axis differences.
    /// </summary>
    public bool IsAspectRatioLocked { get; set; } = true;

    /// <summary>
    /// Only the box is kept, so after rotation the corner-based bounds can be larger than the true
    /// vertex bounds would be.
    /// </summary>
    public AigcModelTransformState(AigcModelBounds sourceBounds)
    {
        sourceBounds.Validate();
        SourceBounds = sourceBounds;
    }

    public AigcModelTransformState(IReadOnlyList<Vector3> sourceVertices)
    {
        ArgumentNullException.ThrowIfNull(sourceVertices);
        // Non-finite coordinates are rejected here because NaN or infinity would corrupt every
        // Min/Max bounds pass.
        if (sourceVertices.Count < 3 || sourceVertices.Any(vertex => !IsFinite(vertex)))
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceVertices),
                "模型必须包含至少三个有限坐标顶点。");
        }

        // Copied with ToArray, so later edits to the caller's list do not move this model.
        this.sourceVertices = sourceVertices.ToArray();
        SourceBounds = CalculateBounds(this.sourceVertices);
        SourceBounds.Validate();
    }

    public AigcModelBounds SourceBounds { get; }

    /// <summary>旋转角度（度），范围 (-180, 180]。</summary>
    public Vector3 RotationDegrees => rotationDegrees;

    /// <summary>当前缩放；X/Y/Z 独立；可能被宽高锁拉成等比。</summary>
    public Vector3 Scale => scale;

    /// <summary>旋转吸附步长（度）；0 表示不吸附；默认 5°。</summary>
    public float RotationSnapDegrees
    {
        get => rotationSnapDegrees;
        set
        {
            // Zero disables snapping. Setting re-snaps the stored raw angles at once: raw 37 with
            // step 5 gives 35, and step 0 gives 37 again.
            if (!float.IsFinite(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            rotationSnapDegrees = value;
            rotationDegrees = ApplyRotationSnap(rawRotationDegrees);
        }
    }

    /// <summary>当前本地包围盒尺寸（未旋转前）。</summary>
    public Vector3 LocalSize => SourceBounds.Size * scale;

    /// <summary>
    /// Resets all three axes to one clamped uniform value, dropping any per-axis scale.
    /// </summary>
    public void SetUnitScale(float value)
    {
        if (!float.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        var clamped = Math.Clamp(value, MinimumScale, MaximumScale);
        unitScale = new Vector3(clamped);
        scale = unitScale;
    }

    public void ApplyAutomaticScale(float factor)
    {
        if (!float.IsFinite(factor) || factor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(factor));
        }

        // Only X is read because unitScale is always written with three equal components.
        var currentBase = unitScale.X;
        var nextBase = Math.Clamp(currentBase * factor, MinimumScale, MaximumScale);
        // The ratio actually achieved after clamping is applied to the per-axis scale, so
        // non-uniform ratios survive: base 1, factor 2 turns scale (1,2,1) into (2,4,2).
        var relativeFactor = nextBase / currentBase;
        unitScale = new Vector3(nextBase);
        scale = new Vector3(
            Math.Clamp(scale.X * relativeFactor, MinimumScale, MaximumScale),
            Math.Clamp(scale.Y * relativeFactor, MinimumScale, MaximumScale),
            Math.Clamp(scale.Z * relativeFactor, MinimumScale, MaximumScale));
    }

    /// <summary>
    /// Recomputed on every read, including a full transform pass over the vertices;
    /// TransformedBounds then makes a second pass.
    /// </summary>
    public Matrix4x4 Matrix => CreatePlacedMatrix();

    public AigcModelBounds TransformedBounds => TransformGeometry(Matrix);

    /// <summary>设置某轴的旋转角度（度）。</summary>
    public void SetRotation(ModelTransformAxis axis, float degrees)
    {
        if (!float.IsFinite(degrees))
        {
            throw new ArgumentOutOfRangeException(nameof(degrees));
        }

        // Stored normalized into (-180, 180] before snapping.
        rawRotationDegrees = SetComponent(rawRotationDegrees, axis, NormalizeDegrees(degrees));
        rotationDegrees = ApplyRotationSnap(rawRotationDegrees);
    }

    /// <summary>相对当前角度旋转（度）。</summary>
    public void AddRotation(ModelTransformAxis axis, float deltaDegrees)
    {
        if (!float.IsFinite(deltaDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(deltaDegrees));
        }

        // Deltas add to the raw angle, not the snapped one, so small steps accumulate: with step
        // 5, two +2 calls give raw 4, which snaps to 5.
        rawRotationDegrees = SetComponent(
            rawRotationDegrees,
            axis,
            NormalizeDegrees(GetComponent(rawRotationDegrees, axis) + deltaDegrees));
        rotationDegrees = ApplyRotationSnap(rawRotationDegrees);
    }

    /// <summary>设置某轴的目标 X/Y/Z 尺寸（mm）。宽高锁开启时保持等比。</summary>
    public void SetSize(ModelTransformAxis axis, float millimeters)
    {
        if (!float.IsFinite(millimeters) || millimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(millimeters));
        }

        // The factor is measured against the unrotated source size: source X of 20 mm set to 40 mm
        // gives 2, or (2,2,2) when locked.
        var baseline = GetComponent(SourceBounds.Size, axis);
        var factor = Math.Clamp(millimeters / baseline, MinimumScale, MaximumScale);
        scale = IsAspectRatioLocked
            ? new Vector3(factor)
            : SetComponent(scale, axis, factor);
    }

    /// <summary>相对当前尺寸加减（mm）。</summary>
    public void AddSize(ModelTransformAxis axis, float deltaMillimeters)
    {
        if (!float.IsFinite(deltaMillimeters))
        {
            throw new ArgumentOutOfRangeException(nameof(deltaMillimeters));
        }

        // Uses the current unrotated local size and floors the target at 0.1 mm: a 5 mm size with
        // delta -10 becomes 0.1 mm.
        var current = GetComponent(LocalSize, axis);
        SetSize(axis, Math.Max(0.1f, current + deltaMillimeters));
    }

    /// <summary>
    /// Lock state and snap step are kept.
    /// </summary>
    public void Reset()
    {
        rawRotationDegrees = Vector3.Zero;
        rotationDegrees = Vector3.Zero;
        scale = unitScale;
    }

    public float[][] ToNetworkRows()
    {
        return MeshMatrixConverter.ToNetworkRows(Matrix);
    }

    public AigcModelTransformSnapshot CreateSnapshot()
    {
        // Stores the raw rotation rather than the snapped one, so restoring re-derives the snapped
        // angles from the stored step.
        return new AigcModelTransformSnapshot(
            rawRotationDegrees,
            scale,
            unitScale.X,
            IsAspectRatioLocked,
            RotationSnapDegrees);
    }

    public void RestoreSnapshot(AigcModelTransformSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Non-finite or non-positive values are rejected; finite values are then clamped and
        // normalized rather than rejected.
        if (!IsFinite(snapshot.RotationDegrees)
            || !IsFinitePositive(snapshot.Scale)
            || !float.IsFinite(snapshot.ResetScale)
            || snapshot.ResetScale <= 0f
            || !float.IsFinite(snapshot.RotationSnapDegrees)
            || snapshot.RotationSnapDegrees < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(snapshot), "AIGC 模型变换快照包含无效数值。");
        }

        unitScale = new Vector3(Math.Clamp(snapshot.ResetScale, MinimumScale, MaximumScale));
        scale = Vector3.Clamp(
            snapshot.Scale,
            new Vector3(MinimumScale),
            new Vector3(MaximumScale));
        IsAspectRatioLocked = snapshot.IsAspectRatioLocked;
        // Written to the field, not the property, so the setter does not snap with stale raw
        // angles; it must precede the snap at the end, which reads this step.
        rotationSnapDegrees = snapshot.RotationSnapDegrees;
        rawRotationDegrees = new Vector3(
            NormalizeDegrees(snapshot.RotationDegrees.X),
            NormalizeDegrees(snapshot.RotationDegrees.Y),
            NormalizeDegrees(snapshot.RotationDegrees.Z));
        rotationDegrees = ApplyRotationSnap(rawRotationDegrees);
    }

    private Matrix4x4 CreatePlacedMatrix()
    {
        // System.Numerics uses row vectors, so the left-to-right product applies translation
        // first, then scale, then rotation about X, Y and Z in that order.
        var unplaced = Matrix4x4.CreateTranslation(-SourceBounds.Center)
            * Matrix4x4.CreateScale(scale)
            * Matrix4x4.CreateRotationX(rotationDegrees.X * (MathF.PI / 180f))
            * Matrix4x4.CreateRotationY(rotationDegrees.Y * (MathF.PI / 180f))
            * Matrix4x4.CreateRotationZ(rotationDegrees.Z * (MathF.PI / 180f));
        // 摆盘归位基于全部顶点或八角点包围盒：XY 中心归零，Z 底部落在 0。
        var placed = TransformGeometry(unplaced);
        // Example: rotated bounds X [-3,5] and minimum Z -4 give a shift of -1 in X and +4 in Z.
        var translation = new Vector3(-placed.Center.X, -placed.Center.Y, -placed.Minimum.Z);
        // Appended last so placement happens after rotation.
        return unplaced * Matrix4x4.CreateTranslation(translation);
    }

    private Vector3 ApplyRotationSnap(Vector3 value)
    {
        var snap = RotationSnapDegrees;
        if (snap <= 0f)
        {
            return value;
        }

        return new Vector3(
            Snap(value.X, snap),
            Snap(value.Y, snap),
            Snap(value.Z, snap));
    }

    private static float Snap(float value, float snap)
    {
        // Rounds to the nearest multiple, halves away from zero, then renormalizes because
        // rounding can pass 180: 179 with step 7 becomes 182 and then -178.
        return NormalizeDegrees(MathF.Round(value / snap, MidpointRounding.AwayFromZero) * snap);
    }

    private static AigcModelBounds TransformBounds(AigcModelBounds bounds, Matrix4x4 matrix)
    {
        // Infinite seeds let the first corner set both extremes.
        var minimum = new Vector3(float.PositiveInfinity);
        var maximum = new Vector3(float.NegativeInfinity);
        foreach (var corner in GetCorners(bounds))
        {
            var transformed = Vector3.Transform(corner, matrix);
            minimum = Vector3.Min(minimum, transformed);
            maximum = Vector3.Max(maximum, transformed);
        }

        return new AigcModelBounds(minimum, maximum);
    }

    private AigcModelBounds TransformGeometry(Matrix4x4 matrix)
    {
        if (sourceVertices is not null)
        {
            // The projection is lazy and is enumerated once by CalculateBounds.
            return CalculateBounds(sourceVertices.Select(vertex => Vector3.Transform(vertex, matrix)));
        }

        return TransformBounds(SourceBounds, matrix);
    }

    private static AigcModelBounds CalculateBounds(IEnumerable<Vector3> vertices)
    {
        var minimum = new Vector3(float.PositiveInfinity);
        var maximum = new Vector3(float.NegativeInfinity);
        var found = false;
        foreach (var vertex in vertices)
        {
            minimum = Vector3.Min(minimum, vertex);
            maximum = Vector3.Max(maximum, vertex);
            found = true;
        }

        // An empty sequence throws instead of returning infinite bounds.
        if (!found)
        {
            throw new ArgumentOutOfRangeException(nameof(vertices));
        }

        return new AigcModelBounds(minimum, maximum);
    }

    private static IEnumerable<Vector3> GetCorners(AigcModelBounds bounds)
    {
        for (var x = 0; x < 2; x++)
        {
            for (var y = 0; y < 2; y++)
            {
                for (var z = 0; z < 2; z++)
                {
                    yield return new Vector3(
                        x == 0 ? bounds.Minimum.X : bounds.Maximum.X,
                        y == 0 ? bounds.Minimum.Y : bounds.Maximum.Y,
                        z == 0 ? bounds.Minimum.Z : bounds.Maximum.Z);
                }
            }
        }
    }

    private static float NormalizeDegrees(float value)
    {
        // C# % keeps the dividend's sign: 190 becomes -170, -370 becomes -10, and -180 becomes
        // 180, matching the (-180, 180] range.
        var result = value % 360f;
        if (result > 180f)
        {
            result -= 360f;
        }

        if (result <= -180f)
        {
            result += 360f;
        }

        return result;
    }

    private static float GetComponent(Vector3 value, ModelTransformAxis axis)
    {
        // Undefined enum values throw instead of defaulting to an axis.
        return axis switch
        {
            ModelTransformAxis.X => value.X,
            ModelTransformAxis.Y => value.Y,
            ModelTransformAxis.Z => value.Z,
            _ => throw new ArgumentOutOfRangeException(nameof(axis)),
        };
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    }

    private static bool IsFinitePositive(Vector3 value)
    {
        return IsFinite(value) && value.X > 0f && value.Y > 0f && value.Z > 0f;
    }

    private static Vector3 SetComponent(Vector3 value, ModelTransformAxis axis, float component)
    {
        return axis switch
        {
            ModelTransformAxis.X => value with { X = component },
            ModelTransformAxis.Y => value with { Y = component },
            ModelTransformAxis.Z => value with { Z = component },
            _ => throw new ArgumentOutOfRangeException(nameof(axis)),
        };
    }
}
