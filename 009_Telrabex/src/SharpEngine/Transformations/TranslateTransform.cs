#nullable enable
using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// TranslateTransform is a simple Transform that cannot be used for scale or rotate.
/// It is used when there is a requirement to speed up translating compared to StandardTransform.
/// </summary>
public class TranslateTransform : Transform
{
    private float _x;
    private float _y;
    private float _z;

    /// <summary>
    /// Gets the translate offset along X axis
    /// </summary>
    public float X
    {
        get => _x;

        set
        {
            // Equality uses a tolerance, so a near-equal value raises no Changed.
            if (MathUtils.IsSame(_x, value))
                return;

            _x = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets the translate offset along Y axis
    /// </summary>
    public float Y
    {
        get => _y;

        set
        {
            if (MathUtils.IsSame(_y, value))
                return;

            _y = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets the translate offset along Z axis
    /// </summary>
    public float Z
    {
        get => _z;

        set
        {
            if (MathUtils.IsSame(_z, value))
                return;

            _z = value;
            UpdateMatrix();
        }
    }


    /// <summary>
    /// Constructor
    /// </summary>
    public TranslateTransform()
    {
        // `new TranslateTransform()` resolves to this constructor rather than the one with all
        // optional parameters.
        transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;
    }

    /// <summary>
    /// Constructor that also specifies the translate offset
    /// </summary>
    /// <param name="x">offset along X axis</param>
    /// <param name="y">offset along Y axis</param>
    /// <param name="z">offset along Z axis</param>
    public TranslateTransform(float x = 0, float y = 0, float z = 0)
    {
        // With all zeros, this takes the identity branch and raises nothing, since the base
        // constructor already set IsIdentity.
        SetTranslate(x, y, z);
    }

    /// <summary>
    /// Constructor that also specifies the translate offset
    /// </summary>
    /// <param name="translateOffset">translate offset vector</param>
    public TranslateTransform(Vector3 translateOffset)
    {
        SetTranslate(translateOffset.X, translateOffset.Y, translateOffset.Z);
    }


    /// <summary>
    /// set the translate offset
    /// </summary>
    /// <param name="x">offset along X axis</param>
    /// <param name="y">offset along Y axis</param>
    /// <param name="z">offset along Z axis</param>
    public void SetTranslate(float x = 0, float y = 0, float z = 0)
    {
        // There is no equality check, so each call recomputes. A non-zero offset raises Changed
        // even when the values are unchanged.
        _x = x;
        _y = y;
        _z = z;

        UpdateMatrix();
    }

    /// <summary>
    /// set the translate offset
    /// </summary>
    /// <param name="translateVector">translate offset vector</param>
    public void SetTranslate(Vector3 translateVector)
    {
        SetTranslate(translateVector.X, translateVector.Y, translateVector.Z);
    }

    /// <summary>
    /// Gets the offset along X, Y and Z axis defined by the Vector3
    /// </summary>
    /// <returns>Vector3 with X, Y and Z offsets</returns>
    public Vector3 GetTranslateOffset()
    {
        return new Vector3(_x, _y, _z);
    }

    /// <summary>
    /// Updates the matrix to reflect the latest value changes
    /// </summary>
    protected void UpdateMatrix()
    {
        // Exact zero test, unlike the setters' tolerance checks. Any non-zero offset, however
        // small, gives a translation matrix.
        if (_x == 0f && _y == 0f && _z == 0f) // Identity matrix
        {
            // In the zero case, Changed is raised only on the transition into identity.
            if (!IsIdentity)
            {
                transformMatrix = Matrix4x4.Identity;
                IsIdentity = true;

                OnChanged();
            }
        }
        else
        {
            transformMatrix = Matrix4x4.CreateTranslation(_x, _y, _z);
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
            return "TranslateTransform: Identity";
        else
            return string.Format("TranslateTransform: ({0:#,##0.###} {1:#,##0.###} {2:#,##0.###})", _x, _y, _z);
    }
}
