using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// Class that describes a rotation by Angle (in degrees) around the Axis that goes through the (0, 0, 0) point.
/// </summary>
public class AxisAngleRotateTransform : Transform
{
    private Vector3 _axis;
    private float _angle;

    /// <summary>
    /// Gets or sets the axis of the rotation.
    /// </summary>
    public Vector3 Axis
    {
        get => _axis;
        set
        {
            if (_axis == value)
                return;

            _axis = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the rotation angle in degrees.
    /// </summary>
    public float Angle
    {
        get => _angle;
        set
        {
            if (MathUtils.IsSame(_angle, value))
                return;

            _angle = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Creates a rotation of angle degrees around the axis.
    /// </summary>
    public AxisAngleRotateTransform(Vector3 axis, float angle)
    {
        _axis = axis;
        _angle = angle;
        UpdateMatrix();
    }

    private void UpdateMatrix()
    {
        if (MathUtils.IsZero(_angle) || _axis == Vector3.Zero)
        {
            transformMatrix = Matrix4x4.Identity;
            IsIdentity = true;
        }
        else
        {
            transformMatrix = Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(_axis), MathUtils.DegreesToRadians(_angle));
            IsIdentity = false;
        }

        OnChanged();
    }

    /// <inheritdoc />
    public override string ToString() => $"AxisAngleRotateTransform: Axis: {_axis}, Angle: {_angle}";
}
