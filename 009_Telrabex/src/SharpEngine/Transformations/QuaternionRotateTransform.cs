using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
///  Class that describe a transformation by applying quaternion that describes rotation around the 0, 0, 0 point.
/// </summary>
public class QuaternionRotateTransform : Transform
{
    private Quaternion _quaternion = Quaternion.Identity;

    /// <summary>
    /// Gets or sets the Quaternion that describes rotation transformation
    /// </summary>
    public Quaternion Quaternion
    {
        get { return _quaternion; }
        set
        {
            // Compared component by component through MathUtils.IsSame. A value judged equal on
            // all four components is dropped without rebuilding the matrix or raising a change.
            if (MathUtils.IsSame(_quaternion.X, value.X) &&
                MathUtils.IsSame(_quaternion.Y, value.Y) &&
                MathUtils.IsSame(_quaternion.Z, value.Z) &&
                MathUtils.IsSame(_quaternion.W, value.W))
                return;
            
            _quaternion = value;

            UpdateMatrix();
        }
    }

    /// <summary>
    /// Constructor that creates an instance of QuaternionRotateTransform class with identity transformation.
    /// </summary>
    public QuaternionRotateTransform()
    {
        base.transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;
    }

    /// <summary>
    /// Constructor that creates an instance of QuaternionRotateTransform class with the given quaternion transformations.
    /// </summary>
    /// <param name="x">The x component of quaternion that describes rotation around x axis.</param>
    /// <param name="y">The y component of quaternion that describes rotation around y axis.</param>
    /// <param name="z">The z component of quaternion that describes rotation around z axis.</param>
    /// <param name="w">The w component of quaternion that describes rotation.</param>
    public QuaternionRotateTransform(float x, float y, float z, float w)
    {
        _quaternion = new Quaternion(x, y, z, w);
        UpdateMatrix();
    }

    /// <summary>
    /// Constructor that creates an instance of QuaternionRotateTransform class with the given quaternion transformations.
    /// </summary>
    /// <param name="quaternion">Quaternion that describes rotation around 0,0,0 position.</param>
    public QuaternionRotateTransform(Quaternion quaternion)
    {
        _quaternion = quaternion;
        UpdateMatrix();
    }


    /// <summary>
    /// Updates the transformation matrix by using the Quaternion value.
    /// </summary>
    protected void UpdateMatrix()
    {
        // Quaternion.IsIdentity is an exact test against (0, 0, 0, 1). The identity branch raises
        // a change only when the flag actually flips.
        if (_quaternion.IsIdentity)
        {
            if (!IsIdentity)
            {
                transformMatrix = Matrix4x4.Identity;
                IsIdentity = true;
                OnChanged();
            }

            return;
        }

        // CreateFromQuaternion does not normalize, so a non-unit quaternion gives a matrix that is
        // not a pure rotation. This branch raises a change on every call.
        transformMatrix = Matrix4x4.CreateFromQuaternion(_quaternion);
        IsIdentity = false;
        OnChanged();
    }
}
