#nullable enable
using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// YawPitchRollRotateTransform enables rotating 3D objects with YawPitchRoll parameters.
/// </summary>
public class YawPitchRollRotateTransform : Transform
{
    private float _yaw;
    private float _pitch;
    private float _roll;
    /// <summary>
    /// Only used while at least one angle is non-zero.
    /// </summary>
    private Vector3? _pivotPoint;

    /// <summary>
    /// Gets the Yaw in degrees
    /// </summary>
    public float Yaw
    {
        get => _yaw;

        set
        {
            if (MathUtils.IsSame(_yaw, value))
                return;

            _yaw = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets the Pitch in degrees
    /// </summary>
    public float Pitch
    {
        get => _pitch;

        set
        {
            if (MathUtils.IsSame(_pitch, value))
                return;

            _pitch = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets the Roll in degrees
    /// </summary>
    public float Roll
    {
        get => _roll;

        set
        {
            if (MathUtils.IsSame(_roll, value))
                return;

            _roll = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the pivot point around which the rotation is calculated.
    /// PivotPoint is by default null, which means that the Transform is centered around the origin of the local coordinate system.
    /// </summary>
    public Vector3? PivotPoint
    {
        get => _pivotPoint;

        set
        {
            // Null to null and equal values do nothing. Switching between null and a value, in
            // either direction, recomputes and raises Changed.
            if (_pivotPoint.HasValue == false && value.HasValue == false)
                return;

            if (_pivotPoint.HasValue && value.HasValue && MathUtils.IsSame(_pivotPoint.Value, value.Value))
                return;

            _pivotPoint = value;

            UpdateMatrix();
        }
    }

    /// <summary>
    /// Constructor. Sets Yaw, Pitch and Roll values to 0.
    /// </summary>
    public YawPitchRollRotateTransform()
    {
        transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;
    }

    /// <summary>
    /// Constructor. Sets Yaw, Pitch and Roll values to specified values.
    /// </summary>
    /// <param name="yaw">yaw</param>
    /// <param name="pitch">pitch</param>
    /// <param name="roll">roll</param>
    public YawPitchRollRotateTransform(float yaw = 0, float pitch = 0, float roll = 0)
    {
        _yaw = yaw;
        _pitch = pitch;
        _roll = roll;

        UpdateMatrix();
    }

    public YawPitchRollRotateTransform(float yaw, float pitch, float roll, Vector3 pivotPoint)
    {
        _yaw = yaw;
        _pitch = pitch;
        _roll = roll;
        // Assigned directly rather than through the property, so the single UpdateMatrix below
        // covers both the angles and the pivot.
        _pivotPoint = pivotPoint;

        UpdateMatrix();
    }

    /// <summary>
    /// Set Yaw, Pitch and Roll values.
    /// </summary>
    /// <param name="yaw">yaw</param>
    /// <param name="pitch">pitch</param>
    /// <param name="roll">roll</param>
    public void SetYawPitchRoll(float yaw = 0, float pitch = 0, float roll = 0)
    {
        // There is no equality check, so non-zero angles raise Changed on every call.
        _yaw = yaw;
        _pitch = pitch;
        _roll = roll;

        UpdateMatrix();
    }


    /// <summary>
    /// Updates the matrix to reflect the latest value changes
    /// </summary>
    protected void UpdateMatrix()
    {
        // Exact zero test, ignoring the pivot, since a zero rotation around any point is identity.
        // 360 is not zero here, so it takes the quaternion path and IsIdentity becomes false.
        if (_yaw == 0f && _pitch == 0f && _roll == 0f) // Identity matrix
        {
            if (!IsIdentity)
            {
                transformMatrix = Matrix4x4.Identity;
                IsIdentity = true;

                OnChanged();
            }
        }
        else
        {
            // System.Numerics rotates by roll about Z, then pitch about X, then yaw about Y.
            // Degrees are converted first, so yaw 90 becomes π/2.
            var quaternion = Quaternion.CreateFromYawPitchRoll(MathUtils.DegreesToRadians(_yaw), MathUtils.DegreesToRadians(_pitch), MathUtils.DegreesToRadians(_roll));
            transformMatrix = Matrix4x4.CreateFromQuaternion(quaternion);

            if (_pivotPoint.HasValue)
            {
                // Same pivot handling as StandardTransform. Example: pivot (1,0,0) with yaw 180
                // sends (2,0,0) to (1,0,0), then about (-1,0,0), then about (0,0,0).
                transformMatrix = Matrix4x4.CreateTranslation(-_pivotPoint.Value.X, -_pivotPoint.Value.Y, -_pivotPoint.Value.Z)
                         * transformMatrix
                         * Matrix4x4.CreateTranslation(_pivotPoint.Value);
            }

            // Set without inspecting the resulting matrix.
            IsIdentity = false;

            OnChanged();
        }
    }

    /// <summary>
    /// Returns a string representation of this Transform.
    /// </summary>
    /// <returns>string representation of this Transform</returns>
    public override string ToString()
    {
        if (transformMatrix.IsIdentity)
            return "YawPitchRollRotateTransform: Identity";

        string s = string.Format("YawPitchRollRotateTransform: (Yaw: {0:#,##0.###}; Pitch: {1:#,##0.###}; Roll: {2:#,##0.###})", _yaw, _pitch, _roll);

        if (_pivotPoint.HasValue)
            s += string.Format("; RotationCenter: ({0:#,##0.###} {1:#,##0.###} {2:#,##0.###})", _pivotPoint.Value.X, _pivotPoint.Value.Y, _pivotPoint.Value.Z);

        return s;
    }
}
