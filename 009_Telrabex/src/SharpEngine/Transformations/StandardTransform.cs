#nullable enable
using System;
using System.Numerics;
using System.Text;

using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// Transform used for power full transformations (TranslateX, TranslateY, TranslateZ, ScaleX, ScaleY, ScaleZ, RotateX, RotateY and RotateZ)
/// </summary>
public class StandardTransform : Transform
{
    /// <summary>
    /// Set when any scale factor differs from 1 or any angle is non-zero. Translation never affects
    /// it. UpdateMatrix reads it to choose the translation-only path, so every member that changes
    /// scale or rotation must refresh it before calling UpdateMatrix.
    /// </summary>
    private bool _isNotIdentityFlag;

    private float _translateX;
    private float _translateY;
    private float _translateZ;

    private float _rotateX;
    private float _rotateY;
    private float _rotateZ;

    private float _scaleX;
    private float _scaleY;
    private float _scaleZ;

    /// <summary>
    /// Null means scale and rotation act around the local origin. Only the scale/rotate path of
    /// UpdateMatrix reads it.
    /// </summary>
    private Vector3? _pivotPoint;

    /// <summary>
    /// Translate
    /// </summary>
    public float TranslateX
    {
        get => _translateX;

        set
        {
            // IsSame compares with a tolerance, so a value counted as equal returns here without
            // recomputing the matrix or raising Changed.
            if (MathUtils.IsSame(_translateX, value))
                return;

            _translateX = value;
            // No flag refresh here, because translation is not part of _isNotIdentityFlag.
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Translate
    /// </summary>
    public float TranslateY
    {
        get => _translateY;

        set
        {
            if (MathUtils.IsSame(_translateY, value))
                return;

            _translateY = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Translate
    /// </summary>
    public float TranslateZ
    {
        get => _translateZ;

        set
        {
            if (MathUtils.IsSame(_translateZ, value))
                return;

            _translateZ = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Rotate around X axis in degrees
    /// </summary>
    public float RotateX
    {
        get => _rotateX;

        set
        {
            if (MathUtils.IsSame(_rotateX, value))
                return;

            _rotateX = value;
            _updateIsNotIdentityFlags();
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Rotate around Y axis in degrees
    /// </summary>
    public float RotateY
    {
        get => _rotateY;

        set
        {
            if (MathUtils.IsSame(_rotateY, value))
                return;

            _rotateY = value;
            _updateIsNotIdentityFlags();
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Rotate around Z axis in degrees
    /// </summary>
    public float RotateZ
    {
        get => _rotateZ;

        set
        {
            if (MathUtils.IsSame(_rotateZ, value))
                return;

            _rotateZ = value;
            _updateIsNotIdentityFlags();
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Scale factor along X axis
    /// </summary>
    public float ScaleX
    {
        get => _scaleX;

        set
        {
            if (MathUtils.IsSame(_scaleX, value))
                return;

            _scaleX = value;
            _updateIsNotIdentityFlags();
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Scale factor along Y axis
    /// </summary>
    public float ScaleY
    {
        get => _scaleY;

        set
        {
            if (MathUtils.IsSame(_scaleY, value))
                return;

            _scaleY = value;
            _updateIsNotIdentityFlags();
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Scale factor along Z axis
    /// </summary>
    public float ScaleZ
    {
        get => _scaleZ;

        set
        {
            if (MathUtils.IsSame(_scaleZ, value))
                return;

            _scaleZ = value;
            _updateIsNotIdentityFlags();
            UpdateMatrix();
        }
    }
    
    /// <summary>
    /// Gets or sets the pivot point around which the transformations are calculated.
    /// PivotPoint is by default null, which means that the Transform is centered around the origin of the local coordinate system.
    /// </summary>
    public Vector3? PivotPoint
    {
        get => _pivotPoint;

        set
        {
             // Null to null and equal values do nothing. Switching between null and a value, in
             // either direction, recomputes the matrix and raises Changed.
             if (_pivotPoint.HasValue == false && value.HasValue == false)
                return;

            if (_pivotPoint.HasValue && value.HasValue && MathUtils.IsSame(_pivotPoint.Value, value.Value))
                return;

            _pivotPoint = value;

            UpdateMatrix();
        }
    }

    /// <summary>
    /// Initializes an identity Transform
    /// </summary>
    public StandardTransform()
    {
        // Fields default to 0, and a zero scale would collapse every point, so scale starts at 1.
        // With scale 1 and no rotation, the default false _isNotIdentityFlag already matches, so
        // no refresh is needed.
        _scaleX = _scaleY = _scaleZ = 1.0f;
        transformMatrix = Matrix4x4.Identity;

        IsIdentity = true;
    }

    /// <summary>
    /// Initializes a new Transform with uniform scaling and possible translate and rotations (in that order)
    /// </summary>
    /// <param name="translateX">translate along X axis</param>
    /// <param name="translateY">translate along Y axis</param>
    /// <param name="translateZ">translate along Z axis</param>
    /// <param name="scale">uniform scale factor</param>
    /// <param name="rotateX">rotate around X axis in degrees</param>
    /// <param name="rotateY">rotate around Y axis in degrees</param>
    /// <param name="rotateZ">rotate around Z axis in degrees</param>
    public StandardTransform(float translateX = 0,
                             float translateY = 0,
                             float translateZ = 0,
                             float scale = 1,
                             float rotateX = 0,
                             float rotateY = 0,
                             float rotateZ = 0)
    {
        _translateX = translateX;
        _translateY = translateY;
        _translateZ = translateZ;

        // One factor is used for all three axes.
        _scaleX = _scaleY = _scaleZ = scale;

        _rotateX = rotateX;
        _rotateY = rotateY;
        _rotateZ = rotateZ;

        // The flag must be computed before UpdateMatrix, which reads it to pick the matrix path.
        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Initializes a new Transform with scaling and possible translate and rotations (in that order)
    /// </summary>
    /// <param name="translateX">translate along X axis</param>
    /// <param name="translateY">translate along Y axis</param>
    /// <param name="translateZ">translate along Z axis</param>
    /// <param name="scaleX">scale factor along X axis for scaling</param>
    /// <param name="scaleY">scale factor along Y axis for scaling</param>
    /// <param name="scaleZ">scale factor along Z axis for scaling</param>
    /// <param name="rotateX">rotate around X axis in degrees</param>
    /// <param name="rotateY">rotate around Y axis in degrees</param>
    /// <param name="rotateZ">rotate around Z axis in degrees</param>
    public StandardTransform(float translateX,
                             float translateY,
                             float translateZ,
                             float scaleX,
                             float scaleY,
                             float scaleZ,
                             float rotateX,
                             float rotateY,
                             float rotateZ)
    {
        _translateX = translateX;
        _translateY = translateY;
        _translateZ = translateZ;

        _scaleX = scaleX;
        _scaleY = scaleY;
        _scaleZ = scaleZ;

        _rotateX = rotateX;
        _rotateY = rotateY;
        _rotateZ = rotateZ;

        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Moves the Transform by positive or negative offset in any of the 3 directions
    /// </summary>
    /// <param name="xOffset">offset in X direction (can be positive or negative)</param>
    /// <param name="yOffset">offset in Y direction (can be positive or negative)</param>
    /// <param name="zOffset">offset in Z direction (can be positive or negative)</param>
    public void Move(float xOffset = 0, float yOffset = 0, float zOffset = 0)
    {
        // Offsets that are all zero return before UpdateMatrix, so no Changed is raised. Offsets
        // accumulate: Move(1) twice from 0 gives TranslateX 2.
        if ((MathUtils.IsZero(xOffset) && MathUtils.IsZero(yOffset) && MathUtils.IsZero(zOffset)))
            return;

        _translateX += xOffset;
        _translateY += yOffset;
        _translateZ += zOffset;

        UpdateMatrix();
    }

    /// <summary>
    /// Moves the Transform by positive or negative offset in any of the 3 directions defined by the Vector3
    /// </summary>
    /// <param name="offsetVector">Vector3 that defines the offset in X, Y and Z directions</param>
    public void Move(Vector3 offsetVector)
    {
        Move(offsetVector.X, offsetVector.Y, offsetVector.Z);
    }

    /// <summary>
    /// Sets the Transform translation to the specified offset
    /// </summary>
    /// <param name="translateX">translate along X axis</param>
    /// <param name="translateY">translate along Y axis</param>
    /// <param name="translateZ">translate along Z axis</param>
    public void SetTranslate(float translateX,
                             float translateY,
                             float translateZ)
    {
        if (MathUtils.IsSame(translateX, _translateX) && MathUtils.IsSame(translateY, _translateY) && MathUtils.IsSame(translateZ, _translateZ))
            return;

        _translateX = translateX;
        _translateY = translateY;
        _translateZ = translateZ;

        UpdateMatrix();
    }

    /// <summary>
    /// Sets the Transform translation to the specified offset
    /// </summary>
    /// <param name="translateVector">Vector3 that defines translate offset</param>
    public void SetTranslate(Vector3 translateVector)
    {
        SetTranslate(translateVector.X, translateVector.Y, translateVector.Z);
    }

    /// <summary>
    /// Increases the Transform scale in all 3 dimensions by multiplying the Transform's current scale by the uniform scaleFactor.
    /// E.g. to decrease the size by 10% the value 0.9f is specified; to increase the size by 10% the value 1.1f is specified.
    /// </summary>
    /// <param name="scaleFactor">uniform scale factor</param>
    public void Scale(float scaleFactor)
    {
        // Scaling is multiplicative: a current scale of 2 and Scale(0.9) give 1.8. A factor of 0
        // makes the scale 0, and later Scale calls cannot restore it because they multiply; only
        // SetScale replaces the value.
        if (MathUtils.IsOne(scaleFactor))
            return;

        _scaleX *= scaleFactor;
        _scaleY *= scaleFactor;
        _scaleZ *= scaleFactor;

        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Increases the Transform scale in all 3 dimensions by multiplying the Transform's current scale by the 3 specified factors.
    /// E.g. to decrease the size by 10% in X direction the value 0.9f is specified; to increase the size by 10% in Z direction the value 1.1f is specified.
    /// </summary>
    /// <param name="xScaleFactor">scale factor in X direction</param>
    /// <param name="yScaleFactor">scale factor in Y direction</param>
    /// <param name="zScaleFactor">scale factor in Z direction</param>
    public void Scale(float xScaleFactor, float yScaleFactor, float zScaleFactor)
    {
        // The call is skipped only when all three factors are 1. Scale(1, 2, 1) doubles Y only.
        if (MathUtils.IsOne(xScaleFactor) && MathUtils.IsOne(yScaleFactor) && MathUtils.IsOne(zScaleFactor))
            return;

        _scaleX *= xScaleFactor;
        _scaleY *= yScaleFactor;
        _scaleZ *= zScaleFactor;

        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Set the Transform scaling factors (in all 3 dimensions).
    /// The default value for all 3 scaling factors is 1 which means no scaling.
    /// </summary>
    /// <param name="xScale">scale factor along X axis</param>
    /// <param name="yScale">scale factor along Y axis</param>
    /// <param name="zScale">scale factor along Z axis</param>
    public void SetScale(float xScale, float yScale, float zScale)
    {
        if (MathUtils.IsSame(xScale, _scaleX) && MathUtils.IsSame(yScale, _scaleY) && MathUtils.IsSame(zScale, _scaleZ))
            return;

        _scaleX = xScale;
        _scaleY = yScale;
        _scaleZ = zScale;

        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Sets the Transfrom's scaling factors (in all 3 dimensions).
    /// The default value for all 3 scaling factors is 1 which means no scaling.
    /// </summary>
    /// <param name="scaleVector">Vector3 that defines X, Y and Z scaling</param>
    public void SetScale(Vector3 scaleVector)
    {
        SetScale(scaleVector.X, scaleVector.Y, scaleVector.Z);
    }

    /// <summary>
    /// Sets the Transfrom's uniform scaling factor for all 3 dimensions.
    /// The default value for all 3 scaling factors is 1 which means no scaling.
    /// </summary>
    /// <param name="scale">uniform scale value for all 3 dimensions</param>
    public void SetScale(float scale)
    {
        // Each axis is compared separately, so from (2, 2, 3) SetScale(2) still updates Z.
        if (MathUtils.IsSame(scale, _scaleX) && MathUtils.IsSame(scale, _scaleY) && MathUtils.IsSame(scale, _scaleZ))
            return;

        _scaleX = _scaleY = _scaleZ = scale;

        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Returns the average scaling factor of the Transform in 3 dimensions.
    /// This is useful when uniform scaling is used.
    /// </summary>
    /// <returns>average scale factor</returns>
    public float GetAverageScale()
    {
        // Arithmetic mean: scales (1, 2, 3) give 2. With non-uniform scaling it matches no single
        // axis.
        return (_scaleX + _scaleY + _scaleZ) / 3.0f;
    }

    /// <summary>
    /// Applies positive or negative rotation around one or more of the three axes.
    /// </summary>
    /// <param name="xRotate">rotation around X axis in degrees</param>
    /// <param name="yRotate">rotation around Y axis in degrees</param>
    /// <param name="zRotate">rotation around Z axis in degrees</param>
    public void Rotate(float xRotate = 0, float yRotate = 0, float zRotate = 0)
    {
        // Angles are added, not replaced: RotateX 30 plus Rotate(15) gives 45. There is no
        // wrapping, so values can grow past 360.
        if ((MathUtils.IsZero(xRotate) && MathUtils.IsZero(yRotate) && MathUtils.IsZero(zRotate)))
            return;

        _rotateX += xRotate;
        _rotateY += yRotate;
        _rotateZ += zRotate;

        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Sets the Transform's rotation around all 3 axes.
    /// The default value for all 3 axes is 0 which means no rotation.
    /// </summary>
    /// <param name="xRotate">rotate around X axis in degrees</param>
    /// <param name="yRotate">rotate around Y axis in degrees</param>
    /// <param name="zRotate">rotate around Z axis in degrees</param>
    public void SetRotate(float xRotate, float yRotate, float zRotate)
    {
        if (MathUtils.IsSame(xRotate, _rotateX) && MathUtils.IsSame(yRotate, _rotateY) && MathUtils.IsSame(zRotate, _rotateZ))
            return;

        _rotateX = xRotate;
        _rotateY = yRotate;
        _rotateZ = zRotate;

        _updateIsNotIdentityFlags();
        UpdateMatrix();
    }

    /// <summary>
    /// Resets the Transform to its default values.
    /// </summary>
    public void Reset()
    {
        // IsIdentity is taken from the matrix, not from the fields. PivotPoint is left as it is.
        if (IsIdentity)
            return;

        _translateX = _translateY = _translateZ = 0;
        _rotateX = _rotateY = _rotateZ = 0;
        _scaleX = _scaleY = _scaleZ = 1;

        // The flag and matrix are set directly instead of calling UpdateMatrix, so Changed is
        // raised exactly once below.
        _isNotIdentityFlag = false;
        transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;

        OnChanged();
    }

    /// <summary>
    /// Gets the vector that defines the translation
    /// </summary>
    /// <returns>Vector3</returns>
    [Obsolete("GetTranslateVector3D method is renamed into GetTranslateVector method. Use that instead.")]
    public Vector3 GetTranslateVector3D()
    {
        return new Vector3(TranslateX, TranslateY, TranslateZ);
    }
    
    /// <summary>
    /// Gets the vector that defines the translation
    /// </summary>
    /// <returns>Vector3</returns>
    public Vector3 GetTranslateVector()
    {
        return new Vector3(TranslateX, TranslateY, TranslateZ);
    }

    /// <summary>
    /// Gets the vector that defines the scaling factors for X, Y and Z dimensions.
    /// The default value for all 3 scaling factors is 1 which means no scaling.
    /// </summary>
    /// <returns></returns>
    public Vector3 GetScaleFactors()
    {
        return new Vector3(ScaleX, ScaleY, ScaleZ);
    }

    private void _updateIsNotIdentityFlags()
    {
        // The MathUtils checks use a tolerance, so a scale within that tolerance of 1 takes the
        // translation-only path and is dropped from the matrix.
        _isNotIdentityFlag = !MathUtils.IsOne(_scaleX)
                                || !MathUtils.IsOne(_scaleY)
                                || !MathUtils.IsOne(_scaleZ)
                                || MathUtils.IsNotZero(_rotateX)
                                || MathUtils.IsNotZero(_rotateY)
                                || MathUtils.IsNotZero(_rotateZ);
    }

    /// <summary>
    /// Updates the matrix value when some of the 9 main parameters change.
    /// </summary>
    protected void UpdateMatrix()
    {
        // PivotPoint is ignored on this path. Moving to the pivot, translating and moving back
        // gives the same pure translation.
        if (!_isNotIdentityFlag)
        {
            // Only translate
            transformMatrix = Matrix4x4.CreateTranslation(_translateX, _translateY, _translateZ);
        }
        else
        {
            // Angles are converted from degrees to radians
            Vector3 rotate = new Vector3(RotateX * MathF.PI / 180f, RotateY * MathF.PI / 180f, RotateZ * MathF.PI / 180f);

            // Example: 90 degrees becomes π/2, giving cos 0 and sin 1. The pair built from RotateX
            // is named cz/sz and the pair from RotateZ is named cx/sx. The matrix terms below are
            // written for this pairing, so any renaming must keep each term bound to the same
            // angle.
            float cz = MathF.Cos(rotate.X), sz = MathF.Sin(rotate.X);
            float cy = MathF.Cos(rotate.Y), sy = MathF.Sin(rotate.Y);
            float cx = MathF.Cos(rotate.Z), sx = MathF.Sin(rotate.Z);
 
            // System.Numerics uses row vectors (v * M), so the last row holds translation. Each of
            // the first three rows is multiplied by one scale factor, which equals Scale *
            // Rotation * Translation: points are scaled, then rotated, then moved. With no
            // rotation, ScaleX 2 and TranslateX 5, x = 1 maps to 1*2+5 = 7.
            transformMatrix = new Matrix4x4((cy * cx + sy * sz * sx) * _scaleX, sx * cz * _scaleX, (-sy * cx + cy * sz * sx) * _scaleX, 0,
                                     (-cy * sx + sy * sz * cx) * _scaleY, cx * cz * _scaleY, (sx * sy + cy * sz * cx) * _scaleY, 0,
                                     sy * cz * _scaleZ, -sz * _scaleZ, cy * cz * _scaleZ, 0,
                                     _translateX, _translateY, _translateZ, 1);

            if (PivotPoint.HasValue)
            {
                var pivotPoint = PivotPoint.Value;
                // Moves the pivot to the origin, applies the matrix, then moves back; the leftmost
                // factor applies first. Example: pivot (1,0,0) with uniform scale 2 keeps (1,0,0)
                // fixed, while (2,0,0) goes to (1,0,0), then (2,0,0), then (3,0,0).
                transformMatrix = Matrix4x4.CreateTranslation(-pivotPoint.X, -pivotPoint.Y, -pivotPoint.Z)
                                      * transformMatrix 
                                      * Matrix4x4.CreateTranslation(pivotPoint);
            }
        }

        // Exact comparison on the resulting matrix, independent of the field values.
        IsIdentity = transformMatrix.IsIdentity;

        // Raised on every recompute, including from constructors before anyone can subscribe. The
        // setters' equality checks are what keep unchanged values from raising it.
        OnChanged();
    }


    /// <summary>
    /// Returns a string representation of this Transform.
    /// </summary>
    /// <returns>string representation of this Transform</returns>
    public override string ToString()
    {
        if (transformMatrix.IsIdentity)
            return "StandardTransform: Identity";

        var sb = new StringBuilder();
        sb.Append("StandardTransform [");

        bool hasProperty = false;

        // Exact comparisons, unlike the setters' tolerance checks, so a tiny non-zero value is
        // still listed. With "#,##0.###" and invariant culture, 1234.5678 prints as 1,234.568.
        if (_translateX != 0f || _translateY != 0f || _translateZ != 0f)
        {
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Translate: ({0:#,##0.###} {1:#,##0.###} {2:#,##0.###})", _translateX, _translateY, _translateZ);
            hasProperty = true;
        }

        if (_scaleX != 1f || _scaleY != 1f || _scaleZ != 1f)
        {
            if (hasProperty)
                sb.Append(' ');

            if (_scaleX == _scaleY && _scaleY == _scaleZ)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Scale: {0:#,##0.###}", _scaleX);
            else
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Scale: ({0:#,##0.###} {1:#,##0.###} {2:#,##0.###})", _scaleX, _scaleY, _scaleZ);

            hasProperty = true;
        }

        if (_rotateX != 0f || _rotateY != 0f || _rotateZ != 0f)
        {
            if (hasProperty)
                sb.Append(' ');

            // Angles print with one decimal: 12.345 prints as 12.3.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Rotate: ({0:#,##0.#} {1:#,##0.#} {2:#,##0.#})", _rotateX, _rotateY, _rotateZ);
        }
        
        if (_pivotPoint.HasValue)
        {
            // The leading space is part of the format because this is appended after whichever
            // parts printed before it.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " PivotPoint: ({0:#,##0.#} {1:#,##0.#} {2:#,##0.#})", _pivotPoint.Value.X, _pivotPoint.Value.Y, _pivotPoint.Value.Z);
        }

        sb.Append(']');

        return sb.ToString();
    }
}
